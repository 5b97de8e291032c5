/*
 * Tracks which map cells units have reserved as destinations, kept separately for each team.
 * Reserve, UnReserve and SwapReservation keep a per-unit record keyed by instance id and call
 * ReserveDestination to add or remove one count on every cell of the unit's footprint. Per team, a
 * count array and a bit set track those cells, and a bit is set exactly while its cell's count is
 * above zero. Nothing works until InitializeForNewGame creates the dictionary and the team array.
 * Team data is then allocated lazily on a team's first reservation.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class GridPatherReservedDestinations
  {
    private MapGrid mGrid;
    /// <summary>
    /// One reservation per unit, keyed by InstanceID; null until InitializeForNewGame, which is
    /// what IsActive checks.
    /// </summary>
    private Dictionary<int, UnitReservationData> mUnitReservations;
    /// <summary>
    /// One bit per team index, set by every ReserveDestination call and cleared when that team's
    /// cells or counts are read.
    /// </summary>
    private BitVector32 mIsTeamDataDirty;
    /// <summary>
    /// Entries start as default structs with null arrays, so a team is inactive until one of its
    /// units reserves something.
    /// </summary>
    private TeamData[] mTeamData;

    public GridPatherReservedDestinations(RTSGridPather pather)
    {
      mGrid = pather.Grid;
    }

    /// <summary>
    /// Copy constructor. The dictionary is copied shallowly; each team's BitSet and count array
    /// are copied, so the two instances do not share them.
    /// </summary>
    public GridPatherReservedDestinations(RTSGridPather pather, GridPatherReservedDestinations src)
      : this(pather)
    {
      // Reads src.mTeamData, so src must already have had InitializeForNewGame called.
      mUnitReservations = new Dictionary<int, UnitReservationData>(src.mUnitReservations);
      mIsTeamDataDirty = src.mIsTeamDataDirty;
      mTeamData = new TeamData[src.mTeamData.Length];
      for (int i = 0; i < mTeamData.Length; i++)
      {
        mTeamData[i] = CopyTeamData(src.mTeamData[i]);
      }
    }

    private TeamData CopyTeamData(TeamData src)
    {
      // An inactive entry holds no arrays, so returning it as is copies nothing.
      if (!src.IsActive)
      {
        return src;
      }

      TeamData _copy = new TeamData();
      _copy.ReservedDestinationCounts = (sbyte[])src.ReservedDestinationCounts.Clone();
      _copy.ReservedDestinationCells = new BitSet(src.ReservedDestinationCells);
      return _copy;
    }

    public bool IsActive
    {
      get { return mUnitReservations != null; }
    }

    //------------------------------------------------------------------------------
    public BitSet GetCells(Team team)
    {
      int _teamIndex = team.ToBitIndex();
      if (mIsTeamDataDirty[_teamIndex])
      {
        mIsTeamDataDirty[_teamIndex] = false;
      }

      // Returns the live set, not a copy, so later reservations show up in what the caller holds.
      return mTeamData[_teamIndex].ReservedDestinationCells;
    }

    //------------------------------------------------------------------------------
    public sbyte[] GetCellCongestion(Team team)
    {
      int _teamIndex = team.ToBitIndex();
      if (mIsTeamDataDirty[_teamIndex])
      {
        mIsTeamDataDirty[_teamIndex] = false;
      }

      // Also the live array: its values are the number of reservations covering each cell index.
      return mTeamData[_teamIndex].ReservedDestinationCounts;
    }

    //------------------------------------------------------------------------------
    public void InitializeForNewGame()
    {
      mUnitReservations = new Dictionary<int, UnitReservationData>();
      mTeamData = new TeamData[Team.cMaxCount.ToBitIndex()];
    }

    //------------------------------------------------------------------------------
    private void InitializeTeamData(Team team)
    {
      int _teamIndex = team.ToBitIndex();
      // A team that is already set up keeps its counts, so calling this before every reservation
      // is harmless.
      if (mTeamData[_teamIndex].IsActive)
      {
        return;
      }

      mTeamData[_teamIndex] = new TeamData(team, this);
    }

    //------------------------------------------------------------------------------
    public bool ShouldUseReservedDestinations(RTSBattleObject unit)
    {
      return true;
    }

    //------------------------------------------------------------------------------
    public KeyValuePair<Vec2i16, Vec2i16> QueryReservedDestination(int unitId)
    {
      // (-1, -1) for both position and footprint means the tracker is inactive or the unit holds
      // no reservation.
      KeyValuePair<Vec2i16, Vec2i16> _kvp = new KeyValuePair<Vec2i16, Vec2i16>(Vec2i16.NegativeOne, Vec2i16.NegativeOne);

      if (!IsActive)
      {
        return _kvp;
      }

      UnitReservationData _data;
      if (!mUnitReservations.TryGetValue(unitId, out _data))
      {
        return _kvp;
      }

      _kvp = new KeyValuePair<Vec2i16, Vec2i16>(_data.Position, _data.Footprint);

      return _kvp;
    }

    //------------------------------------------------------------------------------
    public bool Reserve(RTSBattleObject unit, Vec2i16 position)
    {
      if (!IsActive)
      {
        return false;
      }

      // Must come before ReserveDestination, which indexes this team's arrays directly.
      InitializeTeamData(unit.Team);
      int _instanceID = unit.InstanceID;
      // -1 marks a unit with no assigned group.
      int _groupID = (unit.AssignedUnitGroup != null) ? unit.AssignedUnitGroup.GroupIndex : -1;

      UnitReservationData _data;
      // The old cells are released before the new ones are taken, so re-reserving the same spot
      // nets to one count per cell. The Remove is also needed because Dictionary.Add throws on an
      // existing key.
      if (mUnitReservations.TryGetValue(_instanceID, out _data))
      {
        // UnReserve the last reservations
        ReserveDestination(_instanceID, _data, false);

        mUnitReservations.Remove(unit.InstanceID);
      }

      _data = new UnitReservationData()
      {
        UnitGroupId = _groupID,
        Team = unit.Team,
        Position = position,
        Footprint = unit.ProtoUnit.Footprint,
        Proto = unit.ProtoUnit,
      };

      mUnitReservations.Add(unit.InstanceID, _data);
      ReserveDestination(_instanceID, _data, true);

      return true;
    }

    //------------------------------------------------------------------------------
    public bool UnReserve(int unitId)
    {
      if (!IsActive)
      {
        return false;
      }

      UnitReservationData _data;
      if (!mUnitReservations.TryGetValue(unitId, out _data))
      {
        return false;
      }

      mUnitReservations.Remove(unitId);

      // Uses the stored record, so the cells released are those of the team, position and
      // footprint saved at reservation time.
      ReserveDestination(unitId, _data, false);

      return true;
    }

    //------------------------------------------------------------------------------
    public bool SwapReservation(int unitId, Vec2i16 newPosition)
    {
      if (!IsActive)
      {
        return false;
      }

      UnitReservationData _data;
      if (!mUnitReservations.TryGetValue(unitId, out _data))
      {
        return false;
      }

      // The reservation is released at the old position before moving. UnitReservationData is a
      // struct, so the changed copy must be written back to the dictionary.
      ReserveDestination(unitId, _data, false);

      _data.Position = newPosition;
      mUnitReservations[unitId] = _data;

      ReserveDestination(unitId, _data, true);

      return true;
    }

    //------------------------------------------------------------------------------
    private bool ReserveDestination(int unitId, UnitReservationData res, bool reserve)
    {
      // Counts change by one per footprint cell. Example: two units cover a cell, giving count 2
      // and bit set; one unreserves, giving count 1 and the bit stays set; the second unreserves,
      // giving count 0 and the bit is cleared.
      sbyte _addedCount = reserve ? (sbyte)1 : (sbyte)-1;
      int _bitIndex = res.Team.ToBitIndex();
      sbyte[] _cellCounts = mTeamData[_bitIndex].ReservedDestinationCounts;
      BitSet _cells = mTeamData[_bitIndex].ReservedDestinationCells;

      foreach (GridCellPosition _cell in mGrid.ProtoMap.Cells(res.Position, res.Footprint, false))
      {
        // Counts are sbyte, so one cell holds at most 127 overlapping reservations.
        sbyte _prevCount = _cellCounts[_cell.Index];
        sbyte _newCount = (sbyte)(_prevCount + _addedCount);

        _cellCounts[_cell.Index] = _newCount;

        if (reserve)
        {
          // Only the 0-to-1 change sets the bit, and below only the change to 0 clears it, which
          // keeps the bit set exactly while the count is positive.
          if (_prevCount == 0)
          {
            _cells[_cell.Index] = true;
          }
        }
        else
        {
          if (_newCount == 0)
          {
            _cells[_cell.Index] = false;
          }
        }
      }

      mIsTeamDataDirty[_bitIndex] = true;
      return true;
    }

    //------------------------------------------------------------------------------
    private struct TeamData
    {
      public BitSet ReservedDestinationCells;
      public sbyte[] ReservedDestinationCounts;

      /// <summary>
      /// Both arrays are sized to the map's total cell count, so any cell index from the map is in
      /// range.
      /// </summary>
      public TeamData(Team team, GridPatherReservedDestinations owner)
      {
        ReservedDestinationCells = new BitSet(owner.mGrid.ProtoMap.CellCountTotal, false, true);
        ReservedDestinationCounts = new sbyte[owner.mGrid.ProtoMap.CellCountTotal];
      }

      public bool IsActive
      {
        get { return ReservedDestinationCells != null; }
      }
    }

    /// <summary>
    /// A value type: a copy taken from the dictionary must be written back after it is changed.
    /// </summary>
    private struct UnitReservationData
    {
      public int UnitGroupId;
      public Team Team;
      public Vec2i16 Position;
      public Vec2i16 Footprint;
      public ProtoUnit Proto;
    }
  }
}
