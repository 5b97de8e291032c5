using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
#if BF_ENGINE
using UnityEngine;
#endif
namespace EVVONEX.Core {
	public static class HelperExtensions {

		public const		int			cDefaultFastMemSetLoopThreshold			= 100;
		public const		int			cFastMemSetBlockSize					= 32;

		public const		int			cTryDecrementFailValue					= int.MinValue;

		#region BitVector32 and BitVector64

		public static string ToString<TEnum>(this BitVector32 flags, TEnum maxCount, string valueSeperator=",", bool stateFilter=true) where TEnum : struct, IComparable, IFormattable, IConvertible {

			if (flags.Cardinality == 0) {
				return string.Empty;
			}

			int maxCountValue = maxCount.ToInt32(null);
			if (maxCountValue < 0 || maxCountValue >= flags.Length) {
				BFDebug.Assert("maxCount {0}/{1} is invalid", maxCount, maxCountValue);
				return string.Empty;
			}

			if (valueSeperator == null) { valueSeperator = string.Empty; }

			Type enumType = typeof(TEnum);
			TEnum[] enumValues = (TEnum[])Enum.GetValues(enumType);
			int numEnumValues = 0;
			while (numEnumValues < enumValues.Length && numEnumValues < maxCountValue && enumValues[numEnumValues].ToInt32(null) != 0) {
				++numEnumValues;
			}

			StringBuilder sb = new StringBuilder();
			foreach (int bitIndex in stateFilter ? flags.SetBitIndices : flags.ClearBitIndices) {
				if (bitIndex >= maxCountValue) {
					break;
				}
				if (sb.Length > 0) { sb.Append(valueSeperator); }
				sb.Append(enumValues[numEnumValues + bitIndex].ToString());
			}

			return sb.ToString();
		}

		public static string ToString<TEnum>(this BitVector64 flags, TEnum maxCount, string valueSeperator=",", bool stateFilter=true) where TEnum : struct, IComparable, IFormattable, IConvertible {
			
			if (flags.Cardinality == 0) {
				return string.Empty;
			}

			int maxCountValue = maxCount.ToInt32(null);
			if (maxCountValue < 0 || maxCountValue >= flags.Length) {
				BFDebug.Assert("maxCount {0}/{1} is invalid", maxCount, maxCountValue);
				return string.Empty;
			}

			if (valueSeperator == null) { valueSeperator = string.Empty; }

			Type enumType = typeof(TEnum);
			TEnum[] enumValues = (TEnum[])Enum.GetValues(enumType);

			int numEnumValues = 0;
			while (numEnumValues < enumValues.Length && numEnumValues < maxCountValue && enumValues[numEnumValues].ToInt32(null) != 0) {
				++numEnumValues;
			}

			StringBuilder sb = new StringBuilder();
			foreach (int bitIndex in stateFilter ? flags.SetBitIndices : flags.ClearBitIndices) {
				if (bitIndex >= maxCountValue) {
					break;
				}
				if (sb.Length > 0) { sb.Append(valueSeperator); }
				sb.Append(enumValues[numEnumValues + bitIndex].ToString());
			}

			return sb.ToString();
		}
		#endregion

		#region Arrays

		public static void FastClear<T>(this T[] array, int loopThreshold=cDefaultFastMemSetLoopThreshold) {
			FastClear(array, array.Length, loopThreshold);
		}

		public static void FastClear<T>(this T[] array, int length, int loopThreshold=cDefaultFastMemSetLoopThreshold) {
			if (length <= loopThreshold) {
				T val = default(T);
				for(int i = 0; i < length; ++i) {
					array[i] = val;
				}
			}
			else {
				Array.Clear(array, 0, length);
			}
		}

		public static void FastFill<T>(this T[] array, T fillValue, int sizeOfT, int loopThreshold=cDefaultFastMemSetLoopThreshold) {
			FastFill(array, array.Length, fillValue, sizeOfT, loopThreshold);
		}

