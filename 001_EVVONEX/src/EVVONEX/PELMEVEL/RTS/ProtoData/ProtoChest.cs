/*
 * Defines a chest: display and 3D prefab names, seconds to unlock, a table id, key cost, and the
 * resource and amount of its card pack cost.
 */
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("chest")]
    public class ProtoChest : ProtoBase {

        public string ChestName;
	    public string ChestIcon;
        public ProtoId ChestTableId;
		public int SecondsToUnlock;
        public string Chest3DPrefabName;
        public string ChestBuckle3DPrefabName;
		public FixedPointNumber KeyCost;
		public RTSResource CardPackCostResource;
		public FixedPointNumber CardPackCostAmount;

	    public override void Load(BinaryReader reader) {
            base.Load(reader);
            ChestName = reader.ReadString();
            ChestIcon = reader.ReadString();
            // In the binary, the unlock time comes before the table id, unlike the declaration
            // order.
            SecondsToUnlock = reader.Read7BitEncodedInt32();
            ChestTableId = reader.Read<ProtoId>();
            Chest3DPrefabName = reader.ReadString();
            ChestBuckle3DPrefabName = reader.ReadString();
			KeyCost = reader.Read<FixedPointNumber>();
			// Stored as a 7-bit-encoded integer and cast, so RTSResource's numeric values must
			// stay in step with the data.
			CardPackCostResource = (RTSResource) reader.Read7BitEncodedInt32();
			CardPackCostAmount = reader.Read<FixedPointNumber>();
	    }
    }
}
