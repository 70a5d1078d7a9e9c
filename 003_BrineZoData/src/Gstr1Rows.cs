namespace BrineZo.Data;

/// <summary>
/// One GSTR-1 invoice or note row (tables 4, 5 and 9B): one row per (document, rate). NoteType is
/// "C" or "D" on notes and empty on invoices.
/// </summary>
public class Gstr1Invoice
{
    public string Ctin { get; set; } = "";
    public string PartyName { get; set; } = "";
    public string InvNo { get; set; } = "";
    public DateOnly InvDate { get; set; }
    public decimal InvVal { get; set; }
    /// <summary>Place of supply as the two-digit state code.</summary>
    public string Pos { get; set; } = "";
    public string NoteType { get; set; } = "";
    public decimal Rate { get; set; }
    public decimal Taxable { get; set; }
    public decimal Igst { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
}

/// <summary>Table 7 — B2C small supplies summed by (inter-state, place of supply, rate).</summary>
public class Gstr1B2cs
{
    public bool Inter { get; set; }
    public string Pos { get; set; } = "";
    public decimal Rate { get; set; }
    public decimal Taxable { get; set; }
    public decimal Igst { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
}

/// <summary>One of the four rows of table 8 (inter/intra-state × registered/unregistered).</summary>
public class Gstr1NilRow
{
    public decimal NilRated { get; set; }
    public decimal Exempt { get; set; }
    public decimal NonGst { get; set; }
    public decimal Total => NilRated + Exempt + NonGst;
}

/// <summary>Table 8 — nil-rated, exempt and non-GST supplies; the totals add the four rows.</summary>
public class Gstr1Nil
{
    public Gstr1NilRow InterReg { get; } = new();
    public Gstr1NilRow InterUnreg { get; } = new();
    public Gstr1NilRow IntraReg { get; } = new();
    public Gstr1NilRow IntraUnreg { get; } = new();
    private IEnumerable<Gstr1NilRow> All => [InterReg, InterUnreg, IntraReg, IntraUnreg];
    public decimal NilRated => All.Sum(r => r.NilRated);
    public decimal Exempt => All.Sum(r => r.Exempt);
    public decimal NonGst => All.Sum(r => r.NonGst);
    public decimal Total => All.Sum(r => r.Total);
    public bool Any => All.Any(r => r.Total != 0);
}

/// <summary>Table 12 — one HSN summary row per (HSN, rate); Total is the value with its taxes.</summary>
public class Gstr1Hsn
{
    public string Hsn { get; set; } = "";
    public string Description { get; set; } = "";
    public string Uqc { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Taxable { get; set; }
    public decimal Igst { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
    public decimal Total => Taxable + Igst + Cgst + Sgst;
}

/// <summary>Table 13 — documents issued: one number range per category and nature.</summary>
public class Gstr1Doc
{
    public int Category { get; set; }
    public string Group { get; set; } = "";
    public string Nature { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int Total { get; set; }
    public int Cancelled { get; set; }
    public int Net => Total - Cancelled;
}
