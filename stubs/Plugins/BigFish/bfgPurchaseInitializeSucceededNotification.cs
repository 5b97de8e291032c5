// Stand-in for the store SDK's notification that billing started (bfgPurchaseInitializeSucceededNotification).

/// <summary>
/// Sent when the store's billing service has started.
/// </summary>
public class bfgPurchaseInitializeSucceededNotification : bfgPurchaseNotification
{
}
