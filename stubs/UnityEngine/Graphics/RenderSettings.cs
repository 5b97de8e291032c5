// Stand-in for the Unity engine: RenderSettings (+ FogMode), the scene's lighting and fog values.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3,
    }

    /// <summary>
    /// These values are only stored here, so setting them changes no drawing or fog, unlike Unity,
    /// where they set the scene's lighting and fog.
    /// </summary>
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Material skybox { get; set; }
        public static Cubemap customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int reflectionBounces { get; set; } = 1;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    }
}
