// Stand-in for the Java side of the store SDK's billing as bfgPurchase.cs reaches it through the
// Android bridge: com.bigfishgames.bfglib.bfgpurchase.bfgPurchase (the billing service) and
// com.bigfishgames.bfglib.NSNotificationCenter (the notifications it answers with). The store
// answers unpaid: the service starts and purchases can begin, but every purchase ends as failed
// (not paid) unless a test's own call to PayNextPurchase paid for that product first. The store
// has no product catalogue, so it describes no product. Notifications arrive on the main thread at
// the next frame, as they would from the store's thread.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The store's billing Java classes, answering unpaid.
/// </summary>
public static class BillingJavaClasses
{
    const string cInitializeSucceeded = "NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED";
    const string cPurchaseFailed = "NOTIFICATION_PURCHASE_FAILED";
    const string cPurchaseSucceededWithReceipt = "NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT";
    const string cProductInformation = "NOTIFICATION_PURCHASE_PRODUCTINFORMATION";

    sealed class Observer
    {
        public AndroidJavaPeer Target;
        public string Selector;
        public string Name;
    }

    static readonly object sLock = new object();
    static readonly List<Observer> sObservers = new List<Observer>();
    static readonly Dictionary<string, int> sPaidPurchases = new Dictionary<string, int>();
    static readonly List<AndroidJavaPeer> sInventory = new List<AndroidJavaPeer>();
    static bool sServiceStarted;
    static string sPurchaseInProgress;

    /// <summary>
    /// Pays for the next purchase of productId (a test's call): that purchase then succeeds with a
    /// receipt instead of failing. Each call pays for one purchase.
    /// </summary>
    public static void PayNextPurchase(string productId)
    {
        lock (sLock)
        {
            int count;
            sPaidPurchases.TryGetValue(productId, out count);
            sPaidPurchases[productId] = count + 1;
        }
    }

    internal static void Register()
    {
        var center = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.NSNotificationCenter");
        center.Methods["addObserver"] = a =>
        {
            var observer = new Observer
            {
                Target = AndroidJavaBridge.ToPeer(a[0]),
                Selector = AndroidJavaBridge.Convert<string>(a[1]),
                Name = AndroidJavaBridge.Convert<string>(a[2]),
            };
            lock (sLock)
                sObservers.Add(observer);
            return null;
        };
        var centerStatics = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.NSNotificationCenter");
        centerStatics.Methods["defaultCenter"] = a => center;
        AndroidJavaBridge.DefineClass("com.bigfishgames.bfglib.NSNotificationCenter", centerStatics, null);

        var billing = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgpurchase.bfgPurchase");
        billing.Methods["setupService"] = a => null;
        billing.Methods["startUsingService"] = a =>
        {
            bool first;
            lock (sLock)
            {
                first = !sServiceStarted;
                sServiceStarted = true;
            }
            if (first)
                Post(cInitializeSucceeded, null);
            return true;
        };
        billing.Methods["resumeUsingService"] = a => null;
        billing.Methods["stopUsingService"] = a => null;
        billing.Methods["cleanupService"] = a => null;
        billing.Methods["canStartPurchase"] = a =>
        {
            lock (sLock)
                return sServiceStarted && sPurchaseInProgress == null;
        };
        // No catalogue: the store describes no product (the caller keeps an empty description).
        billing.Methods["productInformation"] = a => null;
        billing.Methods["acquireProductInformation"] = a =>
        {
            Post(cProductInformation, null);
            return true;
        };
        billing.Methods["beginPurchase"] = a =>
        {
            lock (sLock)
            {
                if (!sServiceStarted || sPurchaseInProgress != null)
                    return false;
                sPurchaseInProgress = AndroidJavaBridge.Convert<string>(a[0]);
            }
            return true;
        };
        billing.Methods["completePurchase"] = a =>
        {
            string productId = AndroidJavaBridge.Convert<string>(a[0]);
            string payload = AndroidJavaBridge.Convert<string>(a[1]);
            CompletePurchase(productId, payload);
            return null;
        };
        billing.Methods["consumePurchase"] = a =>
        {
            string productId = AndroidJavaBridge.Convert<string>(a[0]);
            lock (sLock)
            {
                int index = sInventory.FindIndex(p => (string)p.Call("getSku", new object[0]) == productId);
                if (index >= 0)
                    sInventory.RemoveAt(index);
            }
            return null;
        };
        billing.Methods["getVolatileInventory"] = a =>
        {
            AndroidJavaPeer[] purchases;
            lock (sLock)
                purchases = sInventory.ToArray();
            var list = new AndroidJavaDelegatePeer("java.util.ArrayList");
            list.Methods["size"] = b => purchases.Length;
            list.Methods["get"] = b => purchases[AndroidJavaBridge.Convert<int>(b[0])];
            var inventory = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgpurchase.Inventory");
            inventory.Methods["getAllPurchases"] = b => list;
            return inventory;
        };

        var billingStatics = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgpurchase.bfgPurchase");
        billingStatics.Methods["sharedInstance"] = a => billing;
        AndroidJavaBridge.DefineClass("com.bigfishgames.bfglib.bfgpurchase.bfgPurchase", billingStatics, null);
    }

    static void CompletePurchase(string productId, string payload)
    {
        bool paid;
        lock (sLock)
        {
            sPurchaseInProgress = null;
            int count;
            paid = sPaidPurchases.TryGetValue(productId, out count) && count > 0;
            if (paid)
            {
                if (count == 1)
                    sPaidPurchases.Remove(productId);
                else
                    sPaidPurchases[productId] = count - 1;
            }
        }

        if (!paid)
        {
            // Not paid: the store reports the product id as failed.
            Post(cPurchaseFailed, productId);
            return;
        }

        // The store wraps the game's payload as the "game" field of its own payload.
        string developerPayload = MiniJSON.Json.Serialize(new Dictionary<string, object> { { "game", payload } });
        string token = Guid.NewGuid().ToString("N");
        var purchase = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgpurchase.Purchase");
        purchase.Methods["getSku"] = b => productId;
        purchase.Methods["getToken"] = b => token;
        purchase.Methods["getDeveloperPayload"] = b => developerPayload;
        lock (sLock)
            sInventory.Add(purchase);
        Post(cPurchaseSucceededWithReceipt, purchase);
    }

    /// <summary>Delivers a notification to its observers on the main thread at the next frame.</summary>
    static void Post(string name, object obj)
    {
        Engine.Post(() =>
        {
            Observer[] observers;
            lock (sLock)
                observers = sObservers.FindAll(o => o.Name == name).ToArray();
            foreach (Observer observer in observers)
            {
                var notification = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.NSNotification");
                notification.Methods["getName"] = b => name;
                notification.Methods["getObject"] = b => obj;
                observer.Target.Call(observer.Selector, new object[] { notification });
            }
        });
    }
}
