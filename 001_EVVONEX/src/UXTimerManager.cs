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
    private bool mUpdating;
    private List<UXTimer> mTimers = new List<UXTimer>();
    private List<UXTimer> mAdded = new List<UXTimer>();

    /// <summary>
    /// Runs the callback once delay seconds of frame time have passed. A delay of 0 or less runs it
    /// on the next Update.
    /// </summary>
    public UXTimer DelayedCall(float delay, Action<UXTimer> callback)
    {
        UXTimer timer = new UXTimer(this, mTime + Mathf.Max(0f, delay), false, callback);
        Add(timer);
        return timer;
    }

    /// <summary>
    /// Runs the callback on the next Update.
    /// </summary>
    public UXTimer DoNextFrame(Action<UXTimer> callback)
    {
        UXTimer timer = new UXTimer(this, mTime, true, callback);
        Add(timer);
        return timer;
    }

    /// <summary>
    /// Cancels every pending timer without running it.
    /// </summary>
    public void StopAll()
    {
        for (int i = 0; i < mTimers.Count; i++)
        {
            mTimers[i].Detach();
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

        mUpdating = true;
        try
        {
            // A callback may stop other timers (which nulls their slot) or make new ones (which go
            // to mAdded), so the list is walked by index and compacted afterwards.
            for (int i = 0; i < mTimers.Count; i++)
            {
                UXTimer timer = mTimers[i];
                if (timer == null)
                {
                    continue;
                }

                if (!timer.NextFrame && timer.InvokeTime > mTime)
                {
                    continue;
                }

                mTimers[i] = null;
                timer.Invoke();
            }
        }
        finally
        {
            mUpdating = false;
            mTimers.RemoveAll(t => t == null);
        }
    }

    private void Add(UXTimer timer)
    {
        mAdded.Add(timer);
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

        int index = mTimers.IndexOf(timer);
        if (index < 0)
        {
            return;
        }

        // While Update walks the list the slot is only cleared, so the indices stay valid.
        if (mUpdating)
        {
            mTimers[index] = null;
        }
        else
        {
            mTimers.RemoveAt(index);
        }
    }
}
