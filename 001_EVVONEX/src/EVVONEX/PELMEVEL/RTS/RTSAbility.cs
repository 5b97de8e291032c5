/*
 * Models one runtime ability bound to a card reference, plus the state needed to decide whether
 * and how it fires. Each constructor resolves the card, spell and ability protos through
 * SetCardReference, which rebuilds the runtime effect list from the proto ability. SetCachedValues
 * later attaches card-level cached values, appends effects granted by skills, and pushes
 * per-effect cached values into the effects. Before casting, readiness checks look at remaining
 * uses, the cooldown held in ReadyTime, the trigger bits, and the target or area.
 * CastEffectsByTrigger then rolls the ability's chance and each effect's chance. Temporary
 * parameter mods are kept in slot lists indexed by a bit vector and feed the CalculateFinalValue
 * overloads; spell abilities also schedule and track timed casts of their spell passive abilities
 * when they deal damage or kill.
 */
using System;
using System.Collections.Generic;

using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Every public constructor and static factory chains to the private constructor below, which
    /// sets the no-owner defaults, the invalid ready time and an empty Effects list.
    /// </summary>
    public sealed class RTSAbility : IDisposable
    {
        /// <summary>
        /// Card-level values of the owner, passed to GetBaseDamageDealt and read by
        /// GetDamageModifier and GetDamage; it stays null until SetCachedValues supplies it, and
        /// those methods then skip the card-based parts.
        /// </summary>
        TeamCardCachedValues  mOwnerCardCachedValues;
        /// <summary>
        /// Captured from the owner's ProtoUnit at construction and copied by Clone; ActivationCost
        /// passes it to the global ManaCost modifier lookup.
        /// </summary>
        UnitTagsData          mOwnerUnitTags;
        /// <summary>
        /// When non-null, it supplies the activation cost, ranges, cast time, cooldown, UX, root
        /// effect amount and duration, and per-effect values; when null, those come from the proto
        /// ability instead.
        /// </summary>
        CachedAbilityValues   mCachedValues;

        /// <summary>
        /// Indexed by (int)AbilityTrigger. InitEffectsFromProtoAbility resets it from the proto, so
        /// a value set by SetRuntimeOverrides only lasts if it is applied after the card reference
        /// is set.
        /// </summary>
        public EVVONEX.Core.Collections.BitVector32    Triggers;
        /// <summary>
        /// Slot i in this list and in mParameterModEffectsLifeTimes belong together, and are in use
        /// only while bit i of mActiveParameterModEffectIndices is set; both lists are created on
        /// the first AddParameterMod.
        /// </summary>
        List<AbilityParameterModEffect>           mParameterModEffects;
        List<EffectLifeTimeHandle>                mParameterModEffectsLifeTimes;
        /// <summary>
        /// Set only by SetRuntimeOverrides. When HasOverrideChanceValue holds, it replaces the
        /// Chance parameter after the cached-value step and before parameter mods.
        /// </summary>
        FixedPointNumber                          mOverrideChanceValue = FixedPointNumber.NegativeOne;     // Negative -> no override value

        /// <summary>
        /// ProtoCard and ProtoSpell are read from CardReference in SetCardReference; mProtoAbility
        /// comes from there too unless an explicit override ability is passed.
        /// </summary>
        public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoCard     ProtoCard;
        public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoSpell    ProtoSpell;
        public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoAbility  mProtoAbility;


        /// <summary>
        /// While this is Null, UserTeam reports Team.None; the Target and SpellPassiveIndex fields
        /// classify the ability as god passive, spell or spell passive.
        /// </summary>
        public RTSAbilityHandle         Handle = RTSAbilityHandle.Null;
        public RuntimeCardReference     CardReference = RuntimeCardReference.Null;
        /// <summary>
        /// A value of -1 means no owner: GetOwnerUnit returns null, and the work output and damage
        /// modifier skip the owner's contribution.
        /// </summary>
        public int                      OwnerUnitId = -1;
        /// <summary>
        /// A value of -1 means unlimited uses: IsAbilityStillUsable only fails at exactly 0, and
        /// ScheduleCastAbility only decrements positive counts (2 -&gt; 1 -&gt; 0 ends it, while -1
        /// stays -1).
        /// </summary>
        public int                      NumUses = -1;
        public bool                     IsRuntimeAbility = false;
        /// <summary>
        /// Any positive value takes priority over both the cached cooldown and the proto cooldown
        /// in CooldownTimeSpan.
        /// </summary>
        public TimeSpan                 CooldownTimeOverride = TimeSpan.Zero;

        public List<RTSBaseEffect> Effects { get; private set; }
        /// <summary>
        /// CalculateCachedValues resets this to false, and a CalculateFinalValue overload sets it
        /// when an active mod changes a value, so it describes the calls made since the last
        /// recalculation.
        /// </summary>
        public bool AnyEffectsUseParameterMods { get; private set; }

        /// <summary>
        /// The position in Effects of the runtime effect built from the proto's root effect, or -1
        /// when there is none; in that case RootEffect returns null and the radius copy in
        /// CalculateFinalValue is skipped.
        /// </summary>
        int mRootEffectIndex = -1;

        /// <summary>
        /// Guards AddAdditionalEffects from appending twice; SetCachedValues clears it before each
        /// skill batch so that several batches can be appended in one pass.
        /// </summary>
        bool mAppliedAdditionalEffects = false;

        // Spell passive ability timers
        List<RTSTimerBase> mScheduledAbilityCasts;
        /// <summary>
        /// Counts the non-null timers in mScheduledAbilityCasts, whose null slots are holes that
        /// can be reused; the update and cancel methods return early or skip their loop while this
        /// count is 0.
        /// </summary>
        int mScheduledAbilityCastsActive = 0;

        /// <summary>
        /// Bit i set means mod slot i is occupied; once every bit is set, AddParameterMod refuses
        /// new mods.
        /// </summary>
        BitVector64 mActiveParameterModEffectIndices = new BitVector64();

        #region Constructors
        /// <summary>
        /// The owner is optional; without one, the Sim and the owner tags stay unset until a caller
        /// supplies them.
        /// </summary>
        RTSAbility(RTSBattleObject ownerUnit = null)
        {
            OwnerUnitId = ownerUnit != null ? ownerUnit.InstanceID : -1;//-1 for some constructors
            ReadyTime = RTSSimulation.cInvalidGameTime;
            Effects = new List<RTSBaseEffect>();

            if (ownerUnit != null) {
                // These must be cached here: it's too soon to call owner.ProtoCard (etc.), since
                // the owner unit's ProtoCard has not been set up yet.
                mOwnerUnitTags = ownerUnit.ProtoUnit.TagsData;
                // The Sim is taken from the owner here, so abilities built through the owner
                // constructor can report UX events and schedule casts right away.
                Sim = ownerUnit.mSimulation;
            }
        }


        /// <summary>
        /// No owner is attached, so OwnerUnitId stays -1 and Sim stays unset until it is assigned.
        /// </summary>
        public RTSAbility(RuntimeCardReference card) : this()
        {
            SetCardReference(card);
        }

        /// <summary>
        /// Uses the owner's own card reference, but the explicit ability replaces the proto ability
        /// that the card would otherwise resolve.
        /// </summary>
        public RTSAbility(RTSBattleObject ownerUnit, ProtoAbility ability) : this(ownerUnit)
        {
            SetCardReference(ownerUnit.RuntimeCardReference, ability);
        }
        public RTSAbility(RTSCardInstanceData card) : this()
        {
            SetCardReference(new RuntimeCardReference(card));
        }

        /// <summary>
        /// References are copied, so the cached-value objects are shared with the source. Effects
        /// are rebuilt fresh from the proto, so skill-added effects, parameter mods, overrides of
        /// triggers, chance and cooldown, and pushed cached values do not carry over.
        /// </summary>
        RTSAbility(RTSAbility src) : this()
        {
            mOwnerUnitTags = src.mOwnerUnitTags;
            mOwnerCardCachedValues = src.mOwnerCardCachedValues;
            mCachedValues = src.mCachedValues;

            Sim = src.Sim;

            Handle = src.Handle;
            CardReference = src.CardReference;
            ProtoCard = src.ProtoCard;
            ProtoSpell = src.ProtoSpell;
            mProtoAbility = src.mProtoAbility;

            OwnerUnitId = src.OwnerUnitId;
            NumUses = src.NumUses;
            IsRuntimeAbility = src.IsRuntimeAbility;

            SetReadyTimer(src.ReadyTime);

            // The rebuilt effects receive no values from mCachedValues until CalculateCachedValues
            // is called.
            InitEffectsFromProtoAbility();
        }

        #region GOD PASSIVE ABILITY
        /// <summary>
        /// Use to create an RTSAbility for a god passive ability that hasn't yet been cast.
        /// It will be ready immediately.
        /// </summary>
        /// <returns></returns>
        public static RTSAbility ForGodPassiveAbility(RTSBattleSim sim, ProtoAbility protoAbility)
        {
            RTSAbility ability = new RTSAbility();
            ability.Sim = sim;
            // The card reference is built from the proto ability itself, and that same proto is
            // passed as the override.
            ability.SetCardReference(new RuntimeCardReference(protoAbility, 1, 1), protoAbility);
            // ReadyTime is set to the current game time, which the summary above treats as ready.
            ability.SetReadyTimer(sim.CurrentGameTime);
            return ability;
        }
        #endregion
        /// <summary>
        /// Use to create an RTSAbility for a passive ability that will be triggered after some other trigger is completed.
        /// It will be ready immediately.
        /// </summary>
        /// <returns></returns>
        public static RTSAbility ForSpellPassiveAbility(RTSBattleSim sim, RuntimeCardReference spellCard, ProtoAbility protoAbility)
        {
            RTSAbility ability = new RTSAbility();
            ability.Sim = sim;
            // The passive keeps the spell's card reference, so CardLevel and Sublevel follow the
            // spell, but it uses the passive's own proto ability.
            ability.SetCardReference(spellCard, protoAbility);
            ability.SetReadyTimer(sim.CurrentGameTime);
            return ability;
        }

        public static void GetRTSAbilityAndUpgradeRTSAbility(RuntimeCardReference cardRef, RuntimeCardReference upgradeCardRef, 
                                    out RTSAbility abil, 
                                    out RTSAbility upgradeAbil)
        {
            // The two abilities are built independently and share no state.
            abil = new RTSAbility(cardRef);
            upgradeAbil = new RTSAbility(upgradeCardRef);
        }

        public static void GetRTSAbilityForCardRef(RuntimeCardReference cardRef, out RTSAbility abil)
        {
            abil = new RTSAbility(cardRef);
        }

        public RTSAbility Clone()
        {
            // Goes through the copy constructor; see its note on what is and is not carried over.
            RTSAbility retval = new RTSAbility(this);
            return retval;
        }

        public void Dispose()
        {
        }

        #endregion

        public RTSBattleSim Sim { get; private set; }

        public override string ToString()
        {
            return mProtoAbility != null ? mProtoAbility.Name : "<null-proto>";
        }

        #region Accessors
        bool HasOverrideChanceValue
        {
            // Because the default value is NegativeOne, no override applies unless
            // SetRuntimeOverrides stores a positive chance.
            get { return mOverrideChanceValue.IsPositive; }
        }
        public TimeSpan ReadyTime { get; private set; }
        public RTSBaseEffect RootEffect
        {
            get { return (mRootEffectIndex != -1) ? Effects[mRootEffectIndex] : null; }
        }
        public ProtoAbility Proto
        {
            get { return mProtoAbility; }
        }
        public int CardLevel
        {
            get { return CardReference.Stars; }
        }
        public int Sublevel
        {
            get { return CardReference.Sublevel; }
        }

        public Team UserTeam
        {
            // A Null handle falls back to Team.None, and CanInvokeOnTarget then tests its relation
            // against that value.
            get { return Handle.IsNull ? Team.None : Handle.Team; }
        }

        public bool IsGodPassiveAbility
        {
            get { return Handle.Target == RTSAbilityHandleTarget.God; }
        }

        public bool IsSpellAbility
        {
            // A spell ability and its spell passives share the Spell target; a negative
            // SpellPassiveIndex marks the spell itself, and an index of zero or more marks one of
            // its passives.
            get { return (Handle.Target == RTSAbilityHandleTarget.Spell ) && (Handle.SpellPassiveIndex < 0); }
        }

        public bool IsSpellPassiveAbility
        {
            get { return (Handle.Target == RTSAbilityHandleTarget.Spell) && (Handle.SpellPassiveIndex >= 0); }
        }
        #endregion


        /// <summary>
        /// Each runtime effect is disposed before the list is emptied, so the old effects are not
        /// reused after a rebuild.
        /// </summary>
        void ClearEffects()
        {
            foreach (var effect in Effects)
            {
                effect.Dispose();
            }

            Effects.Clear();
        }

        /// <summary>
        /// Builds one runtime effect per proto effect, skipping any proto that yields null. As a
        /// result EffectIndex matches the position in Effects, not in the proto list: with protos
        /// A, B and C where B yields null, A gets 0 and C gets 1, and if C is the root then
        /// mRootEffectIndex is 1.
        /// </summary>
        void InitEffectsFromProtoAbility()
        {
            if (mProtoAbility == null)
            {

                BFDebug.Assert("mProtoAbility != null");
                // Without a proto, the assert fires and the method returns with Effects and
                // Triggers unchanged.
                return;
            }
            Triggers = mProtoAbility.Triggers;
            ClearEffects();

            ProtoAbilityEffect rootEffectProto = mProtoAbility.RootEffect;
            foreach (var effect in mProtoAbility.Effects)
            {
                RTSBaseEffect rtsEffect = effect.CreateRuntimeEffect(this);
                if (rtsEffect == null)
                    continue;
            
                // Count is read before the Add, so it equals the index the root effect is about to
                // receive.
                if (effect == rootEffectProto)
                    mRootEffectIndex = Effects.Count;
                rtsEffect.EffectIndex = Effects.Count;
                Effects.Add(rtsEffect);
            }
        }

        /// <summary>
        ///  Appends to the list of Effects any additional ProtoAbilityEffects in the additionalEffects list.
        /// </summary>
        void AddAdditionalEffects(List<ProtoAbilityEffect> additionalEffects)
        {
            // It's a no-op to call this with null additionalEffects
            if (additionalEffects == null)
                return;

            // It's also a no-op to call this if we've already called it once
            if (mAppliedAdditionalEffects)
                return;
            // The flag is set before the loop, so a second call returns early even if no effect
            // was created this time.
            mAppliedAdditionalEffects = true;

            foreach (var effect in additionalEffects)
            {
                RTSBaseEffect rtsEffect = effect.CreateRuntimeEffect(this);
                if (rtsEffect == null)
                    continue;
                rtsEffect.EffectIndex = Effects.Count;
                rtsEffect.IsRuntimeEffect = true;
                Effects.Add(rtsEffect);
            }
        }

        /// <summary>
        /// Runs in two passes: first each effect recomputes its own values, then every index that
        /// mCachedValues has values for overrides that effect, skill-appended effects included.
        /// </summary>
        public void CalculateCachedValues()
        {
            AnyEffectsUseParameterMods = false;
            foreach (RTSBaseEffect effect in this.Effects)
            {
                effect.CacheCalculatedValues();
            }

            if (mCachedValues != null)
            {
                for (int i = 0; i < this.Effects.Count; ++i)
                {
                    if (!mCachedValues.HasAbilityEffectValues(i))
                        continue;
                    RTSBaseEffect effect = this.Effects[i];
                    CachedAbilityEffectValues vals = this.mCachedValues.GetAbilityEffectValues(i);
                    effect.SetCachedValues(vals);
                }
            }
        }

        #region Public Methods
        public RTSBattleObject GetOwnerUnit(RTSBattleSim sim)
        {
            // The unit is looked up fresh on each call through GetUnitIfAlive, so the ability
            // holds only the id and never a reference to the unit.
            if (sim == null || OwnerUnitId == -1)
                return null;

            RTSBattleObject battleObj = sim.InstanceTable.GetUnitIfAlive(OwnerUnitId);
            return battleObj;
        }

        public void SetReadyTimer(TimeSpan gameTime)
        {
            ReadyTime = gameTime;
        }

        /// <summary>
        /// Called by the tactical battle ui in battle cinematic.
        /// </summary>
        internal void SetSimForSpellHack(BattleCardData spell, RTSBattleSim sim)
        {
            // The Sim is assigned only when this object is the spell's own Ability; otherwise the
            // method asserts and leaves Sim as it was.
            if (spell.Ability != this)
            {
                BFDebug.Assert("This method is only for working around the fact that BattleCardData lazily creates its Ability without the Sim: {0} != {1}", spell.Ability, this);
                return;
            }
            this.Sim = sim;
        }

        /// <summary>
        /// When CooldownTimeSpan (override, then cached value, then proto) is positive, ReadyTime
        /// becomes the timer value that sim.GameTimerCreate returns for it; when it is zero or
        /// negative, the ability is ready at the current time.
        /// </summary>
        public void AdjustReadyTimeWithCooldown(RTSBattleSim sim)
        {
            if (CooldownTimeSpan > TimeSpan.Zero)
            {
                TimeSpan newReadyTime = sim.GameTimerCreate(CooldownTimeSpan);
                SetReadyTimer(newReadyTime);
            }
            else
            {
                SetReadyTimer(sim.CurrentGameTime);
            }
        }

        public void AdjustReadyTimeWithWorkRate(RTSBattleSim sim, RTSBattleObject owner, FixedPointNumber timeAdjustment)
        {
            // The timer length is the owner's current work rate plus timeAdjustment, so owner must
            // not be null.
            WorkRateOutput outputCached = owner.CurrentWorkOutput;
            TimeSpan newReadyTime = sim.GameTimerCreate(outputCached.Rate + timeAdjustment);
            SetReadyTimer(newReadyTime);
        }

        #endregion

        #region Public Methods Private-led Setup

        /// <summary>
        /// The card reference is resolved first, then the optional override replaces the proto
        /// ability; the effects are rebuilt afterwards, which also resets Triggers from the proto.
        /// </summary>
        void SetCardReference(RuntimeCardReference cardRef, ProtoAbility overrideAbility = null)
        {
            this.CardReference = cardRef;
            this.ProtoCard = this.CardReference.CardProto;
            this.ProtoSpell = this.CardReference.ProtoSpell;
            mProtoAbility = this.CardReference.ProtoAbility;
            if (overrideAbility != null)
            {
                mProtoAbility = overrideAbility;
            }
            InitEffectsFromProtoAbility();
        }

        /// <summary>
        /// Both values are stored even when null. With null cached values, nothing is recalculated
        /// and the effects keep the values they held before.
        /// </summary>
        internal void SetCachedValues(TeamCardCachedValues ownerCardValues, CachedAbilityValues values)
        {
            mOwnerCardCachedValues = ownerCardValues;
            mCachedValues = values;

            if (mCachedValues != null)
            {
                // Handle Card Runtime modifications up here before running the CalculateCachedValues() method.
                if (mCachedValues.HasEffectsToAddFromSkills && !mAppliedAdditionalEffects)
                {
                    foreach (var skillEffect in mCachedValues.EffectsToAddFromSkills)
                    {
                        // Grab the current effect count before calling AddAdditionalEffects
                        int startingEffectIndex = this.Effects.Count;
                        mAppliedAdditionalEffects = false;
                    
                        AddAdditionalEffects(skillEffect.SourceAbilityEffects);

                        // From the count before calling AddAdditionalEffects, to the current count after AddAdditionalEffects, set all of those properties to this instance.
                        for (int efIx = startingEffectIndex; efIx <= (this.Effects.Count - 1); ++efIx)
                        {
                            RTSBaseEffect ef = this.Effects[efIx];
                            ef.DynamicAbilityEffectFlags = skillEffect.DynamicAbilityEffectFlags;
                        }
                    }
                }
                // This runs after the appends so that the new effects also receive their cached
                // values.
                CalculateCachedValues();
            }
        }

        internal void SetRuntimeOverrides(ProtoSkillEffectAddAbility effect)
        {
            // Only the fields the skill effect marks as present are overridden; the others keep
            // their current values.
            if (effect.HasOverrideTriggers)
                Triggers = effect.OverrideTriggers;
            if (effect.HasOverrideChance)
                mOverrideChanceValue = effect.OverrideChance;
        }

        #endregion

        #region Ability Query Functions
        public bool CanPayAbilityCost(FixedPointNumber currentPoints)
        {
            // NOTE: ActivationCost takes into account all cached values and the global ManaCost modifier each time it's accessed.
            bool retval = (currentPoints >= this.ActivationCost);
            return retval;
        }

        public bool IsAbilityStillUsable
        {
            get { return (NumUses != 0); }
        }

        public bool IsAbilityOnCooldown(TimeSpan currentGameTime)
        {
            // The ability stays on cooldown until GameTimerHasFinished reports that ReadyTime has
            // passed at currentGameTime.
            return (!ReadyTime.GameTimerHasFinished(currentGameTime));
        }

        /// <summary>
        /// Covers only remaining uses and cooldown; the public overloads add the proto's own
        /// readiness test.
        /// </summary>
        bool IsAbilityReady(RTSBattleSim sim)
        {
            // Is it usable?
            if (!IsAbilityStillUsable)
            {
                return false;
            }

            // Is the ability on cooldown?
            if (IsAbilityOnCooldown(sim.CurrentGameTime))
            {
                return false;
            }
            return true;
        }

        public bool IsAbilityReady(RTSBattleObject battleObj, RTSBattleSim sim)
        {
            if (!IsAbilityReady(sim))
                return false;

            if (!this.mProtoAbility.IsReady(battleObj, sim))
                return false;

            return true;
        }

        public bool IsAbilityReadyForTarget(RTSBattleSim sim, RTSEffectArgs args)
        {
            if (!IsAbilityReady(sim))
                return false;

            // The target is resolved from args through GetAliveTarget before the proto's readiness
            // test runs.
            if (!this.mProtoAbility.IsReady(args.GetAliveTarget(sim), sim))
                return false;

            return true;
        }

        /// <summary>
        /// The checks run in order: exhausted uses give Failure before cooldown is examined,
        /// cooldown gives OnCooldown, a trigger the ability does not respond to gives Failure, and
        /// only then are the target or area tested.
        /// </summary>
        public AbilityCanInvokeResult CanInvoke(RTSBattleSim sim, RTSEffectArgs args)
        {
            if (this.NumUses == 0)
                return AbilityCanInvokeResult.Failure;

            if (IsAbilityOnCooldown(sim.CurrentGameTime))
                return AbilityCanInvokeResult.OnCooldown;

            if (!RespondsToTrigger(args.Trigger))
                return AbilityCanInvokeResult.Failure;

            return CanInvokeInternal(sim, args);
        }

        AbilityCanInvokeResult CanInvokeInternal(RTSBattleSim sim, RTSEffectArgs args)
        {
            AbilityCanInvokeResult retval = AbilityCanInvokeResult.Success;

            // Is this an Area ability : search for an actual target within the area
            if (Proto.UserAbilityAreaRestrictionFlags.Cardinality != 0)
            {
                if (!CanInvokeInArea(sim, args))
                {
                    retval = AbilityCanInvokeResult.InvalidArea;
                }
            }
            // else this is a specific target ability, search for the target in the InstanceTable
            else if (args.TargetId != RTSBattleObject.cInvalidInstanceID && !CanInvokeOnTarget(sim, args))
            {
                retval = AbilityCanInvokeResult.InvalidTarget;
            }
            return retval;
        }

        bool CanInvokeInArea(RTSBattleSim sim, RTSEffectArgs args)
        {
            var pos = args.TargetPosition;

            // Test to see if the targetted position is within bounds
            if (!sim.Map.IsCellInGrid(pos))
                return false;

            // Called before LandingCellsForDeployment is read on the next step, using this
            // ability's proto.
            sim.BuildAbilityDeploymentCellStates(Proto, false);

            // Test to see if the position covers some cells that matter.
            if (!sim.Map.TestCellsIntersection(pos, sim.LandingCellsForDeployment))
                return false;

            return true;
        }

        bool CanInvokeOnTarget(RTSBattleSim sim, RTSEffectArgs args)
        {
            if (args.TargetId == RTSBattleObject.cInvalidInstanceID)
                return false;

            var obj = sim.InstanceTable.GetUnitByInstanceID(args.TargetId);

            // A target id that is set but unknown to the instance table asserts and counts as
            // invalid, not as a missing target.
            if (obj == null)
            {
                BFDebug.Assert("obj != null: {0} {1}", args.TargetId, this);
                return false;
            }
            if (obj.IsDead)
                return false;

            var team = UserTeam;
            // The proto's target restriction flags are tested against the relation between
            // UserTeam and the target's team.
            return TeamExtensions.TestRelation(Proto.UserAbilityTargetRestrictionFlags, team, obj.Team);
        }

        public bool RespondsToTrigger(ProtoAbility.AbilityTrigger triggerFilter)
        {
            // Triggers may hold a skill override rather than the proto's bits.
            return Triggers[(int)triggerFilter];
        }

        /// <summary>
        /// Checks the trigger, expires parameter mods, rolls the ability-level chance (Zero or
        /// RollMiss casts nothing), then handles each effect: a zero-chance effect is skipped, a
        /// certain one casts, and any other draws one value from sim.Rand. For example, with chance
        /// 0.25 a draw of 0.3 skips the effect while 0.25 casts it. The result is true if any Cast
        /// returned true.
        /// </summary>
        public bool CastEffectsByTrigger(RTSBattleSim sim, RTSEffectArgs args)
        {
            if (!RespondsToTrigger(args.Trigger))
                return false;

            // Runs first, so that mods whose lifetime has ended do not shape the values the
            // effects read while casting.
            this.UpdateParameterMods(sim);

            bool retval = false;

            var random = sim.Rand;

            switch (Proto.Chance.Roll(random).Result)
            {
                case RandomChanceRollResult.Zero:
                    return false;
                case RandomChanceRollResult.RollMiss:
                    return false;
                default:
                    {
                        foreach (var effect in Effects)
                        {
                            if( effect.ChanceIsZero)
                                continue;

                            if( !(effect.ChanceIsCertain) )
                            {
                                // Each uncertain effect consumes one draw in Effects order, so
                                // reordering the effects or adding draws changes which random
                                // values the later effects see.
                                var rnd = random.NextFPN;
                                var chance = effect.Chance;

                                if( rnd > chance )
                                    continue;
                            }
                            

                            retval |= effect.Cast(sim, args);
                        }
                        break;
                    }
            }
            return retval;
        }

        /// <summary>
        /// Skips the trigger check and every chance roll, and casts all effects in order after
        /// expiring mods.
        /// </summary>
        public bool ForceCastEffects(RTSBattleSim sim, RTSEffectArgs args)
        {
            this.UpdateParameterMods(sim);

            bool retval = false;

            foreach (var effect in Effects)
            {
                retval |= effect.Cast(sim, args);
            }
            return retval;
        }
        #endregion

        #region CachedValues
        /// <summary>
        /// The base cost comes from the cached values or the proto, and the global ManaCost
        /// modifier for the handle's team is added after conversion with ToInt, so the result is
        /// recomputed on every read.
        /// </summary>
        public int ActivationCost
        {
            get
            {
                int retval = 0;
                if (mCachedValues != null)
                {
                    retval = mCachedValues.ActivationCost;
                }
                else
                {
                    retval = Proto.ActivationCost;
                }

                //add global mana modifier
                FixedPointNumber godModifier = UtilityExtensions.GetActiveModifier(UnitTeamGlobalBonusType.ManaCost, Sim, mOwnerUnitTags, Handle.Team);
                retval += godModifier.ToInt();
                return retval;
            }
        }

        //Used mainly by ui
        public ProtoAbilityUx AbilityUx
        {
            get { return (mCachedValues != null) ? mCachedValues.AbilityUx : (ProtoAbilityUx)Proto.UxId.Proto; }
        }

        public FixedPointNumber MinRange
        {
            get { return (mCachedValues != null) ? mCachedValues.MinRange : Proto.MinRange; }
        }

        public FixedPointNumber MaxRange
        {
            get { return (mCachedValues != null) ? mCachedValues.MaxRange : Proto.MaxRange; }
        }

        public TimeSpan WarmupTimeSpan
        {
            // Without cached values there is no warmup, since no proto fallback is used here.
            get { return (mCachedValues != null) ? mCachedValues.WarmupTimeSpan : TimeSpan.Zero; }
        }

        public FixedPointNumber CastTime
        {
            // Without cached values, this falls back to the proto's GetCastTime with a null
            // argument.
            get { return (mCachedValues != null) ? mCachedValues.CastTime : Proto.GetCastTime(null); }
        }

        public TimeSpan CooldownTimeSpan
        {
            // Priority runs: a positive override first, then the cached cooldown, then the proto
            // cooldown converted to a TimeSpan.
            get
            {
                if (CooldownTimeOverride > TimeSpan.Zero)
                    return CooldownTimeOverride;
                return (mCachedValues != null) ? mCachedValues.CooldownTimeSpan : Proto.GetCooldown(null).ToTimeSpan();
            }
        }

        /// <summary>
        /// The cached root amount is used only for the cached root effect and only when it is
        /// greater than zero; a cached 0 falls back to effectProto.Amount.
        /// </summary>
        public FixedPointNumber GetMainEffectAmount(ProtoAbilityEffect effectProto)
        {
            if (mCachedValues != null && effectProto == mCachedValues.RootEffect)
            {
                FixedPointNumber retval = mCachedValues.RootEffectAmount;
                if (retval.IsGreaterThanZero)
                    return retval;
            }
            return effectProto.Amount;
        }

        /// <summary>
        /// The same rule applies as for the amount: a non-positive cached duration falls back to
        /// the proto duration.
        /// </summary>
        public TimeSpan GetMainEffectDuration(ProtoAbilityEffect effectProto)
        {
            if (mCachedValues != null && effectProto == mCachedValues.RootEffect)
            {
                TimeSpan retval = mCachedValues.RootEffectDurationTimeSpan;
                if (retval > TimeSpan.Zero)
                    return retval;
            }
            return effectProto.Duration;
        }
        #endregion

        #region ModData Functionality
        public bool HasParameterMods
        {
            get { return mActiveParameterModEffectIndices.Cardinality > 0; }
        }

        /// <summary>
        /// Stores the mod in the clear slot that NextClearBitIndex(-1) returns; the lists grow by
        /// one only when that index equals Count, so every set bit stays within the lists. For
        /// example, with bits 0 and 1 set and Count 2, the mod goes into a new slot 2, while a
        /// freed slot 0 would be reused instead. The method returns false on a null mod or a full
        /// vector.
        /// </summary>
        public bool AddParameterMod(AbilityParameterModEffect mod, EffectLifeTimeHandle expirationHandle)
        {
            if (mod == null)
                return false;

            if (mParameterModEffects == null)
            {
                mParameterModEffects = new List<AbilityParameterModEffect>();
                mParameterModEffectsLifeTimes = new List<EffectLifeTimeHandle>();
            }
        
            if (mActiveParameterModEffectIndices.IsAllSet)
                return false;

            int indexToUse = mActiveParameterModEffectIndices.NextClearBitIndex(-1);
            if (indexToUse == mParameterModEffects.Count)
            {
                mParameterModEffects.Add(null);
                mParameterModEffectsLifeTimes.Add(EffectLifeTimeHandle.Null);
            }

            mParameterModEffects[indexToUse] = mod;
            mParameterModEffectsLifeTimes[indexToUse] = expirationHandle;
            mActiveParameterModEffectIndices[indexToUse] = true;

            return true;
        }

        public bool RemoveParameterMod(AbilityParameterModEffect mod)
        {
            if (mod == null || !HasParameterMods)
                return false;


            // Only the first slot holding this same instance is cleared, so a mod added twice
            // needs two calls to remove. The result is true whenever any mod was active, whether
            // or not a match was found.
            foreach( int modIx in mActiveParameterModEffectIndices.SetBitIndices)
            {
                if (mParameterModEffects[modIx] == mod)
                {
                    RemoveParameterModInternal(modIx);
                    break; // DO need to break here!
                }
            }
            return true;
        }

        /// <summary>
        /// Clears both parallel entries and the bit, leaving the slot free for AddParameterMod to
        /// reuse.
        /// </summary>
        void RemoveParameterModInternal(int modIndex)
        {
            mParameterModEffects[modIndex] = null;
            mParameterModEffectsLifeTimes[modIndex] = EffectLifeTimeHandle.Null;
            mActiveParameterModEffectIndices[modIndex] = false;
        }

        /// <summary>
        /// Each active slot whose lifetime handle reports it has expired is cleared and announced
        /// through a UX event with a Null handle and false. If any were removed, the cached values
        /// are recalculated, which also resets AnyEffectsUseParameterMods.
        /// </summary>
        public void UpdateParameterMods( RTSBattleSim sim )
        {
            if (!HasParameterMods)
                return;

            bool anyRemoved = false;
            foreach (var modIndex in mActiveParameterModEffectIndices.SetBitIndices)
            {
                if (mParameterModEffectsLifeTimes[modIndex].HasExpired( sim ))
                {
                    var mod = mParameterModEffects[modIndex];
                    RemoveParameterModInternal(modIndex);
                    anyRemoved = true;
                    sim.UxEventAbilityParametersModded(mod, this.OwnerUnitId,EffectLifeTimeHandle.Null, false);
                }
            }

            if (anyRemoved)
                CalculateCachedValues();
        }

        // "Final Value" Calculations
        public EVVONEX.Core.Math.FixedPointNumber CalculateFinalValue(int abilityEffectIndex, ProtoAbilityEffectParameter param, FixedPointNumber baseVal)
        {
            // Short-circuit for using the root effect's amounts 
            if (mRootEffectIndex != -1 && abilityEffectIndex >= 0 && abilityEffectIndex != mRootEffectIndex)
            {
                RTSBaseEffect thisEffect = this.Effects[abilityEffectIndex];
                RTSBaseEffect rootEffect = this.RootEffect;
                if (param == ProtoAbilityEffectParameter.Radius && thisEffect.FlagsCopyRootEffectRadius)
                {
                    return rootEffect.Radius;
                }
            }

            // Adjust by any DynamicCardEffects
            if (mCachedValues != null && abilityEffectIndex >= 0)
            {
                baseVal = mCachedValues.CalculateFinalValue(abilityEffectIndex, param, baseVal);
            }

            if (param == ProtoAbilityEffectParameter.Chance && HasOverrideChanceValue)
                baseVal = mOverrideChanceValue;

            // Adjust by and any AbilityParameterMods
            if (!this.HasParameterMods)
                return baseVal;
            // Mods apply only to parameters whose declared type is FixedPointNumber; the int and
            // TimeSpan overloads handle the other types.
            if (ProtoAbilityEffectParameterType.FixedPointNumber != param.GetParameterType())
                return baseVal;

            // Bail out, since things that would get modded are all zero
            if (param == ProtoAbilityEffectParameter.Radius && baseVal.IsZero)
                return baseVal;

            FixedPointNumber resultVal = baseVal;
            foreach (var modIndex in mActiveParameterModEffectIndices.SetBitIndices)
            {
                AbilityParameterModEffect mod = mParameterModEffects[modIndex];
                if (mod.ModData.Parameter != param) // Skip if it doesn't apply to this Parameter
                    continue;

                FixedPointNumber modVal = mod.ModData.ValueAsFloat;
                bool invert = mod.ModData.Invert;
                // Each mod receives both the post-cached base and the result so far, so stacked
                // mods combine in slot order.
                resultVal = UtilityExtensions.CalculateAmount(mod.ModData.Relativity, modVal, baseVal, resultVal, invert);
                if (resultVal != baseVal)
                    AnyEffectsUseParameterMods = true;
            }
            return resultVal;
        }

        /// <summary>
        /// Follows the same pipeline as the FixedPointNumber overload but has no root radius copy
        /// and no chance override, and applies only to Int parameters.
        /// </summary>
        public int CalculateFinalValue(int abilityEffectIndex, ProtoAbilityEffectParameter param, int baseVal)
        {
            // Adjust by any DynamicCardEffects
            if (mCachedValues != null && abilityEffectIndex >= 0)
            {
                baseVal = mCachedValues.CalculateFinalValue(abilityEffectIndex, param, baseVal);
            }

            if (!this.HasParameterMods)
                return baseVal;
            if (param.GetParameterType() != ProtoAbilityEffectParameterType.Int)
                return baseVal;

            int resultVal = baseVal;
            foreach (var modIndex in mActiveParameterModEffectIndices.SetBitIndices)
            {
                AbilityParameterModEffect mod = mParameterModEffects[modIndex];
                if (mod.ModData.Parameter != param) // Skip if it doesn't apply to this Parameter
                    continue;

                int modVal = mod.ModData.ValueAsInt;
                bool invert = mod.ModData.Invert;
                resultVal = UtilityExtensions.CalculateAmount(mod.ModData.Relativity, modVal, baseVal, resultVal, invert);
                if (resultVal != baseVal)
                    AnyEffectsUseParameterMods = true;
            }
            return resultVal;
        }

        /// <summary>
        /// Follows the same pipeline again, but only TimeSpan-typed parameters are modded.
        /// </summary>
        public TimeSpan CalculateFinalValue(int abilityEffectIndex, ProtoAbilityEffectParameter param, TimeSpan baseVal)
        {
            // Adjust by any DynamicCardEffects
            if (mCachedValues != null && abilityEffectIndex >= 0)
            {
                baseVal = mCachedValues.CalculateFinalValue(abilityEffectIndex, param, baseVal);
            }

            if (!this.HasParameterMods)
                return baseVal;
            if (param.GetParameterType() != ProtoAbilityEffectParameterType.TimeSpan)
                return baseVal;

            TimeSpan resultVal = baseVal;
            foreach (var modIndex in mActiveParameterModEffectIndices.SetBitIndices)
            {
                AbilityParameterModEffect mod = mParameterModEffects[modIndex];
                if (mod.ModData.Parameter != param) // Skip if it doesn't apply to this Parameter
                    continue;

                TimeSpan modVal = mod.ModData.ValueAsTimeSpan;
                bool invert = mod.ModData.Invert;
                resultVal = UtilityExtensions.CalculateAmount(mod.ModData.Relativity, modVal, baseVal, resultVal, invert);
                if (resultVal != baseVal)
                    AnyEffectsUseParameterMods = true;
            }
            return resultVal;
        }

        /// <summary>
        /// A skill-added runtime effect takes the proto's base damage for a zero amount and scales
        /// its BaseValue by the effect's own proto Amount; for example, 40 with an amount of 0.5
        /// gives 20. This path skips the cached root amount and the parameter mods. Other effects
        /// use the main amount, adjusted by CalculateFinalValue, as the input to
        /// GetBaseDamageDealt.
        /// </summary>
        public AbilityAdjustedValue CalculateFinalDamageValue(RTSBaseEffect effect)
        {
            if (effect.IsRuntimeEffect)
            {
                FixedPointNumber total = effect.Proto.Amount;
                AbilityAdjustedValue value = this.Proto.GetBaseDamageDealt(FixedPointNumber.Zero, mOwnerCardCachedValues);
                FixedPointNumber newBaseVal = value.BaseValue * total;
                value.BaseValue = newBaseVal;
                return value;
            }

            FixedPointNumber mainEffectAmount = GetMainEffectAmount(effect.Proto);
            mainEffectAmount = CalculateFinalValue(effect.EffectIndex, ProtoAbilityEffectParameter.Amount, mainEffectAmount);

            AbilityAdjustedValue retval = this.Proto.GetBaseDamageDealt(mainEffectAmount, mOwnerCardCachedValues);

            return retval;
        }
        public bool IsTargetImmuneToEffects(RTSBattleObject unit)
        {
            // With no cached values no immunity applies; otherwise the decision goes to the owner
            // of the cached values.
            if (mCachedValues == null)
                return false;
            
            return mCachedValues.Owner.IsTargetImmuneToEffects(unit);
        }

        /// <summary>
        /// Starts at 1 and adds the owner's AttackMod. When card values exist it also adds their
        /// damage and work-output modifiers, then raises the result to OneTenth: for example, 1 +
        /// 0.2 - 1.5 = -0.3 becomes 0.1. The early returns skip that floor, so a null sim or unit
        /// gives exactly 1.
        /// </summary>
        public FixedPointNumber GetDamageModifier(RTSBattleSim sim, RTSBattleObject unit)
        {
            FixedPointNumber retval = FixedPointNumber.One;
            if (sim == null || unit == null)
                return retval;

            RTSBattleObject owner = GetOwnerUnit(sim);
            if (owner != null)
            {
                FixedPointNumber ownerMod = owner.StatModifiers.GetCurrentValue(UnitStatType.AttackMod);
                retval += ownerMod;
            }

            if (mOwnerCardCachedValues == null)
                return retval;

            FixedPointNumber mod = mOwnerCardCachedValues.GetDamageModifier(unit);
            retval += mod;

            FixedPointNumber workOutputMod = mOwnerCardCachedValues.GetWorkOutputBonusModifier(unit);
            retval += workOutputMod;

            //We must have a lowerbound to avoid zero or below working rate
            if (retval <= FixedPointNumber.OneTenth)
            {
                retval = FixedPointNumber.OneTenth;
            }

            return retval;
        }
        /// <summary>
        /// The output comes from the owner's current work output when the owner is alive, otherwise
        /// from baseDamage. Damage types and resistance are set only when card values exist, and
        /// unit is dereferenced there. A crit is tried last, so it sees the finished value.
        /// </summary>
        public DamageValue GetDamage(FixedPointNumber baseDamage, RTSBattleSim sim, RTSBattleObject unit, RTSBaseEffect abilityEffect = null)
        {
            WorkRateOutput workOutput = GetWorkOutput(sim, baseDamage);
            var outputValue = workOutput.Output;
            var retval = new DamageValue(outputValue);
            retval.Modifier = GetDamageModifier(sim, unit); //Card, team buffs, commander buffs
            if (mOwnerCardCachedValues != null)
            {
                //Card damage type
                retval.DamageTypes = mOwnerCardCachedValues.DamageTypes;
                //Unit resistance
                retval.Resistance = unit.CachedValues.GetDamageResistance(retval.DamageTypes);
            }

            //Check for crit procs
            if (abilityEffect != null)
            {
                abilityEffect.TryApplyCrit(sim, ref retval);
            }

            return retval;
        }

        public WorkRateOutput GetWorkOutput(RTSBattleSim sim, FixedPointNumber cachedOutput)
        {
            RTSBattleObject owner = GetOwnerUnit(sim);
            // Without a live owner, an empty output carries cachedOutput; with an owner,
            // cachedOutput is ignored.
            if (owner == null)
            {
                WorkRateOutput r = WorkRateOutput.Empty;
                r.Output = cachedOutput;
                return r;
            }

            WorkRateOutput output = owner.CurrentWorkOutput;
            return output;
        }
        #endregion

        #region Special Miscellaneous Functions
        /// <summary>
        /// Frees the slots of timers that have finished so they can be reused by later scheduled
        /// casts.
        /// </summary>
        public void UpdateForPassiveSpells()
        {
            UpdateScheduledAbilityCasts();
        }

        /// <summary>
        /// Cancels each remaining timer, then drops the list and resets the count, so
        /// AddScheduledAbilityCast starts a fresh list.
        /// </summary>
        void CancelScheduledAbilityCasts()
        {
            if (mScheduledAbilityCastsActive != 0)
            {
                for (int i = 0; i < mScheduledAbilityCasts.Count; ++i)
                {
                    RTSTimerBase timer = mScheduledAbilityCasts[i];
                    if (timer == null)
                        continue;
                    timer.Cancel();
                }
            }
            mScheduledAbilityCasts = null;
            mScheduledAbilityCastsActive = 0;
        }

        /// <summary>
        /// A slot is freed once its timer is no longer running, and the active count drops by one
        /// for each slot freed.
        /// </summary>
        void UpdateScheduledAbilityCasts()
        {
            if (mScheduledAbilityCastsActive == 0)
                return;

            for (int i = 0; i < mScheduledAbilityCasts.Count; ++i)
            {
                RTSTimerBase timer = mScheduledAbilityCasts[i];
                if (timer == null || timer.IsRunning)
                    continue;
                mScheduledAbilityCasts[i] = null;
                --mScheduledAbilityCastsActive;
            }
        }

        /// <summary>
        /// Fills the first null slot if there is one, otherwise appends; either way the active
        /// count goes up by one.
        /// </summary>
        void AddScheduledAbilityCast(RTSTimerBase timer)
        {
            if (timer == null)
                return;
            if (mScheduledAbilityCasts == null)
                mScheduledAbilityCasts = new List<RTSTimerBase>();
            for (int i = 0; i < mScheduledAbilityCasts.Count; ++i)
            {
                if (mScheduledAbilityCasts[i] == null)
                {
                    mScheduledAbilityCasts[i] = timer;
                    ++mScheduledAbilityCastsActive;
                    return;
                }
            }
            mScheduledAbilityCasts.Add(timer);
            ++mScheduledAbilityCastsActive;
        }

        /// <summary>
        /// Consumes one use of the passive when its count is positive, then schedules its cast
        /// after the proto cast time (GetCastTime with null, not the cached CastTime). With
        /// triggerUxEvent set, UX events are raised with this ability as the source. A non-null
        /// timer is tracked, and the result is true in every case.
        /// </summary>
        bool ScheduleCastAbility(RTSAbility ability, RTSEffectArgs args, bool triggerUxEvent = false)
        {
            if (ability.NumUses > 0)
            {
                ability.NumUses--;
            }

            TimeSpan castTime = ability.Proto.GetCastTime(null).ToTimeSpan();
            var timer = Sim.ScheduleAbilityCast(castTime, ability, args);
            if (triggerUxEvent)
            {
                TimeSpan readyTime = Sim.GameTimerCreate(castTime);
                Sim.UxEventPassiveAbilityTriggered(this, args.Trigger, readyTime, args);
                Sim.UxEventPlayEffectInWorld(args.TargetPosition.ToFVector2(), ability, ability.AbilityUx);
            }
            if (timer == null)
                return true;

            AddScheduledAbilityCast(timer);

            return true;
        }

        /// <summary>
        /// Only a spell ability itself, not one of its passives, can trigger spell passives, and
        /// only once it has a Sim.
        /// </summary>
        bool CanTriggerSpellPassives()
        {
            if (IsSpellPassiveAbility)
                return false;

            if (Handle.Target != RTSAbilityHandleTarget.Spell)
                return false;
            if (this.Sim == null)
                return false;

            return true;
        }

        /// <summary>
        /// For each passive that responds to OnDealDamage and is ready, a cast is scheduled and its
        /// cooldown started. One args object is built at the first match and shared by all later
        /// passives, so its SourceAbilityHandle is the first matching passive's handle. The result
        /// is true if any cast was scheduled.
        /// </summary>
        internal bool TriggerOnDealDamageAbilities(RTSEffectArgs srcOnTakeDmgArgs, RTSBattleObject target)
        {
            if (!CanTriggerSpellPassives())
                return false;
            var abilities = Handle.GetSpellPassiveAbilities(Sim);
            if (abilities == null)
                return false;

            bool retval = false;
            RTSEffectArgs cachedArgs = null;
            foreach (var ability in abilities)
            {
                // Only trigger passive abilities that respond to this event
                if (!ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnDealDamage))
                    continue;

                // Make sure ability is ready
                if (!ability.IsAbilityReady(Sim))
                    continue;

                if (cachedArgs == null)
                {
                    // A clone is modified, so the caller's args keep their original trigger and
                    // target.
                    cachedArgs = srcOnTakeDmgArgs.Clone();
                    cachedArgs.Trigger = ProtoAbility.AbilityTrigger.OnDealDamage;
                    cachedArgs.SourceAbilityHandle = ability.Handle;
                    cachedArgs.SetTarget(target);
                }

                ScheduleCastAbility(ability, cachedArgs, true);
                retval = true;

                // Starting the cooldown right after scheduling stops the same passive from firing
                // again until the cooldown has passed.
                ability.AdjustReadyTimeWithCooldown(Sim);
            }
            return retval;
        }

        /// <summary>
        /// Follows the same pattern as TriggerOnDealDamageAbilities for OnKill passives, but the
        /// shared args start from RTSEffectArgs.Empty with the killed unit as the target.
        /// </summary>
        internal bool TriggerOnKillAbilities(RTSBattleObject unitKilled)
        {
            if (!CanTriggerSpellPassives())
                return false;
            var abilities = Handle.GetSpellPassiveAbilities(Sim);
            if (abilities == null)
                return false;

            bool retval = false;
            RTSEffectArgs cachedArgs = null;
            foreach (var ability in abilities)
            {
                // Only trigger passive abilities that respond to this event
                if (!ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnKill))
                    continue;

                // Make sure ability is ready
                if (!ability.IsAbilityReady(Sim))
                    continue;

                if (cachedArgs == null)
                {
                    cachedArgs = RTSEffectArgs.Empty;
                    cachedArgs.SourceAbilityHandle = ability.Handle;
                    cachedArgs.SetTarget(unitKilled);
                    cachedArgs.Trigger = ProtoAbility.AbilityTrigger.OnKill;
                }

                ScheduleCastAbility(ability, cachedArgs, true);
                retval = true;

                ability.AdjustReadyTimeWithCooldown(Sim);
            }
            return retval;
        }
        #endregion
    }
}
