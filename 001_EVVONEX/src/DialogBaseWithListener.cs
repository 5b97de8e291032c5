/*
 * Extends the base dialog so that simulation and UX events are only queued when they arrive and
 * are handled later in Update, on the dialog's own frame. Setup subscribes to the active UX,
 * SetSimulation swaps the simulation subscription, and Cleanup removes both. Subclasses override
 * the two handler hooks to react.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX.RTS;
using UnityEngine;
using System.Collections.Generic;
using EVVONEX.Anvil;
using TMPro;

/// <summary>
/// This is a dialog that attaches its self to player event changes, when players are added or removed from the simulation this dialog will be notified
/// </summary>
public class DialogBaseWithListener : DialogBase
{
    protected RTSSimulation mSimulation;
    private RTSBaseModeUX mUx;

    private List<RTSSimEvent> mSimEventQueue = new List<RTSSimEvent>();
    private List<RTSBaseModeUX.RTSUXEvent> mUxEventQueue = new List<RTSBaseModeUX.RTSUXEvent>();

    protected void SetSimulation(RTSSimulation sim) {
        // The old simulation is always unsubscribed first, so passing the same simulation again
        // does not add a second handler. Queued events are kept only when the simulation is
        // unchanged.
        if(mSimulation != null) {
            mSimulation.OnSimEvent -= QueueSimEvent;
            if(mSimulation != sim) {
                mSimEventQueue.Clear();
            }
        }

        mSimulation = sim;
        if(mSimulation != null) {
            mSimulation.OnSimEvent += QueueSimEvent;
        }        
    }

    public override void Setup(object state, System.Action callback) {
        mUx = Anvil.ActiveUX;
        // Anvil.ActiveUX must be non-null when Setup is called, because it is dereferenced here
        // without a check.
        mUx.OnUxEvent += QueueUxEvent;
        base.Setup(state, callback);
    }

    private void QueueUxEvent(RTSBaseModeUX.RTSUXEvent uxEvent) {
        mUxEventQueue.Add(uxEvent);
    }

    private void QueueSimEvent(RTSSimEvent simEvent) {
        mSimEventQueue.Add(simEvent);
    }

    private void ProcessEvents() {
        // While no simulation is set, pending simulation events stay in the queue and are not
        // handled.
        if(mSimulation != null) {
            foreach(RTSSimEvent e in mSimEventQueue) {
                HandleSimEvent(e);
            }
            mSimEventQueue.Clear();
        }

        foreach(RTSBaseModeUX.RTSUXEvent e in mUxEventQueue) {
            HandleUXEvent(e);
        }
        mUxEventQueue.Clear();
    }

    public override void Cleanup() {
        base.Cleanup();
        if(mSimulation != null) {
            mSimulation.OnSimEvent -= QueueSimEvent;
        }

        if(mUx != null)
            mUx.OnUxEvent -= QueueUxEvent;
        
    }

    protected override void Update() {
        base.Update();
        ProcessEvents();
    }

    protected virtual void HandleSimEvent(RTSSimEvent simEvent) {
    }

    protected virtual void HandleUXEvent(RTSBaseModeUX.RTSUXEvent uxEvent) {
    }
}
