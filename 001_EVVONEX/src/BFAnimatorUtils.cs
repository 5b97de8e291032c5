using System;
using UnityEngine;

/// <summary>
/// A utility container for managing proper animator parameter hashing,
/// especially when debugging. This is mostly an API tool to force us
/// to think about how our hashes resolve, and to better resist accidentally
/// using the wrong animator to fetch a parameter hash if multiple
/// animators are in use.
/// </summary>
internal static class BFAnimatorUtils
{
    /// <summary>
    /// Get human readable formatting of the requested hash value.
    /// In editor mode this will return the mapped string.
    /// In non editor mode this will return null.
    /// </summary>
    /// <param name="hash"></param>
    /// <returns></returns>
    [System.Obsolete("Only usable in editor mode", true)]
    public static string DebugHashToString(int hash)
    {
        return null;
    }

    /// <summary>
    /// A light hook for the base animator call. This enforces that
    /// all of our hashes are created via the correct "call"
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static int StringToHash(this string name)
    {
        // All parameter hashes go through this one call, so they match those Animator gives for
        // the same name.
        var result = Animator.StringToHash(name);
        return result;
    }
}
