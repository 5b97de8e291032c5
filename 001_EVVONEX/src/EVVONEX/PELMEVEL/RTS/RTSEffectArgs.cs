/*
 * Carries the per-cast inputs an effect needs: who cast it, through which ability, and either a
 * target unit ID or a target position, with -1 and Vec2i16.NegativeOne meaning unset. Effects
 * resolve these IDs against the sim's instance table on demand through the Get helpers. A unit
 * that has died or vanished since the cast therefore comes back as null rather than as a held
 * reference. Clone and CloneIfNotEqualToTarget give per-target copies without changing the shared
 * instance.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using EVVONEX.Core.Math;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSEffectArgs
    {
        // -----------------------------------

        public FixedPointNumber                         Value1;
        public ProtoAbility.AbilityTrigger              Trigger                 = ProtoAbility.AbilityTrigger.Invalid;

        /// This is the ability that the effect belongs to.
        public RTSAbilityHandle                         SourceAbilityHandle     = RTSAbilityHandle.Null;

        /// <summary>
        /// -1 means there is no source unit; GetSource and GetAliveSource then return null.
        /// </summary>
        public Int32                                    SourceId                = -1;

        public Int32                                    TargetId                = -1;
        public Vec2i16                                  TargetPosition          = Vec2i16.NegativeOne;

        /// <summary>
        /// Stays -1 unless it is set directly; the copy constructor behind Clone and
        /// CloneIfNotEqualToTarget does not carry it over.
        /// </summary>
        public Int32                                    CastNumber              = -1;

        // -----------------------------------

        RTSEffectArgs() { }

        // -----------------------------------

        RTSEffectArgs(RTSEffectArgs other)
        {
            Trigger     = other.Trigger;
            SourceAbilityHandle  = other.SourceAbilityHandle;
            SourceId    = other.SourceId;
            TargetId    = other.TargetId;
            TargetPosition = other.TargetPosition;
            Value1      = other.Value1;
        } // end of RTSEffectArgs(..)

        // -----------------------------------

        public void SetTarget(RTSBattleObject obj)
        {
            // A null object resets both ID and position to the unset values, so no earlier target
            // data is kept.
            if (obj == null)
            {
                TargetId        = -1;
                TargetPosition  = Vec2i16.NegativeOne;
            }
            else
            {
                TargetId        = obj.InstanceID;
                // The stored position is the object's center, converted to the 16-bit grid vector.
                TargetPosition  = obj.CenterPoint.ToVec2i16();
            }
        } // end of SetTarget(..)

        // -----------------------------------

        public RTSEffectArgs Clone()
        {
            return new RTSEffectArgs(this);
        } // end of Clone(..)

        // -----------------------------------

        public RTSEffectArgs CloneIfNotEqualToTarget(Int32 targetId)
        {
            // Same target: returns this very instance, so any changes the caller makes also affect
            // the shared args.
            if (TargetId == targetId)
            {
                return this;
            }

            // The position is reset because the old target's point no longer applies;
            // GetTargetCenterOfEffect then takes the new target's center by ID.
            return new RTSEffectArgs(this)
            {
                TargetId = targetId,
                TargetPosition = Vec2i16.NegativeOne,
            };
        } // end of CloneIfNotEqualToTarget(..)

        // -----------------------------------

        public static RTSEffectArgs Empty { get { return new RTSEffectArgs(); } }

        // -----------------------------------

        public void SetSourceAbility(RTSAbility ability)
        {
            // An ability whose handle is null is treated like a null ability, so this method
            // stores either a non-null handle or RTSAbilityHandle.Null.
            if (ability != null && ability.Handle.IsNull)
            {
                ability = null;
            }

            if (ability == null)
            {
                SourceAbilityHandle = RTSAbilityHandle.Null;
                return;
            }

            SourceAbilityHandle = ability.Handle;
        } // end of SetSourceAbility(..)

        // -----------------------------------

        public FVector2 GetTargetCenterOfEffect(RTSSimulation sim)
        {
            // Starts from the stored position. A successful lookup of TargetId overrides it, so a
            // moving target is tracked to its current center, and an ID that no longer resolves
            // falls back to the stored position.
            var centerOfEffect = TargetPosition.ToFVector2();

            if (TargetId != -1)
            {
                var target = sim.InstanceTable.GetSimObjectByInstanceID(TargetId);
                if (target != null)
                {
                    centerOfEffect = target.CenterPoint;
                }
            }

            return centerOfEffect;
        }

        // -----------------------------------

        public FVector2 GetSourceCenterOfEffect(RTSSimulation sim)
        {
            // When SourceId is -1 or no longer resolves, this falls back to the target position,
            // not to any source position.
            var centerOfEffect = TargetPosition.ToFVector2();

            if (SourceId != -1)
            {
                var source = sim.InstanceTable.GetSimObjectByInstanceID(SourceId);
                if (source != null)
                {
                    centerOfEffect = source.CenterPoint;
                }
            }

            return centerOfEffect;
        }

        // -----------------------------------

        public RTSBattleObject GetSource(RTSBattleSim sim)
        {
            if (sim == null)
            {
                return null;
            }

            if (SourceId == -1)
            {
                return null;
            }

            var source = sim.InstanceTable.GetUnitByInstanceID(SourceId);
            return source;
        }

        // -----------------------------------

        public RTSBattleObject GetAliveSource(RTSBattleSim sim)
        {
            // Dead units are filtered out here, so callers of GetAliveSource can use a non-null
            // result without checking IsDead.
            RTSBattleObject source = GetSource(sim);

            if (source == null || source.IsDead)
            {
                return null;
            }

            return source;
        } // end of GetAliveSource(..)

        // -----------------------------------

        public RTSBattleObject GetTarget(RTSBattleSim sim)
        {
            if (sim == null)
            {
                return null;
            }

            if (TargetId == -1)
            {
                return null;
            }

            var target = sim.InstanceTable.GetUnitByInstanceID(TargetId);
            return target;
        } // end of GetTarget(..)

        // -----------------------------------

        public RTSBattleObject GetAliveTarget(RTSBattleSim sim)
        {
            RTSBattleObject target = GetTarget(sim);

            if (target == null || target.IsDead)
            {
                return null;
            }

            return target;
        } // end of GetAliveTarget(..)
    } // end of RTSEffectArgs

} // end of namespace RTS
