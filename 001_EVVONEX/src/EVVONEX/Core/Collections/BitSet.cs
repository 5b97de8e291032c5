using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.Core.Collections
{
	/// <summary>
	/// A row of Length bits, one per index from 0 (the sim uses one bit per map cell, unit slot or
	/// timer slot). Reading an index at or past Length gives false. A resizable set grows when a
	/// bit past its end is set or when Or meets a longer set; a FixedLength set throws instead of
	/// growing. The bulk operations (And, Or, AndNot, Not, SetAll) change this set in place.
	///
	/// The NextXxxBitIndex searches start AT the index given (a negative index starts at 0), so a
	/// loop either advances the index past each hit or clears the bit it found.
	/// </summary>
	public sealed class BitSet : IEquatable<BitSet>
	{
		private const int cWordBits = 64;

		private ulong[] mWords;
		private int mLength;
		private bool mFixedLength;

		/// <summary>
		/// An empty, resizable set.
		/// </summary>
		public BitSet()
		{
			mWords = new ulong[0];
			mLength = 0;
			mFixedLength = false;
		}

		/// <summary>
		/// length bits, all equal to defaultValue. A set that is not resizable has FixedLength on.
		/// </summary>
		public BitSet(int length, bool defaultValue, bool resizable)
		{
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length", length, "BitSet length must not be negative");
			}
			mWords = new ulong[WordCount(length)];
			mLength = length;
			mFixedLength = !resizable;
			if (defaultValue)
			{
				SetAll(true);
			}
		}

		/// <summary>
		/// A copy of source: same bits, Length and FixedLength.
		/// </summary>
		public BitSet(BitSet source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			mWords = new ulong[WordCount(source.mLength)];
			Array.Copy(source.mWords, mWords, mWords.Length);
			mLength = source.mLength;
			mFixedLength = source.mFixedLength;
		}

		#region Size

		/// <summary>
		/// Number of bits. Growing adds clear bits; shrinking drops the bits past the new end.
		/// Changing it on a FixedLength set throws InvalidOperationException.
		/// </summary>
		public int Length
		{
			get
			{
				return mLength;
			}
			set
			{
				if (value == mLength)
				{
					return;
				}
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value", value, "BitSet length must not be negative");
				}
				if (mFixedLength)
				{
					throw new InvalidOperationException(string.Format("BitSet has a fixed length of {0}; cannot change it to {1}", mLength, value));
				}
				Resize(value);
			}
		}

		public bool FixedLength
		{
			get { return mFixedLength; }
			set { mFixedLength = value; }
		}

		/// <summary>
		/// Releases storage kept past Length.
		/// </summary>
		public void TrimExcess()
		{
			int words = WordCount(mLength);
			if (mWords.Length != words)
			{
				Array.Resize(ref mWords, words);
			}
		}

		#endregion

		#region Single bits

		public bool this[int index]
		{
			get
			{
				return Get(index);
			}
			set
			{
				Set(index, value);
			}
		}

		public bool Get(int index)
		{
			if (index < 0)
			{
				throw new ArgumentOutOfRangeException("index", index, "BitSet index must not be negative");
			}
			if (index >= mLength)
			{
				return false;
			}
			return (mWords[index / cWordBits] & (1UL << (index % cWordBits))) != 0;
		}

		/// <summary>
		/// Setting a bit past Length grows a resizable set to index + 1 and throws on a FixedLength
		/// set; clearing a bit past Length changes nothing.
		/// </summary>
		public void Set(int index, bool value)
		{
			if (index < 0)
			{
				throw new ArgumentOutOfRangeException("index", index, "BitSet index must not be negative");
			}
			if (index >= mLength)
			{
				if (!value)
				{
					return;
				}
				if (mFixedLength)
				{
					throw new ArgumentOutOfRangeException("index", index, string.Format("BitSet has a fixed length of {0}", mLength));
				}
				Resize(index + 1);
			}
			ulong mask = 1UL << (index % cWordBits);
			if (value)
			{
				mWords[index / cWordBits] |= mask;
			}
			else
			{
				mWords[index / cWordBits] &= ~mask;
			}
		}

		#endregion

		#region Whole set

		public void SetAll(bool value)
		{
			int words = WordCount(mLength);
			ulong fill = value ? ulong.MaxValue : 0UL;
			for (int i = 0; i < words; ++i)
			{
				mWords[i] = fill;
			}
			ClearTail();
		}

		/// <summary>
		/// Clears every bit; Length stays.
		/// </summary>
		public void Clear()
		{
			Array.Clear(mWords, 0, mWords.Length);
		}

		/// <summary>
		/// Keeps only the bits also set in other; bits past other's Length are cleared.
		/// </summary>
		public void And(BitSet other)
		{
			int words = WordCount(mLength);
			int otherWords = WordCount(other.mLength);
			for (int i = 0; i < words; ++i)
			{
				mWords[i] &= i < otherWords ? other.mWords[i] : 0UL;
			}
		}

		/// <summary>
		/// Sets the bits set in other. A resizable set first grows to other's Length; a FixedLength
		/// set ignores other's bits past its own end.
		/// </summary>
		public void Or(BitSet other)
		{
			if (other.mLength > mLength && !mFixedLength)
			{
				Resize(other.mLength);
			}
			int words = System.Math.Min(WordCount(mLength), WordCount(other.mLength));
			for (int i = 0; i < words; ++i)
			{
				mWords[i] |= other.mWords[i];
			}
			ClearTail();
		}

		/// <summary>
		/// Clears the bits set in other.
		/// </summary>
		public void AndNot(BitSet other)
		{
			int words = System.Math.Min(WordCount(mLength), WordCount(other.mLength));
			for (int i = 0; i < words; ++i)
			{
				mWords[i] &= ~other.mWords[i];
			}
		}

		/// <summary>
		/// Flips every bit below Length.
		/// </summary>
		public void Not()
		{
			int words = WordCount(mLength);
			for (int i = 0; i < words; ++i)
			{
				mWords[i] = ~mWords[i];
			}
			ClearTail();
		}

		#endregion

		#region Counts and searches

		public int Cardinality
		{
			get
			{
				int count = 0;
				int words = WordCount(mLength);
				for (int i = 0; i < words; ++i)
				{
					count += BitVector64.PopCount(mWords[i]);
				}
				return count;
			}
		}

		/// <summary>
		/// Clear bits below Length.
		/// </summary>
		public int CardinalityZeros
		{
			get { return mLength - Cardinality; }
		}

		public bool IsAllClear
		{
			get
			{
				int words = WordCount(mLength);
				for (int i = 0; i < words; ++i)
				{
					if (mWords[i] != 0)
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// The first index from fromIndex on (fromIndex included) whose bit equals state, below
		/// toIndex (-1 means Length); -1 when there is none.
		/// </summary>
		public int NextBitIndex(int fromIndex, bool state, int toIndex = -1)
		{
			int end = (toIndex < 0 || toIndex > mLength) ? mLength : toIndex;
			int i = fromIndex < 0 ? 0 : fromIndex;
			while (i < end)
			{
				int word = i / cWordBits;
				ulong bits = state ? mWords[word] : ~mWords[word];
				bits &= ulong.MaxValue << (i % cWordBits);
				if (bits != 0)
				{
					int found = word * cWordBits + TrailingZeros(bits);
					return found < end ? found : -1;
				}
				i = (word + 1) * cWordBits;
			}
			return -1;
		}

		public int NextSetBitIndex(int fromIndex)
		{
			return NextBitIndex(fromIndex, true, -1);
		}

		public int NextClearBitIndex(int fromIndex)
		{
			return NextBitIndex(fromIndex, false, -1);
		}

		/// <summary>
		/// The indices of the set bits, lowest first. The walk reads the set as it goes, so bits
		/// changed ahead of it during a foreach are seen.
		/// </summary>
		public StateFilterEnumerator SetBitIndices
		{
			get { return new StateFilterEnumerator(this, true); }
		}

		/// <summary>
		/// The indices of the clear bits below Length, lowest first.
		/// </summary>
		public StateFilterEnumerator ClearBitIndices
		{
			get { return new StateFilterEnumerator(this, false); }
		}

		#endregion

		#region Equality

		/// <summary>
		/// True when both sets have the same bits set; Length and FixedLength are not compared.
		/// </summary>
		public bool Equals(BitSet other)
		{
			if (ReferenceEquals(other, null))
			{
				return false;
			}
			if (ReferenceEquals(other, this))
			{
				return true;
			}
			int words = System.Math.Max(WordCount(mLength), WordCount(other.mLength));
			for (int i = 0; i < words; ++i)
			{
				if (WordAt(i) != other.WordAt(i))
				{
					return false;
				}
			}
			return true;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as BitSet);
		}

		public override int GetHashCode()
		{
			int hash = 0;
			int words = WordCount(mLength);
			for (int i = 0; i < words; ++i)
			{
				ulong word = mWords[i];
				if (word != 0)
				{
					hash = (hash * 31) ^ i ^ (int)word ^ (int)(word >> 32);
				}
			}
			return hash;
		}

		#endregion

		#region Serialization

		/// <summary>
		/// Length as a 7-bit encoded Int32, then the bits. Plain: (Length + 7) / 8 bytes, bit i in
		/// byte i / 8 at bit i % 8. Run-length (useRle): run lengths as 7-bit encoded Int32s,
		/// alternating clear and set and starting with a clear run (which may be 0), until they add
		/// up to Length. Load must be given the same useRle.
		/// </summary>
		public void Save(BinaryWriter writer, bool useRle)
		{
			writer.Write7BitEncodedInt32(mLength);
			if (!useRle)
			{
				int bytes = (mLength + 7) / 8;
				for (int i = 0; i < bytes; ++i)
				{
					writer.Write((byte)(mWords[i / 8] >> ((i % 8) * 8)));
				}
				return;
			}

			int index = 0;
			bool state = false;
			while (index < mLength)
			{
				int next = NextBitIndex(index, !state, -1);
				int end = next < 0 ? mLength : next;
				writer.Write7BitEncodedInt32(end - index);
				index = end;
				state = !state;
			}
		}

		/// <summary>
		/// Replaces Length and every bit with what Save wrote; FixedLength keeps its value.
		/// </summary>
		public void Load(BinaryReader reader, bool useRle)
		{
			int length = reader.Read7BitEncodedInt32();
			if (length < 0)
			{
				throw new InvalidDataException("Invalid BitSet length: " + length);
			}
			mWords = new ulong[WordCount(length)];
			mLength = length;
			if (!useRle)
			{
				int bytes = (length + 7) / 8;
				for (int i = 0; i < bytes; ++i)
				{
					mWords[i / 8] |= ((ulong)reader.ReadByte()) << ((i % 8) * 8);
				}
				ClearTail();
				return;
			}

			int index = 0;
			bool state = false;
			while (index < length)
			{
				int run = reader.Read7BitEncodedInt32();
				if (run < 0 || run > length - index)
				{
					throw new InvalidDataException(string.Format("Invalid BitSet run of {0} at {1} of {2}", run, index, length));
				}
				if (state)
				{
					for (int i = index; i < index + run; ++i)
					{
						mWords[i / cWordBits] |= 1UL << (i % cWordBits);
					}
				}
				index += run;
				state = !state;
			}
		}

		#endregion

		#region Internals

		private static int WordCount(int length)
		{
			return (length + cWordBits - 1) / cWordBits;
		}

		private ulong WordAt(int word)
		{
			return word < WordCount(mLength) ? mWords[word] : 0UL;
		}

		/// <summary>
		/// Keeps the bits at and past Length clear, so whole-word counts and compares stay right.
		/// </summary>
		private void ClearTail()
		{
			int words = WordCount(mLength);
			for (int i = words; i < mWords.Length; ++i)
			{
				mWords[i] = 0;
			}
			int used = mLength % cWordBits;
			if (used != 0)
			{
				mWords[words - 1] &= (1UL << used) - 1;
			}
		}

		private void Resize(int length)
		{
			int words = WordCount(length);
			if (words > mWords.Length)
			{
				int capacity = System.Math.Max(words, mWords.Length * 2);
				Array.Resize(ref mWords, capacity);
			}
			mLength = length;
			// Drops the bits past a shorter end; storage freed by a shrink stays until TrimExcess.
			ClearTail();
		}

		private static int TrailingZeros(ulong value)
		{
			int count = 0;
			while ((value & 1UL) == 0)
			{
				value >>= 1;
				++count;
			}
			return count;
		}

		#endregion

		/// <summary>
		/// Walks the indices below Length whose bit equals the chosen state, lowest first. Usable
		/// directly in foreach, or as an IEnumerable&lt;int&gt; (new List&lt;int&gt;(set.SetBitIndices)).
		/// </summary>
		public struct StateFilterEnumerator : IEnumerator<int>, IEnumerable<int>
		{
			private readonly BitSet mSet;
			private readonly bool mState;
			private int mCurrent;

			public StateFilterEnumerator(BitSet set, bool state)
			{
				mSet = set;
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
				if (mCurrent == int.MaxValue)
				{
					return false;
				}
				int next = mSet.NextBitIndex(mCurrent + 1, mState, -1);
				mCurrent = next < 0 ? int.MaxValue : next;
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
