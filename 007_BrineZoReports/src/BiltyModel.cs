using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using BrineZo.Domain.Engines;

namespace BrineZo.Reports;

/// <summary>
/// The data behind the Goods Consignment Note (bilty). The operator fills it in on screen and
/// the freight figures are worked out here.
///
/// The two calculated fields (Freight Amount and Total Freight) can still be over-written by
/// hand; Add'l &amp; Kanta adds to Total Freight, and the advance comes off it to leave the net
/// balance.
/// </summary>
public class BiltyModel : INotifyPropertyChanged
{
    // — carrier (top) —
    public string TransporterName { get; set; } = "";
    public string TransporterAddress { get; set; } = "";
    public string TransporterTin { get; set; } = "";
    public string TransporterPan { get; set; } = "";
    public string FromStation { get; set; } = "";
    public string ToStation { get; set; } = "";

    // — consignor (left column) —
    public string SellerName { get; set; } = "";
    public string SellerAddress { get; set; } = "";
    public string SellerGstin { get; set; } = "";

    // — consignment —
    public string GrNo { get; set; } = "";

    // — consignee (right column) —
    public string BuyerName { get; set; } = "";
    public string BuyerAddress { get; set; } = "";

    // — delivery / vehicle / status —
    public string AgentName { get; set; } = "";
    public string DeliveryAt { get; set; } = "";
    public string TruckNo { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string GrDate { get; set; } = "";
    public string GrTime { get; set; } = "";
    public string ShippingMarka { get; set; } = "";
    public string ContainerNo { get; set; } = "";
    public string SealNo { get; set; } = "";

    // — cargo —
    public string BillNos { get; set; } = "";
    public string InvoiceValue { get; set; } = "";
    public string Commodity { get; set; } = "";
    public string Bags { get; set; } = "";
    public string SaleType { get; set; } = "";
    public string Remarks { get; set; } = "";

    // — freight —  Rate is the input; Amount is derived but remains editable.
    private string quantity = "", freightRate = "", freightAmount = "", addKanta = "",
                   totalFreight = "", advancePaid = "", netBalanceFreight = "";

    /// <summary>The quantity freight is charged on. Typing it works the Freight Amount out again.</summary>
    public string Quantity { get => quantity; set { if (Set(ref quantity, value)) Recalc(); } }

    /// <summary>Freight rate. Typing it works <see cref="FreightAmount"/> out from the quantity.</summary>
    public string FreightRate { get => freightRate; set { if (Set(ref freightRate, value)) Recalc(); } }

    /// <summary>Rate × quantity. Editable: the operator can correct it by hand.</summary>
    public string FreightAmount { get => freightAmount; set { if (Set(ref freightAmount, value)) RecalcTotal(); } }

    /// <summary>The add'l &amp; kanta charges added on top of the freight.</summary>
    public string AddKanta { get => addKanta; set { if (Set(ref addKanta, value)) RecalcTotal(); } }

    /// <summary>Freight Amount + Add'l &amp; Kanta. Editable by hand.</summary>
    public string TotalFreight
    {
        get => totalFreight;
        set
        {
            if (Set(ref totalFreight, value))
            {
                RecalcNet();
                PropertyChanged?.Invoke(this, new(nameof(TotalFreightWords)));
            }
        }
    }

    /// <summary>The advance the transporter took, and the net balance after it.</summary>
    public string AdvancePaid { get => advancePaid; set { if (Set(ref advancePaid, value)) RecalcNet(); } }
    /// <summary>
    /// A hand-typed balance holds only until Total Freight or the advance changes again.
    /// </summary>
    public string NetBalanceFreight { get => netBalanceFreight; set => Set(ref netBalanceFreight, value); }

    /// <summary>Total Freight in words; empty when it is zero or not a number.</summary>
    public string TotalFreightWords =>
        TryNum(totalFreight, out var v) && v != 0m ? AmountInWords.ToRupees(v) : "";

    // Rate × quantity. Leaves a hand-keyed Freight Amount alone when the rate or quantity does not
    // parse, so clearing the rate does not wipe a figure the operator typed.
    private void Recalc()
    {
        // Setting FreightAmount carries on to Total Freight and Net Balance only when the worked
        // figure differs from the current one. The else branch refreshes the totals when the
        // amount is kept.
        if (TryNum(freightRate, out var r) && TryNum(quantity, out var q)) FreightAmount = Fmt(r * q);
        else RecalcTotal();
    }

    private void RecalcTotal()
    {
        // A field that does not parse counts as zero, because TryParse leaves 0 on failure.
        TryNum(freightAmount, out var f);
        TryNum(addKanta, out var k);
        // This overwrites a hand-keyed Total Freight whenever the amount or Add'l & Kanta changes.
        TotalFreight = Fmt(f + k);
        PropertyChanged?.Invoke(this, new(nameof(TotalFreightWords)));
    }

    private void RecalcNet()
    {
        // An advance above the total gives a negative balance, e.g. 500 − 800 = "-300".
        TryNum(totalFreight, out var t);
        TryNum(advancePaid, out var a);
        NetBalanceFreight = Fmt(t - a);
    }

    /// <summary>
    /// With the invariant culture and NumberStyles.Any, "1,250.50" reads as 1250.5 and surrounding
    /// spaces are allowed. Null or empty gives false.
    /// </summary>
    private static bool TryNum(string? s, out decimal v) =>
        decimal.TryParse(s?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// Zero prints as an empty box rather than "0". Other values keep at most two decimals, with
    /// trailing zeros dropped: 42 × 30 = 1260 gives "1260".
    /// </summary>
    private static string Fmt(decimal v) => v == 0m ? "" : v.ToString("0.##", CultureInfo.InvariantCulture);

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set(ref string field, string? value, [CallerMemberName] string? name = null)
    {
        // Null is stored as "", so the fields never hold null. Writing null over an empty field
        // raises nothing.
        value ??= "";
        // An equal value returns false, which stops the write-backs in the recalculation chain
        // from raising events or recalculating again.
        if (field == value) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
