namespace EVVONEX.PELMEVEL.RTS
{
	
	using System.Collections.Generic;
	using System;
	using EVVONEX.Core.Math;
	using EVVONEX.Core.Time;
	using EVVONEX.PELMEVEL.RTS.ProtoData;
	using UnityEngine;
	using EVVONEX.Core;

	/// <summary>
	/// Represents the state of a units current spawning behavior.
	/// </summary>
	public sealed class UnitSpawnerComponent
	{
		public bool IsActive { get; private set; }
		public RuntimeCardReference RuntimeCardReference { get; private set; }
		
		public TimeSpan InitialSpawnDelay { get; private set; }
		/// <summary>
		/// Time until the next time the spawner will produce the set of units.
		/// </summary>
		public TimeSpan NextSpawnTime = RTSSimulation.cInvalidGameTime;
		/// <summary>
		/// Delta time between each repeated spawning of the set of units.
		/// </summary>
		public TimeSpan RespawnCooldown { get; private set; }
		
		/// <summary>
		/// Protounit that this "spawner" actuall spawns
		/// </summary>
		public ProtoUnit SpawnedUnit { get { return mSpawnedUnit; } }	
		
		RTSBattleObject mOwner;
		ProtoUnit mSpawnedUnit;
		List<Vec2i16> mSpawnPositions = new List<Vec2i16>();
		List<RTSUnitGroup> mSpawnUnitGroups = new List<RTSUnitGroup>();
		int mWaveLimit;
		int mCurWaveIndex;
		int mUnitLimit;
		
		Dictionary<int, int> mUnitWaveDict = new Dictionary<int, int>();
		HashSet<int> mActiveWavesWorkingMemory = new HashSet<int>();
		bool mPendingRespawn;

		public UnitSpawnerComponent(RTSBattleObject owner)
		{
			mOwner = owner;
		}

		RTSBattleSim Simulation { get { return mOwner != null ? mOwner.mSimulation : null; } }
		
		internal bool RequiresUpdates
		{
			get
			{
				return InitialSpawnDelay.GameTimerIsValid() || RespawnCooldown.GameTimerIsValid();
			}
		}

		internal bool Initialize(RuntimeCardReference spawnedUnitCard)
		{
			ProtoUnit mySpawnerProto = mOwner.ProtoUnit;
			mSpawnedUnit = spawnedUnitCard.ProtoUnit;
			if (mSpawnedUnit == null)
			{
				return false;
			}
			RuntimeCardReference = spawnedUnitCard;
			// Wave limit is the ability's cast wave limit when positive, otherwise 1.
			mWaveLimit = RuntimeCardReference.IsNotNull && RuntimeCardReference.ProtoAbility != null && RuntimeCardReference.ProtoAbility.SpellUsage.CastWaveLimit > 0 ? RuntimeCardReference.ProtoAbility.SpellUsage.CastWaveLimit : 1;
			
			// Assume a 1 second delay when no ability defines the initial cast delay or recast cooldown.
			InitialSpawnDelay = RuntimeCardReference.IsNotNull && RuntimeCardReference.ProtoAbility != null ? RuntimeCardReference.ProtoAbility.SpellUsage.InitialCastDelay : TimeUtils.FromSeconds(1);
			RespawnCooldown = RuntimeCardReference.IsNotNull && RuntimeCardReference.ProtoAbility != null ? RuntimeCardReference.ProtoAbility.SpellUsage.RecastCooldown : TimeUtils.FromSeconds(1);
			
			return true;
		}

