/*
 * Runs one battle between an attacking army, played through cards, and a defender base built from
 * builder data. Create sets everything up in a fixed order: map, army clone, team caches, god
 * abilities, buildings and walls, deployment masks, rewards. After that, UpdateGameLogic runs
 * SharedUpdate each frame. SharedUpdate processes queued commands and, once the battle is running,
 * advances mana, pending attacks, unit groups, units, timers and temporary modifiers, then removes
 * dead units and checks star and end rules. Units live in a slot list whose indices are shared by
 * per-team bit sets, update masks and queues, so a slot is freed only at the end of the frame. The
 * end of the battle fills the summary, claims loot and disposes the sim.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Properties used here without being declared, such as CurrentGameTime, Grid, Map,
	/// InstanceTable and SimEndReached, come from RTSSimulation, since this sealed class does not
	/// declare them.
	/// </summary>
	public sealed class RTSBattleSim : RTSSimulation
	{
		/// <summary>
		/// Frame length read from the global battle data once, when the sim is constructed; later
		/// changes to those globals don't reach an existing sim.
		/// </summary>
		public readonly TimeSpan Delta = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.Battle.FrameTimeDelta;

		/// <summary>
		/// Only creates empty containers and the helper managers. The map, grid, army and units are
		/// set up by Initialize, so a sim built here must go through Create before any update.
		/// InitializeUnitLists fills the per-team bit sets that RegisterUnitInLists indexes into.
		/// </summary>
		public RTSBattleSim()
		{
			CurrentGameTime = TimeSpan.Zero;
			UnitGroups = new List<RTSUnitGroup>();
			ClaimedLootIds = new List<int>();
			TimerManager = new RTSTimerManager(this);
			BuildingAttackers = new BuildingAttackersManager(this);
			InitializeUnitLists();
		}

		/// <summary>
		/// The sim's temporary timer manager. It's available via public property.
		/// </summary>
		public RTSTimerManager TimerManager { get; private set; }

		/// <summary>
		/// Given this sim at construction. UpdateUnits calls its Update before any unit updates,
		/// and Initialize calls OnBattleSimInitialized after the base is built.
		/// </summary>
		public BuildingAttackersManager BuildingAttackers { get; private set; }

		/// <summary>
		/// Slot list of all units: Units[i] has UnitListIndex i. Freed slots hold null until
		/// RegisterUnitInLists reuses them, so every reader must skip null entries.
		/// </summary>
		public List<RTSBattleObject> Units {
			get {
				return mUnits;
			}
		}

		/// <summary>
		/// Groups flagged IsFree are skipped by UpdateUnitGroups and OnUnitUnregistered and are
		/// handed out again by NextFreeUnitGroup.
		/// </summary>
		public List<RTSUnitGroup> UnitGroups { get; private set; }

		/// <summary>
		/// Counted up in InitializeBuilderUnits for each defender building taken from builder data,
		/// and down in UnregisterUnit when a defender building leaves the grid.
		/// </summary>
		public int DefenderBuildingsRemaining { get; private set; }

		/// <summary>
		/// Walls among DefenderBuildingsRemaining. InitializeBuilderUnits overwrites it with the
		/// number of north wall cells when the opponent has a wall card.
		/// </summary>
		public int DefenderWallsRemaining { get; private set; }

		/// <summary>
		/// Example: 30 defender buildings remaining, 12 of them walls, gives 18.
		/// </summary>
		public int DefenderBuildingsRemainingSansWalls {
			get {
				return DefenderBuildingsRemaining - DefenderWallsRemaining;
			}
		}

		/// <summary>
		/// Backing store for Units. It is readonly, so the reference handed out by Units and held
		/// by the enumerators stays valid for the sim's lifetime.
		/// </summary>
		private readonly List<RTSBattleObject> mUnits = new List<RTSBattleObject>();
		/// <summary>
		/// List of unit list indices that are ready to be assigned to a new unit post-spawning
		/// </summary>
		public readonly BitSet FreeUnitIndices = new BitSet();

		/// <summary>
		/// Filled by OnUnitSpawned for units whose NeedsUpdates is false, and cleared when their
		/// slot is reused. UpdateUnits leaves these indices out of the per-frame update.
		/// </summary>
		private readonly BitSet mUnitIndicesWithoutUpdates = new BitSet();			// Units without Updates could be from the neutral team
		/// <summary>
		/// One bit set per team slot, indexed by Team.ToBitIndex(); bit i is set while Units[i]
		/// belongs to that team. RegisterUnitInLists, UnregisterUnitInLists and ChangeTeamOfUnit
		/// keep them in step with Units, and the team enumerators read them.
		/// </summary>
		public readonly BitSet[] UnitIndicesByTeam = new BitSet[Team.cMaxCount.ToBitIndex()];

		/// <summary>
		/// One bit per team, set by OnUnitSpawned when a unit of that team needs updates.
		/// </summary>
		private BitVector32 mTeamsUnitsThatNeedUpdates = default(BitVector32);
		/// <summary>
		/// Delayed damage, heals and god attacks in creation order. UpdatePendingAttacks applies
		/// and removes the due ones each frame.
		/// </summary>
		private List<RTSBattleSim.PendingAttack> mPendingAttacks = new List<PendingAttack>();

		/// <summary>
		/// One flag per star. UpdateBattleRules sets a flag once its condition holds and never
		/// clears it, and OnGameOver treats any set flag as an attacker win.
		/// </summary>
		private bool[] mStars = new bool[3];
		/// <summary>
		/// Number of stars set so far by UpdateBattleRules.
		/// </summary>
		private int mStarsGained = 0;
		/// <summary>
		/// the defender god's abilities for this mission
		/// </summary>
		public List<RTSAbility> DefenderGodAbilities = new List<RTSAbility>(6);
		/// <summary>
		/// the attacker god's abilities for this mission
		/// </summary>
		public List<RTSAbility> AttackerGodAbilities = new List<RTSAbility>(6);
		/// <summary>
		/// the attacking army for this mission
		/// </summary>
		public RTSArmy mAttackingArmy;
		
		/// <summary>
		/// Created by Initialize. This class adds played cards, kills, destroyed buildings and the
		/// end results, then passes it to the battle-complete event.
		/// </summary>
		public BattleSummary Summary;

		public RTSArmy AttackingArmy {
			get { return mAttackingArmy; }
		}

		/// <summary>
		/// The input the sim was initialized from. It is also read during the battle for the
		/// duration, loot map, reward ids and the FTUE and inspection checks.
		/// </summary>
		public GeneratedBattle GeneratedBattle { get; private set; }

		/// <summary>
		/// Builder instance ids of looted buildings, plus win, token, star and titan reward ids.
		/// AttackerWins looks each id up in the loot map to total the reward items.
		/// </summary>
		public List<int> ClaimedLootIds { get; private set; }

		/// <summary>
		/// Maps a battle unit's InstanceID to the InstanceID of the builder object it came from.
		/// Filled in InitializeBuilderUnits and used for loot, gold exposure, post-initialization
		/// and end-of-battle building health.
		/// </summary>
		private Dictionary<int, int> mBattleToBuilderInstanceId;

		public int MaximumStarsAvailable {
			get { return mStars.Length; }
		}

		/// <summary>
		/// Copy of mLandingCells for the unit filter or ability most recently built; spawning tests
		/// footprints against it.
		/// </summary>
		public BitSet LandingCellsForDeployment { get; private set; }
		/// <summary>
		/// Cells where the unit type last given to BuildUnitSpawnerCellStates can stand, taken from
		/// a pathable-area query.
		/// </summary>
		public BitSet LandingCellsForUnitSpawning { get; private set; }

		/// <summary>
		/// Working landing mask, rebuilt only when the requested unit filter differs from
		/// mLandingCellsUnitIdFilter.
		/// </summary>
		private BitSet mLandingCells;
		/// <summary>
		/// Cells beside walls and buildings where attackers may deploy, built by
		/// InitializeWallStates. Units that can't deploy anywhere, and restricted abilities, are
		/// limited to it.
		/// </summary>
		private BitSet mWallDeploymentCells;

		public BitSet WallDeploymentCells {
			get { return mWallDeploymentCells; }
		}

		/// <summary>
		/// Unit proto the landing masks were last built for. ProtoId.Null means nothing is cached,
		/// so the next unit filter always rebuilds.
		/// </summary>
		private ProtoId mLandingCellsUnitIdFilter = ProtoId.Null;

		/// <summary>
		/// Cells where a card that isn't invoked on click may be cast, built by
		/// InitializeCastableAreas. It stays null in sandbox mode, where ProcessCastAbility skips
		/// the check.
		/// </summary>
		public BitSet CastableAreaCells;

		/// <summary>
		/// Circles, keyed by the protecting unit's InstanceID, inside which cast targets are
		/// refused.
		/// </summary>
		public Dictionary<int, SpellProtectionAreaData> SpellProtectionAreasByBuildingId = new Dictionary<int, SpellProtectionAreaData>();

		/// <summary>
		/// Indices into the attacking army's BattleAbilities for every non-null card, in army
		/// order.
		/// </summary>
		private List<int> mDeck = new List<int>();

		/// <summary>
		/// Gold and wood from looted buildings, summed by ClaimRewardItemsForBuilding as buildings
		/// die.
		/// </summary>
		public FixedPointNumber TotalGoldRewarded;
		public FixedPointNumber TotalWoodRewarded;

		/// <summary>
		/// Created lazily on the first frame and reset after each frame, so each metric covers one
		/// SharedUpdate.
		/// </summary>
		private Stopwatch mSharedUpdateTimer;
		/// <summary>
		/// Battle start time as text milliseconds since the Unix epoch. It is attached to every
		/// frame metric so all frames of one battle share a tag.
		/// </summary>
		private string mSharedUpdateTimerSubType1;

		/// <summary>
		/// Set once the timed mana boost has been applied, so UpdateBattleRules applies it at most
		/// once.
		/// </summary>
		private bool mTimedManaApplied;

		/// <summary>
		/// Each value is a bit position in mFlags; cMaxCount only marks how many there are.
		/// </summary>
		private enum Flags {
			IsBattleRunning,
			TimerDisabled,
			AllBuildingsArePlaced,
			FirstAttackerUnitHasAttacked,
			ForBuilderInspectionOnly,
			SandboxMode,
			cMaxCount
		}

		/// <summary>
		/// Packs the boolean battle states behind the properties below. It starts all clear: the
		/// battle is not running and the timer is enabled.
		/// </summary>
		private BitVector32 mFlags = new BitVector32();

		/// <summary>
		/// Always reads false and ignores writes.
		/// </summary>
		public static bool InfiniteMana {
			get { return false; }
			set { }
		}

		public RaidableResources ResourcesStolenByAttacker = new RaidableResources();

		/// <summary>
		/// The max battle duration.
		/// </summary>
		public int MaxDuration {
			get {
				// SignalBattleStarted reads this as a count of seconds.
				return GeneratedBattle.BattleDuration;
			}
		}

		/// <summary>
		/// Stored inverted as TimerDisabled, so the all-clear default of mFlags means the timer is
		/// on. Initialize turns it off when the battle doesn't use a timer.
		/// </summary>
		public bool BattleTimerEnabled {
			get {
				return !mFlags[(int)RTSBattleSim.Flags.TimerDisabled];
			}
			set {
				mFlags[(int)RTSBattleSim.Flags.TimerDisabled] = !value;
			}
		}

		public bool IsBattleRunning {
			get {
				// Set by SignalBattleStarted and cleared by OnGameOver and HandleEndOfScouting.
				// SharedUpdate runs the battle steps only while it is set, and QueueCommand stamps
				// commands differently on each side of it.
				return mFlags[(int)RTSBattleSim.Flags.IsBattleRunning];
			}
			private set {
				mFlags[(int)RTSBattleSim.Flags.IsBattleRunning] = value;
			}
		}

		public bool AllBuildingsArePlaced {
			get {
				// Stays false while InitializeBuilderUnits summons the base, so
				// OnSpawnAfterAllBuildingsArePlaced skips those units until the whole base exists.
				// It is set true at the end of that method and never cleared.
				return mFlags[(int)RTSBattleSim.Flags.AllBuildingsArePlaced];
			}
			private set {
				mFlags[(int)RTSBattleSim.Flags.AllBuildingsArePlaced] = value;
			}
		}

		public bool FirstAttackerUnitHasAttacked {
			get {
				// Latched by HandleUnitAttackStart on the first attacker hit on a defender.
				return mFlags[(int)RTSBattleSim.Flags.FirstAttackerUnitHasAttacked];
			}
			private set {
				mFlags[(int)RTSBattleSim.Flags.FirstAttackerUnitHasAttacked] = value;
			}
		}

		public bool ForBuilderInspectionOnly {
			get {
				// Copied from the generated battle. When set, Initialize skips the grid,
				// deployment masks, castable areas, rewards and the setup command processing.
				return mFlags[(int)RTSBattleSim.Flags.ForBuilderInspectionOnly];
			}
			private set {
				mFlags[(int)RTSBattleSim.Flags.ForBuilderInspectionOnly] = value;
			}
		}

		public bool SandboxMode {
			get {
				// Sandbox battles start at once and skip star and end rules, castable-area and
				// wall-deployment setup, and the castable-area check on casts.
				return mFlags[(int)RTSBattleSim.Flags.SandboxMode];
			}
			set {
				mFlags[(int)RTSBattleSim.Flags.SandboxMode] = value;
			}
		}

		/// <summary>
		/// Game time after which SharedUpdate drops FlareAttackTarget.
		/// </summary>
		public TimeSpan FlareAttackExpireTime { get; private set; }
		/// <summary>
		/// Game time at which an army attack command set the current flare target.
		/// </summary>
		public TimeSpan FlareAttackPlacementTime { get; private set; }
		/// <summary>
		/// Game time of the next mana grant; UpdateMana waits for it and then sets it again.
		/// </summary>
		public TimeSpan NextPowerPoint { get; private set; }

		/// <summary>
		/// Base seconds between mana grants, taken from TimePerAddMana in Initialize.
		/// </summary>
		private FixedPointNumber mSecondsForNextManaGrant;
		/// <summary>
		/// Accumulated change to the base interval, adjusted by ApplyManaRegenModifier.
		/// </summary>
		private FixedPointNumber mSecondsForNextManaGrantModifier;

		/// <summary>
		/// Interval used for the next grant: base plus modifier, so a negative modifier shortens
		/// it.
		/// </summary>
		private FixedPointNumber SecondsForNextManaGrant { get { return mSecondsForNextManaGrant + mSecondsForNextManaGrantModifier; } }

		/// <summary>
		/// Shortens the grant interval by a fraction of the base interval. With a base of 10 s and
		/// modifierPct 0.5, the modifier drops by 5 and the interval becomes 5 s; a second call
		/// with 0.5 takes it to 0. The running countdown is untouched, because UpdateMana reads the
		/// new interval only when it restarts the timer.
		/// </summary>
		public void ApplyManaRegenModifier(FixedPointNumber modifierPct)
		{
			mSecondsForNextManaGrantModifier -= modifierPct * mSecondsForNextManaGrant;
			this.UxEventManaRushEvent();
		}

		/// <summary>
		/// Indexed by Team.ToBitIndex(). Initialize fills only the defender and attacker slots, so
		/// the others are null.
		/// </summary>
		public BattleSimTeamGlobals[] TeamGlobals
		{
			get
			{
				return mTeamGlobals;
			}
		}

		/// <summary>
		/// Only meaningful once SignalBattleStarted has set mBattleEndTime; before that it is
		/// computed from cInvalidGameTime.
		/// </summary>
		public TimeSpan BattleTimeRemaining { get { return mBattleEndTime - CurrentGameTime; } }

		/// <summary>
		/// Moves the end time later. SignalBattleStarted overwrites mBattleEndTime, so time added
		/// before the battle starts does not carry over.
		/// </summary>
		public void AddBattleTime(TimeSpan bonusTime)
		{
			mBattleEndTime += bonusTime;
		}

		public int DeckSize {
			get {
				return mAttackingArmy.NumberOfCardsInDeck;
			}
		}

		/// <summary>
		/// Marks every card in the attacker's deck as ready to use now.
		/// </summary>
		public void SetAllCardsInDeckAsReady()
		{
			// Each entry of mDeck indexes BattleAbilities, so this sets the ready time of every
			// non-null card to the current game time.
			foreach (int deckIndex in mDeck)
			{
				var deckItem = mAttackingArmy.BattleAbilities[deckIndex];
				deckItem.Ability.SetReadyTimer(this.CurrentGameTime);
			}
		}

		public RTSUnitGroup NextFreeUnitGroup
		{
			get
			{
				// Free groups are reused. The group made here is added to UnitGroups by its constructor.
				foreach (RTSUnitGroup unitGroup in UnitGroups)
				{
					if (unitGroup.IsFree)
					{
						return unitGroup;
					}
				}
				var newGroup = new RTSUnitGroup(this);
				return newGroup;
			}
		}

		/// <summary>
		/// Takes a free or new group and binds it to the defender team and the given card; the
		/// caller creates and summons the units.
		/// </summary>
		public RTSUnitGroup GetDefenderUnitGroup(RuntimeCardReference cardRef)
		{
			var unitGroup = NextFreeUnitGroup;
			unitGroup.Team = Team.Defender;
			unitGroup.SetRuntimeCardData(cardRef);
			return unitGroup;
		}

		/// <summary>
		/// Only stationary defender objects count toward destruction. Any other team, decorations,
		/// expansion blockers, walls and anything with a non-zero MoveSpeed return false.
		/// </summary>
		public static bool ContributesToVictoryPercent(RTSBattleObject unit)
		{
			if (unit.Team != Team.Defender)
			{
				return false;
			}
			if (unit.IsDecoration || unit.IsExpansionBlocker)
			{
				return false;
			}
			if (unit.IsWall)
			{
				return false;
			}
			if (unit.ProtoUnit.MoveSpeed != FixedPointNumber.Zero)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the building's socketed card only when its tag bit 1 is set.
		/// GetSocketedSpellCard takes the opposite case, so for one building at most one of the two
		/// returns a card and the other returns RuntimeCardReference.Null.
		/// </summary>
		public static RuntimeCardReference GetSocketedDefenseCard(RuntimeCardReference cardRef)
		{
			RuntimeCardReference socketedCardRef = RuntimeCardReference.Null;
			if (cardRef.ProtoBuilding.SocketedCardId.IsNotNull)
			{
				ProtoCard socketedCard = (ProtoCard)cardRef.ProtoBuilding.SocketedCardId.Proto;
				if (socketedCard.TagBits[1])
				{
					socketedCardRef = new RuntimeCardReference(socketedCard, cardRef);
				}
			}
			return socketedCardRef;
		}

		/// <summary>
		/// Mirror of GetSocketedDefenseCard for socketed cards whose tag bit 1 is clear.
		/// </summary>
		public static RuntimeCardReference GetSocketedSpellCard(RuntimeCardReference cardRef)
		{
			RuntimeCardReference socketedCardRef = RuntimeCardReference.Null;
			if (cardRef.ProtoBuilding.SocketedCardId.IsNotNull)
			{
				ProtoCard socketedCard = (ProtoCard)cardRef.ProtoBuilding.SocketedCardId.Proto;
				if (!socketedCard.TagBits[1])
				{
					socketedCardRef = new RuntimeCardReference(socketedCard, cardRef);
				}
			}
			return socketedCardRef;
		}

		#region Update

		/// <summary>
		/// Runs the base frame first. Once SimEndReached is set by OnGameOver or the end of
		/// scouting, the battle steps stop for good and no further frame metric is logged.
		/// </summary>
		protected override void UpdateGameLogic()
		{
			base.UpdateGameLogic();
			if (SimEndReached)
			{
				return;
			}
			SharedUpdateTimingBegin();
			SharedUpdate();
			SharedUpdateTimingEnd();
		}

		/// <summary>
		/// Creates the stopwatch and its tag once, from Summary.StartTime, so Initialize must have
		/// created Summary before the first frame.
		/// </summary>
		private void SharedUpdateTimingBegin()
		{
			if (mSharedUpdateTimer == null)
			{
				mSharedUpdateTimer = new Stopwatch();
				DateTime startTimeUtc = Summary.StartTime.ToUniversalTime();
				long startTimeMs = TimeUtils.ToMillisecondsSinceUnixEpoch(startTimeUtc);
				mSharedUpdateTimerSubType1 = startTimeMs.ToString();
			}
			mSharedUpdateTimer.Start();
		}

		private void SharedUpdateTimingEnd()
		{
			mSharedUpdateTimer.Stop();
			// Logs the frame's elapsed milliseconds under BattleSimUpdate at the level set in the
			// globals, then resets so the next frame starts from zero.
			EVVONEX.Anvil.Anvil.Session.ClientMetrics.LogMetric(RTSData.ProtoGlobals.Battle.LogLevelForSharedUpdate, "BattleSimUpdate", mSharedUpdateTimer.ElapsedMilliseconds, mSharedUpdateTimerSubType1, null, null);
			mSharedUpdateTimer.Reset();
		}

		/// <summary>
		/// Commands are processed before the running check, so a start command or the first
		/// successful cast this frame lets the rest of the frame run.
		/// </summary>
		private void SharedUpdate()
		{
			ProcessCommands();
			if (!IsBattleRunning)
			{
				return;
			}

			// An army flare lasts until FlareAttackExpireTime. Clearing it through the property
			// tells attacker units about the change.
			if (FlareAttackTarget != null && CurrentGameTime > FlareAttackExpireTime)
			{
				FlareAttackTarget = null;
			}

			// Order matters: pending attacks and passives resolve before units act, and timers run
			// after units. Units summoned by delayed TimerManager callbacks therefore get their
			// first update on the next frame.
			UpdateMana();
			UpdatePendingAttacks();
			UpdateSpellPassiveAbilities();
			UpdateUnitGroups();
			UpdateUnits();
			UpdateTimers();
			UpdateTemporaryUnitModifiers();

			// Clear cached layout info since grid may have been modified over course of update.
			Grid.Pather.Stats.EndFrame(true);
			// Units unregistered during the frame only leave the grid; their slots are destroyed
			// and freed here, after every update, so list indices stay stable while the frame
			// runs. Star and end rules are checked last so they see this frame's deaths.
			PostUpdateRemoveUnits();
			UpdateBattleRules();
		}

		/// <summary>
		/// Grants ManaToAdd each time the countdown finishes and restarts it from the current
		/// interval, so a mana rush shortens the wait from the following grant on.
		/// </summary>
		private void UpdateMana()
		{
			if (!NextPowerPoint.GameTimerHasFinished(this))
			{
				return;
			}

			mAttackingArmy.AddPowerPoints(RTSData.ProtoGlobals.Battle.ManaToAdd, this);

			// Reset the power point timer
			NextPowerPoint = GameTimerCreate(SecondsForNextManaGrant);
		}

		private void UpdateTimers()
		{
			TimerManager.Update();
		}

		/// <summary>
		/// A due attack is removed before it is applied, so Apply may add or cancel attacks without
		/// shifting the index. The index only advances past attacks that are not due, and attacks
		/// appended by Apply are reached in the same pass.
		/// </summary>
		private void UpdatePendingAttacks()
		{
			int index = 0;
			while (index < mPendingAttacks.Count)
			{
				PendingAttack attack = mPendingAttacks[index];
				if (!attack.Time.GameTimerHasFinished(CurrentGameTime))
				{
					index++;
				}
				else
				{
					mPendingAttacks.RemoveAt(index);
					attack.Apply(this);
				}
			}
		}

		/// <summary>
		/// Gives each passive ability on the attacker's cards its per-frame tick; cards without
		/// passives have a null list.
		/// </summary>
		private void UpdateSpellPassiveAbilities()
		{
			foreach (BattleCardData card in mAttackingArmy.BattleAbilities)
			{
				if (card.PassiveAbilities == null)
				{
					continue;
				}
				foreach (RTSAbility passiveAbility in card.PassiveAbilities)
				{
					passiveAbility.UpdateForPassiveSpells();
				}
			}
		}

		private void UpdateUnitGroups()
		{
			foreach (RTSUnitGroup ug in UnitGroups)
			{
				if (ug.IsFree)
				{
					continue;
				}

				ug.Update();
			}
		}

		/// <summary>
		/// Runs BuildingAttackers first, then builds the set of slots to update. The two budgeted
		/// queues update their units next, and the loop updates whatever is left, so no unit is
		/// updated twice in one frame.
		/// </summary>
		private void UpdateUnits()
		{
			BuildingAttackers.Update();

			// Collect the units that don't need updates (freed slots and units without updates), then invert.
			mUnitsToUpdateByIndex.Length = Units.Count;
			// After the two Or calls, Not leaves bits set only for occupied slots that need an
			// update. Example: 5 slots with slot 1 free and slot 3 without updates leaves 0, 2 and
			// 4.
			mUnitsToUpdateByIndex.Or(FreeUnitIndices);
			mUnitsToUpdateByIndex.Or(mUnitIndicesWithoutUpdates);
			mUnitsToUpdateByIndex.Not();

			// Queued units are updated here and their bits cleared, so the loop below skips them.
			// The walls queue runs before the target-searching queue, and both share the per-frame
			// pathfinding budget.
			UpdateUnitsInHandleWallsRemovedThresholdQueue();
			UpdateUnitsInTargetSearchingQueue();

			var unitIndices = mUnitsToUpdateByIndex.SetBitIndices;
			foreach (int i in unitIndices)
			{
				RTSBattleObject obj = mUnits[i];
				obj.Update();
			}
			// Cleared after the loop so the next frame rebuilds the mask from scratch.
			mUnitsToUpdateByIndex.Clear();
		}

		/// <summary>
		/// Resumes up to MaxUnitsAllowedToSearchForTargetsPerFrame paused units without updating
		/// them. Entries for empty slots or units no longer paused are dropped and don't count
		/// toward the limit.
		/// </summary>
		private void UpdateUnitsDequeueUnitsPausedFromTargetSearching()
		{
			int numResumed = 0;
			while (numResumed < RTSData.ProtoGlobals.PathFinding.MaxUnitsAllowedToSearchForTargetsPerFrame && mUnitsQueuedForTargetSearchingByListIndex.Count > 0)
			{
				var unitIndex = mUnitsQueuedForTargetSearchingByListIndex.Dequeue();
				var unit = this.mUnits[unitIndex];
				if (unit == null)
				{
					continue;
				}

				if (!unit.PauseTargetSearching)
				{
					continue;
				}

				UnRegisterUnitForTargetSearchingQueue(unit);
				++numResumed;
			}
		}

		/// <summary>
		/// Updates queued units one at a time until the queue is empty or the frame's pathfinding
		/// budget is spent. Each unit is unpaused after its update and removed from the frame's
		/// update mask.
		/// </summary>
		private void UpdateUnitsInTargetSearchingQueue()
		{
			for (int nextUnit = UpdateUnitsNextPathableUnitListIndex(); nextUnit >= 0; nextUnit = UpdateUnitsNextPathableUnitListIndex())
			{
				var unit = mUnits[nextUnit];
				unit.Update();
				UnRegisterUnitForTargetSearchingQueue(unit);
				mUnitsToUpdateByIndex[nextUnit] = false;
			}
		}

		/// <summary>
		/// True while the pathfinder's count for this frame is below MaxPathFindOperationsPerFrame;
		/// both queues stop handing out units once it is reached.
		/// </summary>
		public bool CanUnitUpdatePathfindStillThisFrame
		{
			get
			{
				int pathfindedThisFrame = this.Grid.Pather.Stats.FrameTotalPathfinds;
				if (pathfindedThisFrame >= RTSData.ProtoGlobals.PathFinding.MaxPathFindOperationsPerFrame)
				{
					return false;
				}
				return true;
			}
		}
		
		/// <summary>
		/// Dequeues until it finds a unit that is still paused and returns its slot index. Dequeued
		/// entries for empty slots or already resumed units are dropped. Returns -1 when the queue
		/// is empty or the budget is spent.
		/// </summary>
		private int UpdateUnitsNextPathableUnitListIndex()
		{
			if (this.mUnitsQueuedForTargetSearchingByListIndex.Count == 0)
			{
				return -1;
			}
			if (!this.CanUnitUpdatePathfindStillThisFrame)
			{
				return -1;
			}

			for (int nextUnitIndex = 0; nextUnitIndex < mUnitsQueuedForTargetSearchingByListIndex.Count; ++nextUnitIndex)
			{
				var unitIndex = mUnitsQueuedForTargetSearchingByListIndex.Dequeue();
				var unit = this.mUnits[unitIndex];
				if (unit == null)
				{
					continue;
				}
				if (!unit.PauseTargetSearching)
				{
					continue;
				}
				return unitIndex;
			}
			return -1;
		}

		/// <summary>
		/// Each queued unit is updated, then asked to repath. If
		/// HandleRepathForWallsRemovedThreshold returns false, the unit goes back on the queue and
		/// processing stops for this frame; otherwise it leaves the queue.
		/// </summary>
		private void UpdateUnitsInHandleWallsRemovedThresholdQueue()
		{
			for (int nextUnit = UpdateUnitsNextHandleWallsRemovedThresholdUnitListIndex(); nextUnit >= 0; nextUnit = UpdateUnitsNextHandleWallsRemovedThresholdUnitListIndex())
			{
				var unit = mUnits[nextUnit];
				unit.Update();
				mUnitsToUpdateByIndex[nextUnit] = false;
				if (!unit.HandleRepathForWallsRemovedThreshold())
				{
					// Put the unit back in the queue
					this.RegisterUnitForHandlingWallRemovedThreshold(unit);
					break;
				}
				UnRegisterUnitForHandlingWallRemovedEvent(unit);
			}
		}

		/// <summary>
		/// Works like UpdateUnitsNextPathableUnitListIndex but only skips empty slots, since this
		/// queue has no pause flag.
		/// </summary>
		private int UpdateUnitsNextHandleWallsRemovedThresholdUnitListIndex()
		{
			if (this.mUnitsQueuedForHandlingWallsRemovedThresholdByListIndex.Count == 0)
			{
				return -1;
			}
			if (!this.CanUnitUpdatePathfindStillThisFrame)
			{
				return -1;
			}

			for (int nextUnitIndex = 0; nextUnitIndex < mUnitsQueuedForHandlingWallsRemovedThresholdByListIndex.Count; ++nextUnitIndex)
			{
				var unitIndex = mUnitsQueuedForHandlingWallsRemovedThresholdByListIndex.Dequeue();
				var unit = this.mUnits[unitIndex];
				if (unit == null)
				{
					continue;
				}
				return unitIndex;
			}
			return -1;
		}

		/// <summary>
		/// Destroys the units UnregisterUnit queued this frame. Building removals form one
		/// obstruction batch: the grid's change list is reset before the first building and flushed
		/// once after the loop, however many buildings fell.
		/// </summary>
		private void PostUpdateRemoveUnits(){
			bool gridObstructionModified = false;
			foreach(var unitListIndex in mUnitsToRemoveByListIndex){
				var unit = this.Units[unitListIndex];

				if(null != unit.ProtoBuilding)
				{
					if(!gridObstructionModified)
					{
						this.Grid.ResetLatestModifiedObstructions();
					}
					gridObstructionModified = true;
					this.Grid.TrackRemovedObstruction(unit);
				}

				RemoveUnit(unit);
			}
			mUnitsToRemoveByListIndex.Clear();

			if (gridObstructionModified)
			{
				Grid.FlushLatestModifiedObstructions();
			}
		}

		#endregion

		#region Summoning and Spawning

		/// <summary>
		/// Summon new unit.
		/// </summary>
		/// <param name="unit">Unit.</param>
		public void SummonUnit(RTSBattleObject unit)
		{
			// Registers an already created unit with no defend location or facing override.
			SummonUnit(new SummonUnitParams{SummonedUnit = unit});
		}

		/// <summary>
		/// Arguments for a deferred summon. As a value type, each scheduled callback carries its
		/// own copy.
		/// </summary>
		private struct SummonUnitParams
		{
			public RTSBattleObject SummonedUnit;
			public RTSBattleObject DefendUnit;
			public FVector2 FacingOverride;
		}

		/// <summary>
		/// Summon a new unit.
		/// </summary>
		private void SummonUnit(SummonUnitParams args)
		{
			// Registers the unit and applies a non-zero facing override. When DefendUnit is set,
			// the unit gets a guard location at that unit's position with its DefenderGuardLeash.
			// The summon event is raised last.
			RTSBattleObject summonedUnit = args.SummonedUnit;
			if (summonedUnit == null) {
				BFDebug.Assert("summonedUnit != null");
				return;
			}
			RegisterUnit(summonedUnit);
			if (!args.FacingOverride.IsZero) {
				summonedUnit.Facing = args.FacingOverride;
			}
			if (args.DefendUnit != null) {
				summonedUnit.SetDefendLocation(args.DefendUnit, args.DefendUnit.ProtoUnit.DefenderGuardLeash, args.DefendUnit.Position);
			}
			this.UxEventSummon(summonedUnit.InstanceID, summonedUnit.Proto.Id);
		}

		public void SummonDefenderUnit(RTSBattleObject defensiveUnit) {
			SummonUnit(new SummonUnitParams{SummonedUnit = defensiveUnit});
		}

		/// <summary>
		/// Reusable argument object for SpawnUnitsViaArgs. Reset restores sentinel values
		/// (NegativeOne location, Count -1, Team.None, CastCounter -1), so an unfilled call is
		/// detected through its team.
		/// </summary>
		public sealed class SpawnUnitParameters
		{
			public RTSBaseEffect EffectInstigator;
			public Vec2i16 Location;
			public RuntimeCardReference UnitCard;
			public int Count;
			public Team Team;
			public TimeSpan DelayBetweenSpawns;
			public RTSBattleObject DefendBuilding;
			public bool DeployInGutter;
			public int CastCounter;
			public bool StartSpawningWithDelayBetweenSpawns;
			public SpawnUnitMethod SpawnMethod;
			public FVector2 FacingOverride;

			public SpawnUnitParameters(){
			}

			public SpawnUnitParameters Reset(){
				this.EffectInstigator = null;
				this.Location = Vec2i16.NegativeOne;
				this.UnitCard = RuntimeCardReference.Null;
				this.Count = -1;
				this.Team = Team.None;
				this.DelayBetweenSpawns = TimeSpan.Zero;
				this.DefendBuilding = null;
				this.DeployInGutter = false;
				this.CastCounter = -1;
				this.StartSpawningWithDelayBetweenSpawns = false;
				this.SpawnMethod = SpawnUnitMethod.Default;
				this.FacingOverride = FVector2.Zero;
				return this;
			}
		}

		/// <summary>
		/// Shared instance: a caller fills its fields and calls SpawnUnitsViaArgs, which resets it
		/// after spawning or when Team is None.
		/// </summary>
		public SpawnUnitParameters SpawnUnitsArgs = new SpawnUnitParameters().Reset();

		/// <summary>
		/// Spawns units described by SpawnUnitsArgs, then resets the arguments.
		/// </summary>
		public void SpawnUnitsViaArgs()
		{
			// Team.None means the arguments were never filled in, so nothing spawns.
			if (SpawnUnitsArgs.Team == Team.None)
			{
				SpawnUnitsArgs.Reset();
				return;
			}

			// Spells can call multiple SpawnUnit-effects.  The UnitGroup is responsible for owning all those effects.
			// That way, when the 2nd spawn-unit effect starts spawning, it won't confuse the 1st batch of units.
			var spawner = SpawnUnitsArgs.EffectInstigator.ParentAbility.GetOwnerUnit(this);
			// The spawner is the owning unit of the ability behind the effect. EffectInstigator is
			// read here without a check, so every filled call must set it.
			var unitGroup = NextFreeUnitGroup;

			unitGroup.Team = SpawnUnitsArgs.Team;

			if (SpawnUnitsArgs.EffectInstigator.Proto.Type == ProtoAbilityEffect.EffectType.SpawnUnit)
			{
				unitGroup.IsFromSpawnUnitEffect = true;
			}

			unitGroup.SetRuntimeCardData(SpawnUnitsArgs.UnitCard);
			// Path caching is switched on only when several units will share the group's paths.
			unitGroup.UsePathCaching = SpawnUnitsArgs.Count > 1;
			unitGroup.CastAbilityId = SpawnUnitsArgs.EffectInstigator.ParentAbility.Proto.Id;
			unitGroup.CastInstance = SpawnUnitsArgs.CastCounter;

			SpawnUnitsInitializeSpawnPoints();
			var spawnResult = SpawnUnitFromArmyResult.Success;
			// Default resolves to Summon, which places units around Location, when the ability has
			// no owning unit, and to Spawn, which rings the owning unit, otherwise. Force skips
			// all checks and puts a single point at Location facing down, whatever Count says.
			if(SpawnUnitsArgs.SpawnMethod == SpawnUnitMethod.Default){
				if(spawner == null){
					SpawnUnitsArgs.SpawnMethod = SpawnUnitMethod.Summon;
				} else {
					SpawnUnitsArgs.SpawnMethod = SpawnUnitMethod.Spawn;
				}
			}

			switch(SpawnUnitsArgs.SpawnMethod){
				case SpawnUnitMethod.Summon:
					spawnResult = SpawnUnitsBuildSpawnPoints(unitGroup, SpawnUnitsArgs.Location, SpawnUnitsArgs.Count, mSpawnUnitsSpawnPoints, SpawnUnitsArgs.DeployInGutter);
					break;

				case SpawnUnitMethod.Spawn:
					spawnResult = SpawnUnitsBuildSpawnPoints2(spawner, unitGroup, SpawnUnitsArgs.Location, SpawnUnitsArgs.Count, mSpawnUnitsSpawnPoints, SpawnUnitsArgs.DeployInGutter);
					break;

				case SpawnUnitMethod.Force:
					spawnResult = SpawnUnitFromArmyResult.Success;
					mSpawnUnitsSpawnPoints.Add(SpawnUnitsArgs.Location.ToFVector2());
					SpawnUnitsArgs.FacingOverride = FVector2.Down;
					break;
			}

			if (spawnResult != SpawnUnitFromArmyResult.Success)
			{
				return;
			}

			// Delays accumulate. Three units with DelayBetweenSpawns of 0.5 s are summoned at 0,
			// 0.5 and 1.0 s, or at 0.5, 1.0 and 1.5 s when StartSpawningWithDelayBetweenSpawns is
			// set.
			TimeSpan spawnDelay = TimeSpan.Zero;
			if(SpawnUnitsArgs.StartSpawningWithDelayBetweenSpawns)
			{
				spawnDelay += SpawnUnitsArgs.DelayBetweenSpawns;
			}

			for (int i = 0; i < mSpawnUnitsSpawnPoints.Count; ++i)
			{
				FVector2 spawnPoint = mSpawnUnitsSpawnPoints[i];
				// Each unit is created and placed now but registered with the sim only when its
				// timer fires, through the private SummonUnit.
				var unit = unitGroup.NewUnit();
				unit.Position = spawnPoint;
				unit.Team = SpawnUnitsArgs.Team;

				var summonArgs = new SummonUnitParams
				{
					SummonedUnit = unit,
					DefendUnit = SpawnUnitsArgs.DefendBuilding,
					FacingOverride = SpawnUnitsArgs.FacingOverride
				};

				TimerManager.DelayedCallback<SummonUnitParams>(spawnDelay, SummonUnit, summonArgs);
				spawnDelay += SpawnUnitsArgs.DelayBetweenSpawns;
			}

			SpawnUnitsArgs.Reset();
		}

		/// <summary>
		/// Places one unit at location, or at the nearest free deployment spot, and summons it at
		/// once; returns null when no spot is found.
		/// </summary>
		public RTSBattleObject SpawnSingleUnit(Vec2i16 location, RuntimeCardReference unitCard, Team team)
		{
			var unitGroup = NextFreeUnitGroup;
			unitGroup.Team = team;
			unitGroup.SetRuntimeCardData(unitCard);
			unitGroup.UsePathCaching = false;

			SpawnUnitsInitializeSpawnPoints();
			SpawnUnitFromArmyResult spawnResult = SpawnUnitsBuildSpawnPoints(unitGroup, location, 1, mSpawnUnitsSpawnPoints);
			if(spawnResult != SpawnUnitFromArmyResult.Success)
			{
				return null;
			}

			FVector2 spawnPoint = mSpawnUnitsSpawnPoints[0];
			var unit = unitGroup.NewUnit();
			unit.Position = spawnPoint;
			unit.Team = team;
			this.SummonUnit(unit);
			return unit;
		}

		/// <summary>
		/// Scratch list of spawn points shared by the spawn methods.
		/// SpawnUnitsInitializeSpawnPoints clears it before each use, so it holds only the latest
		/// result.
		/// </summary>
		private List<FVector2> mSpawnUnitsSpawnPoints;
		/// <summary>
		/// Cells taken by units or reserved destinations, plus cells claimed by points already
		/// chosen in the current spawn.
		/// </summary>
		private BitSet mSpawnDeploymentCollisionCells;
		/// <summary>
		/// Candidate cells for alternate placement, built by FindAlternateDeploymentLocation when
		/// asked to initialize them.
		/// </summary>
		private BitSet mSpawnAlternateDeploymentCells;

		/// <summary>
		/// Outcome of building spawn points; only Success lets units spawn.
		/// </summary>
		private enum SpawnUnitFromArmyResult
		{
			Success,
			NoFreeSpace,
			NotEnoughFreeSpace
		}

		private void SpawnUnitsInitializeSpawnPoints()
		{
			if (mSpawnUnitsSpawnPoints == null)
			{
				mSpawnUnitsSpawnPoints = new List<FVector2>();
			}
			else
			{
				mSpawnUnitsSpawnPoints.Clear();
			}
		}

		/// <summary>
		/// Allocated at map size on first use and cleared on later calls.
		/// </summary>
		private void InitializeSpawningBitSets()
		{
			if (mSpawnDeploymentCollisionCells == null)
			{
				mSpawnDeploymentCollisionCells = new BitSet(Map.CellCountTotal, false, true);
			}
			else
			{
				mSpawnDeploymentCollisionCells.Clear();
			}

			if (mSpawnAlternateDeploymentCells == null)
			{
				mSpawnAlternateDeploymentCells = new BitSet(Map.CellCountTotal, false, true);
			}
			else
			{
				mSpawnAlternateDeploymentCells.Clear();
			}
		}

		/// <summary>
		/// Places units in rings around the spawner's action footprint, starting with the ring just
		/// outside it. After each ring the origin moves up-left by one unit footprint and the
		/// enclosed area grows by two footprints, so a 3x3 spawner with 1x1 units is circled at
		/// 3x3, then 5x5, then 7x7. Each chosen point marks its footprint in the collision mask so
		/// later points don't overlap. After eight rings in a row add nothing, it gives up with
		/// NotEnoughFreeSpace.
		/// </summary>
		private SpawnUnitFromArmyResult SpawnUnitsBuildSpawnPoints2(RTSBattleObject spawner, RTSUnitGroup unitGroup, Vec2i16 desiredLocation, int desiredCount, List<FVector2> spawnPoints, bool deployInGutter = false)
		{
			var result = SpawnUnitFromArmyResult.Success;

			BuildLandingCellStates(unitGroup.UnitProtoId, deployInGutter);
			ProtoUnit unitFilter = (ProtoUnit)unitGroup.UnitProtoId.Proto;

			InitializeSpawningBitSets();
			PopulateDeploymentCollisionCells2(unitGroup, mSpawnDeploymentCollisionCells);

			int spawnCellIndex = spawner.MapCellIndices[0];
			Vec2i16 spawnActionFP = spawner.Proto.ActionFootprint;
			Vec2i16 unitActionFP = unitFilter.ActionFootprint;

			int countOfUnsetFrames = 0;
			while(spawnPoints.Count < desiredCount)
			{
				int prevPointsSize = spawnPoints.Count;
				foreach (var pos in Grid.GetSurroundingCells(spawnCellIndex, spawnActionFP, unitActionFP, true, mSpawnDeploymentCollisionCells))
				{
					if(spawnPoints.Count >= desiredCount)
					{
						break;
					}

					var coords = pos.Coords;
					spawnPoints.Add(coords.ToFVector2());
					foreach (GridCellPosition spawnPos in Map.Cells(coords, unitActionFP, false))
					{
						mSpawnDeploymentCollisionCells[spawnPos.Index] = true;
					}
				}

				int newPointsSize = spawnPoints.Count;
				if(newPointsSize == prevPointsSize)
				{
					// No valid cells
					++countOfUnsetFrames;
					if(countOfUnsetFrames > 7)
					{
						result = SpawnUnitFromArmyResult.NotEnoughFreeSpace;
						break;
					}
				}else{
					countOfUnsetFrames = 0;
				}

				// Spiral outward: step the origin back by one unit footprint and grow the ring by two.
				Vec2i16 spawnCellCoords;
				Grid.ProtoMap.ConvertGridIndexToGridCoords(spawnCellIndex, out spawnCellCoords);
				spawnCellCoords -= unitActionFP;
				spawnActionFP += unitActionFP + unitActionFP;
				spawnCellIndex = Grid.ProtoMap.ConvertGridCoordsToGridIndex(spawnCellCoords);
			}

			return result;
		}

		/// <summary>
		/// Uses desiredLocation when it is free; otherwise it moves to the nearest free deployment
		/// cell and fails with NoFreeSpace if none turns up. Each extra point for a count above one
		/// is the nearest free cell to the previous point and removes its footprint from the
		/// candidate mask. It returns Success even when fewer than count points were found.
		/// </summary>
		private SpawnUnitFromArmyResult SpawnUnitsBuildSpawnPoints(RTSUnitGroup unitGroup, Vec2i16 desiredLocation, int count, List<FVector2> spawnPoints, bool deployInGutter = false)
		{
			BuildLandingCellStates(unitGroup.UnitProtoId, deployInGutter);
			ProtoUnit unitFilter = (ProtoUnit)unitGroup.UnitProtoId.Proto;

			InitializeSpawningBitSets();
			// A true result means the desired spot can't be used as it is.
			if (PopulateDeploymentCollisionCells(desiredLocation, unitFilter, unitGroup, mSpawnDeploymentCollisionCells))
			{
				Vec2i16 altLocation = desiredLocation;
				if (!FindAlternateDeploymentLocation(desiredLocation, ref altLocation, unitGroup, mSpawnAlternateDeploymentCells, mSpawnDeploymentCollisionCells, true))
				{
					return SpawnUnitFromArmyResult.NoFreeSpace;
				}
				desiredLocation = altLocation;
			}

			spawnPoints.Add(desiredLocation.ToFVector2());

			if (count > 1)
			{
				var unitActionFP = unitFilter.Footprint;
				var spawnPointCoords = desiredLocation;

				bool firstIteration = true;
				while (spawnPoints.Count < count && FindAlternateDeploymentLocation(spawnPointCoords, ref spawnPointCoords, unitGroup, mSpawnAlternateDeploymentCells, mSpawnDeploymentCollisionCells, firstIteration))
				{
					spawnPoints.Add(spawnPointCoords.ToFVector2());
					firstIteration = false;
					foreach (GridCellPosition spawnPos in Map.Cells(spawnPointCoords, unitActionFP, false))
					{
						mSpawnAlternateDeploymentCells[spawnPos.Index] = false;
					}
				}
			}

			return SpawnUnitFromArmyResult.Success;
		}

		/// <summary>
		/// Collision mask for ring spawning: occupied unit cells plus the team's reserved
		/// destinations.
		/// </summary>
		private void PopulateDeploymentCollisionCells2(RTSUnitGroup unitGroup, BitSet deploymentCollisionCells)
		{
			deploymentCollisionCells.Clear();
			var teamForCollisionCells = unitGroup.Team;
			PopulateDeploymentCollisionCellsWithUnitPositionsAndReservedDestinations(teamForCollisionCells, deploymentCollisionCells);
		}

		/// <summary>
		/// Marks every cell covered by a unit, skipping negative indices. Outside builder
		/// inspection battles it then adds the cells the pathfinder has reserved as destinations
		/// for the team.
		/// </summary>
		private void PopulateDeploymentCollisionCellsWithUnitPositionsAndReservedDestinations(Team unitTeam, BitSet deploymentCollisionCells)
		{
			foreach (var unit in mUnits){
				if(null == unit){
					continue;
				}

				foreach (int index in unit.MapCellIndices)
				{
					if (index >= 0)
					{
						deploymentCollisionCells[index] = true;
					}
				}
			}

			if(!GeneratedBattle.ForBuilderInspectionOnly){
				// The mask is built from the team's perspective
				var reservedCells = Grid.Pather.ReservedDestinations.GetCells(unitTeam);
				if (reservedCells != null)
				{
					deploymentCollisionCells.Or(reservedCells);
				}
			}
		}

		/// <summary>
		/// Returns true when an alternate spot is needed, which is the case when the footprint is
		/// not fully inside LandingCellsForDeployment. Otherwise it returns false when no grid cell
		/// under the footprint holds an object; when one does, it returns whether the footprint
		/// touches the collision mask.
		/// </summary>
		private bool PopulateDeploymentCollisionCells(Vec2i16 desiredLocation, ProtoUnit protoUnit, RTSUnitGroup unitGroup, BitSet deploymentCollisionCells)
		{
			var unitActionFP = protoUnit.Footprint;
			deploymentCollisionCells.Clear();

			var teamForCollisionCells = unitGroup.Team;
			PopulateDeploymentCollisionCellsWithUnitPositionsAndReservedDestinations(teamForCollisionCells, deploymentCollisionCells);

			if (!Map.TestCellsFullyIntersect(desiredLocation, unitActionFP, LandingCellsForDeployment))
			{
				return true;
			}

			bool isDesiredLocationFullyClear = true;
			bool isDesiredLocationEntirelyClear = false;
			foreach (var position in Map.Cells(desiredLocation, unitActionFP, true))
			{
				isDesiredLocationFullyClear = false;
				if (Grid.Cells[position.Index].Count > 0)
				{
					isDesiredLocationEntirelyClear = true;
				}
			}
			if (!isDesiredLocationEntirelyClear)
			{
				return false;
			}
			if (isDesiredLocationFullyClear)
			{
				return true;
			}

			return Map.TestCellsIntersection(desiredLocation, unitActionFP, deploymentCollisionCells);
		}

		/// <summary>
		/// Searches rings around desiredLocation, each one cell wider on every side than the last,
		/// for at most cSquadPathHackBruteForceSpawnIterations rings. It stops after the first ring
		/// that yields a candidate, keeping the cell closest by squared distance whose whole
		/// footprint lies in alternateDeploymentCells. When asked to initialize, the candidate mask
		/// becomes the landing cells, limited to wall deployment cells unless the unit deploys
		/// anywhere, minus the collision cells.
		/// </summary>
		private bool FindAlternateDeploymentLocation(Vec2i16 desiredLocation, ref Vec2i16 actualLocation, RTSUnitGroup unitGroup, BitSet alternateDeploymentCells, BitSet deploymentCollisionCells = null, bool initializeAltDeploymentCells = false)
		{
			ProtoUnit protoUnit = (ProtoUnit)unitGroup.UnitProtoId.Proto;
			bool deployAnywhere = protoUnit.DeployAnywhere;
			actualLocation = Vec2i16.NegativeOne;
			if (initializeAltDeploymentCells)
			{
				alternateDeploymentCells.Clear();
				alternateDeploymentCells.Or(LandingCellsForDeployment);
				if (!deployAnywhere)
				{
					alternateDeploymentCells.And(mWallDeploymentCells);
				}
				if (deploymentCollisionCells != null)
				{
					alternateDeploymentCells.AndNot(deploymentCollisionCells);
				}
			}

			var unitActionFP = protoUnit.Footprint;

			var cellCoords = desiredLocation;
			var searchFootprint = unitActionFP;
			int minDistance = Int32.MaxValue;
			for (int i = 0; i < cSquadPathHackBruteForceSpawnIterations && actualLocation.IsNegative; ++i)
			{
				int index = Map.ConvertGridCoordsToGridIndex(cellCoords);
				IEnumerator<GridCellPosition> iter = Grid.GetSurroundingCells(index, searchFootprint, Vec2i16.One, true, null).GetEnumerator();
				while (iter.MoveNext())
				{
					GridCellPosition position = iter.Current;
					Vec2i16 testCoords = position.Coords;
					int distance = (testCoords - desiredLocation).SqrMagnitude();
					if (distance < minDistance && Map.TestCellsFullyIntersect(testCoords, unitActionFP, alternateDeploymentCells))
					{
						minDistance = distance;
						actualLocation = testCoords;
					}
				}
				cellCoords -= Vec2i16.One;
				searchFootprint += new Vec2i16(2, 2);
			}

			return actualLocation.IsPositive;
		}

		/// <summary>
		/// Lays out count points in columns of four around location, spaced twice the footprint
		/// width. A point that falls off the grid or outside the landing cells reuses the previous
		/// valid point (location, for the first) and marks itself and the point before it in
		/// overlappingSpawns. A single unit tries location itself first and falls back to this
		/// layout only when that fails.
		/// </summary>
		private bool SpawnUnitsBuildSpawnPoints(ProtoUnit protoUnit, Vec2i16 location, int count, List<FVector2> spawnPoints, ref BitVector64 overlappingSpawns)
		{
			if (protoUnit == null)
			{
				BFDebug.Assert("protoUnit != null");
				return false;
			}
			spawnPoints.Clear();
			overlappingSpawns.Clear();
			if (count == 1 && SpawnUnitsBuildSingleSpawnPoint(protoUnit, location, spawnPoints))
			{
				return true;
			}

			// Worked example: count 6 with footprint width 1 gives rowCount 1, spacing 2 and
			// offset 1. Point 0 lands at (x-1, y+7), and point 5, in slot 1 of column 1, at (x+1,
			// y+5).
			int rowCount = (count - 1) / 4;
			FixedPointNumber spacing = protoUnit.Footprint.x * FixedPointNumber.Two;
			FixedPointNumber offset = spacing * rowCount / spacing;
			FixedPointNumber originX = location.x - offset;
			FixedPointNumber originY = location.y - offset;
			FVector2 lastPoint = location.ToFVector2();

			for (int i = 0; i < count; i++)
			{
				int slot = i % 4;
				FixedPointNumber column = FixedPointNumber.Create(i / 4);
				FixedPointNumber row = 4L - FixedPointNumber.Create(slot);
				FVector2 candidate = new FVector2(originX + column * spacing, originY + row * spacing);

				Vec2i16 cellCoords;
				Map.GetCellCoordinates(candidate, out cellCoords);
				if (!Map.IsCellInGrid(cellCoords) || !Map.TestCellsIntersection(cellCoords, LandingCellsForDeployment))
				{
					if (i != 0)
					{
						overlappingSpawns[i] = true;
					}
					if (i > 0 && i < overlappingSpawns.Length)
					{
						overlappingSpawns[i - 1] = true;
					}
					spawnPoints.Add(lastPoint);
				}
				else
				{
					spawnPoints.Add(lastPoint = candidate);
				}
			}

			return true;
		}

		/// <summary>
		/// Accepts location only when it is on the grid and intersects the landing cells.
		/// </summary>
		private bool SpawnUnitsBuildSingleSpawnPoint(ProtoUnit protoUnit, Vec2i16 location, List<FVector2> spawnPoints)
		{
			if (!Map.IsCellInGrid(location) || !Map.TestCellsIntersection(location, LandingCellsForDeployment))
			{
				return false;
			}
			spawnPoints.Add(location.ToFVector2());
			return true;
		}

		/// <summary>
		/// Number of rings FindAlternateDeploymentLocation searches before giving up.
		/// </summary>
		private const int cSquadPathHackBruteForceSpawnIterations = 20;

		/// <summary>
		/// Overload for callers that don't need the overlap flags.
		/// </summary>
		private bool SpawnUnitsBuildSpawnPoints(ProtoUnit protoUnit, Vec2i16 location, int count, List<FVector2> spawnPoints)
		{
			BitVector64 empty = new BitVector64();
			return SpawnUnitsBuildSpawnPoints(protoUnit, location, count, spawnPoints, ref empty);
		}

		#endregion

		#region Abilities

		/// <summary>
		/// Used by CastAbilityCommand
		/// </summary>
		private void ProcessAbility(RTSSimCommand command)
		{
			// Runs the cast first. Outside replays it then records the card, and the army's mana
			// after the attempt, in the summary whether or not the cast succeeded. A successful
			// spell cast is reported as a power_deployed quest event when the builder's quest
			// manager finds it relevant, and every failure result goes to
			// UxEventCastAbilityInvalid.
			var result = AbilityCanInvokeResult.Success;
			ProtoAbility ability = null;

			CastAbilityCommand castCommand = command as CastAbilityCommand;
			if (castCommand != null)
			{
				result = ProcessCastAbility(castCommand, ref ability);
			}

			// record cards used
			BattleCardData battleCard = mAttackingArmy.BattleAbilities[castCommand.SourceAbilityHandle.Index];
			if (!IsReplay)
			{
				Summary.PlayedCards.Add(battleCard.Card);
				Summary.PlayedMana.Add(AttackingArmy.CurrentPowerPoints);

				var cardData = EVVONEX.Anvil.Anvil.BuilderSim.CardManager.GetInstance(battleCard.CardInventoryIndex);
				if (cardData != null)
				{
					mAttackingArmy.GetAbilityForIdx(castCommand.SourceAbilityHandle.Index, true);
				}
			}

			switch (result)
			{
				case AbilityCanInvokeResult.Success:
					if (ability != null && castCommand != null &&
					    castCommand.SourceAbilityHandle.Target == RTSAbilityHandleTarget.Spell)
					{
						// Spell cast => track the quest event
						var evt = new EventDescription(
							"battle_action",
							"power_deployed",
							ability.Name,
							"1"
						);

						if (EVVONEX.Anvil.Anvil.BuilderSim != null && EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsEventRelevant(
							    evt
						    ))
						{
							EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(
								new UxTrackClickCommand(
									evt
								),
								null,
								null
							);
						}
					}
					break;

				case AbilityCanInvokeResult.Failure:
				case AbilityCanInvokeResult.OutsideMap:
				case AbilityCanInvokeResult.OnCooldown:
				case AbilityCanInvokeResult.InvalidTarget:
				case AbilityCanInvokeResult.InvalidArea:
				case AbilityCanInvokeResult.InvalidAreaIsProtected:
					this.UxEventCastAbilityInvalid(result, ability);
					break;

				default:
					BFDebug.Assert("Unreachable: {0}", result);
					break;
			}
		}

		/// <summary>
		/// Used by ProcessAbility
		/// </summary>
		private AbilityCanInvokeResult ProcessCastAbility(CastAbilityCommand command, ref ProtoAbility castedAbility)
		{
			// Checks run in a fixed order and the first failure is returned: target off the grid,
			// target in a spell protection area, card on cooldown, target outside
			// CastableAreaCells (skipped in sandbox and for cards invoked on click), then the
			// spell itself. Only spell handles can succeed; any other target, or a refused
			// CanUseAbility, leaves the Failure default.
			var result = AbilityCanInvokeResult.Failure; // default to sad

			// Check pending target position
			if (!Grid.ProtoMap.IsCellInGrid(command.TargetPosition))
			{
				return AbilityCanInvokeResult.InvalidArea;
			}

			// Check user provided target position
			if (IsPointInSpellProtectionArea(command.TargetPosition.ToFVector2()))
			{
				return AbilityCanInvokeResult.InvalidAreaIsProtected;
			}

			RTSEffectArgs executionArgs = RTSEffectArgs.Empty;
			executionArgs.Trigger = ProtoAbility.AbilityTrigger.Activate;
			executionArgs.SourceAbilityHandle = command.SourceAbilityHandle;
			executionArgs.SourceId = command.SourceInstanceId;
			executionArgs.TargetId = command.TargetInstanceId;
			executionArgs.TargetPosition = command.TargetPosition;

			if (mAttackingArmy.IsAbilityOnCooldown(executionArgs.SourceAbilityHandle.Index, CurrentGameTime))
			{
				return AbilityCanInvokeResult.OnCooldown;
			}

			if (!SandboxMode && !mAttackingArmy.BattleAbilities[executionArgs.SourceAbilityHandle.Index].Card.CardProto.InvokeOnClick)
			{
				int index = Grid.ProtoMap.ConvertGridCoordsToGridIndex(executionArgs.TargetPosition);
				if (!CastableAreaCells[index])
				{
					return AbilityCanInvokeResult.InvalidArea;
				}
			}

			if (executionArgs.SourceAbilityHandle.Target == RTSAbilityHandleTarget.Spell)
			{
				if (mAttackingArmy.CanUseAbility(executionArgs.SourceAbilityHandle.Index, CurrentGameTime) == true)
				{
					result = mAttackingArmy.UseAbility(this, executionArgs, out castedAbility);
					if (result == AbilityCanInvokeResult.Success)
					{
						// The first successful cast starts the battle if nothing else has.
						SignalBattleStarted();
						this.UxEventAbilityCast(executionArgs.SourceAbilityHandle.Index);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Casts at once and returns null when castDelay is zero; otherwise it returns the timer
		/// that casts after the delay. A null result therefore means either an immediate cast or
		/// rejected input.
		/// </summary>
		public RTSTimerBase ScheduleAbilityCast(TimeSpan castDelay, RTSAbility ability, RTSEffectArgs effectArgs)
		{
			if (ability == null)
			{
				BFDebug.Assert("ability != null");
				return null;   
			}

			if (effectArgs == null)
			{
				BFDebug.Assert("effectArgs != null");
				return null;
			}

			if (castDelay == TimeSpan.Zero)
			{
				ability.CastEffectsByTrigger(this, effectArgs);
				return null;
			}

			return TimerManager.ScheduleCallback<CastAbilityParams>(
				this.GameTimerCreate(castDelay),
				CastAbilityCallback,
				new CastAbilityParams
				{
					Sim = this,
					Ability = ability,
					EffectArgs = effectArgs
				}
			);
		}

		/// <summary>
		/// Callback state captured by value in the scheduled timer.
		/// </summary>
		private struct CastAbilityParams
		{
			public RTSBattleSim Sim;
			public RTSAbility Ability;
			public RTSEffectArgs EffectArgs;
		}

		private static void CastAbilityCallback(CastAbilityParams args)
		{
			args.Ability.CastEffectsByTrigger(args.Sim, args.EffectArgs);
		}

		#endregion

		#region Unit Registration

		/// <summary>
		/// Builds an unregistered unit for the card and team and applies the team's cached card
		/// values when the team has them. Nothing reaches the grid until SummonUnit is called, and
		/// cards without a ProtoUnit return null.
		/// </summary>
		public RTSBattleObject CreateUnit(RuntimeCardReference card, Team team)
		{
			var unitProto = card.ProtoUnit;
			if (unitProto == null)
			{
				BFDebug.Assert("CreateUnit given card without ProtoUnit: {0}", card);
				return null;
			}

			var unit = new RTSBattleObject();
			unit.mSimulation = this;
			unit.SetRuntimeCardData(card);
			unit.Team = team;

			var cachedValues = mTeamCachedValues[team.ToBitIndex()];
			if (cachedValues != null)
			{
				TeamCardCachedValues teamCardCachedValues;
				if (cachedValues.CardCachedValues.TryGetValue(card, out teamCardCachedValues))
				{
					unit.SetCachedValues(teamCardCachedValues);
				}
			}

			return unit;
		}

		/// <summary>
		/// Creates a defender building flagged for builder inspection, sets up its sockets, summons
		/// it and computes its ability values. Decorations and expansion blockers return null.
		/// </summary>
		public RTSBattleObject CreateBuildingUnitForInspection(RuntimeCardReference buildingCard, FVector2 position)
		{
			var battleObj = CreateUnit(buildingCard, Team.Defender);
			if (battleObj == null || battleObj.IsDecoration || battleObj.IsExpansionBlocker)
			{
				return null;
			}
			battleObj.IsForBuilderInspectionOnly = true;
			battleObj.Position = position;

			battleObj.SetupDefenseSockets(this);
			SummonUnit(battleObj);
			battleObj.CalculateAbilityCachedValues();
			return battleObj;
		}

		/// <summary>
		/// Per-team card caches, indexed by Team.ToBitIndex(); Initialize fills the attacker and
		/// defender slots.
		/// </summary>
		private TeamCachedValues[] mTeamCachedValues = new TeamCachedValues[Team.cMaxCount.ToBitIndex()];
		private BattleSimTeamGlobals[] mTeamGlobals = new BattleSimTeamGlobals[Team.cMaxCount.ToBitIndex()];

		/// <summary>
		/// Base stat modifiers per card cache, created by GetBaseModifiers and read by
		/// InitializeBaseModifiers.
		/// </summary>
		private Dictionary<TeamCardCachedValues, UnitStatModifiers> mUnitCardToBaseMods = new Dictionary<TeamCardCachedValues, UnitStatModifiers>();

		/// <summary>
		/// Per unit, temporary modifiers by token id with their expiry; units without timed
		/// modifiers have no entry.
		/// </summary>
		private Dictionary<RTSBattleObject, Dictionary<int, TemporaryUnitModData>> mTemporaryUnitModifiers = new Dictionary<RTSBattleObject, Dictionary<int, TemporaryUnitModData>>();
		/// <summary>
		/// Scratch lists reused every frame by UpdateTemporaryUnitModifiers, so removals happen
		/// after enumeration.
		/// </summary>
		private List<int> mTemporaryUnitModifiersTokensToRemove = new List<int>();
		private List<RTSBattleObject> mTemporaryUnitModifiersRemovalList = new List<RTSBattleObject>();

		/// <summary>
		/// Expiry handle and source effect of a temporary modifier, used for the finished event.
		/// </summary>
		private struct TemporaryUnitModData
		{
			public EffectLifeTimeHandle ExpirationHandle;
			public RTSBaseEffect SourceAbilityEffect;
		}

		#endregion

		#region Low Level Unit Management

		/// <summary>
		/// Creates one empty bit set per team slot; the constructor calls it before any unit
		/// exists.
		/// </summary>
		private void InitializeUnitLists()
		{
			for (int listIndex = 0; listIndex < UnitIndicesByTeam.Length; ++listIndex)
			{
				UnitIndicesByTeam[listIndex] = new BitSet();
			}
		}

		/// <summary>
		/// Gives the unit a slot: the lowest free index when one exists, else a new slot at the
		/// end, with the per-unit bit sets grown to match. Example: with 5 slots and slots 1 and 3
		/// free, the unit takes slot 1. The unit's team bit is set last.
		/// </summary>
		private void RegisterUnitInLists(RTSBattleObject unit)
		{
			if (unit.UnitListIndex != -1)
			{
				BFDebug.Assert("unit.UnitListIndex == -1: {0}", unit);
				return;
			}

			int unitListIndex = -1;
			if (FreeUnitIndices.Cardinality == 0)
			{
				unitListIndex = Units.Count;
				Units.Add(unit);
				unit.UnitListIndex = unitListIndex;

				// Grow the per-unit bit sets so every new entry in the Units list has an index
				mUnitIndicesWithoutUpdates.Length = Units.Count;
				foreach (var unitIndicesForTeam in UnitIndicesByTeam)
				{
					unitIndicesForTeam.Length = Units.Count;
				}
			}
			else
			{
				unitListIndex = FreeUnitIndices.NextSetBitIndex(0);
				if (unitListIndex == -1)
				{
					BFDebug.Assert("unitListIndex != -1");
					return;
				}

				unit.UnitListIndex = unitListIndex;
				Units[unitListIndex] = unit;

				// A reused slot may still be flagged from its previous unit; OnUnitSpawned sets
				// the flag again if needed.
				mUnitIndicesWithoutUpdates[unitListIndex] = false;

				FreeUnitIndices[unitListIndex] = false;
			}

			BitSet unitIndicesForTeam2 = UnitIndicesByTeam[unit.Team.ToBitIndex()];
			unitIndicesForTeam2[unitListIndex] = true;
		}

		/// <summary>
		/// Empties the slot and marks it free; the team bit is cleared using the unit's current
		/// team.
		/// </summary>
		private void UnregisterUnitInLists(RTSBattleObject unit)
		{
			if (unit.UnitListIndex == -1)
			{
				BFDebug.Assert("unit.UnitListIndex != -1: {0}", unit);
				return;
			}

			int unitListIndex = unit.UnitListIndex;
			unit.UnitListIndex = -1;
			Units[unitListIndex] = null;

			// Grown to Units.Count first so the index is in range, since free indices are added
			// only here.
			FreeUnitIndices.Length = Units.Count;
			FreeUnitIndices[unitListIndex] = true;

			BitSet unitIndicesForTeam = UnitIndicesByTeam[unit.Team.ToBitIndex()];
			unitIndicesForTeam[unitListIndex] = false;
		}

		/// <summary>
		/// The slot is assigned first because OnUnitSpawned and the queues index by UnitListIndex.
		/// Base modifiers are applied after the grid add and before OnSpawn. God abilities run only
		/// once all buildings are placed, and OnUnitSpawned notifies every unit last.
		/// </summary>
		private void RegisterUnit(RTSBattleObject unit)
		{
			RegisterSimObject(unit, true);
			RegisterUnitInLists(unit);

			unit.mSimulation = this;
			unit.OnPreSpawn(this);

			Grid.Add(unit);
			FinalizeUnitSetup(unit);

			unit.OnSpawn(this);
			OnSpawnAfterAllBuildingsArePlaced(unit);
			OnUnitSpawned(unit);
		}

		/// <summary>
		/// Skipped during base setup; InitializeBuilderUnits calls it again for each collected
		/// building once AllBuildingsArePlaced is set.
		/// </summary>
		private void OnSpawnAfterAllBuildingsArePlaced(RTSBattleObject unit)
		{
			if (!AllBuildingsArePlaced)
			{
				return;
			}
			RunGodAbilitiesOnUnit(unit);
			unit.OnSpawnAfterAllBuildingsArePlaced();
		}

		/// <summary>
		/// Casts, on this unit, every defender god ability and then every attacker god ability
		/// whose CanInvoke and readiness checks pass. The unit's cached ability values are
		/// recomputed once if any cast reported a change.
		/// </summary>
		private void RunGodAbilitiesOnUnit(RTSBattleObject unit)
		{
			RTSEffectArgs effectArgs = RTSEffectArgs.Empty;
			effectArgs.Trigger = ProtoAbility.AbilityTrigger.Activate;
			effectArgs.SetTarget(unit);

			bool shouldCalculateCachedValues = false;
			foreach (var ability in DefenderGodAbilities)
			{
				AbilityCanInvokeResult abilityResult = ability.CanInvoke(this, effectArgs);
				if (abilityResult != AbilityCanInvokeResult.Success)
				{
					continue;
				}

				if(!ability.IsAbilityReadyForTarget(this, effectArgs))
				{
					continue;
				}
				shouldCalculateCachedValues |= ability.CastEffectsByTrigger(this, effectArgs);
			}

			foreach (var ability in AttackerGodAbilities)
			{
				AbilityCanInvokeResult abilityResult = ability.CanInvoke(this, effectArgs);
				if (abilityResult != AbilityCanInvokeResult.Success)
				{
					continue;
				}

				if(!ability.IsAbilityReadyForTarget(this, effectArgs))
				{
					continue;
				}
				shouldCalculateCachedValues |= ability.CastEffectsByTrigger(this, effectArgs);
			}

			if (shouldCalculateCachedValues)
			{
				unit.CalculateAbilityCachedValues();
			}

		}

		/// <summary>
		/// Applies the unit's base stat modifiers from mUnitCardToBaseMods.
		/// </summary>
		private void FinalizeUnitSetup(RTSBattleObject unit)
		{
			InitializeBaseModifiers(unit);
		}

		/// <summary>
		/// Unregister the unit + remove it from the grid.
		/// </summary>
		/// <param name="unit">Unit.</param>
		public void UnregisterUnit(RTSBattleObject unit)
		{
			// Takes the unit off the grid and runs death bookkeeping now, but only queues its
			// slot; RemoveUnit runs in PostUpdateRemoveUnits at the end of the frame. Defender
			// buildings lower DefenderBuildingsRemaining, and walls also lower
			// DefenderWallsRemaining.
			if (unit == null)
			{
				BFDebug.Assert("unit != null");
				return;
			}

			OnUnitUnregistered(unit);
			Grid.Remove(unit);

			if (unit.UnitListIndex == -1)
			{
				BFDebug.Assert("unit.UnitListIndex != -1: {0}", unit);
			}
			else
			{
				mUnitsToRemoveByListIndex.Add(unit.UnitListIndex);
			}

			if( unit.Team == Team.Defender && unit.IsBuilding )
			{
				DefenderBuildingsRemaining--;
				if (unit.IsWall)
				{ 
					DefenderWallsRemaining--;
				}
			} 
		}

		/// <summary>
		/// Order: wall bookkeeping, dropping the unit's own death listeners, telling active groups
		/// and the unit's targeters, clearing the flare if it pointed at the unit, then notifying
		/// other units' death listeners.
		/// </summary>
		private void OnUnitUnregistered(RTSBattleObject unit)
		{
			if (unit.IsWall)
			{
				OnWallRemoved(unit);
			}

			UnregisterUnitAbilitiesForDeathEvents(unit);
			foreach (var group in UnitGroups)
			{
				if (group.IsFree)
				{
					continue;
				}
				group.OnUnitUnregistered(unit);
			}
			unit.SignalTargetersOfDeath();
			if (unit == FlareAttackTarget)
			{
				FlareAttackTarget = null;
			}
			NotifyUnitAbilitiesListeningForDeathEvents(unit);
		}

		/// <summary>
		/// Clears timed modifiers, destroys the unit, and only then frees its slot.
		/// </summary>
		private void RemoveUnit(RTSBattleObject u)
		{
			RemoveTemporaryUnitModifiers(u);
			u.Destroy();
			UnregisterUnitInLists(u);
		}

		/// <summary>
		/// Slot indices of units waiting to resume target searching. An entry goes stale if its
		/// slot empties, which the dequeue methods check for.
		/// </summary>
		private readonly Queue<int> mUnitsQueuedForTargetSearchingByListIndex = new Queue<int>(64);

		/// <summary>
		/// Pauses the unit's target searching and queues it; queued units are updated again
		/// once the per-frame pathfinding budget allows it.
		/// </summary>
		public void RegisterUnitForTargetSearchingQueue(RTSBattleObject unit)
		{
			// Units already paused are not queued again.
			if (unit == null || unit.PauseTargetSearching)
			{
				return;
			}
			unit.PauseTargetSearching = true;
			mUnitsQueuedForTargetSearchingByListIndex.Enqueue(unit.UnitListIndex);
		}

		/// <summary>
		/// Only clears the pause flag; the caller has already dequeued the entry.
		/// </summary>
		private void UnRegisterUnitForTargetSearchingQueue(RTSBattleObject unit)
		{
			unit.PauseTargetSearching = false;
		}

		/// <summary>
		/// Units waiting to repath after enough walls were removed; processed within the per-frame pathfinding budget.
		/// </summary>
		private readonly Queue<int> mUnitsQueuedForHandlingWallsRemovedThresholdByListIndex = new Queue<int>(64);

		/// <summary>
		/// Buildings never repath, so they are not queued. There is no duplicate check, so a unit
		/// can be queued more than once.
		/// </summary>
		public void RegisterUnitForHandlingWallRemovedThreshold(RTSBattleObject unit)
		{
			if (unit == null || unit.IsBuilding)
			{
				return;
			}
			mUnitsQueuedForHandlingWallsRemovedThresholdByListIndex.Enqueue(unit.UnitListIndex);
		}

		/// <summary>
		/// Says the unit no longer prefers to reassess walls removed pathing
		/// </summary>
		/// <param name="unit">unit to de-register</param>
		public void UnRegisterUnitForHandlingWallRemovedEvent(RTSBattleObject unit)
		{
		}

		#endregion

		/// <summary>
		/// Per wall InstanceID, how many attackers currently target it. An entry leaves when its
		/// count reaches zero or the wall is removed.
		/// </summary>
		private readonly Dictionary<int, int> mWallsUnderAttackIdToAttackerCount = new Dictionary<int, int>();

		/// <summary>
		/// Asserts and returns false for a team outside the bit-set array.
		/// </summary>
		public bool HasActiveUnitsOnTeam(Team team)
		{
			int bitIndex = team.ToBitIndex();
			if (bitIndex < 0 || bitIndex >= this.UnitIndicesByTeam.Length)
			{
				BFDebug.Assert("Invalid team: {0}", team);
				return false;
			}
			return UnitIndicesByTeam[bitIndex].Cardinality > 0;
		}

		/// <summary>
		/// Change the unit's team.
		/// </summary>
		/// <returns><c>true</c>, if team of unit changed, <c>false</c> otherwise.</returns>
		public bool ChangeTeamOfUnit(RTSBattleObject unit, Team newTeam)
		{
			// Moves the unit's slot bit to the new team's set before changing the team, then lets
			// the unit react and raises a UX event. Null units and same-team requests return
			// false.
			if (unit == null)
			{
				return false;
			}

			if (unit.Team == newTeam)
			{
				return false;
			}

			Team currentTeam = unit.Team;
			int currentTeamIndex = currentTeam.ToBitIndex();
			int newTeamIndex = newTeam.ToBitIndex();

			BitSet currentUnitIndices = UnitIndicesByTeam[currentTeamIndex];
			currentUnitIndices[unit.UnitListIndex] = false;

			BitSet newTeamUnitIndices = UnitIndicesByTeam[newTeamIndex];
			newTeamUnitIndices[unit.UnitListIndex] = true;

			unit.Team = newTeam;
			unit.OnTeamChanged();

			this.UxEventUnitChangedTeams(unit.InstanceID, currentTeam, newTeam);

			return true;
		}

		#region Pathfinding Helpers

		/// <summary>
		/// Allocates the knockback mask and throw list once at map size and clears them on later
		/// calls.
		/// </summary>
		private void IntiailizeKnockbackValidCells()
		{
			if (mKnockbackValidCells == null)
			{
				mKnockbackValidCells = new BitSet(Map.CellCountTotal, false, true);
				mRandomThrowPositions = new List<GridCellPosition>();
			}
			else
			{
				mKnockbackValidCells.Clear();
				mRandomThrowPositions.Clear();
			}
		}

		private BitSet mKnockbackValidCells;
		private List<GridCellPosition> mRandomThrowPositions;

		/// <summary>
		/// Finds where a knockback or throw ends. Valid cells are those the unit's pathable areas
		/// allow for its footprint; having none, a null behavior, or a unit exactly at the effect
		/// center all give false. A throw picks a random valid cell 4 to force cells away. A push
		/// starts force cells out along the line from the center and steps back toward the unit one
		/// cell at a time, stopping at the first valid cell; with force 3 it tests distances 3, 2
		/// and 1 and never the unit's own cell.
		/// </summary>
		public bool GetKnockbackPosition(RTSBattleObject unit, FVector2 centerOfEffect, FixedPointNumber force, bool throwUnit, out Vec2i16 knockbackPosition)
		{
			knockbackPosition = Vec2i16.NegativeOne;
			if (unit == null || unit.UnitBehavior == null)
			{
				return false;
			}

			FVector2 unitPosition = (unit.Position - centerOfEffect);
			if (unitPosition.IsZero)
			{
				return false;
			}

			IntiailizeKnockbackValidCells();

			MapGridObstructionsQuery
				.ForPathableAreas(mKnockbackValidCells, unit.UnitBehavior.PathableAreas, unit.ProtoUnit.Footprint.x, false, true, false)
				.Execute(this);

			if (mKnockbackValidCells.IsAllClear)
			{
				return false;
			}

			if (throwUnit)
			{
				return GetRandomThrowPosition(unit, 4, force.ToInt(), ref knockbackPosition);
			}
			FVector2 knockbackDir = unitPosition.Normalize();
			FVector2 midPoint = unit.Position + (knockbackDir * force);
			FixedPointNumber calculatedMagnitude = (midPoint - unit.Position).Magnitude();
			int calcMagnitudeNumInt = calculatedMagnitude.ToInt();
			bool foundKnockbackPosition = false;
			for (int i = 0; i < calcMagnitudeNumInt; ++i, midPoint -= knockbackDir)
			{
				Vec2i16 cellCoords;
				Map.GetCellCoordinates(midPoint, out cellCoords);
				var index = Map.ConvertGridCoordsToGridIndex(cellCoords);
				if (index < 0 || index >= mKnockbackValidCells.Length)
				{
					continue;
				}

				if (mKnockbackValidCells[index])
				{
					foundKnockbackPosition = true;
					knockbackPosition = cellCoords;
					break;
				}
			}
			return foundKnockbackPosition;
		}

		/// <summary>
		/// Collects valid cells whose squared distance from the unit lies within the squared
		/// bounds; minDistance 4 and maxDistance 6 keep squared distances 16 to 36. One of them is
		/// then picked with Rand.Range.
		/// </summary>
		private bool GetRandomThrowPosition(RTSBattleObject unit, int minDistance, int maxDistance, ref Vec2i16 throwPosition)
		{
			int minDistanceSqr = minDistance * minDistance;
			int maxDistanceSqr = maxDistance * maxDistance;
			Vec2i16 intStartPos = unit.Position.ToVec2i16();

			foreach (int validCell in mKnockbackValidCells.SetBitIndices)
			{
				Vec2i16 cellPos;
				Map.ConvertGridIndexToGridCoords(validCell, out cellPos);
				// Check if the new position is a valid distance
				int distSqr = (cellPos - intStartPos).SqrMagnitude();
				if (distSqr < minDistanceSqr || distSqr > maxDistanceSqr)
				{
					continue;
				}

				var gridCellPos = new GridCellPosition(validCell, cellPos);
				mRandomThrowPositions.Add(gridCellPos);
			}

			if (mRandomThrowPositions.Count == 0)
			{
				return false;
			}

			GridCellPosition randomCell = mRandomThrowPositions[Rand.Range(0, mRandomThrowPositions.Count)];
			throwPosition = randomCell.Coords;
			return true;
		}

		#endregion

		#region Unit Death Hooks
		/// <summary>
		/// Sorted, duplicate-free slot indices of units with abilities that react to any unit's
		/// death; created on first registration.
		/// </summary>
		private List<int> mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex;

		/// <summary>
		/// Binary search keeps the list sorted. An absent index yields the complement of its
		/// insertion point, so ~binarySearchIndex is where it goes; an index already present is
		/// left alone.
		/// </summary>
		internal void RegisterUnitAbilitiesForDeathEvents(RTSBattleObject unit, RTSAbility concernedAbility)
		{
			if( mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex == null )
			{
				mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex = new List<int>();
			}

			int binarySearchIndex = mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex.BinarySearch( unit.UnitListIndex );
			if( binarySearchIndex >= 0 )
			{
				return;
			}

			mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex.Insert( ~binarySearchIndex, unit.UnitListIndex );
		}

		/// <summary>
		/// Removes the unit's slot index if present and reports whether it was there.
		/// </summary>
		private bool UnregisterUnitAbilitiesForDeathEvents(RTSBattleObject unit)
		{
			if( mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex == null || mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex.Count == 0 )
			{
				return false;
			}

			// Check if added
			int binarySearchIndex = mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex.BinarySearch( unit.UnitListIndex );
			if( binarySearchIndex < 0 )
			{
				return false;
			}

			mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex.RemoveAt( binarySearchIndex );
			return true;
		}

		/// <summary>
		/// Runs only for units that are really dead. Every listener other than the dead unit and
		/// empty slots gets TriggerOnAnyUnitDeathAbilities, and the result says whether any
		/// listener asked for a cached value refresh.
		/// </summary>
		private bool NotifyUnitAbilitiesListeningForDeathEvents(RTSBattleObject deadUnit)
		{
			if( !deadUnit.IsDead )
			{
				return false;
			}

			if( mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex == null || mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex.Count == 0 )
			{
				return false;
			}

			bool shouldCalculateCachedValues = false;
			for (int i = 0; i < mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex.Count; ++i)
			{
				int unitListIndex = mUnitsWithAbilitiesListeningForDeathEventsByUnitListIndex[i];

				RTSBattleObject unit = Units[unitListIndex];
				if( unit == deadUnit || unit == null )
				{
					continue;
				}
				shouldCalculateCachedValues |= unit.TriggerOnAnyUnitDeathAbilities(deadUnit);
			}

			return shouldCalculateCachedValues;
		}

		#endregion

		#region Spell Protection

		/// <summary>
		/// Circle tested by IsPointInSpellProtectionArea.
		/// </summary>
		public struct SpellProtectionAreaData
		{
			public FVector2 Center;
			public FixedPointNumber Range;
		}

		/// <summary>
		/// Adds or removes the protector's circle, centered on its obstruction and sized by the
		/// effect's radius. Adding twice for one InstanceID throws, because Dictionary.Add refuses
		/// duplicate keys; removing a missing one does nothing.
		/// </summary>
		public void ToggleSpellProtection(RTSBattleObject spellProtector, RTSBaseEffect protectionEffect, bool isProtecting)
		{
			if (isProtecting)
			{
				var area = new SpellProtectionAreaData
				{
					Center = spellProtector.Obstruction.Center,
					Range = protectionEffect.Radius
				};
				SpellProtectionAreasByBuildingId.Add(spellProtector.InstanceID, area);
			}
			else
			{
				SpellProtectionAreasByBuildingId.Remove(spellProtector.InstanceID);
			}
		}

		/// <summary>
		/// Compares squared distances, so a point exactly on the edge counts as protected: range 3
		/// and a point at distance 3 give 9 &lt;= 9.
		/// </summary>
		public bool IsPointInSpellProtectionArea(FVector2 point)
		{
			if (SpellProtectionAreasByBuildingId.Count == 0)
			{
				return false;
			}

			foreach (var kvp in SpellProtectionAreasByBuildingId)
			{
				SpellProtectionAreaData area = kvp.Value;
				FixedPointNumber rangeSqr = area.Range * area.Range;
				FixedPointNumber distanceSqr = FVector2.SqrDistance(area.Center, point);
				if (distanceSqr <= rangeSqr)
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		#region Unit Updating
		/// <summary>
		/// Per-frame mask of slots to update, rebuilt and cleared in UpdateUnits.
		/// </summary>
		private BitSet mUnitsToUpdateByIndex = new BitSet();

		/// <summary>
		/// Slot indices queued by UnregisterUnit for removal at the end of the frame.
		/// </summary>
		private List<int> mUnitsToRemoveByListIndex = new List<int>();
		#endregion

		#region Unit Team Queries

		/// <summary>
		/// Units that can never be another team (Decorations)
		/// </summary>
		public EnumeratorWrapper<RTSBattleObject, FilteredUnitsEnumerator> NeutralUnits
		{
			// Team.None units, such as decorations and expansion blockers.
			get
			{
				return new EnumeratorWrapper<RTSBattleObject, FilteredUnitsEnumerator>(new FilteredUnitsEnumerator(this, UnitIndicesByTeam[Team.None.ToBitIndex()]));
			}
		}

		public EnumeratorWrapper<RTSBattleObject, FilteredUnitsEnumerator> AttackerUnits {
			get {
				return new EnumeratorWrapper<RTSBattleObject, FilteredUnitsEnumerator>(new FilteredUnitsEnumerator(this, UnitIndicesByTeam[Team.Attacker.ToBitIndex()]));
			}
		}

		public EnumeratorWrapper<RTSBattleObject, FilteredUnitsEnumerator> DefenderUnits {
			get {
				return new EnumeratorWrapper<RTSBattleObject, FilteredUnitsEnumerator>(new FilteredUnitsEnumerator(this, UnitIndicesByTeam[Team.Defender.ToBitIndex()]));
			}
		}

		/// <summary>
		/// All non-null slots in list order.
		/// </summary>
		public EnumeratorWrapper<RTSBattleObject, AllUnitsEnumerator> ActiveUnits
		{
			get
			{
				return new EnumeratorWrapper<RTSBattleObject, AllUnitsEnumerator>(new AllUnitsEnumerator(this));
			}
		}

		/// <summary>
		/// Walks the given slot indices, skipping -1 and empty slots.
		/// </summary>
		public EnumeratorWrapper<RTSBattleObject, UnitListIndicesEnumerator> GetUnitListIndicesEnumerator(List<int> unitListIndices)
		{
			return new EnumeratorWrapper<RTSBattleObject, UnitListIndicesEnumerator>(new UnitListIndicesEnumerator(this, unitListIndices));
		}

		/// <summary>
		/// Wraps the list enumerator and skips empty slots. Reset does nothing, so it can't be
		/// restarted.
		/// </summary>
		public struct AllUnitsEnumerator : IEnumerator< RTSBattleObject >
		{
			private List< RTSBattleObject >.Enumerator mEnumerator;

			public AllUnitsEnumerator(RTSBattleSim sim)
			{
				this.mEnumerator = sim.Units.GetEnumerator();
			}

			public RTSBattleObject Current {
				get {
					return mEnumerator.Current;
				}
			}

			object System.Collections.IEnumerator.Current {
				get {
					return mEnumerator.Current;
				}
			}

			public bool MoveNext()
			{
				while (mEnumerator.MoveNext())
				{
					if (mEnumerator.Current == null)
					{
						// Backing list may contain nulls, ignore them
						continue;
					}

					return true;
				}

				return false;
			}

			public void Reset()
			{
				// Do nothing here
			}

			public void Dispose()
			{
				mEnumerator.Dispose();
			}
		}

		/// <summary>
		/// Walks the slot indices whose bit in the filter matches mBitFilter. The last index is
		/// fixed when the enumerator is built, so slots appended during the loop are not visited.
		/// Current throws before the first MoveNext and after the end.
		/// </summary>
		public struct FilteredUnitsEnumerator : IEnumerator<RTSBattleObject>
		{
			private readonly List<RTSBattleObject> mUnits;
			private readonly BitSet mUnitsFilter;
			private readonly bool mBitFilter;

			private readonly int mLastIndex;
			private readonly int mStartIndex;
			private int mCurrentIndex;

			public FilteredUnitsEnumerator(RTSBattleSim sim, BitSet unitsFilter, bool filter = true, int startIndex = 0)
			{
				mUnits = sim.Units;
				mUnitsFilter = unitsFilter;
				mBitFilter = filter;
				mLastIndex = mUnits.Count - 1;
				mStartIndex = startIndex - 1;
				mCurrentIndex = -1;
			}

			public RTSBattleObject Current
			{
				get
				{
					if (mCurrentIndex == -1)
					{
						throw new System.InvalidOperationException("Enumeration has not started");
					}
					if (mCurrentIndex > mLastIndex)
					{
						throw new System.InvalidOperationException("Enumeration already finished");
					}
					return mUnits[mCurrentIndex];
				}
			}

			object System.Collections.IEnumerator.Current
			{
				get
				{
					return Current;
				}
			}

			public bool MoveNext()
			{
				if (mCurrentIndex < mLastIndex)
				{
					mCurrentIndex = mUnitsFilter.NextBitIndex(++mCurrentIndex, mBitFilter, -1);
					if (mCurrentIndex >= 0)
					{
						return true;
					}
				}

				mCurrentIndex = mLastIndex + 1;
				return false;
			}

			public void Reset()
			{
				mCurrentIndex = mStartIndex;
			}

			public void Dispose()
			{
				// Do nothing here
			}
		}

		/// <summary>
		/// Yields the unit at each listed slot. MoveNext skips -1 and empty slots, and an
		/// enumerator built with a null sim or list yields nothing.
		/// </summary>
		public struct UnitListIndicesEnumerator : IEnumerator<RTSBattleObject>
		{
			private List<RTSBattleObject> mUnitList;
			private List<int>.Enumerator mUnitListIndicesIter;

			public UnitListIndicesEnumerator(RTSBattleSim sim, List<int> unitListIndices) : this()
			{
				if (sim != null && unitListIndices != null)
				{
					this.mUnitList = sim.Units;
					this.mUnitListIndicesIter = unitListIndices.GetEnumerator();
				}
			}

			public RTSBattleObject Current
			{
				get
				{
					if (mUnitList == null)
					{
						return null;
					}

					var unitIndex = this.mUnitListIndicesIter.Current;
					return unitIndex != -1 ? mUnitList[unitIndex] : null;
				}
			}

			object System.Collections.IEnumerator.Current
			{
				get
				{
					return this.Current;
				}
			}

			public bool MoveNext()
			{
				if (mUnitList == null)
				{
					return false;
				}

				while (this.mUnitListIndicesIter.MoveNext())
				{
					var unitIndex = this.mUnitListIndicesIter.Current;
					if (unitIndex == -1)
					{
						continue;
					}

					var unit = this.mUnitList[unitIndex];
					if (unit == null)
					{
						continue;
					}

					return true;
				}

				return false;
			}

			public void Reset()
			{
				// Do nothing here
			}

			public void Dispose()
			{
				this.mUnitListIndicesIter.Dispose();
			}
		}

		#endregion

		#region Getting a target

		/// <summary>
		/// The building the attacking army was ordered to focus on with a flare.
		/// </summary>
		public RTSBattleObject FlareAttackTarget
		{
			get
			{
				return mFlareAttackTarget;
			}
			// Attackers are told about the change only when there was a previous target and it
			// differs; setting a target when none was set notifies no one.
			set
			{
				if (mFlareAttackTarget != value && mFlareAttackTarget != null)
				{
					SignalUnitsFlareTargetChange(mFlareAttackTarget, value);
				}
				mFlareAttackTarget = value;
			}
		}

		private RTSBattleObject mFlareAttackTarget;

		/// <summary>
		/// Each attacker updates its own targeting from the old and new flare targets.
		/// </summary>
		private void SignalUnitsFlareTargetChange(RTSBattleObject oldTarget, RTSBattleObject newTarget)
		{
			foreach (var unit in AttackerUnits)
			{
				unit.HandleFlareTargetChange(oldTarget, newTarget);
			}
		}

		#endregion

		#region Idle Unit Listing

		/// <summary>
		/// Do we have any idle units?
		/// </summary>
		public bool HasIdleUnits {
			// True while any unit other than an uncharmed defender is marked idle.
			get {
				return mUnitToStartIdleTime.Count > 0;
			}
		}

		/// <summary>
		/// Get the time since the latest unit idled.
		/// </summary>
		public TimeSpan TimeSinceLastIdleUnit {
			// Time since mIdleUnitLatestTime, or zero when no idle time is recorded.
			get {
				if (mIdleUnitLatestTime.GameTimerIsInvalid()) {
					return TimeSpan.Zero;
				}
				return CurrentGameTime - mIdleUnitLatestTime;
			}
		}

		/// <summary>
		/// Are all attacking units idle?
		/// </summary>
		public bool AllUnitsOnOffenseAreIdle {
			// True when every attacker is marked idle, and also when there are no attackers at
			// all.
			get {
				foreach (RTSBattleObject attackerUnit in AttackerUnits) {
					if (!mUnitToStartIdleTime.ContainsKey(attackerUnit.InstanceID)) {
						return false;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// The game time at which each idle unit became idle.
		/// </summary>
		private Dictionary<int, TimeSpan> mUnitToStartIdleTime = new Dictionary<int, TimeSpan>();

		/// <summary>
		/// Records when the unit went idle. Uncharmed defenders are ignored, a unit already marked
		/// asserts, and attackers also raise mIdleOffenseUnitCount.
		/// </summary>
		public void IdleUnitMark(RTSBattleObject idleObj) {
			if (idleObj.Team == Team.Defender && !idleObj.IsCharmed) {
				return;
			}

			int idleInstanceID = idleObj.InstanceID;

			if (mUnitToStartIdleTime.ContainsKey(idleInstanceID)) {
				BFDebug.Assert("Trying to mark unit {0} when it was already marked as idle", idleObj);
				return;
			}

			TimeSpan idleTime = CurrentGameTime;
			mUnitToStartIdleTime.Add(idleInstanceID, idleTime);

			switch (idleObj.Team) {
				// Don't do anything with neutral units
				case Team.None:
					break;
				case Team.Attacker:
					mIdleOffenseUnitCount++;
					break;
			}
		}

		/// <summary>
		/// Drops the unit's idle mark, lowers the attacker count and refreshes mIdleUnitLatestTime;
		/// a unit that was not marked asserts.
		/// </summary>
		public void IdleUnitUnmark(RTSBattleObject idleObj) {
			if (idleObj.Team == Team.Defender && !idleObj.IsCharmed) {
				return;
			}

			int idleInstanceID = idleObj.InstanceID;

			if (!mUnitToStartIdleTime.Remove(idleInstanceID)) {
				BFDebug.Assert("Trying to unmark unit {0} when it wasn't already marked as idle");
				return;
			}

			switch (idleObj.Team) {
				// Don't do anything with neutral units
				case Team.None:
					break;
				case Team.Attacker:
					mIdleOffenseUnitCount--;
					break;
			}

			UpdateLatestUnitIdleTime();
		}

		/// <summary>
		/// Attackers currently marked idle.
		/// </summary>
		private int mIdleOffenseUnitCount;

		public bool AllUnitsOnOffenseWereIdleLastFrame;

		/// <summary>
		/// Resets to the invalid time when no unit is idle; otherwise it keeps the current value
		/// unless a remaining unit went idle later.
		/// </summary>
		private void UpdateLatestUnitIdleTime() {
			if (mUnitToStartIdleTime.Count == 0) {
				mIdleUnitLatestTime = cInvalidGameTime;
				return;
			}

			foreach (var data in mUnitToStartIdleTime) {
				TimeSpan unitTime = data.Value;
				if (unitTime > mIdleUnitLatestTime) {
					mIdleUnitLatestTime = unitTime;
				}
			}
		} 

		private TimeSpan mIdleUnitLatestTime = cInvalidGameTime;

		#endregion

		#region Building Placement Data

		/// <summary>
		/// Marks castable cells: each building's footprint grown by DeployZoneBuildingBuffer and
		/// then by DeployZoneWidth. Each row is then filled from its leftmost to its rightmost
		/// castable cell, so a row castable at x 3 and x 10 becomes castable from 3 to 10, and wall
		/// deployment cells are added last. Sandbox mode leaves CastableAreaCells null.
		/// </summary>
		private void InitializeCastableAreas()
		{
			if (SandboxMode)
			{
				return;
			}

			CastableAreaCells = new BitSet(Map.CellCountTotal, false, true);
			CastableAreaCells.SetAll(false);
			foreach (KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable)
			{
				var unitObj = kvp.Value as RTSBattleObject;

				if (!unitObj.IsBuilding)
				{
					continue;
				}

				Vec2i16 unitPos = unitObj.Position.ToVec2i16();
				Vec2i16 areaMin = unitPos - (short)RTSData.ProtoGlobals.Battle.DeployZoneBuildingBuffer;
				Vec2i16 areaMax = unitPos + unitObj.ProtoBuilding.Footprint + (short)RTSData.ProtoGlobals.Battle.DeployZoneBuildingBuffer;

				Vec2i16 cellMin = areaMin - (short)RTSData.ProtoGlobals.Battle.DeployZoneWidth;
				Vec2i16 cellMax = areaMax + (short)RTSData.ProtoGlobals.Battle.DeployZoneWidth;
				foreach (var pos in Map.Cells(cellMin, cellMax - cellMin, false))
				{
					CastableAreaCells[pos.Index] = true;
				}
			}

			// Perform a little post processing, if there's a gap between two castable cells, just fill it
			for (int y = 0; y < Map.GridHeight; ++y)
			{
				int minX = -1;
				int maxX = Map.GridWidth;
				for (int x = 0; x < Map.GridWidth; ++x)
				{
					int i = x + (y * Map.GridWidth);
					if (CastableAreaCells[i])
					{
						minX = x;
						break;
					}
				}

				if (minX == -1)
				{
					continue;
				}

				for (int x = Map.GridWidth - 1; x >= 0; x--)
				{
					int i = x + (y * Map.GridWidth);
					if (CastableAreaCells[i])
					{
						maxX = x;
						break;
					}
				}

				if (maxX == Map.GridWidth)
				{
					continue;
				}

				for (int x = minX; x <= maxX; ++x)
				{
					int i = x + (y * Map.GridWidth);
					CastableAreaCells[i] = true;
				}
			}

			CastableAreaCells.Or(mWallDeploymentCells);
		}

		/// <summary>
		/// Builds mWallDeploymentCells on land-zone cells. Around each wall or gatehouse, every row
		/// of its widened box is scanned from the box's middle column east and then west, each scan
		/// stopping at the first non-land cell. hasNonWallBuildings is set when any instance is a
		/// wall. When it is not set, other buildings get the same scan around their buffered box,
		/// and those boxes are cleared again. When it is set, the bounding box of all positions,
		/// extended by 2 rows, is cleared and refilled by scanning each row in from both sides and
		/// each column down from the top, up to the first occupied cell.
		/// </summary>
		private void InitializeWallStates()
		{
			if (SandboxMode)
			{
				return;
			}

			mWallsUnderAttackCells = new BitSet(Map.CellCountTotal, false, true);
			// Starts the walls-removed repath window at the current game time.
			mLastPathRefreshFromWallsRemovedTime = CurrentGameTime;

			mWallDeploymentCells.SetAll(false);
			Vec2i16 topLeftCorner = new Vec2i16(short.MaxValue, short.MaxValue);
			Vec2i16 bottomRightCorner = new Vec2i16(short.MinValue, short.MinValue);

			bool hasNonWallBuildings = false;
			foreach (KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable)
			{
				RTSSimObject unitObj = kvp.Value;
				if (unitObj.IsWall)
				{
					hasNonWallBuildings = true;
				}
			}

			BitSet landZoneCells = new BitSet(mWallDeploymentCells.Length, false, true);
			Map.DeploymentSetLandZoneCells(landZoneCells);

			List<Vec2i16> radiatingBuildingArea = new List<Vec2i16>();
			foreach (KeyValuePair<int, RTSSimObject> kvp in this.InstanceTable)
			{
				RTSSimObject unitObj = kvp.Value;
				if (unitObj == null)
				{
					continue;
				}

				Vec2i16 unitPos = unitObj.Position.ToVec2i16();
				if (topLeftCorner.x > unitPos.x)
				{
					topLeftCorner.x = unitPos.x;
				}
				if (topLeftCorner.y > unitPos.y)
				{
					topLeftCorner.y = unitPos.y;
				}

				if (bottomRightCorner.x < unitPos.x)
				{
					bottomRightCorner.x = unitPos.x;
				}
				if (bottomRightCorner.y < unitPos.y)
				{
					bottomRightCorner.y = unitPos.y;
				}

				Vec2i16 lineMin = unitPos - (short)RTSData.ProtoGlobals.Battle.DeployZoneWidth;
				Vec2i16 lineMax = unitPos + unitObj.ProtoBuilding.Footprint;

				lineMax.x = (short)(unitPos.x + unitObj.ProtoBuilding.Footprint.x + RTSData.ProtoGlobals.Battle.DeployZoneWidth);
				if (unitObj.IsWall || unitObj.ProtoBuilding.IsGatehouse)
				{
					// Example: lineMin.x 7 and lineMax.x 14 give a border of 10, so the east pass
					// covers 10 to 14 and the west pass 9 down to 7.
					int wallBorder = (lineMin.x + lineMax.x) / 2; // gets the wall's median x-axis
					for (int i = lineMin.y; i <= lineMax.y; ++i)
					{
						// East -> Median = the X-Axis outside of the walls
						for (int j = wallBorder; j <= lineMax.x; ++j)
						{
							int desiredCell = j + i * Map.GridWidth;
							if (desiredCell < 0 || desiredCell >= landZoneCells.Length)
							{
								continue;
							}

							if (!landZoneCells[desiredCell])
							{
								break;
							}
							mWallDeploymentCells[desiredCell] = true;
						}

						// West -> Median = the X-Axis outside of the walls
						for (int j = wallBorder - 1; j >= lineMin.x; j--)
						{
							int desiredCell = j + i * Map.GridWidth;
							if (desiredCell < 0 || desiredCell >= landZoneCells.Length)
							{
								continue;
							}

							if (!landZoneCells[desiredCell])
							{
								break;
							}
							mWallDeploymentCells[desiredCell] = true;
						}
					}
				}
				else if (!hasNonWallBuildings)
				{
					lineMin = unitPos - (short)RTSData.ProtoGlobals.Battle.DeployZoneBuildingBuffer;
					lineMax = unitPos + unitObj.ProtoBuilding.Footprint + (short)RTSData.ProtoGlobals.Battle.DeployZoneBuildingBuffer;

					radiatingBuildingArea.Add(lineMin);
					radiatingBuildingArea.Add(lineMax);

					Vec2i16 startPos = lineMin - (short)RTSData.ProtoGlobals.Battle.DeployZoneWidth;
					Vec2i16 endPos = lineMax + (short)RTSData.ProtoGlobals.Battle.DeployZoneWidth;

					int wallBorder = (startPos.x + endPos.x) / 2; // gets the building's median x-axis
					for (int i = startPos.y; i <= endPos.y; ++i)
					{
						// East -> Median = the X-Axis outside of the buildings
						for (int j = wallBorder; j <= endPos.x; ++j)
						{
							int desiredCell = j + i * Map.GridWidth;
							if (desiredCell < 0 || desiredCell >= landZoneCells.Length)
							{
								continue;
							}

							if (!landZoneCells[desiredCell])
							{
								break;
							}
							mWallDeploymentCells[desiredCell] = true;
						}

						// West -> Median = the X-Axis outside of the buildings
						for (int j = wallBorder - 1; j >= startPos.x; j--)
						{
							int desiredCell = j + i * Map.GridWidth;
							if (desiredCell < 0 || desiredCell >= landZoneCells.Length)
							{
								continue;
							}

							if (!landZoneCells[desiredCell])
							{
								break;
							}
							mWallDeploymentCells[desiredCell] = true;
						}
					}
				}

				// The buffered building boxes collected so far are cleared after every object, so
				// they end up clear whatever later scans add.
				for (int i = 0; i < radiatingBuildingArea.Count; i += 2)
				{
					Vec2i16 subtractMin = radiatingBuildingArea[i];
					Vec2i16 subtractMax = radiatingBuildingArea[i + 1];
					foreach (var coord in Map.Cells(subtractMin, subtractMax - subtractMin, false))
					{
						mWallDeploymentCells[coord.Index] = false;
					}
				}
			}

			if (hasNonWallBuildings)
			{
				Vec2i16 areaMin = topLeftCorner;
				Vec2i16 areaMax = bottomRightCorner;
				areaMax.y += 2;

				foreach (var position in Map.Cells(areaMin, areaMax - areaMin, false))
				{
					mWallDeploymentCells[position.Index] = false;
				}

				for (short i = topLeftCorner.y; i <= bottomRightCorner.y; ++i)
				{
					for (short j = topLeftCorner.x; j <= bottomRightCorner.x; ++j)
					{
						var cell = Grid.GetCell(new Vec2i16(j, i));
						bool obstructed = cell.Count > 0;
						if (obstructed)
						{
							break;
						}
						mWallDeploymentCells[cell.CellIndex] = true;
					}

					for (short j = bottomRightCorner.x; j >= topLeftCorner.x; j--)
					{
						var cell = Grid.GetCell(new Vec2i16(j, i));
						bool obstructed = cell.Count > 0;
						if (obstructed)
						{
							break;
						}
						mWallDeploymentCells[cell.CellIndex] = true;
					}
				}

				for (short i = topLeftCorner.x; i <= bottomRightCorner.x; ++i)
				{
					for (short j = topLeftCorner.y; j <= bottomRightCorner.y; ++j)
					{
						var cell = Grid.GetCell(new Vec2i16(i, j));
						bool obstructed = cell.Count > 0;
						if (obstructed)
						{
							break;
						}
						mWallDeploymentCells[cell.CellIndex] = true;
					}
				}
			}
		}
		#endregion

		#region Walls

		private BitSet mWallsUnderAttackCells;
		private TimeSpan mLastPathRefreshFromWallsRemovedTime;
		private int mWallsRemovedSinceLastPathRefresh;

		/// <summary>
		/// Only walls that were being targeted count. After WallsRemovedBeforePathRefresh such
		/// removals, and only if game time has moved since the last refresh, units are told to
		/// repath.
		/// </summary>
		private void OnWallRemoved(RTSBattleObject wallObj){
			if(mWallsUnderAttackIdToAttackerCount.Count == 0){
				return;
			}
			if(mWallsUnderAttackIdToAttackerCount.Remove(wallObj.InstanceID)){
				ToggleWallsUnderAttackCells(wallObj.MapCellIndices, false);

				// Keep track of repath time for wallsRemoved
				mWallsRemovedSinceLastPathRefresh++;
				if(this.CurrentGameTime > mLastPathRefreshFromWallsRemovedTime
				   && mWallsRemovedSinceLastPathRefresh >= RTSData.ProtoGlobals.PathFinding.WallsRemovedBeforePathRefresh)
				{
					SignalUnitsOfWallsRemovedThreshold();
				}
			}
		}

		/// <summary>
		/// Counts another attacker on the wall and marks its cells in the targeted-wall mask.
		/// </summary>
		public void OnWallTargeted(RTSBattleObject wallObj, RTSBattleObject targeter){
			if(wallObj == null){
				BFDebug.Assert("wallObj != null");
				return;
			}

			mWallsUnderAttackIdToAttackerCount.Increment(wallObj.InstanceID, 1);
			ToggleWallsUnderAttackCells(wallObj.MapCellIndices, true);
		}

		/// <summary>
		/// Lowers the attacker count, and the last attacker leaving clears the wall's cells. A
		/// negative result means the wall was not counted; that asserts only for a living wall,
		/// since a removed wall's entry is already gone.
		/// </summary>
		public void OnWallUnTargeted(RTSBattleObject wallObj, RTSBattleObject targeter){
			if(wallObj == null){
				BFDebug.Assert("wallObj != null");
				return;
			}
			var numAttackers = mWallsUnderAttackIdToAttackerCount.TryDecrement(wallObj.InstanceID, 1, -1, true);
			if (numAttackers < 0)
			{
				if (!wallObj.IsDead)
				{
					BFDebug.Assert("Tried to unmark wall {0} as being targeted (by {1}) but it wasn't already marked?", wallObj, (targeter == null ? "<unspecified>" : targeter.ToString()));
				}
			}
			else if (numAttackers == 0)
			{
				ToggleWallsUnderAttackCells(wallObj.MapCellIndices, false);
			}
		}

		private void ToggleWallsUnderAttackCells(Int32[] cellIndices, bool obstructed){
			foreach(var index in cellIndices){
				if(index == -1){
					continue;
				}

				mWallsUnderAttackCells[index] = obstructed;
			}
		}

		/// <summary>
		/// Adds targeted walls to a caller's obstruction mask so paths treat walls under attack as
		/// blocked; does nothing while no wall is targeted.
		/// </summary>
		internal void PopulateObstructionsWithTargetedWalls(BitSet obstructionCells){
			if(mWallsUnderAttackIdToAttackerCount.Count == 0){
				return;
			}

			if(obstructionCells == null){
				BFDebug.Assert("obstructionCells != null");
				return;
			}
			obstructionCells.Or(mWallsUnderAttackCells);
		}

		/// <summary>
		/// Restarts the repath window, queues every living mobile unit that wants a repath, and
		/// works the queue at once within the frame's pathfinding budget.
		/// </summary>
		private void SignalUnitsOfWallsRemovedThreshold()
		{
			mLastPathRefreshFromWallsRemovedTime = CurrentGameTime;
			mWallsRemovedSinceLastPathRefresh = 0;

			foreach (var unitObj in ActiveUnits)
			{
				if (unitObj.IsDead || unitObj.IsBuilding)
				{
					continue;
				}
				if (unitObj.ShouldRepathForWallsRemovedThreshold())
				{
					RegisterUnitForHandlingWallRemovedThreshold(unitObj);
				}
			}

			UpdateUnitsInHandleWallsRemovedThresholdQueue();
		}
		#endregion

		#region Unit Stat Modifiers

		/// <summary>
		/// Returns the stored modifiers for a card cache, creating them on first request; null
		/// inputs assert and return null.
		/// </summary>
		public UnitStatModifiers GetBaseModifiers(TeamCardCachedValues unitCardCachedValues)
		{
			if (unitCardCachedValues == null)
			{
				BFDebug.Assert("unitCardCachedValues != null");
				return null;
			}
			if (unitCardCachedValues.UnitValues == null)
			{
				BFDebug.Assert("unitCardCachedValues.UnitValues != null");
				return null;
			}
			UnitStatModifiers retVal;
			if (!mUnitCardToBaseMods.TryGetValue(unitCardCachedValues, out retVal))
			{
				retVal = new UnitStatModifiers(unitCardCachedValues);
				mUnitCardToBaseMods.Add(unitCardCachedValues, retVal);
			}
			return retVal;
		}

		/// <summary>
		/// Applies base modifiers only if GetBaseModifiers already created them for this unit's
		/// card cache. Decorations get none, and so do units without a card cache, which is
		/// expected in builder inspection.
		/// </summary>
		private void InitializeBaseModifiers(RTSBattleObject unit)
		{
			if (unit == null)
			{
				BFDebug.Assert("unit != null");
				return;
			}

			if( unit.IsDecoration )
			{
				return;
			}

			if (unit.CachedValues == null)
			{
				if (!this.GeneratedBattle.ForBuilderInspectionOnly)
				{
					BFDebug.Assert("unit.CachedValues != null. {0}", unit);
				}
				return;
			}

			UnitStatModifiers modifiersForCardData;
			if (!mUnitCardToBaseMods.TryGetValue(unit.CachedValues, out modifiersForCardData))
			{
				return;
			}
			unit.SetBaseStatModifiers(modifiersForCardData, false);
		}

		/// <summary>
		/// Expired tokens are collected first and removed after the inner loop, and emptied units
		/// after the outer loop, because a dictionary can't change while it is enumerated. The
		/// finished event fires only when the unit's stat modifiers really held the token.
		/// </summary>
		private void UpdateTemporaryUnitModifiers(){
			if(mTemporaryUnitModifiers.Count == 0){
				return;
			}

			foreach(var kvp in mTemporaryUnitModifiers){
				var unit = kvp.Key;
				var modifierData = kvp.Value;
				foreach(var modifierKvp in modifierData){
					var tokenID = modifierKvp.Key;
					var data = modifierKvp.Value;
					if(data.ExpirationHandle.HasExpired(this)){
						mTemporaryUnitModifiersTokensToRemove.Add(tokenID);
					}
				}

				if(mTemporaryUnitModifiersTokensToRemove.Count > 0){
					UnitStatModifiers unitModifiers = unit.StatModifiers;
					for (int i = 0; i < mTemporaryUnitModifiersTokensToRemove.Count; i++)
					{
						var tokenID = mTemporaryUnitModifiersTokensToRemove[i];
						var data = modifierData[tokenID];
						modifierData.Remove(tokenID);
						if (!unitModifiers.RemoveModifier(tokenID))
						{
							continue;
						}

						this.UxEventTemporaryStatChangeFinished(unit, data.SourceAbilityEffect, tokenID);
					}
					mTemporaryUnitModifiersTokensToRemove.Clear();
				}

				if (modifierData.Count == 0)
				{
					mTemporaryUnitModifiersRemovalList.Add(unit);
				}
			}

			if(mTemporaryUnitModifiersRemovalList.Count > 0){
				for (int i = 0; i < mTemporaryUnitModifiersRemovalList.Count; ++i)
				{
					var unit = mTemporaryUnitModifiersRemovalList[i];
					mTemporaryUnitModifiers.Remove(unit);
				}
				mTemporaryUnitModifiersRemovalList.Clear();
			}
		}

		/// <summary>
		/// Empties every per-unit dictionary, then the outer one.
		/// </summary>
		private void DisposeTemporaryUnitModifiers()
		{
			if (this.mTemporaryUnitModifiers == null || this.mTemporaryUnitModifiers.Count == 0)
			{
				return;
			}
			foreach (var pair in mTemporaryUnitModifiers)
			{
				pair.Value.Clear();
			}
			mTemporaryUnitModifiers.Clear();
		}

		/// <summary>
		/// Drops a removed unit's timed modifiers without raising finished events.
		/// </summary>
		private void RemoveTemporaryUnitModifiers(RTSBattleObject obj){
			if(mTemporaryUnitModifiers.Count == 0){
				return;
			}
			mTemporaryUnitModifiers.Remove(obj);
		}

		/// <summary>
		/// Tracks a timed modifier's expiry and raises the started event with the stat value read
		/// now. It rejects null units, negative tokens, expiry times already past and tokens the
		/// unit already has. Modifiers that last until the end of the sim are not tracked for
		/// expiry but still raise the event.
		/// </summary>
		public void AddTemporaryUnitModifier(RTSBaseEffect effectInstigator, RTSBattleObject obj, int tokenId, UnitStatModifier modifier, EffectLifeTimeHandle expirationHandle)
		{
			if (obj == null)
			{
				BFDebug.Assert("obj != null");
				return;
			}

			if (tokenId < 0)
			{
				BFDebug.Assert("Trying to add temp mod to unit {0} with an invalid token id: {1}", obj, tokenId);
				return;
			}

			if (expirationHandle.GameTimeIsValid && expirationHandle.ExpirationGameTime <= CurrentGameTime)
			{
				BFDebug.Assert("Trying to add temp mod to unit {0} with token id {1} with an invalid expiration time: {2} <= {3}", obj, tokenId, expirationHandle, CurrentGameTime);
				return;
			}

			Dictionary<Int32, TemporaryUnitModData> unitModifierData = null;
			if (!expirationHandle.LastsUntilEndOfSim)
			{
				if (!mTemporaryUnitModifiers.TryGetValue(obj, out unitModifierData))
				{
					unitModifierData = new Dictionary<int, TemporaryUnitModData>();
					mTemporaryUnitModifiers.Add(obj, unitModifierData);
				}

				TemporaryUnitModData existingTemporaryUnitMod;
				if (unitModifierData.TryGetValue(tokenId, out existingTemporaryUnitMod))
				{
					BFDebug.Assert("Unit {0} already contains temp modifer data for token #{1}-{2} (expires at {3} vs {4})", obj, tokenId, existingTemporaryUnitMod.SourceAbilityEffect, existingTemporaryUnitMod.ExpirationHandle, expirationHandle);
					return;
				}
			}

			var oldValue = obj.StatModifiers.GetValue(obj, modifier.StatType);
			if (!expirationHandle.LastsUntilEndOfSim)
			{
				var tempStatMod = new TemporaryUnitModData
				{
					ExpirationHandle = expirationHandle,
					SourceAbilityEffect = effectInstigator,
				};
				unitModifierData.Add(tokenId,  tempStatMod);
			}
			this.UxEventTemporaryStatChangeStarted(obj, effectInstigator, tokenId, modifier, oldValue, expirationHandle);
		}

		#endregion

		/// <summary>
		/// Game time at which the mana rush applies, set by SignalBattleStarted.
		/// </summary>
		private TimeSpan mTimedManaTime = RTSSimulation.cInvalidGameTime;
		/// <summary>
		/// Game time at which the timed battle ends; AddBattleTime extends it.
		/// </summary>
		private TimeSpan mBattleEndTime = RTSSimulation.cInvalidGameTime;

		/// <summary>
		/// End time of the idle-units countdown; invalid while no countdown runs.
		/// </summary>
		private TimeSpan mBattleEndTimeDueToIdleUnits = RTSSimulation.cInvalidGameTime;

		#region Initialization

		/// <summary>
		/// Creates and initializes a battle simulation for the generated battle.
		/// </summary>
		/// <returns>The new simulation, or <c>null</c> if no battle was given.</returns>
		public static RTSBattleSim Create(GeneratedBattle generated, DateTime startTime, bool willHaveUxListener = false, bool sandbox = false) {
			if (generated == null) {
				BFDebug.Assert("generated == null");
				return null;
			}
			var sim = new RTSBattleSim();
			sim.WillHaveUxListener = willHaveUxListener;
			sim.Initialize(generated, startTime, sandbox);
			return sim;
		}

		/// <summary>
		/// Setup runs in dependency order: seed and map, the army clone and its deck, team caches
		/// before the spells that read them, ready timers and mana, landing masks, god abilities,
		/// the base, AI deployments, grid and castable areas, then rewards and battle-created
		/// effects. Builder inspection battles skip the grid, masks, castable areas and rewards.
		/// </summary>
		private void Initialize(GeneratedBattle generated, DateTime startTime, bool sandbox = false) {
			GeneratedBattle = generated;
			ForBuilderInspectionOnly = generated.ForBuilderInspectionOnly;
			SetupRandomSeed(generated.RandomSeed);
			SetupMap(generated.OpponentData.Map);

			if (!generated.UseTimer) {
				BattleTimerEnabled = false;
			}

			SandboxMode = sandbox;
			Summary = new BattleSummary {
				StartTime = startTime,
				PreviousBestStar = generated.BestStarRatingBefore
			};

			///////////////
			// Create the attacker spells
			///////////////
			mAttackingArmy = generated.AttackerArmy.Clone();
			// Builds mDeck and each card's ability handle from the cloned army.
			CreateAttackerSpells();

			///////////////
			// Initialize the Team Globals
			///////////////
			mTeamCachedValues[Team.Defender.ToBitIndex()] = new TeamCachedValues(this, Team.Defender);
			mTeamCachedValues[Team.Attacker.ToBitIndex()] = new TeamCachedValues(this, Team.Attacker);

			mTeamGlobals[Team.Defender.ToBitIndex()] = new BattleSimTeamGlobals(this, Team.Defender);
			mTeamGlobals[Team.Attacker.ToBitIndex()] = new BattleSimTeamGlobals(this, Team.Attacker);

			foreach (var teamGlobal in mTeamCachedValues)
			{
				if (teamGlobal == null)
				{
					continue;
				}

				teamGlobal.Initialize();
			}

			InitializeAttackerSpells();
			if (!ForBuilderInspectionOnly)
			{
				if (generated.IsPvp)
				{
					StatsTracking.LogBFEPVPStart(null, generated.OpponentData.User.BFID, generated.OpponentData.User.Level, false, generated.OpponentData.Buildings);
				}
				else if (generated.IsPvE)
				{
					StatsTracking.LogBFEPVEStart(null, false, generated.OpponentData.Map.Id, generated.OpponentData.Buildings);
				}
			}

			///////////////
			// Set the ready timers for the attacker cards
			///////////////
			for (int index = 0; index < mAttackingArmy.BattleAbilities.Count; index++)
			{
				// Spell warmups are skipped in FTUE battles, unit warmups apply in every battle,
				// and a card with no warmup is ready at once.
				BattleCardData card = mAttackingArmy.BattleAbilities[index];

				// Do the warmup here!
				if(!this.GeneratedBattle.IsFTUEBattle &&  card.Card.ProtoSpell != null && card.Card.ProtoSpell.Warmup > TimeSpan.Zero)
				{
					card.Ability.SetReadyTimer(GameTimerCreate(card.Card.ProtoSpell.Warmup));
				} else if (mAttackingArmy.BattleAbilities[index].Card.ProtoUnit != null && card.Card.ProtoUnit.Warmup > TimeSpan.Zero) {
					card.Ability.SetReadyTimer(GameTimerCreate(card.Card.ProtoUnit.Warmup));
				} else {
					card.Ability.SetReadyTimer(CurrentGameTime);
				}
			}
			mAttackingArmy.InitPowerPoints();

			mSecondsForNextManaGrant = RTSData.ProtoGlobals.Battle.TimePerAddMana;
			NextPowerPoint = GameTimerCreate(SecondsForNextManaGrant);

			///////////////
			// LandingCells Mask
			///////////////
			mLandingCellsUnitIdFilter = ProtoId.Null;
			// Landing and wall masks exist only outside builder inspection, and later steps that
			// touch them run only in that case too.
			if (!ForBuilderInspectionOnly)
			{
				mWallDeploymentCells = new BitSet(Map.CellCountTotal, false, true);
				mLandingCells = new BitSet(Map.CellCountTotal, false, true);
				LandingCellsForDeployment = new BitSet(Map.CellCountTotal, false, true);
				LandingCellsForUnitSpawning = new BitSet(Map.CellCountTotal, false, true);
			}

			///////////////
			// God Ability setup
			///////////////
			InitializeGodAbilities();

			///////////////
			// Setup Units from Builder Data
			///////////////
			InitializeBuilderUnits(generated);

			///////////////
			// Setup Units from Deployment Data
			///////////////
			if (generated.ProtoAIBattleQuestId.IsNotNull)
			{
				// AI battle quests add attacker units. Each deployment's card joins the attacker's
				// playable cards and card cache if new, and unless CacheOnly is set, a unit is
				// summoned at its deploy location.
				var aibDef = ((ProtoQuest)generated.ProtoAIBattleQuestId.Proto).PerformAIBattleOnActivation;
				foreach (var deployment in aibDef.Deployments)
				{
					RuntimeCardReference fakeRef = new RuntimeCardReference(deployment.CardId, 1, 1);
					var attackerTeam = mTeamCachedValues[Team.Attacker.ToBitIndex()];
					if (!attackerTeam.AllPlayableCards.Contains(fakeRef))
					{
						attackerTeam.AllPlayableCards.Add(fakeRef);
						var cachedValues = new TeamCardCachedValues(attackerTeam, fakeRef);
						cachedValues.Initialize();
						attackerTeam.CardCachedValues.Add(fakeRef, cachedValues);
					}

					if (!deployment.CacheOnly) // cache-only deployments only register the card
					{
						var unitObj = CreateUnit(fakeRef, Team.Attacker);
						if (unitObj == null)
						{
							BFDebug.Assert("sandboxUnit is null");
							continue;
						}

						unitObj.Position = deployment.DeployLocation.ToFVector2();
						this.SummonUnit(unitObj);
					}
				}
			}

			///////////////
			// Initialize the grid and the castable areas
			///////////////
			if (!ForBuilderInspectionOnly)
			{
				// InitializeWallStates has already run inside InitializeBuilderUnits, so
				// InitializeCastableAreas can merge the wall deployment cells.
				Grid.InitializeForNewGame();
				InitializeCastableAreas();
			}

			if (!ForBuilderInspectionOnly)
			{
				PostInitializeDefenderUnits();
			}

			if (!ForBuilderInspectionOnly)
			{
				InitializeGoldRewards(generated);
			}

			// Runs for every battle, after the base and rewards exist.
			TriggerOnBattleCreatedEffects();

			// Cache the lowest mana cost action
			LowestManaAbility = FixedPointNumber.MaxValue;

			// LowestManaAbility ends as the smallest activation cost among the attacker's cards,
			// or FixedPointNumber.MaxValue for an empty army.
			foreach (BattleCardData card in mAttackingArmy.BattleAbilities)
			{
				if (card.Ability.ActivationCost < LowestManaAbility)
				{
					LowestManaAbility = FixedPointNumber.Create(card.Ability.ActivationCost);
				}
			}

			if (!ForBuilderInspectionOnly)
			{

				BuildingAttackers.OnBattleSimInitialized();
				// Processes commands queued before or during setup, one of which may start the
				// battle.
				ProcessCommands();
			}

			// Sandbox battles start immediately rather than waiting for a start command or a first
			// cast.
			if (SandboxMode)
			{
				SignalBattleStarted();
			}
		}

		/// <summary>
		/// Builds the deck and the ability handles for the attacker's cards.
		/// </summary>
		private void CreateAttackerSpells(){
			// Every non-null card gets a deck entry and a spell handle carrying its index in
			// BattleAbilities, so a handle's index matches the army list.
			for (int i = 0; i < mAttackingArmy.BattleAbilities.Count; i++)
			{
				var cardData = mAttackingArmy.BattleAbilities[i];
				if (null == cardData)
				{
					continue;
				}
				mDeck.Add(i);

				cardData.Ability.SetSimForSpellHack(cardData, this);
				cardData.Ability.Handle = RTSAbilityHandle.FromSpell(this, Team.Attacker, i, -1);
			}
		}

		/// <summary>
		/// Lets the attacker team's cached card values react to the creation of each spell.
		/// </summary>
		private void InitializeAttackerSpells(){
			// Lets each card's cache, when the attacker team has one for that card, react to the
			// creation of its spell.
			var teamNum = Team.Attacker;
			var teamValue = mTeamCachedValues[teamNum.ToBitIndex()];
			if (null != teamValue)
			{
				for (int i = 0; i < mAttackingArmy.BattleAbilities.Count; i++)
				{
					var cardData = mAttackingArmy.BattleAbilities[i];
					if (null == cardData)
					{
						continue;
					}
					TeamCardCachedValues cachedValues;
					if (teamValue.CardCachedValues.TryGetValue(cardData.Card, out cachedValues))
					{
						cachedValues.HandleOnCreateSpell(this, cardData);
					}
				}
			}
		}

		/// <summary>
		/// The defender god's level comes from the opponent data, the attacker god's from the army.
		/// </summary>
		private void InitializeGodAbilities()
		{
			var defenderGod = GeneratedBattle.DefenderGod;
			if (null != defenderGod)
			{
				InitializeTeamGodAbilities(Team.Defender, defenderGod, this.DefenderGodAbilities, GeneratedBattle.OpponentData.GodLevel);
			}

			var attackerGod = GeneratedBattle.AttackerGod;
			if (null != attackerGod)
			{
				InitializeTeamGodAbilities(Team.Attacker, attackerGod, this.AttackerGodAbilities, AttackingArmy.GodLevel);
			}
		}

		/// <summary>
		/// For each base ability the god level allows, follows the upgrade chain while the next
		/// upgrade is also allowed; with god level 5 and a chain needing 1, 3 and 6, the level-3
		/// ability is used. Handles are then assigned by position in godAbilities, and each ability
		/// is made ready at once and has its cached values computed.
		/// </summary>
		private void InitializeTeamGodAbilities(Team team, ProtoGod god, List<RTSAbility> godAbilities, int godLevel)
		{
			var abilityIds = new List<ProtoId>();
			switch (team)
			{
				case Team.Defender:
					for (int i = 0; i < god.DefenseAbilities.Count; ++i)
					{
						ProtoAbility mainAbility = god.DefenseAbilities[i].Proto as ProtoAbility;
						if (mainAbility.RequiredGodLevel <= godLevel)
						{
							while (mainAbility.UpgradeToId.Proto != null)
							{
								if ((mainAbility.UpgradeToId.Proto as ProtoAbility).RequiredGodLevel <= godLevel)
								{
									mainAbility = mainAbility.UpgradeToId.Proto as ProtoAbility;
								}
								else
								{
									break;
								}
							}

							abilityIds.Add(mainAbility.Id);
						}
					}
					break;

				case Team.Attacker:
					for (int i = 0; i < god.OffenseAbilities.Count; ++i)
					{
						ProtoAbility mainAbility = god.OffenseAbilities[i].Proto as ProtoAbility;
						if (mainAbility.RequiredGodLevel <= godLevel)
						{
							while (mainAbility.UpgradeToId.Proto != null)
							{
								if ((mainAbility.UpgradeToId.Proto as ProtoAbility).RequiredGodLevel <= godLevel)
								{
									mainAbility = mainAbility.UpgradeToId.Proto as ProtoAbility;
								}
								else
								{
									break;
								}
							}
							abilityIds.Add(mainAbility.Id);
						}
					}
					break;

				default:
					break;
			}

			if (abilityIds == null || abilityIds.Count == 0)
			{
				return;
			}

			foreach (ProtoId abilityId in abilityIds)
			{
				var ability = (ProtoAbility)abilityId.Proto;
				var godAbility = RTSAbility.ForGodPassiveAbility(this, ability);
				godAbilities.Add(godAbility);
			}

			for(int i = 0; i < godAbilities.Count; i++)
			{
				var godAbility = godAbilities[i];
				godAbility.Handle = RTSAbilityHandle.FromGodAbility(this, team, i);
				godAbility.SetReadyTimer(CurrentGameTime);
				godAbility.CalculateCachedValues();
			}
		}

		/// <summary>
		/// Turns the opponent's buildings into battle units. Sandbox spawners are replaced by their
		/// units right away. Every other building shown in battle is collected first and summoned
		/// afterwards, so all are on the grid before OnSpawnAfterAllBuildingsArePlaced and the
		/// cached ability values run for any of them.
		/// </summary>
		private void InitializeBuilderUnits(GeneratedBattle generated)
		{
			if (Grid == null)
			{
				BFDebug.Assert("Grid is null");
				return;
			}
			if (generated == null)
			{
				BFDebug.Assert("generated is null");
				return;
			}

			Grid.DelayFringeExpansionCellsRefreshing = true;
			mBattleToBuilderInstanceId = new Dictionary<int, int>();
			List<RTSBattleObject> spawnables = new List<RTSBattleObject>();

			foreach (RTSBuilderObject building in generated.OpponentData.Buildings)
			{
				if (building == null)
				{
					BFDebug.Assert("building is null");
					continue;
				}
				if (building.IsHiddenInBattle)
				{
					continue;
				}

				var protoUnitId = building.ProtoBuilding.UnitProtoId;
				ProtoUnit forUnitProto = (ProtoUnit)protoUnitId.Proto;
				if (forUnitProto != null)
				{
					if (forUnitProto.Tags[ProtoUnitTag.SandboxSpawner])
					{
						for (int i = 0; i < building.SandboxUnitCount; ++i)
						{
							var cardRef = new RuntimeCardReference(building.SandboxUnitProto, 1, 1);
							var teamValues = mTeamCachedValues[building.Team.ToBitIndex()];
							if (!teamValues.AllPlayableCards.Contains(cardRef))
							{
								teamValues.AllPlayableCards.Add(cardRef);
								var cachedValues = new TeamCardCachedValues(teamValues, cardRef);
								cachedValues.Initialize();
								teamValues.CardCachedValues.Add(cardRef, cachedValues);
							}

							var unitObj = CreateUnit(cardRef, building.Team);
							if (unitObj == null)
							{
								BFDebug.Assert("sandboxUnit is null");
								continue;
							}

							unitObj.Position = building.Position;
							this.SummonUnit(unitObj);

							// track instance id's to building id's.  This is used to distribute rewards at the end.
							mBattleToBuilderInstanceId.Add(unitObj.InstanceID, building.InstanceID);
						}

						continue;
					}
				}

				// Decorations and blockers go to no team, attacker-team buildings stay attacker,
				// and everything else defends.
				Team ourTeam = Team.None;

				// Decorations and ExpansionBlockers exist on no one's team
				if (building.IsDecoration || building.IsExpansionBlocker)
				{
					ourTeam = Team.None;
				}
				else if (building.Team == Team.Attacker)
				{
					ourTeam = building.Team;
				}
				else
				{
					ourTeam = Team.Defender;
				}

				RTSBattleObject battleObj = CreateUnit(building.RuntimeCardReference, ourTeam);
				if (battleObj == null)
				{
					continue;
				}

				battleObj.InitializeFromBuilderState(building);

				if (battleObj.IsDecoration || battleObj.IsExpansionBlocker)
				{
				}
				else if (battleObj.Team == Team.Attacker)
				{
					battleObj.SetupDefenseSockets(this);
				}
				else
				{
					DefenderBuildingsRemaining++;
					if (battleObj.IsWall) { DefenderWallsRemaining++; }
					battleObj.SetupDefenseSockets(this);
				}

				spawnables.Add(battleObj);
			}

			// Counts summoned defenders that contribute to victory percent; AttackerWins divides
			// destroyed buildings by this number.
			int defenderBuildings = 0;
			// SummonUnit the building units
			foreach (RTSBattleObject unit in spawnables)
			{
				SummonUnit(unit);
				mBattleToBuilderInstanceId.Add(unit.InstanceID, unit.BuilderObject.InstanceID);

				if (unit.Team == Team.Defender && unit.ContributesToVictoryPercent)
				{
					++defenderBuildings;
				}
			}
			this.Summary.InitialBuildingCount = defenderBuildings;

			if (!ForBuilderInspectionOnly)
			{
				if (generated.OpponentData.WallCard.IsNotNull)
				{
					List<int> northWallIndices = new List<int>();
					List<int> eastWallIndices = new List<int>();

					// Computes wall cells from the stored wall lines. North lines become wall-card
					// units and east lines become interior-wall units.
					RTSWallBuilder.UpdateWallsBattle(this, ref northWallIndices, ref eastWallIndices, generated.OpponentData.mNorthWallLines, generated.OpponentData.mEastWallLines);

					// Replaces the count gathered above with the number of north wall cells.
					DefenderWallsRemaining = northWallIndices.Count;
					foreach (var wallGridIndex in northWallIndices)
					{
						var wallUnitObj = CreateUnit(generated.OpponentData.WallCard, Team.Defender);
						Vec2i16 wallPos;
						this.Map.ConvertGridIndexToGridCoords(wallGridIndex, out wallPos);
						wallUnitObj.InitializeFromBuilderState(RTSBuilderObject.FromRuntimeCardReference(generated.OpponentData.WallCard));
						wallUnitObj.Position = new FVector2(wallPos.x, wallPos.y);
						this.SummonUnit(wallUnitObj);
					}

					var interiorProtoBuilding = generated.OpponentData.InteriorWallCard.ProtoBuilding;
					if (null != interiorProtoBuilding)
					{
						RuntimeCardReference interiorCard = new RuntimeCardReference(interiorProtoBuilding, 1, 1);
						foreach (var wallGridIndex in eastWallIndices)
						{
							var wallUnitObj = CreateUnit(interiorCard, Team.Defender);
							Vec2i16 wallPos;
							this.Map.ConvertGridIndexToGridCoords(wallGridIndex, out wallPos);
							wallUnitObj.InitializeFromBuilderState(RTSBuilderObject.FromRuntimeCardReference(interiorCard));
							wallUnitObj.Position = new FVector2(wallPos.x, wallPos.y);
							this.SummonUnit(wallUnitObj);
						}
					}

					// Wall states are built in both branches, after all walls exist.
					InitializeWallStates();
				}
				else
				{
					InitializeWallStates();
				}
			}

			// From here on, new spawns get god abilities at spawn time, and the loop below catches
			// up the units summoned while the flag was clear. Walls built from wall lines are not
			// in spawnables.
			this.AllBuildingsArePlaced = true;
			foreach (var unitObj in spawnables)
			{
				this.OnSpawnAfterAllBuildingsArePlaced(unitObj);
			}

			foreach (var unitObj in spawnables) // This must be done after all walls are placed so we know if there are attackables around them
			{
				unitObj.CalculateAbilityCachedValues();
			}

		}

		/// <summary>
		/// Lets every unit created from builder data finish its setup.
		/// </summary>
		private void PostInitializeDefenderUnits()
		{
			// Visits every unit mapped to a builder object, including sandbox-spawned units and
			// attacker buildings.
			foreach (KeyValuePair<int, int> instToBuilderInst in mBattleToBuilderInstanceId)
			{
				var instanceId = instToBuilderInst.Key;
				var obj = InstanceTable.GetUnitByInstanceID(instanceId);
				obj.OnPostInitializeDefenderUnits();
			}
		}

		/// <summary>
		/// Caps the gold and wood that defender buildings expose at the opponent rank's loss caps,
		/// shared across buildings in DefenderUnits order. Example: a gold cap of 1000 with
		/// buildings holding 600 and 700 gives 600, then 400, and 0 to any later building.
		/// Opponents without a user, or with BFID -1, have no cap.
		/// </summary>
		private void InitializeGoldRewards(GeneratedBattle generated)
		{
			FixedPointNumber exposedGold = FixedPointNumber.Zero;
			FixedPointNumber exposedWood = FixedPointNumber.Zero;
			FixedPointNumber baseGoldLossCap = FixedPointNumber.MaxValue;
			FixedPointNumber baseWoodLossCap = FixedPointNumber.MaxValue;

			if (generated.OpponentData.User != null && generated.OpponentData.User.BFID != -1) {
				var playerRank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>(String.Format("rank_{0}", generated.OpponentData.User.Level), false);
				baseGoldLossCap = (FixedPointNumber)playerRank.GoldLossCap;
				baseWoodLossCap = (FixedPointNumber)playerRank.WoodLossCap;
			}

			foreach (RTSBattleObject unitObj in DefenderUnits) {
				var unitInstanceId = unitObj.InstanceID;
				int builderInstanceId = unitInstanceId;

				if (!mBattleToBuilderInstanceId.TryGetValue(unitObj.InstanceID, out builderInstanceId)) {
					continue;
				}

				RaidableResources raidables;
				if (unitObj.IsBuilding && generated.OpponentData.ExposedResourcesByBuilding.TryGetValue(builderInstanceId, out raidables)) {
					unitObj.GoldForAttack = FixedPointNumber.Min(raidables.Gold, baseGoldLossCap - exposedGold);
					unitObj.WoodForAttack = FixedPointNumber.Min(raidables.Wood, baseWoodLossCap - exposedWood);
					exposedGold += unitObj.GoldForAttack;
					exposedWood += unitObj.WoodForAttack;
				}
			}
		}

		/// <summary>
		/// Fires OnBattleCreated on defender god abilities, attacker god abilities, attacker
		/// spells, and then each defender unit's own abilities, in that order.
		/// </summary>
		private void TriggerOnBattleCreatedEffects()
		{
			var defenderGodAbilities = RTSAbilityHandle.ForGodAbilities(this, Team.Defender).GetAbilities(this);
			while (defenderGodAbilities.MoveNext())
			{
				var ability = defenderGodAbilities.Current;
				bool isRelevant = ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnBattleCreated);
				if (!isRelevant)
				{
					continue;
				}

				RTSEffectArgs effectArgs = RTSEffectArgs.Empty;
				effectArgs.Trigger = ProtoAbility.AbilityTrigger.OnBattleCreated;
				effectArgs.SetSourceAbility(ability);
				ability.CastEffectsByTrigger(this, effectArgs);
			}

			var attackerGodAbilities = RTSAbilityHandle.ForGodAbilities(this, Team.Attacker).GetAbilities(this);
			while (attackerGodAbilities.MoveNext())
			{
				var ability = attackerGodAbilities.Current;
				bool isRelevant = ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnBattleCreated);
				if (!isRelevant)
				{
					continue;
				}

				RTSEffectArgs effectArgs = RTSEffectArgs.Empty;
				effectArgs.Trigger = ProtoAbility.AbilityTrigger.OnBattleCreated;
				effectArgs.SetSourceAbility(ability);
				ability.CastEffectsByTrigger(this, effectArgs);
			}

			var attackerSpells = RTSAbilityHandle.ForAllSpells(this, Team.Attacker).GetAbilities(this);
			while (attackerSpells.MoveNext())
			{
				var ability = attackerSpells.Current;
				bool isRelevant = ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnBattleCreated);
				if (!isRelevant)
				{
					continue;
				}

				RTSEffectArgs effectArgs = RTSEffectArgs.Empty;
				effectArgs.Trigger = ProtoAbility.AbilityTrigger.OnBattleCreated;
				effectArgs.SetSourceAbility(ability);
				ability.CastEffectsByTrigger(this, effectArgs);
			}

			foreach (RTSBattleObject unitObj in this.DefenderUnits)
			{
				if (null == unitObj.Abilities)
				{
					continue;
				}

				foreach (var ability in unitObj.Abilities)
				{
					bool isRelevant = ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnBattleCreated);
					if (!isRelevant)
					{
						continue;
					}

					RTSEffectArgs effectArgs = RTSEffectArgs.Empty;
					effectArgs.Trigger = ProtoAbility.AbilityTrigger.OnBattleCreated;
					effectArgs.SourceId = unitObj.InstanceID;
					ability.CastEffectsByTrigger(this, effectArgs);
				}
			}
		}

		#endregion

		/// <summary>
		/// Claims a building's loot list when it is non-empty. The builder id joins ClaimedLootIds,
		/// gold and wood go to the reward totals, other resources are left alone here, and
		/// non-resource items are announced to the UX. Walls, and units without a builder object,
		/// return false.
		/// </summary>
		public bool ClaimRewardItemsForBuilding(RTSBattleObject battleObj)
		{
			if( battleObj.IsWall )
			{
				return false;
			}

			int builderInstanceID;
			if (mBattleToBuilderInstanceId.TryGetValue(battleObj.InstanceID, out builderInstanceID))
			{
				List<RandomItemResult> lootList;
				if (GeneratedBattle.LootMap.TryGetValue(builderInstanceID, out lootList) && lootList.Count > 0)
				{
					this.ClaimedLootIds.Add(builderInstanceID);

					foreach (var item in lootList)
					{
						if (item.Type == ProtoRandomItem.ItemType.resource)
						{
							switch (item.ProtoAsResource.ResourceType)
							{
								case RTSResource.gold:
									TotalGoldRewarded += (FixedPointNumber)item.ItemQty;
									break;

								case RTSResource.wood:
									TotalWoodRewarded += (FixedPointNumber)item.ItemQty;
									break;

								default:
									// Other resources such as Ichor get handled by UX
									break;
							}
							
						}
						else
						{
							this.UxEventRewardItemsReleased(battleObj.InstanceID, item);
						}
					}

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Smallest activation cost among the attacker's cards, computed in Initialize.
		/// </summary>
		public FixedPointNumber LowestManaAbility;

		#region Pending Attacks

		/// <summary>
		/// Source of PendingAttack ids. It grows by one per attack, so ids are unique within a
		/// battle.
		/// </summary>
		private int mNextPendingAttackId = 0;

		private PendingAttack CreatePendingAttack(TimeSpan beginTime, bool dispatchOnHitAbilities)
		{
			var retVal = new PendingAttack(this, beginTime, dispatchOnHitAbilities);
			mPendingAttacks.Add(retVal);
			return retVal;
		}

		/// <summary>
		/// Plain damage after beginTime with no attacker or effect; the returned id can be passed
		/// to CancelPendingAttack.
		/// </summary>
		public int AddPendingDOTAttack(TimeSpan beginTime, int targetID, DamageValue damage)
		{
			var attack = this.CreatePendingAttack(beginTime, false);
			attack.TargetInstanceId = targetID;
			attack.Damage = damage;
			return attack.Id;
		}

		/// <summary>
		/// Schedules a god ability's effects for castTime; when due, they are cast only for spell
		/// handles.
		/// </summary>
		public int AddPendingGodAttack(TimeSpan castTime, RTSEffectArgs args)
		{
			var attack = this.CreatePendingAttack(castTime, true);
			attack.TargetInstanceId = args.TargetId;
			attack.AttackerInstanceId = args.SourceId;
			attack.DispatchEffectArgs = args;

			return attack.Id;
		}

		private PendingAttack CreatePendingDamageOrHealAttack(TimeSpan beginTime, int targetId, int attackerId, RTSBaseEffect effect, DamageValue damage)
		{
			var attack = this.CreatePendingAttack(beginTime, false);
			attack.TargetInstanceId = targetId;
			attack.AttackerInstanceId = attackerId;
			attack.AbilityEffect = effect;
			attack.Damage = damage;
			return attack;
		}

		/// <summary>
		/// A null effect is rejected with -1.
		/// </summary>
		public int AddPendingAttack(TimeSpan beginTime, int targetId, int attackerId, RTSBaseEffect effect, DamageValue damage)
		{
			if (null == effect)
			{
				BFDebug.Assert("effect != null");
				return -1;
			}
			var attack = this.CreatePendingDamageOrHealAttack(beginTime, targetId, attackerId, effect, damage);

			return attack.Id;
		}

		public int AddPendingHeal(TimeSpan beginTime, int targetId, int attackerId, RTSBaseEffect effect, DamageValue healAmount)
		{
			if (null == effect)
			{
				BFDebug.Assert("effect != null");
				return -1;
			}
			var attack = this.CreatePendingDamageOrHealAttack(beginTime, targetId, attackerId, effect, healAmount);
			attack.IsHeal = true;

			return attack.Id;
		}

		/// <summary>
		/// Removes the first attack with the id; unknown or already applied ids do nothing.
		/// </summary>
		public void CancelPendingAttack(int id)
		{
			for (int i = 0; i < mPendingAttacks.Count; ++i)
			{
				if (mPendingAttacks[i].Id == id)
				{
					mPendingAttacks.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// A delayed effect: damage or a heal on a target, or a re-cast of a spell's effects.
		/// </summary>
		private sealed class PendingAttack
		{
			public readonly TimeSpan Time;
			public int Id = -1;
			public int TargetInstanceId = -1;
			public int AttackerInstanceId = -1;
			public bool IsHeal;

			public RTSEffectArgs DispatchEffectArgs;
			public bool DispatchOnHitAbilities;

			public RTSBaseEffect AbilityEffect;
			public DamageValue Damage;

			public PendingAttack(RTSBattleSim sim, TimeSpan time, bool dispatchOnHitAbilities)
			{
				this.Time = time;
				this.DispatchOnHitAbilities = dispatchOnHitAbilities;
				this.Id = sim.mNextPendingAttackId++;
			}

			public void Apply(RTSBattleSim sim)
			{
				if (this.DispatchOnHitAbilities)
				{
					ApplyDispatchOnHitAbilities(sim);
					return;
				}

				// Damage and heals need a living target when they come due; otherwise they are
				// dropped.
				RTSBattleObject target = sim.InstanceTable.GetUnitIfAlive(TargetInstanceId);
				if (target == null)
				{
					// Target died or was removed from game
					return;
				}

				if (this.IsHeal)
				{
					target.ApplyHeal(this.Damage, this.AttackerInstanceId, this.AbilityEffect);
				}
				else
				{
					target.ApplyAttackManual(this.Damage, this.AttackerInstanceId, this.AbilityEffect);
				}
			}

			private void ApplyDispatchOnHitAbilities(RTSBattleSim sim)
			{
				// Only spell sources cast their effects here
				if (this.DispatchEffectArgs.SourceAbilityHandle.Target == RTSAbilityHandleTarget.Spell)
				{
					var ability = this.DispatchEffectArgs.SourceAbilityHandle.GetAbility(sim);
					if (ability != null)
					{
						ability.CastEffectsByTrigger(sim, DispatchEffectArgs);
					}
				}
			}
		}

		#endregion

		#region Unit Death

		/// <summary>
		/// Records the death in the summary and, for buildings, runs wall chaining and the mana
		/// gain.
		/// </summary>
		public void OnUnitDeath(RTSBattleObject unit, bool dontKillAdjacent = false)
		{
			UpdateSummaryForUnitDeath(unit);

			if (unit.IsBuilding)
			{
				OnBuildingDeath(unit, dontKillAdjacent);
			}
		}

		/// <summary>
		/// A dead wall kills its neighbours unless dontKillAdjacent is set. Any building with a
		/// ProtoBuilding grants its ManaValue to the attacker.
		/// </summary>
		private void OnBuildingDeath(RTSBattleObject unit, bool dontKillAdjacent)
		{
			if (unit.IsWall && !dontKillAdjacent)
			{
				OnWallDeath(unit);
			}

			//Battle Gems
			if (mAttackingArmy != null && unit.ProtoBuilding != null)
			{
				mAttackingArmy.AddPowerPoints(unit.ProtoBuilding.ManaValue, this);
			}
		}

		/// <summary>
		/// Kills the walls adjacent to a wall that died.
		/// </summary>
		/// <param name="unit">The unit dies</param>
		private void OnWallDeath(RTSBattleObject unit)
		{
			// Looks at the one-cell ring around the wall's footprint and kills every defender wall
			// there. A missing grid cell stops the whole search with an assert.
			Vec2i16 prevGridCell;
			Map.GetCellCoordinates(unit.Position, out prevGridCell);
			int dyingWallIndex = Map.ConvertGridCoordsToGridIndex(prevGridCell);

			// Store adjacent wall locations
			Vec2i16 wallFootprint = unit.ProtoUnit.Footprint;
			Vec2i16 wallSurroundingFootprintSize = new Vec2i16(1, 1);
			var wallSurroundingCells = Grid.GetSurroundingCells(dyingWallIndex, wallFootprint, wallSurroundingFootprintSize, false, null);

			IEnumerator <GridCellPosition> surroundingCellsIter = wallSurroundingCells.GetEnumerator();
			while(surroundingCellsIter.MoveNext())
			{
				var cell = surroundingCellsIter.Current;

				if (cell.Index < 0 || cell.Index >= Grid.Cells.Length)
				{
					// Position outside grid.
					continue;
				}

				MapGridCell gridCell = Grid.Cells[cell.Index];
				if (gridCell == null)
				{
					BFDebug.Assert("OnWallDeath - null gridCell.  Index: {0}", cell.Index);
					return;
				}

				List<RTSSimObject> wallObjs = gridCell.GetTeamObjects(Team.Defender, false);
				for (int k = 0; k < wallObjs.Count; k++)
				{
					RTSBattleObject wallObj = (RTSBattleObject)wallObjs[k];

					if (wallObj == null)
					{
						BFDebug.Assert("OnWallDeath - null wallObj.  Index: {0}  gridCell Index: {1}", k, gridCell.CellIndex);
						continue;
					}

					// Filter for walls
					if (!wallObj.IsWall)
					{
						continue;
					}

					wallObj.Kill(unit.InstanceID, true, null, false);
				}
			}
		}

		/// <summary>
		/// Tells the instigator it killed the unit; ignored when there is no instigator id or the
		/// instigator no longer exists.
		/// </summary>
		internal void OnUnitKilled(RTSBattleObject unitKilled, int instigatorId)
		{
			if( unitKilled == null || instigatorId == -1 )
			{
				return;
			}

			var instigator = this.InstanceTable.GetUnitByInstanceID( instigatorId );
			if( instigator == null)
			{
				return;
			}

			instigator.OnKilledUnit( unitKilled );
		}

		#endregion

		#region Commands

		/// <summary>
		/// Before the battle runs, commands are stamped with the current time; once it runs, with
		/// GameTimerCreate(GameTimeDelta). An exit during a replay is processed at once instead of
		/// being queued.
		/// </summary>
		public override void QueueCommand(RTSSimCommand command, bool internalToSim = false)
		{
			if (!this.IsBattleRunning)
			{
				// Before the simulation runs, commands are tagged with the current simulation time.
				command.GameTime = CurrentGameTime;
			}
			else
			{
				command.GameTime = GameTimerCreate(GameTimeDelta);
			}

			if (IsReplay && command.Type == (int)RTSCommandType.Exit)
			{
				var replayQuitCommand = (ExitBattleCommand)command;
				replayQuitCommand.QuitingReplay = true;
				IsQuittingReplay = true;
				this.ProcessCommand(command);
			}
			else
			{
				base.QueueCommand(command, internalToSim);
			}
		}

		/// <summary>
		/// Processes a command issued to the battle.
		/// </summary>
		protected override void ProcessCommand(RTSSimCommand command)
		{
			// The base handles the command first; the battle then acts on the command types below
			// and ignores the rest.
			base.ProcessCommand(command);

			switch ((RTSCommandType)command.Type)
			{
				case RTSCommandType.CastAbility:
					ProcessAbility(command);
					break;

				case RTSCommandType.SignalBattleStart:
					SignalBattleStarted();
					break;

				case RTSCommandType.MoveTo:
					if ((command as ArmyAttackCommand) != null)
					{
						ProcessArmyMoveToCommand(command as ArmyAttackCommand);
					}
					break;

				case RTSCommandType.Attack:
					if ((command as ArmyAttackCommand) != null)
					{
						ProcessArmyAttackCommand(command as ArmyAttackCommand);
					}
					break;

				case RTSCommandType.InvokeUserActivatedAbility:
					this.ProcessInvokeActiveAbilityCommand(command as InvokeUserActivatedAbilityCommand);
					break;

				case RTSCommandType.Exit:
					this.OnGameOver(command as ExitBattleCommand, true);
					break;
			}
		}

		/// <summary>
		/// Off-grid targets are ignored. Any move clears the flare target, and only a whole-army
		/// move sends the attackers there and spawns a flare with no target id.
		/// </summary>
		private void ProcessArmyMoveToCommand(ArmyAttackCommand command)
		{
			if (!Map.IsCellInGrid(command.Location))
			{
				return;
			}
			var pos = command.Location.ToFVector2();

			FlareAttackTarget = null;

			if (command.AppliesToEntireArmy)
			{
				foreach (var unit in AttackerUnits)
				{
					unit.SetMoveToTarget(pos, true);
				}

				this.UxEventSpawnFlare(command.Location.ToFVector2(), -1);
			}
		}

		/// <summary>
		/// The source unit must be alive; its answer to the requested ability is reported to the
		/// UX.
		/// </summary>
		private void ProcessInvokeActiveAbilityCommand(InvokeUserActivatedAbilityCommand command)
		{
			var sabatoge = this.InstanceTable.GetUnitIfAlive(command.SourceInstanceId);
			if (sabatoge == null)
			{
				return;
			}
			var abilityResult = sabatoge.TrySetDesiredAbility(command.SourceAbilityHandle.Index);
			this.UxEventInvokeUserActivatedAbilityResponse(abilityResult);
		}

		/// <summary>
		/// Targets on the attacker team are ignored. For the whole army, a valid target becomes the
		/// flare target until the command's duration runs out.
		/// </summary>
		private void ProcessArmyAttackCommand(ArmyAttackCommand command)
		{
			if (command.AppliesToIndividualUnit)
			{
				var unit = this.InstanceTable.GetUnitByInstanceID(command.UnitId);
				if (unit == null)
				{
					BFDebug.Assert("unit != null");
					return;
				}

				if (!(command.Location.IsPositive))
				{
					var target = this.InstanceTable.GetUnitByInstanceID(command.TargetId);
					if (target == null)
					{
						BFDebug.Assert("target != null");
						return;
					}

					if (target.Team == Team.Attacker)
					{
						return;
					}
				}
			}
			else if (command.AppliesToIndividualSquad)
			{
				var target = this.InstanceTable.GetUnitByInstanceID(command.TargetId);
				if (target == null)
				{
					BFDebug.Assert("target != null");
					return;
				}

				if (target.Team == Team.Attacker)
				{
					return;
				}
			}
			else if (command.AppliesToEntireArmy)
			{
				var target = this.InstanceTable.GetUnitByInstanceID(command.TargetId);
				if (target == null)
				{
					BFDebug.Assert("target != null");
					return;
				}
				if (target.Team == Team.Attacker)
				{
					return;
				}
				this.FlareAttackTarget = target;
				this.FlareAttackPlacementTime = CurrentGameTime;
				this.FlareAttackExpireTime = this.GameTimerCreate(command.Duration);

				this.UxEventSpawnFlare(target.CenterPoint, target.InstanceID);
			}
		}

		#endregion

		#region Landing Cells

		/// <summary>
		/// This method is a shortcut to set the cell states to match the filter (if the filter does not already match the cached value).
		/// </summary>
		public bool BuildLandingCellStates(ProtoId protoUnitIdFilter, bool excludeObstructions = true)
		{
			// A null filter clears the landing masks and reports a change; a filter that isn't a
			// ProtoUnit asserts and returns false. The return value says whether the masks
			// changed.
			if (protoUnitIdFilter.IsNull)
			{
				mLandingCellsUnitIdFilter = protoUnitIdFilter;
				mLandingCells.Clear();
				LandingCellsForDeployment.Clear();
				return true;
			}
			
			ProtoUnit forUnit = protoUnitIdFilter.Proto as ProtoUnit;
			if (forUnit == null)
			{
				BFDebug.Assert("unit != null: proto isn't a ProtoUnit");
				return false;
			}
			
			return BuildLandingCellStatesForNewUnitFilter(forUnit, excludeObstructions);
		}

		/// <summary>
		/// This method is a shortcut to set the cell states to match the filter (if the filter does not already match the cached value).
		/// </summary>
		private bool BuildLandingCellStatesForNewUnitFilter(ProtoUnit unitFilter, bool excludeObstructions = true)
		{
			// Returns false at once when the masks were last built for the same unit. The setup
			// and pathable-area steps form the mask, and when excludeObstructions is false the
			// deployment obstruction cells are removed as well.
			if(unitFilter.Id == mLandingCellsUnitIdFilter){
				return false;
			}

			// We got a new filter, but not a cached value
			mLandingCellsUnitIdFilter = unitFilter.Id;
			Map.SetupDeploymentCells(unitFilter, ref mLandingCells);

			// Clean up the area where the units spawn from.
			Map.ConstrainDeploymentCellsToPathableAreas(unitFilter, mLandingCells, Grid.FringeExpansionCells, Grid.PathingCellObstructions, true, false);

			if (!excludeObstructions) {
				mLandingCells.AndNot(Grid.DeploymentCellObstructions);
			}

			return BuildLandingCellsForDeploymentFromLandingCells();
		}

		/// <summary>
		/// Copies mLandingCells into LandingCellsForDeployment and reports false when they already
		/// matched.
		/// </summary>
		private bool BuildLandingCellsForDeploymentFromLandingCells()
		{
			var retVal = true;
			if (LandingCellsForDeployment == null)
			{
				LandingCellsForDeployment = new BitSet(mLandingCells);
			}
			else
			{
				if (mLandingCells.Equals(LandingCellsForDeployment))
				{
					retVal = false;
				}
				else
				{
					LandingCellsForDeployment.Clear();
					LandingCellsForDeployment.Or(mLandingCells);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Abilities with no area restrictions clear the masks; the others rebuild them from their
		/// restriction areas.
		/// </summary>
		public bool BuildAbilityDeploymentCellStates(ProtoAbility ability, bool ignoreZoneRestrictions = false)
		{
			if (ability == null)
			{
				BFDebug.Assert("ability != null");
				return false;
			}

			// Handle a fast path:  If there's no ability zone restrictions, then there's no need to waste time with the work that follows
			if (ability.UserAbilityAreaRestrictionFlags.Cardinality == 0)
			{
				mLandingCellsUnitIdFilter = ProtoId.Null;
				mLandingCells.Clear();
				LandingCellsForDeployment.Clear();
				return true;
			}
			
			return BuildAbilityDeploymentCellStatesForNewAreas(ability, ability.UserAbilityAreaRestrictionFlags, ignoreZoneRestrictions);
		}

		private bool BuildAbilityDeploymentCellStatesForNewAreas(ProtoAbility ability, BitVector32 pathableAreas, bool ignoreZoneRestrictions)
		{
			// Forgetting the unit filter makes the next unit request rebuild its masks.
			mLandingCellsUnitIdFilter = ProtoId.Null;  // always reset

			// Default deployment restrictions apply when the summoned unit may deploy anywhere
			bool useDefaultDeploymentRestrictions = ability.SummonedUnit != null && ability.SummonedUnit.DeployAnywhere;

			Map.SetupDeploymentCells(null, ref mLandingCells);

			// Clean up the area where the units spawn from.
			Map.ConstrainDeploymentCellsToPathableAreas(pathableAreas, mLandingCells, Grid.FringeExpansionCells, Grid.PathingCellObstructions, useDefaultDeploymentRestrictions, ignoreZoneRestrictions);

			if (ability.CantUseInDeploymentObstructions && mLandingCells.Cardinality == 0) {
				mLandingCells.AndNot(Grid.DeploymentCellObstructions);
			}

			// Restrict deployment to valid wall cells
			if (!useDefaultDeploymentRestrictions)
			{
				// When the summoned unit can't deploy anywhere, cells are kept to wall deployment
				// cells and single-clearance cells are culled.
				mLandingCells.And(mWallDeploymentCells);

				// Cull any single clearance cells
				Map.CullSingleClearanceCells(mLandingCells);
			}

			return BuildLandingCellsForDeploymentFromLandingCells();
		}

		ProtoUnit mUnitSpawnerUnitFilter;

		/// <summary>
		/// A null unit clears the spawning mask; the same unit as last time returns false without
		/// work.
		/// </summary>
		public bool BuildUnitSpawnerCellStates(ProtoUnit spawnedUnit)
		{
			if (spawnedUnit == null){
				mUnitSpawnerUnitFilter = spawnedUnit;
				LandingCellsForUnitSpawning.Clear();
				return true;
			}
			return BuildLandingCellStatesForNewUnitSpawnerFilter(spawnedUnit);
		}

		private bool BuildLandingCellStatesForNewUnitSpawnerFilter(ProtoUnit spawnedUnit){
			if(spawnedUnit == mUnitSpawnerUnitFilter){
				return false;
			}
			// We got a new filter, but not a cached value
			mUnitSpawnerUnitFilter = spawnedUnit;

			var unitBehavior = (ProtoUnitBehavior)spawnedUnit.BehaviorId.Proto;
			MapGridObstructionsQuery.ForPathableAreas(LandingCellsForUnitSpawning, unitBehavior.PathableAreas, spawnedUnit.Footprint.x, false, true, false).Execute(this);
			return true;
		}

		/// <summary>
		/// Units without updates are left out of the update mask; the others flag their team. Every
		/// unit, the new one included, then gets OnUnitSpawnedInSim.
		/// </summary>
		private void OnUnitSpawned(RTSBattleObject spawnedUnit)
		{
			if (!spawnedUnit.NeedsUpdates)
			{
				mUnitIndicesWithoutUpdates[spawnedUnit.UnitListIndex] = true;
			}
			else
			{
				mTeamsUnitsThatNeedUpdates[spawnedUnit.Team.ToBitIndex()] = true;
			}

			foreach (var unit in Units)
			{
				if (unit == null)
				{
					continue;
				}

				unit.OnUnitSpawnedInSim(spawnedUnit);
			}
		}

		#endregion

		#region Battle State

		/// <summary>
		/// True once the timed mana rush has been applied.
		/// </summary>
		public bool HasManaRush {
			get {
				return this.mTimedManaApplied;
			}
		}

		/// <summary>
		/// Alias of IsBattleRunning.
		/// </summary>
		public bool mBattleRunning {
			get {
				return this.IsBattleRunning;
			}
		}

		/// <summary>
		/// Starts the battle once; later calls return at once. The end time is MaxDuration seconds
		/// of game time, and the rush time is that duration in milliseconds times TimedManaPercent,
		/// so 180 s and 0.5 put the rush at 90 s. Every unit is then told the battle started.
		/// </summary>
		private void SignalBattleStarted()
		{
			if (IsBattleRunning)
			{ 
				return;
			}

			this.GameHasStarted = true;
			IsBattleRunning = true;
			this.mBattleEndTime = new TimeSpan(0, 0, MaxDuration);

			int seconds = MaxDuration*1000;
			seconds = (int)(seconds*RTSData.ProtoGlobals.Battle.TimedManaPercent);
			mTimedManaTime = new TimeSpan(0, 0, 0, 0, seconds);

			foreach (RTSBattleObject obj in Units)
			{
				if (obj == null)
				{
					continue;
				}

				obj.OnBattleStarted();
			}

			this.UxEventBattleStarted();
		}

		/// <summary>
		/// On the first attacker hit on a defender, every mobile defender is paused and queued for
		/// target searching, so they wake in batches within the pathfinding budget.
		/// </summary>
		public void HandleUnitAttackStart(RTSBattleObject instigator, RTSBattleObject target)
		{
			if (!this.FirstAttackerUnitHasAttacked && instigator.Team == Team.Attacker && target.Team == Team.Defender)
			{
				this.FirstAttackerUnitHasAttacked = true;
				foreach(var unitToStartNow in mUnits)
				{
					if (unitToStartNow == null || !unitToStartNow.IsMobileDefender)
					{
						continue;
					}
					this.RegisterUnitForTargetSearchingQueue(unitToStartNow);
				}
			}
		}

		/// <summary>
		/// Each frame, stars whose conditions now hold are set and announced, and the mana rush is
		/// applied once its time has passed, outside FTUE battles. The battle ends when the enabled
		/// timer has run out or DamagePercent reaches one. Sandbox battles skip all of it.
		/// </summary>
		private void UpdateBattleRules(){
			if(SandboxMode){
				return;
			}
			for (int i = 0; i<Map.StarConditions.Count; i++) {
				if (!mStars[i] && EvaluateCondition(Map.StarConditions[i])) {
					mStarsGained++;
					mStars[i] = true;
					this.UxEventGetStar(mStars);
				}
			}

			bool attackersAllDead = false;

			if (!mTimedManaApplied && mTimedManaTime.GameTimerHasFinished(this) && !this.GeneratedBattle.IsFTUEBattle)
			{
				mTimedManaApplied = true;
				this.ApplyManaRegenModifier(RTSData.ProtoGlobals.Battle.TimedManaMultiplier);
			}

			if (this.BattleTimerEnabled && this.mBattleEndTime.GameTimerHasFinished(this) || UnitIndicesByTeam[Team.Attacker.ToBitIndex()].Cardinality == 0 && attackersAllDead || Summary.DamagePercent >= FixedPointNumber.One)
			{
				UpdateBattleRulesHandleWinCondition();
			}
		}

		/// <summary>
		/// Destruction compares DamagePercent times 100 with the parameter, so 0.5 meets 50. Quick
		/// holds while game time is below the parameter and another star is already earned. Kill
		/// needs exactly one tag bit and holds when no living unit carries that tag; a wrong bit
		/// count asserts and yields false.
		/// </summary>
		private bool EvaluateCondition(ProtoMap.StarConditionData cond) {
			switch (cond.Type) {
				case ProtoMap.StarConditionType.Destruction:
					return Summary.DamagePercent * FixedPointNumber.OneHundred >= cond.ParamNumeric;
				case ProtoMap.StarConditionType.Quick:
					return (CurrentGameTime < EVVONEX.Core.Time.TimeUtils.ToTimeSpan(cond.ParamNumeric) && mStars.Contains(true));
				case ProtoMap.StarConditionType.Kill:
					if (cond.ParamBitVector.Cardinality != 1) {
						BFDebug.Assert("data.ParamBitVector.Cardinality == 1");
					} else {
						var tagIndex = cond.ParamBitVector.NextBitIndex(-1, true);
						foreach (RTSBattleObject obj in Units)
						{
							if (obj == null)
							{
								continue;
							}
							if (obj.ProtoUnit.Tags[tagIndex] && !obj.IsDead) {
								return false;
							}
						}

						return true;
					}
					break;
			}

			return false;
		}

		private bool UpdateBattleRulesForIdleUnits()
		{
			// Do we have all units that don't belong to the defender standing still?
			if (!this.AllUnitsOnOffenseAreIdle)
			{
				// Some unit decided to move, let's get back to where we were
				if (mBattleEndTimeDueToIdleUnits != cInvalidGameTime)
				{
					mBattleEndTimeDueToIdleUnits = cInvalidGameTime;
				}

				return false;
			}

			// Starts a countdown of EndGameDueToIdleUnitsTime once every attacker is idle; the
			// check above cancels it as soon as one moves. A zero time never starts it, and the
			// method returns true when the countdown runs out.
			if (mBattleEndTimeDueToIdleUnits == cInvalidGameTime)
			{
				var deltaTime = RTSData.ProtoGlobals.Battle.EndGameDueToIdleUnitsTime;
				if (deltaTime != TimeSpan.Zero)
				{
					mBattleEndTimeDueToIdleUnits = this.GameTimerCreate(deltaTime);
					this.UxEventBattleEndingDueToIdleUnits(BattleEndingDueToIdleUnitsEvent.Lifecycle.CountdownStart, mBattleEndTimeDueToIdleUnits);
				}
			}

			// Timer expired, game over
			if (mBattleEndTimeDueToIdleUnits.GameTimerHasFinished(this))
			{				
				this.UxEventBattleEndingDueToIdleUnits(BattleEndingDueToIdleUnitsEvent.Lifecycle.End);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Ends the battle only if it is still running, so the game ends once.
		/// </summary>
		private void UpdateBattleRulesHandleWinCondition()
		{
			if (!IsBattleRunning)
			{
				return;
			}
			OnGameOver();
		}

		/// <summary>
		/// the GameOver function
		/// </summary>
		private void OnGameOver(ExitBattleCommand exitCommand = null, bool retreating = false)
		{
			// Stops the battle, records retreat and duration, and seals any recording. It then
			// hands out the result, where any star means an attacker win, and finally stores
			// defender building health by builder id.
			IsBattleRunning = false;
			SimEndReached = true;
			Summary.abandonBattle = retreating;
			Summary.Duration = (int)CurrentGameTime.TotalSeconds;

			if (IsRecording)
			{
				SetFilmStartTime(Summary.StartTime);
				SetFilmLengthToCurrent();
			}

			// Rewards
			if (mStars.Contains(true))
			{

				AttackerWins();
			}
			else
			{
				DefenderWins();
			}

			Dictionary<int, FixedPointNumber> instanceHealthPercents = new Dictionary<int, FixedPointNumber>();
			foreach (RTSBattleObject unitObj in DefenderUnits) {
				if (!unitObj.IsBuilding) {
					continue;
				}

				if (unitObj.MaxHP == FixedPointNumber.Zero)
				{
					continue;
				}

				var health = unitObj.HitpointsFraction;
				int builderInstanceId = -1;
				if (mBattleToBuilderInstanceId.TryGetValue(unitObj.InstanceID, out builderInstanceId)) {
					instanceHealthPercents.Add(builderInstanceId, health);
				}
			}
			Summary.BuildingHealthPercents = instanceHealthPercents;
		}

		/// <summary>
		/// Fills the summary for a win and reports the completed battle.
		/// </summary>
		private void AttackerWins()
		{
			// Builds the reward list: the win id, the token id if any, then one star id per earned
			// star in earned order, so stars 1 and 3 claim StarIds[0] and StarIds[1]. Loot for
			// every claimed id, including buildings looted during the battle, is then summed:
			// cards by proto id, ichor and honor by resource id. Gold and wood were already
			// counted as buildings fell.
			Summary.AttackerWins = true;
			Summary.WinningBFID = Summary.Attacker.BFID;

			// Add Win
			ClaimedLootIds.Add(this.GeneratedBattle.WinId);

			// Add Tokens if this battle has any
			if (this.GeneratedBattle.TokenId != -1)
			{
				ClaimedLootIds.Add(this.GeneratedBattle.TokenId);
			}

			// Add Stars
			int i = 0;
			for (int j = 0; j < mStars.Length; j++)
			{
				if (mStars[j])
				{
					i++;
					if (this.GeneratedBattle.StarIds != null)
					{
						ClaimedLootIds.Add(GeneratedBattle.StarIds.GetOrDefault(i - 1, 0));
					}
				}
			}

			// Add Items
			foreach (var id in ClaimedLootIds)
			{
				List<RandomItemResult> loot;
				if (!this.GeneratedBattle.LootMap.TryGetValue(id, out loot))
				{
					continue;
				}

				foreach (var item in loot)
				{
					if (item.ProtoId != ProtoId.Null && item.ProtoId.Proto as ProtoCard != null)
					{
						if (Summary.RewardItemsEarned.ContainsKey(item.ProtoId))
						{
							Summary.RewardItemsEarned[item.ProtoId] += item.ItemQty;
						}
						else
						{
							Summary.RewardItemsEarned.Add(item.ProtoId, item.ItemQty);
						}
					}
					else
					{
						if (item.Type == ProtoRandomItem.ItemType.resource && item.ProtoAsResource.ResourceType == RTSResource.ichor)
						{
							var forwarding = item.ProtoAsResource.Id;
							if (Summary.RewardItemsEarned.ContainsKey(forwarding))
							{
								Summary.RewardItemsEarned[forwarding] += item.ItemQty;
							}
							else
							{
								Summary.RewardItemsEarned.Add(forwarding, item.ItemQty);
							}
						}

						if (item.Type == ProtoRandomItem.ItemType.resource && item.ProtoAsResource.ResourceType == RTSResource.honor)
						{
							var forwarding = item.ProtoAsResource.Id;
							if (Summary.RewardItemsEarned.ContainsKey(forwarding))
							{
								Summary.RewardItemsEarned[forwarding] += item.ItemQty;
							}
							else
							{
								Summary.RewardItemsEarned.Add(forwarding, item.ItemQty);
							}
						}
					}
				}
			}

			// Set star info
			Summary.TotalVictoryPoints = Map.StarConditions.Count;
			Summary.EarnedVictoryPoints = i;

			Summary.InitialXp = FixedPointNumber.Create(EVVONEX.Anvil.Anvil.BuilderSim.PlayerXp);

			// Xp scales with the square of the destroyed share: 6 of 10 buildings gives 0.36, so a
			// reward of 100 yields 36. Player xp never drops below one.
			FixedPointNumber bfidRatioSq = (FixedPointNumber)Summary.BuildingsDestroyed / (FixedPointNumber)Summary.InitialBuildingCount;
			bfidRatioSq = bfidRatioSq * bfidRatioSq;

			Summary.XpEarned = FixedPointNumber.Create(Map.GetPlayerXpReward(Summary.PreviousBestStar > 0)) * bfidRatioSq;

			if (Summary.XpEarned < FixedPointNumber.One)
			{
				Summary.XpEarned = FixedPointNumber.One;
			}

			Summary.GodXpEarned = FixedPointNumber.Create(Map.GetGodXPReward(Summary.PreviousBestStar > 0)) * bfidRatioSq;

			Summary.EndArmy = mAttackingArmy.Clone();

			this.UxEventBattleComplete(Summary, true, false, false);
			Dispose();
		}

		/// <summary>
		/// Fills the summary for a loss and reports the completed battle.
		/// </summary>
		private void DefenderWins()
		{
			Summary.WinningBFID = Summary.Defender.BFID;
			Summary.EndArmy = mAttackingArmy.Clone();
			Summary.TotalVictoryPoints = Map.StarConditions.Count;

			this.UxEventBattleComplete(Summary, false, false, false);
			Dispose();
		}

		/// <summary>
		/// Update the summary after each unit death
		/// </summary>
		/// <param name="unit"></param>
		private void UpdateSummaryForUnitDeath(RTSBattleObject unit) {
			// Stationary defender objects raise BuildingsDestroyed. Buildings are also counted by
			// type and release their loot, other units count as kills, and a myth-tagged defender
			// releases the titan reward when the loot map has one.
			if (unit.ContributesToVictoryPercent)
			{
				Summary.BuildingsDestroyed++;
			}

			if (unit.ProtoBuilding != null) {
				 Summary.DestroyedBuildings.Increment(unit.ProtoBuilding.Id, 1);
				 ClaimRewardItemsForBuilding(unit);
			} else if (unit.ProtoUnit != null) {
				if (unit.Team == Team.Defender) {
					// Check if we killed a titan!
					if (unit.ProtoUnit.Tags[ProtoUnitTag.Myth] && GeneratedBattle.LootMap.ContainsKey(GeneratedBattle.TitanKillId))
					{
						ClaimedLootIds.Add(this.GeneratedBattle.TitanKillId);
						this.UxEventRewardItemsReleased(unit.InstanceID, this.GeneratedBattle.LootMap[this.GeneratedBattle.TitanKillId][0]);
					}
				}

				 Summary.KilledEnemyUnits.Increment(unit.ProtoUnit.Id, 1);
			}
		}

		public void ReturnFromScouting()
		{
			HandleEndOfScouting(false);
		}

		/// <summary>
		/// Ends a scouting visit with neither side winning; the event carries findNewOpponent.
		/// </summary>
		public void HandleEndOfScouting(bool findNewOpponent = false)
		{
			IsBattleRunning = false;
			SimEndReached = true;
			Summary.EndArmy = mAttackingArmy.Clone();

			this.UxEventBattleComplete(Summary, false, true, findNewOpponent);
			Dispose();
		}

		#endregion

		/// <summary>
		/// Clears timed modifiers before the base disposal.
		/// </summary>
		public override void Dispose()
		{
			DisposeTemporaryUnitModifiers();
			base.Dispose();
		}

		/// <summary>
		/// Tears the sim down for good: destroys units, clears lists, disposes attacker god
		/// abilities, resets unit groups, and drops tables and queues, so no update may run
		/// afterwards.
		/// </summary>
		public void Destroy()
		{
			DisposeTemporaryUnitModifiers();

			foreach (RTSBattleObject obj in ActiveUnits)
			{
				obj.Destroy();
			}
			Units.Clear();

			foreach (RTSAbility ability in AttackerGodAbilities)
			{
				ability.Dispose();
			}
			AttackerGodAbilities.Clear();

			if (UnitGroups != null)
			{
				foreach (RTSUnitGroup unitGroup in UnitGroups)
				{
					unitGroup.Reset();
				}
				UnitGroups = null;
			}

			InstanceTable = null;

			mPendingAttacks = null;
			if (Grid != null)
			{
				Grid.Dispose();
			}
		}
	}
}
