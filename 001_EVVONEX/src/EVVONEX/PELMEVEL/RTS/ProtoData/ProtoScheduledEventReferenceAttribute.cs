/*
 * Marks a field or property as referencing a scheduled-event proto. Uses of it are kept only when
 * UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION is defined.
 */
using System;
using System.Diagnostics;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [AttributeUsage((AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoScheduledEventReferenceAttribute : ProtoDataReferenceAttribute
    {
    }
}
