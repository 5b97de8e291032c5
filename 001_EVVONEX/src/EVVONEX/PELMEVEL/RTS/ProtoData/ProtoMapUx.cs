/*
 * Prototype for a god's entry on the world-map screen: display name and description, the god's id,
 * a terrain grid prefab, a map position, a pip slot and a versus image. Load reads these from a
 * binary stream in a fixed order and turns the semicolon-separated position string into an
 * FVector3. The God and GodName properties resolve the stored id each time they are read.
 */
using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core.Math;

// ReSharper disable InvokeAsExtensionMethod
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Represents a god on the map UX.
    /// </summary>
	[ProtoDataCategoryName("map_ux")]
    public sealed class ProtoMapUx : ProtoBase
    {
        public string FriendlyName;
        public string FriendlyDescription;
        private ProtoId mGodId;
        public string WorldMapPositionString = string.Empty;

        /// <summary>
        /// Stays at FVector3.NegativeOne when the loaded position string has fewer than three
        /// semicolon-separated parts, so NegativeOne is what callers see for a missing or short
        /// position.
        /// </summary>
        public FVector3 WorldMapPosition = FVector3.NegativeOne;
        public string TerrainGridPrefab;
        public int PipSlot;
        public string VsImage = string.Empty;

        public ProtoMapUx() : base() { }

		public string GodName
		{
			get { return this.mGodId.Name; }
		}
		
        public ProtoId GodId
		{
			get { return this.mGodId; }
		}

        public ProtoGod God
        {
            // This is a plain cast of whatever proto the id resolves to: an id pointing at another
            // proto type throws InvalidCastException, and a null resolution yields null.
            get { return (ProtoGod) this.mGodId.Proto; }
        }



		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
            FriendlyName = reader.ReadString();
            FriendlyDescription = reader.ReadString();
			this.mGodId = reader.Read<ProtoId>();
			this.TerrainGridPrefab = reader.ReadString();
            // The position string sits between the terrain prefab and the pip slot in the stream,
            // and Load must keep reading it at exactly that place.
            WorldMapPositionString = reader.ReadString();
            char[] delimiterChars = {';'};
            string[] splitString = WorldMapPositionString.Split(delimiterChars);
            if (splitString.Length >= 3)
            {
                FixedPointNumber xFp, yFp, zFp;
                FixedPointNumber.TryParse(splitString[0], out xFp);
                FixedPointNumber.TryParse(splitString[1], out yFp);
                FixedPointNumber.TryParse(splitString[2], out zFp);
                WorldMapPosition = new FVector3(xFp, yFp, zFp);
            }

            PipSlot = reader.Read7BitEncodedInt32();
			this.VsImage = reader.ReadString();
		}
	}

	#region Reference
#pragma warning disable 0649

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoMapUxReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoMapUxReferenceAttribute()
        {
        }
    }

#pragma warning restore 0649
	#endregion
}
