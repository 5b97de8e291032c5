using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.Core.Collections
{
	/// <summary>
	/// 32 flags in one value, addressed by bit index 0..31 (index 3 is the bit 1 &lt;&lt; 3). Unlike
	/// System.Collections.Specialized.BitVector32, the indexer takes a bit index, not a mask. A
	/// struct: methods that change it (Set, Clear, the indexer setter) change the variable they are
	/// called on, and a copy keeps its own bits.
	/// </summary>
	[Serializable]
	public struct BitVector32 : IStreamSerializable, IEquatable<BitVector32>, IComparable<BitVector32>
	{
		public const int cLength = 32;

		private uint mData;

		private BitVector32(uint data)
		{
			mData = data;
		}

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

		/// <summary>
		/// The enum's integer value is the bit index.
		/// </summary>
		public void Set<TEnum>(TEnum index, bool value) where TEnum : struct, IConvertible
		{
			this[index.ToInt32(null)] = value;
		}

		/// <summary>
		/// Sets count bits from startIndex on. Example: SetBits(0, 5) sets bits 0 to 4.
		/// </summary>
		public void SetBits(int startIndex, int count)
		{
			for (int i = 0; i < count; ++i)
			{
				this[startIndex + i] = true;
			}
		}

		public bool Test<TEnum>(TEnum index) where TEnum : struct, IConvertible
		{
			return this[index.ToInt32(null)];
		}

		public bool IsSet(int index)
		{
			return this[index];
		}

		public void Clear()
		{
			mData = 0;
		}

		/// <summary>
		/// The bits set in both; this vector is left unchanged.
		/// </summary>
		public BitVector32 And(BitVector32 other)
		{
			return new BitVector32(mData & other.mData);
		}

		public int Cardinality
		{
			get { return BitVector64.PopCount(mData); }
		}

		public bool IsAllClear
		{
			get { return mData == 0; }
		}

		public bool IsNotZero
		{
			get { return mData != 0; }
		}

		/// <summary>
		/// The first index after index whose bit equals state, or -1. Pass -1 to search from bit 0.
		/// </summary>
		public int NextBitIndex(int index, bool state = true)
		{
			return BitVector64.NextBitIndex(mData, cLength, index, state);
		}

		public int NextSetBitIndex(int index)
		{
			return BitVector64.NextBitIndex(mData, cLength, index, true);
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

		#region Equality and ordering

		/// <summary>
		/// Orders by the bits read as an unsigned number.
		/// </summary>
		public int CompareTo(BitVector32 other)
		{
			return mData.CompareTo(other.mData);
		}

		public bool Equals(BitVector32 other)
		{
			return mData == other.mData;
		}

		public override bool Equals(object obj)
		{
			return obj is BitVector32 && Equals((BitVector32)obj);
		}

		public override int GetHashCode()
		{
			return (int)mData;
		}

		public static bool operator ==(BitVector32 lhs, BitVector32 rhs)
		{
			return lhs.mData == rhs.mData;
		}

		public static bool operator !=(BitVector32 lhs, BitVector32 rhs)
		{
			return lhs.mData != rhs.mData;
		}

		/// <summary>
		/// The bits set in either (flags |= other adds other's flags).
		/// </summary>
		public static BitVector32 operator |(BitVector32 lhs, BitVector32 rhs)
		{
			return new BitVector32(lhs.mData | rhs.mData);
		}

		#endregion

		#region IStreamSerializable

		/// <summary>
		/// The 32 bits as a 7-bit encoded UInt32: one byte while only bits 0..6 are set, five at most.
		/// </summary>
		public void Save(BinaryWriter writer)
		{
			writer.Write7BitEncodedUInt32(mData);
		}

		public void Load(BinaryReader reader)
		{
			mData = reader.Read7BitEncodedUInt32();
		}

		#endregion

		private static uint Mask(int index)
		{
			if (index < 0 || index >= cLength)
			{
				throw new ArgumentOutOfRangeException("index", index, "BitVector32 index must be 0..31");
			}
			return 1u << index;
		}

		/// <summary>
		/// Walks the indices whose bit equals the chosen state, lowest first, over a copy of the bits
		/// taken when it was made. Usable directly in foreach.
		/// </summary>
		public struct StateFilterEnumerator : IEnumerator<int>, IEnumerable<int>
		{
			private readonly uint mData;
			private readonly bool mState;
			private int mCurrent;

			public StateFilterEnumerator(BitVector32 vector, bool state)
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
				int next = BitVector64.NextBitIndex(mData, cLength, mCurrent, mState);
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
