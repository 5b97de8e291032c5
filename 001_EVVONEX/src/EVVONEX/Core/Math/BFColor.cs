using System.IO;

namespace EVVONEX.Core.Math
{
	/// <summary>
	/// An RGBA colour held in fixed-point numbers (0..1 per channel), so proto data can carry
	/// colours without floating point. UnityExtensions converts it to and from the engine's Color.
	/// Serialized as r, g, b, a, each in FixedPointNumber's own format.
	/// </summary>
	public struct BFColor : IStreamSerializable
	{
		public FixedPointNumber r;
		public FixedPointNumber g;
		public FixedPointNumber b;
		public FixedPointNumber a;

		public BFColor(FixedPointNumber r, FixedPointNumber g, FixedPointNumber b, FixedPointNumber a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		/// <summary>
		/// Opaque white (1, 1, 1, 1).
		/// </summary>
		public static BFColor white
		{
			get { return new BFColor(FixedPointNumber.One, FixedPointNumber.One, FixedPointNumber.One, FixedPointNumber.One); }
		}

		#region IStreamSerializable
		public void Save(BinaryWriter writer)
		{
			r.Save(writer);
			g.Save(writer);
			b.Save(writer);
			a.Save(writer);
		}

		public void Load(BinaryReader reader)
		{
			r.Load(reader);
			g.Load(reader);
			b.Load(reader);
			a.Load(reader);
		}
		#endregion
	}
}
