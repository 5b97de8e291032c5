// Stand-in for the SDK's analytics reporting (bfgGameReporting). There is no reporting service
// here: events are not sent anywhere.
using System.Collections.Generic;

/// <summary>
/// Sends game events to the SDK's analytics.
/// </summary>
public static class bfgGameReporting
{
    /// <summary>
    /// Sends one custom event. Nothing is sent: there is no reporting service here (and the game
    /// only calls this once bfgManager.isInitialized(), which stays false).
    /// </summary>
    public static void logCustomEvent(string name, int value, int level, string details1, string details2, string details3, Dictionary<string, object> additionalDetails)
    {
    }
}
