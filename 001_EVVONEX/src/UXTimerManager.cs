using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Frame-driven delayed calls for the UX (the sim has its own RTSTimerManager on game time). The
/// owner calls Update once a frame; each Update adds Time.deltaTime to the manager's clock and runs
/// every timer that is due, in the order they were made. Timers made while Update runs are not
/// looked at before the next Update, so a callback that reschedules itself runs at most once a
/// frame.
/// </summary>
public sealed class UXTimerManager
{
    private float mTime;
    private List<UXTimer> mTimers = new List<UXTimer>();
    private List<UXTimer> mAdded = new List<UXTimer>();

    /// <summary>
    /// Runs the callback once delay seconds of frame time have passed. A delay of 0 or less runs it
    /// on the next Update.
    /// </summary>
    public UXTimer DelayedCall(float delay, Action<UXTimer> callback)
    {
        UXTimer timer = new UXTimer(this, mTime + Mathf.Max(0f, delay), callback);
        mAdded.Add(timer);
        return timer;
    }

    /// <summary>
    /// Runs the callback on the next Update: a delay of 0, as the clock never goes back.
    /// </summary>
    public UXTimer DoNextFrame(Action<UXTimer> callback)
    {
        return DelayedCall(0f, callback);
    }

    /// <summary>
    /// Cancels every pending timer without running it. Slots of stopped or running timers are null.
    /// </summary>
    public void StopAll()
    {
        for (int i = 0; i < mTimers.Count; i++)
        {
            if (mTimers[i] != null)
            {
                mTimers[i].Detach();
            }
        }
        for (int i = 0; i < mAdded.Count; i++)
        {
            mAdded[i].Detach();
        }
        mTimers.Clear();
        mAdded.Clear();
    }

    public void Update()
    {
        mTime += Time.deltaTime;

        // Timers made since the last Update join the list now, so they are due from this pass on.
        if (mAdded.Count > 0)
        {
            mTimers.AddRange(mAdded);
            mAdded.Clear();
        }

        try
        {
            // A callback may stop other timers (which nulls their slot) or make new ones (which go
            // to mAdded), so the list is walked by index and compacted afterwards.
            for (int i = 0; i < mTimers.Count; i++)
            {
                UXTimer timer = mTimers[i];
                if (timer == null || timer.InvokeTime > mTime)
                {
                    continue;
                }

                mTimers[i] = null;
                timer.Invoke();
            }
        }
        finally
        {
            mTimers.RemoveAll(t => t == null);
        }
    }

    /// <summary>
    /// Called by UXTimer.Stop.
    /// </summary>
    internal void Remove(UXTimer timer)
    {
        if (mAdded.Remove(timer))
        {
            return;
        }

        // The slot is only cleared, so the indices stay valid while Update walks the list; the
        // next Update drops it.
        int index = mTimers.IndexOf(timer);
        if (index >= 0)
        {
            mTimers[index] = null;
        }
    }
}
