// Stand-in for the Unity engine: UnityEngine.UI.Mask and RectMask2D (they clip nothing here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Mask : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }
}
