namespace EVVONEX.PELMEVEL.RTS {
  using System;
  using System.Collections.Generic;
  using EVVONEX.Core.Math;
  using ProtoData;

  using ProtoId = ProtoData.ProtoId;
  using RTSData = ProtoData.RTSData;

  /// <summary>
  /// Owns a fixed-slot list of units sharing one unit proto; removed units leave null slots that
  /// Register refills, so a unit's PositionInUnitGroup stays valid while it is registered.
  /// </summary>
  public sealed class RTSUnitGroup {
    /// <summary>
    /// True for unit groups which are the result of a SpawnUnit ability (e.g. Mass Zombies).
    /// </summary>
    public bool IsFromSpawnUnitEffect = false;

    /// <summary>
    /// Represents the mechanism through which this unit group was spawned.
    /// </summary>
    RuntimeCardReference mRuntimeCardReference;

    /// <summary>
    /// The cast ability which caused this unit group spawn.
    /// </summary>
    public ProtoId CastAbilityId;

    /// <summary>
    /// Cast instance ID of the cast ability which caused this unit group spawn.
    /// </summary>
    public int CastInstance = -1;

    /// <summary>
    /// Keyed by the target's UnitListIndex; holds at most one shared path per target, first
    /// registration wins.
    /// </summary>
    private Dictionary<int, CachedPath> mTargetUnitListIndexToCachedPath;
    private bool mUsePathCaching;

    public RTSUnitGroup(RTSBattleSim sim) {
      this.BattleSim = sim;
      this.Team = Team.None;
      // GroupIndex equals the group's position in sim.UnitGroups, which holds only while groups
      // are appended and never removed.
      this.GroupIndex = sim.UnitGroups.Count;

      sim.UnitGroups.Add(this);
    }

    public RTSBattleSim BattleSim { get; private set; }

    /// <summary>
    /// Determines if this UnitGroup should actively be caching paths.
    /// </summary>
    public bool UsePathCaching {
      get => mUsePathCaching;
      set {
        // Turning caching off drops the dictionary entirely; turning it on (even when already on)
        // starts from an empty cache.
        if (!value && this.mTargetUnitListIndexToCachedPath != null) {
          this.mTargetUnitListIndexToCachedPath.Clear();
          this.mTargetUnitListIndexToCachedPath = null;
        } else if (value) {
          if (this.mTargetUnitListIndexToCachedPath == null) {
            this.mTargetUnitListIndexToCachedPath = new Dictionary<int, CachedPath>();
          } else {
            this.mTargetUnitListIndexToCachedPath.Clear();
          }
        }

        this.mUsePathCaching = value;
      }
    }

    public Team Team { get; set; }
    public int GroupIndex { get; private set; }

    /// <summary>
    /// Constant false; SharedPathsUpdateUserCount keeps no per-user counts.
    /// </summary>
    public bool TrackSharedPathsUserCount {
      get { return false; }
    }

    private List<RTSBattleObject> mUnits = new List<RTSBattleObject>();

    public List<RTSBattleObject> Units {
      get { return this.mUnits; }
    }

    /// <summary>
    /// Counts non-null slots only; Units.Count also includes freed slots.
    /// </summary>
    public int UnitsActive {
      get {
        int answer = 0;
        for (int i = 0; i < mUnits.Count; ++i) {
          if (mUnits[i] != null) {
            ++answer;
          }
        }
        return answer;
      }
    }

    /// <summary>
    /// Returns the lowest null slot, or -1 when every slot is filled, including when the list is
    /// empty.
    /// </summary>
    public int NextFreePosition {
      get {
        for (int i = 0; i < mUnits.Count; ++i) {
          if (mUnits[i] == null) {
            return i;
          }
        }
        return -1;
      }
    }

    private ProtoId mUnitProtoId = ProtoId.Null;

    public ProtoId UnitProtoId {
      get { return this.mUnitProtoId; }
    }

