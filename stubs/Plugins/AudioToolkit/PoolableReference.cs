// Stand-in for the audio toolkit's PoolableReference<T>: a reference to a pooled component that
// reads as null once the component is gone.
using UnityEngine;

/// <summary>
/// Holds a component and gives null once it has been destroyed.
/// </summary>
public class PoolableReference<T> where T : Component
{
    T mItem;

    /// <summary>The component, or null when none is set or it has been destroyed.</summary>
    public T Get()
    {
        // Unity's == null is true for a destroyed component.
        if (mItem == null)
            return null;
        return mItem;
    }

    /// <summary>Holds item (null clears).</summary>
    public void Set(T item)
    {
        mItem = item;
    }
}
