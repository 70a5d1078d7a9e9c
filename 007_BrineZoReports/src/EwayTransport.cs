namespace BrineZo.Reports;

/// <summary>
/// Transport information for an e-Way bill.
/// </summary>
public sealed record EwayTransport(
    string  SupplyType,         // OUTWARD | INWARD
    string? SubSupplyType,      // Supply | Sales_Return | Purchase_Return | Job_Work | Others | null
    string  DocType,            // TAX_INVOICE | DELIVERY_CHALLAN | RECEIPT_CHALLAN | BILL_OF_SUPPLY | BILL_OF_ENTRY | INV_COUNT_SLIP | DELIVERY_NOTE | APPR_DEL_NOTE | REJ_DEL_OBJ | OTHER
    int     FromPincode,
    int     ToPincode,
    string  TransMode,          // "1"=Road, "2"=Rail, "3"=Air, "4"=Ship
    string  TransDistance,      // km as string
    string  VehicleNo,
    string  VehicleType,        // "R"=Regular, "O"=ODC
    string  TransporterId,      // GSTIN of transporter
    string  TransporterName,
    string  TransDocNo = "",
    string  TransDocDate = "",  // dd/MM/yyyy
    string? SubSupplyDesc = null);
