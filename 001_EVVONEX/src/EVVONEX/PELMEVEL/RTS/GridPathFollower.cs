using EVVONEX.Core.Math;
using System;


namespace EVVONEX.PELMEVEL.RTS
{
  // Class to encaspulate following a path, that is obtained in GridPather, at a velocity and over time deltas.
  public sealed class GridPathFollower
  {
    public GridPathFollower()
    {
      mPath = null;
      mPathDistanceTraveled = FixedPointNumber.Zero;
      mPosition = FVector2.Zero;
      mCurrentWayPointIndex = 0;
    }

    //------------------------------------------------------------------------------
    public FVector2 Position
    {
      get { return mPosition; }
      set { mPosition = value; }
    }

    //------------------------------------------------------------------------------
    public FVector2 NextPosition
    {
      get { return mNextPosition; }
    }

    //------------------------------------------------------------------------------
    public FVector2 Facing
    {
      get { return mFacing; }
    }

    //------------------------------------------------------------------------------
    public bool DonePathing
    {
      get
      {
        // True only when a path is set and every waypoint has been passed. With no path it is
        // false.
        return mPath != null && !((mPath != null) && (mCurrentWayPointIndex < mPath.WaypointsCount));
      }
    }

    //------------------------------------------------------------------------------
    public GridPath Path
    {
      get { return mPath; }
    }

    //------------------------------------------------------------------------------
    public void Initialize(GridPath path, FVector2 currentPosition)
    {
      if (path == null)
      {
        BFDebug.Assert("path != null");
      }

      mUnitRadius = FVector2.Zero; // only RTSSimObject::MovingObject can work with these and the unit object itself
      mPath = path;
      mPathDistanceTraveled = FixedPointNumber.Zero;
      mPosition = currentPosition;
      mFacing = FVector2.NegativeOne;

      mCurrentWayPointIndex = 0;
      // For a path of one waypoint or none, mNextPosition keeps its previous value.
      if (path.WaypointsCount > 1)
      {
        mNextPosition = mPath.Waypoints[1].Position;
      }
    }

    //------------------------------------------------------------------------------
    public void Initialize(GridPath path, RTSSimObject obj)
    {
      Initialize(path, obj.Position);
      mUnitRadius = obj.Obstruction.BoundingRadius; // only RTSSimObject::MovingObject can work with these and the unit object itself
    }

    //------------------------------------------------------------------------------
    public void FollowPath(FixedPointNumber dist, FVector2 currentPosition)
    {
      if (mPath == null)
      {
        BFDebug.Assert("mPath != null");
        return;
      }

      FixedPointNumber moveDist = dist;
      FVector2 pathPosition = new FVector2();
      int lastWaypointIndex = -1;
      // Unit radius is added as an offset so facing is computed between centers rather than corner
      // positions.
      FVector2 unitCenter = currentPosition + mUnitRadius;
      FVector2 waypointCenter = new FVector2();
      FVector2 lastWaypointCenter = new FVector2();

      // One call may pass several waypoints. Leftover distance carries into the next segment.
      while (moveDist > FixedPointNumber.Zero)
      {
        if (DonePathing)
        {
          break;
        }

        if (lastWaypointIndex != mCurrentWayPointIndex)
        {
          lastWaypointIndex = mCurrentWayPointIndex;
          pathPosition = mPath.GetWaypoint(mCurrentWayPointIndex).Position;
          lastWaypointCenter = pathPosition + mUnitRadius;
        }

        FVector2 vToWaypoint = pathPosition - currentPosition;
        FixedPointNumber distToWaypoint = vToWaypoint.Magnitude();

        // A waypoint at the current position costs no distance and is skipped.
        if (distToWaypoint > FixedPointNumber.Zero)
        {
          if (moveDist >= distToWaypoint)
          {
            currentPosition = pathPosition;
            waypointCenter = lastWaypointCenter;
            moveDist -= distToWaypoint;
            mPathDistanceTraveled += distToWaypoint;
            mCurrentWayPointIndex += 1;
          }
          else
          {
            vToWaypoint = vToWaypoint.Normalize();
            currentPosition += (vToWaypoint * moveDist);
            waypointCenter = currentPosition + mUnitRadius;
            mPathDistanceTraveled += moveDist;
            moveDist = FixedPointNumber.Zero;
          }
        }
        else
        {
          mCurrentWayPointIndex += 1;
        }
      }

      if (DonePathing)
      {
        // When finished, snap to the final waypoint so rounding never leaves the unit short of the
        // destination.
        if (!mPath.TryGetDestinationWaypoint(out mPosition))
        {
          mPosition = currentPosition;
        }

        mNextPosition = FVector2.NegativeOne;
      }
      else
      {
        mPosition = currentPosition;
        mNextPosition = mPath.Waypoints[mCurrentWayPointIndex].Position;
      }

      // Only update our facing if the unit has volume
      if (mUnitRadius > FVector2.Zero)
      {
        FVector2 p = waypointCenter - unitCenter;
        p = p.Normalize();
        mFacing = p;
      }
      else
      {
        mFacing = FVector2.NegativeOne;
      }
    }

