/*
 * Drives the idle life of one troop model in the base-building view. Each frame, Update plays
 * random fidget animations. It then either hands movement to a flyer helper for flying units or
 * runs a ground state machine that moves between Ready, Moving, Training, Defending and Following.
 * ChooseNewAction picks the next activity: defend an assigned building, take a training-ground
 * slot, join or lead a march, or wander to a random placeable cell. StartPathfind turns the chosen
 * grid target into a path that the Moving state follows. March leaders, current defenders and
 * march cooldowns are tracked in dictionaries and sets on the parent build mode, which every troop
 * reads and writes. Setup must run first, because the troop logic in Update is skipped until the
 * asynchronously loaded Visual exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// Builds on RTSBaseObjectUX, whose Visual, BaseModeUX, ProtoUnit, mProtoUX and animator
    /// helpers are used throughout.
    /// </summary>
    public class RTSBuilderTroopUX : RTSBaseObjectUX
    {
        /// <summary>
        /// Start is value 0 and therefore the initial value of mState, so a new ground troop first
        /// snaps to a random wander spot. Flying is forced every frame for air troops. In Following
        /// the troop does nothing itself, and its march leader moves it.
        /// </summary>
        private enum TroopState
        {
            Invalid = -1,
            Start = 0,
            Ready,
            Training,
            Moving,
            Flying,
            Following,
            Defending
        }

        /// <summary>
        /// Animator parameter hashes are computed once. Speed is set to 0 for idle, 1 for walk and
        /// 2 for run. Ready is a bool that is true while the troop stands at a training point.
        /// </summary>
        public static readonly int cAnimIdReady = BFAnimatorUtils.StringToHash("Ready");
        public static readonly int cAnimIdSpeed = BFAnimatorUtils.StringToHash("Speed");
        public static readonly int cAnimIdFidget_01 = BFAnimatorUtils.StringToHash("Fidget_01");
        public static readonly int cAnimIdFidget_02 = BFAnimatorUtils.StringToHash("Fidget_02");

        /// <summary>
        /// One sample of the march leader's world position and rotation. A list of these forms the
        /// trail that followers are placed along.
        /// </summary>
        private struct PosLogEntry
        {
            public Vector3 pos;
            public Quaternion rotation;

            public PosLogEntry(Vector3 _pos, Quaternion _rotation)
            {
                pos = _pos;
                rotation = _rotation;
            }
        }

        /// <summary>
        /// Bit indices into mAnimParamFlags, one per optional fidget trigger.
        /// </summary>
        enum AnimParamFlags
        {
            HasFidget_01,
            HasFidget_02,
        }

        /// <summary>
        /// Records whether the animator controller has each fidget trigger, so Update only fires
        /// triggers that exist. It is filled by InitializeAnimatorParameterChecks.
        /// </summary>
        BitVector64 mAnimParamFlags = new BitVector64();

        public bool AnimatorHasFidget_01 {
            get {
                return mAnimParamFlags[(int)AnimParamFlags.HasFidget_01];
            }
            private set {
                mAnimParamFlags[(int)AnimParamFlags.HasFidget_01] = value;
            }
        }

        public bool AnimatorHasFidget_02 {
            get {
                return mAnimParamFlags[(int)AnimParamFlags.HasFidget_02];
            }
            private set {
                mAnimParamFlags[(int)AnimParamFlags.HasFidget_02] = value;
            }
        }

        /// <summary>
        /// Non-null only for units tagged Flying; it is created in the Setup load callback. Its
        /// presence is what makes IsAirTroop true.
        /// </summary>
        private RTSFlyerUX mFlyerUX;
        /// <summary>
        /// Set when a Moving troop arrives within 1 unit of its target. The Ready state then eases
        /// the rest of the way and clears the flag once position and rotation match exactly.
        /// </summary>
        private bool mIsInterpolating;

        /// <summary>
        /// Extends the base checks with the two fidget triggers, so a missing parameter turns that
        /// fidget off instead of firing an unknown trigger.
        /// </summary>
        protected override void InitializeAnimatorParameterChecks()
        {
            base.InitializeAnimatorParameterChecks();

            AnimatorHasFidget_01 = HasAnimParameter(cAnimIdFidget_01);
            AnimatorHasFidget_02 = HasAnimParameter(cAnimIdFidget_02);
        }

        /// <summary>
        /// The base mode cast to RTSBuildModeUX. It is null when the mode is some other type, and
        /// CleanUp sets it to null. The march and defender registries are reached through it.
        /// </summary>
        public RTSBuildModeUX ParentBuilderUX { get; private set; }

        /// <summary>
        /// Simulation instance id of the building this troop should guard. The value -1 means none,
        /// and only troops with -1 take part in marches.
        /// </summary>
        public int DefendBuildingId = -1;
        /// <summary>
        /// When false, Update still runs fidgets but skips all movement and the state machine.
        /// </summary>
        public bool DoWander = true;

        private bool mIsFollower;
        /// <summary>
        /// Lets a follower that is far from its trail point pathfind there. It is cleared when a
        /// non-Following follower gets within cDistanceBetweenFollowers, after which it only slides
        /// directly.
        /// </summary>
        private bool mCanFollowerPathfind;
        /// <summary>
        /// Reset to FollowerRepathTime each time the leader repaths this follower. A Moving
        /// follower is repathed only while this value is below zero.
        /// </summary>
        private float mFollowerRepathTime;
        private const float FollowerRepathTime = 0.5f;
        /// <summary>
        /// A leader stops recruiting once it has exactly this many followers.
        /// </summary>
        private const int MaxFollowers = 4;
        /// <summary>
        /// The ability picked for the latest training attack. SpawnProjectile and SpawnGroundFX
        /// read it.
        /// </summary>
        private ProtoAbility mCurrentAbility;
        /// <summary>
        /// The training ground that owns the troop's current action point. Projectiles aim at it,
        /// and the point is returned to it when training ends.
        /// </summary>
        private TrainingGroundUX mTrainingGround;

        private bool IsAirTroop { get { return mFlyerUX != null; } }

        private bool mLeadingMarch;
        /// <summary>
        /// Seconds of march left. It counts down only while mLeadingMarch is true.
        /// </summary>
        private float mLeadingMarchTime;
        private bool mLookingForFollowers;
        /// <summary>
        /// The leader's recent positions, oldest first. It is capped at 50 entries by
        /// UpdatePosTrail.
        /// </summary>
        private List<PosLogEntry> mPosTrail = new List<PosLogEntry>();
        public ProtoUnitUx ProtoUX { get { return (ProtoUnitUx)mProtoUX; } }

        /// <summary>
        /// Registers the leader under its ProtoUnit, so there is at most one leader per unit type,
        /// and replaces any existing entry. It also opens recruitment and gives the march a random
        /// length of 15 to 40 seconds.
        /// </summary>
        public void AddMarchLeader(RTSBuilderTroopUX leader)
        {
            ParentBuilderUX.TroopsMarchingLeaders[leader.ProtoUnit] = leader;
            leader.mLeadingMarch = true;
            leader.mLookingForFollowers = true;
            leader.mLeadingMarchTime = UnityEngine.Random.Range(cMarchTimeMin, cMarchTimeMax);
        }

        private List<RTSBuilderTroopUX> mFollowers = new List<RTSBuilderTroopUX>();
        /// <summary>
        /// Ignores a troop that is already a follower. A new follower is put in Following, so its
        /// own ground update idles and the leader's Update moves it. Recruitment closes when the
        /// list reaches MaxFollowers. ChooseNewAction only calls this while recruitment is open, so
        /// that path never goes past four.
        /// </summary>
        public void AddFollower(RTSBuilderTroopUX follower)
        {
            if (!mFollowers.Contains(follower))
            {
                mFollowers.Add(follower);
                follower.mState = TroopState.Following;
                follower.mIsFollower = true;
                follower.mCanFollowerPathfind = true;
                if (mFollowers.Count == MaxFollowers)
                {
                    mLookingForFollowers = false;
                }
            }
        }

        /// <summary>
        /// Finds the point that lies a given path distance behind the leader. It walks from the
        /// newest trail entry to the oldest and adds up segment lengths, starting from the leader's
        /// current position, then interpolates inside the segment where the sum first reaches the
        /// distance. For example, with the leader at z=0 and samples at z=3 and z=6, a distance of
        /// 4 gives d=3 and then d=6, lerp=(4-3)/(6-3)=1/3, and so z=4. It returns false when the
        /// trail is shorter than the distance.
        /// </summary>
        bool GetTrailPos(float distance, out Vector3 pos, out Quaternion rotation)
        {
            float d = 0;
            Vector3 visualPos = Visual.transform.position;
            for (int i =  mPosTrail.Count-1; i >= 0 ; i--)
            {
                var e = mPosTrail[i].pos;
                var oldd = d;
                d += (e - visualPos).magnitude;
                if (d >= distance)
                {
                    var lerp = (distance - oldd) / (d - oldd);
                    // The rotation is blended from the entry before i, or from the leader's own
                    // rotation when i is 0, toward entry i's rotation by the same fraction as the
                    // position.
                    var rot = i == 0 ? Visual.transform.rotation : mPosTrail[i-1].rotation;
                    pos = Vector3.Lerp(visualPos, mPosTrail[i].pos, lerp);
                    rotation = Quaternion.Slerp(rot, mPosTrail[i].rotation, lerp);
                    return true;
                }
                visualPos = e;
            }
            
            pos = Vector3.zero;
            rotation = Quaternion.identity;
            return false;
        }
        /// <summary>
        /// Records a new sample only once the leader has moved more than 1 unit from the last one
        /// (squared distance greater than 1). At 50 entries the oldest is dropped, so the trail
        /// always spans more than 49 units, enough for four followers at 4-unit spacing.
        /// </summary>
        void UpdatePosTrail()
        {
            if (mPosTrail.Count == 0)
            {
                mPosTrail.Add(new PosLogEntry(Visual.transform.position, Visual.transform.rotation));
            }
            else if ((mPosTrail.Last().pos - Visual.transform.position).sqrMagnitude > 1.0f)
            {
                if (mPosTrail.Count >= 50)
                {
                    mPosTrail.RemoveAt(0);
                }
                mPosTrail.Add(new PosLogEntry(Visual.transform.position, Visual.transform.rotation));
            }
        }
        public override void Update()
        {
            base.Update();
            if (Visual == null)
            {
                return;
            }

            // The fidget timer starts at 0, so the first frame that is not Moving fires a fidget
            // at once. While Moving the timer keeps going negative, so a fidget plays as soon as
            // movement ends.
            mFidgetDelay -= Time.deltaTime;
            if (mFidgetDelay < 0 && mState != TroopState.Moving)
            {
                // The integer overload of Random.Range excludes its upper bound, so this returns 0
                // or 1, a 50/50 choice between the two fidgets. If the chosen trigger is missing,
                // nothing plays, but the delay is still re-armed to 10 to 30 seconds.
                if (UnityEngine.Random.Range(0, 2) == 0)
                {
                    if (AnimatorHasFidget_01)
                    {
                        SetAnimTrigger(cAnimIdFidget_01);
                    }
                }
                else
                {
                    if (AnimatorHasFidget_02)
                    {
                        SetAnimTrigger(cAnimIdFidget_02);
                    }
                }
                mFidgetDelay = UnityEngine.Random.Range(cFidgetDelayMin, cFidgetDelayMax);
            }

            if (DoWander)
            {
                if (IsAirTroop)
                {
                    UpdateAirTroop();
                }
                else
                {
                    UpdateGroundTroop();
                }
            }
        }

        /// <summary>
        /// Air troops never enter the ground state machine or the march code, and ChooseNewAction
        /// also returns early for them.
        /// </summary>
        void UpdateAirTroop()
        {
            mState = TroopState.Flying;
            mFlyerUX.Update(this, BaseModeUX);
        }

        void UpdateGroundTroop()
        {
            switch (mState)
            {
                // The first frame places the troop directly at a random placeable cell with a
                // random heading, without walking there. If no cell is found, mTargetPos keeps its
                // previous value.
                case TroopState.Start:
                    {
                        GetRandomWanderPosition(ProtoUnit, BaseModeUX, ref mTargetPos);
                        // A heading in 0..2π. GetTargetTransform multiplies it by 180/π to get
                        // degrees.
                        mTargetAngle = UnityEngine.Random.value * Mathf.PI * 2.0f;

                        Vector3 position;
                        Quaternion rotation;
                        GetTargetTransform(out position, out rotation);

                        Visual.transform.position = position;
                        Visual.transform.rotation = rotation;
                        mState = TroopState.Ready;
                    }
                    break;

                // A follower's movement is driven entirely by its leader's Update.
                case TroopState.Following:
                    break;

                // Glides onto the building's squad node at up to 100 units/s and 300 degrees/s.
                // mDefendTime stops at 0. Once it is zero and the troop has arrived, another
                // troop's ChooseNewAction may replace it. In this class, that replacement is the
                // only way out of Defending.
                case TroopState.Defending:
                    if (mActionNode != null)
                    {
                        Visual.transform.position = Vector3.MoveTowards(Visual.transform.position, mActionNode.transform.position, 100.0f * Time.deltaTime);
                        Visual.transform.rotation = Quaternion.RotateTowards(Visual.transform.rotation, mActionNode.transform.rotation, 300.0f * Time.deltaTime);
                    }

                     if (AnimatorIsActiveAndEnabled)
                    {
                        SetAnimFloat(cAnimIdSpeed, 0); // Idle
                    }

                    mDefendTime -= Time.deltaTime;
                    if (mDefendTime < 0)
                    {
                        mDefendTime = 0;
                    }
                    break;

                // Keeps the troop snapped to its training point while two timers run: the time
                // until the next attack and the time left in the training session.
                case TroopState.Training:
                    if (mActionNode != null)
                    {
                        Visual.transform.position = Vector3.MoveTowards(Visual.transform.position, mActionNode.transform.position, 100.0f * Time.deltaTime);
                        Visual.transform.rotation = Quaternion.RotateTowards(Visual.transform.rotation, mActionNode.transform.rotation, 300.0f * Time.deltaTime);
                    }

                    mTrainingAttackDelay -= Time.deltaTime;

                    mTrainingTime -= Time.deltaTime;
                    // Training is over. The action point is captured in a local because
                    // mActionNode is cleared right after. It returns to the ground's free list
                    // only after cActionNodeCooldown (8 s), so it cannot be reclaimed at once.
                    if (mTrainingTime <= 0)
                    {

                        var trainingGround = mTrainingGround.GetComponent<TrainingGroundUX>();
                        if (trainingGround != null)
                        {
                            var actionNode = mActionNode;
                            BaseModeUX.mTimers.DelayedCall(cActionNodeCooldown, (UXTimer f) =>
                            {
                                trainingGround.UnoccupiedMeleeActionPoints.Add(actionNode);
                            });
                        }

                        SetAnimFloat(cAnimIdSpeed, 0); // Idle
                        SetAnimBool(cAnimIdReady, false);
                        mActionNode = null;
                        ChooseNewAction();
                    }
                    else if (mTrainingAttackDelay <= 0)
                    {
                        if (AnimatorIsActiveAndEnabled && ProtoUnit.AbilityIds.Count > 0)
                        {
                            var abilityData = ProtoUnit.AbilityIds[UnityEngine.Random.Range(0, ProtoUnit.AbilityIds.Count)];
                            mCurrentAbility = abilityData.Proto as ProtoAbility;

                            if (mCurrentAbility != null)
                            {
                                var abilityUX = mCurrentAbility.UxId.Proto as ProtoAbilityUx;
                                if (abilityUX != null)
                                {
                                    List<string> animStates = abilityUX.AnimStates;

                                    if (animStates.Count > 0)
                                    {
                                        string stateName = animStates[UnityEngine.Random.Range(0, animStates.Count)];
                                        SetAnimState(stateName, 0);
                                    }
                                    else
                                    {
                                        List<string> animTriggers = abilityUX.AnimTrigger;
                                        if (animTriggers.Count > 0)
                                        {
                                            string triggerName = animTriggers[UnityEngine.Random.Range(0, animTriggers.Count)];

                                            if (string.IsNullOrEmpty(triggerName))
                                            {
                                                triggerName = "AttackSpecial";
                                            }
                                            SetAnimTrigger(triggerName);
                                        }
                                    }

                                    // The cooldown plus the duration is added to a value that is
                                    // already 0 or below, so any overshoot carries over. For
                                    // example, -0.02 + 2 + 0.5 gives 2.48. If the ability or its
                                    // UX proto is missing, the delay stays at 0 or below and
                                    // another pick is tried next frame.
                                    mTrainingAttackDelay += mCurrentAbility.GetCooldown(ProtoUnit).ToFloat();
                                    mTrainingAttackDelay += mCurrentAbility.Duration.ToFloat();
                                }
                            }
                        }
                    }
                    break;

                case TroopState.Moving:
                    {
                        float moveSpeed;
                        // A nonzero MoveSpeedBuilder overrides everything else. Otherwise Myth and
                        // Hero units use the full MoveSpeed and other units use half. A follower,
                        // or a troop heading to defend, then doubles that: MoveSpeed 6 on a normal
                        // unit gives 3, or 6 as a follower.
                        if (ProtoUnit.MoveSpeedBuilder != FixedPointNumber.Zero)
                        {
                            moveSpeed = ProtoUnit.MoveSpeedBuilder.ToFloat();
                        }
                        else
                        {
                            if (ProtoUnit.Tags[ProtoUnitTag.Myth] || ProtoUnit.Tags[ProtoUnitTag.Hero])
                            {
                                moveSpeed = ProtoUnit.MoveSpeed.ToFloat();
                            }
                            else
                            {
                                moveSpeed = ProtoUnit.MoveSpeed.ToFloat() * 0.5f;
                            }
                        }

                        if (mIsFollower || mMovingToDefend)
                        {
                            moveSpeed *= 2.0f;
                        }

                        BuilderTerrain terrain = BaseModeUX.TerrainVisual;
                        // Without terrain the troop stays in Moving and does not move this frame.
                        if (terrain == null)
                        {
                            return;
                        }

                        Vector3 lastPos = Visual.transform.position;

                        // Set by StartPathfind when the troop starts on a building with a road
                        // marker. The troop first walks straight to that marker and only starts
                        // path following once it is within sqrt(0.1) units horizontally.
                        if (mLerpToStartPos)
                        {
                            var worldPos = terrain.GridToWorldPosition(mGridPosition.x.ToFloat(), mGridPosition.y.ToFloat());
                            var newPos = Vector3.MoveTowards(Visual.transform.position, worldPos, moveSpeed * Time.deltaTime);
                            Visual.transform.rotation = Quaternion.LookRotation(newPos - Visual.transform.position, Vector3.up);
                            Visual.transform.position = newPos;

                            var l = worldPos - newPos; l.y = 0;
                            if (l.sqrMagnitude < 0.1f)
                            {
                                mLerpToStartPos = false;
                            }
                        }

                        // Advances the path follower by this frame's distance in fixed point. The
                        // old height is kept because only grid x and y come back. The troop turns
                        // toward its direction of travel at up to 300 degrees/s.
                        if (!mLerpToStartPos)
                        {
                            if(mGridPathFollower.Path != null)
                                mGridPathFollower.FollowPath(FixedPointNumber.Create(moveSpeed * Time.deltaTime), mGridPosition);
                            
                            if (!mGridPathFollower.DonePathing && mGridPathFollower.Path != null)
                            {
                                mGridPosition = mGridPathFollower.Position;
                                var worldPos = terrain.GridToWorldPosition(mGridPosition.x.ToFloat(), mGridPosition.y.ToFloat());
                                worldPos.y = lastPos.y;

                                Visual.transform.position = worldPos;
                                var targetRotation = Quaternion.LookRotation(Visual.transform.position - lastPos, Vector3.up);
                                Visual.transform.rotation = Quaternion.RotateTowards(Visual.transform.rotation, targetRotation, 300.0f * Time.deltaTime);
                            }
                        }


                        // The path is finished, or there never was one. The troop walks straight
                        // at the target transform until it is within 1 unit, then picks the next
                        // state from mActionNode and mMovingToDefend.
                        if (mGridPathFollower.DonePathing || mGridPathFollower.Path == null)
                        {
                            mLerpToStartPos = false;

                            Vector3 pos;
                            Quaternion rotation;

                            GetTargetTransform(out pos, out rotation);
                            pos.y = Visual.transform.position.y;

                            if ((pos - Visual.transform.position).sqrMagnitude > 1)
                            {
                                var newPos = Vector3.MoveTowards(Visual.transform.position, pos, moveSpeed * Time.deltaTime);
                                Visual.transform.position = newPos;
                                Visual.transform.rotation = Quaternion.LookRotation(Visual.transform.position - lastPos, Vector3.up);

                                if (AnimatorIsActiveAndEnabled)
                                {
                                    SetAnimFloat(cAnimIdSpeed, 1); // Walk
                                }
                            }
                            else
                            {
                                if (mActionNode != null)
                                {
                                    if (mMovingToDefend)
                                    {
                                        mMovingToDefend = false;
                                        // Guards for 8 to 12 seconds before becoming replaceable.
                                        mDefendTime = UnityEngine.Random.Range(8.0f, 12.0f);
                                        mState = TroopState.Defending;
                                    }
                                    else
                                    {
                                        // Setting the attack delay to 0 makes the first training
                                        // attack happen on the next Training frame. The session
                                        // lasts 20 to 40 seconds.
                                        mTrainingAttackDelay = 0.0f;
                                        mTrainingTime = UnityEngine.Random.Range(20.0f, 40.0f);
                                        mState = TroopState.Training;
                                        if (AnimatorIsActiveAndEnabled)
                                        {
                                            SetAnimBool(cAnimIdReady, true);
                                        }
                                    }
                                }
                                else
                                {
                                    mState = (mIsFollower ? TroopState.Following : TroopState.Ready);
                                }

                                // Lets the Ready state close the remaining gap of under 1 unit
                                // smoothly instead of jumping.
                                mIsInterpolating = true;

                                // A march leader keeps its current Speed value, since in Ready it
                                // calls ChooseNewAction right away and moves again.
                                if (AnimatorIsActiveAndEnabled && !mLeadingMarch)
                                {
                                    SetAnimFloat(cAnimIdSpeed, 0); // Idle
                                }
                            }
                        }
                        else
                        {
                            // Still on the path: followers use the run animation and everyone else
                            // walks.
                            if (AnimatorIsActiveAndEnabled)
                            {
                                if (mIsFollower)
                                {
                                    SetAnimFloat(cAnimIdSpeed, 2); // Run
                                }
                                else
                                {
                                    SetAnimFloat(cAnimIdSpeed, 1); // Walk
                                }
                            }
                        }
                    }
                    break;

                case TroopState.Ready:
                    // Moves toward the exact target until it is reached at up to 100 units/s and
                    // 300 degrees/s. MoveTowards and RotateTowards land exactly on the target once
                    // within one step, so the equality test does end the easing.
                    if (mIsInterpolating)
                    {
                        Vector3 position;
                        Quaternion rotation;

                        GetTargetTransform(out position, out rotation);
                        position.y = Visual.transform.position.y;

                        Visual.transform.position = Vector3.MoveTowards(Visual.transform.position, position, 100.0f * Time.deltaTime);
                        Visual.transform.rotation = Quaternion.RotateTowards(Visual.transform.rotation, rotation, 300.0f * Time.deltaTime);

                        if (Visual.transform.position == position && Visual.transform.rotation == rotation)
                        {
                            mIsInterpolating = false;
                        }
                    }

                    // A march leader chooses again on every Ready frame, so it keeps wandering
                    // until the march time ends. Other troops re-roll every 15 to 45 seconds and
                    // act on 40% of the rolls. mWanderDelay starts at 0, so the first Ready frame
                    // rolls at once.
                    if (mLeadingMarch)
                    {
                        ChooseNewAction();
                    }
                    else
                    {
                        mWanderDelay -= Time.deltaTime;
                        if (mWanderDelay < 0)
                        {
                            mWanderDelay = UnityEngine.Random.Range(cWanderDelayMin, cWanderDelayMax);
                            if (UnityEngine.Random.value < cWanderChance)
                            {
                                ChooseNewAction();
                            }
                        }
                    }
                    break;
            }

            // Each frame the leader extends its trail and positions its followers. Follower speed
            // here is 1.5 times the raw MoveSpeed, whatever MoveSpeedBuilder is set to.
            if (mLeadingMarch)
            {
                float followerMoveSpeed = ProtoUnit.MoveSpeed.ToFloat() * 1.5f;
                UpdatePosTrail();

                // Iterating backwards keeps RemoveAt from skipping the entry after a removed
                // follower whose visual is gone.
                for (int i = mFollowers.Count-1; i >= 0; i--)
                {
                    if (mFollowers[i].Visual == null)
                        mFollowers.RemoveAt(i);
                }

                // Follower i targets the trail point 4·(i+1) units behind the leader, so the four
                // slots sit at 4, 8, 12 and 16 units.
                float distanceTraveled = cDistanceBetweenFollowers;
                for (int i = 0; i < mFollowers.Count; ++i)
                {
                    var follower = mFollowers[i];

                    Vector3 trailPos;
                    Quaternion trailRot;
                    if(GetTrailPos(distanceTraveled, out trailPos, out trailRot))
                    {
                        // This is a squared distance to the follower's trail point, not to the
                        // leader. Below 16 (4²) the follower walks, otherwise it runs.
                        float distToLeader = (follower.Visual.transform.position - trailPos).sqrMagnitude;
                        if (distToLeader < cDistanceBetweenFollowers*cDistanceBetweenFollowers)
                        {
                            follower.SetAnimFloat(cAnimIdSpeed, 1); // Walk
                        }
                        else
                        {
                            follower.SetAnimFloat(cAnimIdSpeed, 2); // Run
                        }

                        var followerPos = follower.Visual.transform.position;
                        // A follower already standing exactly on its point is left alone. This
                        // also avoids a zero look direction.
                        if (trailPos != followerPos)
                        {
                            trailRot = Quaternion.LookRotation(trailPos - followerPos);

                            // A pathfinding follower that comes within 4 units rejoins Following
                            // and loses permission to pathfind, so from then on it only slides
                            // along the trail.
                            if (follower.mState != TroopState.Following && distToLeader < cDistanceBetweenFollowers*cDistanceBetweenFollowers)
                            {
                                follower.mCanFollowerPathfind = false;
                                follower.mState = TroopState.Following;
                            }

                            if (follower.mState == TroopState.Following)
                            {
                                // If pathfinding is still allowed and the follower is more than 14
                                // units away (squared distance over 196), it is given a path to
                                // the trail point. Otherwise it slides straight there at 1.5 times
                                // speed.
                                if (follower.mCanFollowerPathfind && distToLeader > 14.0f * 14.0f)
                                {
                                    ParentBuilderUX.TerrainVisual.WorldToGridPosition(trailPos, out follower.mTargetPos);
                                    follower.mTargetAngle = trailRot.eulerAngles.y;
                                    follower.StartPathfind();
                                    follower.mState = TroopState.Moving;
                                    follower.mFollowerRepathTime = FollowerRepathTime;
                                }
                                else
                                {
                                    follower.Visual.transform.position = Vector3.MoveTowards(follower.Visual.transform.position, trailPos, followerMoveSpeed * Time.deltaTime);
                                    follower.Visual.transform.rotation = Quaternion.RotateTowards(follower.Visual.transform.rotation, trailRot, 300.0f * Time.deltaTime);
                                }

                            }
                            else if (follower.mState == TroopState.Moving && follower.mFollowerRepathTime < 0)
                            {
                                // A follower already pathfinding gets a new path to the moving
                                // trail point whenever its repath timer is below zero.
                                ParentBuilderUX.TerrainVisual.WorldToGridPosition(trailPos, out follower.mTargetPos);
                                follower.mTargetAngle = trailRot.eulerAngles.y;
                                follower.StartPathfind();
                                follower.mState = TroopState.Moving;
                                follower.mFollowerRepathTime = FollowerRepathTime;
                            }
                        }
                    }
                    else
                    {
                        // The trail is not yet long enough to reach this slot, so the follower
                        // waits in idle.
                        follower.SetAnimFloat(cAnimIdSpeed, 0); // Idle
                    }
                    distanceTraveled += cDistanceBetweenFollowers;
                }

                // The timer is clamped at 0 so the equality test below fires when the march ends.
                mLeadingMarchTime = Mathf.Max(0, mLeadingMarchTime - Time.deltaTime);
                if (mLeadingMarchTime == 0)
                {
                    // Done making trail, go back to train/building
                    mLeadingMarch = false;

                    // Releases every follower back to normal behaviour and has each one choose a
                    // fresh action.
                    for (int i = 0; i < mFollowers.Count; ++i)
                    {
                        var follower = mFollowers[i];
                        follower.mState = TroopState.Ready;
                        follower.mIsFollower = false;
                        follower.ChooseNewAction();
                    }
                    mFollowers.Clear();

                    // The unit type leaves the leader registry and goes on cooldown for 20 to 75
                    // seconds, during which ChooseNewAction makes no new leader of that type. The
                    // ProtoUnit is copied to a local so the timer removes the same entry.
                    ParentBuilderUX.TroopsMarchingLeaders.Remove(ProtoUnit);
                    var protoUnitCopy = ProtoUnit;

                    ParentBuilderUX.TroopsMarchingDelayed.Add(ProtoUnit);
                    BaseModeUX.mTimers.DelayedCall(UnityEngine.Random.Range(cMarchDelayMin, cMarchDelayMax), (UXTimer f) =>
                    {
                        ParentBuilderUX.TroopsMarchingDelayed.Remove(protoUnitCopy);
                    });

                }
            }
        }

        /// <summary>
        /// A troop in Following is sent to wander at a random placeable cell. A leader drops its
        /// followers but keeps leading until its timer runs out.
        /// </summary>
        public void OnTroopsRemoved()
        {
            if (mState == TroopState.Following)
            {
                GetRandomWanderPosition(ProtoUnit, BaseModeUX, ref mTargetPos);
                StartPathfind();
                mState = TroopState.Moving;
            }

            if (mLeadingMarch)
            {
                mFollowers.Clear();
            }
        }

        /// <summary>
        /// Gives the action node's transform when one is set. Otherwise it gives the target cell in
        /// world space with a Y heading of mTargetAngle·180/π, so π/2 becomes 90 degrees. It gives
        /// the origin and no rotation when there is no terrain.
        /// </summary>
        void GetTargetTransform(out Vector3 position, out Quaternion rotation)
        {
            BuilderTerrain terrain = BaseModeUX.TerrainVisual;
            if (terrain != null)
            {
                if (mActionNode != null)
                {
                    position = mActionNode.transform.position;
                    rotation = mActionNode.transform.rotation;
                }
                else
                {
                    position = terrain.GridToWorldPosition(mTargetPos.x.ToFloat(), mTargetPos.y.ToFloat()); ;
                    rotation = Quaternion.Euler(0, (180.0f / Mathf.PI) * mTargetAngle, 0); ;
                }
            }
            else
            {
                position = Vector3.zero;
                rotation = Quaternion.Euler(0, 0, 0);
            }
        }

        /// <summary>
        /// Builds the set of cells a troop may stand on. With a headquarters, it uses the
        /// headquarters' placement cells limited to buildable zones. Without one, it uses
        /// deployment cells for the unit, filtered by its behaviour's pathable cells. Obstructed
        /// cells are then removed, and Myth units also lose building gutter cells.
        /// </summary>
        public static BitSet GetPlaceableCells(ProtoUnit unit, RTSBaseModeUX baseModeUX)
        {
            ProtoMap map = baseModeUX.mSimulation.Map;

            BitSet placableCells = null;

            RTSBuilderSim sim = baseModeUX.mSimulation as RTSBuilderSim;
            RTSBuilderObject hq = sim != null ? sim.GetHeadquarters() : null;
            if (hq != null)
            {
                map.SetupBuildingPlacementCells(hq.ProtoBuilding, ref placableCells);
                map.ConstrainBuildingPlacementCellsToBuildableZones(hq.ProtoBuilding, placableCells);
            }
            else
            {
                // Flood-fill from all map edges to leave in the cells that Are Placeable.
                map.SetupDeploymentCells(unit, ref placableCells);

                // Remove cells that are unreachable due to deadlocking terrain & pathable base tiles.
                ProtoUnitBehavior behav = unit.BehaviorId.Proto as ProtoUnitBehavior;
                if (behav != null)
                {
                    behav.PopulatePathableCells(placableCells, baseModeUX.mSimulation);
                }
            }

            placableCells.AndNot(baseModeUX.mSimulation.Grid.PathingCellObstructions);

            if (unit.Tags[ProtoUnitTag.Myth])
            {
                placableCells.AndNot(baseModeUX.mSimulation.Grid.BuildingGutterCells);
            }

            // Additional hack: Remove cells outside of existing placed buildings.
            // Flood filling from map edges is very expensive, just spawn troops at our land mass.

            var sectionMin = new Vec2i16((short)32767, (short)32767);
            var sectionMax = new Vec2i16((short)-32768, (short)-32768);
            // Builds a box around walls and foundations whose x is above 1. The minimum takes the
            // smallest coordinates. The maximum moves to pos + footprint.x only when pos is more
            // than footprint.x past it. For example, from the sentinel, a building at x=10 with
            // footprint 3 sets max 13, and a later one at x=12 leaves it, since 16 < 12 is false.
            foreach (var instancePair in baseModeUX.mSimulation.InstanceTable)
            {
                var building = instancePair.Value as RTSBuilderObject;
                if (building != null)
                {
                    if (building.IsWall || building.ProtoBuilding.IsFoundation)
                    {
                        if (building.Position.x > 1)
                        {
                            Vec2i16 pos = building.Position.ToVec2i16();
                            short footprint = building.ProtoBuilding.Footprint.x;
                            if (sectionMin.x > pos.x)
                                sectionMin.x = pos.x;
                            if (sectionMin.y > pos.y)
                                sectionMin.y = pos.y;
                            if (sectionMax.x + footprint < pos.x)
                                sectionMax.x = (short)(pos.x + footprint);
                            if (sectionMax.y + footprint < pos.y)
                                sectionMax.y = (short)(pos.y + footprint);
                        }
                    }
                }
            }
            // The sentinel is still 32767 when no qualifying building was found. In that case no
            // clipping happens. Otherwise every cell outside the box is cleared.
            if (sectionMin.x != 32767)
            {
                var clippedPlacableCells = new BitSet(placableCells.Length, false, true);
                clippedPlacableCells.Clear();

                foreach (var cell in map.Cells(sectionMin, sectionMax - sectionMin))
                {
                    clippedPlacableCells[cell.Index] = placableCells[cell.Index];
                }

                placableCells = clippedPlacableCells;
            }

            return placableCells;
        }

        /// <summary>
        /// Fills pos with a random placeable grid cell where the unit's footprint fits and returns
        /// true. On a null unit it asserts and returns false. When no cell is placeable or none
        /// passes the footprint check, it returns false and leaves pos unchanged.
        /// </summary>
        public static bool GetRandomWanderPosition(ProtoUnit unit, RTSBaseModeUX baseModeUX, ref FVector2 pos)
        {
            if (unit == null)
            {
                BFDebug.Assert("unit != null");
                return false;
            }

            ProtoMap map = baseModeUX.mSimulation.Map;
            BitSet placableCells = GetPlaceableCells(unit, baseModeUX);

            if (placableCells.IsAllClear)
            {
                return false;
            }

            Vec2i16 footprint = unit.Footprint;

            // Candidates are drawn at random, and a cell that fails the footprint check is
            // removed, so each cell is tested at most once.
            List<int> available = new List<int>(placableCells.SetBitIndices);

            while (available.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, available.Count - 1);
                int availableCell = available[index];
                Vec2i16 gridPosition;
                map.ConvertGridIndexToGridCoords(availableCell, out gridPosition);
                bool result = map.IsPositionValidForPlacement(placableCells, gridPosition, footprint);
                if (result)
                {
                    pos = gridPosition.ToFVector2();
                    return true;
                }
                else
                {
                    available.RemoveAt(index);
                }
            }

            return false;
        }

        /// <summary>
        /// True when any of the unit's abilities has a nonzero ProjectileSpeed. ChooseNewAction
        /// uses this to send a troop only to training grounds whose Ranged flag matches.
        /// </summary>
        static bool IsProjectileUnit(ProtoUnit protoUnit)
        {
            foreach (var abilityData in protoUnit.AbilityIds)
            {
                var ability = abilityData.Proto as ProtoAbility;
                if (ability != null)
                {
                    if (ability.ProjectileSpeed != FixedPointNumber.Zero)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Seconds between fidgets.
        /// </summary>
        public const float cFidgetDelayMin = 10.0f;
        public const float cFidgetDelayMax = 30.0f;
        /// <summary>
        /// Seconds between wander rolls, and the chance that a roll picks a new action.
        /// </summary>
        const float cWanderDelayMin = 15.0f;
        const float cWanderDelayMax = 45.0f;
        const float cWanderChance = 0.4f;
        /// <summary>
        /// Length of a march in seconds.
        /// </summary>
        const float cMarchTimeMin = 15.0f;
        const float cMarchTimeMax = 40.0f;
        /// <summary>
        /// Cooldown in seconds before the same unit type may lead another march.
        /// </summary>
        const float cMarchDelayMin = 20.0f;
        const float cMarchDelayMax = 75.0f;
        const float cTrainDurationMin = 20.0f;
        const float cTrainDurationMax = 40.0f;
        /// <summary>
        /// Chance that ChooseNewAction looks for a training ground at all.
        /// </summary>
        const float cTrainChance = 0.4f;
        const float cDefendTimeMin = 8.0f;
        const float cDefendTimeMax = 12.0f;
        /// <summary>
        /// Seconds before a vacated training point can be claimed again.
        /// </summary>
        const float cActionNodeCooldown = 8.0f;

        /// <summary>
        /// The training point or building squad node the troop is heading to or standing at. It is
        /// null while wandering or following.
        /// </summary>
        UnityEngine.GameObject mActionNode;
        /// <summary>
        /// True from defender assignment until arrival. It doubles move speed and makes arrival
        /// lead to Defending instead of Training.
        /// </summary>
        bool mMovingToDefend;

        TroopState mState;

        float mTrainingAttackDelay;
        float mDefendTime;
        float mTrainingTime;
        /// <summary>
        /// Spacing between followers along the trail. It is also the walk/run threshold and the
        /// distance at which a follower rejoins the trail.
        /// </summary>
        const float cDistanceBetweenFollowers = 4.0f;

        float mFidgetDelay;
        float mWanderDelay;

        /// <summary>
        /// Picks the next activity in priority order. Defending the assigned building comes first,
        /// then a training slot, then marching, and otherwise wandering. Air troops are skipped.
        /// </summary>
        public void ChooseNewAction()
        {
            if (IsAirTroop)
            {
                return;
            }

            // Always check if there's a training field available
            TrainingGroundUX trainingGround = null;
            bool isRangedUnit = IsProjectileUnit(ProtoUnit);
            // On a 40% roll, takes the first training target that has a free action point and
            // whose Ranged flag matches this unit.
            if (UnityEngine.Random.value <= cTrainChance)
            {
                foreach (var trainer in ParentBuilderUX.TerrainVisual.RoadPatchManager.TrainingTargets)
                {
                    var trainingTarget = trainer.GetComponent<TrainingGroundUX>();
                    if (trainingTarget.UnoccupiedMeleeActionPoints.Count > 0 && trainingTarget.Ranged == isRangedUnit)
                    {
                        trainingGround = trainingTarget;
                        break;
                    }
                }
            }

            // A troop may take over a building if nobody defends it yet, or if the current
            // defender has arrived and its defend time has run out. Leaders keep marching instead.
            if (DefendBuildingId != -1 && !mLeadingMarch)
            {
                // Check if someone is already defending this building, if they have been there for a while swap
                bool intruderReady = false;
                if (ParentBuilderUX.AssignedDefenderTroops.ContainsKey(DefendBuildingId))
                {
                    var defender = ParentBuilderUX.AssignedDefenderTroops[DefendBuildingId];
                    if (!defender.mMovingToDefend && defender.mDefendTime <= 0)
                    {
                        intruderReady = true;
                    }
                }
                else
                {
                    intruderReady = true;
                }

                if (intruderReady)
                {
                    // This troop will replace the current defender only after this one reaches the their defense point
                    // Make the current defender wander
                    if (ParentBuilderUX.AssignedDefenderTroops.ContainsKey(DefendBuildingId))
                    {
                        var defender = ParentBuilderUX.AssignedDefenderTroops[DefendBuildingId];
                        if (defender != null)
                        {
                            // The displaced defender gets a random heading and wander cell and
                            // leaves at once. Its mMovingToDefend is cleared, so it walks at
                            // normal speed.
                            defender.mTargetAngle = UnityEngine.Random.value * Mathf.PI * 2.0f;
                            defender.mActionNode = null;
                            defender.mMovingToDefend = false;
                            GetRandomWanderPosition(defender.ProtoUnit, BaseModeUX, ref defender.mTargetPos);
                            defender.StartPathfind();
                            defender.mState = TroopState.Moving;
                        }
                    }

                    ParentBuilderUX.AssignedDefenderTroops[DefendBuildingId] = this;

                    // Send this unit to defend
                    var building = ParentBuilderUX.SimIDToUnityMap[DefendBuildingId] as RTSBuilderObjectUX;
                    if (building != null)
                    {
                        BuilderTerrain terrain = BaseModeUX.TerrainVisual;
                        var squadPoint = Utility.GetNamedChild(building.Visual.gameObject, "squad");
                        if (squadPoint)
                        {
                            mMovingToDefend = true;
                            mActionNode = squadPoint;

                            var trainPosition = mActionNode.transform.position;
                            Quaternion defendRotation;
                            // With mActionNode set, GetTargetTransform returns the squad node's
                            // own position, which becomes the grid target.
                            GetTargetTransform(out trainPosition, out defendRotation);
                            terrain.WorldToGridPosition(trainPosition, out mTargetPos);
                            mTargetAngle = mActionNode.transform.rotation.eulerAngles.y;
                            StartPathfind();
                            mState = TroopState.Moving;

                            ParentBuilderUX.AssignedDefenderTroops[DefendBuildingId] = this;

                            return;
                        }
                    }
                }
            }

            // Myth units never train. A found ground is then ignored, and the troop falls through
            // to marching or wandering.
            if (trainingGround != null && !mLeadingMarch)
            {
                if (!ProtoUnit.Tags[ProtoUnitTag.Myth]) //Cut myths from training!
                {
                    BuilderTerrain terrain = BaseModeUX.TerrainVisual;
                    // Claims the point by removing it from the free list. The Training state gives
                    // it back after the cooldown. A null entry is consumed and the troop does
                    // nothing more this call.
                    GameObject trainingPoint = trainingGround.UnoccupiedMeleeActionPoints[0];
                    trainingGround.UnoccupiedMeleeActionPoints.RemoveAt(0);

                    if (trainingPoint != null)
                    {
                        mActionNode = trainingPoint;
                        mMovingToDefend = false;

                        var trainPosition = mActionNode.transform.position;
                        Quaternion defendRotation;
                        GetTargetTransform(out trainPosition, out defendRotation);
                        terrain.WorldToGridPosition(trainPosition, out mTargetPos);
                        mTargetAngle = mActionNode.transform.rotation.eulerAngles.y;
                        mTrainingGround = trainingGround;
                        StartPathfind();
                        mState = TroopState.Moving;
                    }
                    return;
                }
            }

            // Only troops without a building join marches. A troop joins its unit type's leader
            // while that leader is recruiting. If there is no leader and the type is not on
            // cooldown, a non-Myth, non-Hero troop becomes leader itself. The mLeadingMarch guard
            // stops a leader from adding itself as a follower.
            if (DefendBuildingId == -1)
            {
                if (ParentBuilderUX.TroopsMarchingLeaders.ContainsKey(ProtoUnit))
                {
                    var leader = ParentBuilderUX.TroopsMarchingLeaders[ProtoUnit];
                    if (!mLeadingMarch)
                    {
                        if (leader.mLookingForFollowers)
                        {
                            leader.AddFollower(this);
                        }
                    }
                }
                else if (!ParentBuilderUX.TroopsMarchingDelayed.Contains(ProtoUnit))
                {
                    if (!ProtoUnit.Tags[ProtoUnitTag.Myth] && !ProtoUnit.Tags[ProtoUnitTag.Hero])
                    {
                        AddMarchLeader(this);
                    }
                }
            }

            // Every troop not now Following wanders to a random cell. This includes a new leader,
            // whose walk lays down the trail.
            if (mState != TroopState.Following)
            {
                mTargetAngle = UnityEngine.Random.value * Mathf.PI * 2.0f;
                GetRandomWanderPosition(ProtoUnit, BaseModeUX, ref mTargetPos);
                StartPathfind();
                mState = TroopState.Moving;
            }
        }

        /// <summary>
        /// Fires a training projectile. It needs a training ground, a current ability and preloaded
        /// VFX for that ability. The projectile asset loads asynchronously, and the callback builds
        /// the projectile.
        /// </summary>
        public void SpawnProjectile(int projectileIndex)
        {
            if (mTrainingGround != null && mCurrentAbility != null)
            {
                ProtoAbilityUx protoAbilityUX = mCurrentAbility.UxId.Proto as ProtoAbilityUx;
                RTSBuildModeUX.AbilityVFXInfo vfxInfo;
                RTSBuildModeUX buildMode = (RTSBuildModeUX)BaseModeUX;
                if (!buildMode.PreloadedAbilities.TryGetValue(mCurrentAbility, out vfxInfo))
                    return;

                UxManager.FXAssetCache.LoadAsset<UnityEngine.GameObject>(protoAbilityUX.ProjectileFx, this,
                    (assetName, asset) =>
                    {
                        if (asset == null)
                        {
                            BFDebug.Assert(assetName + " failed to load");
                            return;
                        }
                        var go = UnityEngine.Object.Instantiate(asset);
                        go.SetActive(false);

                        RTSBaseObjectVisual visual = go.GetComponent<RTSBaseObjectVisual>();
                        if (visual == null)
                        {
                            visual = go.AddComponent<RTSBaseObjectVisual>();
                        }

                        // The projectile starts at the troop, or at the named launch point if the
                        // model has one. It ends at a random target point of the ground, or at the
                        // ground itself when there are none.
                        var projectile = new RTSBattleProjectileUx();
                        projectile.mSimulation = BaseModeUX.mSimulation;
                        projectile.SetVisual(visual);
                        projectile.SetParent(BaseModeUX.TerrainVisual.EffectsParent);
                        projectile.Visual.gameObject.name = "bullet";
                        projectile.Visual.transform.position = Visual.transform.position;
                        projectile.Visual.transform.rotation = Visual.transform.rotation;
                        projectile.TargetOffset = Vector3.zero;

                        string projectileLaunch = protoAbilityUX.GetProjectileLaunchPoint(projectileIndex);
                        if (!string.IsNullOrEmpty(projectileLaunch))
                        {
                            var launchPoint = Utility.GetNamedChild(Visual.gameObject, projectileLaunch);
                            if(launchPoint != null)
                            {
                                projectile.Visual.transform.position = launchPoint.transform.position;
                                projectile.Visual.transform.rotation = launchPoint.transform.rotation;
                            }
                        }

                        projectile.StartPos = projectile.Visual.transform.position;

                        projectile.TargetGO = mTrainingGround.gameObject;
                        if (mTrainingGround.TargetPoints.Count == 0)
                        {
                            projectile.EndPos = projectile.TargetGO.transform.position;
                        }
                        else
                        {
                            projectile.EndPos = mTrainingGround.TargetPoints[UnityEngine.Random.Range(0, mTrainingGround.TargetPoints.Count)].transform.position;
                        }

                        // Duration is distance over ProjectileSpeed and arc height is distance
                        // times the arc factor. For example, 12 units at speed 24 gives 0.5 s, and
                        // an arc factor of 0.25 gives a height of 3.
                        float distToTarget = (projectile.EndPos - projectile.StartPos).magnitude;
                        float duration = distToTarget / mCurrentAbility.ProjectileSpeed.ToFloat();
                        projectile.Duration = duration;
                        projectile.TimeLeft = projectile.Duration;
                        projectile.ArcHeight = distToTarget * protoAbilityUX.ProjectileArc.ToFloat();
                        visual.UXObject = projectile;
                        visual.gameObject.SetActive(true);

                        buildMode.Projectiles.Add(projectile);

                        string groundEffectName = protoAbilityUX.GroundEffectAttackNormal;
                        if (!string.IsNullOrEmpty(groundEffectName))
                        {
                            // The ground effect appears at the end point after twice the flight
                            // time, and only if the build mode still has terrain then.
                            buildMode.mTimers.DelayedCall(duration * 2.0f, delegate (UXTimer t)
                            {
                                if (buildMode != null && buildMode.TerrainVisual != null)
                                {
                                    UnityEngine.Object.Instantiate(vfxInfo.GroundFX, projectile.EndPos, Quaternion.identity);
                                }
                            });
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Spawns the ability's ground effect at once at a random target point of the training
        /// ground, or at the ground itself when there are none. The guards are the same as in
        /// SpawnProjectile.
        /// </summary>
        public void SpawnGroundFX(int projectileIndex)
        {
            if (mTrainingGround != null && mCurrentAbility != null)
            {
                ProtoAbilityUx protoAbilityUX = mCurrentAbility.UxId.Proto as ProtoAbilityUx;
                RTSBuildModeUX.AbilityVFXInfo vfxInfo;
                RTSBuildModeUX buildMode = (RTSBuildModeUX)BaseModeUX;
                if (!buildMode.PreloadedAbilities.TryGetValue(mCurrentAbility, out vfxInfo))
                    return;

                Vector3 targetPos;
                if (mTrainingGround.TargetPoints.Count == 0)
                {
                    targetPos = mTrainingGround.gameObject.transform.position;
                }
                else
                {
                    targetPos = mTrainingGround.TargetPoints[UnityEngine.Random.Range(0, mTrainingGround.TargetPoints.Count)].transform.position;
                }

                string groundEffectName = protoAbilityUX.GroundEffectAttackNormal;
                if (!string.IsNullOrEmpty(groundEffectName) && buildMode != null && buildMode.TerrainVisual != null)
                {
                    UnityEngine.Object.Instantiate(vfxInfo.GroundFX, targetPos, Quaternion.identity);
                }
            }
        }

        /// <summary>
        /// True only when the position, converted to integer cell coordinates, gives an index
        /// inside the map whose placeable bit is set.
        /// </summary>
        public bool IsValidStartPosition(FVector2 pos, BitSet placeableBits, ProtoMap map)
        {
            var index = map.ConvertGridCoordsToGridIndex(pos.ToVec2i16());
            if (index < 0 || index >= map.CellCountTotal || !placeableBits[index])
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Current fixed-point grid position. The path follower advances it and the Moving state
        /// reads it back.
        /// </summary>
        FVector2 mGridPosition;
        /// <summary>
        /// Heading used when there is no action node. It is multiplied by 180/π in
        /// GetTargetTransform.
        /// </summary>
        float mTargetAngle;
        /// <summary>
        /// Grid cell the troop is heading for. Set before StartPathfind and read by it.
        /// </summary>
        FVector2 mTargetPos;
        bool mLerpToStartPos;
        /// <summary>
        /// Builds a path from the troop's current cell to mTargetPos and loads it into
        /// mGridPathFollower. If no placeable start cell or no path is found, it returns without
        /// changing mGridPathFollower.
        /// </summary>
        void StartPathfind()
        {
            BuilderTerrain terrain = BaseModeUX.TerrainVisual;
            if (terrain == null)
            {
                return;
            }

            FVector2 gridPosSaved = mTargetPos;

            terrain.WorldToGridPosition(Visual.transform.position, out mGridPosition);
            // Clamps negative grid coordinates to zero so the footprint lookup and placement
            // checks start inside the map.
            if (mGridPosition.x < FixedPointNumber.Zero)
                mGridPosition.x = FixedPointNumber.Zero;
            if (mGridPosition.y < FixedPointNumber.Zero)
                mGridPosition.y = FixedPointNumber.Zero;

            mLerpToStartPos = false;
            // If any object under the unit's footprint has a child named road, the path starts
            // from that marker instead. mLerpToStartPos then has the troop walk to the marker
            // first.
            List<RTSSimObject> objectsAlongRoad = ParentBuilderUX.mBuilderSim.Grid.GetObjectInCellsFromFootprint(mGridPosition.ToVec2i16(), ProtoUnit.Footprint.ToFVector2(), null);
            foreach (RTSSimObject hit in objectsAlongRoad)
            {
                int instanceID = hit.InstanceID;
                RTSBaseObjectUX uxHit;
                ParentBuilderUX.SimIDToUnityMap.TryGetValue(instanceID, out uxHit);
                if (uxHit != null)
                {
                    GameObject roadMarker = Utility.GetNamedChild(uxHit.Visual.gameObject, "road");
                    if (roadMarker != null)
                    {
                        terrain.WorldToGridPosition(roadMarker.transform.position, out mGridPosition);

                        mLerpToStartPos = true;
                        break;
                    }
                }
            }

            GridPathRequest pr = new GridPathRequest();

            // for start position use actual position since we don't start moving immediately
            FVector2 placeablePos = FVector2.NegativeOne;
            // The start cell must be placeable. If it is not, the search steps one unit at a time
            // toward the target and tests up to ToInt of the distance positions. For example, from
            // (0,0) to (3,4), the direction is (0.6,0.8) and up to 5 points are tested, starting
            // at (0,0).
            var placeableCells = GetPlaceableCells(ProtoUnit, BaseModeUX);
            if (IsValidStartPosition(mGridPosition, placeableCells, BaseModeUX.mSimulation.Map))
            {
                placeablePos = mGridPosition;
            }
            else
            {
                // When the start cell is not placeable, the code steps one unit at a time toward
                // the saved target and uses the first placeable cell it finds.
                var dir = (gridPosSaved - mGridPosition).Normalize();
                var d = (gridPosSaved - mGridPosition).Magnitude();

                var maxSteps = d.ToInt();
                var startPos = mGridPosition;
                for (int i = 0; i < maxSteps; i++)
                {
                    if (IsValidStartPosition(startPos, placeableCells, BaseModeUX.mSimulation.Map))
                    {
                        placeablePos = startPos;
                        break;
                    }
                    startPos = startPos + dir;
                }

                if (placeablePos.IsNegative)
                {
                    // No placeable cell found.
                    return;
                }
            }

            pr.mStartPos = placeablePos;
            pr.mTargetPos = gridPosSaved;
            pr.mProtoUnit = ProtoUnit;
            RTSGridPather gridPather = BaseModeUX.mSimulation.Grid.Pather;

            // The shared pather is initialized before every request.
            gridPather.Initialize();
            GridPath gridPath = gridPather.UxPath(pr);
            if (gridPath == null)
            {
                return;
            }

            // The follower starts at the placeable start cell and is then advanced with a step of
            // One from the current grid position. This can differ from the start when the start
            // was moved to a placeable cell.
            mGridPathFollower.Initialize(gridPath, pr.mStartPos);

            FixedPointNumber initialDelta = FixedPointNumber.One;
            mGridPathFollower.FollowToNearestRawPoint(initialDelta, mGridPosition);
        }

        /// <summary>
        /// Holds the current path. Path stays null until the first successful StartPathfind, and
        /// the Moving state treats null as arrived.
        /// </summary>
        GridPathFollower mGridPathFollower = new GridPathFollower();

        /// <summary>
        /// Picks the max-level visual when the unit defines one, then loads the model
        /// asynchronously. The callback stops, without calling the caller's callback, when the
        /// asset fails to load or the terrain or citizens parent is gone. Otherwise it builds the
        /// visual and animator and parents the model. Flying units get a landing flyer helper and
        /// start at the headquarters' position.
        /// </summary>
        public override void Setup(ProtoId protoId, bool isMaxLevel, RTSBaseModeUX baseMode, Action callback)
        {
            base.Setup(protoId, isMaxLevel, baseMode, callback);

            ParentBuilderUX = baseMode as RTSBuildModeUX;
            if (isMaxLevel)
            {
                if (ProtoUnit.UxIdForMaxLevel.IsNotNull)
                {
                    mProtoUX = ProtoUnit.UxIdForMaxLevel.Proto as ProtoPlaceableUx;
                }
            }

            UxManager.UnitAssetCache.LoadAsset<UnityEngine.GameObject>(mProtoUX.VisualName, this,
                    (assetName, asset) =>
                    {
                        if (asset == null)
                        {
                            BFDebug.Assert(assetName + " failed to load");
                            return;
                        }

                        if (baseMode == null || baseMode.TerrainVisual == null || baseMode.TerrainVisual.CitizensParent == null) return;
                        
                        GameObject go = UnityEngine.Object.Instantiate(asset);

                        InitializeVisual(go);
                        InitializeAnimator(go);

                        SetParent(baseMode.TerrainVisual.CitizensParent);

                        if (ProtoUnit.Tags[ProtoUnitTag.Flying])
                        {
                            mFlyerUX = new RTSFlyerUX();
                            mFlyerUX.DoLand = true;
                            if (ParentBuilderUX != null)
                            {
                                var hq = ParentBuilderUX.mBuilderSim.GetHeadquarters();
                                if (hq != null)
                                {
                                    var hqUx = ParentBuilderUX.GetUxObjectByInstanceID(hq.InstanceID);
                                    if (hqUx != null)
                                    {
                                        go.transform.position = hqUx.Visual.gameObject.transform.position;
                                    }
                                }
                            }
                        }
                        if (callback != null)
                            callback();
                    }
                );
        }

        /// <summary>
        /// Keeps ParentBuilderUX matching the new base mode, so the registries are reached through
        /// the right object.
        /// </summary>
        public override void SetUX(RTSBaseModeUX ux)
        {
            base.SetUX(ux);
            ParentBuilderUX = ux as RTSBuildModeUX;
        }

        /// <summary>
        /// Drops followers, the action node and the parent reference before the base cleanup. This
        /// method itself does not remove the troop from the march or defender registries.
        /// </summary>
        public override void CleanUp()
        {
            if (mFollowers != null)
            {
                mFollowers.Clear();
            }

            mActionNode = null;

            ParentBuilderUX = null;

            base.CleanUp();
        }
    }
}
