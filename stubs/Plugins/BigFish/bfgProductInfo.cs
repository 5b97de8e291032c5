// Stand-in for the store SDK's product description (bfgProductInfo): plain values copied from
// the store; an empty one means the store had nothing on the product.

/// <summary>
/// What the store knows of one product: id, title, description and price.
/// </summary>
public class bfgProductInfo
{
    /// <summary>The store's product id.</summary>
    public string productId;

    /// <summary>The product's title as the store shows it.</summary>
    public string title;

    /// <summary>The product's description as the store shows it.</summary>
    public string description;

    /// <summary>The price as display text, with its currency.</summary>
    public string priceString;

    /// <summary>The price as a number; 0 when the store gave none.</summary>
    public double price;
}
