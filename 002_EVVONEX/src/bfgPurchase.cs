/*
 * Static facade over a Java billing library, reached through Unity's Android Java bridge.
 * startService must run first: it captures the current activity and the Java shared instance, then
 * on the Android UI thread subscribes to every notification name that has a registered factory and
 * starts the Java service. Most later calls go through runOnUiThread, which does nothing until the
 * activity is set. Java notifications arrive on a proxy, are handed to
 * BFPluginListener.CallOnUnityThread, turned into typed objects by the factory registered for
 * their name, and passed to the handler registered for that object's type. Queries fall back to
 * false, an empty product info or an empty array when the Java instance is missing.
 */
using UnityEngine;
using MiniJSON;
using System;
using System.Collections.Generic;

public class bfgPurchase
{
    private const string NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED = "NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED";
    private const string NOTIFICATION_BILLING_INITIALIZE_FAILED = "NOTIFICATION_BILLING_INITIALIZE_FAILED";
    private const string NOTIFICATION_PURCHASE_FAILED = "NOTIFICATION_PURCHASE_FAILED";
    private const string NOTIFICATION_PURCHASE_SUCCEEDED = "NOTIFICATION_PURCHASE_SUCCEEDED";
    private const string NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT = "NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT";
    private const string NOTIFICATION_PURCHASE_PRODUCTINFORMATION = "NOTIFICATION_PURCHASE_PRODUCTINFORMATION";

    // Notification subscription/dispatch
    private static Dictionary<Type, Action<bfgPurchaseNotification>> _notificationHandlers = new Dictionary<Type, Action<bfgPurchaseNotification>>();
    /// <summary>
    /// Keyed by Java notification name; these keys also decide which names startService subscribes
    /// to, so factories have to exist before startService runs.
    /// </summary>
    private static Dictionary<string, Func<bfgNativeNotification, bfgPurchaseNotification>> _notificationFactories = new Dictionary<string, Func<bfgNativeNotification, bfgPurchaseNotification>>();

    private static AndroidJavaClass _unityPlayer;
    private static AndroidJavaClass _jc;
    private static AndroidJavaObject _jo;
    private static AndroidJavaObject _activity;

    /// <summary>
    /// The static constructor runs before any member is first used, so the factories are always
    /// registered before startService reads them.
    /// </summary>
    static bfgPurchase()
    {
        Platform_RegisterFactories();
    }

    /// <summary>
    /// One handler per notification type; registering again for the same type replaces the old
    /// handler.
    /// </summary>
    public static void registerNotificationHandler<T>(Action<T> handler) where T : bfgPurchaseNotification
    {
        _notificationHandlers[typeof(T)] = (notif) => handler((T)notif);
    }

    public static void acquireProductInformationForProducts(string[] productIds)
    {
        // An empty array returns without calling Java; a null array throws on Length.
        if (productIds.Length == 0)
            return;

        Platform_acquireProductInformationForProducts(productIds);
    }

    public static bool canStartPurchase()
    {
        bool canStart = false;
        // Stays false when startService has not created the Java instance.
        Platform_canStartPurchase(ref canStart);
        return canStart;
    }

    public static bool canStartPurchase(string productId)
    {
        bool canStart = false;
        Platform_canStartPurchaseForProduct(productId, ref canStart);
        return canStart;
    }

    public static void finishPurchase(string productId)
    {
        // The consume call runs on the UI thread and is silently skipped before startService.
        Platform_finishPurchase(productId);
    }

    public static Dictionary<string, bfgProductInfo> productInformation()
    {
        Dictionary<string, bfgProductInfo> ret = null;
        return (ret != null) ? ret : new Dictionary<string, bfgProductInfo>();
    }

    public static bfgProductInfo productInformation(string productId)
    {
        bfgProductInfo productInfo = null;
        // Never null; see Platform_productInformation for the fallback.
        Platform_productInformation(productId, ref productInfo);
        return productInfo;
    }

    public static bool purchaseActivityInProgress()
    {
        bool isInProgress = false;
        return isInProgress;
    }

    public static bfgPurchaseObject[] getOutstandingPurchases()
    {
        bfgPurchaseObject[] outstandingPurchases = null;
        Platform_getOutstandingPurchases(ref outstandingPurchases);
        // Returns an empty array instead of null when Java is unavailable or reading the inventory
        // failed.
        return (outstandingPurchases != null) ? outstandingPurchases : new bfgPurchaseObject[0];
    }

    // String payload is JSON
    public static void startPurchase(string productId, string payload)
    {
        Platform_startPurchase(productId, payload);
    }

