using BrineZo.Domain.Entities;

namespace BrineZo.Domain.Engines;

/// <summary>One goods line's GST as exported: its rates and the CGST/SGST/IGST amounts.</summary>
public record LineGst(decimal GstRate, decimal CgstRate, decimal SgstRate, decimal IgstRate,
    decimal CgstAmount, decimal SgstAmount, decimal IgstAmount);

/// <summary>GST rules shared by the engines, the services and the exports.</summary>
public static class TaxEngine
{
    /// <summary>Rounds a payable total by the mode and returns the rounded total and the
    /// adjustment (Grand − total).</summary>
    public static (decimal Grand, decimal Round) ApplyRounding(decimal total, RoundingMode mode)
    {
        if (mode != RoundingMode.NearestRupee) return (total, 0m);
        var grand = Math.Round(total, 0, MidpointRounding.AwayFromZero);
        return (grand, grand - total);
    }

    /// <summary>Intra-state when the party's state is the firm's own or is unknown (blank), else
    /// inter-state.</summary>
    public static SupplyType DetermineSupplyType(string? ourStateCode, string? partyStateCode)
    {
        var party = partyStateCode?.Trim() ?? "";
        return party.Length == 0 || string.Equals(party, ourStateCode?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? SupplyType.Intra
            : SupplyType.Inter;
    }

    /// <summary>
    /// Each goods line's GST, in LineNo order. A line that carries its own GST keeps it. When no
    /// line does, the document-level GST rows are spread over the lines by amount, the last line
    /// taking the remainder so the lines add back to the document's tax exactly.
    /// </summary>
    public static IReadOnlyList<LineGst> ResolveLineGst(Document doc)
    {
        var lines = doc.Lines.OrderBy(l => l.LineNo).ToList();
        var result = new List<LineGst>(lines.Count);
        bool lineDriven = lines.Any(l => l.CgstAmount != 0 || l.SgstAmount != 0 || l.IgstAmount != 0);
        decimal total = lines.Sum(l => l.Amount);
        if (lineDriven || total == 0)
        {
            foreach (var l in lines)
                result.Add(new LineGst(l.IgstRate > 0 ? l.IgstRate : l.CgstRate + l.SgstRate,
                    l.CgstRate, l.SgstRate, l.IgstRate, l.CgstAmount, l.SgstAmount, l.IgstAmount));
            return result;
        }

        decimal Rate(TaxType t) => doc.Taxes.Where(x => x.TaxType == t).Select(x => x.Rate).FirstOrDefault();
        decimal Tax(TaxType t) => doc.Taxes.Where(x => x.TaxType == t).Sum(x => x.Amount);
        decimal cRate = Rate(TaxType.Cgst), sRate = Rate(TaxType.Sgst), iRate = Rate(TaxType.Igst);
        decimal cTax = Tax(TaxType.Cgst), sTax = Tax(TaxType.Sgst), iTax = Tax(TaxType.Igst);
        decimal cDone = 0, sDone = 0, iDone = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            bool last = i == lines.Count - 1;
            decimal Share(decimal tax, ref decimal done)
            {
                var s = last ? tax - done : MoneyMath.Round2(tax * lines[i].Amount / total);
                done += s;
                return s;
            }
            var c = Share(cTax, ref cDone);
            var s = Share(sTax, ref sDone);
            var g = Share(iTax, ref iDone);
            result.Add(new LineGst(iRate > 0 ? iRate : cRate + sRate, cRate, sRate, iRate, c, s, g));
        }
        return result;
    }
}
