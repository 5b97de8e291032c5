/*
 * Keeps a team's global bonuses for each set of unit tags, summing boost values by bonus type and
 * counting how many bonuses feed each sum. BattleSimTeamGlobals maps each tag set to a
 * UnitTeamGlobalBonusTypesState, creating one the first time a bonus for that set is applied or
 * removed. GetModifier reads the stored sum back and returns zero when nothing is recorded. Remove
 * subtracts the value it is given and expects an earlier Add of the same type.
 */
using System;
using System.Collections.Generic;

using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class BattleSimTeamGlobals
  {
    public RTSBattleSim Sim { get; private set; }
    public Team Team { get; private set; }

    /// <summary>
    /// Lookups go through UnitTagsData.Comparer, so two tag sets count as the same key when that
    /// comparer says they are equal.
    /// </summary>
    private Dictionary<UnitTagsData, UnitTeamGlobalBonusTypesState> mGlobalBonuses =
      new Dictionary<UnitTagsData, UnitTeamGlobalBonusTypesState>(UnitTagsData.Comparer);

    public BattleSimTeamGlobals(RTSBattleSim sim, Team team)
    {
      this.Sim = sim;
      this.Team = team;
    }

    public void ApplyModifier(UnitTeamGlobalBonusData bonus, bool apply)
    {
      UnitTeamGlobalBonusTypesState state;

      // The entry is created whether apply is true or false.
      if (!this.mGlobalBonuses.TryGetValue(bonus.TargetUnitTags, out state))
      {
        state = new UnitTeamGlobalBonusTypesState(bonus.TargetUnitTags);
        this.mGlobalBonuses.Add(bonus.TargetUnitTags, state);
      }

      if (apply)
      {
        state.Add(bonus);
      }
      else
      {
        state.Remove(bonus);
      }
    }

    public FixedPointNumber GetModifier(UnitTagsData unitTags, UnitTeamGlobalBonusType type)
    {
      var result = FixedPointNumber.Zero;

      if (this.mGlobalBonuses == null || this.mGlobalBonuses.Count == 0)
      {
        return result;
      }

      UnitTeamGlobalBonusTypesState state;
      if (!this.mGlobalBonuses.TryGetValue(unitTags, out state))
      {
        return result;
      }

      result = state.GetModifier(type);
      return result;
    }
  }

  public sealed class UnitTeamGlobalBonusTypesState
  {
    public UnitTagsData TargetUnitTags;

    private BitVector32 mActiveTypes = new BitVector32();
    /// <summary>
    /// The type's integer value indexes this array directly, so only values 0 and 1 fit. The flag
    /// at the same index in mActiveTypes marks the slot as live.
    /// </summary>
    private UnitTeamGlobalBonusState[] mBonusStates = new UnitTeamGlobalBonusState[2];

    public UnitTeamGlobalBonusTypesState(UnitTagsData targetUnitTags)
    {
      this.TargetUnitTags = targetUnitTags;
    }

    public FixedPointNumber GetModifier(UnitTeamGlobalBonusType type)
    {
      int index = (int)type;

      // The flag is checked first because a slot can still hold an old state after its last
      // booster was removed.
      if (!this.mActiveTypes[index])
      {
        return FixedPointNumber.Zero;
      }

      var state = this.mBonusStates[index];
      return state.TotalBoost;
    }

    public void Add(UnitTeamGlobalBonusData data)
    {
      if (this.mBonusStates == null)
      {
        this.mBonusStates = new UnitTeamGlobalBonusState[2];
      }

      var index = (int)data.Type;
      // An inactive slot gets a new state, so its sum starts from zero again. For example, add 5
      // then remove 5 leaves a count of 0. A later add of 3 then gives a total of 3.
      if (!this.mActiveTypes[index])
      {
        this.mBonusStates[index] = new UnitTeamGlobalBonusState(this.TargetUnitTags);
      }

      this.mActiveTypes[index] = true;
      this.mBonusStates[index].BoostersActive++;
      this.mBonusStates[index].TotalBoost += data.Value;
    }

    public void Remove(UnitTeamGlobalBonusData data)
    {
      var index = (int)data.Type;
      var boostersActive = --this.mBonusStates[index].BoostersActive;
      this.mBonusStates[index].TotalBoost -= data.Value;

      // The flag is cleared only when the count reaches exactly zero.
      if (boostersActive == 0)
      {
        this.mActiveTypes[index] = false;
      }
    }
  }

  public sealed class UnitTeamGlobalBonusState
  {
    public UnitTagsData TargetUnitTags;

    public int BoostersActive;
    public FixedPointNumber TotalBoost;

    public UnitTeamGlobalBonusState(UnitTagsData targetUnitTags)
    {
      this.TargetUnitTags = targetUnitTags;
    }
  }
}
