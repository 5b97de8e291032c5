/*
 * Serializable commands for simulation debug flags. One is an abstract command holding a bit index
 * and value, set from any enum through Set; the other is a reset command whose requirements always
 * pass. In both, Execute makes no change to the simulation; the flag command only returns early on
 * an unset index.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public abstract class SimDebugFlagSetCommand : UserCommand
    {
        private const ushort cVersion = 0;
        /// <summary>
        /// -1 marks that no bit has been chosen. Save writes it as uint, where -1 becomes
        /// 4294967295, and Load's cast back to int restores -1.
        /// </summary>
        private int mBitIndex = -1; // Invalid
        private bool mValue;

        protected SimDebugFlagSetCommand()
        {
        }

        public void Set<TEnum>(TEnum bit, bool value)
            where TEnum : struct, System.IComparable, System.IFormattable, System.IConvertible
        {
            // The enum's numeric value becomes the bit index.
            this.mBitIndex = bit.ToInt32(null);
            this.mValue = value;
        }

        protected override void Execute(RTSSimulation sim)
        {
            if (this.mBitIndex < 0)
            {
                return;
            }
        }

        /// <summary>
        /// Writes only this class's fields, without calling base.Save. Load reads them back in the
        /// same order: version, bit index, value.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write7BitEncodedUInt32(((uint) this.mBitIndex));
            writer.Write(this.mValue);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);
            this.mBitIndex = ((int) reader.Read7BitEncodedUInt32());
            this.mValue = reader.ReadBoolean();
        }
    }

    public sealed class SimDebugFlagsResetCommand : UserCommand
    {
        public SimDebugFlagsResetCommand()
        {
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            return true;
        }

        protected override void Execute(RTSSimulation sim)
        {
        }
    }
}
