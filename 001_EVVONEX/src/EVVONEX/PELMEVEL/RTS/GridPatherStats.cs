using EVVONEX.Core.Math;
using System;
using System.Diagnostics;

namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class GridPatherStats
  {
    //------------------------------------------------------------------------------
    public struct PathStats
    {
      public int ObjId;                   // the id of the sim object doing the pathing.
      public int TargetId;                // the id of the target sim object if this is an object pathing to another object. can be -1. If we are pathing to a destination this should be -1.
      public Vec2i16 TargetPos;           // if we set this pathing for an objet to a position this is the position we are pathing to.
      public TimeSpan Time;               // The amount of time in seconds it took the pathing algo to resolve this path.
      public bool Success;                // Did the pathing succeed in finding a path.
      public bool IsInRange;              // Is the unit close enough to the ProtoWeapon.CloseRange to be in range?
      public StackTrace StackTrace;       // The stack trace that could be printed to see which function instigated the pathing

      public bool UseTargetPos { get { return TargetId == -1; } }
    }

    //------------------------------------------------------------------------------
    public GridPatherStats(RTSGridPather pather)
    {

    }

    //------------------------------------------------------------------------------
    public GridPatherStats(RTSGridPather pather, GridPatherStats src)
      : this(pather)
    {
      FrameTotalSuccesses = src.FrameTotalSuccesses;
      FrameTotalFailures = src.FrameTotalFailures;
      FrameTotalSubPathing = src.FrameTotalSubPathing;
      FrameTotalPathFindsForMoveWithTargetPathOrder = src.FrameTotalPathFindsForMoveWithTargetPathOrder;
    }

    public int FrameTotalSuccesses { get; private set; }
    public int FrameTotalFailures { get; private set; }

    public int FrameTotalSubPathing = 0;

    // updated based on when move with target is used
    public int FrameTotalPathFindsForMoveWithTargetPathOrder = 0;

    /// <summary>
    /// Sub-pathing searches are counted inside successes or failures, so they are subtracted. For
    /// example, 5 + 2 - 3 gives 4.
    /// </summary>
    public int FrameTotalPathfinds { get { return FrameTotalSuccesses + FrameTotalFailures - FrameTotalSubPathing; } }

    /// <summary>
    /// Resets every per-frame counter. Called at the end of each frame.
    /// </summary>
    private void ClearFrameData()
    {
      FrameTotalSuccesses = 0;
      FrameTotalFailures = 0;
      FrameTotalSubPathing = 0;
      FrameTotalPathFindsForMoveWithTargetPathOrder = 0;
    }

    //------------------------------------------------------------------------------
    public bool LastPathStatsWasSuccessful
    {
      get
      {
        return false;
      }
    }

    //------------------------------------------------------------------------------
    [Conditional("PRINT_STATS")]
    public void StartPathingTimer()
    {
    }

    //------------------------------------------------------------------------------
    [Conditional("PRINT_STATS")]
    public void EndPathingTimer()
    {
    }

    //------------------------------------------------------------------------------
    public void AddStats(RTSSimObject obj, GridPath path, RTSSimObject target)
    {
      if (path != null)
      {
        FrameTotalSuccesses++;
      }
      else
      {
        FrameTotalFailures++;
      }
    }

    //------------------------------------------------------------------------------
    public void AddStats(RTSSimObject obj, GridPath path, FVector2 target)
    {
      if (path != null)
      {
        FrameTotalSuccesses++;
      }
      else
      {
        FrameTotalFailures++;
      }
    }

    //------------------------------------------------------------------------------
    public void EndFrame(bool dumpStackTraces = true)
    {
      // Counters cover one frame only; they are zeroed here regardless of dumpStackTraces.
      ClearFrameData();
    }

  }
}
