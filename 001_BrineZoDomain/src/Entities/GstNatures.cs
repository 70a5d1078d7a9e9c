/*
 * Fixed string vocabularies for an item's GST nature and material type, each with an All list in
 * declaration order.
 */
namespace BrineZo.Domain.Entities;

public static class GstNatures
{
    public const string Taxable = "Taxable";
    public const string Exempt = "Exempt";
    public const string NilRated = "Nil-Rated";
    public const string NonGst = "Non-GST";
    public static readonly IReadOnlyList<string> All = [Taxable, Exempt, NilRated, NonGst];
}

public static class MaterialTypes
{
    public const string Commodity = "Commodity";
    public const string Raw = "Raw";
    public const string Finish = "Finish";
    public const string BiProducts = "BiProducts";
    /// <summary>
    /// Unlike the other values, this one contains a space, so stored strings must match this exact
    /// text.
    /// </summary>
    public const string PackingMaterial = "Packing Material";
    public static readonly IReadOnlyList<string> All = [Commodity, Raw, Finish, BiProducts, PackingMaterial];
}
