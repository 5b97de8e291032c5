/*
 * Describes when an applied effect ends: at a game-timer deadline, when a given unit dies or
 * leaves the instance table, never, or no lifetime at all (the null handle). The Null, Indefinite,
 * FromGameTime and FromUnit members start from the null state and switch the source only when
 * their input is valid. HasExpired then asks the simulation afresh each time it is polled.
 */
using System;

namespace EVVONEX.PELMEVEL.RTS
{
    public struct EffectLifeTimeHandle
    {
        EffectLifeTimeSource mExpirationSource;
        int mExpirationUnitId;
        TimeSpan mExpirationGameTime;

        public EffectLifeTimeSource ExpirationSource
            => mExpirationSource;
        public int ExpirationUnitId
            => mExpirationUnitId;
        public TimeSpan ExpirationGameTime
            => mExpirationGameTime;
        public bool IsNull
            => mExpirationSource == EffectLifeTimeSource.Invalid;
        public bool IsNotNull
            => mExpirationSource != EffectLifeTimeSource.Invalid;
        public bool LastsUntilEndOfSim
            => mExpirationSource == EffectLifeTimeSource.Indefinite;
        /// <summary>
        /// A Time-sourced handle also needs its stored timer to be valid; a handle of any other
        /// source is never GameTimeIsValid.
        /// </summary>
        public bool GameTimeIsValid
            => (mExpirationSource == EffectLifeTimeSource.Time && mExpirationGameTime.GameTimerIsValid());
        public bool UnitIdIsValid
            => (mExpirationSource == EffectLifeTimeSource.Unit && mExpirationUnitId != -1);
        public override string ToString()
        {
            switch (mExpirationSource)
            {
                case EffectLifeTimeSource.Time:
                    return mExpirationGameTime.ToString();
                case EffectLifeTimeSource.Unit:
                    return $"WhenUnitDies(#{mExpirationUnitId})";
                case EffectLifeTimeSource.Indefinite:
                    return "INDEFINITE";
                case EffectLifeTimeSource.Invalid:
                default:
                    return "NULL";
            }
        }

        public bool HasExpired(RTSBattleSim sim)
        {
            switch (mExpirationSource)
            {
                case EffectLifeTimeSource.Time:
                    // A Time handle whose timer is not valid reports not expired; FromGameTime
                    // never produces one, since it falls back to Null.
                    return (GameTimeIsValid && mExpirationGameTime.GameTimerHasFinished(sim));
                case EffectLifeTimeSource.Unit:
                    {
                        // The unit is looked up by id on every call, so an id missing from the
                        // instance table counts the same as a death.
                        var unit = sim.InstanceTable.GetUnitByInstanceID(mExpirationUnitId);
                        if (unit == null || unit.IsDead)
                            return true;        // Unit died --> expiration has happened
                        return false;           // Unit alive --> not expired
                    }
                case EffectLifeTimeSource.Indefinite:
                    return false;
                case EffectLifeTimeSource.Invalid:
                default:
                    // A null handle counts as expired here; callers that want null to mean no
                    // expiry use IsNotNullAndHasExpired instead.
                    return true;
            }
        }

        public bool IsNotNullAndHasExpired(RTSBattleSim sim)
        {
            if (IsNull)
                return false;
            return HasExpired(sim);
        }

        /// <summary>
        /// Returned as a fresh value on each access, with unit id -1 and the simulation's invalid
        /// game time as sentinels, which the validity checks test against.
        /// </summary>
        public static EffectLifeTimeHandle Null
            => new EffectLifeTimeHandle
            {
                mExpirationSource = EffectLifeTimeSource.Invalid,
                mExpirationUnitId = -1,
                mExpirationGameTime = RTSSimulation.cInvalidGameTime
            };
        public static EffectLifeTimeHandle Indefinite
            => new EffectLifeTimeHandle
            {
                mExpirationSource = EffectLifeTimeSource.Indefinite,
                mExpirationUnitId = -1,
                mExpirationGameTime = RTSSimulation.cInvalidGameTime
            };
        public static EffectLifeTimeHandle FromGameTime(TimeSpan expirationGameTime)
        {
            // Starting from Null means an invalid expiration time yields a Null handle rather than
            // a Time handle with a bad timer.
            EffectLifeTimeHandle t = EffectLifeTimeHandle.Null;        
            if (expirationGameTime.GameTimerIsValid())
            {
                t.mExpirationSource = EffectLifeTimeSource.Time;
                t.mExpirationGameTime = expirationGameTime;
            }
            return t;
        }
        public static EffectLifeTimeHandle FromUnit(RTSBattleSim sim, int unitId)
        {
            EffectLifeTimeHandle t = EffectLifeTimeHandle.Null;
            if (unitId != -1)
            {
                t.mExpirationSource = EffectLifeTimeSource.Unit;
                t.mExpirationUnitId = unitId;
            }
            return t;
        }
    }
}
