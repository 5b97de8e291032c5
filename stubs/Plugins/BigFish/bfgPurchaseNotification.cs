// Stand-in for the store SDK's base of typed purchase notifications (bfgPurchaseNotification).

/// <summary>
/// Base of the typed notifications the store sends; handlers are chosen by the concrete type.
/// </summary>
public abstract class bfgPurchaseNotification
{
}
