/*
 * Static helpers for walking Unity transform hierarchies: testing ancestry, switching an object
 * and its children on or off, and searching an object and its descendants for a component by type
 * or by GameObject name. Every activation change goes through SetActiveSelf.
 */
using EVVONEX;
using U = UnityEngine;

public class Utility
{
    /// <summary>
    /// Walks up from child through each parent. An object counts as its own child, so IsChild(a, a)
    /// is true.
    /// </summary>
    public static bool IsChild(U.Transform parent, U.Transform child)
    {
        if (parent == null || child == null) return false;
        while (child != null)
        {
            if (child == parent) return true;
            child = child.parent;
        }
        return false;
    }

    /// <summary>
    /// Always activates the object itself. If any direct child is already active, it returns
    /// without touching the children; otherwise it recurses into every child. With children A
    /// inactive and B active, only the parent changes.
    /// </summary>
    static void Activate (U.Transform transform)
	{
        SetActiveSelf(transform.gameObject, true);

        for (int i = 0, imax = transform.childCount; i < imax; ++i)
        {
            U.Transform child = transform.GetChild(i);
            if (child.gameObject.activeSelf) return;
        }

        for (int i = 0, imax = transform.childCount; i < imax; ++i)
        {
            U.Transform child = transform.GetChild(i);
            Activate(child);
        }
	}

	/// <summary>
	/// Recursively set the game object's state.
	/// </summary>

	static void Deactivate (U.Transform transform) { SetActiveSelf(transform.gameObject, false); }

	/// <summary>
	/// Enable or disable the game object,ink
	/// </summary>

	public static void SetActive (U.GameObject gob, bool active)
	{
		// The two paths are not symmetric. Activation recurses, but deactivation only turns off
		// this object, so the children keep their activeSelf and are hidden only through the
		// hierarchy.
		if (active) Activate(gob.transform);
		else Deactivate(gob.transform);
	}
    
    /// <summary>
    /// just set the game object's children state
    /// </summary>
    /// <param name="gob"></param>
    /// <param name="state"></param>
    public static void SetActiveChildren(U.GameObject gob, bool state)
    {
        // Applies Activate or Deactivate to each direct child, never to gob itself.
        U.Transform tran = gob.transform;
        if (state)
        {
            for (int i = 0, imax = tran.childCount; i < imax; ++i)
            {
                U.Transform child = tran.GetChild(i);
                Activate(child);
            }
        }
        else
        {
            for (int i = 0, imax = tran.childCount; i < imax; ++i)
            {
                U.Transform child = tran.GetChild(i);
                Deactivate(child);
            }
        }
    }

    /// <summary>
    /// Determines whether the specified game object is active.
    /// </summary>
    public static bool GetActive(U.GameObject gob)
    {
        // Unity's bool conversion makes this false for a null or destroyed object as well as for
        // an inactive one.
        return gob && gob.activeInHierarchy;
    }

    /// <summary>
    /// Like the name
    /// </summary>
    public static void SetActiveSelf(U.GameObject gob, bool state)
    {
        gob.SetActive(state);
    }

    public static U.GameObject GetNamedChild(U.GameObject parent, string name)
    {
        U.Transform t = GetNamedChild<U.Transform>(parent, name);
        return t != null ? t.gameObject : null;
    }

    /// <summary>
    /// Returns null when parent is null or nothing matches.
    /// </summary>
    public static T GetNamedChild<T>(U.GameObject parent, string name) where T : U.Component
    {
        T comp = null;
        if(parent != null)
        {
            // The true argument includes inactive objects, and the results include parent itself.
            // The loop stops at the first exact name match in that order.
            T[] comps = parent.GetComponentsInChildren<T>(true);
            for (int i = 0; comp == null && i < comps.Length; i++)
            {
                T unityComp = comps[i];
                if (unityComp.gameObject.name == name)
                {
                    comp = unityComp;
                }
            }
        }
        return comp;
    }

    /// <summary>
    /// Depth-first search: parent first, then each child subtree in order, returning the first
    /// match found.
    /// </summary>
    public static T FindComponent<T>(U.GameObject parent) where T : U.Component
    {
        T comp = null;
        if(parent != null)
        {

            // The for increment assigns comp from child i and then advances i, so the search stops
            // as soon as a subtree returns a component.
            comp = parent.GetComponent<T>();
            // parent wasn't the one we seek, check all children for seek
            for (int i=0; comp == null && i < parent.transform.childCount; comp = FindComponent<T>(parent.transform.GetChild(i).gameObject), ++i);

        }
        return comp;
    }
}
