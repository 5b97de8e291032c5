/*
 * Base for animator state behaviours that look up visual resources. Each subclass supplies a key,
 * and GetVisualUxComponent asks the Anvil resolver for the component that matches the animator and
 * that key. GetPrefab then reads a prefab from that component's KeyToPrefab map. GetPrefab accepts
 * a null component and returns null, so a caller can chain both lookups and fall back to its own
 * prefab.
 */
using UnityEngine;
using EVVONEX.UX.RTS;
using EVVONEX.Anvil;

public abstract class BFFXStateMachineBehaviour : StateMachineBehaviour
{
    public abstract string UxComponentKey { get; }

    protected RTSBaseObjectUX GetBaseObjectUX(Animator animator)
    {
        // Searches the animator's own object and then its parents; returns null when no visual is
        // found.
        var visual = animator.GetComponentInParent<RTSBaseObjectVisual>();
        if (visual == null)
        {
            return null;
        }

        return visual.UXObject;
    }

    protected VisualUxComponent GetVisualUxComponent(Animator animator)
    {
        if (animator == null)
        {
            Debug.LogError("animator != null", this);
            return null;
        }

        var resolver = Anvil.VisualUxComponentResolver;
        var component = resolver.GetUxComponent(animator, this.UxComponentKey);

        if (component == null)
        {
            Debug.LogWarningFormat(this, "component != null. {0}", this.UxComponentKey);
            return null;
        }

        return component;
    }

    protected GameObject GetPrefab(VisualUxComponent component, string prefabKey, bool errorOnNull = true)
    {
        if (component == null)
        {
            return null;
        }

        GameObject prefab;
        // A key that is absent from the map also yields null.
        if (!component.KeyToPrefab.TryGetValue(prefabKey, out prefab))
        {
            if (errorOnNull)
            {
            }

            return null;
        }

        return prefab;
    }
}
