namespace BrineZo.Data;

/// An open batch of an item with its expiry and the quantity left.
public record ItemBatch(string BatchNo, DateOnly? Expiry, decimal Remaining)
{
    /// <summary>
    /// Expiry segment is omitted when null; quantity drops trailing zeros, so 12.50 shows as "12.5
    /// left" and 3.00 as "3 left".
    /// </summary>
    public string Display => $"{BatchNo}{(Expiry is { } e ? $"  ·  exp {e:dd-MM-yyyy}" : "")}  ·  {Remaining:0.##} left";
}
