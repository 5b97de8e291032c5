/*
 * Connects a Unity game on Android to Java login and account classes through AndroidJavaClass and
 * AndroidJavaProxy. Some public static methods simply call the Java side and return its answer.
 * The others take a C# callback and register it with BFPluginListener.Instance to get an id. They
 * then pass a Java listener proxy whose completion sends that id, plus any payload, through
 * UnityPlayer.UnitySendMessage to BFPluginListener's HandleUnityMessage. Calls that set up
 * listeners or present screens are posted to the Android UI thread with runOnUiThread, and
 * RaveUser and RaveContact are plain field holders.
 */
using System;
using UnityEngine;

public class RaveUser
{
    public bool isGuest;
    public string displayName;
    public string realName;
    public string username;
    public string email;
    public string raveId;
    public string facebookId;
    public string twitterId;
    public string googlePlusId;
    public string thirdPartyId;
    public string gender;
    public string pictureURL;
}

public class RaveContact
{
    public RaveUser user;
    public bool isEmail;
    public bool isRaveSocial;
    public bool isFacebook;
    public bool isTwitter;
    public bool isGooglePlus;
    public System.Collections.Generic.Dictionary<string, string> externalIds;
    public string displayName;
    public string thirdPartySource;
    public string key;
}


/**
  * This class wraps the Android Rave SDK for use in the Rave Unity plugin
  * It should only be consumed by other Unity code, as the RaveInterface is a much more developer-friendly wrapper
  */
public class RaveSocial
{
    /// <summary>
    /// Java listener proxy for the token fetch. On an exception it logs each message from
    /// getMessages, yet it still forwards whatever token the Java side passed to the callback, when
    /// one is set.
    /// </summary>
    private class AccessTokenListener : AndroidJavaProxy
    {
        private Action<string> _callback;
        public AccessTokenListener(Action<string> callback) : base("co.ravesocial.sdk.core.AccessTokenListener")
        {
            _callback = callback;
        }

        public void onComplete(string token, AndroidJavaObject raveException)
        {
            if (raveException != null)
            {
                string[] messages = raveException.Call<string[]>("getMessages");
                foreach (string m in messages)
                {
                    Console.WriteLine(m);
                }
                Debug.Log("Unable to get access token for RaveUser");
            }
            if (_callback != null)
            {
                _callback(token);
            }
        }
    }

    /// <summary>
    /// Proxy for login status changes. Both the status object and any exception are ignored, so the
    /// callback only signals that a change happened, and it is invoked without a null check.
    /// </summary>
    private class RaveLoginStatusListener : AndroidJavaProxy
    {
        private Action _callback;
        public RaveLoginStatusListener(Action callback) : base("co.ravesocial.sdk.login.RaveLoginStatusListener")
        {
            _callback = callback;
        }

        public void onLoginStatusChanged(AndroidJavaObject loginStatus, AndroidJavaObject raveException)
        {
            _callback();
        }
    }

    /// <summary>
    /// Copies the Java list of identity strings into a C# array by index, using size and get,
    /// before handing it to the callback. The exception argument is not read.
    /// </summary>
    private class RaveIdentitiesListener : AndroidJavaProxy
    {
        private Action<string[]> _callback;
        public RaveIdentitiesListener(Action<string[]> callback) : base("co.ravesocial.sdk.core.RaveUsersManager$RaveIdentitiesListener")
        {
            _callback = callback;
        }

        public void onComplete(AndroidJavaObject identities, AndroidJavaObject raveException)
        {
            int count = identities.Call<int>("size");
            string[] resp = new string[count];
            for (int i = 0; i < count; i++)
            {
                resp[i] = identities.Call<string>("get", i);
            }
            _callback(resp);
        }
    }

    // Android ONLY

    private static AndroidJavaRunnable mShowLoginActivityRunnable;
    private static AndroidJavaRunnable mShowAccountInfoRunnable;
    /// <summary>
    /// Each of these properties builds a fresh Java class or object handle on every access, so
    /// nothing is cached between calls.
    /// </summary>
    private static AndroidJavaClass RaveUsersClass
    {
        get { return new AndroidJavaClass("co.ravesocial.sdk.core.RaveUsers"); }
    }
    private static AndroidJavaClass UnityPlayerClass
    {
        get { return new AndroidJavaClass("com.unity3d.player.UnityPlayer"); }
    }
    private static AndroidJavaObject RaveInstance
    {
        get { return new AndroidJavaClass("com.bigfishgames.bfglib.bfgreporting.bfgRave").CallStatic<AndroidJavaObject>("sharedInstance"); }
    }
    private static AndroidJavaObject UnityActivity
    {
        get { return UnityPlayerClass.GetStatic<AndroidJavaObject>("currentActivity"); }
    }

