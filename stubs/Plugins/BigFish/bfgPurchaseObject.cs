// Stand-in for the store SDK's C# purchase record (bfgPurchaseObject), the base of the game's
// GooglePurchaseObject. It only holds what a purchase reported; nothing here makes a purchase.

/// <summary>
/// One purchase as the store reported it: the product, quantity, receipt and transaction, and
/// whether it succeeded or was cancelled.
/// </summary>
public class bfgPurchaseObject
{
    /// <summary>The product bought (or tried).</summary>
    public bfgProductInfo productInfo;

    /// <summary>How many units were bought.</summary>
    public int quantity;

    /// <summary>The store's receipt (purchase token); null when there is none.</summary>
    public string receipt;

    /// <summary>The transaction id the game put in the purchase's payload.</summary>
    public string transactionId;

    /// <summary>The store account that bought; null when the store gave none.</summary>
    public string userId;

    /// <summary>True when the user cancelled the purchase.</summary>
    public bool canceled;

    /// <summary>True only when the store reported the purchase as paid.</summary>
    public bool success;
}
