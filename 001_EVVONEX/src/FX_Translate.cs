/*
 * Starts one LeanTween move of this object's local position to moveTo over time seconds, with the
 * chosen easing.
 */
using UnityEngine;

public class FX_Translate : MonoBehaviour
{
    public Vector3 moveTo;
    public float time;
    public LeanTweenType easeType;

    // Use this for initialization
    void Start()
    {
        LTDescr d = LeanTween.moveLocal(gameObject, moveTo, time);
        d.setEase(easeType);
    }
}
