/*
 * Holds an integer Priority, which is 100 unless changed.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class OfferScreen : MonoBehaviour
{
    public int Priority = 100;
}
