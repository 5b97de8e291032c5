// Stand-in for the Unity engine: Sprite, a rectangle of a texture. No sprite assets are read here.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; }

        public Rect rect { get; }
    }
}
