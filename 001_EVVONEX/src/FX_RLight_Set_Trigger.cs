/*
 * After delay seconds, fires a Flash or DarkenWorld trigger on the Animator of the active terrain
 * light. Start only fetches the light and schedules SetTrigger, and the Animator is looked up when
 * that call runs.
 */
using EVVONEX.Anvil;
using UnityEngine;

public class FX_RLight_Set_Trigger : MonoBehaviour
{
    public enum Trigger
    {
        Flash,
        DarkenWorld
    }

    public Trigger trigger;

    public float delay;

    private Light rLight;
    private Animator rAnim;
    private int triggerID;
    /// <summary>
    /// Both hashes are computed per instance when the component is created, so SetTrigger only
    /// picks one of them.
    /// </summary>
    private int flashAnimTrigger = BFAnimatorUtils.StringToHash("Flash");
    private int darkAnimTrigger = BFAnimatorUtils.StringToHash("DarkenWorld");
    
    // Use this for initialization
    void Start()
    {
        rLight = Anvil.ActiveUX.TerrainVisual.ActiveLight;

        LeanTween.delayedCall(delay, SetTrigger);
    }

    void SetTrigger()
    {
        if (rLight != null)
        {
            rAnim = rLight.GetComponent<Animator>();
            // The trigger is set only on an active, enabled Animator, and only when
            // MFX_Prefab.HasParameter reports the chosen hash. Otherwise nothing happens.
            if (rAnim != null && rAnim.isActiveAndEnabled)
            {
                switch (trigger)
                {
                    case Trigger.Flash:
                        triggerID = flashAnimTrigger;
                        break;
                    case Trigger.DarkenWorld:
                        triggerID = darkAnimTrigger;
                        break;
                }

                if (MFX_Prefab.HasParameter(rAnim, triggerID))
                {
                    rAnim.SetTrigger(triggerID);
                }
            }
        }
    }
}
