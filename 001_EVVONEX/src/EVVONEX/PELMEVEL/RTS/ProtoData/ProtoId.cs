/*
 * Identifies one proto data object by a pair of short values: its index within its type, and the
 * index of that type among the registered proto types. Both are stored plus one, so a zeroed
 * struct reads as index -1 and counts as null. Proto and ProtoType resolve the pair against
 * RTSData's loaded instances and registered types. Equality, hashing and ordering use only the two
 * shorts, never the name. Save and Load write or read a presence flag and then pass the id to
 * LoadedData in one of two encodings, chosen by the static SerializingDatabase flag.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
   using System;
   using System.Collections.Generic;
   using System.IO;

   /// <summary>
   /// Unique ID of a ProtoData object.
   /// </summary>
   public struct ProtoId : IStreamSerializable, IComparable<ProtoId>
   {
      /// <summary>
      /// The stored value is the index plus one, so the zero of default(ProtoId) decodes to -1, the
      /// null index.
      /// </summary>
      private short mIndex;
      private short mTypeIndex;

      private string mName;

      /// <summary>
      /// Passing -1 makes both fields 0, so Index and TypeIndex read as -1. The result differs from
      /// default(ProtoId) only in having an empty rather than a null mName.
      /// </summary>
      private ProtoId(short dummy)
      {
         this.mIndex = this.mTypeIndex = (short)(dummy + 1);
         this.mName = string.Empty;
      }

      /// <summary>
      /// These checks assert but do not stop execution. The upper bound leaves room for the +1
      /// storage: index 32766 is stored as 32767 and fits in a short, but 32767 would wrap to
      /// -32768.
      /// </summary>
      internal ProtoId(int index, int typeIndex, string name)
      {
         // Assigning the whole struct first satisfies C#'s definite-assignment rule, which is
         // needed before the Index and TypeIndex property setters can be called inside a struct
         // constructor.
         this = new ProtoId();
         if (index < 0 || index >= short.MaxValue)
         {
            BFDebug.Assert("index >= 0 && index < short.MaxValue: {0}", index);
         }
         if (typeIndex < 0 || typeIndex >= RTSData.RegisteredProtoTypes.Count)
         {
            BFDebug.Assert("typeIndex >= 0 && typeIndex < RTSData.RegisteredProtoTypes.Count: {0}", typeIndex);
         }
         if (string.IsNullOrEmpty(name))
         {
            BFDebug.Assert("!string.IsNullOrEmpty(name)");
         }

         this.Index = index;
         this.TypeIndex = typeIndex;
         this.mName = name ?? string.Empty;
      }

      #region Static Members

      public static ProtoId Null
      {
         get
         {
            return new ProtoId(-1);
         }
      }

      #endregion Static Members

      #region Public Properties / Indexers

      /// <summary>
      /// Only Index is tested, so any id whose index is -1 counts as null whatever its type index.
      /// </summary>
      public bool IsNull
      {
         get
         {
            return (this.Index == -1);
         }
      }

      public bool IsNotNull
      {
         get
         {
            return !(this.Index == -1);
         }
      }

      public int Index
      {
         get
         {
            return this.mIndex - 1;
         }
         private set
         {
            this.mIndex = (short)(value + 1);
         }
      }

      public int TypeIndex
      {
         get
         {
            return this.mTypeIndex - 1;
         }
         private set
         {
            this.mTypeIndex = (short)(value + 1);
         }
      }

      /// <summary>
      /// This is just for debugging
      /// </summary>
      public string Name
      {
         get
         {
            // Both constructors here set mName to a non-null value, so a null name normally means
            // the id was default-constructed.
            if (this.mName == null)
            {
               BFDebug.Assert("Name is null, this ID probably wasn't initialized to Null");
               return string.Empty;
            }
            return mName;
         }
      }

      /// <summary>
      /// This is just for debugging and only used internally.
      /// </summary>
      internal bool NameIsNull
      {
         get
         {
            return (this.mName == null);
         }
      }

      /// <summary>
      /// Returns null in three cases: a null id, no loaded data, or an index outside that type's
      /// instance list. The last two also raise an assert.
      /// </summary>
      public ProtoBase Proto
      {
         get
         {
            if (this.IsNull)
            {
               return null;
            }
            var data = RTSData.LoadedData;
            if (data == null)
            {
               BFDebug.Assert("RTSData.LoadedData == null");
               return null;
            }
            var protoInstances = data.GetProtoInstances(TypeIndex);
            if (this.Index < 0 || this.Index >= protoInstances.Count)
            {
               BFDebug.Assert("Index >= 0 && Index < protoInstances.Count: {0}, {1}, {2}", this.ProtoType.Name, this.Index, this.Name);
               return null;
            }
            return protoInstances[Index];
         }
      }

      public Type ProtoType
      {
         get
         {
            if (this.IsNull)
            {
               return null;
            }
            // Checked against the live count of registered types, so the result depends on
            // registration having already happened.
            if (this.TypeIndex < 0 || this.TypeIndex >= RTSData.RegisteredProtoTypes.Count)
            {
               BFDebug.Assert("TypeIndex >= 0 && TypeIndex < RTSData.RegisteredProtoTypes.Count: {0}, {1}", TypeIndex, Name);
               return null;
            }
            return RTSData.RegisteredProtoTypes[TypeIndex];
         }
      }

      /// <summary>
      /// This one static flag covers every ProtoId. It must hold the same value when data is saved
      /// and when it is read back, or the two encodings will not match.
      /// </summary>
      internal static bool SerializingDatabase { get; set; }

      #endregion Public Properties / Indexers

      public void Save(BinaryWriter writer)
      {
         // A null id writes only the false flag and no id payload.
         writer.Write(this.IsNotNull);
         if (this.IsNotNull)
         {
            if (ProtoId.SerializingDatabase)
            {
               RTSData.LoadedData.SaveDbId(writer, this);
            }
            else
            {
               RTSData.LoadedData.SavePermanentId(writer, this);
            }
         }
      }

      public void Load(BinaryReader reader)
      {
         bool isNotNull = reader.ReadBoolean();
         if (isNotNull)
         {
            int typeIndex;
            int index;
            if (ProtoId.SerializingDatabase)
            {
               RTSData.LoadedData.ReadDbId(reader, out typeIndex, out index, out this.mName);
            }
            else
            {
               RTSData.LoadedData.ReadPermanentId(reader, out typeIndex, out index, out this.mName);
            }
            this.TypeIndex = typeIndex;
            this.Index = index;
         }
         else
         {
            // A null id that is loaded gets an empty name, so it matches ProtoId.Null field for
            // field.
            this.Index = TypeIndex = -1;
            mName = string.Empty;
         }
      }

      public override string ToString()
      {
         if (this.IsNull)
         {
            return "(NullProtoId)";
         }
         return string.Format("({0}[#{1}] - '{2}')", RTSData.RegisteredProtoTypes[this.TypeIndex].Name, this.Index, this.Name);
      }

      /// <summary>
      /// Hashes the raw stored shorts and leaves out the name, which keeps it consistent with ==.
      /// </summary>
      public override int GetHashCode()
      {
         unchecked
         {
            int hashCode = 17;
            hashCode = (hashCode * 29) + this.mTypeIndex.GetHashCode();
            hashCode = (hashCode * 29) + this.mIndex.GetHashCode();
            return hashCode;
         }
      }

      public override bool Equals(object obj)
      {
         return (obj is ProtoId) && (this == (ProtoId)obj);
      }

      public bool Equals(ProtoId other)
      {
         return this == other;
      }

      /// <summary>
      /// Sorts by type first and then by index. The shorts are promoted to int before subtracting,
      /// so the difference cannot overflow. For example, stored types 2 and 5 give -3. A null id,
      /// with stored type 0, sorts before any id that has a non-negative type index.
      /// </summary>
      public int CompareTo(ProtoId other)
      {
         if (this.mTypeIndex != other.mTypeIndex)
         {
            return this.mTypeIndex - other.mTypeIndex;
         }
         if (this.mIndex != other.mIndex)
         {
            return this.mIndex - other.mIndex;
         }
         return 0;
      }

      #region Equality Operators

      /// <summary>
      /// Because the name is ignored, ProtoId.Null and default(ProtoId) compare equal.
      /// </summary>
      public static bool operator ==(ProtoId lhs, ProtoId rhs)
      {
         return (lhs.mTypeIndex == rhs.mTypeIndex) && (lhs.mIndex == rhs.mIndex);
      }

      public static bool operator !=(ProtoId lhs, ProtoId rhs)
      {
         return (lhs.mTypeIndex != rhs.mTypeIndex) || (lhs.mIndex != rhs.mIndex);
      }

      #endregion

      #region Comparer

      public static ComparerImpl Comparer
      {
         get
         {
            return ComparerImpl.sInstance;
         }
      }

      /// <summary>
      /// The struct does not implement IEquatable&lt;ProtoId&gt;, so the default equality comparer
      /// would box each value through Equals(object). Handing this instance to dictionaries and
      /// sorted collections avoids that boxing.
      /// </summary>
      public sealed class ComparerImpl : IComparer<ProtoId>, IEqualityComparer<ProtoId>
      {
         public static readonly ComparerImpl sInstance = new ComparerImpl();

         public ComparerImpl() { }

         public int Compare(ProtoId x, ProtoId y)
         {
            return x.CompareTo(y);
         }

         public bool Equals(ProtoId x, ProtoId y)
         {
            return x.Equals(y);
         }

         public int GetHashCode(ProtoId obj)
         {
            return obj.GetHashCode();
         }
      }

      #endregion Comparer
   }
}
