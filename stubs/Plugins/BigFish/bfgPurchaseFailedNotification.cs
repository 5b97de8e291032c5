// Stand-in for the store SDK's notification of a failed or cancelled purchase (bfgPurchaseFailedNotification).

/// <summary>
/// Sent when a purchase failed or was cancelled.
/// </summary>
public class bfgPurchaseFailedNotification : bfgPurchaseNotification
{
    public bfgPurchaseFailedNotification(bfgPurchaseObject purchase)
    {
        this.purchase = purchase;
    }

    /// <summary>The purchase that failed.</summary>
    public bfgPurchaseObject purchase { get; private set; }
}
