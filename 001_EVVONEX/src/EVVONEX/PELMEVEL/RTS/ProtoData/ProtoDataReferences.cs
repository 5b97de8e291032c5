using System;
using System.Runtime.CompilerServices;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {

	/// <summary>
	/// This is a member-level hint to the build tools indicating that the target type
	/// is a reference to another proto data object.
	///
	/// This should still be applied to the coresponding ids, as it is also used for validation!
	/// </summary>
	[AttributeUsage(AttributeTargets.Field 
		| AttributeTargets.Property,
		AllowMultiple=false)]
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	[System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
	public sealed class ProtoGridZoneAreaReferenceAttribute : ProtoDataReferenceAttribute {
		/// <summary>
		/// Both Conditional attributes strip these attributes from builds that define neither
		/// symbol.
		/// </summary>
		public ProtoGridZoneAreaReferenceAttribute() : base(typeof(ProtoGridZoneArea)) {
		}
	}

	/// <summary>
	/// This is a member-level hint to the build tools indicating that the target type
	/// is a reference to another proto data object.
	///
	/// This should still be applied to the coresponding ids, as it is also used for validation!
	/// </summary>
	[AttributeUsage(AttributeTargets.Field 
		| AttributeTargets.Property,
		AllowMultiple=false)]
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	[System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
	public sealed class ProtoGridZoneAppReferenceAttribute : ProtoDataReferenceAttribute {
		public ProtoGridZoneAppReferenceAttribute() : base(typeof(ProtoGridZoneApp)) {
		}
	}

	/// <summary>
	/// This is a member-level hint to the build tools indicating that the target type
	/// is a reference to another proto data object.
	///
	/// This should still be applied to the coresponding ids, as it is also used for validation!
	/// </summary>
	[AttributeUsage(AttributeTargets.Field 
		| AttributeTargets.Property,
		AllowMultiple=false)]
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	[System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
	public sealed class ProtoGridZoneReferenceAttribute : ProtoDataReferenceAttribute {
		public ProtoGridZoneReferenceAttribute() : base(typeof(ProtoGridZone)) {
		}
	}
}
