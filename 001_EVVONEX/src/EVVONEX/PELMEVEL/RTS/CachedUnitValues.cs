using UnityEngine;
using System;
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// Flat storage of unit stat values resulting from their base Proto data plus modified by Skill effects. In
	/// contrast, UnitStatModifiers is used to temporarily modify a unit's values by applying and unapplying a
	/// skill effect event until its duration expires, and UnitStatusTable holds a skiller state that may periodically
	/// stat mods or be used to enable/disable behaviors.
	/// </summary>
	public sealed class CachedUnitValues {

		/// <summary>
		/// Bits are indexed by the Flags enum value, so new flags must be appended and must stay
		/// within the vector's width.
		/// </summary>
		BitVector32 mFlags = new BitVector32();
		enum Flags {
			IsBrieflyInvisibleToTowers,
			CanShatterTargets,
		}

		public BitVector32 StunEffectTypeImmunities; // good opportunity to make a proper class for all of these, especially because this is the only place it makes sense to have these
		public BitVector32 DamageOverTimeTypeImmunities;
		public DamageKeywordToModifierTable DamageTypeResistances;
		public WorkRateValues WorkRate;
		public WorkRateOutput DefaultWorkOutput;

		public FixedPointNumber Damage; // copied from unit proto and can be modified by skill effects. for general check, prefer to use this value for combat, however, because some situations will want to inspect the value after skill modifications are processed but before/without the level or other fallback
		public FixedPointNumber MaxHP;  // same as Damage
		public FixedPointNumber MoveSpeed;  // same as Damage

		/// <summary>
		/// Allocated on first use with one slot per UnitStatType. A slot counts only when its bit
		/// in mUnitStatModMinimumsActive is set.
		/// </summary>
		FixedPointNumber[] mUnitStatModMinimums;  // same as Damage
		BitVector32 mUnitStatModMinimumsActive = new BitVector32();

		public UnitChargingBonusData ChargeBonus;
		public UnitTargetRetentionBonusData TargetRetentionBonus;

		/// <summary>
		/// Bonuses this unit grants to its whole team. They are added on spawn and taken off on
		/// death.
		/// </summary>
		List<UnitTeamGlobalBonusData> mTeamGlobalBonuses;

        /// <summary>
        /// A unit has been temporarily made invisible to towers. This will be set false again soon by the sim.
        /// </summary>
        public bool IsBrieflyInvisibleToTowers {
            get {
                return mFlags[(int)Flags.IsBrieflyInvisibleToTowers];
            }
            private set {
                mFlags[(int)Flags.IsBrieflyInvisibleToTowers] = value;
            }
        }

        /// <summary>
        /// A unit is indicated to be able to shatter its targets and will if it has the special effect. This is gated
        /// by the targets having been slowed to facilitate the shatter.
        /// </summary>
        public bool CanShatterTargets {
            get {
                return mFlags[(int)Flags.CanShatterTargets];
            }
            private set {
                mFlags[(int)Flags.CanShatterTargets] = value;
            }
        }

		/// <summary>
		/// One bit per ProtoDamageOverTimeType that this unit removes. This is separate from the
		/// immunities, which block application.
		/// </summary>
		public BitVector32 DamageOverTimeTypesCleared;

		public bool HasChargeBonus {
			get {
				// A charge bonus counts only with a positive activation distance. The default
				// struct therefore means no bonus.
				return ChargeBonus.ActivationDistance.IsGreaterThanZero;
			}
		}
		public bool HasTargetRetentionBonus {
			get {
				return TargetRetentionBonus.ActivationHitCount > 0;
			}
		}

		public CachedUnitValues() {
		}

		public void Apply( ProtoSkillEffectUnitEnableProperty effect ) {

			switch( effect.Property ) {
			case UnitSkillPropertyType.ClearsDamageOverTime:
				DamageOverTimeTypesCleared[(int)DamageOverTimeType.Damage] = true;
				break;
			case UnitSkillPropertyType.ClearsPoisonOverTime:
				DamageOverTimeTypesCleared[(int)DamageOverTimeType.Poison] = true;
				break;
            case UnitSkillPropertyType.IsBrieflyInvisibleToTowers:
                IsBrieflyInvisibleToTowers = true;
                break;
            case UnitSkillPropertyType.CanShatterTargets:
                CanShatterTargets = true;
                break;
			case UnitSkillPropertyType.CannotTakeDamageOverTime:
				DamageOverTimeTypeImmunities[(int)effect.CannotTakeDotType] = true;
				break;
			case UnitSkillPropertyType.SetUnitStatModLimits:
				ApplyUnitStatModLimit( effect );
				break;
			case UnitSkillPropertyType.StunEffectImmunity:
				StunEffectTypeImmunities[(int)effect.StunTypeImmunity] = true;
				break;
			default:
				break;
			}
		}

		public void Apply( ProtoSkillEffectUnitSetChargingBonus effect ) {
			// Immobile units keep their default, empty charge bonus. This check depends on
			// MoveSpeed already being set when the skill is applied.
			if( MoveSpeed.IsZero ) { // don't allow immobile units have a charge bonus that would seem natural or intuitive
				return;
			}
			ChargeBonus = effect.Bonus; // note that Target itself is ignored for charge -- only ETargetTile is valid
		}

		public void Apply( ProtoSkillEffectUnitSetTargetRetentionBonus effect ) {
			TargetRetentionBonus = effect.Bonus;
		}

		/// <summary>
		/// Every effect is appended, so two skills granting the same bonus apply it twice to the
		/// team.
		/// </summary>
		public void Apply( ProtoSkillEffectUnitSetAlliedUnitPropertyBonus effect ) {
			if( mTeamGlobalBonuses == null ) {
				mTeamGlobalBonuses = new List<UnitTeamGlobalBonusData>();
			}
			mTeamGlobalBonuses.Add( effect.Bonus );
		}
		
		void ApplyUnitStatModLimit( ProtoSkillEffectUnitEnableProperty effect ) {
			// MinValue is the marker for no minimum. Such effects leave the limit table untouched.
			if( effect.StatMinimum != FixedPointNumber.MinValue ) {
				if( mUnitStatModMinimums == null ) {
					mUnitStatModMinimums = new FixedPointNumber[(int)UnitStatType.SIZE];
				}
				mUnitStatModMinimums[(int)effect.StatType] = effect.StatMinimum;
				mUnitStatModMinimumsActive[(int)effect.StatType] = true;
			}
		}

		internal void HandleOnPreSpawn( RTSBattleObject unit ) {

            if( IsBrieflyInvisibleToTowers ) {
                unit.IsBrieflyInvisibleToTowers = true;
            }
		}

		internal void HandleOnSpawn( RTSBattleObject unit ) {
			// Spawn applies and death removes the same list. This keeps team totals balanced as
			// long as both events fire once per unit.
			ApplyTeamGlobalBonuses( unit, true );
		}

		internal void HandleOnDeath( RTSBattleObject unit ) {
			ApplyTeamGlobalBonuses( unit, false );
		}

		void ApplyTeamGlobalBonuses( RTSBattleObject unit, bool apply ) {
			if( mTeamGlobalBonuses == null ) { // happens when created for units which don't have them
				return;
			}
			RTSBattleSim sim = unit.mSimulation;
			// Team globals are indexed by the team's bit index.
			BattleSimTeamGlobals teamGlobals = sim.TeamGlobals[unit.Team.ToBitIndex()];
			if( teamGlobals == null ) { // defensive programming -- shouldn't ever happen, but the cost of the test is low
                return;
            }
			foreach( var teamGlobalBonus in mTeamGlobalBonuses ) {
				teamGlobals.ApplyModifier( teamGlobalBonus, apply );
			}
		}

		/// <summary>
		/// Without a configured minimum, the floor is MinValue for stats that allow negative
		/// amounts and zero for the rest. The max is always MaxValue. The return value says whether
		/// a configured limit exists.
		/// </summary>
		public bool GetUnitStatModLimits( UnitStatType statType, out FixedPointNumber min, out FixedPointNumber max ) {
			bool result = mUnitStatModMinimumsActive[(int)statType];
			if( result ) {
				min = mUnitStatModMinimums[(int)statType];
			} else {
				min = statType.AllowsNegativeAmounts() ? FixedPointNumber.MinValue : FixedPointNumber.Zero;
			}
			bool hasMax = false; // not yet supported & add to result if/when this changes
			max = FixedPointNumber.MaxValue;
			return result || hasMax;
		}
	}

}
