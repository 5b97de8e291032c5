/*
 * An empty MonoBehaviour whose only member is a parameterless constructor.
 */
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using UnityEngine;

public class UIManagerNode : MonoBehaviour {
    public UIManagerNode() {
    }
}
