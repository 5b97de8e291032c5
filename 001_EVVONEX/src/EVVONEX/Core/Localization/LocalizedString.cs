using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System;

namespace EVVONEX.Core.Localization {
  
  public sealed class LocalizedString {
    private const string INVALID = "!!!{0}!!!";
    private const string MISSING_ID = "???{0}???";

    public LocalizedString() {
    }
    public LocalizedString(string invalidString_) {
      _string = invalidString_;
    }
    
    // Static


    /// <summary>
    /// Table sets the look up key and value to lookup.
    /// 
    /// Table: key   = hashed ID of the string to find
    /// </summary>
    public static Dictionary<int, string> Table {
      get { return _string_table_; }
      set { _string_table_ = value; }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with MD5 and keeps only the first four bytes as a little- or
    /// big-endian int per BitConverter, so collisions between distinct keys are possible. Null or
    /// empty input always maps to 0.
    /// </summary>
    public static int ComputeHash(string str, bool useCache = false) {
      if(string.IsNullOrEmpty(str)) {
        return 0;
      }

      // With useCache the result is stored per exact string and the cache never shrinks; calls
      // without useCache neither read nor fill it.
      if(useCache && _hashes.ContainsKey(str)) {
        return _hashes[str];
      }

      var md5 = new MD5CryptoServiceProvider();
      byte[] buffer = Encoding.UTF8.GetBytes(str);
      var hashBytes = md5.ComputeHash(buffer);
      int hash = BitConverter.ToInt32(hashBytes, 0);

      if(useCache) {
        _hashes[str] = hash;
      }

      return hash;
    }


    #region Marking Invalid Strings

    //-  Usage -

    public static bool MarkInvalidStrings = false;


    //- String handling -

    /// <summary>
    /// String representation, or a marker text when no localization is available.
    /// </summary>
    /// <returns>The String which can be used in UI controls or text logs. </returns>
    public override string ToString() {
      // A null _string, as left by the public constructor, shows this marker instead of throwing.
      return _string ?? "!!!NO LOCALIZATION SUPPORT!!!";
    }

    #endregion


    /// <summary>
    /// The string used as a format, filled with the arguments (string.Format), as a new instance.
    /// Example: "{0} gold" with 5 gives "5 gold".
    /// </summary>
    public LocalizedString Format(params object[] args_) {
      return new LocalizedString( string.Format( ToString(), args_ ) );
    }


    #region Operators
    /// <summary>
    /// Concatenation always produces a new instance; a null left operand throws, while a null right
    /// operand converts to null and concatenates as empty.
    /// </summary>
    public static LocalizedString operator +( LocalizedString a_, LocalizedString b_ ) {
        return new LocalizedString( a_.ToString() + (string)b_ );
    }
    public static LocalizedString operator +( LocalizedString loc_, string str_ ) {
        return new LocalizedString( loc_.ToString() + str_ );
    }
    public static LocalizedString operator +( string str_, LocalizedString loc_ ) {
        return new LocalizedString( str_ + loc_.ToString() );
    }

    /// <summary>
    /// Null maps to null here, so the conversion can be applied to unset references.
    /// </summary>
    public static implicit operator string( LocalizedString loc_ ) {
      return loc_ != null ? loc_.ToString() : null;
    }

    public static implicit operator LocalizedString( string str_ ) {
      return new LocalizedString( str_ );
    }
    #endregion

    //- State -
    private string _string;

    //- Static State -
    private static Dictionary<int, string> _string_table_ = new Dictionary<int, string>();
    private static Dictionary<string, int> _hashes = new Dictionary<string, int>();
  }
}
