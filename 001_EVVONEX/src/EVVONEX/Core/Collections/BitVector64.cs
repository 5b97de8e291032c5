using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.Core.Collections
{
	/// <summary>
	/// 64 flags in one value, addressed by bit index 0..63 (index 3 is the bit 1 &lt;&lt; 3). As with
	/// BitVector32, the indexer takes a bit index, not a mask. A
	/// struct: methods that change it (Set, Clear, the indexer setter) change the variable they are
	/// called on, and a copy keeps its own bits.
	/// </summary>
	[Serializable]
	public struct BitVector64 : IStreamSerializable, IEquatable<BitVector64>
	{
		public const int cLength = 64;

		private ulong mData;

		public int Length
		{
			get { return cLength; }
		}

		public bool this[int index]
		{
			get
			{
				return (mData & Mask(index)) != 0;
			}
			set
			{
				if (value)
				{
					mData |= Mask(index);
				}
				else
				{
					mData &= ~Mask(index);
				}
			}
		}

		public void Clear()
		{
			mData = 0;
		}

		public int Cardinality
		{
			get { return PopCount(mData); }
		}

		public bool IsAllClear
		{
			get { return mData == 0; }
		}

		public bool IsAllSet
		{
			get { return mData == ulong.MaxValue; }
		}

		/// <summary>
		/// The first index after index whose bit is set, or -1. Pass -1 to search from bit 0.
		/// </summary>
		public int NextSetBitIndex(int index)
		{
			return NextBitIndex(mData, cLength, index, true);
		}

		public int NextClearBitIndex(int index)
		{
			return NextBitIndex(mData, cLength, index, false);
		}

		/// <summary>
		/// The indices of the set bits, lowest first, as they were when this was read.
		/// </summary>
		public StateFilterEnumerator SetBitIndices
		{
			get { return new StateFilterEnumerator(this, true); }
		}

		/// <summary>
		/// The indices of the clear bits, lowest first, as they were when this was read.
		/// </summary>
		public StateFilterEnumerator ClearBitIndices
		{
			get { return new StateFilterEnumerator(this, false); }
		}

		#region Equality

		public bool Equals(BitVector64 other)
		{
			return mData == other.mData;
		}

		public override bool Equals(object obj)
		{
			return obj is BitVector64 && Equals((BitVector64)obj);
		}

		public override int GetHashCode()
		{
			return ((int)mData) ^ (int)(mData >> 32);
		}

		#endregion

		#region IStreamSerializable

		/// <summary>
		/// The 64 bits as a 7-bit encoded UInt64: one byte while only bits 0..6 are set, ten at most.
		/// </summary>
		public void Save(BinaryWriter writer)
		{
			writer.Write7BitEncodedUInt64(mData);
		}

		public void Load(BinaryReader reader)
		{
			mData = reader.Read7BitEncodedUInt64();
		}

		#endregion

		private static ulong Mask(int index)
		{
			if (index < 0 || index >= cLength)
			{
				throw new ArgumentOutOfRangeException("index", index, "BitVector64 index must be 0..63");
			}
			return 1UL << index;
		}

		/// <summary>
		/// The number of set bits; BitVector32 and BitSet count with it too.
		/// </summary>
		internal static int PopCount(ulong value)
		{
			value = value - ((value >> 1) & 0x5555555555555555UL);
			value = (value & 0x3333333333333333UL) + ((value >> 2) & 0x3333333333333333UL);
			return (int)((((value + (value >> 4)) & 0x0F0F0F0F0F0F0F0FUL) * 0x0101010101010101UL) >> 56);
		}

		/// <summary>
		/// The first index after index, below length, whose bit in data equals state, or -1; the
		/// search of BitVector32 too.
		/// </summary>
		internal static int NextBitIndex(ulong data, int length, int index, bool state)
		{
			if (!state)
			{
				data = ~data;
			}
			if (index >= length - 1)
			{
				return -1;
			}
			int start = index < 0 ? 0 : index + 1;
			for (int i = start; i < length; ++i)
			{
				if ((data & (1UL << i)) != 0)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Walks the indices whose bit equals the chosen state, lowest first, over a copy of the bits
		/// taken when it was made. Usable directly in foreach.
		/// </summary>
		public struct StateFilterEnumerator : IEnumerator<int>, IEnumerable<int>
		{
			private readonly ulong mData;
			private readonly bool mState;
			private int mCurrent;

			public StateFilterEnumerator(BitVector64 vector, bool state)
			{
				mData = vector.mData;
				mState = state;
				mCurrent = -1;
			}

			public int Current
			{
				get { return mCurrent; }
			}

			object IEnumerator.Current
			{
				get { return mCurrent; }
			}

			public bool MoveNext()
			{
				if (mCurrent >= cLength)
				{
					return false;
				}
				int next = NextBitIndex(mData, cLength, mCurrent, mState);
				mCurrent = next < 0 ? cLength : next;
				return next >= 0;
			}

			public void Reset()
			{
				mCurrent = -1;
			}

			public void Dispose()
			{
			}

			public StateFilterEnumerator GetEnumerator()
			{
				StateFilterEnumerator enumerator = this;
				enumerator.Reset();
				return enumerator;
			}

			IEnumerator<int> IEnumerable<int>.GetEnumerator()
			{
				return GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}
	}
}
