// Stand-in for the Unity engine: AudioClip and AudioListener. Nothing is heard.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioListener : Behaviour
    {
    }
}
