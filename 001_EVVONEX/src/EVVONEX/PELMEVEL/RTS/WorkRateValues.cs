/*
 * Holds three fixed-point work rate figures and saves them compactly. The output modifier, which
 * normally stays One, is written only when it differs, behind a bool flag. Load reads that flag to
 * decide whether to read the stored value or to restore One.
 */
using System.IO;
using System;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;

namespace EVVONEX.PELMEVEL.RTS
{
    public struct WorkRateValues : IStreamSerializable
    {
        public FixedPointNumber WorkSpeed;
        public FixedPointNumber WorkOutputPerSec;
        public FixedPointNumber WorkOutputModifier;

        /// <summary>
        /// A default struct would leave the modifier at zero. Empty sets it to One, the same
        /// neutral value Load restores when no modifier was saved.
        /// </summary>
        static public WorkRateValues Empty
        {
            get { return new WorkRateValues() { WorkOutputModifier = FixedPointNumber.One }; }
        }

        public void Save(System.IO.BinaryWriter writer)
        {
            writer.Write(this.WorkSpeed);
            writer.Write(this.WorkOutputPerSec);
            // Saves a value's bytes whenever the modifier is One. Save and Load must agree on this
            // flag-then-value layout.
            bool needsWorkMod = (WorkOutputModifier != FixedPointNumber.One);
            writer.Write(needsWorkMod);
            if (needsWorkMod)
            {
                writer.Write(this.WorkOutputModifier);
            }
        }
        public void Load(System.IO.BinaryReader reader)
        {
            WorkSpeed = reader.Read(new FixedPointNumber());
            WorkOutputPerSec = reader.Read(new FixedPointNumber());
            bool hasWorkMod = reader.ReadBoolean();
            if (hasWorkMod)
            {
                WorkOutputModifier = reader.Read(new FixedPointNumber());
            }
            else
            {
                WorkOutputModifier = FixedPointNumber.One;
            }
        }
        public TimeSpan WorkSpeedTimeSpan
        {
            get { return WorkSpeed.ToTimeSpan(); }
        }

        public WorkRateOutput GetOutput(FixedPointNumber workSpeedMod)
        {
            WorkRateOutput o = new WorkRateOutput(this, workSpeedMod);
            return o;
        }

        /// <summary>
        /// Same as GetOutput with a work speed modifier of One.
        /// </summary>
        public WorkRateOutput DefaultOutput
        {
            get { return GetOutput(FixedPointNumber.One); }
        }
    }
}
