using System;
using System.Collections.Generic;

namespace EVVONEX.Core {
  /// <summary>
  /// General helpers over enum types.
  /// </summary>
  public static class Extensions {
    /// <summary>
    /// Every member of the enum TEnum, in the order Enum.GetValues gives them (sorted by their
    /// unsigned value). Members sharing a value appear once per name.
    /// </summary>
    public static IEnumerable<TEnum> GetEnumValues<TEnum>()
      where TEnum : struct, IComparable, IFormattable, IConvertible {
      var values = Enum.GetValues(typeof(TEnum));
      var result = new TEnum[values.Length];
      for (int i = 0; i < values.Length; ++i) {
        result[i] = (TEnum)values.GetValue(i);
      }
      return result;
    }
  }
}
