// Stand-in for the Java side of the SDKs the game reaches through the Android bridge (the RaveSocial
// sign-in, the store's billing and notification centre, the rating prompt): registers their C#
// peers with the engine stand-in's AndroidJavaBridge, which calls Register once, when it is first used.

/// <summary>
/// Registers the SDK classes' Java-side stand-ins with the Android bridge.
/// </summary>
public static class AndroidSdkJavaClasses
{
    /// <summary>Defines the SDK's Java classes in the bridge.</summary>
    public static void Register()
    {
        RaveJavaClasses.Register();
        BillingJavaClasses.Register();
        RatingJavaClasses.Register();
    }
}
