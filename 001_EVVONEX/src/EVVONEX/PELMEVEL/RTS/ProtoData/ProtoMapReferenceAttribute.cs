/*
 * Declares a data-free attribute that marks a field or property as a reference to a map prototype;
 * its uses are compiled only in editor or raw-data serialization builds.
 */
using System;
using System.Diagnostics;

// ReSharper disable InvokeAsExtensionMethod

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{

    #region Reference
#pragma warning disable 0649

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoMapReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoMapReferenceAttribute()
        {
        }
    }

#pragma warning restore 0649
    #endregion
}