		public void Update()
		{
			if (mOwner.IsStunned)
			{
				return;
			}

			if (mOwner.IsDistracted)
			{
				return;
			}

			// Such buildings are killed by their first wave, so later updates must not spawn
			// again.
			if (mOwner.IsBuilding && mOwner.ProtoBuilding.DestroyOnDefenderSpawn)
			{
				//Buildings with this behavior don't spawn more than once
				return;
			}

			// Drop 'pending respawn' waves - since the spawner has a valid cooldown.
			if (mPendingRespawn && RespawnCooldown.GameTimerIsValid() && HasFreeSpawnWaves())
			{
				NextSpawnTime = Simulation.GameTimerCreate(RespawnCooldown);
				mPendingRespawn = false;
			}

			if (!IsActive) //delay spawning until the simulation is running
			{
				if (Simulation.IsBattleRunning)
				{
					if (RuntimeCardReference.ProtoAbility != null)
					foreach (ProtoAbilityEffect e in RuntimeCardReference.ProtoAbility.Effects)
					{
						if (e is ProtoAbilitySummonEffect)
						{
							ProtoAbilitySummonEffect summonEffect = (ProtoAbilitySummonEffect)e;

							//Summon effects can spawn infinite number of waves total
							if (summonEffect.WavesAllowedToSpawn != -1)
							{
								//Check if there are any waves left to spawn, if not, just exit
								if (summonEffect.WavesAllowedToSpawn <= mCurWaveIndex)
								{
									return;
								}
							}
						}
					}
			
					IsActive = true;
					// With no valid initial delay NextSpawnTime stays unchanged, so the first wave
					// depends on its finished-check.
					if (InitialSpawnDelay.GameTimerIsValid())
					{
						NextSpawnTime = Simulation.GameTimerCreate(InitialSpawnDelay);
					}
				}
				// Not ready to spawn since the simulation isn't running yet..
				return;
			}

			if (!NextSpawnTime.GameTimerHasFinished(Simulation))
			{
				//Spawn time hasn't elapsed yet
				return;
			}

			// A pending respawn blocks spawning until the block above schedules a new timer.
			if (!mPendingRespawn)
			{
				SpawnWave();
			}
		}

		bool HasFreeSpawnWaves()
		{
			// Count unit limit.
			int unitCountOnBoard = 0;
			if (RuntimeCardReference.ProtoAbility != null)
			{
				foreach (ProtoAbilityEffect effect in RuntimeCardReference.ProtoAbility.Effects)
				{
					ProtoAbilitySummonEffect summonEffect = (effect as ProtoAbilitySummonEffect);
					if (summonEffect != null)
					{
						var summonedUnits = summonEffect.SummonedUnits;
						while (summonedUnits.MoveNext())
						{
							unitCountOnBoard += summonedUnits.Current.Value;
						}
					}
				}
			}

			mActiveWavesWorkingMemory.Clear();

			// Populate a set of waves that are currently alive.
			int currentUnitGroupUnitsCount = 0;
			foreach(RTSUnitGroup unitGroup in mSpawnUnitGroups)
			{
				currentUnitGroupUnitsCount += unitGroup.UnitsActive;
			}
			// The unit limit is the number of spawn positions, e.g. 8 positions, 5 active and a
			// wave of 4 gives 9 and refuses the wave.
			if (currentUnitGroupUnitsCount + unitCountOnBoard > mUnitLimit)
			{
				return false;
			}
			
			// A wave counts as alive while any of its units lives; dead or removed units drop out
			// of the count.
			foreach (var kv in mUnitWaveDict)
			{
				var unit = Simulation.InstanceTable.GetUnitByInstanceID(kv.Key);
				if (unit != null && !unit.IsDead)
				{
					mActiveWavesWorkingMemory.Add(kv.Value);
				}
			}
			
			// See if we can spawn.
			if (mActiveWavesWorkingMemory.Count >= mWaveLimit)
			{
				return false;
			}
			          
			return true;
			
		}

		void SpawnWave()
		{
			if (HasFreeSpawnWaves() == false)
			{
				return;
			}

			if(RuntimeCardReference.ProtoAbility == null)
			{
				return;
			}
			// The wave index is bumped before spawning, so units of the first wave are tagged 1.
			mCurWaveIndex++;

			int i = 0;
			foreach (ProtoAbilityEffect protoAbilityEffect in RuntimeCardReference.ProtoAbility.Effects)
			{
				ProtoAbilitySummonEffect effect = protoAbilityEffect as ProtoAbilitySummonEffect;
				if (effect == null)
				{
					continue;
				}

				var summonedUnits = effect.SummonedUnits;
				while (summonedUnits.MoveNext())
				{
					for (int j = 0, cnt = summonedUnits.Current.Value; j < cnt; ++j)
					{
						// Each summoned unit type uses the next unit group by index, so the group
						// list must have an entry per entry of each summon effect.
						RTSBattleObject unitObj = mSpawnUnitGroups[i].NewUnit();
						unitObj.Team = mOwner.Team;
						int spawnIndex = unitObj.PositionInUnitGroup;
						// Units whose group slot has no spawn position are skipped, so a wave can
						// come out smaller than configured.
						if (spawnIndex < 0 || spawnIndex >= mSpawnPositions.Count)
						{
							BFDebug.Assert("Invalid slot index: {0} (total slots {1})", spawnIndex, mSpawnPositions.Count);
							continue;
						}
						
						Vec2i16 spawnPos = mSpawnPositions[unitObj.PositionInUnitGroup];
						unitObj.Position = spawnPos.ToFVector2();

						unitObj.SetDefendLocation(mOwner, mOwner.ProtoUnit.DefenderGuardLeash, unitObj.Position);

						mOwner.mSimulation.SummonDefenderUnit(unitObj);

						mUnitWaveDict[unitObj.InstanceID] = mCurWaveIndex;

						// Spawned units face straight away from the owner's centre.
						FVector2 forward = GetForwardForDefensivePosition(unitObj.CenterPoint);
						unitObj.Facing = forward;
					}
					
					++i;
				}

				if (effect.WavesAllowedToSpawn != -1)
				{
					if (effect.WavesAllowedToSpawn <= mCurWaveIndex)
					{
						IsActive = false;
					}
				}
			}

			if (mOwner.ProtoBuilding != null
			    && mOwner.ProtoBuilding.DestroyOnDefenderSpawn)
			{
				//Buildings with this behavior do not live for more spawn waves and die on the last wave
				mOwner.InstaKill(false);
			}
			
			mPendingRespawn = true;
		}

