using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace EVVONEX.Core {

// A public enumerator wrapper that can be passed to public APIs.
public struct EnumeratorWrapper<T> : System.Collections.Generic.IEnumerable<T> {
 private readonly System.Collections.Generic.IEnumerator<T> mEnumerator;

 public EnumeratorWrapper(System.Collections.Generic.IEnumerator<T> enumerator) {
  this.mEnumerator = enumerator;
 }

 public EnumeratorWrapper(System.Collections.Generic.IEnumerable<T> enumerable) {
  // The enumerable's enumerator is obtained here, at construction, not when enumeration begins.
  this.mEnumerator = enumerable.GetEnumerator();
 }

 public System.Collections.Generic.IEnumerator<T> GetEnumerator() {
  // The same enumerator instance is returned on every call, so this wrapper can be enumerated only
  // once; a second foreach continues from where the first stopped.
  return this.mEnumerator;
 }

 System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
  return this.mEnumerator;
 }
}

// A public enumerator wrapper that returns the passed in type. Useful for making public any of:
// Dictionary<K,V>.ValueCollection.Enumerator, Dictionary<K,V>.KeyCollection.Enumerator.
public struct EnumeratorWrapper<T, TEnumerator> : System.Collections.Generic.IEnumerable<T> where TEnumerator : struct, System.Collections.Generic.IEnumerator<T> {
 private readonly TEnumerator mEnumerator;

 public EnumeratorWrapper(TEnumerator /*by-value*/ enumerator) {
  this.mEnumerator = enumerator;
 }

 public TEnumerator GetEnumerator() {
  // Returning the struct type lets foreach bind to it without boxing. Each call copies the stored
  // value, so every enumeration starts from the state captured at construction.
  return this.mEnumerator;
 }

  System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() {
      // Casting to the interface boxes the struct, and the enumeration then advances the boxed
      // copy only.
      return (System.Collections.Generic.IEnumerator<T>)this.mEnumerator;
  }

 System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
  return (System.Collections.IEnumerator)this.mEnumerator;
 }
}

// Mirrors the .NET framework generic methods from
// System.Collections.Generic.List<T> and NGUI.
// To replace:
// Array.IndexOf<T>(T[] array, T value, int startIndex, int count);
// List<T>.Contains<T>(T item);
// List<T>.Remove<T>(T item);
//
// The versions here are the same as the .NET implementation, but
// receive a comparer over which to operate.  This allows them to
// run in environments where Unity is generating optimized code
// for value types.
public static class AotSafe {
 /// <summary>
 /// An implementation of Array.IndexOf<T> that performs elementwise comparisons on value T.
 /// </summary>
 [SuppressMessage("Microsoft.Jump", "CA1062:Validate arguments", Justification = "Explicitly checked and logged.")]
 public static int IndexOf<T>(T[] array, T value,
                 int startIndex, int count,
                 IEqualityComparer<T> comparer) where T : struct {
  // Bad arguments return -1 after the assert, the same value as "not found".
  if (array == null) {
   BFDebug.Assert("array != null");
   return -1;
  }

  if (comparer == null) {
   BFDebug.Assert("comparer != null");
   return -1;
  }

  // The bounds are checked as startIndex - 1 > upper - count so that startIndex + count is never
  // computed and cannot overflow. For a length 5 array (upper 4), start 3 with count 2 passes and
  // scans 3..4, while start 4 with count 2 fails because 3 > 2.
  if ((count < 0) || (startIndex < array.GetLowerBound(0))
   || (startIndex - 1 > array.GetUpperBound(0) - count)) {
   BFDebug.Assert("Arg OOB: array[{0}...{1}], count={2}, start={3}",
    array.GetLowerBound(0), array.GetUpperBound(0), count, startIndex);
   return -1;
  }

  int limit = startIndex + count;
  for (int i = startIndex; i < limit; ++i) {
   if (comparer.Equals(array[i], value)) {
    return i;
   }
  }

  return -1;
 }

 ///<summary> An implementation of IList<T>::IndexOf(T, int, int) with a comparer.</summary>
 public static int IndexOf<T>(IList<T> list, T value,
                 int startIndex, int count,
                 IEqualityComparer<T> comparer) where T : struct {
  if (list == null) {
   BFDebug.Assert("list != null");
   return -1;
  }

  if (comparer == null) {
   BFDebug.Assert("comparer != null");
   return -1;
  }

  // A start equal to Count with count 0 passes and finds nothing.
  if ((count < 0) || (startIndex < 0)
   || (startIndex > list.Count - count)) {
   BFDebug.Assert("Arg OOB: array[{0}...{1}], count={2}, start={3}",
    0, list.Count, count, startIndex);
   return -1;
  }

  int limit = startIndex + count;
  for (int i = startIndex; i < limit; ++i) {
   if (comparer.Equals(list[i], value)) {
    return i;
   }
  }

  return -1;
 }

 ///<summary>Implementation of List<T>::Contains as an extension with a comparer.</summary>
 public static bool Contains<T>(this List<T> list, T item, IEqualityComparer<T> comparer) where T : struct {
  if (list == null) {
   BFDebug.Assert("list != null");
   return false;
  }

  if (comparer == null) {
   BFDebug.Assert("comparer != null");
   return false;
  }

  for (int i = 0; i < list.Count; ++i) {
   if (comparer.Equals(list[i], item)) {
    return true;
   }
  }

  return false;
 }

 ///<summary>Implementation of List<T>::Remove with a comparer.</summary>
 public static bool Remove<T>(this List<T> list, T item, IEqualityComparer<T> comparer) where T : struct {
  if (list == null) {
   return false;
  }

  // A null comparer is asserted inside IndexOf, which then returns -1, so nothing is removed.
  int index = AotSafe.IndexOf(list, item, 0, list.Count, comparer);
  if (index >= 0) {
   // Only the first match is removed.
   list.RemoveAt(index);
   return true;
  }

  return false;
 }
}

// An explicit equality comparer for Guids.
public sealed class GuidEqualityComparer : IEqualityComparer<Guid> {
 public GuidEqualityComparer() {} // Needed to silence the AOT safety check.
 public bool Equals(Guid a, Guid b) {
  return a.Equals(b);
 }

 public int GetHashCode(Guid guid) {
  return guid.GetHashCode();
 }
}

} // namespace EVVONEX.Core
