/*
 * Drives a visual-only wandering flight for one RTS object. Each Update turns and moves the
 * object's Visual transform toward a target point near a random other object in the simulation,
 * and switches between flying and landed phases on random timers. Update keeps all state in
 * instance fields and calls GetRandomFlyPosition whenever the retarget timer runs out. Turning,
 * forward motion and climb are all scaled by mLandSpeedMultiplier, which eases to 0 while landed
 * and back to 1 in flight. The animator's Speed parameter is 0 only when that multiplier is
 * exactly 0, and 1 otherwise.
 */
using UnityEngine;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;

namespace EVVONEX.UX.RTS
{
    public class RTSFlyerUX
    {
        /// <summary>
        /// Hashed once so each Update passes the precomputed id instead of the string.
        /// </summary>
        public static readonly int cAnimIdSpeed = BFAnimatorUtils.StringToHash("Speed");

        /// <summary>
        /// Seconds between picks of a new fly target; each pick draws uniformly between these
        /// bounds.
        /// </summary>
        private const float chooseNewTargetMinTime = 3.0f;
        private const float chooseNewTargetMaxTime = 8.0f;

        /// <summary>
        /// Seconds of flight before landing (delay) and seconds spent landed (duration), each drawn
        /// from its range when a phase starts.
        /// </summary>
        private const float LandMinDelay = 10.0f;
        private const float LandMaxDelay = 40.0f;
        private const float LandMinDuration = 8.0f;
        private const float LandMaxDuration = 40.0f;

        /// <summary>
        /// Starts at 0, so the first Update with valid inputs picks a target at once; until a pick
        /// succeeds mTargetFlyPos stays the zero vector.
        /// </summary>
        private float mTimeToNewFlyTarget;
        /// <summary>
        /// Turn cap in degrees per second fed to Quaternion.RotateTowards.
        /// </summary>
        private float mFlyRotationSpeed;
        private Vector3 mTargetFlyPos;

        /// <summary>
        /// Flight time before the first landing, drawn when the instance is created.
        /// </summary>
        private float mTimeToLand = UnityEngine.Random.Range(LandMinDelay, LandMaxDelay);
        private float mTimeToTakeoff;
        public bool DoLand = false;
        public bool mLanded = false;
        /// <summary>
        /// Scales turning, forward speed and climb: 1 is full flight, 0 is stopped on the ground.
        /// </summary>
        private float mLandSpeedMultiplier = 1.0f;

        /// <summary>
        /// Per-second rates at which mLandSpeedMultiplier falls toward 0 and rises toward 1, so at
        /// 1.0 a full change takes one second. cLandSpeed is the per-second fraction of the
        /// remaining height removed while landed.
        /// </summary>
        private const float cLandingDecel = 1.0f;
        private const float cTakeoffAccel = 1.0f;
        private const float cLandSpeed = 2.0f;

        public void Update(RTSBaseObjectUX obj, RTSBaseModeUX modeUX)
        {
            // Without a visual or a simulation there is nothing to move or sample, so the frame is
            // skipped and no timer advances.
            if (obj.Visual == null || modeUX == null || modeUX.mSimulation == null)
            {
                return;
            }

            if(mLanded)
            {
                // Landed phase: when the takeoff timer runs out, a new landing delay of 10 to 40
                // seconds is drawn and flight resumes.
                mTimeToTakeoff -= Time.deltaTime;
                if(mTimeToTakeoff <= 0)
                {
                    mTimeToTakeoff = 0;
                    mTimeToLand = UnityEngine.Random.Range(LandMinDelay, LandMaxDelay);
                    mLanded = false;
                }
                
                // Still eases toward 0 on the frame of takeoff; the flight branch raises it again
                // from the next frame.
                mLandSpeedMultiplier = Mathf.MoveTowards(mLandSpeedMultiplier, 0, Time.deltaTime * cLandingDecel);
            }
            else
            {
                // Flying phase: once the landing timer goes negative, the object lands for 8 to 40
                // seconds.
                mTimeToLand -= Time.deltaTime;
                if(mTimeToLand < 0)
                {
                    mTimeToTakeoff = UnityEngine.Random.Range(LandMinDuration, LandMaxDuration);
                    mTimeToLand = 0;
                    mLanded = true;
                }

                mLandSpeedMultiplier = Mathf.MoveTowards(mLandSpeedMultiplier, 1.0f, Time.deltaTime * cTakeoffAccel);
            }

            // The timer resets even when GetRandomFlyPosition finds no target, in which case the
            // previous target is kept.
            mTimeToNewFlyTarget -= Time.deltaTime;
            if (mTimeToNewFlyTarget <= 0)
            {
                GetRandomFlyPosition(obj, obj.ProtoUnit, ref mTargetFlyPos, modeUX.mSimulation, modeUX);
                mTimeToNewFlyTarget = UnityEngine.Random.Range(chooseNewTargetMinTime, chooseNewTargetMaxTime);
            }

            // The cap is re-rolled each frame, but MoveTowards limits its change to 130 per
            // second, so the turn rate drifts smoothly toward the 30 to 70 band.
            float randomRotationSpeed = UnityEngine.Random.Range(30f, 70f);
            mFlyRotationSpeed = Mathf.MoveTowards(mFlyRotationSpeed, randomRotationSpeed, 130 * Time.deltaTime);

            float moveSpeed = 1.7f;

            Vector3 currentFlyTarget = mTargetFlyPos;
            currentFlyTarget.y = Mathf.Lerp(currentFlyTarget.y, obj.Visual.transform.localPosition.y, 1.0f - mFlyRotationSpeed);

            // Zeroing y makes the heading a pure yaw toward the target seen from above; height is
            // handled separately below.
            Vector3 lookDir = mTargetFlyPos - obj.Visual.transform.localPosition;
            lookDir.y = 0;

            Quaternion lookRot = Quaternion.LookRotation(lookDir, Vector3.up);
            if(mFlyRotationSpeed != 1.0f)
            {
                Vector3 rotFlatY = lookRot.eulerAngles;
                rotFlatY.y = Mathf.Lerp(rotFlatY.y, 0, 1.0f - mFlyRotationSpeed);

                lookRot = Quaternion.Euler(rotFlatY);
            }
            
            // Turning is capped at mFlyRotationSpeed degrees per second times the landing
            // multiplier, so a landed object stops turning.
            obj.Visual.transform.localRotation = Quaternion.RotateTowards(obj.Visual.transform.localRotation, lookRot, mFlyRotationSpeed * Time.deltaTime * mLandSpeedMultiplier);


            // Moves along the visual's current facing, not straight at the target, so the path
            // curves as the rotation catches up. Climb toward the target height is limited to one
            // unit per second at full multiplier.
            Vector3 p = obj.Visual.transform.localPosition; 
            p = p + (obj.Visual.transform.rotation * Vector3.forward * obj.ProtoUnit.MoveSpeed.ToFloat() * moveSpeed * mLandSpeedMultiplier * Time.deltaTime);
            p.y = Mathf.MoveTowards(p.y, currentFlyTarget.y, mLandSpeedMultiplier * Time.deltaTime);

            // Landing calcs
            if (mLanded)
            {
                // Lerp removes a fraction deltaTime*2 of the height each frame (about 3.3% at 60
                // fps), so y nears 0 geometrically. The exact-zero test then drops the multiplier
                // to 0 at once.
                p.y = Mathf.Lerp(p.y, 0, Time.deltaTime * cLandSpeed);
                if (p.y == 0)
                {
                    mLandSpeedMultiplier = 0;
                }
            }

            if (mLandSpeedMultiplier == 0)
            {
                obj.SetAnimFloat(cAnimIdSpeed, 0f);
            }
            else
            {
                obj.SetAnimFloat(cAnimIdSpeed, 1f);
            }
            
            obj.Visual.transform.localPosition = p;
        }

