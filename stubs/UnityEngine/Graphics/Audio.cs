// Stand-in for the Unity engine: AudioClip and AudioListener. Nothing is heard.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; set; }

        public int samples { get; set; }

        public int channels { get; set; } = 1;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        public static bool pause { get; set; }
    }
}
