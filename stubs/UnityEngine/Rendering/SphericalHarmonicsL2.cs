// Stand-in for the Unity engine: UnityEngine.Rendering.SphericalHarmonicsL2 (an ambient probe the
// project passes to RenderSettings; its coefficients are not read here).
namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2
    {
    }
}
