/*
 * While Play is on and AudioController.DoesInstanceExist returns non-null, counts NextPulse down
 * by frame time. When it reaches zero, it plays a composite sound at this object and resets the
 * count to 3 seconds.
 */
using UnityEngine;

public class RalvaNorTestBehavior : MonoBehaviour
{
    public bool Play;
    public const float PulseFrq = 3.0f;
    public float NextPulse;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if(Play && (AudioController.DoesInstanceExist() != null ))
        {
            NextPulse -= Time.deltaTime;
            if( NextPulse <= 0.0f )
            {
                BFAudioManager.PlayCompositeSound( "impact_bodyfall", this.gameObject.transform );
                // Resetting rather than adding the interval back drops any overshoot.
                NextPulse = PulseFrq;
            }
        }

    }
}
