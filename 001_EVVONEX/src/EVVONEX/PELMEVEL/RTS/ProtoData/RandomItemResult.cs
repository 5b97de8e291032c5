/*
 * Records one granted item from a random roll or a shop purchase: its proto, item type, quantity,
 * a name string, star and fusability. Save writes cVersion first and then the current fields. Load
 * reads the stored version and takes only the fields that version contains, so older saved results
 * still load. Unread fields keep their initial values.
 */
using EVVONEX.Core.Serialization;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {

	public sealed class RandomItemResult : IRegisteredSerializable {
		private const ushort cVersion = 5;

		public ProtoId ProtoId = ProtoId.Null;
		public ProtoRandomItem.ItemType Type;
		public int ItemQty;
		public string Value = string.Empty;
		public int Star = 1;
		public bool Unfusable;

		public RandomItemResult() {
		}

		public RandomItemResult(ProtoId protoId, ProtoRandomItem.ItemType type, int amount, string value, int star, bool unfusable) {
			// Asserts when a table result has no proto, but still builds the result.
			if (type == ProtoRandomItem.ItemType.table && protoId.IsNull) {
				BFDebug.Assert("Creating RandomItemResult with type=table but proto=null: amount={0} value={1}", amount, value);
			}

			ProtoId = protoId;
			Type = type;
			ItemQty = amount;

			Value = value;
			// Null is stored as the empty string so that later readers of Value never see null.
			if (string.IsNullOrEmpty(Value)) {
				Value = string.Empty;
			}

			Star = star;
			Unfusable = unfusable;
		}

		/// <summary>
		/// Shop types without a case keep Type at its default first member, None. Star and
		/// Unfusable are taken from the shop item only for cards; other results keep Star at 1.
		/// </summary>
		public RandomItemResult(ProtoShopItem item) {
			ProtoId = item.ProtoId;
			switch (item.Type) {
			case ProtoShopItem.ProtoShopItemType.card:
				Type = ProtoRandomItem.ItemType.card;
				Star = item.Value1;
				Unfusable = item.Boolean1;
				break;
			case ProtoShopItem.ProtoShopItemType.chest:
				Type = ProtoRandomItem.ItemType.chest;
				break;
			case ProtoShopItem.ProtoShopItemType.randomtable:
				Type = ProtoRandomItem.ItemType.table;
				break;
			case ProtoShopItem.ProtoShopItemType.resource:
				Type = ProtoRandomItem.ItemType.resource;
				break;
			}
			ItemQty = item.Quantity;
			Value = item.ProtoId.Name;
		}

		#region Quick Accessors

		public ProtoUnit ProtoAsUnit {
			get { return ProtoId.Proto as ProtoUnit; }
		}

		public ProtoBuilding ProtoAsBuilding {
			get { return ProtoId.Proto as ProtoBuilding; }
		}

		public ProtoCard ProtoAsCard {
			get { return ProtoId.Proto as ProtoCard; }
		}

		public ProtoCardRarity ProtoAsCardRarity {
			get { return ProtoId.Proto as ProtoCardRarity; }
		}

		public ProtoRandomTable ProtoAsRandomTable {
			get { return ProtoId.Proto as ProtoRandomTable; }
		}

		public ProtoResource ProtoAsResource {
			get { return ProtoId.Proto as ProtoResource; }
		}

		public ProtoChest ProtoAsChest {
			get { return ProtoId.Proto as ProtoChest; }
		}

		#endregion

		/// <summary>
		/// Builds one line per reward. Resources use Value as their label and everything else uses
		/// the proto name, giving lines such as "3x" followed by that label.
		/// </summary>
		public static string CreateDebugStringFromItems(List<RandomItemResult> rewards) {
			string reward = string.Empty;
			for (int i = 0; i < rewards.Count; i++) {
				RandomItemResult r = rewards[i];

				if (r.Type == ProtoRandomItem.ItemType.resource) {
					reward += $"{r.ItemQty}x {r.Value}\n";
				} else {
					reward += $"{r.ItemQty}x {r.ProtoId.Name}\n";
				}
			}
			return reward;
		}
	
		#region Serialization

		public void Save(SerializationTypeRegistry registry, BinaryWriter writer) {

			writer.Write(cVersion);

			writer.Write(this.ProtoId);
			writer.Write7BitEncodedInt32((int)Type);
			writer.Write7BitEncodedInt32(ItemQty);
			writer.WriteId(Value);
			writer.Write7BitEncodedInt32(Star);
			writer.Write(Unfusable);
		}

		public void Load(SerializationTypeRegistry registry, BinaryReader reader) {

			// Example: version 2 data reads the first four fields, skips the three older values,
			// and leaves Star at 1 and Unfusable false.
			ushort version = reader.ReadVersion(cVersion);

			if (version >= 1) {
				ProtoId = reader.Read<ProtoId>();
				Type = (ProtoRandomItem.ItemType)reader.Read7BitEncodedInt32();
				ItemQty = reader.Read7BitEncodedInt32();
				Value = reader.ReadId();
			}

			// These three values are present only in versions 2 to 4. They must be read and
			// discarded to keep the stream aligned, and version 5 data no longer contains them.
			if (version >= 2 && version <= 4) {
				reader.Read7BitEncodedInt32(); // Obsolete [was processed earlier]
				reader.Read<ProtoId>(); // Obsolete [was processed earlier]
				reader.Read7BitEncodedInt32(); // Obsolete [was processed earlier]
			}

			if (string.IsNullOrEmpty(Value)) {
				Value = string.Empty;
			}

			if (version >= 3) {
				Star = reader.Read7BitEncodedInt32();
			}

			if (version >= 4) {
				Unfusable = reader.ReadBoolean();
			}
		}
		#endregion
	}
}