    public static void startService(string[] productIds)
    {
        Platform_startService(productIds);
    }

    public static void stopService()
    {
        Platform_stopService();
    }

    public static void resumeService()
    {
        Platform_resumeService();
    }

    public static void cleanupService()
    {
        Platform_cleanupService();
    }

    private static void registerFactory(string notificationName, Func<bfgNativeNotification, bfgPurchaseNotification> factory)
    {
        // An empty name is rejected with the same ArgumentNullException as a null one.
        if (string.IsNullOrEmpty(notificationName))
            throw new ArgumentNullException("notificationName");

        if (factory == null)
            throw new ArgumentNullException("factory");

        _notificationFactories[notificationName] = factory;
    }

    private static void translateNotificationAndRunHandler(bfgNativeNotification nativeNotif)
    {
        Func<bfgNativeNotification, bfgPurchaseNotification> factory = null;
        // Names without a factory throw; only factory keys are subscribed, so this is reached only
        // for a name Java sends without a subscription.
        if (!_notificationFactories.TryGetValue(nativeNotif.Name, out factory))
        {
            throw new InvalidOperationException("Unknown notification name: " + nativeNotif.Name);
        }

        var purchaseNotif = factory(nativeNotif);
        runNotificationHandler(purchaseNotif);
    }

    private static void runNotificationHandler(bfgPurchaseNotification notif)
    {
        if (notif == null)
            throw new ArgumentNullException("notif");

        Action<bfgPurchaseNotification> handler = null;
        // Lookup is by exact runtime type, so a handler registered for a base type does not
        // receive subclasses; with no handler the notification is dropped.
        _notificationHandlers.TryGetValue(notif.GetType(), out handler);

        if (handler != null)
            handler(notif);
    }

    /// <summary>
    /// Proxy for a Java handler interface; Java invokes handleNotification by name, which must
    /// match the selector string passed to addObserver.
    /// </summary>
    class PurchaseNotificationHandler : AndroidJavaProxy
    {
        public PurchaseNotificationHandler()
            : base("com.bigfishgames.bfglib.NSNotificationHandler")
        {
        }

        public void handleNotification(AndroidJavaObject notification)
        {
            var notif = new bfgNativeNotification();
            notif.Name = notification.Call<string>("getName");
            // The Java notification object is kept so factories can read its payload through
            // getObject.
            notif.PlatformData = notification;

            // Translation and handlers are not run on the calling Java thread; the work is passed
            // to BFPluginListener.CallOnUnityThread.
            BFPluginListener.CallOnUnityThread(() => translateNotificationAndRunHandler(notif));
        }
    }

    #region Platform

    private static void Platform_canStartPurchase(ref bool canStart)
    {
        canStart = _jo != null ? _jo.Call<bool>("canStartPurchase") : false;
    }

    private static void Platform_canStartPurchaseForProduct(string productId, ref bool canStart)
    {
        canStart = _jo != null ? _jo.Call<bool>("canStartPurchase", productId) : false;
    }

    private static void Platform_finishPurchase(string productId)
    {
        runOnUiThread(() => _jo.Call("consumePurchase", productId));
    }

    private static void Platform_startService(string[] productIds)
    {
        // Already started up
        if (_activity != null)
        {
            return;
        }

        _unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        _activity = _unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");

        _jc = new AndroidJavaClass("com.bigfishgames.bfglib.bfgpurchase.bfgPurchase");
        _jo = _jc.CallStatic<AndroidJavaObject>("sharedInstance");

        // A single proxy instance is subscribed to every factory name, all on the UI thread.
        runOnUiThread(() =>
        {
            AndroidJavaClass notificationCenterClass = new AndroidJavaClass("com.bigfishgames.bfglib.NSNotificationCenter");
            AndroidJavaObject notificationCenter = notificationCenterClass.CallStatic<AndroidJavaObject>("defaultCenter");
            PurchaseNotificationHandler purchaseNotificationHandler = new PurchaseNotificationHandler();

            // Subscribe to notifications
            foreach (var entry in _notificationFactories)
            {
                notificationCenter.Call("addObserver", purchaseNotificationHandler, "handleNotification", entry.Key, null);
            }

            // Order matters here: the service is set up with the activity, then started (its
            // boolean result is ignored) and resumed.
            _jo.Call("setupService", _activity);
            _jo.Call<bool>("startUsingService");
            _jo.Call("resumeUsingService");
        });
    }

    private static void Platform_stopService()
    {
        runOnUiThread(() => _jo.Call("stopUsingService"));
    }

