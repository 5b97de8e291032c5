/*
 * Declares marker attributes for proto data classes and members. They give a class a category
 * name, extra category aliases, an ignore flag, a flag that allows its raw data to be regenerated,
 * and tags for members that refer to other proto data or to assets. The last three are
 * Conditional, so their uses appear in a build only when UNITY_EDITOR or
 * BF_PROTO_RAWDATA_SERIALIZATION is defined.
 */
using System;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
  public sealed class ProtoDataCategoryNameAttribute : Attribute
  {
    public ProtoDataCategoryNameAttribute(string name)
    {
      Name = name;
    }

    /// <summary>
    /// The private setter means the name is fixed once the constructor runs.
    /// </summary>
    public string Name { get; private set; }
  }

  /// <summary>
  /// AllowMultiple lets one class carry several aliases, unlike the single category name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class ProtoDataCategoryAliasAttribute : Attribute
  {
    public ProtoDataCategoryAliasAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  public sealed class ProtoIgnoredAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  [System.Diagnostics.Conditional("UNITY_EDITOR")]
  [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoCanRegenerateRawDataAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  [System.Diagnostics.Conditional("UNITY_EDITOR")]
  [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public class ProtoDataReferenceAttribute : Attribute
  {
    /// <summary>
    /// Neither constructor stores its argument, so the referenced type cannot be read back from an
    /// instance, only from the attribute's constructor arguments in metadata.
    /// </summary>
    public ProtoDataReferenceAttribute()
    {
    }

    /// <summary>
    /// Names the proto type the marked member refers to.
    /// </summary>
    public ProtoDataReferenceAttribute(Type referencedProtoType)
    {
    }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  [System.Diagnostics.Conditional("UNITY_EDITOR")]
  [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public class ProtoAssetReferenceAttribute : Attribute
  {
  }
} // namespace EVVONEX.PELMEVEL.RTS.ProtoData
