// Stand-in for the store SDK's notification that product information arrived
// (bfgPurchaseProductInformationNotification).
using System.Collections.Generic;

/// <summary>
/// Sent when the store has answered a request for product information. The game reads the
/// answer through bfgPurchase.productInformation, not from the notification.
/// </summary>
public class bfgPurchaseProductInformationNotification : bfgPurchaseNotification
{
    public bfgPurchaseProductInformationNotification(string[] productIds, Dictionary<string, bfgProductInfo> productInformation)
    {
        this.productIds = productIds;
        this.productInformation = productInformation;
    }

    /// <summary>The products asked about; may be null.</summary>
    public string[] productIds { get; private set; }

    /// <summary>What the store knows of them by product id; may be null.</summary>
    public Dictionary<string, bfgProductInfo> productInformation { get; private set; }
}