		internal bool InitializeSpawnData()
		{
			ProtoUnit mySpawnerProto = mOwner.ProtoUnit;
			if (mySpawnerProto.DefenderActivationRange <= FixedPointNumber.Zero)
			{
				IsActive = true;
			}
			// The limit equals the number of valid landing cells around the owner; -1 when there
			// is no spawned unit.
			mUnitLimit = InitializeSpawnedUnitPositions(mSpawnedUnit);
			RTSBattleSim sim = mOwner.mSimulation; 
			mSpawnUnitGroups.Add(sim.GetDefenderUnitGroup(RuntimeCardReference));
			if (InitialSpawnDelay > TimeSpan.Zero)
			{
				if (IsActive)
				{
					NextSpawnTime = sim.GameTimerCreate(InitialSpawnDelay);
				}
			}
			else
			{
				//Spawn wave immediately after initialization
				SpawnWave();
			}

			return true;
		}

		public FVector2 GetForwardForDefensivePosition(FVector2 defensiveUnitCenter)
		{
			return (defensiveUnitCenter - mOwner.CenterPoint).Normalize();
		}

		int InitializeSpawnedUnitPositions(ProtoUnit spawnedUnit)
		{
			if (spawnedUnit == null)
			{
				BFDebug.Assert("spawnedUnit != null");
				return -1;
			}

			RTSBattleSim sim = mOwner.mSimulation;
			ProtoMap map = sim.Map;
			MapGrid grid = sim.Grid;


			Vec2i16 coordinates;
			map.GetCellCoordinates(mOwner.Position, out coordinates);
			int index = map.ConvertGridCoordsToGridIndex(coordinates);
			Vec2i16 protoFootprint = mOwner.ProtoUnit.Footprint;

			Vec2i16 spawnMinusOwnerFootprintSize = spawnedUnit.Footprint;
			
			sim.BuildUnitSpawnerCellStates(spawnedUnit);

			var positions = grid.GetSurroundingCells(index, protoFootprint, spawnMinusOwnerFootprintSize, false, null);
			foreach (GridCellPosition spawnCell in positions)
			{
				if (!sim.LandingCellsForUnitSpawning[spawnCell.Index])
				{
					continue;
				}
				
				// Add it as a possible spawn position.
				mSpawnPositions.Add(spawnCell.Coords);
			}
			
			// Counts how many leading positions share the first row's y, e.g. 6 gives halfWay 3.
			int back = 1;
			if (mSpawnPositions.Count > 0)
			{
				short firstRowY = mSpawnPositions[0].y;
				while (back < mSpawnPositions.Count && mSpawnPositions[back].y == firstRowY)
				{
					++back;
				}
				
				// Move the first half to the last position (sub wiggle)
				int halfWay = back / 2;
				// Rotates that half of the first row to the end so slot 0 does not start at the
				// row's corner.
				for (int kk = 0; kk < halfWay; ++kk)
				{
					Vec2i16 position = mSpawnPositions[0];
					mSpawnPositions.RemoveAt(0);
					mSpawnPositions.Add(position);
				}
			}

			return mSpawnPositions.Count;
		}
	}
}
