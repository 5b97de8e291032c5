using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// A collection of weakly typed values
    /// Has methods for retreiving them by type from a string key
    /// This works for the .pdef property_bag proto as well as the .plist FuseCostData
    /// </summary>
    [ProtoDataCategoryName("properties")]
    [ProtoDataCategoryAlias("god_power_params")]
    [ProtoDataCategoryAlias("god_favor_params")]
    [ProtoDataCategoryAlias("ui_params")]
    [ProtoDataCategoryAlias("economy")]
    [ProtoDataCategoryAlias("market_tables")]
    [ProtoDataCategoryAlias("camera_params")]
    [ProtoDataCategoryAlias("fusion_costs")]
    public sealed class ProtoPropertyBag : ProtoBase
    {
        /// <summary>
        /// A single entry in a property bag.
        /// </summary>
        struct Entry : IStreamSerializable
        {
            public int Integer;
            public FixedPointNumber Real;
            public ProtoId Id;
            public string String;
            public List<string> StringList;
            public EntryKind Kind;

            /// <summary>
            /// Save to a binary stream
            /// </summary>
            /// <param name="writer">The stream to write to</param>
            public void Save(BinaryWriter writer)
            {
                // The kind tag is written first so Load can pick the payload reader; Null entries
                // carry no payload, so the tag alone marks a switch as on.
                writer.Write7BitEncodedUInt32((uint) Kind);
                switch (Kind)
                {
                    case EntryKind.Null: break;
                    case EntryKind.Integer: writer.Write7BitEncodedInt32(Integer); break;
                    case EntryKind.Real: writer.Write(Real); break;
                    case EntryKind.String: writer.Write(String); break;
                    case EntryKind.ProtoId: writer.Write(Id); break;
                    case EntryKind.StringList: writer.WriteList(StringList); break;
                    default: BFDebug.Assert("Unreachable: {0}", Kind); break;
                }
            }

            /// <summary>
            /// Load from a binary stream
            /// </summary>
            /// <param name="reader">The stream to read from</param>
            public void Load(BinaryReader reader)
            {
                // Must mirror Save exactly: tag first, then only the payload for that kind. An
                // unknown tag asserts and reads no payload, which leaves the stream out of step
                // for every later entry.
                Kind = (EntryKind) reader.Read7BitEncodedUInt32();
                switch (Kind)
                {
                    case EntryKind.Null: break;
                    case EntryKind.Integer: Integer = reader.Read7BitEncodedInt32(); break;
                    case EntryKind.Real: Real = reader.Read(new FixedPointNumber()); break;
                    case EntryKind.String: String = reader.ReadString(); break;
                    case EntryKind.ProtoId: Id = reader.Read(new ProtoId()); break;
                    // The current StringList is handed in as the list to fill or replace; on a
                    // fresh Entry it is null.
                    case EntryKind.StringList: StringList = reader.ReadList(StringList); break;
                    default: BFDebug.Assert("Unreachable: {0}", Kind); break;
                }
            }

            /// <summary>
            /// Converts this entry to a string
            /// </summary>
            /// <returns>This entry as a string, based off its type</returns>
            public override string ToString()
            {
                switch (Kind)
                {
                    case EntryKind.Null: return "NULL";
                    case EntryKind.Integer: return Integer.ToString();
                    case EntryKind.Real: return Real.ToString();
                    case EntryKind.String: return String;
                    case EntryKind.ProtoId: return Id.ToString();
                    // List<string>.ToString gives the type name, not the items, so this is only
                    // useful as a marker in logs.
                    case EntryKind.StringList: return StringList.ToString();
                    default: BFDebug.Assert("Unreachable: {0}", Kind); return "INVALID";
                }
            }
        }

        /// <summary>
        /// Describes the type of data stored in an entry
        /// </summary>
        enum EntryKind : uint
        {
            /// <summary>
            /// Just a switch
            /// </summary>
            Null,
            /// <summary>
            /// 32-bit signed integer
            /// </summary>
            Integer,
            /// <summary>
            /// Fixed point value
            /// </summary>
            Real,
            /// <summary>
            /// UTF-16 string
            /// </summary>
            String,
            /// <summary>
            /// An ID
            /// </summary>
            ProtoId,
            /// <summary>
            /// A list of strings
            /// </summary>
            StringList,
            /// <summary>
            /// Count
            /// </summary>
            cMaxCount
        }

        /// <summary>
        /// Mapping of values in this bag
        /// </summary>
        Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>();

        /// <summary>
        /// Load from a binary stream
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            // The existing dictionary is passed as the target, so the bag is filled from the
            // stream after the base fields have been read; the order of these two calls must match
            // the writer.
            mEntries = reader.ReadDictionary(r => r.ReadString(), r => r.Read(new Entry()), mEntries);
        }

        /// <summary>
        /// Attempts to pull an entry out
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <param name="entry">The extracted entry</param>
        /// <param name="expectedKind">Entries are strongly typed. This will ensure given entry is of the proper type</param>
        /// <param name="isTrying">If false, this will assert in all fail cases</param>
        /// <returns>If the named entry was found with the right type</returns>
        bool GetEntry(string key, out Entry entry, EntryKind expectedKind, bool isTrying = true)
        {
            // It is possible to have null / empty strings, so we need to guard against this.
            // We still want to return false because some serialization methods are in
            // charge of instantiating a new instance given a bag
            // We still have the protection here, but it is an historical artifact
            // Since data will always have been validated by our asset pipeline
            if (String.IsNullOrEmpty(key))
            {
                // An empty or null key asserts even when isTrying is true, unlike a missing key.
                BFDebug.Assert("Tried getting property with a null or empty string from bag {0}", this);
                // Reset to a default Entry so callers never see a partly filled out value.
                entry = new Entry();
                return false;
            }

            // Try getting the value
            if (!mEntries.TryGetValue(key, out entry))
            {
                // Missing keys only assert when the caller asked not to be trying; every public
                // getter here uses the default of true, so a missing key is silent.
                if (!isTrying)
                {
                    BFDebug.Assert("No property named {0} in bag {1}", key, Name);
                }
                return false;
            }

            // Make sure its the right kind
            if (entry.Kind != expectedKind)
            {
                // A kind mismatch always asserts, whatever isTrying says, because it means the
                // data and the code disagree on the type.
                BFDebug.Assert("Expected property named {0} in bag {1} as an {2} but got an {3}", key, Name, expectedKind, entry.Kind);
                entry = new Entry();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to get a switch using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns>True if the switch is on, otherwise false</returns>
        public bool GetSwitch(string key)
        {
            Entry entry;
            // A switch is on only when the key exists with kind Null; a missing key, or the same
            // key stored as any other kind, reads as off.
            if (!GetEntry(key, out entry, EntryKind.Null))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets all the switches in this bag
        /// </summary>
        /// <returns>All the switches in this bag that are on</returns>
        public List<string> GetSwitches()
        {
            List<string> switches = new List<string>();
            // Only Null-kind entries count as switches; keys of other kinds are skipped.
            foreach (KeyValuePair<string, Entry> kvp in mEntries)
            {
                if (kvp.Value.Kind == EntryKind.Null)
                {
                    switches.Add(kvp.Key);
                }
            }
            return switches;
        }

        /// <summary>
        /// Attempts to get an int32 using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns>A nullable integer</returns>
        public int? GetInt(string key)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.Integer))
            {
                return null;
            }

            return entry.Integer;
        }

        /// <summary>
        /// Attempts to get an int32 using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns>An int</returns>
        public int GetInt(string key, int defaultValue)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.Integer))
            {
                return defaultValue;
            }
            
            return entry.Integer;
        }

        /// <summary>
        /// Returns true if the entry exists with the given type and key
        /// </summary>
        /// <param name="key">The key to index with</param>
        /// <param name="value">The value gotten. Only valid if return is true</param>
        /// <returns>True if a value is found with the key and type integer</returns>
        public bool TryGetValue(string key, ref int value)
        {
            // value is left untouched when the key is missing, so a caller can preset it as its
            // default.
            int? val = GetInt(key);
            if (val.HasValue)
            {
                value = val.Value;
            }
            return val.HasValue;
        }
        
        /// <summary>
        /// Returns all the ints in this bag
        /// </summary>
        /// <returns>All the integers in this bag as a dictionary</returns>
        public Dictionary<string, int> GetInts()
        {
            Dictionary<string, int> ints = new Dictionary<string, int>();
            foreach (KeyValuePair<string, Entry> kvp in mEntries)
            {
                if (kvp.Value.Kind == EntryKind.Integer)
                {
                    // Keys are unique in mEntries, so Add cannot throw on a duplicate here.
                    ints.Add(kvp.Key, kvp.Value.Integer);
                }
            }
            return ints;
        }

        /// <summary>
        /// Attempts to get a real number using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns>A nullable number</returns>
        public FixedPointNumber? GetReal(string key)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.Real))
            {
                return null;
            }

            return entry.Real;
        }

        /// <summary>
        /// Attempts to get a real number using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns>A number</returns>
        public FixedPointNumber GetReal(string key, FixedPointNumber defaultValue)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.Real))
            {
                return defaultValue;
            }

            return entry.Real;
        }

        /// <summary>
        /// Returns true if the entry exists with the given type and key
        /// </summary>
        /// <param name="key">The key to index with</param>
        /// <param name="value">The value gotten. Only valid if return is true</param>
        /// <returns>True if a value is found with the key and type real</returns>
        public bool TryGetValue(string key, ref FixedPointNumber value)
        {
            // As with the int overload, value keeps its prior contents on failure.
            FixedPointNumber? val = GetReal(key);
            if (val.HasValue)
            {
                value = val.Value;
            }
            return val.HasValue;
        }

        /// <summary>
        /// Returns all the reals in this bag
        /// </summary>
        /// <returns>All the real numbers in this bag as a dictionary</returns>
        public Dictionary<string, FixedPointNumber> GetReals()
        {
            Dictionary<string, FixedPointNumber> reals = new Dictionary<string, FixedPointNumber>();
            foreach (KeyValuePair<string, Entry> kvp in mEntries)
            {
                if (kvp.Value.Kind == EntryKind.Real)
                {
                    reals.Add(kvp.Key, kvp.Value.Real);
                }
            }
            return reals;
        }

        /// <summary>
        /// Attempts to get a string list using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <param name="defaultValue">The string[] to return if not found</param>
        /// <returns>The list</returns>
        public List<string> GetStringList(string key, List<string> defaultValue = null)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.StringList))
            {
                return defaultValue;
            }

            // The stored list is returned, not a copy, so a caller that changes it changes the
            // bag.
            return entry.StringList;
        }

        /// <summary>
        /// Attempts to get a string using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <param name="defaultValue">The string to return if not found</param>
        /// <returns>The string</returns>
        public string GetString(string key, string defaultValue = null)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.String))
            {
                return defaultValue;
            }

            return entry.String;
        }

        /// <summary>
        /// Returns true if the entry exists with the given type and key
        /// </summary>
        /// <param name="key">The key to index with</param>
        /// <param name="value">The value gotten. Only valid if return is true</param>
        /// <returns>True if a value is found with the key and type string</returns>
        public bool TryGetValue(string key, ref string value)
        {
            // A string entry is never reported as found with a null value: null is treated the
            // same as missing.
            string val = GetString(key);
            if (val != null)
            {
                value = val;
            }
            return val != null;
        }

        /// <summary>
        /// Returns all the string in this bag
        /// </summary>
        /// <returns>All the strings in this bag as a dictionary</returns>
        public Dictionary<string, string> GetStrings()
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            foreach (KeyValuePair<string, Entry> kvp in mEntries)
            {
                if (kvp.Value.Kind == EntryKind.String)
                {
                    strings.Add(kvp.Key, kvp.Value.String);
                }
            }
            return strings;
        }

        /// <summary>
        /// Returns whether or not this property bag contains a key for the given string value.
        /// </summary>
        /// <param name="value">value to look for</param>
        /// <returns>bool</returns>
        public bool ContainsValue(string value)
        {
            foreach (Entry t in mEntries.Values)
            {
                // Only String-kind entries are compared; the match is exact and case sensitive.
                if (t.Kind == EntryKind.String && t.String == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Attempts to get a proto id using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns>A proto</returns>
        public ProtoId GetProtoId(string key)
        {
            // ProtoId.Null doubles as the not-found result, so a stored Null id is
            // indistinguishable from a missing key.
            return GetProtoId(key, ProtoId.Null);
        }

        /// <summary>
        /// Attempts to get a proto id using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns>A proto</returns>
        public ProtoId GetProtoId(string key, ProtoId defaultValue)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.ProtoId))
            {
                return defaultValue;
            }

            return entry.Id;
        }

        /// <summary>
        /// Returns true if the entry exists with the given type and key
        /// </summary>
        /// <param name="key">The key to index with</param>
        /// <param name="value">The value gotten. Only valid if return is true</param>
        /// <returns>True if a value is found with the key and type ProtoId</returns>
        public bool TryGetValue(string key, ref ProtoId value)
        {
            ProtoId val = GetProtoId(key);
            // A stored id equal to ProtoId.Null returns false here, same as a missing key.
            if (val.IsNotNull)
            {
                value = val;
            }
            return val.IsNotNull;
        }

        /// <summary>
        /// Returns all the ProtoIds in this bag
        /// </summary>
        /// <returns>All the ProtoIds in this bag as a dictionary</returns>
        public Dictionary<string, ProtoId> GetProtoIds()
        {
            Dictionary<string, ProtoId> ids = new Dictionary<string, ProtoId>();
            foreach (KeyValuePair<string, Entry> kvp in mEntries)
            {
                if (kvp.Value.Kind == EntryKind.ProtoId)
                {
                    ids.Add(kvp.Key, kvp.Value.Id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Returns whether or not this property bag contains a key for the given protoid
        /// </summary>
        /// <param name="value">protoid value to look for</param>
        /// <returns>bool</returns>
        public bool ContainsValue(ProtoId value)
        {
            foreach (Entry t in mEntries.Values)
            {
                // Only ProtoId-kind entries are compared.
                if (t.Kind == EntryKind.ProtoId && t.Id == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Attempts to get a proto using the given key
        /// </summary>
        /// <typeparam name="TProto">The type of proto to get</typeparam>
        /// <param name="key">The key to get</param>
        /// <returns></returns>
        public TProto GetProto<TProto>(string key) where TProto : ProtoBase
        {
            ProtoId id = GetProtoId(key);
            // A missing key, wrong kind or Null id all give null without a type assert.
            if (id.IsNull)
            {
                return null;
            }
            ProtoBase proto = id.Proto;
            // The id resolves to a proto of some other type: assert, then return null instead of
            // throwing on the cast.
            if (!(proto is TProto))
            {
                BFDebug.Assert("{0}: Tried getting id {1}'s value as an {2} but it is a {3}", Name, key, typeof(TProto), id.ProtoType);
                return null;
            }

            return (TProto) id.Proto;
        }


        /// <summary>
        /// Returns true if the entry exists with the given type and key
        /// </summary>
        /// <param name="key">The key to index with</param>
        /// <param name="value">The value gotten. Only valid if return is true</param>
        /// <returns>True if a value is found with the key and type</returns>
        public bool TryGetValue<TProto>(string key, ref TProto value) where TProto : ProtoBase
        {
            TProto val = GetProto<TProto>(key);
            if (val != null)
            {
                value = val;
            }
            return val != null;
        }

        /// <summary>
        /// Attempts to get a boolean using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns></returns>
        public bool? GetBool(string key)
        {
            Entry entry;
            // Bools have no kind of their own; they are stored as Integer entries, and any
            // non-zero value is true. Example: 2 and -1 both read as true.
            if (!GetEntry(key, out entry, EntryKind.Integer))
            {
                return null;
            }

            return entry.Integer != 0;
        }

        /// <summary>
        /// Attempts to get a boolean using the given key
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <returns></returns>
        public bool GetBool(string key, bool defaultValue)
        {
            Entry entry;
            if (!GetEntry(key, out entry, EntryKind.Integer))
            {
                return defaultValue;
            }

            return entry.Integer != 0;
        }

        /// <summary>
        /// Returns true if the entry exists with the given type and key
        /// </summary>
        /// <param name="key">The key to index with</param>
        /// <param name="value">The value gotten. Only valid if return is true</param>
        /// <returns>True if a value is found with the key and type boolean</returns>
        public bool TryGetValue(string key, ref bool value)
        {
            bool? val = GetBool(key);
            if (val.HasValue)
            {
                value = val.Value;
            }
            return val.HasValue;
        }

        /// <summary>
        /// Returns all the booleans in this bag
        /// </summary>
        /// <returns>All the booleans in this bag as a dictionary</returns>
        public Dictionary<string, bool> GetBools()
        {
            Dictionary<string, bool> bools = new Dictionary<string, bool>();
            foreach (KeyValuePair<string, Entry> kvp in mEntries)
            {
                // Every Integer entry appears here, including ones meant as numbers, since bools
                // and ints share the same kind.
                if (kvp.Value.Kind == EntryKind.Integer)
                {
                    bools.Add(kvp.Key, kvp.Value.Integer != 0);
                }
            }
            return bools;
        }
    }
}
