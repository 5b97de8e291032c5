/*
 * Wraps a BitVector32 of unit tag bits as a value type. It converts implicitly to and from the
 * vector, saves and loads as that vector, and takes its equality, hashing and ordering from it, so
 * it can key dictionaries and sorted collections.
 */
using System;
using System.IO;
using System.Collections.Generic;

using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using Tags = EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitTag;
using UD = UnityEngine.Debug;

namespace EVVONEX.PELMEVEL.RTS
{
    public struct UnitTagsData : IStreamSerializable, IComparable<UnitTagsData>
    {
        public BitVector32 Tags;

        public static implicit operator UnitTagsData(BitVector32 tags)
        {
            return new UnitTagsData { Tags = tags };
        }

        public static implicit operator BitVector32(UnitTagsData data)
        {
            return data.Tags;
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write(Tags);
        }

        public void Load(BinaryReader reader)
        {
            Tags = reader.Read(new BitVector32());
        }

        /// <summary>
        /// Formats the bits through the ProtoUnitTag type, with "," as the separator.
        /// </summary>
        public override string ToString()
        {
            return Tags.ToString<Tags>(",");
        }


        public override int GetHashCode()
        {
            return Tags.GetHashCode();
        }

        /// <summary>
        /// False for null and for any other type; only a boxed UnitTagsData compares its tag bits.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is UnitTagsData && (this == (UnitTagsData)obj);
        }

        public bool Equals(UnitTagsData other)
        {
            return this == other;
        }

        /// <summary>
        /// Ordering is BitVector32's own comparison of the two tag sets.
        /// </summary>
        public int CompareTo(UnitTagsData other)
        {
            return Tags.CompareTo(other.Tags);
        }

        public static bool operator ==(UnitTagsData lhs, UnitTagsData rhs)
        {
            return lhs.Tags == rhs.Tags;
        }

        public static bool operator !=(UnitTagsData lhs, UnitTagsData rhs)
        {
            return lhs.Tags != rhs.Tags;
        }

        public static ComparerImpl Comparer { get { return ComparerImpl.sInstance; } }


        /// <summary>
        /// A single field-free object that serves as both an IComparer for sorting and an
        /// IEqualityComparer for hashing. Each method forwards to the struct's own members, so
        /// sInstance can be shared everywhere.
        /// </summary>
        public sealed class ComparerImpl : IComparer<UnitTagsData>, IEqualityComparer<UnitTagsData>
        {
            public static readonly ComparerImpl sInstance = new ComparerImpl();

            public ComparerImpl()
            {
            }

            public int Compare(UnitTagsData x, UnitTagsData y)
            {
                return x.CompareTo(y);
            }

            public bool Equals(UnitTagsData x, UnitTagsData y)
            {
                return x.Equals(y);
            }

            public int GetHashCode(UnitTagsData obj)
            {
                return obj.GetHashCode();
            }


        }
        
    }
}
