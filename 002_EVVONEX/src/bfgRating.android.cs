/*
 * Thin Android wrapper that fetches the Java rating shared instance on every call and forwards the
 * request.
 */
using UnityEngine;

public class bfgRating
{
	/// <summary>
	/// Created when the class is first used, so this class only works where that Java class is
	/// present.
	/// </summary>
	static AndroidJavaClass _jc = new AndroidJavaClass("com.bigfishgames.bfglib.bfgRating");
	
	public static void mainMenuRateApp()
	{
		AndroidJavaObject jo = _jc.CallStatic<AndroidJavaObject>("sharedInstance");
		jo.Call("mainMenuRateApp");
	}
	
	public static bool canShowMainMenuRateButton()
	{
		AndroidJavaObject jo = _jc.CallStatic<AndroidJavaObject>("sharedInstance");
		return jo.Call<bool>("canShowMainMenuRateButton");
	}
}
