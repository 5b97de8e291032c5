// Stand-in for the store SDK's raw notification (bfgNativeNotification): the name of a notification
// from the native side and the native object that came with it.
using UnityEngine;

/// <summary>
/// A notification as the native SDK sent it, before it is turned into a typed notification.
/// </summary>
public class bfgNativeNotification
{
    /// <summary>The notification's name, e.g. NOTIFICATION_PURCHASE_FAILED.</summary>
    public string Name { get; set; }

    /// <summary>The native object sent with the notification.</summary>
    public AndroidJavaObject PlatformData { get; set; }
}
