using System;

/// <summary>
/// A callback a UXTimerManager runs once its delay has passed. The callback gets the timer itself,
/// so it can reschedule or inspect it; Stop cancels a timer that has not fired yet.
/// </summary>
public sealed class UXTimer
{
    private UXTimerManager mManager;
    private Action<UXTimer> mCallback;
    private float mInvokeTime;

    internal UXTimer(UXTimerManager manager, float invokeTime, Action<UXTimer> callback)
    {
        mManager = manager;
        mInvokeTime = invokeTime;
        mCallback = callback;
    }

    /// <summary>
    /// Manager time (seconds of frame time summed by its Update) at which the callback runs.
    /// </summary>
    public float InvokeTime
    {
        get { return mInvokeTime; }
    }

    /// <summary>
    /// Cancels the timer; stopping a timer that already ran or was stopped does nothing.
    /// </summary>
    public void Stop()
    {
        if (mManager == null)
        {
            return;
        }

        UXTimerManager manager = mManager;
        mManager = null;
        manager.Remove(this);
    }

    /// <summary>
    /// Detaches the timer from its manager and runs the callback once.
    /// </summary>
    internal void Invoke()
    {
        if (mManager == null)
        {
            return;
        }

        mManager = null;
        if (mCallback != null)
        {
            mCallback(this);
        }
    }

    internal void Detach()
    {
        mManager = null;
    }
}
