/*
 * Spawns a number of units of one card at the centre of effect of the target. They belong to the
 * source unit's team or, without a source unit, to the source ability's team. The card and count
 * are resolved once in the constructor. Execute fills the simulation's spawn parameters and
 * triggers the spawn.
 */
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// The SpawnUnit effect spawns units and drops them at the location specified. Min/Max values are used to determine a range
	/// of spawns at the specified interval.
	/// </summary>
    public sealed class SpawnUnitEffect : RTSBaseEffect {
        public Int32 Count;
		public TimeSpan SpawnDelay;
		public RuntimeCardReference SpawnedUnitCard = RuntimeCardReference.Null;
		private SpawnUnitMethod mSpawnMethod;

        public SpawnUnitEffect(RTSAbility parentAbility, ProtoAbilitySpawnUnitEffect protoEffect)
            : base(parentAbility, protoEffect) {
			SpawnedUnitCard = protoEffect.GetSpawnedUnitCard(parentAbility, parentAbility.CardReference);

			Count = protoEffect.Count;
			SpawnDelay = protoEffect.SpawnDelay;
			// negative 1 as count means use the size of the unit spawned
			if (Count == -1 && SpawnedUnitCard.IsNotNull) {
				Count = SpawnedUnitCard.ProtoUnit.Size;
			}
			mSpawnMethod = protoEffect.SpawnMethod;
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {

            if (SpawnedUnitCard.IsNull) {

                return false;
            }

            RTSBattleObject target = args.GetTarget(sim);
            // Refuses to spawn when the target is itself an instance of the card being spawned.
            if (target != null && target.RuntimeCardReference == SpawnedUnitCard) {

                return false;
            }

			Team team = Team.None;
            RTSBattleObject source = args.GetSource(sim);
            if (source != null) {

				team = source.Team;
            }
			else if (args.SourceAbilityHandle.IsNotNull) {

                team = args.SourceAbilityHandle.Team;
			}
			else {

				// With neither a source unit nor a source ability handle there is no team to
				// assign, so nothing spawns.
				return false;
			}

            Vec2i16 location = args.GetTargetCenterOfEffect(sim).ToVec2i16();

            // Every field used is reassigned here, because SpawnUnitsViaArgs takes no arguments
            // and reads them from the simulation.
            RTSBattleSim.SpawnUnitParameters spawnArgs = sim.SpawnUnitsArgs;
            spawnArgs.EffectInstigator = this;
            spawnArgs.Location = location;
            spawnArgs.UnitCard = SpawnedUnitCard;
            spawnArgs.Count = Count;
            spawnArgs.Team = team;
			spawnArgs.DelayBetweenSpawns = SpawnDelay;
			spawnArgs.StartSpawningWithDelayBetweenSpawns = true;
			spawnArgs.SpawnMethod = mSpawnMethod;

            sim.SpawnUnitsViaArgs();
			return true;
        }
    }
}
