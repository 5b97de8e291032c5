/*
 * Extension methods that write and read integers, strings, nullable values, collections,
 * dictionaries and version tags on streams, byte arrays and BinaryWriter/BinaryReader pairs in a
 * compact binary form. Integers are stored as groups of seven bits, lowest group first, and bit 7
 * of each byte marks that another byte follows. The signed Int32/Int64 forms for Stream and byte
 * array sign-extend from bit 6 of the last byte. The BinaryWriter forms cast the value to unsigned
 * instead, so the two encodings cannot read each other's bytes. Collections and dictionaries are
 * written as a count followed by each element, and their readers either clear and reuse a
 * container the caller passes in or create one sized by InitialCapacity. Data must be read back
 * with the matching Read calls, in the same order and with the same element formats used when it
 * was written.
 */
using System;
using System.Collections.Generic;
using System.IO;

using EVVONEX.Core.Collections;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

/// <summary>
/// Serialization extensions for binary reader/writer
/// </summary>
public static class SerializationExtensions {
    #region [7 BIT ENCODING]

    /// <summary>
    /// Bit 6 of the final byte in the signed Stream/byte-array encoding holds the sign. The writer
    /// keeps adding bytes until this bit agrees with what is left of the shifted value: clear when
    /// that remainder is 0, set when it is -1.
    /// </summary>
    private const byte c7BitIntSign = 64;

    /// <summary>
    /// Signed variable-length write that returns the number of bytes written. For example, 63
    /// becomes one byte 0x3F, and -1 becomes one byte 0x7F. 64 needs two bytes, 0xC0 0x00, because
    /// a lone 0x40 would read back as negative.
    /// </summary>
    public static int Write7BitEncodedInt32(this Stream s, int value) {
        bool more = true;
        int result = 0;
        while (more) {
            byte b = (byte)(value & 127);
            // The arithmetic shift keeps the sign, so a negative value settles at -1 and a
            // non-negative one at 0, which are the two cases the stop test checks.
            value >>= 7;
            if ((value == 0 && (b & c7BitIntSign) == 0) || (value == -1 && (b & c7BitIntSign) == c7BitIntSign)) {
                more = false;
            } else {
                b |= 128;
            }
            s.WriteByte(b);
            result++;
        }
        return result;
    }

    /// <summary>
    /// Same encoding as the Stream overload, written into buffer starting at offset. The returned
    /// byte count lets the caller advance offset. The buffer needs room for up to five bytes, and
    /// writing past its end throws.
    /// </summary>
    public static int Write7BitEncodedInt32(this byte[] buffer, int value, int offset = 0) {
        bool more = true;
        int result = 0;
        while (more) {
            byte b = (byte)(value & 127);
            value >>= 7;
            if ((value == 0 && (b & c7BitIntSign) == 0) || (value == -1 && (b & c7BitIntSign) == c7BitIntSign)) {
                more = false;
            } else {
                b |= 128;
            }
            buffer[offset + result++] = b; 
        }
        return result;
    }

    /// <summary>
    /// 64-bit form of the signed Stream writer; a value can take up to ten bytes.
    /// </summary>
    public static int Write7BitEncodedInt64(this Stream s, long value) {
        bool more = true;
        int result = 0;
        while (more) {
            byte b = (byte)(value & 127L);
            value >>= 7;
            if ((value == 0L && (b & c7BitIntSign) == 0) || (value == -1L && (b & c7BitIntSign) == c7BitIntSign)) {
                more = false;
            } else {
                b |= 128;
            }
            s.WriteByte(b);
            result++;
        }
        return result;
    }

    /// <summary>
    /// 64-bit signed write into a buffer; the returned count is how far the caller should move
    /// offset.
    /// </summary>
    public static int Write7BitEncodedInt64(this byte[] buffer, long value, int offset = 0) {
        bool more = true;
        int result = 0;
        while (more) {
            byte b = (byte)(value & 127L);
            value >>= 7;
            if ((value == 0L && (b & c7BitIntSign) == 0) || (value == -1L && (b & c7BitIntSign) == c7BitIntSign)) {
                more = false;
            } else {
                b |= 128;
            }
            buffer[offset + result++] = b;
        }
        return result;
    }

    /// <summary>
    /// The unsigned form has no sign bit, so it stops as soon as the shifted value reaches zero.
    /// For example, 300 becomes 0xAC (44 with the continuation bit) followed by 0x02. Zero still
    /// writes one 0x00 byte because the loop body runs once.
    /// </summary>
    public static int Write7BitEncodedUInt32(this Stream s, uint value) {
        bool more = true;
        int result = 0;
        while (more) {
            byte b = (byte)(value & 127u);
            value >>= 7;
            if (value != 0u) {
                b |= 128;
            } else {
                more = false;
            }
            s.WriteByte(b);
            result++;
        }
        return result;
    }

    /// <summary>
    /// 64-bit form of the unsigned Stream writer, using up to ten bytes.
    /// </summary>
    public static int Write7BitEncodedUInt64(this Stream s, ulong value) {
        bool more = true;
        int result = 0;
        while (more) {
            byte b = (byte)(value & 127uL);
            value >>= 7;
            if (value != 0uL) {
                b |= 128;
            } else {
                more = false;
            }
            s.WriteByte(b);
            result++;
        }
        return result;
    }