    private static void Platform_resumeService()
    {
        runOnUiThread(() => _jo.Call("resumeUsingService"));
    }

    private static void Platform_cleanupService()
    {
        runOnUiThread(() => _jo.Call("cleanupService"));
    }

    private static void runOnUiThread(System.Action act)
    {
        // Before startService sets the activity, the action is dropped without any error.
        if (_activity != null)
        {
            _activity.Call("runOnUiThread", new AndroidJavaRunnable(() => act()));
        }
    }

    private static void Platform_RegisterFactories()
    {
        // Register notification factories
        registerFactory(NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED, (nativeNotif) => new bfgPurchaseInitializeSucceededNotification());
        registerFactory(NOTIFICATION_BILLING_INITIALIZE_FAILED, (nativeNotif) => new bfgPurchaseInitializeFailedNotification());
        registerFactory(NOTIFICATION_PURCHASE_PRODUCTINFORMATION, (nativeNotif) => new bfgPurchaseProductInformationNotification(null, null));
        registerFactory(NOTIFICATION_PURCHASE_FAILED, (nativeNotif) =>
        {
            // For a failed purchase the Java object's string form is used as the product id, and
            // the purchase object is built from that product's info.
            var purchaseObj = new GooglePurchaseObject(productInformation(nativeNotif.PlatformData.Call<AndroidJavaObject>("getObject").Call<string>("toString")));
            return new bfgPurchaseFailedNotification(purchaseObj);
        });
        registerFactory(NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT, (nativeNotif) =>
        {
            var purchaseObj = new GooglePurchaseObject(nativeNotif.PlatformData.Call<AndroidJavaObject>("getObject"));
            return new bfgPurchaseSucceededNotification(purchaseObj);
        });
    }

    private static void Platform_productInformation(string productId, ref bfgProductInfo productInfo)
    {
        if (_jo != null)
        {
            try
            {
                // The Java result is read as a map through get("price"), get("description") and
                // get("title").
                AndroidJavaObject prodInfo = _jo.Call<AndroidJavaObject>("productInformation", productId);

                productInfo = new bfgProductInfo();
                productInfo.productId = productId;
                productInfo.priceString = prodInfo.Call<AndroidJavaObject>("get", "price").Call<string>("toString");
                productInfo.description = prodInfo.Call<AndroidJavaObject>("get", "description").Call<string>("toString");
                productInfo.title = prodInfo.Call<AndroidJavaObject>("get", "title").Call<string>("toString");
            }
            catch
            {
            }
        }

        // When _jo is null or the lookup failed before an object was created, a fresh default
        // bfgProductInfo is returned.
        productInfo = (productInfo != null) ? productInfo : new bfgProductInfo();
    }

    private static void Platform_acquireProductInformationForProducts(string[] productIds)
    {
        runOnUiThread(() =>
        {
            var idCount = productIds.Length;

            // Build up an ArrayList of product IDs
            AndroidJavaObject productIDList = new AndroidJavaObject("java.util.ArrayList", idCount);
            for (int productIdIter = 0; productIdIter < idCount; ++productIdIter)
            {
                productIDList.Call<bool>("add", productIds[productIdIter]);
            }

            _jo.Call<bool>("acquireProductInformation", productIDList);
        });
    }

    static private void Platform_startPurchase(string productId, string payload)
    {
        runOnUiThread(() =>
        {
            // completePurchase runs only when beginPurchase returns true; otherwise nothing
            // further happens and no notification is sent from this code.
            if (_jo.Call<bool>("beginPurchase", productId))
                _jo.Call("completePurchase", productId, payload);
        });
    }

    static private void Platform_getOutstandingPurchases(ref bfgPurchaseObject[] outstandingPurchases)
    {
        if (_jo != null)
        {
            try
            {
                // Each purchase in the Java inventory is wrapped as a GooglePurchaseObject, in
                // list order.
                AndroidJavaObject inventory = _jo.Call<AndroidJavaObject>("getVolatileInventory");
                AndroidJavaObject purchaseList = inventory.Call<AndroidJavaObject>("getAllPurchases");

                int purchaseCount = purchaseList.Call<int>("size");
                outstandingPurchases = new bfgPurchaseObject[purchaseCount];

                for (int x = 0; x < purchaseCount; ++x)
                {
                    outstandingPurchases[x] = new GooglePurchaseObject(purchaseList.Call<AndroidJavaObject>("get", x));
                }
            }
            catch
            {
                // Any failure discards the partly filled array, so the public caller gets an empty
                // array rather than partial results.
                outstandingPurchases = null;
            }
        }
    }

    #endregion
}
