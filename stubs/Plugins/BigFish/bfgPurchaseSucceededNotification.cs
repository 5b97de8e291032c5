// Stand-in for the store SDK's notification of a paid purchase (bfgPurchaseSucceededNotification).

/// <summary>
/// Sent when the store reports a purchase as paid.
/// </summary>
public class bfgPurchaseSucceededNotification : bfgPurchaseNotification
{
    public bfgPurchaseSucceededNotification(bfgPurchaseObject purchase)
    {
        this.purchase = purchase;
    }

    /// <summary>The purchase that was paid.</summary>
    public bfgPurchaseObject purchase { get; private set; }
}
