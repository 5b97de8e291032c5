/*
 * Pulses the CanvasGroup alpha: t rises by Speed per second, and past 1 the min and max opacities
 * swap and t restarts, reversing direction. A Speed of 0.1 gives 10-second legs.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
public class BFRandomFader : MonoBehaviour
{
    public float Speed = .1f;

    public float MaxOpacity = 1;
    public float MinOpacity = 0;
        
    private CanvasGroup _canvasGroup;

    private float t;
    private bool increase;

    private void Awake () {
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    private void Update () {
        _canvasGroup.alpha = Mathf.Lerp(MinOpacity, MaxOpacity, t);
        t += Speed * Time.deltaTime;
        if (t > 1) {
            float temp = MaxOpacity;
            MaxOpacity = MinOpacity;
            MinOpacity = temp;
            t = 0;
        }
    }
}
