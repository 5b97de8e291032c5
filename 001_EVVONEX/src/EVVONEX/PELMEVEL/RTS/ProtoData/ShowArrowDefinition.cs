/*
 * Defines an on-screen arrow: its target by name and kind, its direction, an optional dialog to
 * wait for and selected object, a delay, and a quest reset flag, loaded from a binary stream.
 */
using System;
using System.IO;
using EVVONEX.Core;
using UD=UnityEngine.Debug;

namespace EVVONEX.PELMEVEL.RTS.ProtoData{

    public sealed class ShowArrowDefinition : IStreamSerializable
    {
        /// <summary>
        /// Values are angles in degrees, which ArrowDirectionInDegrees returns directly; for
        /// example, Left gives 270.
        /// </summary>
        public enum ArrowDirectionType
        {
            Down = 0, 
            Right = 90, 
            Up = 180, 
            Left = 270, 
        }
        public enum ItemType
        {
            UI=0,
            Unit=1
        }
        public string TargetName;
        public ItemType TargetType;
        public bool ResetQuestOnOther;
        public string WaitForDialog=String.Empty;
        public string SelectedObject=String.Empty;
        public float Delay=1.0f;
        public ArrowDirectionType ArrowDirection;
        public int ArrowDirectionInDegrees
        {
            get { return (int)ArrowDirection; }
        }

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("ShowArrowDefinition can not be serialized on device");
        }

        /// <summary>
        /// Reads fields in an order that differs from their declaration order. Both enums arrive as
        /// 7-bit encoded integers, and Delay as a raw float.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            TargetName = reader.ReadString();
            TargetType = (ItemType)reader.Read7BitEncodedInt32();
            ArrowDirection = (ArrowDirectionType)reader.Read7BitEncodedInt32();
            WaitForDialog=reader.ReadString();
            SelectedObject=reader.ReadString();
            Delay=reader.ReadSingle();
            ResetQuestOnOther=reader.ReadBoolean();
        }

    }

}
