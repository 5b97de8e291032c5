/*
 * Defines the loaded form of an ability and the lookups battle code makes on it, plus its
 * targeting-priority rule and effect-tag lookup. Load reads every field in one fixed stream order
 * and fills the effect, precondition and priority lists that the constructor creates. Queries mix
 * stored values with fallbacks: an unset cooldown or cast time comes from the unit, zero damage
 * comes from the card, and target priority is the best ProtoAbilityTargetingPriority entry whose
 * PassesFilter accepts the target. FindClosestDeployPos spirals over the grid to move a deploy
 * point onto a landing cell.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using System;
using System.IO;
using System.Collections.Generic;


namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
  [ProtoDataCategoryName("abilities")]
  public sealed class ProtoAbility : ProtoBase, IProtoAssociatedWithCard
  {
    /// <summary>
    /// Each member's ordinal is its bit index in mFlags, which Load reads as one BitVector32, so
    /// inserting or reordering members changes how loaded data is read.
    /// </summary>
    private enum AbilityFlags
    {
      OnlyForSkillHacks,
      CanAlsoUseForSkillHacks,

      SelectRandomTarget,
      CanAttackOpposingTeam,
      CanAttackWalls,
    }

    public ProtoAbility()
    {
      // Load passes these lists to ReadList as targets, so they must exist before it runs.
      Effects = new List<ProtoAbilityEffect>();
      Preconditions = new List<ProtoAbilityPrecondition>();
      TargetPriorities = new List<ProtoAbilityTargetingPriority>();

      WallsTargetPriority = FixedPointNumber.MinValue;
    }

    // -- ProtoAbility.AbilityFlags -----------------------------
    private BitVector32 mFlags;
    public bool OnlyForSkillHacks
    {
      get { return mFlags[(int)AbilityFlags.OnlyForSkillHacks]; }
      private set { mFlags[(int)AbilityFlags.OnlyForSkillHacks] = value; }
    }
    public bool CanAlsoUseForSkillHacks
    {
      get { return mFlags[(int)AbilityFlags.CanAlsoUseForSkillHacks]; }
      private set { mFlags[(int)AbilityFlags.CanAlsoUseForSkillHacks] = value; }
    }
    public bool SelectRandomTarget
    {
      get { return mFlags[(int)AbilityFlags.SelectRandomTarget]; }
      private set { mFlags[(int)AbilityFlags.SelectRandomTarget] = value; }
    }
    public bool CanAttackOpposingTeam
    {
      get { return mFlags[(int)AbilityFlags.CanAttackOpposingTeam]; }
      private set { mFlags[(int)AbilityFlags.CanAttackOpposingTeam] = value; }
    }
    private bool CanAttackWallsFlag
    {
      get { return mFlags[(int)AbilityFlags.CanAttackWalls]; }
      set { mFlags[(int)AbilityFlags.CanAttackWalls] = value; }
    }
    public ProtoCard AssociatedProtoCard { get; set; }
    public RandomChanceData Chance = RandomChanceData.One;
    public int Stars = 1;

    public TargetingPrioritySortOrder SortOrder;

    public int ActivationCost = 0;  // In action points
    /// <summary>
    /// -1 means the ability sets no cooldown of its own; GetCooldown then substitutes the unit's
    /// BaseAttackSpeed when a unit is given.
    /// </summary>
    private FixedPointNumber mCooldown = FixedPointNumber.NegativeOne;
    /// <summary>
    /// Zero by default; a stored -1 makes GetCastTime use the unit's CastTime when a unit is given.
    /// </summary>
    private FixedPointNumber mCastTime = FixedPointNumber.Zero;
    public FixedPointNumber Duration = FixedPointNumber.Zero; // -1 means infinite.  > 0 means set deathTime on something.  0 means instantaneous.
    public List<ProtoAbilityEffect> Effects { get; private set; }
    public List<ProtoAbilityPrecondition> Preconditions { get; private set; }
    public List<ProtoAbilityTargetingPriority> TargetPriorities { get; private set; }
    public FixedPointNumber WallsTargetPriority { get; private set; }
    public bool FindNewTarget = false;  // Recompute target automatically when we're out of range.
    public bool NearTargetsOnly = false;  // Assumes we're centered around a target, and will check targets after quadtree hits
    public bool CenterAroundSource = false; // Assumes we're centered around the SourceOf - Only used for attachable
    public FixedPointNumber MinRange = FixedPointNumber.Zero;  // These have to match ranges used in units, so an ability can only have one range remember... 
    public FixedPointNumber MaxRange = FixedPointNumber.NegativeOne;
    public FixedPointNumber ClickRange = FixedPointNumber.Zero;
    private BitVector32 mUserAbilityTargetRestrictionFlags;
    private BitVector32 mUserAbilityAreaRestrictionFlags;
    public FixedPointNumber ProjectileSpeed = FixedPointNumber.Zero;
    /// <summary>
    /// -1 means no root effect; otherwise this is an index into Effects, which Load fills after
    /// reading the index.
    /// </summary>
    private int mRootEffectIndex = -1;
    public ProtoAbilityEffect RootEffect
    {
      get { return mRootEffectIndex != -1 ? Effects[mRootEffectIndex] : null; }
    }

    public BitVector32 UserAbilityTargetRestrictionFlags
    {
      get { return mUserAbilityTargetRestrictionFlags; }
    }
    public BitVector32 UserAbilityAreaRestrictionFlags
    {
      get { return mUserAbilityAreaRestrictionFlags; }
    }
    private ProtoId mUxId;
    private ProtoId mUxIdForMaxLevel;

    private ProtoId mUpgradeToId = ProtoId.Null;
    public ProtoId XPCurveId;

    public int RequiredGodLevel = 1;  // The God (or Overachiever) level this starts allowing us to level up.

    /// <summary>
    /// Lowest possible priority. GetTargetPriorityAdjustment starts from it, and PassesFilter lets
    /// an entry with no tag rules pass only while the running priority still equals it.
    /// </summary>
    public static FixedPointNumber cInitialTargetPriority { get { return FixedPointNumber.MinValue; } }

    public ProtoAbilitySpellUsageData SpellUsage; // Null if not a spell
    private int mNumUses = -1;

    public FixedPointNumber LockGroundTargetTime = FixedPointNumber.NegativeOne;

    public ProtoId UxId { get { return mUxId; } }
    public ProtoId UxIdForMaxLevel { get { return mUxIdForMaxLevel; } }    
    public ProtoId UpgradeToId { get { return mUpgradeToId; } }
    public BitVector32 RelationTypes;  // Use this to filter targets given the relation type
    public bool TargetGround = false;
    public int NumUses { get { return mNumUses; } }

    public BitVector64 UsedEffectTypes;

    public BitVector32 Triggers = new BitVector32();
    /// <summary>
    /// Reports a single trigger, the index that Triggers.NextSetBitIndex(-1) returns, cast to
    /// AbilityTrigger; other set trigger bits are not reflected, and a returned -1 maps to Invalid.
    /// </summary>
    public AbilityTrigger Trigger { get {AbilityTrigger trigger = (AbilityTrigger)Triggers.NextSetBitIndex(-1); return trigger;} }

    public bool IsPersistant { get { return Triggers[(int)AbilityTrigger.OnBattleCreated]; } }
    /// <summary>
    /// True only when both limits differ from their defaults: MinRange is not zero and MaxRange is
    /// not -1.
    /// </summary>
    public bool UsesRangeData { get {return MinRange!=FixedPointNumber.Zero && MaxRange!=FixedPointNumber.NegativeOne;}}

    public ProtoAbility UpgradedFrom;

    public enum AbilityTrigger
    {
      Invalid = -1,
      OnBattleCreated,
      Activate,
      OnUpdate,
      OnSpawn,
      OnDeath,
      OnAnyUnitDeath,
      OnSelfDestruct,
      OnKill,
      OnTakeDamage,
      OnDealDamage,
      OnAttack,
      OnUserActivatedAbility,
      cMaxCount,
    }

    /// <summary>
    /// Reads strictly in stream order, base class first; this order is the data format, so any
    /// change must match whatever writes the stream.
    /// </summary>
    public override void Load(BinaryReader reader)
    {
      base.Load(reader);
      mFlags = reader.Read<BitVector32>();
      Stars = reader.Read7BitEncodedInt32();
      ActivationCost = reader.Read7BitEncodedInt32();
      mRootEffectIndex = reader.ReadNoneOrPositiveInt32();

      Chance = reader.Read<RandomChanceData>();
      mCooldown = reader.Read<FixedPointNumber>();
      mCastTime = reader.Read<FixedPointNumber>();
      Duration = reader.Read<FixedPointNumber>();
      ProjectileSpeed = reader.Read<FixedPointNumber>();
      ClickRange = reader.Read<FixedPointNumber>();
      MinRange = reader.Read<FixedPointNumber>();
      MaxRange = reader.Read<FixedPointNumber>();

      mUserAbilityTargetRestrictionFlags = reader.Read<BitVector32>();
      mUserAbilityAreaRestrictionFlags = reader.Read<BitVector32>();

      mUxId = reader.Read<ProtoId>();
      mUxIdForMaxLevel = reader.Read<ProtoId>();
      mUpgradeToId = reader.Read<ProtoId>();
      XPCurveId = reader.Read<ProtoId>();
      RelationTypes = reader.Read<BitVector32>();
      UsedEffectTypes = reader.Read<BitVector64>();

      Triggers = reader.Read<BitVector32>();

      SortOrder = (TargetingPrioritySortOrder)reader.Read7BitEncodedInt32();

      reader.ReadList(ProtoAbilityEffect.Create, Effects);
      reader.ReadList(ProtoAbilityPrecondition.Create, Preconditions);

      reader.ReadList(TargetPriorities);
      AssociatedProtoCard = reader.ReadProtoRef<ProtoCard>();
      WallsTargetPriority = reader.Read<FixedPointNumber>();
      mEstimatedRawDamage = reader.Read<FixedPointNumber>();
      reader.ReadProtoRef(out UpgradedFrom);

      FindNewTarget = reader.ReadBoolean();
      TargetGround = reader.ReadBoolean();
      LockGroundTargetTime = reader.Read<FixedPointNumber>();
      SpellUsage = reader.Read<ProtoAbilitySpellUsageData>();
      mNumUses = reader.Read7BitEncodedInt32();
      NearTargetsOnly = reader.ReadBoolean();
      CenterAroundSource = reader.ReadBoolean();

      RequiredGodLevel = reader.Read7BitEncodedInt32();
    }

    ProtoCurve IProtoAssociatedWithCard.XPCurve 
    {
      // The as cast yields null when the referenced proto is not a ProtoCurve.
      get { return XPCurveId.Proto as ProtoCurve; }
    }

    ProtoId IProtoAssociatedWithCard.UpgradeToId 
    {
      get { return UpgradeToId; }
    }
    public bool CantUseInDeploymentObstructions 
    {
      get { return UsedEffectTypes[(int)EffectCodes.CantUseInDeploymentObstructions]; }
    }

    public ProtoAbilitySummonEffect SummonEffect { get { return RootEffect as ProtoAbilitySummonEffect; } }
    public ProtoUnit SummonedUnit
    {
      get
      {
        var summonEffect = SummonEffect;
        return summonEffect != null ? summonEffect.SummonedUnit : null;
      }
    }

    /// <summary>
    /// Only enemy-team units can attack walls with this ability; for any other team the result is
    /// false even when the wall flag is set.
    /// </summary>
    public bool CanAttackWalls(Team unitTeam)
    {
      return unitTeam == Team.Enemy ? CanAttackWallsFlag : false;
    }

    /// <summary>
    /// Moves targetPos to the nearest cell, by squared distance, that passes
    /// sim.Map.TestCellsIntersection against sim.LandingCellsForDeployment. It returns false only
    /// when the start cell lies outside the grid. The deployment cell states are built for this
    /// ability before any cell is tested.
    /// </summary>
    public bool FindClosestDeployPos(RTSBattleSim sim, ref Vec2i16 targetPos)
    {
      if (!sim.Map.IsCellInGrid(targetPos))
      {
        return false;
      }
      sim.BuildAbilityDeploymentCellStates(this);

      // expanding square search
      int leg = 1;
      // The walk stops once the leg length reaches the larger grid dimension.
      int maxSearchLength = sim.Map.GridWidth > sim.Map.GridHeight ? sim.Map.GridWidth : sim.Map.GridHeight;
      Vec2i16 tmpPos = targetPos;
      int step = 0;
      int bestDistance = int.MaxValue;
      var bestPos = Vec2i16.Zero;
      while (leg < maxSearchLength)
      {
        for (short i = 0; i < leg; ++i)
        {
          switch (step)
          {
            case 0:
              tmpPos.x++;
              break;
            case 1:
              tmpPos.y--;
              break;
            case 2:
              tmpPos.x--;
              break;
            case 3:
              tmpPos.y++;
              break;
          }

          if (sim.Map.TestCellsIntersection(tmpPos, sim.LandingCellsForDeployment))
          {
            int curDistance = (targetPos - tmpPos).SqrMagnitude();
            if (curDistance < bestDistance)
            {
              bestDistance = curDistance;
              bestPos = tmpPos;
            }
          }
        }

        if (step == 1 || step == 3)
        {
          leg++;
        }

        // A hit is acted on only when a four-leg cycle ends, so every cell of that cycle is
        // compared and a closer cell later in the cycle beats an earlier hit.
        if (++step > 3)
        {
          if (bestDistance != int.MaxValue)
          {
            targetPos = bestPos;
            return true;
          }
          step = 0;
        }
      }

      return true;
    }

    /// <summary>
    /// An object with a TauntTarget cannot use an ability whose MinRange is positive. Otherwise
    /// every precondition must pass; the first failure ends the check, and an empty list means
    /// ready.
    /// </summary>
    public bool IsReady(RTSBattleObject battleObj, RTSBattleSim sim)
    {
      if (battleObj == null) { return false; }

      if (battleObj.TauntTarget != null && MinRange > FixedPointNumber.Zero)
      {
        return false;
      }

      foreach (var p in Preconditions)
      {
        if (p.PreconditionMet(battleObj, sim) == false) { return false; }
      }

      return true;
    }

    /// <summary>
    /// For a null unit it asserts, reports a possible target, and returns the lowest priority with
    /// relation left as cMaxCount.
    /// </summary>
    public FixedPointNumber GetTargetPriorityAdjustment(Team myTeam, ProtoUnit unit, Team unitTeam, FixedPointNumber health, out RelationType relation, out bool impossibleTarget, bool targetCharmed)
    {
      relation = RelationType.cMaxCount;
      if (unit == null)
      {
        impossibleTarget = false;
        BFDebug.Assert("unit != null");
        return cInitialTargetPriority;
      }
      return GetTargetPriorityAdjustment(myTeam, unit.Tags, unitTeam, health, out relation, out impossibleTarget, targetCharmed);
    }

    /// <summary>
    /// The result is the highest PriorityAdjustment among entries whose filter passes, or
    /// cInitialTargetPriority when none passes. A filter is evaluated only if its adjustment beats
    /// the running best, so impossibleTarget reflects the last evaluated filter. Example:
    /// adjustments 5, 3 and 8 that all pass give 5, then skip the filter for 3, then end at 8.
    /// </summary>
    public FixedPointNumber GetTargetPriorityAdjustment(Team myTeam, BitVector32 unitTags, Team unitTeam, FixedPointNumber health, out RelationType relation, out bool impossibleTarget, bool targetCharmed)
    {
      relation = myTeam.GetRelationship(unitTeam);
      impossibleTarget = false;

      var retVal = cInitialTargetPriority;

      foreach (var tpriority in TargetPriorities)
      {
        if (tpriority.PriorityAdjustment > retVal && tpriority.PassesFilter(relation, unitTags, retVal, health, out impossibleTarget, targetCharmed))
        {
          retVal = tpriority.PriorityAdjustment;
        }
      }

      return retVal;
    }

    /// <summary>
    /// The order matters. An unset (-1) cooldown with a unit uses the unit's BaseAttackSpeed. A
    /// zero cooldown on an ability that costs action points uses the global DefaultCooldown. Every
    /// other case returns the stored value, including -1 when no unit is given.
    /// </summary>
    public FixedPointNumber GetCooldown(ProtoUnit unit = null)
    {
      if(mCooldown == FixedPointNumber.NegativeOne && unit != null)
      {
        return unit.BaseAttackSpeed;
      }

      if(ActivationCost > 0 && mCooldown.IsZero)
      {
        return RTSData.ProtoGlobals.Battle.DefaultCooldown;
      }

      return mCooldown;
    }

    /// <summary>
    /// -1 with a unit means the unit's CastTime; without a unit the stored value is returned, which
    /// may be -1.
    /// </summary>
    public FixedPointNumber GetCastTime(ProtoUnit unit = null)
    {
      if(mCastTime == FixedPointNumber.NegativeOne && unit != null)
      {
        return unit.CastTime;
      }
      return mCastTime;
    }

    FixedPointNumber mEstimatedRawDamage = FixedPointNumber.MinValue;

    /// <summary>
    /// Returns zero when no estimate was loaded (MinValue); otherwise it returns GetDamage, where a
    /// stored zero is replaced by the card's damage.
    /// </summary>
    public FixedPointNumber GetEstimatedRawDamage(TeamCardCachedValues cardCachedValues)
    {
      if (mEstimatedRawDamage == FixedPointNumber.MinValue)
      {
        return FixedPointNumber.Zero;
      }
      return ProtoAbilityDamageEffect.GetDamage(mEstimatedRawDamage, cardCachedValues);
    }

    /// <summary>
    /// Wraps the resolved damage with a zero multiplier; the base value follows the same
    /// zero-means-card rule as GetDamage.
    /// </summary>
    public AbilityAdjustedValue GetBaseDamageDealt(FixedPointNumber damage, TeamCardCachedValues cardCachedValues)
    {
      AbilityAdjustedValue returnObj = new AbilityAdjustedValue()
      {
        BaseValue = ProtoAbilityDamageEffect.GetDamage(damage, cardCachedValues),
        Multiplier = FixedPointNumber.Zero,
      };
      return returnObj;
    }
  }  // ProtoAbility

  /// <summary>
  /// Because of the Conditional attributes, uses of this attribute stay in compiled metadata only
  /// when UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION is defined.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
  [System.Diagnostics.Conditional("UNITY_EDITOR")]
  [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAbilityReferenceAttribute : ProtoDataReferenceAttribute
  {
  }

  [ProtoDataCategoryName("ability_effect_tags")]
  public sealed class ProtoAbilityEffectTag : ProtoBase
  {
    public const int cMaxTags = 32;

    /// <summary>
    /// Null or empty names give -1, asserting only when asked. Otherwise the result is the named
    /// tag's Id.Index, or -1 when the lookup returns null.
    /// </summary>
    static int FromString(string tagName, bool assertOnFailure = false)
    {
      if(string.IsNullOrEmpty(tagName))
      {
        if(assertOnFailure)
        {
          BFDebug.Assert("!string.IsNullOrEmpty(tagName)");
        }
        return -1;
      }
      var tag = RTSData.LoadedData.GetProtoObject<ProtoAbilityEffectTag>(tagName, true);
      return tag != null ? tag.Id.Index : -1;
    }

    public int INTERNAL_FromString(string tagName, bool assertOnFailure = false)
    {
      return FromString(tagName, assertOnFailure);
    }

    internal static void InitializeForNewProtoData()
    {
    }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  [System.Diagnostics.Conditional("UNITY_EDITOR")]
  [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAbilityEffectTagReferenceAttribute : ProtoDataReferenceAttribute
  {
  }

  /// <summary>
  /// One rule in an ability's target ranking: the relations and tags a target needs, the tags it
  /// must lack, and the adjustment the rule contributes.
  /// </summary>
  public struct ProtoAbilityTargetingPriority : IStreamSerializable
  {
    public BitVector32 RelationTypes;
    public BitVector32 Tags;
    public BitVector32 ExcludedTags;

    public FixedPointNumber PriorityAdjustment;
    public bool OnlyUncharmed;
    public FixedPointNumber MinHealth;

    public bool IsEmpty { get { return RelationTypes.IsAllClear && Tags.IsAllClear; } }

    /// <summary>
    /// Checks run in this order: relation, health, charm, then tags. impossibleTarget is true for a
    /// wrong relation, false when only health or charm fails, and true at the tag stage whether the
    /// tags pass or not. An entry with no required or excluded tags is a fallback that passes only
    /// while existingPriority is still cInitialTargetPriority.
    /// </summary>
    public bool PassesFilter(RelationType relation, BitVector32 unitTags, FixedPointNumber existingPriority, FixedPointNumber health, out bool impossibleTarget, bool targetCharmed)
    {
      if (!RelationTypes[(int)relation])
      {
        impossibleTarget = true;
        return false;
      }

      // A nonzero MinHealth rejects targets whose health is above it; with MinHealth 0.5, a target
      // at 0.8 fails and one at 0.5 passes.
      if (MinHealth != EVVONEX.Core.Math.FixedPointNumber.Zero && health > MinHealth)
      {
        impossibleTarget = false;
        return false;
      }

      if (OnlyUncharmed && targetCharmed)
      {
        impossibleTarget = false;
        return false;
      }

      impossibleTarget = true;

      if(Tags.IsAllClear && ExcludedTags.IsAllClear)
      {
        return existingPriority == ProtoAbility.cInitialTargetPriority;
      }

      // Every required tag must be on the unit and no excluded tag may be. Required tags {A,B}
      // against unit tags {A} fail; against {A,B,C} they pass unless C is excluded.
      bool tagsMatch = (Tags.And(unitTags)) == Tags;
      bool noExcludedTags = ExcludedTags.And(unitTags).Cardinality == 0;

      return tagsMatch && noExcludedTags;
    }

    public void Save(System.IO.BinaryWriter writer)
    {
      writer.Write(RelationTypes);
      writer.Write(Tags);
      writer.Write(ExcludedTags);
      writer.Write(PriorityAdjustment);
      writer.Write(MinHealth);
      writer.Write(OnlyUncharmed);
    }
    public void Load(System.IO.BinaryReader reader)
    {
      RelationTypes = reader.Read<BitVector32>();
      Tags = reader.Read<BitVector32>();
      ExcludedTags = reader.Read<BitVector32>();
      PriorityAdjustment = reader.Read<FixedPointNumber>();
      MinHealth = reader.Read<FixedPointNumber>();
      OnlyUncharmed = reader.ReadBoolean();
    }
  } // ProtoAbilityTargetingPriority
} // namespace EVVONEX.PELMEVEL.RTS.ProtoData
