namespace BrineZo.Domain.Entities;

/// <summary>
/// The party master (buyer, seller, farmer, transporter). Each party owns exactly one ledger
/// <see cref="Account"/>, whose name mirrors the party's.
/// </summary>
public class Party
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string NameNorm { get; set; } = "";
    public long AccountId { get; set; }
    public Account? Account { get; set; }
    /// <summary>Additional delivery addresses; the primary one is the Address/City/State columns.</summary>
    public List<PartyAddress> Addresses { get; set; } = new();
    public bool IsActive { get; set; } = true;

    public string? Address { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? State { get; set; }
    /// <summary>Two-digit GST state code; compared with the firm's own to choose IGST or CGST + SGST.</summary>
    public string StateCode { get; set; } = "";
    public string? Pincode { get; set; }
    public string? GstRegType { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? Phone { get; set; }
    public string? MobileNo { get; set; }
    public string? Email { get; set; }
    public string? MandiCode { get; set; }
    public string? PropName { get; set; }

    public string? BankName { get; set; }
    public string? BankBranch { get; set; }
    public string? BankAccountNo { get; set; }
    public string? BankIfsc { get; set; }
    public bool PrintBankInSaleBill { get; set; }

    public decimal SharePercent { get; set; }
    public bool IsFarmer { get; set; }
    public bool IsTransporter { get; set; }
    /// <summary>Days after the bill date a payment falls due; 0 means the form's default.</summary>
    public int DefaultDueDays { get; set; }
    /// <summary>Yearly interest %, for example 18 for 18%.</summary>
    public decimal InterestRate { get; set; }
}
