/*
 * Abstract base for the presentation data of placeable objects: icon and visual names, a sound
 * set, optional blob-shadow overrides, and three keyed tables. The tables hold UX component ids,
 * FX prefab names and FX material names. Load reads all of these from a binary stream, and the
 * shadow overrides are present only when shadows are enabled. The lookup methods then resolve keys
 * against the loaded tables, returning false or a caller-given default when a key is absent.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public abstract class ProtoPlaceableUx : ProtoBase
	{
		private Dictionary<string, ProtoId> mUxComponents = new Dictionary<string, ProtoId>();
        public string IconName;
        public string VisualName;
		private Dictionary<string, string> mFxPrefabs = new Dictionary<string, string>();
		private Dictionary<string, string> mFxMaterials = new Dictionary<string, string>();
		private ProtoId mSoundSet;
        public bool UseBlobShadows = false;
        /// <summary>
        /// NegativeOne and MinValue act as "not set" markers, and they remain in place whenever the
        /// loaded data has UseBlobShadows false.
        /// </summary>
        public FixedPointNumber BlobShadowScaleOverride = FixedPointNumber.NegativeOne;
        public FixedPointNumber BlobShadowSurfaceOffsetOverride = FixedPointNumber.MinValue;

		protected ProtoPlaceableUx() : base()
		{
		}

		public Dictionary<string, ProtoId> UxComponents
		{
			get { return this.mUxComponents; }
		}

		public Dictionary<string, string> FxPrefabs
		{
			get { return this.mFxPrefabs; }
		}

		public Dictionary<string, string> FxMaterials
		{
			get { return this.mFxMaterials; }
		}

		public ProtoSoundSet Sounds
		{
			get { return (ProtoSoundSet) this.mSoundSet.Proto; }
		}

        public bool UseBlobShadowSurfaceOffsetOverride
        {
            // Compares against the MinValue marker, so a real offset of exactly MinValue reads as
            // no override.
            get { return this.BlobShadowSurfaceOffsetOverride != FixedPointNumber.MinValue; }
        }

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
            IconName = reader.ReadId();
            VisualName = reader.ReadString();
			this.mSoundSet = reader.Read<ProtoId>();
			this.UseBlobShadows = reader.ReadBoolean();
			// The two override values are in the stream only when the flag is true; reading them
			// unconditionally would shift every later field.
			if(this.UseBlobShadows)
			{
				this.BlobShadowScaleOverride = reader.Read<FixedPointNumber>();
				this.BlobShadowSurfaceOffsetOverride = reader.Read<FixedPointNumber>();
			}
			// This overload fills the existing component dictionary, while the two calls below
			// take out parameters and so assign the FX dictionaries from the reader.
			reader.ReadDictionary(r => r.ReadString(), r => r.Read<ProtoId>(), this.mUxComponents);
			reader.ReadDictionary(out this.mFxPrefabs);
			reader.ReadDictionary(out this.mFxMaterials);
		}

		public bool TryGetUxComponent(string key, out ProtoUxComponent component)
		{
			component = null;
			if (string.IsNullOrEmpty(key))
			{
				return false;
			}
			ProtoId protoId;
			if (!this.UxComponents.TryGetValue(key, out protoId))
			{
				return false;
			}
			// A key whose id resolves to a null proto still returns false, with component left
			// null; a proto of another type makes the cast throw InvalidCastException.
			component = (ProtoUxComponent) protoId.Proto;
			return component != null;
		}

		public string GetFXPrefabName(string key, string defaultName = null)
		{
			string result = 	defaultName;
			// On a miss, TryGetValue overwrites result with null, so defaultName is returned
			// explicitly; a null key throws ArgumentNullException from the dictionary.
			if (this.mFxPrefabs.TryGetValue(key, out result))
			{
				return result;
			}
			return defaultName;
		}
		
		public string GetFXMaterialName(string key, string defaultName = null)
		{
			string result = defaultName;
			if (this.mFxMaterials.TryGetValue(key, out result))
			{
				return result;
			}
			return defaultName;
		}
	}
}
