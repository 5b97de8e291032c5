namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// Finds the loaded VisualUxComponent that a key names for the game object a context (an
    /// animator or a behaviour on an object's visual) belongs to. Anvil hands out a
    /// DefaultVisualUxComponentResolver.
    /// </summary>
    public interface IVisualUxComponentResolver
    {
        /// <summary>
        /// Returns null when nothing matches.
        /// </summary>
        VisualUxComponent GetUxComponent(UnityEngine.Object context, string uxComponentKey);
    }
}
