namespace BrineZo.Data;

/// <summary>GSTR-1 analysis held in memory: the tables the Summary shows, plus curated detail of the
/// statutory tables (4, 5, 7, 9, 8, 12, 13).</summary>
public class Gstr1Return
{
    /// <summary>
    /// Period start and end, shown on the Summary title line in day-month-year form.
    /// </summary>
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
    /// <summary>
    /// Defaults to empty, never null, so both appear as text in the JSON header and the Summary
    /// title.
    /// </summary>
    public string Gstin { get; set; } = "";
    public string Fp { get; set; } = "";

    /// <summary>Table 4 — B2B invoices to registered parties, one row per (invoice, rate).</summary>
    public List<Gstr1Invoice> B2b { get; } = [];
    /// <summary>Table 5 — B2C large (inter-state, invoice value &gt; ₹2.5 lakh).</summary>
    public List<Gstr1Invoice> B2cl { get; } = [];
    /// <summary>Table 7 — B2C small, aggregated by (supply type, place of supply, rate).</summary>
    public List<Gstr1B2cs> B2cs { get; } = [];
    /// <summary>Table 9B — credit / debit notes to registered parties.</summary>
    public List<Gstr1Invoice> Cdnr { get; } = [];
    /// <summary>Table 9B — credit / debit notes to unregistered persons.</summary>
    public List<Gstr1Invoice> Cdnur { get; } = [];
    /// <summary>Table 8 — nil / exempt / non-GST supplies.</summary>
    public Gstr1Nil Nil { get; } = new();
    /// <summary>Table 12 — HSN summary.</summary>
    public List<Gstr1Hsn> Hsn { get; } = [];
    /// <summary>Table 13 — documents issued.</summary>
    public List<Gstr1Doc> Docs { get; } = [];
    /// <summary>APMC Form-J invoices the company issued for its own purchases.</summary>
    public List<Gstr1FormJRow> FormJSelf { get; } = [];
}

/// <summary>
/// One row per line of a Form-J document; one document may span several rows.
/// </summary>
public class Gstr1FormJRow
{
    public string DocNo { get; set; } = "";
    /// <summary>
    /// Held as text and written to the sheet unchanged, not reformatted like the other dates.
    /// </summary>
    public string Date { get; set; } = "";
    public string Farmer { get; set; } = "";
    public string Commodity { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal Amount { get; set; }
}