    public void FollowToNearestRawPoint(FixedPointNumber dist, FVector2 currentPosition)
    {
      // Move normally, with exact waypoint positions, on the path
      FollowPath(dist, currentPosition);

      // When the path is finished, the snapped destination position is kept as it is.
      if (DonePathing)
      {
        return;
      }

      // See which raw path waypoint position is closest to our position
      mPosition = ClampToNearestRawPointResult(mPosition).Position;
    }

    public GridPath.Waypoint ClampToNearestRawPointResult(FVector2 currentPosition)
    {
      if (DonePathing)
      {
        return GridPath.InvalidWaypoint;
      }

      int waypoint0 = -1;
      int waypoint1 = -1;
      if (mCurrentWayPointIndex == 0)
      {
        waypoint0 = mCurrentWayPointIndex;
        waypoint1 = mCurrentWayPointIndex + 1;
      }
      else if (mCurrentWayPointIndex > 0)
      {
        waypoint0 = mCurrentWayPointIndex - 1;
        waypoint1 = mCurrentWayPointIndex;
      }

      // A single waypoint has no segment, and waypoint1 would be out of range.
      if (mPath.WaypointsCount == 1)
      {
        return mPath.Waypoints[0];
      }

      return ClampToNearestRawPoint(waypoint0, waypoint1, currentPosition);
    }

    private GridPath.Waypoint ClampToNearestRawPoint(int waypoint0, int waypoint1, FVector2 currentPosition)
    {
      GridPath.Waypoint p0 = mPath.Waypoints[waypoint0];
      GridPath.Waypoint p1 = mPath.Waypoints[waypoint1];
      GridPath.Waypoint found = GridPath.InvalidWaypoint;
      FixedPointNumber foundDist = FixedPointNumber.MaxValue;

      // We use this flag to wait until we've found the first foot point's cell before we start looking for the cell right after that one
      // This is because p0 could be in the middle of the footprint's cells, which would be found as the end if we didn't wait
      bool lookingFor0 = true;
      
      // The scan works on raw waypoints, which are ordered along the path. It starts at p0's cell
      // and stops at p1's cell, so only the current segment is searched.
      foreach (GridPath.Waypoint wp in mPath.RawPathWaypoints)
      {
        // See if we're "earlier" on the path than the sim, do this by seeing if we haven't found the starting foot point
        // No need to check the index, its sorted by unit index, this way we don't find a close position on the path that is "behind" where the unit currently is
        if (lookingFor0 && wp.CellIndex != p0.CellIndex)
        {
          continue;
        }
        lookingFor0 = false;

        FVector2 delta = wp.Position - currentPosition;
        FixedPointNumber magSqr = delta.SqrMagnitude();
        // Using <= means that, on ties, the later point along the path wins.
        if (magSqr <= foundDist)
        {
          found = wp;
          foundDist = magSqr;
        }

        // If we've found a waypoint cell that is not within p0's cell after finding p0's cell we can bail and use what we've found
        if (wp.CellIndex == p1.CellIndex)
        {
          break;
        }
      }
      return found;
    }

    #region Member Vars

    // Unit radius for computing where on bounding sphere is closest to unit being followed.
    private FVector2 mUnitRadius;

    // Current Path being followed.
    private GridPath mPath;

    // Distance traveled along path (mPath).
    private FixedPointNumber mPathDistanceTraveled;

    // Current position of the entity moving along the path defined by GridPatherFollower.
    private FVector2 mPosition;

    // Next position of the entity moving along the path defined by GridPatherFollower.
    private FVector2 mNextPosition;

    // Direction unit is facing.
    private FVector2 mFacing;

    // index of the current waypoint being moved towards
    private int mCurrentWayPointIndex;

    #endregion
  }
}
