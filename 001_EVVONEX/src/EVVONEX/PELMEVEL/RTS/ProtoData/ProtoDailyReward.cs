/*
 * Holds the laurels needed for a daily reward and its fixed-point gold, food, social, ichor and
 * wood amounts, read from binary in declaration order.
 */
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	[ProtoDataCategoryName("daily_rewards")]
	public sealed class ProtoDailyReward : ProtoBase {
		
		public FixedPointNumber LaurelsRequired;
		public FixedPointNumber Gold;
		public FixedPointNumber Food;
		public FixedPointNumber Social;
		public FixedPointNumber Ichor;
		public FixedPointNumber Wood;

		public override void Load(BinaryReader reader) {
			base.Load(reader);
			LaurelsRequired = reader.Read<FixedPointNumber>();
			Gold = reader.Read<FixedPointNumber>();
			Food = reader.Read<FixedPointNumber>();
			Social = reader.Read<FixedPointNumber>();
			Ichor = reader.Read<FixedPointNumber>();
			Wood = reader.Read<FixedPointNumber>();
		}
		
	}
}