    /// <summary>
    /// Sets the cardRef of the UnitGroup.
    /// </summary>
    /// <param name="cardRef">The new RuntimeCardReference.</param>
    /// <remarks>There appear to be circumstances under which this can get called multiple times for a single UnitGroup.
    /// The enforcement of the prior requirement that this can only get called once per reset was removed.</remarks>
    public void SetRuntimeCardData(RuntimeCardReference cardRef) {
      mRuntimeCardReference = cardRef;
      ProtoUnit unitProto = cardRef.ProtoUnit;

      // A group holding a proto or any slot, even a null one, has not been Reset; the assert
      // reports it but the new card still replaces the old one.
      if (mUnitProtoId.IsNotNull || mUnits.Count != 0) {
        BFDebug.Assert(
          "Trying to set UnitGroup " +
          "#{0} to a new Proto ({1}) without " +
          "reseting group first (old id {2})",
          this.GroupIndex, unitProto, this.mUnitProtoId);
      }

      mUnitProtoId = unitProto.Id;

      // Team is read by NewUnit when creating units, so it must be set before this call.
      if (this.Team == Team.None) {
        BFDebug.Assert("Need to set Team before Unit Card data. " + unitProto);
      }
    }

    public bool IsFree {
      get { return this.mUnitProtoId.IsNull; }
    }

    /// <summary>
    /// mRuntimeCardReference and UsePathCaching survive a reset; only cached entries are cleared,
    /// the dictionary is kept.
    /// </summary>
    public void Reset() {
      this.Team = Team.None;
      this.IsFromSpawnUnitEffect = false;
      this.mUnitProtoId = ProtoId.Null;
      this.mUnits.Clear();
      if (this.mTargetUnitListIndexToCachedPath != null) {
        this.mTargetUnitListIndexToCachedPath.Clear();
      }
    }

    public void Update() {
      UpdateCachedPaths();
    }

    /// <summary>
    /// Reused between updates so dropping expired paths does not allocate each frame.
    /// </summary>
    private List<int> mTargetUnitListIndexWithCachedPathsDropMemory;

    private void UpdateCachedPaths() {
      if (mTargetUnitListIndexToCachedPath == null || mTargetUnitListIndexToCachedPath.Count == 0) {
        return;
      }
      if (mTargetUnitListIndexWithCachedPathsDropMemory == null) {
        mTargetUnitListIndexWithCachedPathsDropMemory = new List<int>();
      } else {
        mTargetUnitListIndexWithCachedPathsDropMemory.Clear();
      }

      // Keys are gathered first and removed afterwards because removing from a Dictionary while
      // enumerating it throws.
      foreach (KeyValuePair<int, CachedPath> kvp in this.mTargetUnitListIndexToCachedPath) {
        if (kvp.Value.ShouldDropSharedPath(this.BattleSim)) {
          mTargetUnitListIndexWithCachedPathsDropMemory.Add(kvp.Key);
        }
      }
      for (int i = 0; i < mTargetUnitListIndexWithCachedPathsDropMemory.Count; i++) {
        int key = mTargetUnitListIndexWithCachedPathsDropMemory[i];
        this.mTargetUnitListIndexToCachedPath.Remove(key);
      }
    }

    public RTSBattleObject NewUnit() {
      RTSBattleObject answer =
        this.BattleSim.CreateUnit(this.mRuntimeCardReference, Team);

      // Compares by reference to the proto the group was set up with; a mismatch is reported but
      // the unit is still assigned.
      if (answer.ProtoUnit != this.mRuntimeCardReference.ProtoUnit) {
        BFDebug.Assert(
          "CreateUnit returned {0} with a UnitGroup setup for {1} on team {2}",
          answer, this.mRuntimeCardReference, this.Team);
      }

      answer.AssignToUnitGroup(this);
      return answer;
    }

    public bool Contains(int instanceId) {
      // Cheap rejection for instance ids no longer in the sim before scanning the slots.
      if (!this.BattleSim.InstanceTable.Contains(instanceId)) {
        return false;
      }

      for (int i = 0; i < mUnits.Count; ++i) {
        RTSBattleObject obj = mUnits[i];
        if (obj != null && obj.InstanceID == instanceId) {
          return true;
        }
      }

      return false;
    }

    public bool Contains(RTSBattleObject unit) {
      return this.mUnits.Contains(unit);
    }

