/*
 * Stores one computed path as two lists of waypoints: a smoothed list that callers walk through,
 * and a raw, cell-by-cell list that is created lazily. Each raw waypoint added marks its map cell
 * in UsedCells, and CopyFrom rebuilds that set from the copied raw list rather than copying the
 * bits. Clear and Reverse act on both lists together so they stay in step. The sharing members,
 * CanShareThisPath, ShouldTryToShare and RawNodeOffsetForSharingStart, look only at the raw list
 * and a unit footprint.
 */
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using System;
using System.Collections.Generic;
using System.Text;


namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class GridPath
  {
    /// <summary>
    /// ShouldTryToShare needs strictly more raw waypoints than this value, so a raw path of 8 is
    /// never offered for sharing while one of 9 can be.
    /// </summary>
    public const int cMinimumRawNodesForSharing = 4 * 2; // two times the most common unit footprint

    /// <summary>
    /// CellIndex and Index are stored as short, so the cell indices and list positions given when
    /// adding waypoints must fit in 16 bits.
    /// </summary>
    public struct Waypoint
    {
      public FVector2 Position;     // The position of the waypoint in fixed point coordinates
      public short CellIndex;       // The cell index that this waypoint is located within
      public short Index;             // The index of the waypoint within the waypoints list

      /// <summary>
      /// sInvalidWaypoint carries Index -1, so this is how callers tell a failed lookup from a real
      /// waypoint.
      /// </summary>
      public bool IsValid { get { return Index >= 0; } }

      public override string ToString()
      {
        return string.Format("#{0} - {1}: Waypoint {2}", CellIndex, Position, Index);
      }
    }

    private readonly List<Waypoint> mPathWaypoints = new List<Waypoint>();

    //------------------------------------------------------------------------------
    public GridPath(RTSGridPather creator)
    {
      CreationGameTime = creator.Grid.Simulation.CurrentGameTime;
      // Sized to the map's total cell count, so any cell index the map produces can be marked.
      UsedCells = new BitSet(creator.Grid.ProtoMap.CellCountTotal, false, true);

      if (TrackClosedCells)
      {
        ClosedCells = new BitSet(creator.Grid.ProtoMap.CellCountTotal, false, true);
      }
    }

    /// <summary>
    /// Returned by GetWaypoint for out-of-range indices and by other callers as a "no waypoint"
    /// result, with CellIndex and Index both -1.
    /// </summary>
    private static Waypoint sInvalidWaypoint = new Waypoint() { Position = FVector2.Zero, CellIndex = -1, Index = -1 };

    //------------------------------------------------------------------------------
    public static Waypoint InvalidWaypoint
    {
      get { return sInvalidWaypoint; }
    }

    public TimeSpan CreationGameTime { get; private set; }
    public List<Waypoint> RawPathWaypoints { get; private set; }
    public BitSet UsedCells { get; private set; }
    public BitSet ClosedCells { get; private set; }
    public bool TrackClosedCells { get { return false; } }

    public bool IsExistingPathVariant { get; set; }

    //------------------------------------------------------------------------------
    public override string ToString()
    {
      // The raw list exists only after AddRawWaypoint or CopyFrom has created it, so a path
      // without one gets the short form.
      if (RawPathWaypoints == null)
      {
        return string.Format("GridPath: {0} waypoints", WaypointsCount);
      }

      StringBuilder _sb = new StringBuilder();
      _sb.Append("GridPath:");
      _sb.AppendFormat(" {0} smoothed waypoints,", WaypointsCount);
      _sb.AppendFormat(" {0} raw waypoints", RawPathWaypoints.Count);

      return _sb.ToString();
    }

    //------------------------------------------------------------------------------
    public int WaypointsCount
    {
      get { return mPathWaypoints.Count; }
    }

    //------------------------------------------------------------------------------
    public List<Waypoint> Waypoints
    {
      get { return mPathWaypoints; }
    }

    //------------------------------------------------------------------------------
    public Waypoint GetWaypoint(int index)
    {
      // Out-of-range indices give the invalid waypoint instead of throwing: on a 3-waypoint path,
      // index 3 or -1 both return Index -1.
      return ((index >= 0) && (index < mPathWaypoints.Count)) ? mPathWaypoints[index] : sInvalidWaypoint;
    }

    //------------------------------------------------------------------------------
    public void AddWaypoint(int cellIndex, FVector2 position)
    {
      // Index is taken from the current count, so waypoints are numbered 0, 1, 2 in the order they
      // are added.
      Waypoint _wp = new Waypoint()
      {
        Position = position,
        CellIndex = (short)cellIndex,
        Index = (short)mPathWaypoints.Count
      };

      mPathWaypoints.Add(_wp);
    }

    //------------------------------------------------------------------------------
    public void AddWaypoint(GridCellPosition cell)
    {
      AddWaypoint(cell.Index, cell.Coords.ToFVector2());
    }

    //------------------------------------------------------------------------------
    public void AddRawWaypoint(GridCellPosition cell)
    {
      // Created on first use, so paths that never get raw waypoints keep RawPathWaypoints null.
      if (RawPathWaypoints == null)
      {
        RawPathWaypoints = new List<Waypoint>();
      }

      // Only raw waypoints mark UsedCells; the smoothed AddWaypoint overloads leave it untouched.
      UsedCells[cell.Index] = true;

      Waypoint _wp = new Waypoint()
      {
        Position = cell.Coords.ToFVector2(),
        CellIndex = (short)cell.Index,
        Index = (short)RawPathWaypoints.Count
      };

      RawPathWaypoints.Add(_wp);
    }

    //------------------------------------------------------------------------------
    public void Reverse()
    {
      // Both lists are reversed together so the raw list keeps the same direction as the smoothed
      // one. UsedCells does not depend on order, so it is left alone.
      mPathWaypoints.ReverseValues();

      if (RawPathWaypoints != null)
      {
        RawPathWaypoints.ReverseValues();
      }
    }

    //------------------------------------------------------------------------------
    public void Clear()
    {
      // The raw list is emptied but stays allocated, which makes CanShareThisPath false.
      // CreationGameTime and IsExistingPathVariant are not reset.
      UsedCells.Clear();
      mPathWaypoints.Clear();

      if (RawPathWaypoints != null)
      {
        RawPathWaypoints.Clear();
      }
    }

    //--------------------------------------------------------------------------
    public bool TryGetDestinationWaypoint(out FVector2 destination)
    {
      // destination is set to zero before the empty check, so callers get a defined value even
      // when false is returned.
      destination = FVector2.Zero;
      if (WaypointsCount == 0)
      {
        return false;
      }

      destination = GetWaypoint(WaypointsCount - 1).Position;
      return true;
    }

    //------------------------------------------------------------------------------
    public List<Waypoint>.Enumerator GetEnumerator()
    {
      // Returns the List's struct enumerator, so foreach over a GridPath iterates the smoothed
      // waypoints directly.
      return mPathWaypoints.GetEnumerator();
    }

    //------------------------------------------------------------------------------
    public void CopyFrom(GridPath src)
    {
      // Clearing first makes the appends below reproduce src exactly instead of extending this
      // path.
      Clear();
      mPathWaypoints.AddRange(src.mPathWaypoints);

      if (src.RawPathWaypoints != null)
      {
        if (RawPathWaypoints == null)
        {
          RawPathWaypoints = new List<Waypoint>(src.RawPathWaypoints);
        }
        else
        {
          RawPathWaypoints.AddRange(src.RawPathWaypoints);
        }

        // UsedCells is rebuilt from the copied raw cells, not copied from src. When src has no raw
        // list, this path's raw list stays null or emptied and UsedCells stays clear.
        foreach (Waypoint _wp in src.RawPathWaypoints)
        {
          UsedCells[_wp.CellIndex] = true;
        }
      }
    }

    //------------------------------------------------------------------------------
    public bool CanShareThisPath
    {
      get { return !IsExistingPathVariant && RawPathWaypoints != null && RawPathWaypoints.Count != 0; }
    }

    //------------------------------------------------------------------------------
    public bool ShouldTryToShare(Vec2i16 footprint)
    {
      // This reads RawPathWaypoints.Count, so the raw list must exist; CanShareThisPath checks for
      // that. Example: a footprint x of 2 gives start 3, and 9 raw nodes give 9 > 8 and 3 < 9, so
      // the result is true.
      int startingNodeIndex = RawNodeOffsetForSharingStart(footprint);
      int totalRawNodesForSharing = RawPathWaypoints.Count;
      return totalRawNodesForSharing > cMinimumRawNodesForSharing && startingNodeIndex < totalRawNodesForSharing;
    }

    //------------------------------------------------------------------------------
    public int RawNodeOffsetForSharingStart(Vec2i16 footprint)
    {
      // The starting raw node is one past the footprint's x size, for example footprint x 2 gives
      // raw index 3.
      return footprint.x + 1;
    }
  }
}