        /// <summary>
        /// Picks a point near a randomly drawn other object with a visual and writes it to pos. If
        /// the draw lands on an object that does not qualify, it returns false and leaves pos
        /// unchanged.
        /// </summary>
        bool GetRandomFlyPosition(RTSBaseObjectUX obj, EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnit unit, ref Vector3 pos, RTSSimulation sim, RTSBaseModeUX modeUX)
        {
            // The max-level UX proto is used only at the card's top sublevel and only when one is
            // set; otherwise the unit's normal UX is used. Its Altitude sets the flight height.
            EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitUx ux = null;
            if (obj.SimObject != null)
            {
                if (obj.SimObject.RuntimeCardReference.GetMaxSubLevel() == obj.SimObject.RuntimeCardReference.Sublevel)
                {
                    if (obj.SimObject.RuntimeCardReference.ProtoUnit.UxIdForMaxLevel.IsNotNull)
                    {
                        ux = (EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitUx)obj.ProtoUnit.UxIdForMaxLevel.Proto;
                    }
                    else
                    {
                        ux = unit.UxId.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitUx;
                    }
                }
                else
                {
                    ux = unit.UxId.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitUx;
                }
            }
            else
            {
                ux = unit.UxId.Proto as EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitUx;
            }

            // Two passes: count the non-blocker objects, then walk to the drawn index. If the
            // object at that index lacks a visual or is obj itself, runIdx moves past the draw and
            // no later entry can match, so this round fails. With no candidates, Random.Range(0,
            // 0) returns 0 and the loop finds nothing.
            int numUnits = 0;
            foreach (var kvp in sim.InstanceTable)
            {
                RTSSimObject currSimObj = kvp.Value;              
                if (!currSimObj.IsExpansionBlocker)
                {
                    numUnits++;
                }
            }

            int randUnit = UnityEngine.Random.Range(0, numUnits);
            RTSSimObject targetSimObj = null;
            int runIdx = 0;
            RTSBaseObjectUX targetUXObj = null;
            foreach (var kvp in sim.InstanceTable)
            {
                RTSSimObject currSimObj = kvp.Value;

                if (currSimObj.IsExpansionBlocker)
                {
                    continue;
                }

                // We have found the chosen random one, and this is not the original guy
                if (randUnit == runIdx
                    && modeUX.SimIDToUnityMap.TryGetValue(kvp.Key, out targetUXObj)
                    && targetUXObj != null
                    && targetUXObj.Visual != null 
                    && targetUXObj != obj)
                {
                    targetSimObj = currSimObj;
                    break;
                }

                runIdx++;
            }

            if (targetSimObj == null)
            {
                return false;
            }

            // Offsets the target horizontally by 2 to 8 units and raises it 0 to 8 units above the
            // UX Altitude.
            pos = targetUXObj.Visual.transform.localPosition;

            Vector3 radVector = new Vector3(Mathf.Sin(UnityEngine.Random.Range(0, Mathf.PI)), 0, Mathf.Cos(UnityEngine.Random.Range(0, Mathf.PI)));
            pos = pos + (radVector * UnityEngine.Random.Range(2f, 8f));
            pos.y += UnityEngine.Random.Range(ux.Altitude.ToFloat(), ux.Altitude.ToFloat() + 8);

            return true;
        }
    }

}
