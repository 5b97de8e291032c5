// Stand-in for the Java side of the RaveSocial sign-in as RaveSocial.cs reaches it through the
// Android bridge: com.bigfishgames.bfglib.bfgreporting.bfgRave (the signed-in user) and
// co.ravesocial.sdk.core.RaveUsers (access token, identities). Sign-in answers as a guest: the
// guest is signed in from the start, with a Rave id made once per install (kept in PlayerPrefs)
// and an access token made once per run. There is no sign-in screen, so the guest stays a guest.
using System;
using UnityEngine;

/// <summary>
/// The sign-in SDK's Java classes, answering as a signed-in guest.
/// </summary>
public static class RaveJavaClasses
{
    const string cGuestRaveIdKey = "RaveSocial.guestRaveId";
    static string sAccessToken;

    /// <summary>The guest's Rave id, made once per install.</summary>
    public static string GuestRaveId
    {
        get
        {
            string id = PlayerPrefs.GetString(cGuestRaveIdKey, string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(cGuestRaveIdKey, id);
            }
            return id;
        }
    }

    /// <summary>The guest's access token for this run.</summary>
    public static string GuestAccessToken
    {
        get
        {
            if (sAccessToken == null)
                sAccessToken = Guid.NewGuid().ToString("N");
            return sAccessToken;
        }
    }

    internal static void Register()
    {
        var rave = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgreporting.bfgRave");
        rave.Methods["isRaveInitialized"] = a => true;
        rave.Methods["isCurrentGuest"] = a => true;
        rave.Methods["currentRaveId"] = a => GuestRaveId;
        // The guest is signed in before anyone listens, and nothing changes it later.
        rave.Methods["setupLoginStatusCallbackWithExternalCallback"] = a => null;
        rave.Methods["presentSignIn"] = a =>
        {
            Debug.Log("RaveSocial: no sign-in screen here; the player stays a guest.");
            return null;
        };
        rave.Methods["presentProfile"] = a =>
        {
            Debug.Log("RaveSocial: no profile screen here.");
            return null;
        };

        var raveStatics = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgreporting.bfgRave");
        raveStatics.Methods["sharedInstance"] = a => rave;
        AndroidJavaBridge.DefineClass("com.bigfishgames.bfglib.bfgreporting.bfgRave", raveStatics, null);

        var users = new AndroidJavaDelegatePeer("co.ravesocial.sdk.core.RaveUsers");
        users.Methods["fetchAccessToken"] = a =>
        {
            AndroidJavaBridge.ToPeer(a[0]).Call("onComplete", new object[] { GuestAccessToken, null });
            return null;
        };
        users.Methods["fetchIdentities"] = a =>
        {
            string[] identities = { GuestRaveId };
            var list = new AndroidJavaDelegatePeer("java.util.ArrayList");
            list.Methods["size"] = b => identities.Length;
            list.Methods["get"] = b => identities[AndroidJavaBridge.Convert<int>(b[0])];
            AndroidJavaBridge.ToPeer(a[0]).Call("onComplete", new object[] { list, null });
            return null;
        };
        AndroidJavaBridge.DefineClass("co.ravesocial.sdk.core.RaveUsers", users, null);
    }
}
