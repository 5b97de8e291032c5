/*
 * Declares field attributes that record which sources (Crf, Json) a proto field may be read from,
 * which one source is authoritative for it, and whether it must hold data in all sources. Every
 * attribute carries Conditional on UNITY_EDITOR and BF_PROTO_RAWDATA_SERIALIZATION, so a use is
 * kept in metadata only when one of those symbols is defined where it is applied. Accepted sources
 * are packed into a BitVector32 with one flag per enum value, and each shortcut subclass builds
 * those flags for a fixed set.
 */
namespace EVVONEX.PELMEVEL.ProtoData {
  using System;
  using System.Diagnostics;

  using EVVONEX.PELMEVEL.ProtoData;
  using EVVONEX.Core.Collections;

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public class ProtoAcceptedSourcesAttribute : Attribute {
    /// <summary>
    /// Leaves AcceptedSourcesFlags at its default value so a derived shortcut can fill it through
    /// the protected setter.
    /// </summary>
    protected ProtoAcceptedSourcesAttribute() { }

    /// <summary>
    /// Each source sets the flag indexed by its enum value. A repeated source sets the same flag
    /// again with no effect, an empty list leaves every flag clear, and a null array throws when
    /// the loop reads it.
    /// </summary>
    public ProtoAcceptedSourcesAttribute(params ProtoAcceptedSource[] sources) {
      var _flags = new BitVector32();

      foreach (var _source in sources) {
        _flags[(int)_source] = true;
      }

      this.AcceptedSourcesFlags = _flags;
    }

    public BitVector32 AcceptedSourcesFlags {
      get;
      protected set;
    }
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAcceptsCrfOnlyAttribute : ProtoAcceptedSourcesAttribute {
    public ProtoAcceptsCrfOnlyAttribute() {
      var _flags = new BitVector32();
      _flags[(int)ProtoAcceptedSource.Crf] = true;

      this.AcceptedSourcesFlags = _flags;
    }
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAcceptsJsonOnlyAttribute : ProtoAcceptedSourcesAttribute {
    public ProtoAcceptsJsonOnlyAttribute() {
      var _flags = new BitVector32();
      _flags[(int)ProtoAcceptedSource.Json] = true;

      this.AcceptedSourcesFlags = _flags;
    }
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAcceptsCrfOrJsonAttribute : ProtoAcceptedSourcesAttribute {
    public ProtoAcceptsCrfOrJsonAttribute() {
      var _flags = new BitVector32();
      // Both flags are set, so either source is accepted.
      _flags[(int)ProtoAcceptedSource.Crf] = true;
      _flags[(int)ProtoAcceptedSource.Json] = true;

      this.AcceptedSourcesFlags = _flags;
    }
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public class ProtoAuthoritySourceAttribute : Attribute {
    /// <summary>
    /// Holds one source rather than a flag set, so a field has exactly one authority.
    /// </summary>
    public ProtoAuthoritySourceAttribute(ProtoAcceptedSource authoritySource) {
      this.AuthoritySource = authoritySource;
    }

    public ProtoAcceptedSource AuthoritySource {
      get;
      private set;
    }
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAuthoritySourceIsCrfAttribute : ProtoAuthoritySourceAttribute {
    public ProtoAuthoritySourceIsCrfAttribute()
      : base(ProtoAcceptedSource.Crf) {
    }
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAuthoritySourceIsJsonAttribute : ProtoAuthoritySourceAttribute {
    public ProtoAuthoritySourceIsJsonAttribute()
      : base(ProtoAcceptedSource.Json) {
    }
  }

  // Has no members, so only its presence on a field carries meaning.
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  [Conditional("UNITY_EDITOR")]
  [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
#pragma warning disable CS0660, CS0661
  public class ProtoRequiresDataInAllSourcesAttribute : Attribute { }
#pragma warning restore CS0660, CS0661
}
