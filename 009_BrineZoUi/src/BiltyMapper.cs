/*
 * Copies a saved Bilty onto a new BiltyModel one property at a time, pairing each with the
 * same-named one, for the report to read.
 */
using BrineZo.Domain.Entities;
using BrineZo.Reports;

namespace BrineZo.Ui;

/// <summary>
/// Maps the editor's saved <see cref="Bilty"/> row onto the <see cref="BiltyModel"/> snapshot
/// the report consumes.
/// </summary>
public static class BiltyMapper
{
    /// <summary>
    /// A property added to Bilty or BiltyModel must also be added here by hand, since any property
    /// not listed keeps BiltyModel's own initial value. Nothing here checks b for null, so a null
    /// row fails on the first property read.
    /// </summary>
    public static BiltyModel ToModel(Bilty b) => new()
    {
        TransporterName = b.TransporterName, TransporterAddress = b.TransporterAddress,
        TransporterTin = b.TransporterTin, TransporterPan = b.TransporterPan,
        FromStation = b.FromStation, ToStation = b.ToStation,

        SellerName = b.SellerName, SellerAddress = b.SellerAddress, SellerGstin = b.SellerGstin,

        GrNo = b.GrNo, BuyerName = b.BuyerName, BuyerAddress = b.BuyerAddress,
        AgentName = b.AgentName, DeliveryAt = b.DeliveryAt,

        TruckNo = b.TruckNo, DriverName = b.DriverName,
        GrDate = b.GrDate, GrTime = b.GrTime,

        ShippingMarka = b.ShippingMarka, ContainerNo = b.ContainerNo, SealNo = b.SealNo,

        Commodity = b.Commodity,
        Bags = b.Bags, Quantity = b.Quantity,

        FreightRate = b.FreightRate, FreightAmount = b.FreightAmount,
        BillNos = b.BillNos, InvoiceValue = b.InvoiceValue,

        SaleType = b.SaleType, Remarks = b.Remarks,

        AddKanta = b.AddKanta,
        TotalFreight = b.TotalFreight, AdvancePaid = b.AdvancePaid,
        NetBalanceFreight = b.NetBalanceFreight,
    };
}
