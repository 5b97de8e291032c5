// Stand-in for the Java side of the SDKs the game reaches through the Android bridge (the RaveSocial
// sign-in, the store's billing and notification centre, the rating prompt): registers their C#
// peers with the engine stand-in's AndroidJavaBridge. Register runs when this assembly loads and
// may be called again (by the bridge or a host) at no cost.
using System.Runtime.CompilerServices;

/// <summary>
/// Registers the SDK classes' Java-side stand-ins with the Android bridge.
/// </summary>
public static class AndroidSdkJavaClasses
{
    static readonly object sLock = new object();
    static bool sRegistered;

    /// <summary>Defines the SDK's Java classes in the bridge (once).</summary>
    public static void Register()
    {
        lock (sLock)
        {
            if (sRegistered)
                return;
            sRegistered = true;
        }
        RaveJavaClasses.Register();
        BillingJavaClasses.Register();
        RatingJavaClasses.Register();
    }

#pragma warning disable CA2255
    [ModuleInitializer]
    internal static void RegisterOnLoad()
    {
        Register();
    }
#pragma warning restore CA2255
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks a method the runtime calls when the assembly loads (not in netstandard2.0).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
