/*
 * Converts between text and in-memory values for data definitions. Enum names and proto names in
 * separated lists become bits in BitVector32 or BitVector64 flag sets and back again, string lists
 * are split and joined, and proto names map to ProtoId values and back. Each text overload splits
 * the line with Regex.Split, trims the pieces and passes the array to its collection overload,
 * which does the per-item work. Proto lookups go through RTSData.LoadedData, so the proto methods
 * need that data loaded before they are called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.ProtoData
{
    public static class Parse
    {
        /// <summary>
        /// Builds a new array of trimmed copies and leaves the input array unchanged; a null
        /// element would throw on Trim.
        /// </summary>
        private static string[] Trim(string[] array)
        {
            string[] r = new string[array.Length];
            for (int i = 0; i < array.Length; ++i)
            {
                r[i] = array[i].Trim();
            }
            return r;
        }

        /// <summary>
        /// Private extension helpers for this class only, e.g. ToArray turns the lazily produced
        /// name sequences into the array that String.Join takes.
        /// </summary>
        private static T[] ToArray<T>(this IEnumerable<T> enumerable)
        {
            List<T> list = new List<T>(enumerable);
            return list.ToArray();
        }
        private static List<T> ToList<T>(this T[] array)
        {
            List<T> list = new List<T>(array.Length);
            for (int i = 0; i < array.Length; ++i)
            {
                list.Add(array[i]);
            }
            return list;
        }

        //For enums.
        public static bool TryParseEnum<TEnum>(string str, out TEnum value,bool ignoreCase=true)
            where TEnum : struct, IComparable, IFormattable, IConvertible {
          // Delegates to HelperExtensions.TryParseEnum, with case ignored unless the caller passes
          // false.
          return HelperExtensions.TryParseEnum(str, out value, ignoreCase);
        }

      public static bool TryParseEnumOpt<TEnum>(string str, ref TEnum value, bool ignoreCase = true)
            where TEnum : struct, IComparable, IFormattable, IConvertible {
        // Takes value by ref rather than out and passes it straight to
        // HelperExtensions.TryParseEnumOpt.
        return HelperExtensions.TryParseEnumOpt(str, ref value, ignoreCase);
      }

      public static bool TryParseFlags<TEnum>(string line, ref BitVector32 flags, string valueSeperator=",", bool logFailures=false)
            where TEnum : struct, IComparable, IFormattable, IConvertible {
            // Regex.Split treats valueSeperator as a regular expression pattern, not a literal, so
            // characters such as '|' or '.' act as regex syntax. Example: "Air, Ground" with ","
            // splits to "Air" and " Ground", which are trimmed to "Air" and "Ground".
            return TryParseFlags<TEnum>(Trim( Regex.Split(line, valueSeperator)), ref flags,valueSeperator, logFailures);
        }

        public static bool TryParseFlags<TEnum>(string line, ref BitVector64 flags, string valueSeperator = ",", bool logFailures = false)
              where TEnum : struct, IComparable, IFormattable, IConvertible {
              return TryParseFlags<TEnum>(Trim(Regex.Split(line, valueSeperator)), ref flags, valueSeperator, logFailures);
          }
      /// <summary>
      /// Sets one bit for each recognised name and never clears a bit, so flags already set are
      /// kept and several calls add up. A null collection returns false with flags untouched. A bad
      /// item is skipped rather than stopping the loop, so the result is false if any item failed,
      /// while every valid item has still set its bit.
      /// </summary>
      public static bool TryParseFlags<TEnum>(IEnumerable<string> collection, ref BitVector32 flags,string valueSeperator=",", bool logFailures=false)
            where TEnum : struct, IComparable, IFormattable, IConvertible {
            // Trim all of the strings, and for safety remove any elements that are empty.
            if (collection == null) return false;
            Type enumType = typeof(TEnum);
            bool success = true;
            foreach (string member in collection) {
                // Each item is trimmed again so that callers passing raw collections get padded
                // items handled too; an empty item is neither an error nor a bit.
                string m = member.Trim();
                if (m == String.Empty) continue;
                TEnum value;
                // Case is always ignored here, whatever ignoreCase default the caller would get
                // from TryParseEnum.
                if(!TryParseEnum(m, out value,true)) {
                    if (logFailures) BFDebug.Assert("Couldn't parse '{0}' as a {1} flag, skipping", m, enumType);
                    success = false;
                    continue;
                }
                // The member's numeric value is used as a bit index, not as a mask. A member
                // valued 5 sets bit 5, and a member valued 8 sets bit 8, not bit 3.
                int bitIndex = value.ToInt32(null);
                // Only indices 0 to flags.Length - 1 are accepted. For example, a member valued 40
                // is rejected whenever 40 is not below flags.Length, and success becomes false.
                if (bitIndex < 0 || bitIndex >= flags.Length)
                {
                    if (logFailures) BFDebug.Assert("Member '{0}'={1} in enum {2} can't be used as a bit index, skipping (grab a programmer!)", value, bitIndex, enumType);
                    success = false;
                    continue;
                }
                flags[bitIndex] = true;
            }
            return success;
        }

        /// <summary>
        /// Same rules as the BitVector32 overload, but with a 64-bit vector, so enum values below
        /// the vector's length are accepted.
        /// </summary>
        public static bool TryParseFlags<TEnum>(IEnumerable<string> collection, ref BitVector64 flags,string valueSeperator=",", bool logFailures=false)
            where TEnum : struct, IComparable, IFormattable, IConvertible {
            // Trim all of the strings, and for safety remove any elements that are empty.
            if (collection == null) return false;
            Type enumType = typeof(TEnum);
            bool success = true;
            foreach (string member in collection) {
                string m = member.Trim();
                if (m == String.Empty) continue;
                TEnum value;
                if(!TryParseEnum(m, out value,true)) {
                    if (logFailures) BFDebug.Assert("Couldn't parse '{0}' as a {1} flag, skipping", m, enumType);
                    success = false;
                    continue;
                }
                int bitIndex = value.ToInt32(null);
                if (bitIndex < 0 || bitIndex >= flags.Length)
                {
                    if (logFailures) BFDebug.Assert("Member '{0}'={1} in enum {2} can't be used as a bit index, skipping (grab a programmer!)", value, bitIndex, enumType);
                    success = false;
                    continue;
                }
                flags[bitIndex] = true;
            }
            return success;
        }

        /// <summary>
        /// Joins the names from ToStrings in ascending bit order. With bits 1 and 4 set, the result
        /// is the names of the members valued 1 and 4, in that order, joined by the separator; an
        /// empty vector gives an empty string.
        /// </summary>
        public static string ToString<TEnum>(BitVector32 flags, string valueSeperator=",")
            where TEnum : struct, IComparable, IFormattable, IConvertible {

            IEnumerable<string> words = ToStrings<TEnum>(flags);
            return String.Join(valueSeperator, words.ToArray());
        }

        public static string ToString<TEnum>(BitVector64 flags, string valueSeperator = ",")
            where TEnum : struct, IComparable, IFormattable, IConvertible
        {

            IEnumerable<string> words = ToStrings<TEnum>(flags);
            return String.Join(valueSeperator, words.ToArray());
        }

        /// <summary>
        /// Lazy iterator: nothing runs until the result is enumerated. For each set bit i in
        /// ascending order it yields the name of the member whose numeric value equals i, which
        /// undoes the index mapping used by TryParseFlags.
        /// </summary>
        public static IEnumerable<string> ToStrings<TEnum>(BitVector32 flags)
            where TEnum : struct, IComparable, IFormattable, IConvertible {

            Type enumType = typeof(TEnum);
            List<TEnum> membersList = new List<TEnum>(Extensions.GetEnumValues<TEnum>());
            // The members are sorted by value before the search; Find then takes the first member
            // in this list whose value equals the bit index.
            membersList.Sort((x, y) => x.CompareTo(y));
            for (int i = 0; i < flags.Length; ++i)
            {
                if (!flags[i]) continue;
                // The lambda captures this per-iteration copy rather than the shared loop variable
                // i.
                int bitIndex = i;
                TEnum member = membersList.Find(m => m.ToInt32(null) == bitIndex);
                yield return member.ToString();
            }
        }

        public static IEnumerable<string> ToStrings<TEnum>(BitVector64 flags)
            where TEnum : struct, IComparable, IFormattable, IConvertible
        {

            Type enumType = typeof(TEnum);
            List<TEnum> membersList = new List<TEnum>(Extensions.GetEnumValues<TEnum>());
            membersList.Sort((x, y) => x.CompareTo(y));
            for (int i = 0; i < flags.Length; ++i)
            {
                if (!flags[i]) continue;
                int bitIndex = i;
                TEnum member = membersList.Find(m => m.ToInt32(null) == bitIndex);
                yield return member.ToString();
            }
        }

        
        /// <summary>
        /// Splits and trims as TryParseFlags does, with valueSeperator again a regex pattern, then
        /// resolves each piece as a proto name of type TProto.
        /// </summary>
        public static bool TryParseFlagsViaProto<TProto>(string line, ref BitVector32 flags, string valueSeperator=",", bool logFailures=false)
            where TProto : ProtoBase {
            return TryParseFlagsViaProto<TProto>(Trim(Regex.Split(line, valueSeperator)), ref flags, logFailures);
        }

        public static bool TryParseFlagsViaProto<TProto>(string line, ref BitVector64 flags, string valueSeperator = ",", bool logFailures = false)
            where TProto : ProtoBase
        {
            return TryParseFlagsViaProto<TProto>(Trim(Regex.Split(line, valueSeperator)), ref flags, logFailures);
        }

        // Parse in a comma-seperated list of protos into a flag
        public static bool TryParseFlagsViaProto<TProto>(IEnumerable<string> collection, ref BitVector32 flags, bool logFailures=false)
            where TProto : ProtoBase {
            // Trim all of the strings, and for safety remove any elements that are empty.
            if (collection == null) return false;
            Type protoType = typeof(TProto);
            // Name-to-id map for TProto from the loaded data. Lookups use the key comparison this
            // map was built with, so whether case matters depends on that map.
            Dictionary<string, ProtoId> nameToProtoId = RTSData.LoadedData.GetNameToProtoIdMap<TProto>();
            bool success = true;
            foreach (string member in collection) {
                string m = member.Trim();
                if (m == String.Empty) continue;
                ProtoId protoId;
                if(!nameToProtoId.TryGetValue(m, out protoId)) {
                    if (logFailures) BFDebug.Assert("Couldn't parse '{0}' as a {1} flag, skipping", m, protoType);
                    success = false;
                    continue;
                }
                // The proto's Index within its type is the bit index. A proto with Index 3 sets
                // bit 3, and an Index at or above flags.Length is rejected. As in the enum
                // version, a null collection returns false, bits are only ever set, and any failed
                // item makes the result false.
                int bitIndex = protoId.Index;
                if (bitIndex < 0 || bitIndex >= flags.Length)
                {
                    if (logFailures) BFDebug.Assert("Member '{0}'={1} in proto {2} can't be used as a bit index, skipping", protoId.Name, bitIndex, protoType);
                    success = false;
                    continue;
                }
                flags[bitIndex] = true;
            }
            return success;
        }
        

        // Parse in a comma-seperated list of protos into a flag
        public static bool TryParseFlagsViaProto<TProto>(IEnumerable<string> collection, ref BitVector64 flags, bool logFailures = false)
            where TProto : ProtoBase
        {
            // Trim all of the strings, and for safety remove any elements that are empty.
            if (collection == null) return false;
            Type protoType = typeof(TProto);
            Dictionary<string, ProtoId> nameToProtoId = RTSData.LoadedData.GetNameToProtoIdMap<TProto>();
            bool success = true;
            foreach (string member in collection)
            {
                string m = member.Trim();
                if (m == String.Empty) continue;
                ProtoId protoId;
                if (!nameToProtoId.TryGetValue(m, out protoId))
                {
                    if (logFailures) BFDebug.Assert("Couldn't parse '{0}' as a {1} flag, skipping", m, protoType);
                    success = false;
                    continue;
                }
                // The 64-bit overload keeps the same rules; only the vector's Length bounds the
                // index.
                int bitIndex = protoId.Index;
                if (bitIndex < 0 || bitIndex >= flags.Length)
                {
                    if (logFailures) BFDebug.Assert("Member '{0}'={1} in proto {2} can't be used as a bit index, skipping", protoId.Name, bitIndex, protoType);
                    success = false;
                    continue;
                }
                flags[bitIndex] = true;
            }
            return success;
        }


        /// <summary>
        /// Replaces the list's contents. It clears the list, splits the line with the regex
        /// separator, trims and appends the words, removes null or empty entries and sorts if
        /// asked. A null line returns false with the list untouched, and a null list asserts and
        /// returns false. Example: "b, ,a" with sort gives ["a","b"].
        /// </summary>
        public static bool ParseStringList(string line, List<string> list, bool sort=false, string valueSeperator=",") {
            if (line == null) return false;
            if (list == null) {
                BFDebug.Assert("list != null");
                return false;
            }
            string[] words = Regex.Split(line, valueSeperator);
            list.Clear();
            // The trimmed words are appended through the collection overload, and blanks are
            // dropped only after that, on the next line.
            ParseStringList(Trim(words), list, sort);
            list.RemoveAll(string.IsNullOrEmpty);
            if (sort) list.Sort();
            return true;
        }

        /// <summary>
        /// Appends to the list without clearing it, trimming or dropping empty entries, so the
        /// caller's existing entries stay. With sort set, they are sorted together with the new
        /// ones.
        /// </summary>
        public static bool ParseStringList(IEnumerable<string> collection, List<string> list, bool sort=false) {
            if (collection == null) return false;
            if (list == null) {
                BFDebug.Assert("list != null");
                return false;
            }
            list.AddRange(collection);
            if (sort) list.Sort();
            return true;
        }

        /// <summary>
        /// Writes the separator before an entry only once the builder already holds text. So
        /// ["a","b"] gives "a,b", an empty list gives "", and leading empty strings add no
        /// separator. A null list asserts and returns null.
        /// </summary>
        public static string StringListToString(IEnumerable<string> list,string valueSeperator=",") {
            if (list == null) {
                BFDebug.Assert("list != null");
                return null;
            }
            StringBuilder value = new StringBuilder();
            foreach (string n in list) {
                if (value.Length > 0) value.Append(valueSeperator);
                value.Append(n);
            }
            return value.ToString();
        }


        /// <summary>
        /// id is set to ProtoId.Null first, so every false result leaves it Null. With
        /// parseNullName, "NULL" in any letter case is accepted and returns true with a Null id.
        /// Any other name is resolved through GetProtoObject, and a missing proto returns false.
        /// </summary>
        public static bool ParseProtoId<TProto>(string str, out ProtoId id, bool parseNullName = false)
            where TProto : ProtoBase {
            id = ProtoId.Null;
            if (parseNullName && string.Equals(str, "NULL", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            TProto proto = RTSData.LoadedData.GetProtoObject<TProto>(str, true);
            if (proto == null) return false;
            id = proto.Id;
            return true;
        }

        /// <summary>
        /// Resolves the name through RTSData.LoadedData.TryParseProtoId, without a proto type
        /// parameter.
        /// </summary>
        public static bool ParseAnyProtoId(string name, out ProtoId id) {
            if (!RTSData.LoadedData.TryParseProtoId(name, out id)) return false;
            return true;
        }


        /// <summary>
        /// Appends an id for each name that resolves and skips names that don't. The method returns
        /// true whenever list is non-null, so false only means a null list. Sorting covers the
        /// whole list, including entries it held before.
        /// </summary>
        public static bool ParseProtoIds<TProto>(IEnumerable<string> nameList, List<ProtoId> list, bool sort=false)
            where TProto : ProtoBase {
            if (list == null) {
                BFDebug.Assert("list != null");
                return false;
            }
            foreach (string protoName in nameList) {
                TProto proto = RTSData.LoadedData.GetProtoObject<TProto>(protoName, true);
                if (proto == null) continue;   // For now, just skip empty proto nulls.
                ProtoId id = proto.Id;
                list.Add(id);
            }
            if (sort) list.Sort();
            return true;
        }
        /// <summary>
        /// Same pattern as ParseProtoIds, but each name is resolved through ParseAnyProtoId.
        /// </summary>
        public static bool ParseAnyProtoIds(IEnumerable<string> nameList, List<ProtoId> list, bool sort=false) {
            if (list == null) {
                BFDebug.Assert("list != null");
                return false;
            }
            foreach (string protoName in nameList) {
                ProtoId id;
                if (!ParseAnyProtoId(protoName, out id)) continue;  // For now, just skip empty proto nulls.
                list.Add(id);
            }
            if (sort) list.Sort();
            return true;
        }

        /// <summary>
        /// Reverse of ParseProtoId. A Null id gives "NULL" when parseNullName is set and null
        /// otherwise; any other id gives id.Name, so "NULL" round-trips only when both calls pass
        /// parseNullName.
        /// </summary>
        public static string ProtoIdToString<TProto>(ProtoId id, bool parseNullName = false)
            where TProto : ProtoBase {
            bool isNull = id.IsNull;
            if (parseNullName && isNull) {
                return "NULL";
            }
            return isNull ? null : id.Name;
        }

        /// <summary>
        /// Gets the text for an id of any proto type from the loaded data.
        /// </summary>
        public static string AnyProtoIdToString(ProtoId id) {
            return RTSData.LoadedData.ProtoIdToFullString(id);
        }


        /// <summary>
        /// Null ids and null or empty names are dropped, so the output can be shorter than the
        /// input and its positions need not line up with it.
        /// </summary>
        public static List<String> ProtoIdsToString<TProto>(IEnumerable<ProtoId> ids)
            where TProto : ProtoBase {
            List<string> list = new List<string>();
            foreach (var id in ids) {
                if (id.IsNull) continue;
                string name = ProtoIdToString<TProto>(id,false);
                if (string.IsNullOrEmpty(name)) continue;
                list.Add(name);
            }
            return list;
        }

        /// <summary>
        /// Same filtering as ProtoIdsToString, with names built by AnyProtoIdToString.
        /// </summary>
        public static List<string> AnyProtoIdsToString(IEnumerable<ProtoId> ids) {
            List<string> list = new List<string>();
            foreach (var id in ids) {
                if (id.IsNull) continue;
                string name = AnyProtoIdToString(id);
                if (string.IsNullOrEmpty(name)) continue;
                list.Add(name);
            }
            return list;
        }
    }
}