		public static void FastFill<T>(this T[] array, int length, T fillValue, int sizeOfT, int loopThreshold=cDefaultFastMemSetLoopThreshold) {
			if (length <= loopThreshold) {
				for(int i = 0; i < length; ++i) {
					array[i] = fillValue;
				}
			}
			else {
				//thank you http://www.codeproject.com/Articles/35376/Memset-and-Memcpy-Optimized-Techniques
				int blockSize = cFastMemSetBlockSize;
				int fromIndex = 0;
				for(int blockFillLimit = System.Math.Min(blockSize, length); fromIndex < blockFillLimit; ++fromIndex) {
					array[fromIndex] = fillValue;
				}
				while(fromIndex < length) {
					int count = System.Math.Min(blockSize, length - fromIndex) * sizeOfT;
					Buffer.BlockCopy(array, 0, array, fromIndex * sizeOfT, count);

					fromIndex += blockSize;
					blockSize *= 2;
				}
			}
		}

		public static void FastFillOrClear<T>(this T[] array, bool fillOrClear, T fillValue, int sizeOfT, int loopThreshold=cDefaultFastMemSetLoopThreshold) {
			FastFillOrClear(array, array.Length, fillOrClear, fillValue, sizeOfT, loopThreshold);
		}

		public static void FastFillOrClear<T>(this T[] array, int length, bool fillOrClear, T fillValue, int sizeOfT, int loopThreshold=cDefaultFastMemSetLoopThreshold) {
			if (fillOrClear) {
				FastFill(array, length, fillValue, sizeOfT, loopThreshold);
			}
			else {
				FastClear(array, length, loopThreshold);
			}
		}

		#endregion
		
		#region LinkedList

		public static LinkedListNode<T> SortedInsert<T>(this LinkedList<T> list, T item) where T : IComparable<T> {
			if (list == null) { throw new NullReferenceException("list is null"); }

			LinkedListNode<T> curr = list.First;
			while (curr != null) {
				int compare = curr.Value.CompareTo(item);
				if (compare > 0) {
					break;
				}

				curr = curr.Next;
			}

			curr = (curr != null) ? list.AddBefore(curr, item) : list.AddLast(item);
			return curr;
		}

		/// <summary>
		/// Inserts the item in sorted order, scanning from the end: it goes after the last node that
		/// does not compare greater than it, so items that compare equal keep their insertion order.
		/// A null comparer uses Comparer&lt;T&gt;.Default (IComparable&lt;T&gt; or IComparable).
		/// </summary>
		public static LinkedListNode<T> SortedInsertFromLast<T>(this LinkedList<T> list, T item, IComparer<T> comparer=null) {
			if (list == null) { throw new NullReferenceException("list is null"); }
			if (comparer == null) {
				comparer = Comparer<T>.Default;
			}

			LinkedListNode<T> curr = list.Last;
			while (curr != null && comparer.Compare(curr.Value, item) > 0) {
				curr = curr.Previous;
			}

			return (curr != null) ? list.AddAfter(curr, item) : list.AddFirst(item);
		}

		public static T PopFirst<T>(this LinkedList<T> list) {
			
			if (list == null) { throw new NullReferenceException("list is null"); }
			if (list.Count < 1) { throw new InvalidOperationException("list is empty"); }

			var first = list.First.Value;
			list.RemoveFirst();
			return first;
			
		}

		public static LinkedListNode<T> ShiftNode<T>(this LinkedList<T> list) {

			LinkedListNode<T> first = list.First;
			list.RemoveFirst();
			return first;

		}
		
		public static T Shift<T>(this LinkedList<T> list) {
			return ShiftNode(list).Value;
		}

		#endregion

		#region Dictionary

		public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary_, TKey key_, TValue default_=default(TValue)) {
			TValue value;
			return (dictionary_ != null && key_ != null && dictionary_.TryGetValue(key_, out value)) ? value : default_;
		}

