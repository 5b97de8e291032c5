/*
 * Runs callbacks at set points in simulation game time. RTSTimerManager keeps timers in a list
 * whose emptied slots are reused, and a BitSet marks which slots are free. Each timer stores its
 * own slot in TimerListIndex, where -1 means it is not scheduled. Callers create timers through
 * ScheduleCallback or its delay and frame helpers. Update checks the live timers against the
 * current game time, invokes those that are due and frees their slots. RTSTimerBase.Cancel hands
 * removal back to the same manager.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class RTSTimerManager
  {
    private int                   mNextTimerId;
    private RTSSimulation         mSimulation;
    private List<RTSTimerBase>    mTimers            = new List<RTSTimerBase>();
    /// <summary>
    /// A set bit marks a null slot in mTimers that AddTimer can reuse.
    /// </summary>
    private BitSet                mFreeTimerIndices = new BitSet();

    public RTSTimerManager( RTSSimulation sim )
    {
      mSimulation = sim;
    }

    public void StopAll()
    {
      foreach ( RTSTimerBase timer in mTimers )
      {
        if ( timer != null )
        {
          // Clearing each index makes IsRunning false, so later Cancel or RemoveTimer calls on
          // dropped timers do nothing.
          timer.TimerListIndex = -1;
        }
      }

      mTimers.Clear();
      mFreeTimerIndices = new BitSet();
    }

    public RTSTimer<T> ScheduleCallback<T>( TimeSpan invokeTime, Action<T> callback, T userData )
    {
      RTSTimer<T> t = new RTSTimer<T>( this, invokeTime, callback, userData );

      AddTimer( t );

      return t;
    }

    public RTSTimer<T> DelayedCallback<T>( TimeSpan delay, Action<T> callback, T userData )
    {
      var time = mSimulation.CurrentGameTime;
      time += delay;
      return ScheduleCallback<T>( time, callback, userData );
    }

    public RTSTimer<T> DoThisFrame<T>( Action<T> callback, T userData )
    {
      // Update only skips timers due later than the current game time, so this fires on the next
      // Update even if the clock has not moved.
      return ScheduleCallback( mSimulation.CurrentGameTime, callback, userData );
    }

    public RTSTimer<T> DoNextFrame<T>( Action<T> callback, T userData )
    {
      // Example: at 1.00s with a 0.05s delta, the timer is due at 1.05s.
      var time = mSimulation.CurrentGameTime + mSimulation.GameTimeDelta;
      return ScheduleCallback<T>( time, callback, userData );
    }

    private int AddTimer( RTSTimerBase timer )
    { 
      int timerListIndex = -1;

      // With no free slot the list grows; otherwise the lowest free index is reused.
      if ( mFreeTimerIndices.Cardinality == 0 )
      {
        timerListIndex = mTimers.Count;
        mTimers.Add( timer );
        mFreeTimerIndices.Length = mTimers.Count;
      }
      else
      {
        timerListIndex = mFreeTimerIndices.NextSetBitIndex( 0 );
        if ( timerListIndex == -1 )
        {
          BFDebug.Assert( "timerListIndex != -1" );
          return -1;
        }

        timer.TimerListIndex = timerListIndex;
        mTimers[ timerListIndex ] = timer;

        mFreeTimerIndices[ timerListIndex ] = false;
      }

      timer.TimerListIndex = timerListIndex;
      // Ids keep rising across reused slots, so an Id names one scheduling even after its slot
      // goes to another timer.
      timer.Id = mNextTimerId++;
      return timerListIndex;
    }

    public void RemoveTimer( RTSTimerBase timer )
    {
      if ( timer == null || timer.TimerListIndex == -1 )
      {
        return;
      }

      mTimers[ timer.TimerListIndex ] = null;
      mFreeTimerIndices[ timer.TimerListIndex ] = true;
      timer.TimerListIndex = -1;
    }

    public void Update()
    {
      TimeSpan gameTime = mSimulation.CurrentGameTime;

      // The count of unset bits is taken as the number of live timers. The loop stops once it has
      // seen that many, so trailing empty slots are never visited.
      int nallyTimers = mFreeTimerIndices.CardinalityZeros;
      for ( int i = 0, j = 0; j < nallyTimers && i < mTimers.Count; i++ )
      {
        RTSTimerBase timer = mTimers[ i ];
        if ( timer == null )
        {
          continue;
        }

        ++j;
        if ( timer.InvokeTime > gameTime )
        {
          continue;
        }

        // The callback runs before removal, so it still sees IsRunning as true. If it cancels
        // itself, the following RemoveTimer returns early on the -1 index.
        timer.InvokeCallback();
        RemoveTimer( timer );
      }
    }

    public bool Contains( RTSTimerBase timer )
    {
      // Checking the stored slot against this timer rejects an index that now holds a different
      // timer.
      return timer != null && timer.TimerListIndex >= 0 && timer.TimerListIndex < mTimers.Count &&
          timer == mTimers[ timer.TimerListIndex ];
    }
  }

  public abstract class RTSTimerBase
  {
    private RTSTimerManager      mManager;
    private TimeSpan             mInvokeTime;

    public int Id                 = -1;
    internal int TimerListIndex   = -1;

    public abstract void InvokeCallback();

    protected RTSTimerBase( RTSTimerManager manager, TimeSpan invokeTime )
    {
      mInvokeTime = invokeTime;
      mManager = manager;
    }

    public TimeSpan InvokeTime
    {
      get
      {
        return mInvokeTime;
      }
    }

    public bool IsRunning
    {
      get
      {
        return mManager != null && TimerListIndex != -1;
      }
    }

    public override string ToString()
    {
      return string.Format( "[{0}] #{1} - {2} - {3}",
        TimerListIndex, Id, mInvokeTime, GetType() );
    }

    public void Cancel()
    {
      if ( !IsRunning )
      {
        return;
      }

      mManager.RemoveTimer( this );
    }
  }

  public sealed class RTSTimer<T> : RTSTimerBase
  {
    private Action<T> mCallback;
    private T mUserData;

    public RTSTimer( RTSTimerManager manager, TimeSpan invokeTime, Action<T> callback, T userData )
      : base( manager, invokeTime )
    {
      mCallback = callback;
      mUserData = userData;
    }

    public override void InvokeCallback()
    {
      if ( mCallback != null )
      {
        mCallback( mUserData );
      }
    }
  }
}