    /// <summary>
    /// Reverses the signed Stream writer. Each byte's low seven bits are ORed in at the current
    /// shift. On the byte without bit 7, if bit 6 is set and fewer than 32 bits are filled, all
    /// higher bits are set. For example, 0x7F gives 127 at shift 7, and 127 | -128 = -1. A stream
    /// that ends mid-value throws EndOfStreamException.
    /// </summary>
    public static int Read7BitEncodedInt32(this Stream s) {
        int value = 0;
        int shift = 0;
        while (true) {
            // Reached only after five bytes in a row have all carried the continuation bit.
            if (shift >= 32) {
                BFDebug.Assert("invalid 7bit int32");
            }
            int r = s.ReadByte();
            if (r < 0) {
                throw new EndOfStreamException();
            }
            byte b = (byte)r;
            value |= (b & 127) << shift;
            shift += 7;
            if ((b & 128) == 0) {
                // After a fifth byte the shift is 35, the value already spans all 32 bits, and no
                // extension is applied.
                if (shift < 32 && (b & c7BitIntSign) == c7BitIntSign) {
                    value |= -(1 << shift);
                }
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// Same decoding from a byte array starting at offset. It returns only the value, not how many
    /// bytes it consumed. It throws IndexOutOfRangeException when the array ends before a byte
    /// without bit 7.
    /// </summary>
    public static int Read7BitEncodedInt32(this byte[] buffer, int offset = 0) {
        int value = 0;
        int shift = 0;
        int bytesRead = 0;
        while (true) {
            byte b = buffer[offset + bytesRead++];
            value |= (b & 127) << shift;
            shift += 7;
            if ((b & 128) == 0) {
                if (shift < 32 && (b & c7BitIntSign) == c7BitIntSign) {
                    value |= -(1 << shift);
                }
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// 64-bit signed Stream decode. Masking with 127L makes the shift happen in long arithmetic, so
    /// groups above bit 31 are kept.
    /// </summary>
    public static long Read7BitEncodedInt64(this Stream s) {
        long value = 0L;
        int shift = 0;
        while (true) {
            if (shift >= 64) {
                BFDebug.Assert("invalid 7bit int64");
            }
            int r = s.ReadByte();
            if (r < 0) {
                throw new EndOfStreamException();
            }
            byte b = (byte)r;
            // A shift of 63 still fits a long, and the tenth byte's extra bits fall off the top.
            value |= (b & 127L) << shift;
            shift += 7;
            if ((b & 128) == 0) {
                if (shift < 64 && (b & c7BitIntSign) == c7BitIntSign) {
                    value |= -(1L << shift);
                }
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// 64-bit signed decode from a byte array; it reports the value only.
    /// </summary>
    public static long Read7BitEncodedInt64(this byte[] buffer, int offset = 0) {
        long value = 0L;
        int shift = 0;
        int bytesRead = 0;
        while (true) {
            byte b = buffer[offset + bytesRead++];
            value |= (b & 127L) << shift;
            shift += 7;
            if ((b & 128) == 0) {
                if (shift < 64 && (b & c7BitIntSign) == c7BitIntSign) {
                    value |= -(1L << shift);
                }
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// Unsigned decode with no sign step. For example, 0xAC 0x02 gives 44 | (2 &lt;&lt; 7) = 300.
    /// </summary>
    public static uint Read7BitEncodedUInt32(this Stream s) {
        uint value = 0u;
        int shift = 0;
        while (true) {
            if (shift >= 32) {
                BFDebug.Assert("invalid 7bit uint32");
            }
            int r = s.ReadByte();
            if (r < 0) {
                throw new EndOfStreamException();
            }
            byte b = (byte)r;
            value |= (b & 127u) << shift;
            shift += 7;
            if ((b & 128) == 0) {
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// 64-bit unsigned Stream decode; it throws EndOfStreamException if the stream ends mid-value.
    /// </summary>
    public static ulong Read7BitEncodedUInt64(this Stream s) {
        ulong value = 0uL;
        int shift = 0;
        while (true) {
            if (shift >= 64) {
                BFDebug.Assert("invalid 7bit uint64");
            }
            int r = s.ReadByte();
            if (r < 0) {
                throw new EndOfStreamException();
            }
            byte b = (byte)r;
            value |= (b & 127uL) << shift;
            shift += 7;
            if ((b & 128) == 0) {
                break;
            }
        }
        return value;
    }

    /// <summary>
    /// Writes a non-negative int in the unsigned variable-length form, so 0 to 127 take a single
    /// byte.
    /// </summary>
    public static void WritePositiveInt32(this BinaryWriter writer, int value) {
        if (value < 0) {
            BFDebug.Assert("Value isn't positive you idiot: " + value);
        }
        writer.Write7BitEncodedUInt32((uint)value);
    }

    /// <summary>
    /// Reads what WritePositiveInt32 wrote. A stored value above int.MaxValue wraps to a negative
    /// number in the cast.
    /// </summary>
    public static int ReadPositiveInt32(this BinaryReader reader) {
        return (int)reader.Read7BitEncodedUInt32();
    }

    /// <summary>
    /// 64-bit form; non-negative longs use between one and nine bytes.
    /// </summary>
    public static void WritePositiveInt64(this BinaryWriter writer, long value) {
        if (value < 0L) {
            BFDebug.Assert("Value isn't positive you idiot: " + value);
        }
        writer.Write7BitEncodedUInt64((ulong)value);
    }

    /// <summary>
    /// Pairs with WritePositiveInt64; stored values above long.MaxValue wrap negative in the cast.
    /// </summary>
    public static long ReadPositiveInt64(this BinaryReader reader) {
        return (long)reader.Read7BitEncodedUInt64();
    }

    /// <summary>
    /// Count prefix used by every collection writer here. It goes through the BinaryWriter path,
    /// which casts to uint, so a non-negative count produces the same bytes WritePositiveInt32
    /// would.
    /// </summary>
    public static void WriteCount(this BinaryWriter writer, int count) {
        writer.Write7BitEncodedInt32(count);
    }

    /// <summary>
    /// A negative result comes from a decoded uint of 2^31 or more that wrapped in the int cast,
    /// and it is rejected before any list is sized from it.
    /// </summary>
    public static int ReadCount(this BinaryReader reader) {
        int count = reader.Read7BitEncodedInt32();
        if (count < 0) {
            throw new InvalidDataException("Invalid count: " + count);
        }
        return count;
    }

    /// <summary>
    /// Capacity to reserve for count elements: the smaller of count and the bytes left in a
    /// seekable stream, or 0 when there is no stream or it cannot seek. For example, a count of
    /// 1,000,000 with 40 bytes left gives 40. The list then grows as elements arrive instead of
    /// reserving room for the full count.
    /// </summary>
    internal static int InitialCapacity(BinaryReader reader, int count) {
        Stream s = reader.BaseStream;
        if (s == null || !s.CanSeek) {
            return 0;
        }
        long remaining = s.Length - s.Position;
        return (int)Math.Min(count, Math.Max(0L, remaining));
    }

    /// <summary>
    /// Adds one so that -1 ("none") is stored as 0 in a single byte, and 0 is stored as 1.
    /// </summary>
    public static void WriteNoneOrPositiveInt32(this BinaryWriter writer, int value) {
        if (value < -1) {
            BFDebug.Assert("Value isn't -1 or positive you idiot: " + value);
        }
        writer.Write7BitEncodedUInt32((uint)(value + 1));
    }

    /// <summary>
    /// Undoes the shift: a stored 0 minus 1u wraps to uint.MaxValue, which casts back to -1.
    /// </summary>
    public static int ReadNoneOrPositiveInt32(this BinaryReader reader) {
        return (int)(reader.Read7BitEncodedUInt32() - 1u);
    }

    /// <summary>
    /// 64-bit form of the none-or-positive encoding; -1 is stored as 0.
    /// </summary>
    public static void WriteNoneOrPositiveInt64(this BinaryWriter writer, long value) {
        if (value < -1L) {
            BFDebug.Assert("Value isn't -1 or positive you idiot: " + value);
        }
        writer.Write7BitEncodedUInt64((ulong)(value + 1L));
    }

    /// <summary>
    /// A stored 0 minus 1 wraps to ulong.MaxValue, which casts back to -1L.
    /// </summary>
    public static long ReadNoneOrPositiveInt64(this BinaryReader reader) {
        return (long)(reader.Read7BitEncodedUInt64() - 1uL);
    }

    /// <summary>
    /// Converts to UTC before storing the ticks, so ReadDateTime gets back the same instant with
    /// Kind set to Utc.
    /// </summary>
    public static void Write(this BinaryWriter writer, DateTime dt) {
        dt = dt.ToUniversalTime();
        writer.Write7BitEncodedInt64(dt.Ticks);
    }

    /// <summary>
    /// Ticks go through the unsigned cast, so a negative TimeSpan takes the full ten bytes.
    /// </summary>
    public static void Write(this BinaryWriter writer, TimeSpan ts) {
        writer.Write7BitEncodedInt64(ts.Ticks);
    }

    /// <summary>
    /// Writes a bool presence flag and, only when the item is not null, the item's own Save. Read
    /// it back with ReadNullable&lt;T&gt;.
    /// </summary>
    public static void WriteNullable<T>(this BinaryWriter writer, T item) where T : class, IStreamSerializable {
        writer.Write(item != null);
        if (item != null) {
            item.Save(writer);
        }
    }

    /// <summary>
    /// No type or presence prefix is written, so the reader must already know T and expect a value.
    /// </summary>
    public static void Write<T>(this BinaryWriter writer, T item) where T : IStreamSerializable {
        item.Save(writer);
    }

    /// <summary>
    /// Count, then each element's Save in index order. There is no per-element null flag, so every
    /// element must be non-null.
    /// </summary>
    public static void WriteList<T>(this BinaryWriter writer, IList<T> list) where T : IStreamSerializable {
        writer.WriteCount(list.Count);
        for (int i = 0; i < list.Count; i++) {
            list[i].Save(writer);
        }
    }

    /// <summary>
    /// Strings use BinaryWriter's length-prefixed format, and BinaryWriter.Write(string) throws on
    /// a null element. Use WriteIdList when null entries must survive.
    /// </summary>
    public static void WriteList(this BinaryWriter writer, List<string> list) {
        writer.WriteCount(list.Count);
        foreach (string current in list) {
            writer.Write(current);
        }
    }

    /// <summary>
    /// Each int takes a fixed four bytes, unlike the variable-length count in front of them; pairs
    /// with ReadList(List&lt;int&gt;).
    /// </summary>
    public static void WriteList(this BinaryWriter writer, List<int> list) {
        writer.WriteCount(list.Count);
        foreach (int current in list) {
            writer.Write(current);
        }
    }

    public static void WriteList(this BinaryWriter writer, List<long> list) {
        writer.WriteCount(list.Count);
        foreach (long current in list) {
            writer.Write(current);
        }
    }

    /// <summary>
    /// Same count prefix, but each element is variable-length. It must be read with
    /// ReadPositiveInt32List, not ReadList(List&lt;int&gt;), because the element formats differ.
    /// </summary>
    public static void WritePositiveInt32List(this BinaryWriter writer, List<int> list) {
        writer.WriteCount(list.Count);
        foreach (int current in list) {
            writer.WritePositiveInt32(current);
        }
    }

    /// <summary>
    /// Elements go out in the set's enumeration order; the reader restores membership only.
    /// </summary>
    public static void WriteSet(this BinaryWriter writer, HashSet<int> set) {
        writer.WriteCount(set.Count);
        foreach (int current in set) {
            writer.Write(current);
        }
    }

    /// <summary>
    /// Each ProtoId is written through Write&lt;T&gt;, which is its own Save.
    /// </summary>
    public static void WriteSet(this BinaryWriter writer, HashSet<ProtoId> set) {
        writer.WriteCount(set.Count);
        foreach (ProtoId current in set) {
            writer.Write(current);
        }
    }

    public static void WriteList(this BinaryWriter writer, List<float> list) {
        writer.WriteCount(list.Count);
        foreach (float current in list) {
            writer.Write(current);
        }
    }

    public static void WriteList(this BinaryWriter writer, List<bool> list) {
        writer.WriteCount(list.Count);
        foreach (bool current in list) {
            writer.Write(current);
        }
    }

    /// <summary>
    /// Every bitset is written with RLE off, matching ReadList(List&lt;BitSet&gt;), which also
    /// reads with RLE off.
    /// </summary>
    public static void WriteList(this BinaryWriter writer, List<BitSet> list, bool useRle = false) {
        writer.WriteCount(list.Count);
        foreach (BitSet current in list) {
            writer.WriteBitSet(current, false);
        }
    }

    /// <summary>
    /// Each id carries its own null flag, so null entries survive, unlike
    /// WriteList(List&lt;string&gt;).
    /// </summary>
    public static void WriteIdList(this BinaryWriter writer, List<string> list) {
        writer.WriteCount(list.Count);
        foreach (string current in list) {
            writer.WriteId(current);
        }
    }

    /// <summary>
    /// Delegates to BitSet.Save; the reader must pass the same useRle value.
    /// </summary>
    public static void WriteBitSet(this BinaryWriter writer, BitSet bitset, bool useRle = false) {
        bitset.Save(writer, useRle);
    }

    #endregion

    #region Read

    /// <summary>
    /// Reads the count, then loads each element into a new T through Read&lt;T&gt;. A list passed
    /// in is cleared and reused, so its old contents are lost. Its Capacity is reset to
    /// InitialCapacity, which may shrink it.
    /// </summary>
    public static List<T> ReadList<T>(this BinaryReader reader, List<T> list = null) where T : IStreamSerializable, new() {
        int count = reader.ReadCount();
        if (list == null) {
            list = new List<T>(InitialCapacity(reader, count));
        } else {
            list.Clear();
            list.Capacity = InitialCapacity(reader, count);
        }
        while (list.Count < count) {
            list.Add(reader.Read<T>(default(T)));
        }
        return list;
    }

    /// <summary>
    /// Read a list of items using create method.
    /// </summary>
    /// <typeparam name="T">Type of item.</typeparam>
    /// <param name="createFunc">Create an item instance. Read method will be called.</param>
    /// <param name="list">Existing list, can be null.</param>
    /// <returns>List of item.</returns>
    public static List<T> ReadList<T>(this BinaryReader reader, Func<BinaryReader, T> createFunc, List<T> list = null) where T : IStreamSerializable {
        // Without a factory the stream is not touched: the count is not read, and the given list,
        // possibly null, comes back as it was.
        if (createFunc == null) {
            BFDebug.Assert("createFunc != null");
            return list;
        }
        int count = reader.ReadCount();
        if (list == null) {
            list = new List<T>(InitialCapacity(reader, count));
        } else {
            list.Clear();
            list.Capacity = InitialCapacity(reader, count);
        }
        // createFunc receives the reader before Load runs on its result, so any bytes the factory
        // reads come before the element's own body.
        while (list.Count < count) {
            T item = createFunc(reader);
            item.Load(reader);
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Reads like ReadList&lt;T&gt; into a temporary list, then copies into an array at least
    /// minLength long. For example, count 2 and minLength 5 give a length-5 array with items at 0–1
    /// and default(T) at 2–4.
    /// </summary>
    public static T[] ReadArray<T>(this BinaryReader reader, int minLength = 0) where T : IStreamSerializable, new() {
        int count = reader.ReadCount();
        List<T> items = new List<T>(InitialCapacity(reader, count));
        while (items.Count < count) {
            items.Add(reader.Read<T>(default(T)));
        }
        T[] array = new T[Math.Max(count, minLength)];
        items.CopyTo(array);
        int i = count;
        while (i < minLength) {
            array[i++] = default(T);
        }
        return array;
    }

    /// <summary>
    /// Unlike ReadList&lt;T&gt;, a null list is replaced before the count is read. Strings are read
    /// in the length-prefixed format WriteList(List&lt;string&gt;) uses.
    /// </summary>
    public static List<string> ReadList(this BinaryReader reader, List<string> list) {
        if (list == null) {
            list = new List<string>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            list.Add(reader.ReadString());
        }
        return list;
    }

    /// <summary>
    /// Reads fixed four-byte ints, matching WriteList(List&lt;int&gt;).
    /// </summary>
    public static List<int> ReadList(this BinaryReader reader, List<int> list) {
        if (list == null) {
            list = new List<int>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            list.Add(reader.ReadInt32());
        }
        return list;
    }

    /// <summary>
    /// Reads fixed eight-byte longs, matching WriteList(List&lt;long&gt;).
    /// </summary>
    public static List<long> ReadList(this BinaryReader reader, List<long> list) {
        if (list == null) {
            list = new List<long>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            list.Add(reader.ReadInt64());
        }
        return list;
    }

    /// <summary>
    /// Reads variable-length elements written by WritePositiveInt32List.
    /// </summary>
    public static List<int> ReadPositiveInt32List(this BinaryReader reader, List<int> list) {
        if (list == null) {
            list = new List<int>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            list.Add(reader.ReadPositiveInt32());
        }
        return list;
    }

    /// <summary>
    /// A set passed in is cleared but keeps its own comparer. Ints are read in the four-byte form
    /// WriteSet uses.
    /// </summary>
    public static HashSet<int> ReadSet(this BinaryReader reader, HashSet<int> set) {
        if (set == null) {
            set = new HashSet<int>();
        }
        int count = reader.ReadCount();
        set.Clear();
        while (set.Count < count) {
            set.Add(reader.ReadInt32());
        }
        return set;
    }

    /// <summary>
    /// A newly created set uses the default comparer, whereas the ProtoId dictionary readers below
    /// pass ProtoId.Comparer.
    /// </summary>
    public static HashSet<ProtoId> ReadSet(this BinaryReader reader, HashSet<ProtoId> set) {
        if (set == null) {
            set = new HashSet<ProtoId>();
        }
        int count = reader.ReadCount();
        set.Clear();
        while (set.Count < count) {
            set.Add(reader.Read<ProtoId>(default(ProtoId)));
        }
        return set;
    }

    /// <summary>
    /// Reads four-byte floats, matching WriteList(List&lt;float&gt;).
    /// </summary>
    public static List<float> ReadList(this BinaryReader reader, List<float> list) {
        if (list == null) {
            list = new List<float>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            list.Add(reader.ReadSingle());
        }
        return list;
    }

    /// <summary>
    /// Reads one-byte bools, matching WriteList(List&lt;bool&gt;).
    /// </summary>
    public static List<bool> ReadList(this BinaryReader reader, List<bool> list) {
        if (list == null) {
            list = new List<bool>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            list.Add(reader.ReadBoolean());
        }
        return list;
    }

    /// <summary>
    /// Each element is a new BitSet loaded with RLE off, mirroring the writer.
    /// </summary>
    public static List<BitSet> ReadList(this BinaryReader reader, List<BitSet> list, bool useRle = false) {
        if (list == null) {
            list = new List<BitSet>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            BitSet bitset = new BitSet();
            reader.ReadBitSet(bitset, false);
            list.Add(bitset);
        }
        return list;
    }

    /// <summary>
    /// Reads a null flag per element, so null entries written by WriteIdList come back as null.
    /// </summary>
    public static List<string> ReadIdList(this BinaryReader reader, List<string> list) {
        if (list == null) {
            list = new List<string>();
        }
        int count = reader.ReadCount();
        list.Clear();
        list.Capacity = InitialCapacity(reader, count);
        while (list.Count < count) {
            list.Add(reader.ReadId());
        }
        return list;
    }

    /// <summary>
    /// Loads into the given bitset and returns that same instance, so bitset must not be null.
    /// </summary>
    public static BitSet ReadBitSet(this BinaryReader reader, BitSet bitset, bool useRle = false) {
        bitset.Load(reader, useRle);
        return bitset;
    }

    /// <summary>
    /// Loads into the given item, or into a new T when item is null. For a struct T the null test
    /// is false, so the default value is loaded into and returned.
    /// </summary>
    public static T Read<T>(this BinaryReader reader, T item = default(T)) where T : IStreamSerializable, new() {
        if (item == null) {
            item = Activator.CreateInstance<T>();
        }
        item.Load(reader);
        return item;
    }

    /// <summary>
    /// Reads the flag written by WriteNullable&lt;T&gt;. The result is both assigned to the out
    /// parameter and returned, and is null when the flag is false.
    /// </summary>
    public static T ReadNullable<T>(this BinaryReader reader, out T item) where T : class, IStreamSerializable, new() {
        bool hasValue = reader.ReadBoolean();
        if (hasValue) {
            item = Activator.CreateInstance<T>();
            item.Load(reader);
        } else {
            item = null;
        }
        return item;
    }

    /// <summary>
    /// Unsigned decode that all the BinaryReader integer helpers here rely on.
    /// BinaryReader.ReadByte throws EndOfStreamException when the data runs out.
    /// </summary>
    public static uint Read7BitEncodedUInt32(this BinaryReader reader) {
        uint value = 0u;
        int shift = 0;
        byte b;
        do {
            if (shift >= 32) {
                BFDebug.Assert("invalid 7bit uint32");
            }
            b = reader.ReadByte();
            value |= (b & 127u) << shift;
            shift += 7;
        }
        while ((b & 128) != 0);
        return value;
    }

    /// <summary>
    /// Casting through long widens each group to 64 bits before the shift, so groups above bit 31
    /// are kept.
    /// </summary>
    public static ulong Read7BitEncodedUInt64(this BinaryReader reader) {
        ulong value = 0uL;
        int shift = 0;
        byte b;
        do {
            if (shift >= 64) {
                BFDebug.Assert("invalid 7bit uint64");
            }
            b = reader.ReadByte();
            value |= (ulong)((long)(b & 127)) << shift;
            shift += 7;
        }
        while ((b & 128) != 0);
        return value;
    }

    /// <summary>
    /// Write 7-bit encoded integer
    /// </summary>
    public static void Write7BitEncodedInt32(this BinaryWriter writer, int value) {
        // Casting to uint makes negatives take five bytes: -1 becomes 0xFFFFFFFF, written as four
        // 0xFF bytes then 0x0F. In the Stream/byte-array signed encoding, -1 is one byte.
        writer.Write7BitEncodedUInt32((uint)value);
    }

    /// <summary>
    /// Write 7-bit encoded integer
    /// </summary>
    public static void Write7BitEncodedInt64(this BinaryWriter writer, long value) {
        // Casting to ulong makes any negative long take ten bytes.
        writer.Write7BitEncodedUInt64((ulong)value);
    }

    public static void Write7BitEncodedUInt32(this BinaryWriter writer, uint value) {
        // The do-while runs at least once, so zero writes a single 0x00.
        do {
            byte b = (byte)(value & 127u);
            value >>= 7;
            if (value != 0u) {
                b |= 128; // has more
            }
            writer.Write(b);
        } while (value != 0u);
    }

    public static void Write7BitEncodedUInt64(this BinaryWriter writer, ulong value) {
        do {
            byte b = (byte)(value & 127uL);
            value >>= 7;
            if (value != 0uL) {
                b |= 128; // has more
            }
            writer.Write(b);
        } while (value != 0uL);
    }

    /// <summary>
    /// Reverses the cast. For example, 0xFF 0xFF 0xFF 0xFF 0x0F gives uint.MaxValue, which becomes
    /// -1.
    /// </summary>
    public static int Read7BitEncodedInt32(this BinaryReader reader) {
        return (int)Read7BitEncodedUInt32(reader);
    }

    /// <summary>
    /// The ulong-to-long cast restores negative values written by the BinaryWriter Int64 form.
    /// </summary>
    public static long Read7BitEncodedInt64(this BinaryReader reader) {
        return (long)Read7BitEncodedUInt64(reader);
    }

    /// <summary>
    /// Writes a presence flag, then the bool when present; returns whether a value was written.
    /// </summary>
    public static bool WriteNullable(this BinaryWriter writer, bool? nullable) {
        writer.Write(nullable.HasValue);
        if (nullable.HasValue) {
            writer.Write(nullable.Value);
        }
        return nullable.HasValue;
    }

    /// <summary>
    /// The stored ticks are already UTC, so only the Kind needs setting.
    /// </summary>
    public static DateTime ReadDateTime(this BinaryReader reader) {
        return new DateTime(reader.Read7BitEncodedInt64(), DateTimeKind.Utc);
    }

    public static TimeSpan ReadTimeSpan(this BinaryReader reader) {
        return new TimeSpan(reader.Read7BitEncodedInt64());
    }

    /// <summary>
    /// Same bytes as ReadTimeSpan.
    /// </summary>
    public static TimeSpan ReadGameTime(this BinaryReader reader) {
        return reader.ReadTimeSpan();
    }

    /// <summary>
    /// The out value is null when the flag is false. The return value is the stored bool, so false
    /// comes back both for "absent" and for a stored false; the out parameter tells the two apart.
    /// </summary>
    public static bool ReadNullable(this BinaryReader reader, out bool? nullable) {
        nullable = null;
        bool hasValue = reader.ReadBoolean();
        if (!hasValue) {
            return false;
        }
        bool value = reader.ReadBoolean();
        nullable = value;
        return value;
    }
    #endregion

    #region [DICTIONARIES]

    /// <summary>
    /// Writes the count, then each key and value in the dictionary's enumeration order. A null
    /// dictionary writes count 0 and reads back as an empty dictionary, not null.
    /// </summary>
    public static void WriteDictionary<TKey, TValue>(this BinaryWriter writer, 
        Dictionary<TKey, TValue> dic, 
        Action<BinaryWriter, TKey> writeKey, 
        Action<BinaryWriter, TValue> writeValue ) {
        writer.WriteCount( dic != null ? dic.Count : 0 );
        if( dic == null ) { return; }
        foreach( var entry in dic ) {
            writeKey( writer, entry.Key );
            writeValue( writer, entry.Value );
        }
    }

    /// <summary>
    /// Reads the count, then that many key/value pairs, key first. A dictionary passed in is
    /// cleared and keeps its own comparer; keyComparer applies only to a new one. Repeated keys
    /// overwrite earlier ones, so the result can hold fewer than count entries.
    /// </summary>
    public static Dictionary<TKey, TValue> ReadDictionary<TKey, TValue>(this BinaryReader reader, 
        Func<BinaryReader, TKey> readKey, 
        Func<BinaryReader, TValue> readValue, 
        Dictionary<TKey, TValue> dic = null,
        IEqualityComparer<TKey> keyComparer = null ) {

        int count = reader.ReadCount();
        if( dic == null ) {
            if( keyComparer == null ) {
                dic = new Dictionary<TKey, TValue>(InitialCapacity(reader, count));
            } else {
                dic = new Dictionary<TKey, TValue>(InitialCapacity(reader, count), keyComparer);
            }
        } else {
            dic.Clear();
        }
        for( int i = 0; i < count; ++i ) {
            TKey key = readKey(reader);
            TValue val = readValue(reader);
            dic[ key ] = val;
        }

        return dic;
    }

    #region [OVERRIDES]
    /// <summary>
    /// String keys are length-prefixed and values use the BinaryWriter variable-length form; read
    /// back with the matching out overload.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<string,int> dic ) {
        writer.WriteDictionary( dic, 
            (w,k)=> { w.Write(k); }, 
            (w,v)=> { w.Write7BitEncodedInt32(v); } );
    }
    /// <summary>
    /// The method group resolves to the BinaryReader overload, matching the writer's value format.
    /// </summary>
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<string, int> dic ) {
        dic = reader.ReadDictionary<string, int>( r => r.ReadString(),
                                                    Read7BitEncodedInt32 );
    }
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<string,string> dic ) {
        writer.WriteDictionary( dic, 
            (w,k)=> { w.Write(k); }, 
            (w,v)=> { w.Write(v); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<string, string> dic ) {
        dic = reader.ReadDictionary<string, string>( r => r.ReadString(),
                                                    r => r.ReadString() );
    }
    /// <summary>
    /// Each value list is written with its own count, so a null list value would fail inside
    /// WriteList.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<string,List<string>> dic ) {
        writer.WriteDictionary( dic, 
            (w,k)=> { w.Write(k); }, 
            (w,v)=> { w.WriteList(v); } );
    }
    /// <summary>
    /// Each value gets a new list, so entries never share a list.
    /// </summary>
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<string, List<string>> dic ) {
        dic = reader.ReadDictionary<string, List<string>>( r => r.ReadString(),
                                                    r => r.ReadList( new List<string>() ) );
    }
    /// <summary>
    /// Long values use the BinaryWriter variable-length Int64 form.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<string,long> dic ) {
        writer.WriteDictionary( dic, 
            (w,k)=> { w.Write(k); }, 
            (w,v)=> { w.Write7BitEncodedInt64(v); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<string, long> dic ) {
        dic = reader.ReadDictionary<string, long>( r => r.ReadString(),
                                                      Read7BitEncodedInt64 );
    }
    /// <summary>
    /// Both keys and values use the BinaryWriter variable-length form.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<int,int> dic ) {
        writer.WriteDictionary( dic, 
            (w,k)=> { w.Write7BitEncodedInt32(k); }, 
            (w,v)=> { w.Write7BitEncodedInt32(v); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<int, int> dic ) {
        dic = reader.ReadDictionary( r => r.Read7BitEncodedInt32(),
                                                    r => r.Read7BitEncodedInt32() );
    }
    /// <summary>
    /// ProtoId keys are written through their own Save; the reader compares them with
    /// ProtoId.Comparer.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<ProtoId,int> dic ) {
        writer.WriteDictionary( dic, 
            (w,k)=> { w.Write(k); }, 
            (w,v)=> { w.Write7BitEncodedInt32(v); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<ProtoId, int> dic ) {
        dic = reader.ReadDictionary( r => r.Read<ProtoId>(),
                                                      r=>r.Read7BitEncodedInt32(),
                                                      keyComparer: ProtoId.Comparer );
    }
    /// <summary>
    /// ProtoId keys with length-prefixed string values.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<ProtoId,string> dic ) {
        writer.WriteDictionary( dic, 
            (w,k)=> { w.Write(k); }, 
            (w,v)=> { w.Write(v); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<ProtoId, string> dic ) {
        dic = reader.ReadDictionary( r => r.Read<ProtoId>(),
                                                    r => r.ReadString(),
                                                    keyComparer: ProtoId.Comparer );
    }
    /// <summary>
    /// Variable-length int keys with ProtoId values; the reader uses the default int comparer.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<int, ProtoId> dic ) {
        writer.WriteDictionary( dic,
            ( w, k ) => { w.Write7BitEncodedInt32( k ); },
            ( w, v ) => { w.Write( v ); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<int, ProtoId> dic ) {
        dic = reader.ReadDictionary( r => r.Read7BitEncodedInt32(),
                                                    r => r.Read<ProtoId>() );

    }
    /// <summary>
    /// DateTime values are stored as UTC ticks through Write(DateTime).
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<ProtoId, System.DateTime> dic ) {
        writer.WriteDictionary( dic,
            ( w, k ) => { w.Write( k ); },
            ( w, v ) => { w.Write( v ); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<ProtoId, System.DateTime> dic ) {
        dic = reader.ReadDictionary( r => r.Read<ProtoId>(),
                                                    r => r.ReadDateTime(),
                                                    keyComparer: ProtoId.Comparer );
    }
    /// <summary>
    /// Variable-length int keys with UTC-tick DateTime values.
    /// </summary>
    public static void WriteDictionary( this BinaryWriter writer, Dictionary<int, System.DateTime> dic ) {
        writer.WriteDictionary( dic,
            ( w, k ) => { w.Write7BitEncodedInt32( k ); },
            ( w, v ) => { w.Write( v ); } );
    }
    public static void ReadDictionary( this BinaryReader reader, out Dictionary<int, System.DateTime> dic ) {
        dic = reader.ReadDictionary<int, System.DateTime>( r => r.Read7BitEncodedInt32(), r => r.ReadDateTime() );

    }

    #endregion
    #endregion

    #region [VERSIONING]

    /// <summary>
    /// Only 1 to 65535 is accepted, stored as a two-byte UInt16.
    /// </summary>
    public static void WriteVersion(this BinaryWriter writer, int version) {
        if (version <= 0 || version > UInt16.MaxValue) {
            throw new InvalidOperationException("Invalid version number: " + version);
        }
        writer.Write((UInt16)version);
    }

    /// <summary>
    /// Accepts any version up to expectedVersion, including 0, which WriteVersion never writes. A
    /// newer version throws InvalidDataException, and the returned value lets the caller branch on
    /// older formats.
    /// </summary>
    public static UInt16 ReadVersion(this BinaryReader reader, UInt16 expectedVersion, string errorMsg = null) {
        UInt16 version = reader.ReadUInt16();
        if (version > expectedVersion)
            throw new InvalidDataException(errorMsg ?? (version + " > " + expectedVersion));
        return version;
    }

    /// <summary>
    /// Checks both bounds, and throws InvalidOperationException here rather than the
    /// InvalidDataException ReadVersion uses.
    /// </summary>
    public static UInt16 ReadVersionRange(this BinaryReader reader, UInt16 minVersion, UInt16 maxVersion, string errorMsg = null) {
        UInt16 version = reader.ReadUInt16();
        if (version < minVersion || version > maxVersion)
            throw new InvalidOperationException(errorMsg ?? (minVersion + " < " + version + " > " + maxVersion));
        return version;
    }

    #endregion

    #region [STRING OPERATIONS]

    /// <summary>
    /// Base64 decode; Convert.FromBase64String throws FormatException on input that isn't valid
    /// base64.
    /// </summary>
    public static byte[] ToByteArray(this string str) {
        return Convert.FromBase64String(str);
    }

    public static string ToBase64String(this byte[] bytes) {
        return Convert.ToBase64String(bytes);
    }

    #endregion

    #region [SIMPLE TYPES Read/Write]

    /// <summary>
    /// The enum is stored as a single byte; ReadRTSResource casts it back.
    /// </summary>
    public static void Write(this BinaryWriter writer, RTSResource rsrc) {
        writer.Write((byte)rsrc);
    }
    public static RTSResource ReadRTSResource( this BinaryReader reader ) {
        return (RTSResource)reader.ReadByte();
    }

    /// <summary>
    /// Writes a bool flag, then the string when present. null and "" both round-trip as themselves.
    /// </summary>
    public static void WriteNullableString(this BinaryWriter writer, string str) {
        bool isNotNull = str != null;
        writer.Write(isNotNull);
        if (isNotNull) {
            writer.Write(str);
        }
    }

    public static string ReadNullableString(this BinaryReader reader) {
        bool isNotNull = reader.ReadBoolean();
        string result = null;
        if (isNotNull) {
            result = reader.ReadString();
        }
        return result;
    }

    /// <summary>
    /// null and "" both write false and read back as string.Empty, so null is not preserved.
    /// </summary>
    public static void WriteStringOrEmpty(this BinaryWriter writer, string str) {
        bool ok = !string.IsNullOrEmpty(str);
        writer.Write(ok);
        if (ok) {
            writer.Write(str);
        }
    }

    public static string ReadStringOrEmpty(this BinaryReader reader) {
        bool ok = reader.ReadBoolean();
        if (ok) {
            return reader.ReadString();
        } else {
            return string.Empty;
        }
    }

    /// <summary>
    /// Produces the same bytes as WriteNullableString.
    /// </summary>
    public static void WriteId(this BinaryWriter writer, string id) {
        bool isNotNull = id != null;
        writer.Write(isNotNull);
        if (isNotNull) {
            writer.Write(id);
        }
    }

    public static string ReadId(this BinaryReader reader) {
        bool isNotNull = reader.ReadBoolean();
        string result = null;
        if (isNotNull) {
            result = reader.ReadString();
        }
        return result;
    }

    /// <summary>
    /// A null reference is written as ProtoId.Null, so only the id is stored.
    /// </summary>
    public static void WriteProtoRef<T>(this BinaryWriter writer, T protoRef) where T : ProtoBase {
        ProtoId protoId = (protoRef == null) ? ProtoId.Null : protoRef.Id;
        protoId.Save(writer);
    }

    /// <summary>
    /// Loads a ProtoId and casts its Proto to T. A failed cast is rethrown with both type names,
    /// and a null Proto casts to null without error.
    /// </summary>
    public static T ReadProtoRef<T>(this BinaryReader reader) where T : ProtoBase {
        ProtoId protoId = new ProtoId();
        protoId.Load(reader);
        try {
            return (T)protoId.Proto;
        } catch (InvalidCastException) {
            throw new InvalidCastException(string.Format("Cannot convert from {0} to {1}", protoId.ProtoType, typeof(T)));
        }
    }

    /// <summary>
    /// Same read as above, with the result also assigned to the out parameter.
    /// </summary>
    public static T ReadProtoRef<T>(this BinaryReader reader, out T proto) where T : ProtoBase {
        ProtoId protoId = new ProtoId();
        protoId.Load(reader);
        try {
            proto = (T)protoId.Proto;
        } catch (InvalidCastException) {
            throw new InvalidCastException(string.Format("Cannot convert from {0} to {1}", protoId.ProtoType, typeof(T)));
        }
        return proto;
    }

    #endregion

}
