/*
 * Identifies one battle ability, or a whole set of them, with a small value that can be saved and
 * later resolved against an RTSBattleSim. Each static factory starts from Null and fills in the
 * target kind, team and indices only when its checks pass. GetAbility looks up a single ability,
 * and GetAbilities wraps the matching list in the nested enumerator. Handles built by the For*
 * factories keep index -1, so they can only enumerate. Save and Load write and read the four
 * fields in a fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
  public struct RTSAbilityHandle : IStreamSerializable
  {
    /// <summary>
    /// Which source the handle points at; Invalid means a null handle.
    /// </summary>
    private RTSAbilityHandleTarget mTarget;
    /// <summary>
    /// Position within the source list; -1 marks a handle that can only enumerate.
    /// </summary>
    private sbyte mIndex;
    private Team mTeam;
    /// <summary>
    /// Holds the unit instance id for unit handles, and for spell handles the passive index exposed
    /// through SpellPassiveIndex, so each handle uses it with only one meaning.
    /// </summary>
    private int mUnitId;

    public RTSAbilityHandleTarget Target => this.mTarget;

    public int Index => this.mIndex;

    public Team Team => this.mTeam;

    public int UnitId => this.mUnitId;

    public int SpellPassiveIndex
    {
      get => this.mUnitId;
      private set => this.mUnitId = value;
    }

    public bool IsEnumeratorOnly => this.mIndex == -1;

    public bool IsNull => this.mTarget == RTSAbilityHandleTarget.Invalid;

    public bool IsNotNull => this.mTarget != RTSAbilityHandleTarget.Invalid;

    /// <summary>
    /// Resolves a single ability. Returns null for a missing sim, a null handle, an enumerator-only
    /// handle, or a unit that is no longer in the instance table.
    /// </summary>
    public RTSAbility GetAbility(RTSBattleSim sim)
    {
      if (sim == null || this.IsNull || this.IsEnumeratorOnly)
        return null;
      RTSAbility rtsAbility = null;
      switch (this.mTarget)
      {
        case RTSAbilityHandleTarget.Unit:
          RTSBattleObject unitByInstanceId = sim.InstanceTable.GetUnitByInstanceID(this.mUnitId);
          rtsAbility = unitByInstanceId?.Abilities[this.mIndex];
          break;
        case RTSAbilityHandleTarget.Spell:
          // Spell handles are only built for Team.Attacker, whose cards come from
          // sim.mAttackingArmy. Any other team resolves to null.
          if (this.mTeam != Team.Attacker)
            break;
          BattleCardData battleCard = sim.mAttackingArmy.GetBattleCard(this.mIndex, true);
          // FromSpell(sim, Team.Attacker, 2) leaves SpellPassiveIndex at -1, so this returns card
          // 2's main Ability; passing passiveIndex 1 instead returns that card's passive ability
          // 1.
          rtsAbility = this.SpellPassiveIndex >= 0 ? battleCard.GetPassiveAbility(this.SpellPassiveIndex) : battleCard.Ability;
          break;
        case RTSAbilityHandleTarget.God:
          // Teams other than Defender and Attacker leave the result null.
          switch (this.mTeam)
          {
            case Team.Defender:
              rtsAbility = sim.DefenderGodAbilities[this.mIndex];
              break;
            case Team.Attacker:
              rtsAbility = sim.AttackerGodAbilities[this.mIndex];
              break;
          }
          break;
        default:
          return null;
      }
      return rtsAbility;
    }

    /// <summary>
    /// Returns a spell card's passive list, or null when the handle is not a spell or the card
    /// lookup yields null; mTeam is not checked here.
    /// </summary>
    public List<RTSAbility> GetSpellPassiveAbilities(RTSBattleSim sim)
    {
      if (sim == null || this.Target != RTSAbilityHandleTarget.Spell)
        return null;
      BattleCardData battleCard = sim.mAttackingArmy.GetBattleCard(this.mIndex, true);
      return battleCard == null ? null : battleCard.PassiveAbilities;
    }

    /// <summary>
    /// IsEnumeratorOnly is not checked, so a single-ability handle also enumerates its whole
    /// source. On any failed check the default enumerator is returned, and it yields nothing.
    /// </summary>
    public RTSAbilityHandle.AllAbilitiesEnumerator GetAbilities(RTSBattleSim sim)
    {
      RTSAbilityHandle.AllAbilitiesEnumerator abilities = new RTSAbilityHandle.AllAbilitiesEnumerator();
      if (sim == null || this.IsNull)
        return abilities;
      switch (this.mTarget)
      {
        case RTSAbilityHandleTarget.Unit:
          RTSBattleObject unitByInstanceId = sim.InstanceTable.GetUnitByInstanceID(this.mUnitId);
          abilities = new RTSAbilityHandle.AllAbilitiesEnumerator(unitByInstanceId?.Abilities);
          break;
        case RTSAbilityHandleTarget.Spell:
          if (this.mTeam != Team.Attacker)
            break;
          // Enumerates each card's main Ability, not its passives.
          abilities = new RTSAbilityHandle.AllAbilitiesEnumerator(sim.mAttackingArmy.BattleAbilities);
          break;
        case RTSAbilityHandleTarget.God:
          switch (this.mTeam)
          {
            case Team.Defender:
              abilities = new RTSAbilityHandle.AllAbilitiesEnumerator(sim.DefenderGodAbilities);
              break;
            case Team.Attacker:
              abilities = new RTSAbilityHandle.AllAbilitiesEnumerator(sim.AttackerGodAbilities);
              break;
          }
          break;
      }
      return abilities;
    }

    /// <summary>
    /// Every field is set to -1 or its none value; the factories copy this value and overwrite only
    /// what passes their checks.
    /// </summary>
    public static RTSAbilityHandle Null => new RTSAbilityHandle()
    {
      mTarget = RTSAbilityHandleTarget.Invalid,
      mIndex = -1,
      mTeam = Team.None,
      mUnitId = -1
    };

    /// <summary>
    /// The unit must exist when the handle is made, and the handle takes its team from that unit.
    /// </summary>
    public static RTSAbilityHandle FromUnit(RTSBattleSim sim, int unitId, int abilityIndex)
    {
      RTSAbilityHandle rtsAbilityHandle = RTSAbilityHandle.Null;
      if (sim != null && unitId != -1)
      {
        RTSBattleObject unitByInstanceId = sim.InstanceTable.GetUnitByInstanceID(unitId);
        if (unitByInstanceId != null)
        {
          rtsAbilityHandle.mTarget = RTSAbilityHandleTarget.Unit;
          rtsAbilityHandle.mIndex = (sbyte) abilityIndex;
          rtsAbilityHandle.mTeam = unitByInstanceId.Team;
          rtsAbilityHandle.mUnitId = unitId;
        }
      }
      return rtsAbilityHandle;
    }

    public static RTSAbilityHandle FromSpell(
      RTSBattleSim sim,
      Team team,
      int cardIndex,
      int passiveIndex = -1)
    {
      RTSAbilityHandle rtsAbilityHandle = RTSAbilityHandle.Null;
      if (sim != null && cardIndex >= 0 && team == Team.Attacker && cardIndex < sim.mAttackingArmy.BattleAbilities.Count)
      {
        rtsAbilityHandle.mTarget = RTSAbilityHandleTarget.Spell;
        // The range check against BattleAbilities.Count runs before this, so only cards present at
        // creation are accepted.
        rtsAbilityHandle.mIndex = (sbyte) cardIndex;
        rtsAbilityHandle.mTeam = team;
        if (passiveIndex >= 0)
          rtsAbilityHandle.SpellPassiveIndex = passiveIndex;
      }
      return rtsAbilityHandle;
    }

    public static RTSAbilityHandle FromGodAbility(
      RTSBattleSim sim,
      Team team,
      int passiveAbilityIndex)
    {
      RTSAbilityHandle rtsAbilityHandle = RTSAbilityHandle.Null;
      if (sim != null && passiveAbilityIndex >= 0)
      {
        switch (team)
        {
          case Team.Defender:
            rtsAbilityHandle.mIndex = (sbyte) passiveAbilityIndex;
            break;
          case Team.Attacker:
            rtsAbilityHandle.mIndex = (sbyte) passiveAbilityIndex;
            break;
          // Team.None or any other team returns Null unchanged.
          default:
            return rtsAbilityHandle;
        }
        rtsAbilityHandle.mTarget = RTSAbilityHandleTarget.God;
        rtsAbilityHandle.mTeam = team;
      }
      return rtsAbilityHandle;
    }

    /// <summary>
    /// mIndex stays -1 from Null, so the handle is enumerator-only and GetAbility returns null for
    /// it.
    /// </summary>
    public static RTSAbilityHandle ForUnitAbilities(RTSBattleSim sim, int unitId)
    {
      RTSAbilityHandle rtsAbilityHandle = RTSAbilityHandle.Null;
      if (sim != null && unitId != -1)
      {
        RTSBattleObject unitByInstanceId = sim.InstanceTable.GetUnitByInstanceID(unitId);
        if (unitByInstanceId != null)
        {
          rtsAbilityHandle.mTarget = RTSAbilityHandleTarget.Unit;
          rtsAbilityHandle.mTeam = unitByInstanceId.Team;
          rtsAbilityHandle.mUnitId = unitId;
        }
      }
      return rtsAbilityHandle;
    }

    /// <summary>
    /// Like ForUnitAbilities, this keeps index -1; only the attacking team gets a non-null handle.
    /// </summary>
    public static RTSAbilityHandle ForAllSpells(RTSBattleSim sim, Team team)
    {
      RTSAbilityHandle rtsAbilityHandle = RTSAbilityHandle.Null;
      if (sim != null && team == Team.Attacker)
      {
        rtsAbilityHandle.mTarget = RTSAbilityHandleTarget.Spell;
        rtsAbilityHandle.mTeam = team;
      }
      return rtsAbilityHandle;
    }

    public static RTSAbilityHandle ForGodAbilities(RTSBattleSim sim, Team team)
    {
      RTSAbilityHandle rtsAbilityHandle = RTSAbilityHandle.Null;
      if (sim != null)
      {
        switch (team)
        {
          case Team.Defender:
          case Team.Attacker:
            rtsAbilityHandle.mTarget = RTSAbilityHandleTarget.God;
            rtsAbilityHandle.mTeam = team;
            break;
        }
      }
      return rtsAbilityHandle;
    }

    /// <summary>
    /// Load reads the fields back in this same order, so the two methods must change together. The
    /// index is widened from sbyte on write and narrowed again on read.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
      writer.WritePositiveInt32((int) this.mTarget);
      writer.WriteNoneOrPositiveInt32(this.mIndex);
      writer.WriteNoneOrPositiveInt32((int) this.Team);
      writer.WriteNoneOrPositiveInt32(this.mUnitId);
    }

    public void Load(BinaryReader reader)
    {
      this.mTarget = (RTSAbilityHandleTarget) reader.ReadPositiveInt32();
      this.mIndex = (sbyte) reader.ReadNoneOrPositiveInt32();
      this.mTeam = (Team) reader.ReadNoneOrPositiveInt32();
      this.mUnitId = reader.ReadNoneOrPositiveInt32();
    }

    /// <summary>
    /// Walks either a list of abilities or a list of battle cards, whichever one the constructor
    /// set; an mNextIndex of -1 means the walk is finished.
    /// </summary>
    public struct AllAbilitiesEnumerator : IEnumerator<RTSAbility>, IDisposable, IEnumerator
    {
      private List<RTSAbility> mAbilities;
      private List<BattleCardData> mBattleAbilities;
      private RTSAbility mCurrent;
      private int mNextIndex;

      public AllAbilitiesEnumerator(List<RTSAbility> abilities)
      {
        this.mAbilities = abilities;
        this.mBattleAbilities = null;
        this.mCurrent = null;
        this.mNextIndex = 0;
        // An empty list is dropped and marked finished, so MoveNext returns false at once. A null
        // list stays null, and MoveNext also treats that as empty.
        if (this.mAbilities == null || this.mAbilities.Count != 0)
          return;
        this.mAbilities = null;
        this.mNextIndex = -1;
      }

      public AllAbilitiesEnumerator(List<BattleCardData> abilities)
      {
        this.mAbilities = null;
        this.mBattleAbilities = abilities;
        this.mCurrent = null;
        this.mNextIndex = 0;
        if (this.mBattleAbilities == null || this.mBattleAbilities.Count != 0)
          return;
        this.mBattleAbilities = null;
        this.mNextIndex = -1;
      }

      public static RTSAbilityHandle.AllAbilitiesEnumerator Null => new RTSAbilityHandle.AllAbilitiesEnumerator();

      public RTSAbility Current => this.mCurrent;

      object IEnumerator.Current => this.mCurrent;

      /// <summary>
      /// For a two-item list, the first call reads index 0 and moves to 1. The second reads index
      /// 1, reaches Count and sets -1. The third call returns false.
      /// </summary>
      public bool MoveNext()
      {
        if (this.mAbilities != null)
        {
          if (this.mNextIndex < 0)
            return false;
          int count = this.mAbilities.Count;
          this.mCurrent = this.mAbilities[this.mNextIndex++];
          if (this.mNextIndex == count)
            this.mNextIndex = -1;
          return true;
        }
        if (this.mBattleAbilities == null || this.mNextIndex < 0)
          return false;
        int count1 = this.mBattleAbilities.Count;
        // Cards yield their main Ability as Current.
        this.mCurrent = this.mBattleAbilities[this.mNextIndex++].Ability;
        if (this.mNextIndex == count1)
          this.mNextIndex = -1;
        return true;
      }

      /// <summary>
      /// Does not rewind the position; get a new enumerator from GetAbilities to start over.
      /// </summary>
      public void Reset()
      {
      }

      public void Dispose()
      {
      }
    }
  }
}
