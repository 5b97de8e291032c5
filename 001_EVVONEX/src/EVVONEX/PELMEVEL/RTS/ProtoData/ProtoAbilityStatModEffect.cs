namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System;
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    ///   Ability sub-type that will perform stat mod against the game object involved in the ability
    /// </summary>
    public sealed class ProtoAbilityStatModEffect : ProtoAbilityEffect {
        #region Fields

        /// <summary>
        ///   Stat Type that is being modified
        /// </summary>
        public UnitStatType StatType = UnitStatType.cMaxCount;

        /// <summary>
        ///   Specifies relativity for the stat mod
        /// </summary>
        public EffectRelativityType Relativity;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Both enums are stored as 7-bit encoded unsigned values and must be read back in the same
        /// order.
        /// </summary>
        public override void Save( BinaryWriter writer ) {
            base.Save(writer);

            // The default cMaxCount is the enum's count marker, not a real stat, so a definition
            // with no stat set saves that marker value.
            writer.Write7BitEncodedUInt32((uint)StatType);
            writer.Write7BitEncodedUInt32((uint)Relativity);
        }

        public override void Load( BinaryReader reader ) {
            base.Load(reader);

            StatType = (UnitStatType)reader.Read7BitEncodedUInt32();
            Relativity = (EffectRelativityType)reader.Read7BitEncodedUInt32();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) {
            return new UnitStatModEffect(owner, this);
        }

        #endregion Methods
    }
}
