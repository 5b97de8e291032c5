/*
 * Holds a god's display strings, asset paths, linked card, table, tower, level and quest ids,
 * ability lists and resource bonuses, all filled by Load from one binary record. Per-resource rate
 * bonuses live in a private dictionary that only GetBuilderResourceRateBonus reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;


namespace EVVONEX.PELMEVEL.RTS.ProtoData
{

    [ProtoDataCategoryName("god")]
    public sealed class ProtoGod :
        ProtoBase
    {
        //==============================================
        #region (serialized fields)
        public string GodFriendlyName;
        public string GodFriendlyDescription;
        public string GodSmallIcon;
        public string GodLargeIcon;
        public string GodBGColor;
        public string GodOdysseyIcon;
        public string TempleProtoBuildingName;
        public FixedPointNumber OffenseResourcesStolenBonusFraction;
        public string BuilderMusic;
        public string AmbientSound;
        public string ExclusiveCardBadge;
        public ProtoId TempleCardId;
        public ProtoId GrantOnUnlockTableId;
        public ProtoId SignatureGodBattleCardId;
        public ProtoId GodTowerId;
        public List<ProtoId> GodExclusiveCardIds = new List<ProtoId>();
        public List<ProtoId> DefenseAbilities = new List<ProtoId>();
        public List<ProtoId> OffenseAbilities = new List<ProtoId>();
        public ProtoId GodLevels;
        public ProtoId RequiredQuest;
        public string GodChooseSprite;
        public string GodChooseBackerSprite;
        public List<String> GodChooseFlavor = new List<String>();
        public List<String> GodChooseVoice = new List<string>();

        //God's Terrain
        /// <summary>The god specific terrain prefab path</summary>
        public String TerrainPrefab;
        /// <summary>The god specific pve cam to be placed in the scene</summary>
        public String TerrainCamPrefab;
        //The god specific pvp cam to be placed in the scene
        public String TerrainBattleCamPrefab;

        public String VersusBackgroundImage;
        /// <summary>
        /// Keyed with ProtoId.Comparer and filled only by Load; each entry maps a resource id to a
        /// bonus fraction.
        /// </summary>
        Dictionary<ProtoId, FixedPointNumber> mDefenseResourceRateBonusFractions = new Dictionary<ProtoId,FixedPointNumber>(ProtoId.Comparer);

        #endregion

        //==============================================
        #region (deserialized methods)
        public ProtoGod()
            : base()
        { }

        /// <summary>
        /// The stream order differs from declaration order: icons come before GodFriendlyName, and
        /// OffenseResourcesStolenBonusFraction comes near the end. A new field must therefore be
        /// read at its position in the data, not where it is declared.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            GodSmallIcon = reader.ReadString();
            GodLargeIcon = reader.ReadString();
            GodBGColor = reader.ReadString();
            GodOdysseyIcon = reader.ReadString();
            GodFriendlyName = reader.ReadString();
            GodFriendlyDescription = reader.ReadString();
            ExclusiveCardBadge = reader.ReadString();
            TempleCardId = reader.Read<ProtoId>();
            GrantOnUnlockTableId = reader.Read<ProtoId>();
            SignatureGodBattleCardId = reader.Read<ProtoId>();
            GodTowerId = reader.Read<ProtoId>();
            // These three calls discard ReadList's return value, while the two string lists below
            // are assigned from it.
            reader.ReadList(GodExclusiveCardIds);
            reader.ReadList(DefenseAbilities);
            reader.ReadList(OffenseAbilities);
            BuilderMusic = reader.ReadString();
            GodLevels = reader.Read<ProtoId>();
            RequiredQuest = reader.Read<ProtoId>();
            GodChooseFlavor = reader.ReadList(GodChooseFlavor);
            GodChooseSprite = reader.ReadString();
            GodChooseBackerSprite = reader.ReadString();
            GodChooseVoice = reader.ReadList(GodChooseVoice);
            OffenseResourcesStolenBonusFraction = reader.Read<FixedPointNumber>();
            // Each entry is read as a ProtoId key followed by a FixedPointNumber value, using the
            // two lambdas in that order.
            reader.ReadDictionary(r => r.Read<ProtoId>(), r => r.Read<FixedPointNumber>(), mDefenseResourceRateBonusFractions);
            TerrainPrefab = reader.ReadString();
            TerrainCamPrefab = reader.ReadString();
            TerrainBattleCamPrefab = reader.ReadString();
            AmbientSound = reader.ReadString();
            VersusBackgroundImage = reader.ReadString();
        }

        /// <summary>
        /// Returns Zero for a null resource. For a resource with no entry, TryGetValue overwrites
        /// the Zero seed with the type's default value, so a miss yields that default rather than
        /// the explicit Zero.
        /// </summary>
        public FixedPointNumber GetBuilderResourceRateBonus(ProtoResource resource)
        {
            FixedPointNumber bonus = FixedPointNumber.Zero;

            if(resource == null)
            {
                return bonus;
            }

            mDefenseResourceRateBonusFractions.TryGetValue(resource.Id, out bonus);
            return bonus;
        }

        #endregion

    }

    /// <summary>
    /// Uses of this marker stay in the build only when UNITY_EDITOR or
    /// BF_PROTO_RAWDATA_SERIALIZATION is defined.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoGodReferenceAttribute : ProtoDataReferenceAttribute { }
}
