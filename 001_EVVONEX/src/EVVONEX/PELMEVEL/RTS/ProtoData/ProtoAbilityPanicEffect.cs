namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    ///   Panics a target unit
    /// </summary>
    /// <remarks>
    ///   Makes the target unit fear the caster, and run away from it instead of attacking or pathing normally.
    /// </remarks>
    public sealed class ProtoAbilityPanicEffect : ProtoAbilityEffect {

        #region Methods

        /// <summary>
        /// This effect has no fields of its own, so only the base effect data goes to the stream.
        /// </summary>
        public override void Save(BinaryWriter writer) {
            base.Save(writer);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);
        }

        /// <summary>
        /// All panic behaviour lives in the runtime effect; this definition only supplies the base
        /// effect data to it.
        /// </summary>
        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) {
            return new PanicUnitEffect(owner, this);
        }

        #endregion Methods
    }
}