		public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary_, TKey key_) where TValue : new() {
			TValue value;
			if (!dictionary_.TryGetValue(key_, out value)) {
				dictionary_[key_] = value = new TValue();
			}
			return value;
		}

		public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary_, TKey key_, Func<TValue> factory_) {
			TValue value;
			if (!dictionary_.TryGetValue(key_, out value)) {
				dictionary_[key_] = value = factory_();
			}
			return value;
		}

		#endregion

		#region IList

		public static T GetOrDefault<T>(this IList<T> list_, int index_, T default_=default(T)) {
			if (list_ != null && index_ >= 0 && index_ < list_.Count) {
				return list_[index_];
			}
			return default_;
		}

		public static T GetOrDefault<T>(this IList<T> list_, string index_, T default_=default(T)) {
			int indexInt;
			if (list_ != null && int.TryParse(index_, out indexInt)) {
				return list_.GetOrDefault<T>(indexInt, default_);
			}
			return default_;
		}

		#endregion
		
		#region IDictionary

		public static TAs GetOrDefaultAs<TAs>(this IDictionary dictionary, object key, TAs defaultValue=default(TAs)) {
			if (dictionary == null || !dictionary.Contains(key)) {
				return defaultValue;
			}
			object value = dictionary[key];
			if (value is TAs) {
				return (TAs)value;
			}
			if (value != null) {
				BFDebug.Assert("Couldn't convert {0}'s value (a {1}) to {2}", key, value.GetType(), typeof(TAs));
			}
			return defaultValue;
		}
		
		public static bool TryGetValueAs<TKey, TValue, TAs>(this Dictionary<TKey, TValue> dictionary, TKey key, out TAs item) {
			TValue tmpItem;
			if (dictionary != null && dictionary.TryGetValue(key, out tmpItem)) {
				try {
					item = (TAs)Convert.ChangeType(tmpItem, typeof(TAs));
					return true;
				}
				catch {
					//do nothing
				}
			}
			item = default(TAs);
			return false;
		}
		
		public static bool TryGetValueAsByRef<TKey, TValue, TAs>(this Dictionary<TKey, TValue> dictionary, TKey key, ref TAs item) {
			TValue tmpItem;
			if (dictionary != null && dictionary.TryGetValue(key, out tmpItem)) {
				try {
					item = (TAs)Convert.ChangeType(tmpItem, typeof(TAs));
					return true;
				}
				catch {
					//do nothing
				}
			}
			return false;
		}
		
		#endregion

		#region IDictionary[string] = object (object)

		public static Dictionary<string, object> Merge(this Dictionary<string, object> this_, Dictionary<string, object> that_) {
			if (this_ == null) {
				return that_;
			}
			if (that_ == null) {
				return this_;
			}
			foreach(var key in that_.Keys) {
				if (!this_.ContainsKey(key)) {
					this_[key] = that_[key];
				}
			}

			return this_;

		}

		public static Dictionary<string, object> Merge(this Dictionary<string, object> this_, string key_, object value_) {
			if (!this_.ContainsKey(key_)) {
				this_[key_] = value_;
			}
			return this_;
		}

		public static T GetAndConvert<T>(this Dictionary<string, object> dict_, string key_) {
			object rawObj;
			if (!dict_.TryGetValue(key_, out rawObj)) {
				throw new InvalidOperationException("dictionary does not contain key: "+key_);
			}

			if (rawObj is T) {
				return (T)rawObj;
			}
			
			return (T)Convert.ChangeType(rawObj, typeof(T));
		}

		public static T GetAndConvert<T>(this Dictionary<string, object> dict_, string key_, T default_) {
			object rawObj;
			if (!dict_.TryGetValue(key_, out rawObj)) {
				return default_;
			}

			if (rawObj is T) {
				return (T)rawObj;
			}
			
			return (T)Convert.ChangeType(rawObj, typeof(T));
		}

		#endregion

		#region Dictionary (generic)

		public static Dictionary<TKey, TVal> BFWhere<TKey, TVal>(this Dictionary<TKey, TVal> dict_, Func<KeyValuePair<TKey, TVal>, bool> where_) {
			var newDict = new Dictionary<TKey, TVal>(dict_.Count);
			foreach(var kvp in dict_) {
				if (where_(kvp)) {
					newDict.Add(kvp.Key, kvp.Value);
				}
			}

			return newDict;
		}

		#endregion

		#region Dictionary (count)

		public static int Increment<TKey>(this Dictionary<TKey, int> dictionary, TKey key, int amount=1) {
			
			int value = 0;
			dictionary.TryGetValue(key, out value);
			value += amount;
			dictionary[key] = value;
			return value;

		}

		public static int Decrement<TKey>(this Dictionary<TKey, int> dictionary, TKey key, int amount=1) {

			int value = 0;
			if (dictionary.TryGetValue(key, out value)) {
				value -= amount;
				if (value <= 0) {
					dictionary.Remove(key);
				}
				else{
					dictionary[key] = value;
				}
			}
			else {
				dictionary[key] = value = -amount;
			}
			return value;

		}

		public static int TryDecrement<TKey>(this Dictionary<TKey, int> dictionary, TKey key, int amount=1, int failValue=cTryDecrementFailValue, bool removeOnZero=true) {

			int value = 0;
			if (!dictionary.TryGetValue(key, out value)) {
				return failValue;
			}

			value -= amount;
			if (value <= 0 && removeOnZero) {
				dictionary.Remove(key);
			}
			else{
				dictionary[key] = value;
			}
			return value;
		}

		#endregion


		#region string

		[System.Diagnostics.DebuggerStepThroughAttribute]
		public static bool IsNullOrEmpty(this string str_) {
			return string.IsNullOrEmpty(str_);
		}

		public static bool StartsWith(this string str_, char char_) {
			return (str_.Length > 0) && (str_[0] == char_);
		}

		public static bool EndsWith(this string str_, char char_) {
			return (str_.Length > 0) && (str_[str_.Length-1] == char_);
		}

		/// <summary>
		/// string.Format with this string as the format: "{0} failed".Fmt(name).
		/// </summary>
		public static string Fmt(this string format, params object[] args) {
			return string.Format(format, args);
		}

		public static bool Contains(this string str, char c) {
			return !string.IsNullOrEmpty(str) && str.IndexOf(c) != -1;
		}
		
		public static int GetDeterministicHashCode(this string str) {
			if (string.IsNullOrEmpty(str)) { return 0; }
			int hash = 0;

			int i;
			int length = str.Length-1;
			for (i=0; i < length; i += 2) {
				hash = ((hash << 5) - hash) + str[i];
				hash = ((hash << 5) - hash) + str[i + 1];
			}
			++length;
			if (i < length) {
				hash = ((hash << 5) - hash) + str[i];
			}
			return hash;
		}

		private static int CountNumberOfFormatArgumentsFormatError(int position) {
			return -position;
		}
		public static int CountNumberOfFormatArguments(string format) {
			if (string.IsNullOrEmpty(format)) {
				return 0;
			}
			
			// We need to store the position of the highest index encountered.
			int maxIndex = -1;
			int pos = 0;
			int length = format.Length;
			char ch = '\x0';
			while (true) {
				while (pos < length) {
					ch = format[pos];
					pos++;
					if (ch == '}') {
						if (pos < length && format[pos] == '}') pos++;
						else return CountNumberOfFormatArgumentsFormatError(pos);
					}
					if (ch == '{') {
						if (pos < length && format[pos] == '{') {
							pos++;
						}
						else {
							pos--;
							break;
						}
					}
				}
				if (pos == length) {
					break;
				}
				// Is at opening brace
				pos++;
				if (pos == length || (ch = format[pos]) < '0' || ch > '9') {
					return CountNumberOfFormatArgumentsFormatError(pos);
				}
	
				int index = 0;
				// Read in the index
				do {
					
					index = index * 10 + ch - '0';
					pos++;
					if (pos == length) {
						return CountNumberOfFormatArgumentsFormatError(pos);
					}
					ch = format[pos];
				} while (ch >= '0' && ch <= '9' && index < 1000000);
	
				// Record the index if it's the largest seen
				maxIndex = System.Math.Max(maxIndex, index);
	
				while (pos < length && (ch = format[pos]) == ' ') pos++;
				int width = 0;
				if (ch == ',') {
					//Is comma, read width
					pos++;
					while (pos < length && format[pos] == ' ') pos++;
					if (pos == length) {
						return CountNumberOfFormatArgumentsFormatError(pos);
					}
					ch = format[pos];
					if (ch == '-') {
						pos++;
						if (pos == length) {
							return CountNumberOfFormatArgumentsFormatError(pos);
						}
						ch = format[pos];
					}
					if (ch < '0' || ch > '9') {
						return CountNumberOfFormatArgumentsFormatError(pos);
					}
					do {
						width = width * 10 + ch - '0';
						pos++;
						if (pos == length) {
							return CountNumberOfFormatArgumentsFormatError(pos);
						}
						ch = format[pos];
					} while (ch >= '0' && ch <= '9' && width < 1000000);
				}
				while (pos < length && (ch = format[pos]) == ' ') pos++;
	
				if (ch == ':') {
					pos++;
					while(true) {
					    if (pos == length) {
					        return CountNumberOfFormatArgumentsFormatError(pos);
					    }
					    ch = format[pos];
					    pos++;
					    if (ch == '{') {
					        if (pos < length && format[pos] == '{') {  // Treat as escape character for {{
					            pos++;
					        }
					        else {
					            return CountNumberOfFormatArgumentsFormatError(pos);
					        }
					    }
					    else if (ch == '}') {
					        if (pos < length && format[pos] == '}') {  // Treat as escape character for }}
					            pos++;
					        }
					        else {
					            pos--;
					            break;
					        }
					    }
					}
				}
				if (ch != '}') {
					return CountNumberOfFormatArgumentsFormatError(pos);
				}
				pos++;
			}
			return maxIndex + 1;
		}

		#endregion

		#region List<T>

		public static string Join(this IList<string> strings_, string delimiter_="") {
			return string.Join(delimiter_, strings_.ToArray());
		}

		public static string AddFormat(this IList<string> list, string format, params object[] args) {
			if (list != null && !list.IsReadOnly) {
				string text = string.Format(format, args);
				list.Add(text);
				return text;
			}
			return null;
		}
		
		public static void AddIfNotNullOrEmpty(this IList<string> list, string value) {
			if (list != null && !string.IsNullOrEmpty(value) && !list.IsReadOnly) {
				list.Add(value);
			}
		}

		#endregion

		#region IList<T>

		public static T[] ToArray<T>(this IList<T> list) {
			if (list == null) {return null;}

			T[] array = new T[list.Count];
			for(int i = 0; i < array.Length; ++i) {
				array[i] = list[i];
			}
			return array;
		}

		public static void AddList<T>(this IList<T> dst, IList<T> src) {
			if (src == null || dst == null || dst.IsReadOnly) {return;}

			for(int i = 0; i < src.Count; ++i) {
				dst.Add(src[i]);
			}
		}

		[Obsolete("if we're really going to use IList, this should be named AddRange to be on par with List<T>.AddRange")]
		public static void AddMany<T>(this IList<T> list_, params T[] items_) {
			for(int i = 0; i < items_.Length; ++i) {
				list_.Add(items_[i]);
			}
		}

		public static List<T> Concat<T>(this IList<T> listA_, IList<T> listB_) {
			if (listA_ == null) 	{ return listB_.CopyOrNew(0); }
			if (listB_ == null)		{ return listA_.CopyOrNew(0); }
	
			var newList = new List<T>( listA_.Count + listB_.Count );

			for(int i = 0; i<listA_.Count; ++i) {
				newList.Add(listA_[i]);
			}

			for(int i = 0; i<listB_.Count; ++i) {
				newList.Add(listB_[i]);
			}
			
			return newList;
		}

		public static List<T> CopyOrNew<T>(this IList<T> this_, int? capacity_=null) {
			if (this_ != null) {
				return new List<T>(this_);
			}

			return (capacity_ != null) ? new List<T>(capacity_.Value) : new List<T>();
		}

		public static List<TTo> BFSelect<TFrom, TTo>(this IList<TFrom> list_, Func<TFrom, TTo> select_) {
			var result = new List<TTo>(list_.Count);
			for(int i=0; i<list_.Count; ++i) {
				result.Add(select_(list_[i]));
			}

			return result;
		}

		public static List<T> BFWhere<T>(this IList<T> list_, Func<T, bool> where_) {
			var result = new List<T>(list_.Count);
			for(int i=0; i<list_.Count; ++i) {
				if (where_(list_[i])) {
					result.Add(list_[i]);
				}
			}

			return result;
		}

		public static bool Contains<T>(this IList<T> list_, T item_) {
			if (list_ != null) {
				for(int i=0; i<list_.Count; ++i) {
					if (list_[i].Equals(item_)) {
						return true;
					}
				}
			}
			return false;
		}

		public static bool ElementsEqual<T>(this IList<T> list, IList<T> other, IComparer<T> comparer=null) {
			if (list == null && other == null) { return true; }
			if (list == null || other == null) { return false; }
			if (list.Count != other.Count) { return false; }
			
			if (comparer == null) { comparer = Comparer<T>.Default; }
			for(int i = 0; i < list.Count; ++i) {
				T a = list[i];
				T b = other[i];
				if (comparer.Compare(a, b) != 0) { return false; }
			}
			return true;
		}

		public static T First<T>(this IList<T> list) {
			return list[0];
		}

		public static T FirstOrDefault<T>(this IList<T> list) {
			return list.Count > 0 ? list[0] : default(T);
		}

		public static T FirstOrDefault<T>(this IList<T> list_, Func<T, bool> where_) {
			if (list_ != null) {
				for(int i=0; i < list_.Count; ++i) {
					if (where_ == null || where_(list_[i])) {
						return list_[i];
					}
				}
			}

			return default(T);
		}

		public static T Last<T>(this IList<T> list) {
			return list[list.Count-1];
		}

		public static T LastOrDefault<T>(this IList<T> list) {
			return list.Count > 0 ? list[list.Count-1] : default(T);
		}

		public static T LastOrDefault<T>(this IList<T> list_, Func<T, bool> where_) {
			if (list_ != null) {
				for(int i=list_.Count-1; i >= 0; --i) {
					if (where_ == null || where_(list_[i])) {
						return list_[i];
					}
				}
			}
	
			return default(T);
		}

		public static T PopLast<T>(this IList<T> list) {
			if (list == null || list.IsReadOnly || list.Count == 0) { return default(T); }

			int lastIndex = list.Count-1;
			T retVal = list[lastIndex];
			list.RemoveAt(lastIndex);
			return retVal;
		}

		public static bool Any<T>(this IList<T> list_) {
			return list_ != null && list_.Count > 0;
		}

		public static void ConditionallyAdd<T>(this IList<T> list, T value, bool condition_=true) {
			if (list != null && condition_ && !list.IsReadOnly) {
				list.Add(value);
			}
		}

		public static void ReverseValues<T>(this IList<T> list) where T : struct {
			if (list == null || list.IsReadOnly || list.Count == 0) {return;}

			int i = 0;
			int N = list.Count;
			for( ; i < N; ++i, --N) {
				T temp = list[i];
				list[i] = list[N-1];
				list[N-1] = temp;
			}
		}

		public static T ElementAtOrDefault<T>(this IList<T> list, int index, T defaultValue=default(T)) {
			if (list == null) {
				return defaultValue;
			}
			if (index < 0 || index >= list.Count) {
				return defaultValue;
			}
			return list[index];
		}

		#endregion

		#region Misc, whoops, dumping ground

		#region numerics
		
		public static bool IsNumericValue(this object value_) {
			return value_ == null || value_.GetType().IsNumericType();
		}

		public static bool IsNumericType(this Type type) {
			if (type == typeof(FixedPointNumber) || type.IsEnum) { return true; }

			switch (Type.GetTypeCode(type)) {
				case TypeCode.Decimal:
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
				case TypeCode.UInt64:
				case TypeCode.Int16:
				case TypeCode.Int32:
				case TypeCode.Int64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Boolean:
		 			return true;
		 		default:
		 			return false;
			}
		}

		public static FixedPointNumber ToFixedPointNumber(this int value) {
			return FixedPointNumber.Create(value);
		}
		public static FixedPointNumber ToFixedPointNumber(this int? value) {
			return FixedPointNumber.Create(value.GetValueOrDefault());
		}
		// this is a dirty dirty evil function.  stop using this asap, and convert things to fpn if you CARE
		public static FixedPointNumber ToFixedPointNumberStopUsingThisShit(this object value_) {
			if (value_ == null) { return FixedPointNumber.Zero; }
			if (value_ is FixedPointNumber) {
				return (FixedPointNumber)value_;
			}
			if (value_ is TimeSpan) {
				return ((TimeSpan)value_).ToFixedPointNumber();
			}
			if (value_.GetType().IsEnum) {
				return (FixedPointNumber)((int)value_);
			}

			switch(Type.GetTypeCode(value_.GetType())) {
				case TypeCode.Boolean:	return (bool)value_ ? FixedPointNumber.One : FixedPointNumber.Zero;
				case TypeCode.Byte: 	return FixedPointNumber.Create((byte)value_);
				case TypeCode.SByte: 	return FixedPointNumber.Create((sbyte)value_);
				case TypeCode.UInt16: 	return FixedPointNumber.Create((ushort)value_);
				case TypeCode.UInt32:	return FixedPointNumber.Create((uint)value_);
				case TypeCode.UInt64:	return FixedPointNumber.Create((long)(ulong)value_);
				case TypeCode.Int16:	return FixedPointNumber.Create((short)value_);
				case TypeCode.Int32:	return FixedPointNumber.Create((int)value_);
				case TypeCode.Int64:	return FixedPointNumber.Create((long)value_);
				case TypeCode.Decimal:	return FixedPointNumber.Create((double)((decimal)value_));
				case TypeCode.Double:	return FixedPointNumber.Create((double)value_);
				case TypeCode.Single:	return FixedPointNumber.Create((double)((float)value_));
			}

			FixedPointNumber parsedValue;
			string valueAsStr = value_.ToString();
			if (FixedPointNumber.TryParse(valueAsStr, out parsedValue)) {
				return parsedValue;
			}

			throw new System.InvalidCastException(string.Format("Cannot convert {0} to FixedPointNumber", value_.GetType().Name));
		}
		#endregion

		#region enums
		public static bool TryParseEnum<TEnum>(this string str, out TEnum value, bool ignoreCase=true) where TEnum : struct, IComparable, IFormattable, IConvertible {
			value = default(TEnum);
			return TryParseEnumOpt(str, ref value, ignoreCase);
		}

		public static bool TryParseEnumOpt<TEnum>(this string str, ref TEnum value, bool ignoreCase=true) where TEnum : struct, IComparable, IFormattable, IConvertible {
			if (string.IsNullOrEmpty(str)) {
				return false;
			}
			
			try {
				value = (TEnum)Enum.Parse(typeof(TEnum), str, ignoreCase);
			}
			catch(System.Exception) {
				return false;
			}
			return true;
			
		}
		#endregion
		
		#region shapes/compass
		public static BitVector32 ToCompassDirections(this ShapeRegion r) {
			var compassDirections = new BitVector32();
			if ((r & ShapeRegion.Above) != 0) {compassDirections.Set(CompassDirection.North, true);}
			if ((r & ShapeRegion.Below) != 0) {compassDirections.Set(CompassDirection.South, true);}
			if ((r & ShapeRegion.Left) != 0) {compassDirections.Set(CompassDirection.West, true);}
			if ((r & ShapeRegion.Right) != 0) {compassDirections.Set(CompassDirection.East, true);}
			return compassDirections;
		}
		#endregion

		#region protos

		public struct BitVector32ProtoEnumerator : IEnumerator<ProtoBase>, IDisposable {
			private BitVector32.StateFilterEnumerator mVectorSetIndices;
			private IList<ProtoBase> mProtos;
			private ProtoBase mCurrent;
			private Type mProtoType;

			public BitVector32ProtoEnumerator(BitVector32 vector, IList<ProtoBase> protos, Type protoType) {
				mVectorSetIndices = vector.SetBitIndices.GetEnumerator();
				mProtos = protos;
				mCurrent = null;
				mProtoType = protoType;
			}
			public ProtoBase Current {
				get {
					return mCurrent;
				}
			}

			object System.Collections.IEnumerator.Current {
				get {
					return this.Current;
				}
			}

			public void Reset() {
				mVectorSetIndices.Reset();
				mCurrent = null;
			}

			public void Dispose() {

			}

			public bool MoveNext() {
				if (!mVectorSetIndices.MoveNext()) {
					return false;
				}
				
				int bitIndex = mVectorSetIndices.Current;
				if (bitIndex >= mProtos.Count) {
					BFDebug.Assert("bitIndex <= mProtos.Count. {0} {1} >= {2}", mProtoType, bitIndex, mProtos.Count);
					return false;
				}

				mCurrent = mProtos[bitIndex];
				return true;
			}
		}

		public struct BitVector64ProtoEnumerator : IEnumerator<ProtoBase>, IDisposable {
			private BitVector64.StateFilterEnumerator mVectorSetIndices;
			private IList<ProtoBase> mProtos;
			private ProtoBase mCurrent;
			private Type mProtoType;

			public BitVector64ProtoEnumerator(BitVector64 vector, IList<ProtoBase> protos, Type protoType) {
				mVectorSetIndices = vector.SetBitIndices.GetEnumerator();
				mProtos = protos;
				mCurrent = null;
				mProtoType = protoType;
			}
			public ProtoBase Current {
				get {
					return mCurrent;
				}
			}

			object System.Collections.IEnumerator.Current {
				get {
					return this.Current;
				}
			}

			public void Reset() {
				mVectorSetIndices.Reset();
				mCurrent = null;
			}

			public void Dispose() {

			}

			public bool MoveNext() {
				if (!mVectorSetIndices.MoveNext()) {
					return false;
				}
				
				int bitIndex = mVectorSetIndices.Current;
				if (bitIndex >= mProtos.Count) {
					BFDebug.Assert("bitIndex <= mProtos.Count. {0} {1} >= {2}", mProtoType, bitIndex, mProtos.Count);
					return false;
				}

				mCurrent = mProtos[bitIndex];
				return true;
			}
		}

		public static EnumeratorWrapper<ProtoBase, BitVector32ProtoEnumerator> GetProtosEnumerator<TProto>(this BitVector32 flags) where TProto : ProtoBase {
			var protos = RTSData.LoadedData.GetProtoInstances<TProto>();
			return new EnumeratorWrapper<ProtoBase, BitVector32ProtoEnumerator>(new BitVector32ProtoEnumerator(flags, protos, typeof(TProto)));
		}

		public static EnumeratorWrapper<ProtoBase, BitVector64ProtoEnumerator> GetProtosEnumerator<TProto>(this BitVector64 flags) where TProto : ProtoBase {
			var protos = RTSData.LoadedData.GetProtoInstances<TProto>();
			return new EnumeratorWrapper<ProtoBase, BitVector64ProtoEnumerator>(new BitVector64ProtoEnumerator(flags, protos, typeof(TProto)));
		}

		public static string ToString<TProto>(this BitVector32 flags, string valueSeperator=",") where TProto : ProtoBase {
			if (flags.Cardinality == 0) {
				return string.Empty;
			}

			if (valueSeperator == null) { valueSeperator = string.Empty; }

			var protos = RTSData.LoadedData.GetProtoInstances<TProto>();
			int numProtos = protos.Count;
			var sb = new StringBuilder();

			foreach (int bitIndex in flags.SetBitIndices) {
				if (bitIndex >= numProtos) {
					BFDebug.Assert("bitIndex <= protos.Count. {0} {1} >= {2}", typeof(TProto), bitIndex, numProtos);
					break;
				}
				if (sb.Length > 0) { sb.Append(valueSeperator); }
				sb.Append(protos[bitIndex].Name);
			}
			return sb.ToString();
		}

		public static string ToString<TProto>(this BitVector64 flags, string valueSeperator=",") where TProto : ProtoBase {
			if (flags.Cardinality == 0) {
				return string.Empty;
			}

			if (valueSeperator == null) { valueSeperator = string.Empty; }

			var protos = RTSData.LoadedData.GetProtoInstances<TProto>();
			int numProtos = protos.Count;
			var sb = new StringBuilder();

			foreach (int bitIndex in flags.SetBitIndices) {
				if (bitIndex >= numProtos) { break; }
				if (bitIndex >= protos.Count) {
					BFDebug.Assert("bitIndex <= protos.Count. {0} {1}", typeof(TProto), bitIndex);
					break;
				}
				if (sb.Length > 0) { sb.Append(valueSeperator); }
				sb.Append(protos[bitIndex].Name);
			}
			return sb.ToString();
		}

		public static IEnumerable<string> ToStrings<TProto>(this BitVector32 flags) where TProto : ProtoBase {
			if (flags.Cardinality == 0) {
				yield break;
			}

			var protos = RTSData.LoadedData.GetProtoInstances<TProto>();
			int maxCountValue = protos.Count;

			foreach (int bitIndex in flags.SetBitIndices) {
				if (bitIndex >= maxCountValue) {
					break;
				}
				if (bitIndex >= protos.Count) {
					BFDebug.Assert("bitIndex <= protos.Count. {0} {1}", typeof(TProto), bitIndex);
					break;
				}
				yield return protos[bitIndex].Name;
			}
		}
		
		public static IEnumerable<string> ToStrings<TProto>(this BitVector64 flags) where TProto : ProtoBase {
			if (flags.Cardinality == 0) {
				yield break;
			}

			var protos = RTSData.LoadedData.GetProtoInstances<TProto>();
			int maxCountValue = protos.Count;

			foreach (int bitIndex in flags.SetBitIndices) {
				if (bitIndex >= maxCountValue) {
					break;
				}
				if (bitIndex >= protos.Count) {
					BFDebug.Assert("bitIndex <= protos.Count. {0} {1}", typeof(TProto), bitIndex);
					break;
				}
				yield return protos[bitIndex].Name;
			}
		}

		#endregion


		public static void RemoveEntriesWithNullProto(this IList<ProtoId> list) {
			for(int i = list.Count-1; i >= 0; --i) {
				if (list[i].Proto == null) {
					list.RemoveAt(i);
				}
			}
		}

		public static void RemoveEntriesWithNullProto(this IList<QuestInstance> list) {
			for(int i = list.Count-1; i >= 0; --i) {
				if (list[i].Proto == null) {
					list.RemoveAt(i);
				}
			}
		}
		#endregion

	}
}
