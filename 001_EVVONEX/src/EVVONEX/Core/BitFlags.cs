/*
 * A 64-bit flag set held in one ulong, with access by bit index and operations on whole masks. It
 * converts implicitly to and from ulong, so raw masks and BitFlags values mix freely, and equality
 * and hashing compare the raw bits. Because it is a struct, mutating methods change only the copy
 * they are called on.
 */
using System;

namespace EVVONEX.Core
{
    public struct BitFlags
    {
        const int DataSize = sizeof(ulong) * 8;
        const ulong OneBit = 1;
        const ulong AllFlags = ~((ulong)0);

        public ulong Flags;

        public BitFlags(ulong flags)
        {
            this.Flags = flags;
        }

        public bool this[int flagIndex]
        {
            get
            {
                return Get(flagIndex);
            }

            set
            {
                // Assigning true or false goes through Set or Clear.
                if (value)
                {
                    Set(flagIndex);
                }
                else
                {
                    Clear(flagIndex);
                }
            }
        }

        public void ClearFlags()
        {
            this.Flags = 0;
        }

        public void Set(int flagIndex)
        {
            // C# masks a ulong shift count to its low six bits, so index 64 wraps to bit 0; valid
            // indices are 0 to 63.
            this.Flags |= OneBit << flagIndex;
        }

        public void Clear(int flagIndex)
        {
            this.Flags &= ~(OneBit << flagIndex);
        }

        public bool Get(int flagIndex)
        {
            return (this.Flags & (OneBit << flagIndex)) != 0;
        }

        public ulong SetFlags(ulong flags)
        {
            // Returns the updated value, because the compound assignment is the returned
            // expression.
            return Flags |= flags;
        }

        public ulong ClearFlags(ulong flags)
        {
            // XOR with all ones gives the bitwise complement, so every bit in flags is cleared:
            // Flags 0b1110 with flags 0b0110 becomes 0b1000.
            ulong not_flags = AllFlags ^ flags;
            return Flags &= not_flags;
        }

        // returns true if non-zero
        public bool MatchesAnyFlags(ulong flags)
        {
            return (Flags & flags) != 0;
        }

        public static implicit operator ulong(BitFlags flags)
        {
            return flags.Flags;
        }

        public static implicit operator BitFlags(ulong flags)
        {
            return new BitFlags(flags);
        }

        public static BitFlags operator &(BitFlags a, BitFlags b)
        {
            return new BitFlags(a.Flags & b.Flags);
        }

        public static BitFlags operator |(BitFlags a, BitFlags b)
        {
            return new BitFlags(a.Flags | b.Flags);
        }

        public static BitFlags operator ^(BitFlags a, BitFlags b)
        {
            return new BitFlags(a.Flags ^ b.Flags);
        }

        public static BitFlags operator ~(BitFlags a)
        {
            return new BitFlags(~a.Flags);
        }

        public static bool operator ==(BitFlags a, BitFlags b)
        {
            return a.Flags == b.Flags;
        }

        public static bool operator !=(BitFlags a, BitFlags b)
        {
            return !(a.Flags == b.Flags);
        }

        public override bool Equals(object obj)
        {
            return obj is BitFlags && Flags == ((BitFlags)obj).Flags;
        }

        public override int GetHashCode()
        {
            return this.Flags.GetHashCode();
        }

        public bool AnySet()
        {
            return Flags != 0;
        }

        public int NumSet()
        {
            ulong v = this.Flags;
            int c;
            // Each step removes the lowest set bit, so the loop runs once per set bit: 0b1011
            // becomes 0b1010, then 0b1000, then 0, giving 3.
            for (c = 0; v != 0; c++)
            {
                v &= v - 1UL; // clear the least significant bit set
            }
            return c;
        }

        public override string ToString()
        {
            // Character idx holds bit idx, so the string reads least-significant bit first: Flags
            // 5 gives "101" followed by 61 zeros.
            char[] bits = new char[DataSize];
            for (int idx = 0; idx < DataSize; ++idx)
            {
                bits[idx] = (((Flags >> (idx % DataSize)) & OneBit) != 0) ? '1' : '0';
            }

            return new string(bits);
        }
    }
}
