/*
 * Defines a self-destruct effect that adds no data of its own; serialization covers only the base
 * fields, and the runtime effect does the destroying.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    ///   Instantly destroys the self object
    /// </summary>
    public sealed class ProtoAbilitySelfDestructEffect : ProtoAbilityEffect {
        #region Methods

        public override void Save(BinaryWriter writer) {
            base.Save(writer);
            
        }

        public override void Load( BinaryReader reader ) {
            base.Load(reader);

        }

        /// <summary>
        /// The runtime effect receives this prototype together with its owning ability.
        /// </summary>
        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) {
            return new SelfDestructEffect(owner, this);
        }

        #endregion Methods
    }
}
