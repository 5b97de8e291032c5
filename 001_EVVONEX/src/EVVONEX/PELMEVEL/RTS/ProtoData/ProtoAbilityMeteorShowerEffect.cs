namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    ///   Ability Effect that will generate a meteor shower from the sky
    /// </summary>
    public sealed class ProtoAbilityMeteorShowerEffect : ProtoAbilityEffect {
        #region Fields

        /// <summary>
        ///   Amount of time to be able to shoot meteorites at the target unit
        /// </summary>
        public FixedPointNumber DurationMin;
        public FixedPointNumber DurationMax;

        /// <summary>
        ///   Meteor projectile to spawn
        /// </summary>
        public ProtoId MeteorUX;

        /// <summary>
        ///   How many meteorites to shoot
        /// </summary>
        public int MeteorMinCount;
        public int MeteorMaxCount;

        /// <summary>
        ///   How long it will take for target to get shot after being marked
        /// </summary>
        public FixedPointNumber MeteorCastTime;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Fields are written in a fixed order that Load reads back in the same order, so any
        /// added, removed or reordered field must change both methods together.
        /// </summary>
        public override void Save(BinaryWriter writer) {
            base.Save(writer);

            // DurationMin is written before DurationMax and MeteorMinCount before MeteorMaxCount;
            // swapping a pair here without swapping it in Load silently exchanges the two bounds.
            writer.Write(DurationMin);
            writer.Write(DurationMax);
            writer.Write(MeteorUX);
            // Both meteor counts use the positive-int encoding, so a negative count cannot be
            // stored in this format.
            writer.WritePositiveInt32(MeteorMinCount);
            writer.WritePositiveInt32(MeteorMaxCount);
            writer.Write(MeteorCastTime);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);

            DurationMin = reader.Read<FixedPointNumber>();
            DurationMax = reader.Read<FixedPointNumber>();
            MeteorUX = reader.Read<ProtoId>();
            MeteorMinCount = reader.ReadPositiveInt32();
            MeteorMaxCount = reader.ReadPositiveInt32();
            MeteorCastTime = reader.Read<FixedPointNumber>();
        }

        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) {
            return new RTSMeteorShowerEffect(owner, this);
        }

        #endregion Methods
    }
}
