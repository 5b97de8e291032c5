using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	/// <summary>
	/// Per-rarity weights for stars 1 to 5. A weight of 0 means that star can't be rolled.
	/// </summary>
	public sealed class ProtoRandomCardStarWeights : IStreamSerializable {
		public ProtoId CardRarityId;

		public int Star1Weight;
		public int Star2Weight;
		public int Star3Weight;
		public int Star4Weight;
		public int Star5Weight;

		public ProtoRandomCardStarWeights() {
		}

		public int TotalWeight {
			get {
				return Star1Weight + Star2Weight + Star3Weight + Star4Weight + Star5Weight;
			}
		}

		public void Save(BinaryWriter writer) {
			writer.Write(CardRarityId);
			writer.WritePositiveInt32(Star1Weight);
			writer.WritePositiveInt32(Star2Weight);
			writer.WritePositiveInt32(Star3Weight);
			writer.WritePositiveInt32(Star4Weight);
			writer.WritePositiveInt32(Star5Weight);
		}

		public void Load(BinaryReader reader) {
			CardRarityId = reader.Read<ProtoId>();
			Star1Weight = reader.ReadPositiveInt32();
			Star2Weight = reader.ReadPositiveInt32();
			Star3Weight = reader.ReadPositiveInt32();
			Star4Weight = reader.ReadPositiveInt32();
			Star5Weight = reader.ReadPositiveInt32();
		}

		public bool HasStarWeight(int cardStar) {
			switch (cardStar) {
			case 1: return Star1Weight > 0;
			case 2: return Star2Weight > 0;
			case 3: return Star3Weight > 0;
			case 4: return Star4Weight > 0;
			case 5: return Star5Weight > 0;
			default: return false;
			}
		}

		// determine card star level based on rollResult
		public int GetStarForRoll(int rollResult) {
			// if row exists in starweight table and weight > 0 and rollResult falls in that range => star level matches
			if (Star1Weight > 0 && rollResult < Star1Weight) return 1;
			// Each roll is compared with the running total of the weights up to that star. With
			// weights 10 and 30, roll 5 gives 1, roll 20 gives 2 and roll 35 gives 2.
			if (Star2Weight > 0 && rollResult < Star1Weight + Star2Weight) return 2;
			if (Star3Weight > 0 && rollResult < Star1Weight + Star2Weight + Star3Weight) return 3;
			if (Star4Weight > 0 && rollResult < Star1Weight + Star2Weight + Star3Weight + Star4Weight) return 4;
			if (Star5Weight > 0 && rollResult < TotalWeight) return 5;

			// if someone enters some invalid value this code would trigger
			return 1;
		}
	}

}
