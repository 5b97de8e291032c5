namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System;
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    ///   Taunts the enemy unit
    /// </summary>
    /// <remarks>
    ///  Taunt will force the enemy unit it is trying to taunt to focus on a certain target.
    /// </remarks>
    public sealed class ProtoAbilityTauntEffect : ProtoAbilityEffect {
        #region Fields

        /// <summary>
        /// Radius in which an enemy unit will be affected by the taunt to attack the unit that casted it
        /// </summary>
        public FixedPointNumber TauntRadius;

        /// <summary>
        /// Derived from the base effect's Duration and not stored here.
        /// </summary>
        public FixedPointNumber TauntDuration {
            get { return Duration.ToFixedPointNumber(); }
        }

        /// <summary>
        /// Duration of time that the target of the taunt will not be able to attack for because of being taunted
        /// </summary>
        public TimeSpan TauntVictimDuration;

        /// <summary>
        /// Written and read as a raw bit vector next to the radius and victim duration.
        /// </summary>
        public BitVector32 UnitTags;

        #endregion Fields

        #region Methods

        public override void Save(BinaryWriter writer) {
            base.Save(writer);
            writer.Write(TauntRadius);
            writer.Write(TauntVictimDuration);
            writer.Write(UnitTags);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);

            TauntRadius = reader.Read<FixedPointNumber>();
            TauntVictimDuration = reader.ReadTimeSpan();
            UnitTags = reader.Read<BitVector32>();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) {
            return new RTSTauntEffect(owner, this);
        }

        #endregion Methods
    }
}