    /// <summary>
    /// Adds a unit to this unit group.
    /// </summary>
    /// <param name="unit">The unit being added.</param>
    /// <returns>The index to which the unit was added if one is available, or -1 on error.</returns>
    /// <remarks>Index is the existing free position (e.g. because of a previous elimination) in the group or the end of the current position list  is added at the end.</remarks>
    public int Register(RTSBattleObject unit) {
      // Only units of this group's proto may join; a free group (null proto) rejects every unit.
      if (unit == null || unit.Proto.Id != this.UnitProtoId) {
        BFDebug.Assert(
          "Registering a null unit or a " +
          "unit with a mismatching ProtoId in group #{0}",
          this.GroupIndex);
        return -1;
      }

      // -1 marks a unit outside any group; any other value means it is still registered somewhere.
      if (unit.PositionInUnitGroup != -1) {
        BFDebug.Assert("Trying to registering a unit in group #{0} which appears to " +
          "already be in a group? {0}/#{1}", this.GroupIndex,
          unit, unit.InstanceID);
        return -1;
      }

      // Reuses the lowest freed slot so indices stay compact, e.g. slots [A, null, C] place the
      // new unit at 1.
      int existingFreePosition = this.NextFreePosition;
      if (existingFreePosition < 0) {
        existingFreePosition = this.mUnits.Count;
        this.mUnits.Add(unit);
      } else {
        this.mUnits[existingFreePosition] = unit;
      }
      // Register does not set unit.PositionInUnitGroup; the caller must store this index, since
      // Unregister reads it.
      return existingFreePosition;
    }

    /// <remarks>TeamSummon registers/unregisters a unit prior to its BattleObject creation after all Scripts have finished processing.</remarks>
    public void Unregister(RTSBattleObject unit) {
      if (unit == null || unit.Proto.Id != this.UnitProtoId) {
        BFDebug.Assert("Unregistering a null unit or a " +
          "unit with a mismatching ProtoId in group #{0}. unit={1}. Proto={2}",
          this.GroupIndex, unit, this.UnitProtoId);
        return;
      }

      int unitPosition = unit.PositionInUnitGroup;
      // PositionInUnitGroup is trusted only if it points inside the list at this exact unit;
      // otherwise nothing is changed.
      if (unitPosition < 0 || unitPosition >= this.mUnits.Count) {
        BFDebug.Assert(
          "Trying to unregister a unit which doesn't " +
          "appear to belong to group #{0}: {1} - #{2} outside of {3}",
          this.GroupIndex, unit, unitPosition, this.mUnits.Count);
        return;
      }

      RTSBattleObject registeredUnit = this.mUnits[unitPosition];
      if (registeredUnit != unit) {
        BFDebug.Assert(
          "Trying to unregister a unit which doesn't " +
          "match the existing unit in group #{0}: {1}/#{2} != {3}/#{4}",
          this.GroupIndex, unit, unit.InstanceID, registeredUnit,
          (registeredUnit != null ? registeredUnit.InstanceID.ToString() : "NONE"));

        return;
      }

      // The slot is nulled rather than removed so the other units' positions stay unchanged.
      this.mUnits[unitPosition] = null;
      unit.PositionInUnitGroup = -1;
    }

    public void OnUnitUnregistered(RTSBattleObject unit) {
      this.RemoveUnitFromCachePathing(unit);
    }

    private void RemoveUnitFromCachePathing(RTSBattleObject unit) {
      if (!this.UsePathCaching) {
        return;
      }

      // The key is the unit's UnitListIndex, so this drops a path cached against it as a target,
      // not paths it started.
      this.mTargetUnitListIndexToCachedPath.Remove(unit.UnitListIndex);
    }

    public void OnTargetEngaged(RTSBattleObject groupUnit, RTSBattleObject targetUnit,
                                ProtoId abilityId, GridPath targetPath) {
      if (!this.UsePathCaching) {
        return;
      }
      // Only stationary targets are cached: a target that moves would leave the stored path
      // pointing at its old spot.
      if (!targetPath.CanShareThisPath) {
        return;
      }
      if (targetUnit.MoveSpeed != FixedPointNumber.Zero) {
        return;
      }

      int targetUnitId = targetUnit.UnitListIndex;
      // The first path stored for a target is kept until it expires or its target is unregistered.
      if (this.mTargetUnitListIndexToCachedPath.TryGetValue(targetUnitId, out var _)) {
        // already registered. 
        return;
      }

      CachedPath cachedPath = new CachedPath();

      cachedPath.PopulateUnitData(groupUnit, abilityId);
      cachedPath.PopulateTargetData(targetPath, targetUnit);
      cachedPath.PopulateSimData(this.BattleSim);      
      
      this.mTargetUnitListIndexToCachedPath.Add(targetUnitId, cachedPath);
    }

