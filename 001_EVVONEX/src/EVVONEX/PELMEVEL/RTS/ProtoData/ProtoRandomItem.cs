/*
 * Describes one entry of a random table: what it grants (Type together with ProtoId or Value), a
 * quantity range, its roll range, and optional star, fusability and conditions. A caller tests a
 * roll against the entry with IsRollInRange, and Roll appends a RandomItemResult with the chosen
 * quantity. Save and Load handle the same fields in the same order, with the conditions preceded
 * by a presence flag. DynamicExclusion, DynamicMinRange and DynamicMaxRange are not serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {

	public sealed class ProtoRandomItem : IStreamSerializable {
		public enum ItemType {
			None,
			unit,
			building,
			card,
			card_rarity,
			table,
			resource,
			playerXp,
			godXp,
			chest
		}

		public ItemType Type;
		public string Value = string.Empty;
		public ProtoId ProtoId = ProtoId.Null;

		public int ItemQtyMin;
		/// <summary>
		/// int.MinValue marks "no maximum". In that case Roll grants exactly ItemQtyMin.
		/// </summary>
		public int ItemQtyMax = int.MinValue;
		public int MinRange;
		public int MaxRange;

		// specific to type
		public int Star = 1;
		public bool Unfusable;


		// used for runtime card rarity weight overrides, default: use included rarity data
		internal int RawDataWeight = -1;

		// Unfortunately there are more randomitem fields that we would like to override in a dynamic random table
		// but we haven't exposed them in game yet.  Examples:
		// toggling weighted table
		// adjusting ItemQtyMin/ItemQtyMax for result quantity range
		internal bool DynamicExclusion;
		/// <summary>
		/// Read in place of MinRange and MaxRange when IsRollInRange is called with
		/// checkDynamicRange set.
		/// </summary>
		internal int DynamicMinRange;
		internal int DynamicMaxRange;

		public List<ProtoRandomItemCondition> Conditions;

		public ProtoRandomItem() {
		}

		#region Common Accessors

		public bool HasConditions {
			get { return Conditions != null && Conditions.Count > 0; }
		}

		/// <summary>
		/// Weighted parent tables test the half-open range [min, max), while unweighted ones
		/// include max. Example: with min 10 and max 20, a roll of 20 is out of range for a
		/// weighted table and in range for an unweighted one. The out values report the bounds that
		/// were used even when the result is false.
		/// </summary>
		public bool IsRollInRange(bool isParentTableWeighted, int rollRange, out int minRange, out int maxRange, bool checkDynamicRange=false) {
			minRange = checkDynamicRange ? DynamicMinRange : MinRange;
			maxRange = checkDynamicRange ? DynamicMaxRange : MaxRange;
			if (rollRange < minRange) {
				return false;
			}
			if (isParentTableWeighted) {
				return rollRange < maxRange;
			} else {
				return rollRange <= maxRange;
			}
		}
		#endregion



		public void Roll(EVVONEX.Core.Random rand, List<RandomItemResult> results) {
			int qty = 0;
			if (ItemQtyMax != int.MinValue) {
				// The quantity comes from rand.Range between ItemQtyMin and ItemQtyMax, using the
				// same rand the caller rolls the table with.
				qty = rand.Range(ItemQtyMin, ItemQtyMax);
			} else {
				qty = ItemQtyMin;
			}
			results.Add(new RandomItemResult(ProtoId, Type, qty, Value, Star, Unfusable));
		}


		/// <summary>
		/// Every type except None, playerXp and godXp needs a ProtoId.
		/// </summary>
		public bool RequiresProtoId {
			get {
				switch (Type) {
				case ItemType.unit:
				case ItemType.building:
				case ItemType.card:
				case ItemType.card_rarity:
				case ItemType.table:
				case ItemType.resource:
				case ItemType.chest:
					return true;
				default:
					return false;
				}
			}
		}

		public bool UsesStar {
			get { return Type == ItemType.card || Type == ItemType.card_rarity; }
		}

		/// <summary>
		/// For card entries the rarity comes from the referenced ProtoCard. For card_rarity entries
		/// the ProtoId is itself the rarity. Every other type gives ProtoId.Null.
		/// </summary>
		public ProtoId CardRarityId {
			get {
				if (Type == ItemType.card) {
					var card = ProtoAsCard;
					return card.Rarity;
				} else if (Type == ItemType.card_rarity) {
					return ProtoId;
				}
				return ProtoId.Null;
			}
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

		#region Serialization

		public void Save(BinaryWriter writer) {
			writer.Write7BitEncodedUInt32((uint)Type);
			writer.WriteId(Value);
			writer.Write(ProtoId);
			writer.WritePositiveInt32(ItemQtyMin);
			writer.WritePositiveInt32(ItemQtyMax);
			writer.WritePositiveInt32(MinRange);
			writer.WritePositiveInt32(MaxRange);
			writer.WritePositiveInt32(Star);
			writer.Write(Unfusable);

			writer.WriteNoneOrPositiveInt32(RawDataWeight);

			// The flag comes before the list so that Load knows whether a list follows. Without
			// it, entries with no conditions could not be read back.
			writer.Write(HasConditions);
			if (HasConditions) {
				writer.WriteList(Conditions);
			}
		}

		public void Load(BinaryReader reader) {
			Type = (ItemType)reader.Read7BitEncodedUInt32();
			Value = reader.ReadId();
			ProtoId = reader.Read<ProtoId>();
			ItemQtyMin = reader.ReadPositiveInt32();
			ItemQtyMax = reader.ReadPositiveInt32();
			MinRange = reader.ReadPositiveInt32();
			MaxRange = reader.ReadPositiveInt32();
			Star = reader.ReadPositiveInt32();
			Unfusable = reader.ReadBoolean();

			RawDataWeight = reader.ReadNoneOrPositiveInt32();

			var hasConditions = reader.ReadBoolean();
			if (hasConditions) {
				Conditions = reader.ReadList(Conditions);
			}
		}

		#endregion

		public override string ToString() {
			return $"{Type} #[{ItemQtyMin}, {ItemQtyMax}] {ProtoId.Name}";
		}
	}
}
