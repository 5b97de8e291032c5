/*
 * Tracks, for each defending building, how many attackers of each unit type are targeting it, and
 * caps that number once an attacker of that type cannot path to it because of free space. The
 * simulation reports targeting, untargeting, path failures and deaths. CanAttackerTargetUnit then
 * refuses further attackers of a type while its count is at the cap, after letting
 * AttackedBuildingData drop caps whose targeting has changed. Update separately watches the
 * defender's remaining buildings and raises flags when only one is left.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class BuildingAttackersManager
	{
		public RTSBattleSim Sim { get; private set; }

		
		public BuildingAttackersManager(RTSBattleSim sim)
		{
			Sim = sim;
		}

		public void OnBattleSimInitialized()
		{
			
		}
		
		public void Update()
		{
			// Once the last remaining building is known to have no abilities, the scan stops for
			// the rest of the battle.
			if (IsAttackerOnLastNonDefensiveBuilding)
			{
				return;
			}
			
			int totalUnits = 0;
			int totalBuildings = 0;
			int totalAttackBuildings = 0;

			RTSBattleObject lastBuilding = null;

			foreach (var unit in Sim.DefenderUnits)
			{
				++totalUnits;
				// Walls, interior walls and gatehouses are not counted as buildings here. A
				// building with any abilities also counts as an attack building.
				if (unit.IsBuilding && !unit.IsWall && !unit.IsInteriorWall && !unit.IsGatehouse)
				{
					lastBuilding = unit;

					++totalBuildings;

					if (unit.Abilities != null && unit.Abilities.Count > 0)
					{
						++totalAttackBuildings;
					}
				}
			}
			
			// With one countable building left, the flags are set and the hook runs. If that
			// building has abilities the early return above never applies, so this repeats on
			// every Update while it stands.
			if (totalBuildings == 1)
			{
				IsAttackerOnLastBuilding = true;

				if (totalAttackBuildings == 0)
				{
					IsAttackerOnLastNonDefensiveBuilding = true;
				}

				OnAttackerOnLastBuilding(lastBuilding);
			}
		}

		private void OnAttackerOnLastBuilding(RTSBattleObject lastBuilding)
		{
			
		}
		
		public void OnUnitDied(RTSBattleObject unit)
		{
            // Only buildings are tracked; removing the entry discards its counts and caps.
            if(!unit.IsBuilding) return;

            BuildingsUnderAttack.Remove(unit);
		}
		
        /// <summary>
        /// Keyed by the building object. An entry is created on first targeting and removed when
        /// the building dies.
        /// </summary>
        public Dictionary<RTSBattleObject, AttackedBuildingData> BuildingsUnderAttack = new Dictionary<RTSBattleObject, AttackedBuildingData>();

        public void OnUnitTargeted(RTSBattleObject target, RTSBattleObject attacker)
        {
            if(!target.IsBuilding) return;

            AttackedBuildingData data;
            if(!BuildingsUnderAttack.TryGetValue(target, out data))
            {
                data = new AttackedBuildingData();
                BuildingsUnderAttack.Add(target, data);
            }
			// Counts are kept per unit type, so three archers targeting the same building give one
			// archer entry of 3.
			data.NumberOfUnitsAttackingMap.Increment(attacker.ProtoUnit, 1);
            data.NumberOfUnitsAttackingMapLastUpdate = Sim.CurrentGameTime;
        }
        
		public void OnUnitUnTargeted(RTSBattleObject target, RTSBattleObject attacker)
        {
            if (!target.IsBuilding) return;

            AttackedBuildingData data;
            if (!BuildingsUnderAttack.TryGetValue(target, out data))
			{
				// Untargeting a building with no recorded state is reported and otherwise ignored.
				BFDebug.Assert("Tried to handle {0} getting untargeted by {1} but we have no existing state for it",
				               target, attacker);
				return;
            }
			data.NumberOfUnitsAttackingMap.TryDecrement(attacker.ProtoUnit, 1);
            data.NumberOfUnitsAttackingMapLastUpdate = Sim.CurrentGameTime;
		}

        public void OnUnitFailedToGetPathDueToFreeSpaces(RTSBattleObject attacker, RTSBattleObject target)
        {
            if (!target.IsBuilding) return;
            AttackedBuildingData data;
            if(!BuildingsUnderAttack.TryGetValue(target, out data))
			{
				BFDebug.Assert("Tried to handle {0} not being able to path to {1} but we have no existing state for it", attacker, target);
                return;
            }

			int currentNumberAttacking;
			if(!data.NumberOfUnitsAttackingMap.TryGetValue(attacker.ProtoUnit, out currentNumberAttacking))
			{
				//Seems to be a bug in which case we have the free attack slot - so it's all good!	
			}
			// The count for that type at the moment of failure becomes its cap; with no count,
			// TryGetValue leaves 0 and the cap recorded is 0. Example: three swordsmen counted
			// when one fails gives a swordsman cap of 3.
			data.MaxNumberOfAttackUnitsHighWaterMark[attacker.ProtoUnit] = currentNumberAttacking;
			// This timestamp both marks that a cap exists and starts the cooldown that
			// CheckForMaxNumberRefresh waits on.
			data.MaxNumberOfAttackUnitsHighWaterMarkLastUpdate = Sim.CurrentGameTime;
        }

		public bool CanAttackerTargetUnit(RTSBattleObject attacker, RTSBattleObject target)
		{
            if (!target.IsBuilding) return true;

            AttackedBuildingData data;
            if (!BuildingsUnderAttack.TryGetValue(target, out data)) return true;

			// No cap has ever been recorded for this building, so any attacker may target it.
			if(data.MaxNumberOfAttackUnitsHighWaterMarkLastUpdate.GameTimerIsInvalid()) return true;
			int currentNumberAttacking;
			data.NumberOfUnitsAttackingMap.TryGetValue(attacker.ProtoUnit, out currentNumberAttacking);

			// Runs before the cap lookup, so a cap that no longer matches the current targeting is
			// cleared first.
			data.CheckForMaxNumberRefresh(target, Sim);

			int allowableNumber;
			if(!data.MaxNumberOfAttackUnitsHighWaterMark.TryGetValue(attacker.ProtoUnit, out allowableNumber))
				return true; // Not high enough to be of concern

			// With a swordsman cap of 3, a swordsman is refused while 3 are counted and allowed
			// again once the count drops to 2.
			return currentNumberAttacking < allowableNumber;

        }

        public bool IsAttackerOnLastBuilding { get; private set; }
        public bool IsAttackerOnLastNonDefensiveBuilding { get; private set; }

    }

    /// <summary>
    /// Per-building targeting state: current attacker counts and path-failure caps, both keyed by
    /// unit type, each with the game time it last changed.
    /// </summary>
    public sealed class AttackedBuildingData
    {
        public TimeSpan NumberOfUnitsAttackingMapLastUpdate = RTSSimulation.cInvalidGameTime;
		public Dictionary<ProtoUnit, int> NumberOfUnitsAttackingMap = new Dictionary<ProtoUnit, int>();

        public TimeSpan MaxNumberOfAttackUnitsHighWaterMarkLastUpdate = RTSSimulation.cInvalidGameTime;
		public Dictionary<ProtoUnit, int> MaxNumberOfAttackUnitsHighWaterMark = new Dictionary<ProtoUnit, int>();
        

        public void CheckForMaxNumberRefresh(RTSBattleObject building, RTSBattleSim sim)
        {
            // Nothing to refresh when no cap was ever set or all caps were already cleared.
            if (MaxNumberOfAttackUnitsHighWaterMarkLastUpdate.GameTimerIsInvalid() || MaxNumberOfAttackUnitsHighWaterMark.Count == 0)
                return;

            // Caps are reconsidered only after the global cooldown has passed since the last path
            // failure. The timestamp is not moved here, so once that time has passed the check
            // runs on every call.
            TimeSpan nextCheckTime = MaxNumberOfAttackUnitsHighWaterMarkLastUpdate + RTSData.ProtoGlobals.PathFinding.MaxNumberOfAttackUnitsHighWaterMarkLastUpdateCooldown;
            if (!nextCheckTime.GameTimerHasFinished(sim.CurrentGameTime))
                return;

            bool anyTargetsChanged = false;
			foreach(var item in MaxNumberOfAttackUnitsHighWaterMark)
			{
                int allowedNumber = item.Value;
				// Zero caps are skipped and never trigger a reset by themselves.
				if (allowedNumber == 0) 
					continue;

				int currentNumberAttacking = 0;
                if(!NumberOfUnitsAttackingMap.TryGetValue(item.Key, out currentNumberAttacking))
                {
                    anyTargetsChanged = true;
                    break;
                }

                // Example: a cap of 3 archers with 2 archers now counted means the targeting has
                // changed, so every cap on this building is dropped, not only the archer one.
                if (allowedNumber != currentNumberAttacking)
                {
                    anyTargetsChanged = true;
                    break;
                }
			}

            if (anyTargetsChanged)
            {
                MaxNumberOfAttackUnitsHighWaterMark.Clear();
            }

        }

    }

}
