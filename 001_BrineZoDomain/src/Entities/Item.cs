namespace BrineZo.Domain.Entities;

public class Item
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string NameNorm { get; set; } = "";
    public long UnitId { get; set; }
    public Unit? Unit { get; set; }
    public bool IsActive { get; set; } = true;

    // GST fields (existing — keep for backward compat)
    public string? HsnCode { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }

    // Market fee config
    public decimal MarketFeeRate { get; set; }          // market fee % (0 = none)
    public bool MarketFeeEnabled { get; set; }
    /// <summary>
    /// Example: rate 1% with cap 500 charges at most 500 and uses ElsePerQtl beyond it; a cap of 0
    /// means no cap.
    /// </summary>
    public decimal MarketFeeUpto { get; set; }          // cap amount (0 = no cap)
    public decimal MarketFeeElsePerQtl { get; set; }    // WHOLE Rs per qty, outside the cap (vendor: MARKET_FEE_LVY_PER_QTL)

    // HRDF config
    public decimal HrdfRate { get; set; }               // HRDF % (0 = none)
    public bool HrdfEnabled { get; set; }
    public decimal HrdfUpto { get; set; }               // cap amount (0 = no cap)
    public decimal HrdfElsePerQtl { get; set; }         // WHOLE Rs per qty, outside the cap

    // Labour config
    public bool LabourEnabled { get; set; }
    public decimal LabourPerBag { get; set; }           // per bag rate
    public decimal LabourPerQty { get; set; }           // per quintal rate
    /// <summary>
    /// Charged once per bill, not per line.
    /// </summary>
    public decimal LabourFixed { get; set; }            // fixed amount per bill

    // Quick defaults
    public decimal MarketRate { get; set; }             // default purchase rate
    public decimal DefaultPackQty { get; set; }

    /// <summary>
    /// Holds one of the MaterialTypes strings, compared exactly, including the space in "Packing
    /// Material".
    /// </summary>
    public string? MaterialType { get; set; }   // 'Commodity'|'Raw'|'Finish'|'BiProducts'|'Packing Material' — see MaterialTypes
    public string? ItemGroup { get; set; }      // v59: Commodity/Raw Material/Finish Goods/By Product
    public string? GstNature { get; set; }      // v59: Taxable/Exempt/Nil-Rated/Non-GST
}
