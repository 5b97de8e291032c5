/*
 * Per-building bookkeeping for dynamic obstruction. It records the owner, id, footprint size and
 * wall flag at creation. It caches an estimated health that stays -1 until OnSpawn or
 * UpdateEstimatedHealth copies the owner's hit points. It counts engaged attackers through paired
 * engaging and disengaging calls.
 */
using System;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Data to pass around dynamic obstruction
    /// </summary>
    public sealed class SimObjectDynamicObstructionData
    {
        /// <summary>
        /// obj.ProtoBuilding is dereferenced here, and only the footprint's x extent is kept,
        /// truncated to a byte.
        /// </summary>
        public SimObjectDynamicObstructionData(RTSSimObject obj, short id)
        {
            Owner = obj;
            EstimatedHealth = FixedPointNumber.NegativeOne;
            Id = id;
            Size = (byte)obj.ProtoBuilding.Footprint.x;
            IsWall = obj.IsWall;
        }

        public RTSSimObject Owner { get; private set; }

        public FixedPointNumber EstimatedHealth { get; private set; }

        public const short cInvalidId = -1;
        public short Id { get; private set; }

        public byte Size { get; private set; }

        private byte mAttackerCount;
        public int NumberOfAttackers { get { return mAttackerCount; } }

        public bool IsWall { get; private set; }

        /// <summary>
        /// Shares the health among the current attackers plus one more; for example, health 90 with
        /// 2 attackers gives 30. With no attackers, the estimate is returned unchanged.
        /// </summary>
        public FixedPointNumber EstimatedHealthFactoringAttackers
        {
            get
            {
                FixedPointNumber fpn = EstimatedHealth;
                if (NumberOfAttackers > 0)
                    fpn /= NumberOfAttackers + 1;
                return fpn;
            }
        }

        public override string ToString()
        {
            return String.Format("{0} - {1}, {2}", Id, Owner, NumberOfAttackers);
        }

        #region Events
        public void OnSpawn(RTSSimulation sim)
        {
            UpdateEstimatedHealth();
        }
        
        /// <summary>
        /// For an owner that is not a battle object, the estimate is left as it was, which may
        /// still be -1.
        /// </summary>
        public void UpdateEstimatedHealth()
        {
            RTSBattleObject bo = Owner as RTSBattleObject;
            if(bo == null)
                return;
            EstimatedHealth = bo.Hitpoints;
        }

        /// <summary>
        /// Stops at 255 with a debug assert instead of wrapping around to 0.
        /// </summary>
        public void OnAttackerEngaging(RTSSimObject attacker)
        {
            if (mAttackerCount == byte.MaxValue)
            {
                BFDebug.Assert("mAttackerCount overflow on {0} while handling {1}", Owner, attacker);
                return;
            }

            ++mAttackerCount;
        }

        /// <summary>
        /// Stops at 0 with a debug assert instead of wrapping to 255. Each engage call is meant to
        /// be matched by one disengage call.
        /// </summary>
        public void OnAttackerDisengaging(RTSSimObject attacker)
        {
            if (mAttackerCount == 0)
            {
                BFDebug.Assert("mAttackerCount underflow on {0} while handling {1}", Owner, attacker);
                return;
            }

            --mAttackerCount;
        }
        #endregion
    }
}
