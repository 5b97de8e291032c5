/*
 * Describes an effect that sets a single unit property chosen by Property, which starts at
 * cMaxCount until Load or an assignment sets it; the runtime effect built by CreateRuntimeEffect
 * carries it out.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;


    /// <summary>
    ///   Ability sub-type that sets some unit property field
    /// </summary>
    public sealed class ProtoAbilityUnitSetPropertyEffect : ProtoAbilityEffect {
        #region Fields

        /// <summary>
        ///   Unit Property that is being set
        /// </summary>
        public UnitSetPropertyType Property = UnitSetPropertyType.cMaxCount;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Property is written as an unsigned 7-bit value after the base fields, and Load reads it
        /// back in the same order.
        /// </summary>
        public override void Save(BinaryWriter writer) {
            base.Save(writer);
            writer.Write7BitEncodedUInt32((uint)Property);
        }

        public override void Load( BinaryReader reader ) {
            base.Load(reader);
            Property = (UnitSetPropertyType)reader.Read7BitEncodedUInt32();
        }

        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) {
            return new UnitSetPropertyEffect(owner, this);
        }

        #endregion Methods
    }
}
