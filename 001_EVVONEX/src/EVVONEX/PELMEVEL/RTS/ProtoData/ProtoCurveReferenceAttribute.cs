using System;
using System.Diagnostics;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {

	/// <summary>
	/// [ProtoCurveReference] can be used to decorate any member that points to a proto.
	/// Its main reason is to avoid importing  all protos into binary, while ensuring that an object's proto attachments remain intact.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)] [Conditional("UNITY_EDITOR")] [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
	public sealed class ProtoCurveReferenceAttribute : ProtoDataReferenceAttribute {
	}
}
