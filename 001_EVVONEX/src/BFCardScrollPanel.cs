/*
 * Scroll panel whose item setup fills each child's PlayableCard from the data entry at the same
 * index.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using EVVONEX.PELMEVEL.RTS;

public class BFCardScrollPanel : BFScrollPanel 
{
    public BFCardScrollPanel()
    {
    }
    protected override void Start()
    {
        // Assigned before base.Start() runs. Entries that are neither card instances nor proto
        // cards leave the child unchanged.
        SetupObjectFunction = delegate(int i, Transform child)
        {
            var d = _data[i];
            var inst = d as RTSCardInstanceData;
            if(inst != null)
            {
                child.GetComponent<PlayableCard>().Setup(inst.Proto, inst, PlayableCard.Mode.Normal);
            }
            else
            {
                var proto = d as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoCard;
                if(proto != null)
                {
                    child.GetComponent<PlayableCard>().Setup(proto, null, PlayableCard.Mode.Normal);
                }
            }
        };
        base.Start();
    }
}
