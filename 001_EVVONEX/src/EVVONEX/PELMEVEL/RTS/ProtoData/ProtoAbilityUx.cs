/*
 * Holds an ability's display and effects data: its names, icons, animation triggers and states,
 * projectile, ground, buff and sound effect ids, cooldown-bar and projectile flags, and roster
 * slot. Load fills all of it from a binary stream after the base fields. The accessors turn
 * missing data into fallbacks: an unset socketed icon falls back to IconId, an out-of-range launch
 * point gives an empty string, and the plus and minus ground effects fall back to the normal one.
 * An editor-only attribute marks members that refer to this type.
 */
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
  [ProtoDataCategoryName("ability_ux")]
  public sealed class ProtoAbilityUx : ProtoBase, IProtoUx
  {
    public string FriendlyName = string.Empty;
    public string FriendlyDescription = string.Empty;
    public string IconId;
    /// <summary>
    /// When this is null after loading, SocketedIconId returns IconId instead.
    /// </summary>
    private string mSocketedIconId;

    private string m3dIconId = string.Empty;
    public string IconId3d { get { return m3dIconId; } }
    private List<string> mAnimTrigger = new List<string>();
    public List<string> AnimTrigger { get { return mAnimTrigger; } }
    public List<string> AnimStates = new List<string>();

    public string SpellTowerProjectileFx = string.Empty;
    public string SpellTowerCastFx = string.Empty;
    public string ProjectileFx = string.Empty;
    private List<string> mProjectileLaunchPoints = new List<string>();
    public bool ProjectileTrackTarget = false;
    public FixedPointNumber ProjectileArc = FixedPointNumber.Zero;
    public bool IgnoreCooldownBar = false;
    public bool NoProjectileAnim = false;

    //list ground fx. these are listed with dev recommended fx playing in indexes 0-2 (attack +, attack -, attack normal)
    //1,2 or 3 available by index
    private List<string> mGroundEffects = new List<string>();
    public string SoundFx = string.Empty;
    public string BuffFx = string.Empty;
    public string BuffFxAttach = string.Empty;
    public int Slot = -1;               //position in the card gallery roster

    public string DamageTrigger = string.Empty;
    public string DOTTrigger = string.Empty;

    /// <summary>
    /// The ?? falls back only on null, so an empty string read into mSocketedIconId is returned as
    /// it is.
    /// </summary>
    public string SocketedIconId { get { return mSocketedIconId ?? IconId; } }

    public string GetProjectileLaunchPoint(int index)
    {
      // An index at or past Count gives an empty string, so missing entries need no check by
      // callers; a negative index passes the test and the list indexer throws.
      return index < mProjectileLaunchPoints.Count ? mProjectileLaunchPoints[index] : string.Empty;
    }

    public override void Load(BinaryReader reader)
    {
      // Every read must stay in the exact order the stream was written, base fields first; moving,
      // adding or dropping one read shifts every field after it.
      base.Load(reader);

      IconId = reader.ReadId();
      mSocketedIconId = reader.ReadId();

      m3dIconId = reader.ReadStringOrEmpty();

      FriendlyName = reader.ReadStringOrEmpty();
      FriendlyDescription = reader.ReadStringOrEmpty();

      ProjectileFx = reader.ReadStringOrEmpty();
      SpellTowerCastFx = reader.ReadStringOrEmpty();
      SpellTowerProjectileFx = reader.ReadStringOrEmpty();

      reader.ReadList(mGroundEffects);

      SoundFx = reader.ReadStringOrEmpty();

      reader.ReadList(AnimTrigger);
      reader.ReadList(AnimStates);
      reader.ReadList(mProjectileLaunchPoints);
      BuffFx = reader.ReadStringOrEmpty();
      BuffFxAttach = reader.ReadStringOrEmpty();
      ProjectileArc = reader.Read<FixedPointNumber>();
      // Slot keeps its -1 default only until this read overwrites it.
      Slot = reader.ReadNoneOrPositiveInt32();

      DamageTrigger = reader.ReadStringOrEmpty();
      DOTTrigger = reader.ReadStringOrEmpty();
      NoProjectileAnim = reader.ReadBoolean();
      ProjectileTrackTarget = reader.ReadBoolean();
      IgnoreCooldownBar = reader.ReadBoolean();
    }

    string IProtoUx.FriendlyName
    {
      get { return FriendlyName; }
    }

    string IProtoUx.FriendlyDescription
    {
      get { return FriendlyDescription; }
    }

    /// <summary>
    /// Good maps to index 1 and Bad to index 2, each falling back to index 0. With one entry "a",
    /// every grade returns "a". With no entries, every grade returns null. Any grade value not
    /// listed also returns null.
    /// </summary>
    public string GetGroundEffect(DamageValueGrading grade)
    {
      switch (grade)
      {
        case DamageValueGrading.Normal:
          return GroundEffectAttackNormal;
        case DamageValueGrading.Good:
          return GroundEffectAttackPlus;
        case DamageValueGrading.Bad:
          return GroundEffectAttackMinus;
        default:
          return null;
      }
    }

    public string GroundEffectAttackNormal
    {
      get { return (mGroundEffects.Count >= 1) ? mGroundEffects[0] : null; }
    }
    public string GroundEffectAttackPlus
    {
      // With Count 2, Plus returns entry 1 while Minus falls back to entry 0.
      get { return (mGroundEffects.Count >= 2) ? mGroundEffects[1] : GroundEffectAttackNormal; }
    }
    public string GroundEffectAttackMinus
    {
      get { return (mGroundEffects.Count >= 3) ? mGroundEffects[2] : GroundEffectAttackNormal; }
    }
  }

  /// <summary>
  /// Because the attribute class is Conditional, the compiler keeps uses of it only where
  /// UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION is defined.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
  [System.Diagnostics.Conditional("UNITY_EDITOR")]
  [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
  public sealed class ProtoAbilityUxReferenceAttribute : ProtoDataReferenceAttribute
  {
  }
} // namespace EVVONEX.PELMEVEL.RTS.ProtoData
