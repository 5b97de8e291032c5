/*
 * Holds the world-map presentation of a node, read from a binary stream by Load: a position, a
 * scene object name, a prefab name and a node type. The position arrives as a semicolon-separated
 * string that Load splits into an FVector3. SetNewPosition updates both the vector and the string
 * together, so the string can be written back and reloaded to the same point.
 */
using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("map_nodes_ux")]
    public class ProtoMapNodeUX : ProtoBase
    {
        public string WorldMapPositionString = string.Empty;
        /// <summary>
        /// Parsed from WorldMapPositionString, and left unchanged by Load when that string has
        /// fewer than three parts.
        /// </summary>
        private FVector3 worldMapPosition;
        public string GameObjectName = string.Empty;
        public string PrefabName = string.Empty;
        public TypeOfNode NodeType;

        public enum TypeOfNode
        {
            odyssey,
            guild
        }

        public FVector3 WorldMapPosition
        {
            get { return worldMapPosition;}
        }

        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            WorldMapPositionString = reader.ReadString();
            char[] delimiterChars = {';'};
            // For example, "1;2;0" splits into three parts, giving x 1, y 2 and z 0; any parts
            // past the third are ignored.
            string[] splitString = WorldMapPositionString.Split(delimiterChars);
            if (splitString.Length >= 3)
            {
                FixedPointNumber xFp, yFp, zFp;
                FixedPointNumber.TryParse(splitString[0], out xFp);
                FixedPointNumber.TryParse(splitString[1], out yFp);
                FixedPointNumber.TryParse(splitString[2], out zFp);
                worldMapPosition = new FVector3(xFp, yFp, zFp);
            }

            GameObjectName = reader.ReadString();
            PrefabName = reader.ReadString();
            // The stored integer is cast straight to TypeOfNode, where 0 is odyssey and 1 is
            // guild.
            NodeType = (TypeOfNode) reader.Read7BitEncodedInt32();
        }

        public void SetNewPosition(FVector3 position)
        {
            this.worldMapPosition = position;
            // Rewrites the string in the same x;y;z layout that Load splits, keeping the two forms
            // of the position in step.
            this.WorldMapPositionString = string.Format("{0};{1};{2}", worldMapPosition.x, worldMapPosition.y, worldMapPosition.z);
        }
    }

#pragma warning disable 0649

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoMapNodeUXReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoMapNodeUXReferenceAttribute()
        {
        }
    }

#pragma warning restore 0649
}
