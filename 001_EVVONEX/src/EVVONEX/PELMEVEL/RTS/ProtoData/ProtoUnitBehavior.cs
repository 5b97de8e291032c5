using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Determines more-detailed behavioral traits of a unit's AI and targeting logic and
    /// enables designers to tweak some of this to create different feeling enemies.
    /// </summary>
    [ProtoDataCategoryName("unit_behaviors")]
    public sealed class ProtoUnitBehavior : ProtoBase
    {
        /// <summary>
        /// Bit indices into the serialized flag vector; changing a value would reinterpret existing
        /// data.
        /// </summary>
        private enum BehaviorFlags
        {
            IgnoresFlares = 0, // This unit ignores Flare effects (targeting with them, etc)
            NumbToAttacks = 1, // This unit dies slower if he can't attack anything (numb hatred)
            IgnoresObstructions = 2, // This unit's direct movement path is unobstructed by obstructions
            SpawnsInsideDefenseBuilding = 3, // This unit spawns inside defense "buildings" rather than walks out from entrance
            IsRangedAttacker = 4, // This unit should use normal (non-melee-distance) ranged attack formation (aka SiegeMachine enum is bad).
            ImmuneToKnockback = 5, // thing can't be KO'd e.g. if a vendetta
            IgnoresAttacks = 6, // ignores any attack for deciding whether a unit is back-line targetable.
            CanAttackWalls = 7, // This unit can attack PvE walls
        }

        private BitVector32 mFlags;

        public FixedPointNumber KnockbackStunOverride;

        public FixedPointNumber WallBattleCostMovementMultiplier = FixedPointNumber.Zero;
        public FixedPointNumber WallTimeCostModifier = FixedPointNumber.OneQuarter;

        public ProtoAIType AIType = ProtoAIType.Fighter;
        /// <summary>
        /// NegativeOne is a sentinel meaning the radius is derived from ability range.
        /// </summary>
        private FixedPointNumber mPerceptionRadius = cPerceptionRadiusIgnoredSentinel;
        
        public static FixedPointNumber cInitialTargetPriority { get { return FixedPointNumber.MinValue; } }
        public static FixedPointNumber cPerceptionRadiusIgnoredSentinel { get { return FixedPointNumber.NegativeOne; } }

        /// <summary>
        /// This unit ignores Flare effects (targeting with them, etc)
        /// </summary>
        public bool IgnoresFlares
        {
            get { return mFlags[(int)BehaviorFlags.IgnoresFlares]; }
            private set { mFlags[(int)BehaviorFlags.IgnoresFlares] = value; }
        }

        public bool IgnoresAttacks
        {
            get { return mFlags[(int)BehaviorFlags.IgnoresAttacks]; }
            private set { mFlags[(int)BehaviorFlags.IgnoresAttacks] = value; }
        }
        
        /// <summary>
        /// This unit dies slower if he can't attack anything (numb hatred)
        /// </summary>
        public bool NumbToAttacks
        {
            get { return mFlags[(int)BehaviorFlags.NumbToAttacks]; }
            private set { mFlags[(int)BehaviorFlags.NumbToAttacks] = value; }
        }

        /// <summary>
        /// This unit's direct movement path is unobstructed by obstructions
        /// </summary>
        public bool IgnoresObstructions
        {
            get { return mFlags[(int)BehaviorFlags.IgnoresObstructions]; }
            private set { mFlags[(int)BehaviorFlags.IgnoresObstructions] = value; }
        }

        /// <summary>
        /// This unit spawns inside defense "buildings" rather than walks out from entrance
        /// </summary>
        public bool SpawnsInsideDefenseBuilding
        {
            get { return mFlags[(int)BehaviorFlags.SpawnsInsideDefenseBuilding]; }
            private set { mFlags[(int)BehaviorFlags.SpawnsInsideDefenseBuilding] = value; }
        }

        /// <summary>
        /// This unit should use normal (non-melee-distance) ranged attack formation (aka SiegeMachine enum is bad).
        /// </summary>
        public bool IsRangedAttacker
        {
            get { return mFlags[(int)BehaviorFlags.IsRangedAttacker]; }
            private set { mFlags[(int)BehaviorFlags.IsRangedAttacker] = value; }
        }

        /// <summary>
        /// thing can't be KO'd e.g. if a vendetta
        /// </summary>
        public bool ImmuneToKnockback
        {
            get { return mFlags[(int)BehaviorFlags.ImmuneToKnockback]; }
            private set { mFlags[(int)BehaviorFlags.ImmuneToKnockback] = value; }
        }
        
        /// \brief Does this unit intend to attack walls (and thus not even look at other non-wall structures / defenses)?
        public bool IsWallAttacker => AIType == ProtoAIType.Sapper;
        
        public bool IsHealer => AIType == ProtoAIType.Healer;

        private BitVector32 mPathableAreas;

        public BitVector32 PathableAreas { get { return mPathableAreas; } }

        /// <summary>
        /// Zero or negative multipliers count as none.
        /// </summary>
        public bool HasWallBattleCostMovementMultiplier { get { return WallBattleCostMovementMultiplier > FixedPointNumber.Zero; } }

        /// <summary>
        /// Read order must match the stream layout exactly.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            
            mFlags = reader.Read<BitVector32>();
            AIType = (ProtoAIType)reader.Read7BitEncodedUInt32();
            mPathableAreas = reader.Read<BitVector32>();
            WallBattleCostMovementMultiplier = reader.Read<FixedPointNumber>();
            WallTimeCostModifier = reader.Read<FixedPointNumber>();
            mPerceptionRadius = reader.Read<FixedPointNumber>();
            KnockbackStunOverride = reader.Read<FixedPointNumber>();
        }
        
        /// <summary>
        /// Get the perception radius for choosing a target and the like
        /// </summary>
        /// <param name="abilityMaxRange">Maximum range of the unit's current ability</param>
        public FixedPointNumber GetPerceptionRadius(FixedPointNumber abilityMaxRange)
        {
            if (AIType == ProtoAIType.Sapper)
            {
                // Sappers always get the sentinel, even when a radius is set.
                return cPerceptionRadiusIgnoredSentinel;
            }
            // With no explicit radius this is twice the ability range, for example 5 gives 10; the
            // sentinel test is an exact comparison, so other negative values are returned
            // unchanged.
            return mPerceptionRadius != cPerceptionRadiusIgnoredSentinel ? mPerceptionRadius : abilityMaxRange * 2;
        }

        /// <summary>
        /// Populates the pathable cells with which locations within a grid the given behavior can navigate to
        /// </summary>
        public bool PopulatePathableCells(BitSet pathableCells, RTSSimulation sim)
        {
            if (null == pathableCells || null == sim)
            {
                BFDebug.Assert("null param");
                return false;
            }

            ProtoMap map = sim.Map;

            foreach (ProtoId gridZoneId in map.GridZoneIds)
            {
                ProtoGridZone gridZone = (ProtoGridZone)gridZoneId.Proto;

                if (!gridZone.UnitCanPathHere(this))
                {
                    continue;
                }

                ProtoGridZoneArea area = (ProtoGridZoneArea)gridZone.AreaId.Proto;
                area.PopulateCellStates(map, pathableCells, true);
            }

            return true;
        }
    }
}
