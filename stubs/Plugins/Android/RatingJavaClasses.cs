// Stand-in for the Java side of the SDK's rating prompt (com.bigfishgames.bfglib.bfgRating) as
// bfgRating.android.cs reaches it: there is no store page to rate here, so no rate button is shown.
using UnityEngine;

/// <summary>
/// The rating prompt's Java class.
/// </summary>
public static class RatingJavaClasses
{
    internal static void Register()
    {
        var rating = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgRating");
        rating.Methods["canShowMainMenuRateButton"] = a => false;
        rating.Methods["mainMenuRateApp"] = a => null;

        var statics = new AndroidJavaDelegatePeer("com.bigfishgames.bfglib.bfgRating");
        statics.Methods["sharedInstance"] = a => rating;
        AndroidJavaBridge.DefineClass("com.bigfishgames.bfglib.bfgRating", statics, null);
    }
}
