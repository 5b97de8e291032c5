using System.Collections.Generic;
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
   [ProtoDataCategoryName("damage_categories")]
   public sealed class ProtoDamageCategory : ProtoBase
   {
      public string DisplayName = string.Empty;

      public ProtoDamageCategory() { }

      public override void Load(System.IO.BinaryReader reader)
      {
         base.Load(reader);
         // Field order here must match the data file: base fields first, then the display name.
         this.DisplayName = reader.ReadStringOrEmpty();
      }
   }

   [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property, AllowMultiple = false),
      System.Diagnostics.Conditional("UNITY_EDITOR"),
      System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
   public sealed class ProtoDamageCategoryReferenceAttribute : ProtoDataReferenceAttribute
   {
      public ProtoDamageCategoryReferenceAttribute() { }
   }
}

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
   [ProtoDataCategoryName("damage_keywords")]
   public sealed class ProtoDamageKeyword : ProtoBase
   {
      public bool IsDistinct;
      public string DisplayName = string.Empty;

      /// <summary>
      /// Keyword indices are bit positions in a 32-bit mask, so only the first 32 keywords can be
      /// represented.
      /// </summary>
      public const int cMaxKeywords = 32;

      public ProtoDamageKeyword() { }
      
      /// <summary>
      /// Returns -1 for null or for an index of 32 or more; callers must check it before shifting,
      /// since a negative shift would set a wrong bit.
      /// </summary>
      public static int GetKeywordBitIndex(ProtoId dmgKeywordId)
      {
         if (dmgKeywordId.IsNull)
         {
            return -1;
         }

         var index = dmgKeywordId.Index;
         if (index < 0 || index >= cMaxKeywords)
         {
            return -1;
         }
         return index;
      }

      public int KeywordBitIndex
      {
         get
         {
            return GetKeywordBitIndex(Id);
         }
      }

      public override void Load(System.IO.BinaryReader reader)
      {
         base.Load(reader);
         // Reads IsDistinct before DisplayName; swapping them would misread every later byte.
         this.IsDistinct = reader.ReadBoolean();
         this.DisplayName = reader.ReadStringOrEmpty();
      }
   }

   [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property, AllowMultiple = false),
      System.Diagnostics.Conditional("UNITY_EDITOR"),
      System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
   public sealed class ProtoDamageKeywordReferenceAttribute : ProtoDataReferenceAttribute
   {
      public ProtoDamageKeywordReferenceAttribute() { }
   }
}

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
   [ProtoDataCategoryName("damage_matrix")]
   public sealed class ProtoDamageTable : ProtoBase
   {
      public ProtoDamageType DamageType;
      public DamageKeywordToModifierTable Damages = new DamageKeywordToModifierTable();

      public ProtoDamageTable() { }

      public bool IsInvalid
      {
         get
         {
            return (this.DamageType == null);
         }
      }

      public override void Load(System.IO.BinaryReader reader)
      {
         base.Load(reader);
         // When the damage type reference is missing, the table body is not read at all, so the
         // data file must omit it in that case too.
         reader.ReadProtoRef<ProtoDamageType>(out DamageType);
         if (this.IsInvalid)
         {
            return;
         }
         this.Damages.Load(reader);
         // Marked read-only after loading so shared game data is not changed at runtime.
         this.Damages.IsReadOnly = true;
      }
   }

   [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property, AllowMultiple = false),
      System.Diagnostics.Conditional("UNITY_EDITOR"),
      System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
   public sealed class ProtoDamageTableReferenceAttribute : ProtoDataReferenceAttribute
   {
      public ProtoDamageTableReferenceAttribute() { }
   }
}

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
   [ProtoDataCategoryName("damage_types")]
   public sealed class ProtoDamageType : ProtoBase
   {
      /// <summary>
      /// Type indices share the 32-bit mask limit; a type at index 32 or above gets bit index -1.
      /// </summary>
      public const int cMaxTypes = 32;

      public ProtoDamageTable DamageTable;
      private ProtoId mCategoryId = ProtoId.Null;

      public ProtoDamageType() { }

      public static int GetTypeBitIndex(ProtoId dmgTypeId)
      {
         if (dmgTypeId.IsNull)
         {
            return -1;
         }

         var index = dmgTypeId.Index;
         if (index < 0 || index >= cMaxTypes)
         {
            return -1;
         }
         return index;
      }

      public int TypeBitIndex
      {
         get
         {
            return GetTypeBitIndex(Id);
         }
      }

      public ProtoDamageCategory Category
      {
         get
         {
            // Returns null when there is no category; check HasCategory first. The cast throws if
            // the ID points at another record kind.
            return (ProtoDamageCategory)mCategoryId.Proto;
         }
      }

      public bool HasCategory => mCategoryId.IsNotNull;

      public override void Load(System.IO.BinaryReader reader)
      {
         base.Load(reader);
         // The category is kept as an ID and resolved on each access, while the damage table is
         // resolved to an instance at load time.
         mCategoryId = reader.Read<ProtoId>();
         reader.ReadProtoRef<ProtoDamageTable>(out DamageTable);
      }
   }

   [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property, AllowMultiple = false),
      System.Diagnostics.Conditional("UNITY_EDITOR"),
      System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
   public sealed class ProtoDamageTypeReferenceAttribute : ProtoDataReferenceAttribute
   {
      public ProtoDamageTypeReferenceAttribute() { }
   }
}

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Linq;
   using EVVONEX.Core.Collections;
   using EVVONEX.Core.Math;
   using EVVONEX.Core.Time;

   public sealed class ProtoAvengeGlobals
   {
      public FixedPointNumber PercentResourcesToAvenger;  // Avenger gets X percent of the losers resources if the avenger wins
      public FixedPointNumber PercentResourcesToAvenged;  // Avenged get X percent back if they win
      public FixedPointNumber ResourceToSocialConversion; // How many resources the avenger needs to spend per social request

      public ProtoAvengeGlobals() { }

      /// <summary>
      /// The three values are read in declaration order; the file must store them in the same
      /// order.
      /// </summary>
      public void Load(System.IO.BinaryReader reader)
      {
         this.PercentResourcesToAvenger = reader.Read<FixedPointNumber>();
         this.PercentResourcesToAvenged = reader.Read<FixedPointNumber>();
         this.ResourceToSocialConversion = reader.Read<FixedPointNumber>();
      }
   }

   public sealed class ProtoBattleGlobals
   {
      /// <summary>
      /// The timed mana will be a multiple of the unspent mana.
      /// </summary>
      public FixedPointNumber TimedManaMultiplier;
      /// <summary>
      /// Percent of maximum mana abilities gain from timed mana.
      /// </summary>
      public FixedPointNumber TimedManaPercent;
      /// <summary>
      /// How frequiently to add timed mana for abilities.
      /// </summary>
      public FixedPointNumber TimePerAddMana;
      /// <summary>
      /// How much to add as timed mana for abilities.
      /// </summary>
      public FixedPointNumber ManaToAdd;
      /// <summary>
      /// How long do units sit on the floor before getting up after a knockback
      /// </summary>
      public FixedPointNumber KnockbackGetupTime;
      /// <summary>
      /// Default length of a battle frame.
      /// </summary>
      public TimeSpan FrameTimeDelta = TimeSpan.FromMilliseconds(100);
      /// <summary>
      /// How long units may stay idle before the battle ends.
      /// </summary>
      public TimeSpan EndGameDueToIdleUnitsTime = TimeUtils.FromSeconds(10);
      /// <summary>
      /// Log level for entire battle update.
      /// </summary>
      public EVVONEX.Core.TimedMetricTracker.LogLevels LogLevelForSharedUpdate = EVVONEX.Core.TimedMetricTracker.LogLevels.Normal;
      /// <summary>
      /// Units will try to attack their adjacent units when inside this radius.
      /// </summary>
      public FixedPointNumber AdjacentPerceptionRange = FixedPointNumber.Two;
      /// <summary>
      /// Default cooldown for abilities.
      /// </summary>
      public FixedPointNumber DefaultCooldown = FixedPointNumber.Five;
      /// <summary>
      /// Amount of cooldown time left before showing the cooldown widget.
      /// </summary>
      public FixedPointNumber SecondsToStartShowingCooldownWidget = FixedPointNumber.Zero;
      /// <summary>
      /// Maximum number of consumables allowed per battle.
      /// </summary>
      public int MaxConsumablesAllowedInBattle = 3;
      /// <summary>
      /// Length of deploy zone.
      /// </summary>
      public int DeployZoneWidth = 4;
      /// <summary>
      /// Buffer from building to deploy zone. (shorter distance has better input detection)
      /// </summary>
      public int DeployZoneBuildingBuffer = 8;
      /// <summary>
      /// Length of time to wait before the battle start automatically when all units are deployed.
      /// </summary>
      public FixedPointNumber SecondsToAutoBattleStart = FixedPointNumber.Five;
      /// <summary>
      /// Loot effects remain on screen for this many seconds at a minimum.
      /// </summary>
      public TimeSpan SecondsPerLootEffect = TimeSpan.FromSeconds(2.0);
      /// <summary>
      /// Seconds left in a battle below which the time-remaining warning starts. Not in the data
      /// file.
      /// </summary>
      public int CoolDownTimerTriggerBySeconds = 30;

      /// <summary>
      /// Collection of game speeds to apply in battle, based on powers of two.
      /// </summary>
      public ProtoGameSpeeds GameSpeeds = new ProtoGameSpeeds();
      /// <summary>
      /// Collection of game speeds to apply in replay, based on powers of two.
      /// </summary>
      public ProtoGameSpeeds ReplayGameSpeeds = new ProtoGameSpeeds();

      public List<ProtoEloData> EloData = new List<ProtoEloData>();

      /// <summary>
      /// Passive VFX are applied based on the time span, this controls how frequently we check to add ours.
      /// </summary>
      public TimeSpan PassiveVFXPerSecond = TimeSpan.FromSeconds(1.0);

      public ProtoBattleGlobals() { }

      /// <summary>
      /// The read order differs from the declaration order and must match the file exactly. Field
      /// initializers are only defaults for values that are never loaded.
      /// </summary>
      public void Load(System.IO.BinaryReader reader)
      {
         this.EndGameDueToIdleUnitsTime = reader.ReadTimeSpan();
         this.TimedManaPercent = reader.Read<FixedPointNumber>();
         this.TimedManaMultiplier = reader.Read<FixedPointNumber>();
         this.DefaultCooldown = reader.Read<FixedPointNumber>();
         this.MaxConsumablesAllowedInBattle = reader.Read7BitEncodedInt32();
         this.KnockbackGetupTime = reader.Read<FixedPointNumber>();
         this.TimePerAddMana = reader.Read<FixedPointNumber>();
         this.ManaToAdd = reader.Read<FixedPointNumber>();

         this.DeployZoneWidth = reader.Read7BitEncodedInt32();
         this.DeployZoneBuildingBuffer = reader.Read7BitEncodedInt32();
         this.SecondsToAutoBattleStart = reader.Read<FixedPointNumber>();
         this.AdjacentPerceptionRange = reader.Read<FixedPointNumber>();
         this.SecondsToStartShowingCooldownWidget = reader.Read<FixedPointNumber>();

         this.SecondsPerLootEffect = reader.ReadTimeSpan();
         this.PassiveVFXPerSecond = reader.ReadTimeSpan();

         this.GameSpeeds.Load(reader);
         this.ReplayGameSpeeds.Load(reader);
         // ReadList is handed the existing list, and its result replaces the field.
         this.EloData = reader.ReadList<ProtoEloData>(EloData);
      }

      public class ProtoEloData : IStreamSerializable
      {
         public FixedPointNumber DestructionPercent;
         public FixedPointNumber K;
         public bool AttackerWins;

         public void Save(BinaryWriter writer)
         {
            writer.Write<FixedPointNumber>(DestructionPercent);
            writer.Write<FixedPointNumber>(K);
            writer.Write(AttackerWins);
         }

         public void Load(BinaryReader reader)
         {
            DestructionPercent = reader.Read<FixedPointNumber>();
            K = reader.Read<FixedPointNumber>();
            AttackerWins = reader.ReadBoolean();
         }
      }
   }

   [ProtoDataCategoryName("globals")]
   public sealed class ProtoGlobals : ProtoBase
   {
      public int ShareVersion;

      /// <summary>
      /// One bit per UnityLogType value, indexed by its numeric value, for example bit 2 for
      /// Warning.
      /// </summary>
      private BitVector32 mRecordedUnityLogTypes;
      public int RecordedUnityLogsBufferMaxCount = 50;
      public enum UnityLogType
      {
         Error = 0,
         Assert = 1,
         Warning = 2,
         Log = 3,
         Exception = 4,
         cMaxCount,
      }

      /// <summary>
      /// Networking globals.
      /// </summary>
      public ProtoNetworkingGlobals Networking = new ProtoNetworkingGlobals();
      /// <summary>
      /// Pathfinding globals.
      /// </summary>
      public ProtoPathFindingGlobals PathFinding = new ProtoPathFindingGlobals();
      /// <summary>
      /// Social globals.
      /// </summary>
      public ProtoSocialGlobals Social = new ProtoSocialGlobals();
      /// <summary>
      /// World manager globals.
      /// </summary>
      public ProtoWorldManagerGlobals WorldManager = new ProtoWorldManagerGlobals();
      /// <summary>
      /// Unit globals.
      /// </summary>
      public ProtoUnitGlobals Units = new ProtoUnitGlobals();
      /// <summary>
      /// Battle globals.
      /// </summary>
      public ProtoBattleGlobals Battle = new ProtoBattleGlobals();
      /// <summary>
      /// Avenge globals.
      /// </summary>
      public ProtoAvengeGlobals Avenge = new ProtoAvengeGlobals();
      /// <summary>
      /// Rendering globals.
      /// </summary>
      public ProtoRenderGlobals Rendering = new ProtoRenderGlobals();
      /// <summary>
      /// StatObject globals.
      /// </summary>
      public ProtoStatObjectMap StatObjectMap = new ProtoStatObjectMap();
      /// <summary>
      /// Collection of Homeworld system IDs that belong to the game client.
      /// </summary>
      public ProtoMap HomeworldMap;

      /// <summary>
      /// The default speeds available to change while debugging or when the production cheats is flagged.
      /// </summary>
      public ProtoGameSpeeds DebugGameSpeeds = new ProtoGameSpeeds();
      /// <summary>
      /// Default cache size for tracking logs when viewing the log device.
      /// </summary>
      public int DebugDeviceOutputMaxLines = 80;

      public ProtoPlayerRank PlayerRank1;
      public ProtoGuildWar GuildWar = null;

      public List<Vec2i16> StartingCityExpansions = new List<Vec2i16>();
      public List<Vec2i16> StartingCityFringeExpansions = new List<Vec2i16>();

      public List<FixedPointNumber> InteriorWallGoldCost = new List<FixedPointNumber>();

      public List<FixedPointNumber> InteriorWallWoodCost = new List<FixedPointNumber>();

      public ProtoId FlareAbilityId = ProtoId.Null;

      public FixedPointNumber ReuseFriendCardCost = FixedPointNumber.Zero;

      public int DailyRewardResetHour = 3;

      public int CitizenCount = 5;

      public FixedPointNumber PercentOverageAutoLevel = FixedPointNumber.Ten;

      public int DurabilityRecoveryRate = 3600; // Amount of cards per second that recover.

      public int FoodRecoveryPeriod = 10; // Number of minutes until the world unit food increases at the rate below. number is in game minutes, so its "warped" time
      public int MaxHarvestableSpawns = 6;
      public int MaxDaysToKeepAttackRecord = 14;
      public int MaxAttackRecordsToKeep = 50;
      public FixedPointNumber FoodRecoveryAmount;

      public int CitizenWorkTime = 5;

      /// <summary>
      /// Maximum number of reward chests.
      /// </summary>
      public int RewardChestsLimit = 4;

      /// <summary>
      /// How long it takes for a reward chest to be opened.
      /// </summary>
      public TimeSpan RewardChestUnlockTime = TimeUtils.FromSeconds(3 * 60 * 60);

      /// <summary>
      /// Time between a complete card refresh.
      /// </summary>
      public TimeSpan BattleRefreshTime = TimeUtils.FromSeconds(3 * 60 * 60);
      public int DaysInCalendarReward;

      /// <summary>
      /// Default rewards for opening chests.
      /// </summary>
      public ProtoRandomTable RewardChestTable;

      /// <summary>
      /// Default rewards for defending
      /// </summary>
      public ProtoRandomTable DefenseRewardChest;

      /// <summary>
      /// Price of the defense chest.
      /// </summary>
      public int DefenseChestCost = 5;

      /// <summary>
      /// The max amount of resource stored for defense chest
      /// </summary>
      public int DefenseChestResourceLimit = 5;

      public int UnsocketCost;

      public ProtoResource DefenseChestResource;
      private ProtoId mCardSellResource;
      public ProtoResource CardSellResource;

      public string StarUpHintText = string.Empty;

      public string PromoteHintText = string.Empty;

      public string LevelUpHintText = string.Empty;

      public int FuseBuilderWoodCost = 10;

      public int FuseBattleGoldCost = 10;

      public int FuseBuilderStarupWoodCost = 100;

      public int FuseBattleStarupGoldCost = 100;

      public int DefenseWonReward = 1;

      public FixedPointNumber CardFuseSameRaritySkillXPMultiplier = FixedPointNumber.One;
      
      public FixedPointNumber SkillCardFuseSameRaritySkillXPMultiplier = FixedPointNumber.One;

      public FixedPointNumber DuplicateDifferentStarSkillXPMultiplier = FixedPointNumber.One;

      public FixedPointNumber DuplicateSameStarSkillXPMultiplier = FixedPointNumber.One;

      public FixedPointNumber SameCardXPBonus = FixedPointNumber.Zero;

      public FixedPointNumber SameTypeXPMultiplier
      {
         get
         {
            // The bonus is a percentage, for example a SameCardXPBonus of 25 gives 1 + 25 / 100 =
            // 1.25.
            return FixedPointNumber.One + this.SameCardXPBonus / FixedPointNumber.OneHundred;
         }
      }

      public FixedPointNumber PerXPCost = FixedPointNumber.Zero;

      public int MaxStarLevels
      {
         get
         {
            return this.mStarLevels.Count;
         }
      }

      private List<ProtoStarLevel> mStarLevels = new List<ProtoStarLevel>();

      public ProtoGlobals() { }

      /// <summary>
      /// The file layout is fixed by this sequence: base fields, then scalars, references, lists,
      /// then the nested globals in the order Networking through StatObjectMap, then the trailing
      /// settings. Any insertion must be made at the same place in the writer.
      /// </summary>
      public override void Load(System.IO.BinaryReader reader)
      {
         base.Load(reader);

         this.ShareVersion = reader.ReadPositiveInt32();
         this.mRecordedUnityLogTypes = reader.Read<BitVector32>();
         this.RecordedUnityLogsBufferMaxCount = reader.ReadPositiveInt32();

         this.DebugGameSpeeds.Load(reader);
         this.DebugDeviceOutputMaxLines = reader.ReadPositiveInt32();

         reader.ReadProtoRef<ProtoMap>(out this.HomeworldMap);
         reader.ReadProtoRef<ProtoPlayerRank>(out this.PlayerRank1);
         reader.ReadProtoRef<ProtoGuildWar>(out this.GuildWar);

         this.FlareAbilityId = reader.Read<ProtoId>();
         this.MaxHarvestableSpawns = reader.Read7BitEncodedInt32();
         this.MaxDaysToKeepAttackRecord = reader.Read7BitEncodedInt32();
         this.MaxAttackRecordsToKeep = reader.Read7BitEncodedInt32();
         this.CitizenWorkTime = reader.Read7BitEncodedInt32();

         // Read as unsigned and cast to int, so a value above int.MaxValue would become negative.
         this.RewardChestsLimit = (int)reader.Read7BitEncodedUInt32();
         this.RewardChestUnlockTime = reader.ReadGameTime();
         this.BattleRefreshTime = reader.ReadGameTime();

         reader.ReadProtoRef<ProtoRandomTable>(out this.RewardChestTable);
         reader.ReadProtoRef<ProtoRandomTable>(out this.DefenseRewardChest);
         reader.ReadProtoRef<ProtoResource>(out this.DefenseChestResource);
         this.DefenseChestResourceLimit = reader.Read7BitEncodedInt32();
         this.DefenseChestCost = reader.Read7BitEncodedInt32();
         this.DefenseWonReward = reader.Read7BitEncodedInt32();

         this.DaysInCalendarReward = reader.Read7BitEncodedInt32();
         this.UnsocketCost = reader.Read7BitEncodedInt32();

         this.DurabilityRecoveryRate = reader.Read7BitEncodedInt32();
         this.FoodRecoveryPeriod = reader.Read7BitEncodedInt32();
         this.FoodRecoveryAmount = reader.Read<FixedPointNumber>();

         this.FuseBuilderWoodCost = reader.Read7BitEncodedInt32();
         this.FuseBattleGoldCost = reader.Read7BitEncodedInt32();
         this.FuseBuilderStarupWoodCost = reader.Read7BitEncodedInt32();
         this.FuseBattleStarupGoldCost = reader.Read7BitEncodedInt32();
         this.CardFuseSameRaritySkillXPMultiplier = reader.Read<FixedPointNumber>();
         this.SkillCardFuseSameRaritySkillXPMultiplier = reader.Read<FixedPointNumber>();
         this.DuplicateDifferentStarSkillXPMultiplier = reader.Read<FixedPointNumber>();
         this.DuplicateSameStarSkillXPMultiplier = reader.Read<FixedPointNumber>();
         this.SameCardXPBonus = reader.Read<FixedPointNumber>();

         // The star level list is filled in place rather than replaced.
         reader.ReadList(this.mStarLevels);

         this.InteriorWallGoldCost = reader.ReadList(this.InteriorWallGoldCost);
         this.InteriorWallWoodCost = reader.ReadList(this.InteriorWallWoodCost);

         this.Networking.Load(reader);
         this.PathFinding.Load(reader);
         this.Social.Load(reader);
         this.WorldManager.Load(reader);
         this.Units.Load(reader);
         this.Battle.Load(reader);
         this.Avenge.Load(reader);
         this.Rendering.Load(reader);
         this.StatObjectMap.Load(reader);

         this.StartingCityExpansions = reader.ReadList(this.StartingCityExpansions);
         this.StartingCityFringeExpansions = reader.ReadList(this.StartingCityFringeExpansions);
         this.ReuseFriendCardCost = reader.Read<FixedPointNumber>();
         this.DailyRewardResetHour = reader.Read7BitEncodedInt32();
         this.PercentOverageAutoLevel = reader.Read<FixedPointNumber>();
         // The resource is resolved directly into CardSellResource; the private mCardSellResource
         // ID is not set by this load.
         this.CardSellResource = reader.ReadProtoRef<ProtoResource>();
         // Unlike the display names above, these use ReadString and are not given an empty
         // default.
         this.StarUpHintText = reader.ReadString();
         this.PromoteHintText = reader.ReadString();
         this.LevelUpHintText = reader.ReadString();
         this.CitizenCount = reader.Read7BitEncodedInt32();
         this.PerXPCost = reader.Read<FixedPointNumber>();
      }

      public bool IsLogTypeRecorded(UnityLogType logType)
      {
         // The enum value is passed straight through as the index into the bit vector; cMaxCount
         // is not a log type.
         return this.mRecordedUnityLogTypes[(int)logType];
      }

      /// <summary>
      /// Star levels are 1-based: level 1 maps to element 0; zero, negative or too-high levels
      /// return null.
      /// </summary>
      public ProtoStarLevel GetStarLevel(int level)
      {
         int i = level - 1;
         if (i < 0 || i >= this.mStarLevels.Count)
         {
            return null;
         }
         return this.mStarLevels[i];
      }

      /// <summary>
      /// On failure the bonus is set to zero, so callers may use it without checking the result.
      /// </summary>
      public bool TryGetUnitStarBonus(int level, out FixedPointNumber modifierBonus)
      {
         var starLevel = this.GetStarLevel(level);
         if (starLevel == null)
         {
            modifierBonus = FixedPointNumber.Zero;
            return false;
         }
         modifierBonus = starLevel.StatBonus;
         return true;
      }
   }
}
