/*
 * Resolves a key to the live VisualUxComponent for a Unity object. It walks up from the context, a
 * MonoBehaviour or an Animator, to the nearest RTSBaseObjectVisual, picks that object's building
 * or unit proto, and looks the key up there. The proto component found is then mapped to the
 * instance stored in the active mode UX. A null context, an empty key, no active UX, another
 * context type, no visual found, or an unknown key each yield null.
 */
using UnityEngine;

using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX;
using EVVONEX.UX.RTS;

namespace EVVONEX.UX.RTS
{
    public sealed class DefaultVisualUxComponentResolver : IVisualUxComponentResolver
    {
        public VisualUxComponent GetUxComponent(UnityEngine.Object context, string uxComponentKey)
        {
            VisualUxComponent result = null;

            if (context == null)
                return result;

            if (string.IsNullOrEmpty(uxComponentKey))
                return result;

            RTSBaseModeUX rtsSceneUX = EVVONEX.Anvil.Anvil.ActiveUX;
            if (rtsSceneUX == null)
                return result;

            RTSBaseObjectVisual rtsBaseObjectVisual = null;

            // Animator derives from Behaviour, not MonoBehaviour, so it needs its own branch.
            MonoBehaviour monoB = context as MonoBehaviour;
            if (monoB != null)
            {
                rtsBaseObjectVisual = monoB.GetComponentInParent<RTSBaseObjectVisual>();
            }
            else
            {
                Animator animator = context as Animator;
                if (animator != null)
                {
                    rtsBaseObjectVisual = animator.GetComponentInParent<RTSBaseObjectVisual>();
                }
                else
                {
                    return result;
                }
            }

            if (rtsBaseObjectVisual == null)
                return result;

            RTSBaseObjectUX rtsBaseObjectUX = rtsBaseObjectVisual.UXObject;
            // Buildings use ProtoBuildingUx and everything else uses ProtoUnitUx; both are treated
            // as ProtoPlaceableUx.
            ProtoPlaceableUx protoPlaceableUx = (rtsBaseObjectUX.IsBuilding ? (ProtoPlaceableUx)rtsBaseObjectUX.ProtoBuildingUx : rtsBaseObjectUX.ProtoUnitUx);

            ProtoUxComponent protoUxComponent;
            if (!protoPlaceableUx.TryGetUxComponent(uxComponentKey, out protoUxComponent))
            {
                return result;
            }

            // TryGetValue leaves result null when the active scene holds no instance for this
            // proto.
            rtsSceneUX.VisualUxComponents.TryGetValue(protoUxComponent, out result);

            return result;
        }
    }
}
