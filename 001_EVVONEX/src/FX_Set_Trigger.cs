/*
 * Fires a Garrison or Glow trigger on the first Animator on this object or its children, delay
 * seconds after Start. If no Animator is found at Start, nothing is scheduled.
 */
using UnityEngine;

public class FX_Set_Trigger : MonoBehaviour
{
    public enum Trigger
    {
        Garrison,
        Glow
    }

    public Trigger trigger;

    public float delay;

    private Animator anim;
    private int triggerId;
    private int garrisonAnimTrigger = BFAnimatorUtils.StringToHash("Garrison");
    private int glowAnimTrigger = BFAnimatorUtils.StringToHash("Glow");

    // Use this for initialization
    void Start()
    {
        anim = gameObject.GetComponentInChildren<Animator>();
        if (anim == null) return;

        switch (trigger)
        {
            case Trigger.Garrison:
                triggerId = garrisonAnimTrigger;
                break;
            case Trigger.Glow:
                triggerId = glowAnimTrigger;
                break;
        }

        LeanTween.delayedCall(delay, SetTrigger);
    }

    void SetTrigger()
    {
        // The Animator is checked again at call time, since it may have been destroyed during the
        // delay. The trigger is set only when HasParameter confirms the hash.
        if (anim != null && MFX_Prefab.HasParameter(anim, triggerId))
        {
            anim.SetTrigger(triggerId);
        }
    }
}
