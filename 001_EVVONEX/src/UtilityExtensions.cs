/*
 * Extension-method wrappers that let GameObjects and MonoBehaviours call the Utility searches
 * directly and return null when the receiver is null. Also sets a layer on an object and its
 * descendants.
 */
using UnityEngine;

public static class UtilityExtensions
{

    public static GameObject GetNamedChild(this GameObject parent, string name)
    {
        return parent != null ? Utility.GetNamedChild(parent, name) : null;
    }

    /// <summary>
    /// T is constrained to MonoBehaviour here, so types like Transform or Image can only be
    /// searched through Utility directly.
    /// </summary>
    public static T GetNamedChild<T>(this GameObject parent, string name) where T : MonoBehaviour
    {
        return parent != null ? Utility.GetNamedChild<T>(parent, name) : null;
    }

    public static GameObject GetNamedChild(this MonoBehaviour parent, string name)
    {
        // These null checks use Unity's overloaded ==, so a destroyed behaviour also yields null.
        return parent != null && parent.gameObject != null ? parent.gameObject.GetNamedChild(name) : null;
    }

    public static T GetNamedChild<T>(this MonoBehaviour parent, string name) where T : MonoBehaviour
    {
        return parent != null && parent.gameObject != null ? parent.gameObject.GetNamedChild<T>(name) : null;
    }

    public static T FindComponent<T>(this MonoBehaviour parent) where T : Component
    {
        return parent != null && parent.gameObject != null ? parent.gameObject.FindComponent<T>() : null;
    }

    public static T FindComponent<T>(this GameObject parent) where T : Component
    {
        return parent != null ? Utility.FindComponent<T>(parent) : null;
    }

    public static void SetLayer(this GameObject gameObject, string layer, bool recursive = true)
    {
        // NameToLayer returns -1 for an unknown name, and the range check below then turns the
        // call into a no-op.
        SetLayer(gameObject, LayerMask.NameToLayer(layer), recursive);
    }

    public static void SetLayer(this GameObject gameObject, int layer, bool recursive = true)
    {
        // Unity layers run from 0 to 31; anything outside that range changes nothing.
        if (layer >= 0 && layer < 32)
        {
            gameObject.layer = layer;

            if (recursive)
            {
                // The list includes inactive descendants and the object itself, so its own layer
                // is assigned a second time.
                for (int i = 0; i < gameObject.GetComponentsInChildren<Transform>(true).Length; i++)
                {
                    Transform t = gameObject.GetComponentsInChildren<Transform>(true)[i];
                    t.gameObject.layer = layer;
                }
            }
        }
    }
}