    public bool CanUseCachedPath(RTSBattleObject groupUnit, RTSBattleObject targetUnit,
                                 ProtoId abilityId,
                                 out GridPath cachedGridPath, out Vec2i16 targetPosDiff) {
      cachedGridPath = null;
      // Defaults returned whenever no cached path is usable.
      targetPosDiff = Vec2i16.NegativeOne;

      if (!this.UsePathCaching) {
        return false;
      }

      int targetUnitId = targetUnit.UnitListIndex;
      if (!this.mTargetUnitListIndexToCachedPath.TryGetValue(targetUnitId, out var cachedPath)) {
        return false;
      }

      // Two abilities might have different allowable attack ranges and other such values.
      if (cachedPath.AbilityId != abilityId) {
        // two abilities might have different allowable attack ranges and other such values.
        return false;
      }

      Vec2i16 groupUnitFootprint = groupUnit.ProtoUnit.Footprint;
      // The path itself decides whether a unit with this footprint may follow it.
      if (!cachedPath.TargetPath.ShouldTryToShare(groupUnitFootprint)) {
        return false;
      }

      cachedGridPath = cachedPath.TargetPath;
      targetPosDiff = cachedPath.TargetPositionDuringPath;
      // Absolute per-axis drift of the target since the path was made, e.g. stored (10,4) and now
      // (8,4) gives (2,0).
      targetPosDiff = targetPosDiff - targetUnit.Position.ToVec2i16();
      targetPosDiff = targetPosDiff.Abs();

      return true;
    }

    public bool CanUseCachedPath(RTSBattleObject groupUnit, RTSBattleObject targetUnit,
                                 ProtoId abilityId,
                                 out GridPath cachedGridPath) {
      return CanUseCachedPath(groupUnit, targetUnit, abilityId, out cachedGridPath, out _);                  
    }

    /// <summary>
    /// Intentionally empty; TrackSharedPathsUserCount returns false.
    /// </summary>
    public void SharedPathsUpdateUserCount(RTSBattleObject user, int targetId, bool inUse) {
      // We dont know at the group level which user specifically is doing what as different 
      // users can come and go over the simulation. Which I guess works nicely as long as the
      // shared path never changes (purely static). Such a thing would be hard to implement without
      // specific path users referenced to increment and decrement UserCounts.
    }
    #region privates

    /// <summary>
    /// Value type: the fields are filled on a local copy before it is added to the dictionary.
    /// </summary>
    struct CachedPath {
      public int PathStarterUnitListIndex;
      public Vec2i16 TargetPositionDuringPath;
      public int TargetFootprint;
      public GridPath TargetPath;
      TimeSpan mTargetPathCreationTime;
      public ProtoId AbilityId;
      int mDefenderBuildingsAtSharedTime;

      public void PopulateUnitData(RTSBattleObject groupUnit, ProtoId abilityId) {
        PathStarterUnitListIndex = groupUnit.UnitListIndex;
        this.AbilityId = abilityId;
      }

      public void PopulateTargetData(GridPath targetPath, RTSBattleObject targetUnit) {
        this.TargetPath = targetPath;
        TargetPositionDuringPath = targetUnit.Position.ToVec2i16();
        TargetFootprint = targetUnit.ProtoUnit.ActionFootprint.x;
        this.mTargetPathCreationTime = targetPath.CreationGameTime;
      }

      public void PopulateSimData(RTSBattleSim sim) {
        mDefenderBuildingsAtSharedTime = sim.DefenderBuildingsRemaining;
      }

      public bool ShouldDropSharedPath(RTSBattleSim sim) {
        // Expires a fixed lifetime after the path was created in game time, not after it was
        // cached.
        TimeSpan takenAbsolute = mTargetPathCreationTime + RTSData.ProtoGlobals.PathFinding.CachedPathsLifeTime;
        if (takenAbsolute.GameTimerHasFinished(sim)) {
          return true;
        }

        // Also expires once enough defender buildings fall, e.g. 12 at share time and 9 now gives
        // 3, dropped if the threshold is 3 or less.
        int buildingsRemainingDiff = mDefenderBuildingsAtSharedTime - sim.DefenderBuildingsRemaining;
        if (buildingsRemainingDiff >= RTSData.ProtoGlobals.PathFinding.CachedPathsLifeTimeInBuildingsRemainingDiff) {
          return true;
        }

        return false;
      }
    }

    #endregion
  }
}
