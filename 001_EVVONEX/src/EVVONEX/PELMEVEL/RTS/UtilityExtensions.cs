/*
 * Extension methods that hold small rules used around ability effects. They map damage-over-time
 * kinds to stats and classify effect parameters by value type and sign. They also list the
 * relativity flags each value type supports, apply a relativity to a value, and test game timers
 * against the simulation clock. CalculateAmount has FixedPointNumber, int and TimeSpan overloads
 * that share case meanings. In them, invert undoes the forward change by subtracting or dividing.
 */
using System;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Use these methods as an escape valve for reasonable little behavior tidbits that should
    /// not be codified as protodata.
    /// </summary>
    public static class UtilityExtensions {
        /// <summary>
        /// Convert DamageOverTimeType to UnitStatType
        /// </summary>
        public static UnitStatType ToUnitStatType(this DamageOverTimeType type) {
            // Any type other than Poison, including values not named here, maps to DamageOverTime.
            switch (type) {
                case DamageOverTimeType.Poison:
                    return UnitStatType.PoisonOverTime;
                case DamageOverTimeType.Damage:
                    return UnitStatType.DamageOverTime;
                default:
                    return UnitStatType.DamageOverTime;
            }
        }

        /// <summary>
        /// Throws for any parameter without a listed type. A new parameter must be added here, or
        /// AllowsNegativeAmounts will throw for it as well.
        /// </summary>
        public static ProtoAbilityEffectParameterType GetParameterType(this ProtoAbilityEffectParameter param) {
            switch (param) {
                case ProtoAbilityEffectParameter.Amount:
                case ProtoAbilityEffectParameter.CritChance:
                case ProtoAbilityEffectParameter.CritModifier:
                case ProtoAbilityEffectParameter.Chance:
                case ProtoAbilityEffectParameter.Radius:
                    return ProtoAbilityEffectParameterType.FixedPointNumber;

                case ProtoAbilityEffectParameter.Duration:
                    return ProtoAbilityEffectParameterType.TimeSpan;

                case ProtoAbilityEffectParameter.Count:
                    return ProtoAbilityEffectParameterType.Int;

                default:
                    throw new InvalidOperationException("Need to define what type the following parameter is: " + param);
            }
        }

        /// <summary>
        /// Returns true if ProtoAbilityEffectParameter supports negative amounts. False if zero or positive only amounts allowed
        /// </summary>
        public static bool AllowsNegativeAmounts(this ProtoAbilityEffectParameter param) {
            switch (param) {
                case ProtoAbilityEffectParameter.Chance:
                case ProtoAbilityEffectParameter.CritChance:
                    // Negative Chance would be weird
                    return false;
                // This call throws InvalidOperationException for any parameter GetParameterType
                // does not list, rather than returning an answer.
                default: {
                        var type = param.GetParameterType();
                        if (type == ProtoAbilityEffectParameterType.Boolean) {
                            // Negative bools are weird!
                            return false;
                        }

                    }
                    return true;
            }
        }

        /// <summary>
        /// Returns the bitvector of supported properties for the ProtoAbilityEffectParameterType
        /// </summary>
        public static BitVector32 GetSupportedRelativityTypeFlags(this ProtoAbilityEffectParameterType type) {
            var result = new BitVector32();

            // FixedPointNumber and Int share the same SetBits call, TimeSpan gets bits 0 and 3,
            // and Boolean gets bit 3. Any other type returns an empty vector.
            switch (type) {
                case ProtoAbilityEffectParameterType.FixedPointNumber:
                    result.SetBits(0, 5);
                    break;
                case ProtoAbilityEffectParameterType.TimeSpan:
                    result[0] = true;
                    result[3] = true;
                    // BUG: Time Percentages will not work correctly due to TimeSpan Lossyness
                    break;
                case ProtoAbilityEffectParameterType.Int:
                    result.SetBits(0, 5);
                    break;
                case ProtoAbilityEffectParameterType.Boolean:
                    result[3] = true;
                    break;
            }

            return result;
        }


        public static bool RespectsPlayerOrders(this UnitAIType type) {
            // Only the Minion AI type returns true.
            return type == UnitAIType.Minion;
        }

        public static FixedPointNumber GetActiveModifier(this UnitTeamGlobalBonusType type, RTSBattleSim sim, UnitTagsData unitTags, Team team) {
            FixedPointNumber result = FixedPointNumber.Zero;
            // Returns zero when the unit has no tags, when sim is null, or, below, when the team
            // has no globals entry.
            if (unitTags.Tags.IsAllClear || sim == null) {
                return result;
            }

            // Team globals are indexed by the team's bit index, not by the team value itself.
            var teamGlobals = sim.TeamGlobals[team.ToBitIndex()];
            if (teamGlobals == null) {
                return result;
            }

            result = teamGlobals.GetModifier(unitTags, type);
            return result;
        }

        public static bool AllowsNegativeAmounts(this UnitStatType type) {
            // Every stat type returns false, since the switch has only a default case.
            switch (type) {
                default:
                    return false;
            }
        }

        #region EffectRelativityType CalculateAmount

        /// <summary>
        /// BasePercent treats amount as a multiplier on the base and adds the difference. With base
        /// 100, amount 1.2 and current 150 it gives 150 + (120 - 100) = 170, and invert gives 130.
        /// Percent multiplies current: 150 * 1.2 = 180, and invert divides, 180 / 1.2 = 150. Assign
        /// ignores invert. An inverted Percent or BasePercentAssign with zero amount returns zero
        /// instead of dividing. Other relativities return currentVal.
        /// </summary>
        public static FixedPointNumber CalculateAmount(this EffectRelativityType relativity, FixedPointNumber amount, FixedPointNumber baseVal, FixedPointNumber currentVal, bool invert = false) {
            switch (relativity) {
                case EffectRelativityType.Absolute:
                    if (invert) {
                        return currentVal - amount;
                    }
                    return currentVal + amount;

                case EffectRelativityType.BasePercent: {
                        var percentAmt = (baseVal * amount) - baseVal;
                        if (invert) {
                            return currentVal - percentAmt;
                        }

                        return currentVal + percentAmt;
                    }

                case EffectRelativityType.Percent:
                    if (invert) {
                        if (amount != FixedPointNumber.Zero) {
                            return currentVal / amount;
                        }
                        return FixedPointNumber.Zero;
                    }
                    return currentVal * amount;

                case EffectRelativityType.Assign:
                    return amount;

                case EffectRelativityType.BasePercentAssign:
                    if (invert) {
                        if (amount != FixedPointNumber.Zero) {
                            return (baseVal / amount);
                        }
                        return FixedPointNumber.Zero;
                    }
                    return baseVal * amount;

                default:
                    return currentVal;
            }
        }

        /// <summary>
        /// The integer overload follows the same cases with whole multipliers. BasePercent with
        /// base 10, amount 2 and current 15 gives 15 + (20 - 10) = 25. Inverted divisions truncate
        /// toward zero, so 7 / 2 gives 3.
        /// </summary>
        public static int CalculateAmount(this EffectRelativityType relativity, int amount, int baseVal, int currentVal, bool invert = false) {
            switch (relativity) {
                case EffectRelativityType.Absolute:
                    if (invert) {
                        return currentVal - amount;
                    }
                    return currentVal + amount;

                case EffectRelativityType.BasePercent: {
                        var percentAmt = (baseVal * amount) - baseVal;
                        if (invert) {
                            return currentVal - percentAmt;
                        }

                        return currentVal + percentAmt;
                    }

                case EffectRelativityType.Percent:
                    if (invert) {
                        if (amount != FixedPointNumber.Zero) {
                            return currentVal / amount;
                        }
                        return 0;
                    }
                    return currentVal * amount;

                case EffectRelativityType.Assign:
                    return amount;

                case EffectRelativityType.BasePercentAssign:
                    if (invert) {
                        if (amount != 0) {
                            return baseVal / amount;
                        }
                        return 0;
                    }
                    return baseVal * amount;

                default:
                    return currentVal;
            }
        }

        /// <summary>
        /// TimeSpan supports only Absolute and Assign. Every other relativity, including both
        /// percent kinds, leaves currentVal unchanged.
        /// </summary>
        public static TimeSpan CalculateAmount(this EffectRelativityType relativity, TimeSpan amount, TimeSpan baseVal, TimeSpan currentVal, bool invert = false) {
            switch (relativity) {
                case EffectRelativityType.Absolute:
                    if (invert) {
                        return currentVal - amount;
                    }
                    return currentVal + amount;

                case EffectRelativityType.Assign:
                    // intentionally ignoring invert here, should just assign to this value
                    return amount;

                default:
                    return currentVal;
            }
        }

        #endregion EffectRelativityType CalculateAmount

        #region GameTime extension methods

        /// <summary>
        /// Returns true if gameTime uses valid FixedPointNumber time
        /// </summary>
        public static bool GameTimerIsValid(this TimeSpan gameTime) {
            // The validity rule lives in RTSSimulation.IsGameTimeValid; this wrapper lets callers
            // write it on the TimeSpan.
            return RTSSimulation.IsGameTimeValid(gameTime);
        }

        /// <summary>
        /// Returns true if gameTime uses invalid FixedPointNumber time
        /// </summary>
        public static bool GameTimerIsInvalid(this TimeSpan gameTime) {
            return RTSSimulation.IsGameTimeInvalid(gameTime);
        }

        /// <summary>
        /// Returns true when gameTime uses valid FixedPointNumber time that is less than or equal to currentGameTime
        /// </summary>
        public static bool GameTimerHasFinished(this TimeSpan gameTime, TimeSpan currentGameTime) {
            // An invalid timer never counts as finished, even when it compares below the current
            // time.
            return gameTime.GameTimerIsValid() && gameTime <= currentGameTime;
        }

        /// <summary>
        /// Returns true when this gameTime value has expired, false otherwise.
        /// Assumes that gameTime is generated from sim.CurrentGameTime + duration
        /// </summary>
        public static bool GameTimerHasFinished(this TimeSpan gameTime, RTSSimulation sim) {
            // A null sim, or one that does not use game time, asserts and reports false, so the
            // timer never reads as finished.
            if (sim == null) {
                BFDebug.Assert("sim != null");
                return false;
            }

            if (!sim.UsesGameTime) {
                BFDebug.Assert("sim.UsesGameTime: {0}", sim);
                return false;
            }

            // A timer set to current time 10s plus a 5s duration reads 15s and finishes once
            // CurrentGameTime reaches 15s.
            return gameTime.GameTimerHasFinished(sim.CurrentGameTime);
        }

        #endregion GameTime extension methods

    }

}
