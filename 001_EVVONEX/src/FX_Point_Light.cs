/*
 * After delay seconds, sets the light's color and uses LeanTween to raise its intensity from 0 to
 * maxIntensity over half of duration, then lower it back to 0 over the other half. Nothing is
 * scheduled when no light is assigned at Start.
 */
using UnityEngine;


public class FX_Point_Light : MonoBehaviour
{
    public Light omniLight;

    public Color lightColor;
    [Range(0, 8)]
    public float maxIntensity;
    public float duration;
    public float delay;

    void Start ()
    {
		if(omniLight != null)
        {
            LeanTween.delayedCall(delay, animLight);
        }
	}

    void animLight()
    {
        omniLight.color = lightColor;

        LeanTween.value(omniLight.gameObject, a =>
        {
            omniLight.intensity = a;
        }, 0, maxIntensity, duration * 0.5f).setOnComplete(() =>
        {
            LeanTween.value(omniLight.gameObject, a =>
            {
                omniLight.intensity = a;
            }, maxIntensity, 0, duration * 0.5f);
        });
    }
}
