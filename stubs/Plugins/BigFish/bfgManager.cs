// Stand-in for the SDK's manager (bfgManager). The native SDK is not on this machine and is never
// started, so it reports itself as not initialised and the calls that need it do nothing.

/// <summary>
/// The SDK's lifecycle: whether it is up, and the hook that hands it the current view.
/// </summary>
public static class bfgManager
{
    /// <summary>
    /// False: there is no native SDK here to start, so reporting and the like stay off.
    /// </summary>
    public static bool isInitialized()
    {
        return false;
    }

    /// <summary>
    /// Hands the SDK the current view for its own screens; there are none here, so nothing
    /// happens.
    /// </summary>
    public static void updateViewController()
    {
    }
}
