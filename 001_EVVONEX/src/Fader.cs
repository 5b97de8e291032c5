/*
 * Stores only four inspector fields for a fade and defines no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

public class Fader : MonoBehaviour
{

    public bool AutoPlay;
    public float delay = 0.6f;
    public float length = 1f;
    public float FinalOpacity = 1f;

}
