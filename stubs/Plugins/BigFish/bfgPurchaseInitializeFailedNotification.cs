// Stand-in for the store SDK's notification that billing failed to start (bfgPurchaseInitializeFailedNotification).

/// <summary>
/// Sent when the store's billing service could not start.
/// </summary>
public class bfgPurchaseInitializeFailedNotification : bfgPurchaseNotification
{
}
