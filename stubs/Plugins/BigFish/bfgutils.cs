// Stand-in for the SDK's utilities (bfgutils): the install's unique device id.
using System;
using UnityEngine;

/// <summary>
/// SDK helpers.
/// </summary>
public static class bfgutils
{
    const string cUdidKey = "bfgutils.bfgUDID";

    /// <summary>
    /// A unique id of this install: made once as a random GUID and kept in PlayerPrefs, so it
    /// stays the same from run to run.
    /// </summary>
    public static string bfgUDID()
    {
        string udid = PlayerPrefs.GetString(cUdidKey, string.Empty);
        if (string.IsNullOrEmpty(udid))
        {
            udid = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString(cUdidKey, udid);
        }
        return udid;
    }
}
