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
      return (TEnum[])Enum.GetValues(typeof(TEnum));
    }
  }
}