    /// <summary>
    /// Fills a new RaveUser by calling one Java getter per field on the given user object.
    /// </summary>
    private static RaveUser CreateRaveUserFromJavaObject(AndroidJavaObject user)
    {
        return new RaveUser
        {
            isGuest = user.Call<bool>("isGuest"),
            displayName = user.Call<string>("getDisplayName"),
            realName = user.Call<string>("getRealName"),
            username = user.Call<string>("getUsername"),
            email = user.Call<string>("getEmail"),
            raveId = user.Call<string>("getRaveId"),
            facebookId = user.Call<string>("getFacebookId"),
            twitterId = user.Call<string>("getTwitterId"),
            googlePlusId = user.Call<string>("getGooglePlusId"),
            thirdPartyId = user.Call<string>("getThirdPartyId"),
            pictureURL = user.Call<string>("getPictureURL"),
        };
    }

    /// <summary>
    /// UnitySendMessage delivers the third string to the named method on the named GameObject in
    /// Unity. Here it carries the callback id and payload out of a Java listener.
    /// </summary>
    private static void UnitySendMessage(string callbackListenerName, string callbackMethodName, string callbackId)
    {
        UnityPlayerClass.CallStatic("UnitySendMessage", callbackListenerName, callbackMethodName, callbackId);
    }

    /**
        * Called to check if this plugin is supported for this platform and Rave SDK version to enable necessary Unity features.
        */
    public static bool IsEnabled()
    {
        return true;
    }

    /// <summary>
    /// Registers loginHandler first to obtain its id. Then, on the Android UI thread, it installs a
    /// login status listener that sends only that id on every change, so loginHandler takes no
    /// arguments and never sees the status.
    /// </summary>
    public static void Initialize(Action loginHandler)
    {
        string callbackListenerName = "BFPluginListener";
        string callbackMethodName = "HandleUnityMessage";
        string callbackId = BFPluginListener.Instance.RegisterCallback((data) =>
        {
            loginHandler();
        }, false);

        UnityActivity.Call("runOnUiThread", new AndroidJavaRunnable(() =>
        {
            RaveInstance.Call("setupLoginStatusCallbackWithExternalCallback", new RaveLoginStatusListener(() =>
            {
                UnitySendMessage(callbackListenerName, callbackMethodName, callbackId);
            }));
        }));
    }

    /**
        * Shows the native login screen (will be a full scene change on iOS)
        */
    public static void ShowLoginScene()
    {
        // Presenting a screen needs the current activity and runs on the Android UI thread, so the
        // call returns before the screen appears.
        UnityActivity.Call("runOnUiThread", new AndroidJavaRunnable(() =>
        {
            RaveInstance.Call("presentSignIn", UnityActivity);
        }));
    }

    /**
        * Shows the account info screen (will be a full scene change on iOS)
        */
    public static void ShowAccountInfoScreen()
    {
        UnityActivity.Call("runOnUiThread", new AndroidJavaRunnable(() =>
        {
            RaveInstance.Call("presentProfile", UnityActivity);
        }));
    }

    /**
        * Returns true if RaveUser has been instantiated, false otherwise
        */
    public static bool IsLoggedIn()
    {
        // The result is the Java side's isRaveInitialized flag, read synchronously.
        return RaveInstance.Call<bool>("isRaveInitialized");
    }

    /**
        * Returns true if the current RaveUser is anonymous, false otherwise
        */
    public static bool IsAnonymous()
    {
        // This value and the id below come straight from the shared Java instance on each call.
        return RaveInstance.Call<bool>("isCurrentGuest");
    }

    /**
        * Returns the current user's RaveId
        */
    public static string GetCurrentRaveId()
    {
        return RaveInstance.Call<string>("currentRaveId");
    }

    /**
        * Fetches the access token
        */
    public static void GetUserAccessToken(Action<string> callback)
    {
        string callbackListenerName = "BFPluginListener";
        string callbackMethodName = "HandleUnityMessage";
        // The registered handler passes its data string straight through as the token.
        string callbackId = BFPluginListener.Instance.RegisterCallback((token) =>
        {
            callback(token);
        }, true);

        RaveUsersClass.CallStatic("fetchAccessToken", new AccessTokenListener((token) =>
        {
            // With id "12" and token "abc" the message is "12:abc". A null or empty token sends
            // just "12", with no colon.
            string message = string.IsNullOrEmpty(token) ? callbackId : callbackId + ":" + token;
            UnitySendMessage(callbackListenerName, callbackMethodName, message);
        }));
    }

    /**
        * Gets the identities for the current RaveUser
        */
    public static void FetchAllIdentities(Action<string[]> callback)
    {
        string callbackListenerName = "BFPluginListener";
        string callbackMethodName = "HandleUnityMessage";
        string callbackId = BFPluginListener.Instance.RegisterCallback((data) =>
        {
            // This reverses the comma join done in the Java listener below, so a payload "fb1,tw2"
            // becomes the array ["fb1", "tw2"].
            string[] identities = data.Split(',');
            callback(identities);
        }, false);

        RaveUsersClass.CallStatic("fetchIdentities", new RaveIdentitiesListener((ids) =>
        {
            // With id "5" and identities a and b, the message is "5:a,b".
            UnitySendMessage(callbackListenerName, callbackMethodName, callbackId + ":" + string.Join(",", ids));
        }));
    }
}
