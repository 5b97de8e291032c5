namespace EVVONEX.PELMEVEL.RTS.ProtoData {

    using System.IO;
    using EVVONEX.Core.Math;

    /// <summary>
    /// Ability sub-type that will first check whether the target unit is immune to stun, than will
    ///   either fully stun it or partially stun it.  When fully stunned the unit will remain stunned until the
    ///   timeout period.  When partially stunned the target unit will be stunned until the
    ///   timeout period or until retaliating.
    /// </summary>     
    public sealed class ProtoAbilityStunEffect : ProtoAbilityEffect {
        #region Fields

        /// <summary>
        /// Type of stun to apply
        /// </summary>
        public StunEffectType StunType;

        /// <summary>
        /// Whether or not stunned targets can be shattered
        /// </summary>
        public bool TargetsCanBeShattered = false;

        /// <summary>
        /// If a target unit has an HP percent equal to or less than this value, they will be stone killed
        /// </summary>
        public FixedPointNumber InstantStoneKillHPPercent = FixedPointNumber.Zero;

        #endregion Fields

        #region Methods

        /// <summary>
        /// StunType goes through the positive-int encoding, so every stun type value must be
        /// non-negative.
        /// </summary>
        public override void Save( BinaryWriter writer ) {
            base.Save(writer);

            writer.WritePositiveInt32((int)StunType);
            writer.Write(TargetsCanBeShattered);
            // With the default of zero, only targets whose HP percent is exactly zero or below
            // meet the stone-kill threshold.
            writer.Write(InstantStoneKillHPPercent);
        }

        public override void Load( BinaryReader reader ) {
            base.Load(reader);

            StunType = (StunEffectType)reader.ReadPositiveInt32();
            TargetsCanBeShattered = reader.ReadBoolean();
            InstantStoneKillHPPercent = reader.Read<FixedPointNumber>();
        }

        /// <summary>
        /// The immunity check and the full or partial stun are carried out by the runtime effect.
        /// </summary>
        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) {
            return new StunUnitEffect(owner, this);
        }

        #endregion Methods
    }
}
