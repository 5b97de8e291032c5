/*
 * Tracks quest progress for a builder simulation, moving each quest id between inactive, active,
 * ready-for-claim and completed lists, and applying the UI locks, deck changes, spawns and rewards
 * that quest protos attach to activation and completion. RecreateInactiveQuestList builds the
 * candidate lists from loaded proto data, and CheckForQuestsToActivate starts quests whose parent,
 * prerequisites and requirement node are met. Events and periodic ticks feed the active instances,
 * and UpdateActiveQuests hands finished ones to CompleteQuest, which itself re-runs the completion
 * and activation passes. Quests shown in the viewer wait in mQuestsReadyForClaim until
 * ClaimQuestReward grants their rewards, while manager-activated quests run one at a time in a
 * separate grind slot. Save and Load write a versioned binary record, and PostDeserialize must
 * follow Load to reattach the simulation and rebuild the lists that are not saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS {
  /// <summary>
  /// Load overwrites the persisted fields below, so a new persisted field needs a write at the end
  /// of Save, a version-guarded read at the end of Load and a higher cVersion.
  /// </summary>
  public sealed class QuestManager : IRegisteredSerializable {
    #region Internal types
    /// <summary>
    /// Pairs a grind quest instance with a flag that is set once the quest finishes; the entry
    /// stays in mGrindQuests, and keeps occupying the grind slot, until ClaimQuestReward removes
    /// it.
    /// </summary>
    private class GrindQuestData {
      public QuestInstance mQuest;
      public bool mComplete;      //This quest has completed and awaits checking in the UI
    }
    #endregion

    #region Internal variables

    public RTSBuilderSim mSimulation;
    /// <summary>
    /// Running regular quests in activation order. CompleteQuest removes them, and failure or the
    /// closing of a required dialog sends their ids back to mInactiveQuestIds.
    /// </summary>
    private List<QuestInstance> mActiveQuests = new List<QuestInstance>();
    /// <summary>
    /// Viewer quests that have finished but whose rewards are not granted yet; ClaimQuestReward
    /// takes them out and records them according to their limit type.
    /// </summary>
    private List<QuestInstance> mQuestsReadyForClaim = new List<QuestInstance>();
    /// <summary>
    /// Ids of finished quests. Daily quests stay here until the day changes, and subquests are
    /// folded in here when their parent completes.
    /// </summary>
    private List<ProtoId> mCompletedQuestIds; //Used to be a dictionary of int count. Since we need to handle quest unlocking, made it into a list now.
    /// <summary>
    /// Ids of finished subquests; they move to mCompletedQuestIds or mInactiveQuestIds when the
    /// parent completes or fails, and ResetSubQuestProgress empties the list.
    /// </summary>
    private List<ProtoId> mCompletedSubQuestIds; //Used to be a list of ints. Changed so we can load data from the Web db
    /// <summary>
    /// Ids of completed quests whose proto sets SuggestGameFeedOnCompletion; appended on
    /// completion, saved, and pruned in this class only by PostDeserialize.
    /// </summary>
    public List<ProtoId> mSuggestGameFeeds = new List<ProtoId>();
    /// <summary>
    /// Upper bound on tracked grind quests. A finished but unclaimed grind quest still counts, so
    /// with a value of 1 no new grind quest starts until the previous one is claimed.
    /// </summary>
    private const int NUM_ACTIVE_GRIND_QUESTS = 1;

    // extra transient UX properties
    public bool CitizensDisabled;
    /// <summary>
    /// Set to the current god's id when a quest with CompleteFTUEOnCompletion finishes, before
    /// GodManager is reset.
    /// </summary>
    public ProtoId ChosenFTUEGod = ProtoId.Null;

    /// <summary>
    /// Not saved: RecreateInactiveQuestList derives it from all loaded quest protos minus
    /// completed, active and ready-for-claim ones, and activation, failure and unlimited completion
    /// then move ids in and out.
    /// </summary>
    private List<ProtoId> mInactiveQuestIds;
    /// <summary>
    /// Ids of ManagerActivated protos that are not completed. Unlike inactive ids, these stay after
    /// activation, so a grind quest can be picked again once its slot is freed.
    /// </summary>
    private List<ProtoId> mGrindQuestIds;

    // extra transient quest properties
    private List<string> mDisabledButtons;
    /// <summary>
    /// Names hidden by a quest's HideUI lists and shown again by its ShowUI lists; IsButtonHidden
    /// compares the plain name, and there is no "*" wildcard as there is for disabled buttons.
    /// </summary>
    private List<string> mHiddenButtons;
    /// <summary>
    /// Building family names blocked by quest effects; a "*" in an enable list clears them all, and
    /// FTUE completion empties the list.
    /// </summary>
    private List<string> mDisabledBuildingFamilies;
    /// <summary>
    /// Each input lock is set by a quest's Disable flag and cleared by its Enable flag, with Enable
    /// winning when both are set; the locks are saved and exposed through the read-only properties
    /// further down.
    /// </summary>
    private bool mLongTapDisabled;
    private bool mDisableBuildingMovement;
    private bool mDisableWorldNodeClick;
    private bool mDisableFogClick;
    private bool mDisableClickHomeOnWorldMap;
    private bool mDisableDeselection;
    private bool mDisableCameraMovement;
    private bool mDisableGameFeed;
    /// <summary>
    /// Raised by a quest with TempleSetVisibleOnActivation and not cleared by any quest effect;
    /// ShouldTempleBeVisible also turns true once the FTUE is complete.
    /// </summary>
    public bool mFTUETempleVisible;
    /// <summary>
    /// Ids of UX logic nodes already passed; cleared on session restart and saved, with a change of
    /// stored format at version 13.
    /// </summary>
    public HashSet<int> mUXLogicNodePassed = new HashSet<int>();

    /// <summary>
    /// Set when a quest with CompleteFTUEOnCompletion finishes, or derived from a named quest's
    /// completion when an old save is loaded.
    /// </summary>
    public bool IsFTUEComplete;

    /// <summary>
    /// Day of the year (1 to 366) of the last daily reset; the starting value -1 makes the first
    /// CheckForQuestsToActivate treat the day as new.
    /// </summary>
    public int mDailyQuestDay = -1;
    /// <summary>
    /// Ids of daily quests completed since mDailyQuestDay; on a day change they move from
    /// mCompletedQuestIds back to mInactiveQuestIds, so they can run again.
    /// </summary>
    public HashSet<ProtoId> mDailyQuestsCompleted = new HashSet<ProtoId>();

    /// <summary>
    /// Live grind quests, at most NUM_ACTIVE_GRIND_QUESTS. Save does not write this list, so after
    /// a load it starts empty and the next activation pass picks a new grind quest.
    /// </summary>
    private List<GrindQuestData> mGrindQuests = new List<GrindQuestData>();

    /// <summary>
    /// Set by OnSessionRestart and cleared at the end of UpdateActiveQuests, so it holds only until
    /// the first completion check of a session; it is also saved.
    /// </summary>
    public bool mFirstUpdateOfSession = false;
    /// <summary>
    /// Scratch lists kept as fields and cleared on each use instead of reallocated; the activation
    /// list is shared with the nested call inside CheckForQuestsToActivate.
    /// </summary>
    private List<ProtoQuest> mCheckForQuestsToActivateWorkingMemory;
    private List<ProtoQuest> mWorkingMemory;

    /// <summary>
    /// Battle map name from the last activated quest that assigns one; an empty assignment keeps
    /// the previous value, and the same holds for TipOfTheDay.
    /// </summary>
    public string FTUEBattleMap = string.Empty;

    public string TipOfTheDay = string.Empty;

    #endregion

    #region Constants

    /// <summary>
    /// Save writes this first and Load passes it to ReadVersion; every numbered block in Load is
    /// gated on the stored version, so appending a field means raising this value.
    /// </summary>
    private const ushort cVersion = 21;
    /// <summary>
    /// Checked at run time by both LogServer overloads, which return at once when it is false.
    /// </summary>
    public static bool ServerLoggingEnabled = true;

    #endregion

    #region Constructors

    // Parameterless consturctor used by Serializer
    public QuestManager() {
    }

    public QuestManager(RTSBuilderSim sim) {
      mSimulation = sim;

      mCompletedQuestIds = new List<ProtoId>();
      mHiddenButtons = new List<string>();
      mDisabledButtons = new List<string>();
      mCompletedSubQuestIds = new List<ProtoId>();

      mDisabledBuildingFamilies = new List<string>();

      mDisableBuildingMovement = false;
      mDisableDeselection = false;
      mDisableCameraMovement = false;
      mDisableFogClick = false;
      mDisableWorldNodeClick = false;
      mDisableClickHomeOnWorldMap = false;
      mDisableGameFeed = false;

      RecreateInactiveQuestList();
    }

    #endregion

    #region Serialization

    /// <summary>
    /// Calls to these methods are compiled in only when UNITY_EDITOR or SERVER_WRAPPER is defined.
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("SERVER_WRAPPER")]
    static void LogServer(string format, params object[] args) {
      if (ServerLoggingEnabled == false)
        return;
    }
    [Conditional("UNITY_EDITOR"), Conditional("SERVER_WRAPPER")]
    static void LogServer(string message) {
      if (ServerLoggingEnabled == false)
        return;
    }

    /// <summary>
    /// Read-only views of the input locks; in this class only quest activation, quest completion,
    /// FTUE completion and Load write the backing fields.
    /// </summary>
    public bool LongTapDisabled => mLongTapDisabled;
    public bool DisableBuildingMovement => mDisableBuildingMovement;
    public bool DisableWorldNodeClick => mDisableWorldNodeClick;
    public bool DisableFogClick => mDisableFogClick;
    public bool DisableClickHomeOnWorldMap => mDisableClickHomeOnWorldMap;
    public bool DisableDeselection => mDisableDeselection;
    public bool DisableCameraMovement => mDisableCameraMovement;
    public bool DisableGameFeed => mDisableGameFeed;

    /// <summary>
    /// True as soon as either a quest has revealed the temple or the FTUE is complete.
    /// </summary>
    public bool ShouldTempleBeVisible() {
      return (mFTUETempleVisible || IsFTUEComplete);
    }

    /// <summary>
    /// Must run after Load, because Load leaves mSimulation unset and mInactiveQuestIds and
    /// mGrindQuestIds unbuilt. Any sim that is not an RTSBuilderSim asserts and leaves mSimulation
    /// null.
    /// </summary>
    public void PostDeserialize(RTSSimulation sim) {
      mSimulation = sim as RTSBuilderSim;
      if (mSimulation == null) {
        BFDebug.Assert("mSimulation == null");
      }

      // The lists are pruned before the rebuild below, because RecreateInactiveQuestList reads
      // Proto.Id on every active and ready-for-claim instance.
      mCompletedQuestIds.RemoveEntriesWithNullProto();
      mCompletedSubQuestIds.RemoveEntriesWithNullProto();
      mActiveQuests.RemoveEntriesWithNullProto();
      mQuestsReadyForClaim.RemoveEntriesWithNullProto();
      mSuggestGameFeeds.RemoveEntriesWithNullProto();

      // Each active instance is pointed at the restored sim before any update touches it.
      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        mActiveQuests[i].Sim = mSimulation;
      }

      RecreateInactiveQuestList();
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Runs at session start: it flags the first update, forgets the passed UX nodes and drops
    /// subquest progress, so subquests start again from their parents.
    /// </summary>
    public void OnSessionRestart() {
      mFirstUpdateOfSession = true;

      ResestTransientUXData();
      ResetSubQuestProgress();
    }

    private void ResestTransientUXData() {
      mUXLogicNodePassed.Clear();
    }

    /// <summary>
    /// Removes every active subquest. When a removed subquest is optional, its active parent counts
    /// as finished and leaves the active list too. Example: active parent P with optional child C
    /// gives C removed and P completed; with a non-optional child, only the child goes and P stays
    /// active so it can start the child again. Parents closed this way bypass CompleteQuest, so no
    /// completion effects or rewards apply.
    /// </summary>
    public void ResetSubQuestProgress() {
      HashSet<ProtoId> optional_parents = new HashSet<ProtoId>();
      // The loop runs backward so that RemoveAt does not shift entries that are still to be
      // visited.
      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        if (mActiveQuests[i].Proto.ParentQuestId.IsNotNull) {
          //subquests cannot outlive their parents
          if (mActiveQuests[i].Proto.Optional)
            optional_parents.Add(mActiveQuests[i].Proto.ParentQuestId);

          mActiveQuests.RemoveAt(i);
        }
      }

      if (optional_parents.Count > 0) {
        for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
          if (optional_parents.Contains(mActiveQuests[i].Proto.Id)) {
            mCompletedQuestIds.Add(mActiveQuests[i].Proto.Id);

            mActiveQuests.RemoveAt(i);
          }
        }
      }

      // Clearing and rebuilding after the completed list has grown keeps parents closed above from
      // being offered again.
      mCompletedSubQuestIds.Clear();
      RecreateInactiveQuestList();
      RunUpdates();
    }

    /// <summary>
    /// Running activation after completion makes sure there is at least one activation pass, even
    /// when nothing completed.
    /// </summary>
    public void RunUpdates() {
      //run updates to bring our quest list into a consistent state
      UpdateActiveQuests();
      CheckForQuestsToActivate();
    }

    /// <summary>
    /// Searches only mActiveQuests, comparing proto references; returns null for a null id and for
    /// quests that are ready for claim, completed or tracked as grind quests.
    /// </summary>
    public QuestInstance GetInstance(ProtoId questId) {
      if (questId.IsNull) {
        return null;
      }

      ProtoQuest proto = questId.Proto as ProtoQuest;

      foreach (QuestInstance instance in mActiveQuests) {
        if (instance.Proto == proto) {
          return instance;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns the first active instance whose proto name matches exactly, or null.
    /// </summary>
    public QuestInstance GetInstance(string name) {
      foreach (QuestInstance instance in mActiveQuests) {
        if (instance.Proto.Name == name) {
          return instance;
        }
      }
      return null;
    }

    /// <summary>
    /// Recreate the inactive quest list.
    /// </summary>
    public void RecreateInactiveQuestList() {
      // Rebuilds from scratch: every loaded quest proto not in mCompletedQuestIds goes to the
      // grind list if ManagerActivated and to the inactive list otherwise, and active and
      // ready-for-claim ids are then removed. Completed subquest ids are not excluded here.
      mInactiveQuestIds = new List<ProtoId>();
      mGrindQuestIds = new List<ProtoId>();

      // Null lists are recreated so that a manager built by the parameterless constructor can
      // still rebuild; only the completed-quest case asserts.
      if (mCompletedQuestIds == null) {
        BFDebug.Assert("QuestError: mCompletedQuestIds is null");
        mCompletedQuestIds = new List<ProtoId>();
      }
      if (mCompletedSubQuestIds == null) {
        mCompletedSubQuestIds = new List<ProtoId>();
      }

      foreach (ProtoQuest protoQuest in RTSData.LoadedData.GetProtoInstances<ProtoQuest>()) {
        if (protoQuest == null) {
          BFDebug.Assert("QuestError: protoQuest is null");
          continue;
        }

        if (mCompletedQuestIds.Contains(protoQuest.Id)) {
          continue;
        }
        
        if(protoQuest.ManagerActivated) {
          mGrindQuestIds.Add(protoQuest.Id);
        }
        else {
          mInactiveQuestIds.Add(protoQuest.Id);
        }                
      }

      // If a quest is currently active, it shouldn't be show in our list
      foreach (QuestInstance activeQuest in mActiveQuests) {
        // Active ids are removed so that CheckForQuestsToActivate cannot start a second instance
        // of a quest that is already running.
        if (activeQuest == null) {
          BFDebug.Assert("QuestError: activeQuest is null");
          continue;
        }
        if (activeQuest.Proto == null) {
          BFDebug.Assert("QuestError: activeQuest.Proto is null");
          continue;
        }
        if (activeQuest.Proto.Id == ProtoId.Null) {
          BFDebug.Assert("QuestError: activeQuest.Proto.Id is null");
          continue;
        }

        mInactiveQuestIds.Remove(activeQuest.Proto.Id);
      }

      // Ready-for-claim ids are removed too, so a finished viewer quest does not restart before
      // ClaimQuestReward applies its limit type.
      foreach (QuestInstance readyQuest in mQuestsReadyForClaim) {
        if (readyQuest == null) {
          BFDebug.Assert("QuestError: readyQuest is null");
          continue;
        }
        if (readyQuest.Proto == null) {
          BFDebug.Assert("QuestError: readyQuest.Proto is null");
          continue;
        }
        if (readyQuest.Proto.Id == ProtoId.Null) {
          BFDebug.Assert("QuestError: readyQuest.Proto.Id is null");
          continue;
        }

        mInactiveQuestIds.Remove(readyQuest.Proto.Id);
      }
          
    }

    /// <summary>
    /// Returns true if the quest has been completed before, false otherwise
    /// </summary>
    public bool IsQuestCompleted(string name) {
      // An unknown name counts as not completed.
      ProtoQuest quest = RTSData.LoadedData.GetProtoObject<ProtoQuest>(name, true);
      if (quest == null) {
        return false;
      }

      return IsQuestCompleted(quest.Id);
    }

    /// <summary>
    /// Returns true if the quest has been completed before, false otherwise
    /// </summary>
    public bool IsQuestCompleted(ProtoId questId) {
      
      // A null id is never completed. Otherwise both completed lists are searched with
      // ProtoId.Comparer, so a finished subquest also counts as completed.
      if (questId.IsNull) {
        return false;
      }

      //Completed Progress
      if (mCompletedQuestIds.Contains(questId, ProtoId.Comparer)) {
        return true;
      }

      if (mCompletedSubQuestIds.Contains(questId, ProtoId.Comparer)) {
        return true;
      }
      return false;
    }
       
    /// <summary>
    /// True when the FTUE flag is set, or when any completed quest is an FTUE quest other than the
    /// one named "ftue_setup"; having finished only that setup quest reports false.
    /// </summary>
    public bool AnyFTUEQuestsCompleted {
      get {
        if (IsFTUEComplete) {
          return true;
        }

        for (int i = 0; i < mCompletedQuestIds.Count; ++i) {
          ProtoQuest quest = mCompletedQuestIds[i].Proto as ProtoQuest;
          if (quest.IsFTUE && !quest.Name.Equals("ftue_setup")) {
            return true;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Checks in order: a parented quest's parent must be in mActiveQuests (a completed or
    /// claimable parent does not count), every required quest must be completed (an empty list
    /// passes), and last the optional activation node is evaluated against the builder sim with no
    /// instance.
    /// </summary>
    private bool QuestReadyToActivate(ProtoQuest protoQuest) {
      if (protoQuest.ParentQuestId.IsNotNull) {
        // parented quests cannot start until their parents have activated
        if (GetInstance(protoQuest.ParentQuestId) == null) {
          return false;
        }
      }

      // Check if any required quest has been completed
      foreach (ProtoId requiredQuestId in protoQuest.QuestIdsRequiredForActivation) {
        if (IsQuestCompleted(requiredQuestId) == false) {
          return false;
        }
      }

      if (protoQuest.ActivationRequirementsNode == null) { 
        return true;
      }

      return protoQuest.ActivationRequirementsNode.IsNodeComplete(mSimulation, null);
    }

    /// <summary>
    /// Completes the active instance of the quest that a feed type is tied to, then runs an
    /// activation pass for anything it unlocks.
    /// </summary>
    public void CompleteQuestForFeed(ProtoFeedType feedType) {
      if (feedType != null && feedType.ShowOnQuest.IsNotNull) {
        CompleteQuest(GetInstance((feedType.ShowOnQuest.Proto as ProtoQuest).Id));
        CheckForQuestsToActivate();
      }
    }

    /// <summary>
    /// Check if we can activate any inactive quest. Can be called manually but the sim/anvil will do automatically if needed.
    /// </summary>
    public void CheckForQuestsToActivate() {
      // The shared scratch list is created on first use and emptied otherwise.
      if (mCheckForQuestsToActivateWorkingMemory == null) {
        mCheckForQuestsToActivateWorkingMemory = new List<ProtoQuest>();
      }
      else {
        mCheckForQuestsToActivateWorkingMemory.Clear();
      }

      //reset the log-on dailies (by day rather than 24 hours)
      if (mSimulation.Now.DayOfYear != mDailyQuestDay) {
        //move quests over to inactive if they were daily quests that were completed yesterday or before
        for (int i = mCompletedQuestIds.Count - 1; i >= 0; --i) {
          // Example: with mDailyQuestDay 45 and today day 46, each daily id moves from
          // mCompletedQuestIds back to inactive; on day 45 nothing moves. The comparison uses
          // calendar day numbers, so the reset happens when the date changes, not 24 hours after
          // completion.
          if (mDailyQuestsCompleted.Contains(mCompletedQuestIds[i])) {
            mInactiveQuestIds.Add(mCompletedQuestIds[i]);
            mCompletedQuestIds.RemoveAt(i);
          }
        }

        // Recording the day and emptying the set makes the reset happen once per day.
        mDailyQuestDay = mSimulation.Now.DayOfYear;
        mDailyQuestsCompleted.Clear();
      }

      // Check through inactive quests...
      for (int i = 0; i < mInactiveQuestIds.Count; ++i) {
        // Candidates are collected before anything activates, because ActivateQuest removes ids
        // from mInactiveQuestIds, which would skip entries if it ran inside this loop.
        ProtoQuest protoQuest = mInactiveQuestIds[i].Proto as ProtoQuest;
        if (QuestReadyToActivate(protoQuest)) {
          mCheckForQuestsToActivateWorkingMemory.Add(protoQuest);
        }
      }
      // Activate any inactive quests that are ready
      for (int i = 0; i < mCheckForQuestsToActivateWorkingMemory.Count; ++i) {
        ProtoQuest protoQuest = mCheckForQuestsToActivateWorkingMemory[i];
        ActivateQuest(protoQuest);
      }

      // Some actions will cause quests to be completed. That then causes us to need to check for quests to activate again.
      // Repeat until we are done activating quests.
      if (mCheckForQuestsToActivateWorkingMemory.Count > 0) {
        // ActivateQuest takes each started quest out of mInactiveQuestIds, so later passes see
        // only quests still waiting, and a pass that starts none ends the recursion. The nested
        // call clears the shared working list; this works because this call's activation loop has
        // already finished.
        CheckForQuestsToActivate();
      }

      // Grind activation runs after every regular pass, nested ones included.
      CheckForGrindQuestsToActivate();
      mCheckForQuestsToActivateWorkingMemory.Clear();
    }

    //Grind quests are independent of FTUE, don't mark completed, and can be repeated
    private void CheckForGrindQuestsToActivate() {
      // Does nothing while the grind slot is full, including while a finished grind quest is still
      // waiting to be claimed.
      if (mGrindQuests.Count < NUM_ACTIVE_GRIND_QUESTS) {
        if (mWorkingMemory == null) {
          mWorkingMemory = new List<ProtoQuest>();
        }
        else {
          mWorkingMemory.Clear();
        }

        for(int i = 0; i < mGrindQuestIds.Count; ++i) {
          ProtoQuest quest = mGrindQuestIds[i].Proto as ProtoQuest;
          if(QuestReadyToActivate(quest)) {
            mWorkingMemory.Add(quest);
          }
        }

        while(mWorkingMemory.Count > 0 && mGrindQuests.Count < NUM_ACTIVE_GRIND_QUESTS) {
          // A ready grind quest is chosen at random, using an index into the working list drawn
          // from the sim's own random source; removing it afterward keeps it from being picked
          // twice if more than one slot is open.
          int quest_idx = mSimulation.Rand.Range(0, mWorkingMemory.Count);
          ProtoQuest quest = mWorkingMemory[quest_idx];
          if (quest != null) {
            ActivateGrindQuest(quest);
            mWorkingMemory.RemoveAt(quest_idx);
          }
        }
        mWorkingMemory.Clear();
      }
    }

    /// <summary>
    /// Activate the quest
    /// </summary>
    private void ActivateGrindQuest(ProtoQuest protoQuest) {
      // Grind quests only get an instance and OnActivation. None of the UI, deck, spawn or reward
      // effects of ActivateQuest run, and the instance is tracked in mGrindQuests rather than
      // mActiveQuests.
      QuestInstance instance = new QuestInstance(mSimulation, protoQuest);

      RTSSimulation activationSim = mSimulation;
      // In-battle quests activate against the battle sim when one exists, and against the builder
      // sim otherwise.
      if (protoQuest.InBattle && Anvil.Anvil.BattleSim != null) {
        activationSim = Anvil.Anvil.BattleSim;
      }      
      instance.OnActivation(activationSim);

      GrindQuestData data = new GrindQuestData();
      data.mQuest = instance;
      mGrindQuests.Add(data);
    }

    /// <summary>
    /// Activate the quest
    /// </summary>
    private void ActivateQuest(ProtoQuest protoQuest) {

      // Can't activ- this quest is already active
      if (mActiveQuests != null) {
        // A duplicate asserts and returns before any effect is applied, so its id stays in
        // mInactiveQuestIds.
        foreach (QuestInstance instance in mActiveQuests) {
          if (instance.Proto.Id == protoQuest.Id) {
            BFDebug.Assert("Quest already active: " + protoQuest.Name);
            return;
          }
        }
      }


      // The instance is built on the builder sim even when activationSim below turns out to be the
      // battle sim.
      QuestInstance newInstance = new QuestInstance(mSimulation, protoQuest);

      RTSSimulation activationSim = mSimulation;
      if (protoQuest.InBattle && Anvil.Anvil.BattleSim != null) {
        activationSim = Anvil.Anvil.BattleSim;
      }

      

      // UI, button and building lists are applied before the instance joins mActiveQuests, so the
      // quest's own restrictions are in place by the time OnActivation runs.
      ApplyUIVisibilityChanges(protoQuest.HideUIOnActivation, protoQuest.ShowUIOnActivation);
      ApplyButtonChanges(protoQuest.DisableButtonsOnActivation, protoQuest.EnableButtonsOnActivation);
      ApplyBuildingChanges(protoQuest.DisableBuildingsOnActivation, protoQuest.EnableBuildingsOnActivation);

      // Only a non-empty value overwrites, so quests without an assignment keep the previous map
      // and tip.
      if (protoQuest.AssignFTUEBattleOnActivation != string.Empty) {
        FTUEBattleMap = protoQuest.AssignFTUEBattleOnActivation;
      }

      if(protoQuest.SetTipOfTheDayOnActivation != string.Empty) {
        TipOfTheDay = protoQuest.SetTipOfTheDayOnActivation;
      }

      if(protoQuest.TempleSetVisibleOnActivation) {
        mFTUETempleVisible = true;
      }

      // For each pair the Enable flag is tested first, so a proto with both flags set enables;
      // with neither set, the current value stays.
      if (protoQuest.EnableCitizensOnActivation) {
        CitizensDisabled = false;
      } else if (protoQuest.DisableCitizensOnActivation) {
        CitizensDisabled = true;
      }

      if (protoQuest.EnableLongTapOnActivation) {
        mLongTapDisabled = false;
      }
      else if (protoQuest.DisableLongTapOnActivation) {
        mLongTapDisabled = true;
      }

      if (protoQuest.EnableBuildingMovementOnActivation) {
        mDisableBuildingMovement = false;
      } else if (protoQuest.DisableBuildingMovementOnActivation) {
        mDisableBuildingMovement = true;
      }

      if (protoQuest.EnableDeselectionOnActivation) {
        mDisableDeselection = false;
      } else if (protoQuest.DisableDeselectionOnActivation) {
        mDisableDeselection = true;
      }

      if (protoQuest.EnableCameraMovementOnActivation) {
        mDisableCameraMovement = false;
      } else if (protoQuest.DisableCameraMovementOnActivation) {
        mDisableCameraMovement = true;
      }

      if (protoQuest.EnableFogClickOnActivation) {
        mDisableFogClick = false;
      } else if (protoQuest.DisableFogClickOnActivation) {
        mDisableFogClick = true;
      }

      if (protoQuest.EnableWorldNodeClickOnActivation) {
        mDisableWorldNodeClick = false;
      } else if (protoQuest.DisableWorldNodeClickOnActivation) {
        mDisableWorldNodeClick = true;
      }

      if (protoQuest.EnableHomeOnOdysseyClickOnActivation) {
        mDisableClickHomeOnWorldMap = false;
      } else if (protoQuest.DisableHomeOnOdysseyClickOnActivation) {
        mDisableClickHomeOnWorldMap = true;
      }

      if (protoQuest.EnableGameFeedOnActivation) {
        mDisableGameFeed = false;
      } else if (protoQuest.DisableGameFeedOnActivation) {
        mDisableGameFeed = true;
      }

      // Raised on activationSim, so an in-battle quest sends the free-offer event to the battle
      // sim.
      if (protoQuest.PandoraFreeOfferOnActivation) {
        RTSBuilderEvents.SimEventPandoraFreeOffer(activationSim);
      }

      // Spawns only when activationSim is a builder sim, the id resolves to a building, and
      // GetAmbientPosition reports success after writing a position into spawn_pos.
      if(protoQuest.AmbientSpawnOnActivationId.IsNotNull) {
        RTSBuilderSim builder_sim = activationSim as RTSBuilderSim;
        if(builder_sim != null) {
          ProtoBuilding building = protoQuest.AmbientSpawnOnActivationId.Proto as ProtoBuilding;
          if(building != null) {
            FVector2 spawn_pos = FVector2.Zero;
            if(builder_sim.GetAmbientPosition(building, ref spawn_pos)) {
              builder_sim.FillBuilding(new RuntimeCardReference(building.Id, 1, 1), spawn_pos);
            }
          }
        }
      }

      // Activation rewards go to the builder sim, are announced through the granted-items event,
      // and every card they produce is logged as a quest reward under one event id.
      if (newInstance.RewardsToGrantOnActivation != null && newInstance.RewardsToGrantOnActivation.Count > 0) {
        List<RandomItemResult> resultsWithId = null;
        resultsWithId = new List<RandomItemResult>();

        foreach (RandomItemResult result in newInstance.RewardsToGrantOnActivation) {
          mSimulation.GrantItem(result, ref resultsWithId, default(FVector2), false);
        }
        RTSBuilderEvents.SimEventPandorasBoxItemsGranted(mSimulation, newInstance.RewardsToGrantOnActivation, ProtoId.Null);
        List<RTSCardInstanceData> cards = mSimulation.GetCardResult(resultsWithId);
        if (cards.Count > 0) {
          // Milliseconds since the Unix epoch divided by 1000 gives whole seconds; for example
          // 1700000123456 ms becomes 1700000123, shared by every card logged in this batch.
          long eventId = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;
          foreach (RTSCardInstanceData crd in cards) {
            StatsTracking.LogBFECardGain(crd, eventId, StatsTracking.transactionType.QuestReward, newInstance);
          }
        }
      }



      // Emptying the deck is followed by reassigning abilities and recounting cards, so the
      // derived deck data matches the cleared deck.
      if (newInstance.Proto.ClearDeckOnActivation) {
        RTSBuilderSim bsim = mSimulation;
        bsim.Army.BattleDeck.Clear();
        bsim.Army.AssignBattleAbilities(bsim.CardManager);
        bsim.Army.UpdateDeckCardCounts(bsim, false);
      }

      // Rebuilds the deck from card names. Each name that loads as a ProtoCard takes the first
      // inventory card with that proto and puts its inventory index into the first deck slot
      // holding -1. Unknown names, cards not in the inventory and a deck with no -1 slot are
      // skipped.
      if(newInstance.Proto.SetDeckOnActivation.Count > 0) {
        RTSBuilderSim bsim = mSimulation;
        bsim.Army.BattleDeck.Clear();
        bsim.Army.AssignBattleAbilities(bsim.CardManager);

        foreach(string card_name in newInstance.Proto.SetDeckOnActivation) {
          ProtoCard card = RTSData.LoadedData.GetProtoObject<ProtoCard>(card_name, false);
          if(card == null) {
            continue;
          }

          foreach(KeyValuePair<int, RTSCardInstanceData> ci in bsim.CardManager.CardInventory) {
            if(ci.Value.Proto == card) {
              for(int bd = 0; bd < bsim.Army.BattleDeck.Count; ++bd) {
                if(bsim.Army.BattleDeck[bd] == -1) {
                  bsim.Army.BattleDeck[bd] = ci.Value.mInventoryIdx;
                  break;
                }
              }
              break;
            }
          }
        }

        // Abilities and counts are refreshed again once the slots are filled.
        bsim.Army.AssignBattleAbilities(bsim.CardManager);
        bsim.Army.UpdateDeckCardCounts(bsim, false);
      }

      // Runs after any clear or set above, so it fills whatever slots those left empty.
      if(newInstance.Proto.AutoFillDeckOnActivation) {
        RTSBuilderSim bsim = mSimulation;
        bsim.Army.FillEmptyDeckSlots(bsim.CardManager);
      }

      // The quest joins the active list and leaves the inactive list only after all effects above
      // have been applied.
      mActiveQuests.Add(newInstance);
      mInactiveQuestIds.Remove(protoQuest.Id);

      // An AI battle is requested only when the definition has a non-empty name, and the event
      // carries this quest's id.
      if (newInstance.Proto.PerformAIBattleOnActivation != null
      && !string.IsNullOrEmpty(newInstance.Proto.PerformAIBattleOnActivation.Name)) {
        RTSBuilderEvents.SimEventTriggerAIBattle(activationSim, newInstance.Proto.Id);
      }

      // The PVE battle name is stored on the sim only when activationSim is a builder sim.
      if(newInstance.Proto.PerformPveBattleOnActivation != null
      && !string.IsNullOrEmpty(newInstance.Proto.PerformPveBattleOnActivation.Name)) {
        RTSBuilderSim bsim = activationSim as RTSBuilderSim;
        if(bsim != null) {
          bsim.PVEFTUEBattle = newInstance.Proto.PerformPveBattleOnActivation.Name;
        }
      }

      // OnActivation comes last, after the instance is already in mActiveQuests.
      newInstance.OnActivation(activationSim);
    }

    /// <summary>
    /// Get's the first active FTUE quest
    /// </summary>
    public QuestInstance GetFirstActiveFtueQuest() {
      // Returns the earliest activated FTUE quest still in mActiveQuests, or null.
      if (mActiveQuests != null) {
        foreach (QuestInstance instance in mActiveQuests) {
          if (instance.Proto.IsFTUE)
            return instance;
        }
      }
      return null;
    }

    /// <summary>
    /// Fill the passed list with the current active FTUE Quests
    /// </summary>
    /// <param name="list">List to populate</param>
    /// <returns></returns>
    public List<QuestInstance> GetActiveFtueQuests(ref List<QuestInstance> list) {
      // A caller's list is reused after clearing, while null allocates a new one; the result comes
      // back both through the ref and as the return value.
      if (list == null) {
        list = new List<QuestInstance>();
      }
      else {
        list.Clear();
      }

      if (mActiveQuests != null) {
        foreach (QuestInstance instance in mActiveQuests) {
          if (instance.Proto.IsFTUE)
            list.Add(instance);
        }
      }

      return list;
    }

    /// <summary>
    /// Active counts only regular quests visible in the viewer, and ready counts every
    /// ready-for-claim quest; grind quests add to ready when complete and to active otherwise,
    /// without the viewer check.
    /// </summary>
    public void GetVisualQuestCounts(out int numActiveQuests, out int numReadyQuests) {
      numActiveQuests = 0;

      foreach (var quest in mActiveQuests) {
        if (quest.Proto.DisplayInQuestViewer == false)
          continue;
        numActiveQuests++;
      }
      numReadyQuests = mQuestsReadyForClaim.Count;

      foreach(var quest in mGrindQuests) {
        if(quest.mComplete == true)
          numReadyQuests++;
        else
          numActiveQuests++;
      }
    }

    /// <summary>
    /// Fills the passed list with the current active quests ready for claim
    /// </summary>
    public List<QuestInstance> GetClaimableQuestsForViewer(ref List<QuestInstance> quests) {
      // Copies all claimable quests, whether or not they are shown in the viewer.
      if (quests == null) {
        quests = new List<QuestInstance>();
      }
      else {
        quests.Clear();
      }

      quests.AddRange(mQuestsReadyForClaim);

      return quests;
    }

    /// <summary>
    /// Fills the passed list with the current active battles
    /// </summary>
    public List<QuestInstance> GetActiveQuestsForViewer(ref List<QuestInstance> quests) {
      // Unlike the counts, a finished grind quest is still listed here as long as it is
      // viewer-visible.
      if (quests == null) {
        quests = new List<QuestInstance>(); ;
      }
      else {
        quests.Clear();
      }
      foreach(var quest in mActiveQuests) {
        if(quest.Proto.DisplayInQuestViewer == true)
          quests.Add(quest);
      }
      foreach(var quest in mGrindQuests) {
        if(quest.mQuest.Proto.DisplayInQuestViewer == true)
          quests.Add(quest.mQuest);
      }

      //sort by weight, using simple bubble sort because we expect only a few entries
      for(int i = 0; i < quests.Count; ++i) {
        // Each pass finds the highest weight from i onward (a missing QuestDetails counts as 0)
        // and swaps that entry into i, giving descending order. Example: weights 2,5,5,1 become
        // 5,2,5,1 and then 5,5,2,1. Ties keep the first one found because the comparison is
        // strict.
        int greatest = int.MinValue;
        int swap = i;
        for(int j = i; j < quests.Count; ++j) {
          int weight = quests[j].Proto.QuestDetails != null ? quests[j].Proto.QuestDetails.Weight : 0;
          if (weight > greatest) {
            greatest = weight;
            swap = j;
          }
        }
        QuestInstance temp = quests[i];
        quests[i] = quests[swap];
        quests[swap] = temp;
      }

      return quests;
    }

    /// <summary>
    /// Lists every regular and grind quest regardless of viewer visibility, in the same weight
    /// order as GetActiveQuestsForViewer.
    /// </summary>
    public List<QuestInstance> GetActiveQuests(ref List<QuestInstance> quests) {
      if (quests == null) {
        quests = new List<QuestInstance>(); ;
      }
      else {
        quests.Clear();
      }
      foreach (var quest in mActiveQuests) {
        quests.Add(quest);
      }
      foreach (var quest in mGrindQuests) {
        quests.Add(quest.mQuest);
      }

      //sort by weight, using simple bubble sort because we expect only a few entries
      for (int i = 0; i < quests.Count; ++i) {
        int greatest = int.MinValue;
        int swap = i;
        for (int j = i; j < quests.Count; ++j) {
          int weight = quests[j].Proto.QuestDetails != null ? quests[j].Proto.QuestDetails.Weight : 0;
          if (weight > greatest) {
            greatest = weight;
            swap = j;
          }
        }
        var temp = quests[i];
        quests[i] = quests[swap];
        quests[swap] = temp;
      }

      return quests;
    }

    public List<ProtoQuest> GetInactiveQuestProtos(ref List<ProtoQuest> quests) {
      if (quests == null) {
        quests = new List<ProtoQuest>(); ;
      }
      else {
        quests.Clear();
      }
      // Each inactive id is resolved to its ProtoQuest in list order.
      foreach(var quest in mInactiveQuestIds) {
        quests.Add(quest.Proto as ProtoQuest);
      }
      return quests;
    }

    /// <summary>
    /// A regular quest counts as long as it is in mActiveQuests; a grind quest counts only until it
    /// is marked complete.
    /// </summary>
    public bool IsQuestActive(ProtoId questProtoId) {
      for (int i = 0; i < mActiveQuests.Count; ++i) {
        if (mActiveQuests[i].Proto.Id == questProtoId) {
          return true;
        }
      }

      foreach (var grind in mGrindQuests) {
        if (grind.mQuest.Proto.Id == questProtoId && !grind.mComplete) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Also returns instances waiting in mQuestsReadyForClaim, so a finished viewer quest is still
    /// found here.
    /// </summary>
    public QuestInstance GetActiveQuestInstanceFromProto(ProtoId questProtoId) {
      foreach (var quest in mActiveQuests) {
        if (quest.Proto.Id == questProtoId) {
          return quest;
        }
      }

      foreach(var quest in mQuestsReadyForClaim) {
        if(quest.Proto.Id == questProtoId) {
          return quest;
        }
      }

      return null;
    }

    /// <summary>
    /// Search order is active quests, then completed quests, then completed subquests, and the
    /// first definition found wins.
    /// </summary>
    public AIBattleDefinition GetAIBattleDefinition(string name) {
      if (mActiveQuests != null) {
        foreach (var quest in mActiveQuests) {
          var definition = quest.Proto.GetAIBattleDefinition(name);
          if (definition != null) {
            return definition;
          }
        }
      }
      if (mCompletedQuestIds != null) {
        foreach (var quest_id in mCompletedQuestIds) {
          var quest = quest_id.Proto as ProtoQuest;
          if (quest == null)
            continue;

          var definition = quest.GetAIBattleDefinition(name);
          if (definition != null) {
            return definition;
          }
        }
      }
      if (mCompletedSubQuestIds != null) {
        foreach (var quest_id in mCompletedSubQuestIds) {
          var quest = quest_id.Proto as ProtoQuest;
          if (quest == null)
            continue;

          var definition = quest.GetAIBattleDefinition(name);
          if (definition != null) {
            return definition;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Only active quests are searched, unlike GetAIBattleDefinition.
    /// </summary>
    public PveBattleDefinition GetPveBattleDefinitionForActiveQuest(string name) {
      if(mActiveQuests != null) {
        foreach(var quest in mActiveQuests) {
          var definition = quest.Proto.GetPveBattleDefinition(name);
          if(definition != null) {
            return definition;
          }
        }
      }
      return null;
    }

    public string DumpQuestInfo(bool debug_output) {
      // Builds a plain-text listing grouped by category (FTUE, JITFTUE, viewer, game feed) and
      // state; a quest can appear under several headings.
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append("Completed FTUE Quests:\n");
      foreach (var quest_id in mCompletedQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (!quest.IsFTUE)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      sb.Append("Completed FTUE Sub Quests:\n");
      foreach (var quest_id in mCompletedSubQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (!quest.IsFTUE)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      sb.Append("Active FTUE Quests:\n");
      foreach (var quest_instance in mActiveQuests) {
        ProtoQuest quest = quest_instance.Proto;
        if (!quest.IsFTUE)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      sb.Append("Inactive FTUE Quests:\n");
      foreach (var quest_id in mInactiveQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (!quest.IsFTUE)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      sb.Append("\n");

      sb.Append("Active JITFTUE Quests:\n");
      foreach (var quest_instance in mActiveQuests) {
        ProtoQuest quest = quest_instance.Proto;
        if (!quest.IsJitftue)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      sb.Append("\n");

      sb.Append("Inactive JITFTUE Quests:\n");
      foreach (var quest_id in mInactiveQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (!quest.IsJitftue)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      sb.Append("Completed JITFTUE Quests:\n");
      foreach (var quest_id in mCompletedQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (!quest.IsJitftue)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }


      sb.Append("\n");
      sb.Append("Completed Viewer Quests:\n");
      foreach (var quest_id in mCompletedQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (!quest.DisplayInQuestViewer)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }
      sb.Append("Active Viewer Quests:\n");
      foreach (var quest_instance in mActiveQuests) {
        ProtoQuest quest = quest_instance.Proto;
        if (!quest.DisplayInQuestViewer)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }
      sb.Append("Viewer Quests Ready For Claim:\n");
      foreach (var quest_instance in mQuestsReadyForClaim) {
        ProtoQuest quest = quest_instance.Proto;
        if (!quest.DisplayInQuestViewer)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }
      sb.Append("Inactive Viewer Quests:\n");
      foreach (var quest_id in mInactiveQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (!quest.DisplayInQuestViewer)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      sb.Append("\n");

      sb.Append("Completed Game Feed Quests:\n");
      foreach (var quest_id in mCompletedQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (quest.SuggestGameFeedOnCompletion == null)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }
      sb.Append("Active Game Feed Quests:\n");
      foreach (var quest_instance in mActiveQuests) {
        ProtoQuest quest = quest_instance.Proto;
        if (quest.SuggestGameFeedOnCompletion == null)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }
      sb.Append("Inactive Game Feed Quests:\n");
      foreach (var quest_id in mInactiveQuestIds) {
        ProtoQuest quest = quest_id.Proto as ProtoQuest;
        if (quest.SuggestGameFeedOnCompletion == null)
          continue;

        sb.Append("  " + quest.Name + "\n");
      }

      return sb.ToString();
    }

    /// <summary>
    /// Completes the quest for real
    /// </summary>
    /// <param name="activeQuest">Active quest.</param>
    private void CompleteQuest(QuestInstance activeQuest) {
      // The quest message event goes to the battle sim for in-battle quests when one exists.
      RTSSimulation completionSim = mSimulation;
      if (activeQuest.Proto.InBattle && Anvil.Anvil.BattleSim != null) {
        completionSim = Anvil.Anvil.BattleSim;
      }
      RTSBuilderEvents.SimEventQuestMessage(completionSim, false, ProtoId.Null);

      // Viewer quests only change state here: a grind quest gets its complete flag, and any other
      // is queued once for claiming. Their effects, rewards and limit handling are left to
      // ClaimQuestReward.
      if (activeQuest.Proto.DisplayInQuestViewer) {
       
        if(activeQuest.Proto.ManagerActivated) {
          for(int i = 0; i < mGrindQuests.Count; ++i) {
            var quest = mGrindQuests[i];
            if(quest.mQuest == activeQuest) {
              quest.mComplete = true;
              break;
            }
          }
        }
        else if(!mQuestsReadyForClaim.Contains(activeQuest)) {
          mQuestsReadyForClaim.Add(activeQuest);
        }

      } else {
        // Non-viewer quests finish here. With mMarkComplete set, parentless ids go to
        // mCompletedQuestIds and subquest ids to mCompletedSubQuestIds, and the limit type then
        // decides whether the quest can run again.
        if (activeQuest.Proto.mMarkComplete) {
          if (!activeQuest.Proto.HasParent && !mCompletedQuestIds.Contains(activeQuest.Proto.Id))
            mCompletedQuestIds.Add(activeQuest.Proto.Id);
          else if (!mCompletedSubQuestIds.Contains(activeQuest.Proto.Id))
            mCompletedSubQuestIds.Add(activeQuest.Proto.Id);

          QuestInstance instance = activeQuest;

          mQuestsReadyForClaim.Remove(instance);

          // A daily quest stays completed for the day and has its counters reset, and an unlimited
          // one returns to mInactiveQuestIds to start again; other limits keep the record made
          // above.
          switch (instance.Proto.Limit) {
            case LimitType.Daily:
              if (!mCompletedQuestIds.Contains(instance.Proto.Id))
                mCompletedQuestIds.Add(instance.Proto.Id);
              mDailyQuestsCompleted.Add(instance.Proto.Id);
              instance.ResetCounters(mSimulation);
              break;
            case LimitType.Unlimited:
              mInactiveQuestIds.Add(instance.Proto.Id);
              instance.ResetCounters(mSimulation);
              break;
          }
        }
        // Completion effects apply whether or not mMarkComplete is set.
        ApplyUIVisibilityChanges(activeQuest.Proto.HideUIOnCompletion, activeQuest.Proto.ShowUIOnCompletion);
        ApplyButtonChanges(activeQuest.Proto.DisableButtonsOnCompletion, activeQuest.Proto.EnableButtonsOnCompletion);
        ApplyBuildingChanges(activeQuest.Proto.DisableBuildingsOnCompletion, activeQuest.Proto.EnableBuildingsOnCompletion);

        if (activeQuest.Proto.EnableBuildingMovementOnCompletion) {
          mDisableBuildingMovement = false;
        } else if (activeQuest.Proto.DisableBuildingMovementOnCompletion) {
          mDisableBuildingMovement = true;
        }

        if (activeQuest.Proto.EnableDeselectionOnCompletion) {
          mDisableDeselection = false;
        } else if (activeQuest.Proto.DisableDeselectionOnCompletion) {
          mDisableDeselection = true;
        }

        if (activeQuest.Proto.EnableCameraMovementOnCompletion) {
          mDisableCameraMovement = false;
        } else if (activeQuest.Proto.DisableCameraMovementOnCompletion) {
          mDisableCameraMovement = true;
        }

        if (activeQuest.Proto.EnableFogClickOnCompletion) {
          mDisableFogClick = false;
        } else if (activeQuest.Proto.DisableFogClickOnCompletion) {
          mDisableFogClick = true;
        }

        if (activeQuest.Proto.EnableWorldNodeClickOnCompletion) {
          mDisableWorldNodeClick = false;
        } else if (activeQuest.Proto.DisableWorldNodeClickOnCompletion) {
          mDisableWorldNodeClick = true;
        }

        if (activeQuest.Proto.EnableHomeOnOdysseyClickOnCompletion) {
          mDisableClickHomeOnWorldMap = false;
        } else if (activeQuest.Proto.DisableHomeOnOdysseyClickOnCompletion) {
          mDisableClickHomeOnWorldMap = true;
        }

        if (activeQuest.Proto.EnableGameFeedOnCompletion) {
          mDisableGameFeed = false;
        } else if (activeQuest.Proto.DisableGameFeedOnCompletion) {
          mDisableGameFeed = true;
        }

        // Completion rewards are granted with the last argument false, unlike the true used by
        // ClaimQuestReward, and the cards they produce are logged under one event id.
        if (activeQuest.RewardsToGrantOnCompletion != null) {
          List<RandomItemResult> resultsWithId = null;
          resultsWithId = new List<RandomItemResult>();

          foreach (RandomItemResult result in activeQuest.RewardsToGrantOnCompletion) {
            mSimulation.GrantItem(result, ref resultsWithId, default(FVector2), false);
          }
          List<RTSCardInstanceData> cards = mSimulation.GetCardResult(resultsWithId);
          if (cards.Count > 0) {
            long eventId = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;
            foreach (RTSCardInstanceData crd in cards) {
              StatsTracking.LogBFECardGain(crd, eventId, StatsTracking.transactionType.QuestReward, activeQuest);
            }
          }
        }
        if (activeQuest.Proto.SuggestGameFeedOnCompletion != null)
          mSuggestGameFeeds.Add(activeQuest.Proto.Id);

        // Finishing the FTUE releases every quest-set button, hidden UI, building and input lock;
        // the long-tap and citizen flags are left as they are.
        if (activeQuest.Proto.CompleteFTUEOnCompletion) {
          IsFTUEComplete = true;

          // Remove a few UI changes that need to be cleaned after an ftue is.
          mDisabledButtons.Clear();
          mHiddenButtons.Clear();
          mDisabledBuildingFamilies.Clear();
          mDisableBuildingMovement = false;
          mDisableDeselection = false;
          mDisableCameraMovement = false;
          mDisableFogClick = false;
          mDisableClickHomeOnWorldMap = false;
          mDisableWorldNodeClick = false;
          mDisableGameFeed = false;

          // store the god choice to restore when we "go live"
          RTSBuilderSim builder_sim = mSimulation;
          // The god's id is stored before GodManager is reset and the current god reinitialized.
          if(builder_sim != null) {
            ChosenFTUEGod = builder_sim.GetCurrentGod().Id;

            // kick the god back to lvl one
            builder_sim.GodManager.Reset();
            builder_sim.GodManager.InitializeGod(builder_sim.GetCurrentGod());
          }

          RTSBuilderEvents.SimEventFTUEComplete(mSimulation);
        }

        // Unlimited parents reopen their subquests so the chain can repeat; other limits fold the
        // subquests into mCompletedQuestIds.
        if (activeQuest.Proto.Limit == LimitType.Unlimited) {
          MarkAllSubquestsIncomplete(activeQuest.Proto.Id);
        }
        else {
          MarkAllSubquestsComplete(activeQuest.Proto.Id);
        }       
      }

      // Manager-activated quests stay in mGrindQuests until ClaimQuestReward removes them.
      if (activeQuest.Proto.ManagerActivated == false) {
        mActiveQuests.Remove(activeQuest);
      }

      // These calls can re-enter CompleteQuest for quests finished by the effects above;
      // UpdateActiveQuests checks membership first, so an instance is not completed twice.
      UpdateActiveQuests();
      CheckForQuestsToActivate();
    }      

    /// <summary>
    /// Moves every child of parentId from the active, completed-subquest and inactive lists into
    /// mCompletedQuestIds without duplicates, so RecreateInactiveQuestList will not offer them
    /// again; the children get no completion effects.
    /// </summary>
    private void MarkAllSubquestsComplete(ProtoId parentId) {
      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        if (mActiveQuests[i].Proto.ParentQuestId == parentId) {
          if (mCompletedQuestIds.Contains(mActiveQuests[i].Proto.Id) == false)
            mCompletedQuestIds.Add(mActiveQuests[i].Proto.Id);
          mActiveQuests.RemoveAt(i);
          continue;
        }
      }

      for (int i = mCompletedSubQuestIds.Count - 1; i >= 0; --i) {
        ProtoQuest proto = mCompletedSubQuestIds[i].Proto as ProtoQuest;

        if (proto.ParentQuestId == parentId) {
          if (mCompletedQuestIds.Contains(mCompletedSubQuestIds[i]) == false)
            mCompletedQuestIds.Add(mCompletedSubQuestIds[i]);
          mCompletedSubQuestIds.RemoveAt(i);
          continue;
        }
      }
      for (int i = mInactiveQuestIds.Count - 1; i >= 0; --i) {
        ProtoQuest proto = mInactiveQuestIds[i].Proto as ProtoQuest;

        if (proto.ParentQuestId == parentId) {
          if (mCompletedQuestIds.Contains(mInactiveQuestIds[i]) == false)
            mCompletedQuestIds.Add(mInactiveQuestIds[i]);
          mInactiveQuestIds.RemoveAt(i);
          continue;
        }
      }
    }

    /// <summary>
    /// Moves every child of parentId from the active, completed-subquest and completed lists back
    /// to mInactiveQuestIds without duplicates, so each child can activate again under its parent.
    /// </summary>
    public void MarkAllSubquestsIncomplete(ProtoId parentId) {
      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        if (mActiveQuests[i].Proto.ParentQuestId == parentId) {
          if (mInactiveQuestIds.Contains(mActiveQuests[i].Proto.Id) == false)
            mInactiveQuestIds.Add(mActiveQuests[i].Proto.Id);
          mActiveQuests.RemoveAt(i);
          continue;
        }
      }
      for (int i = mCompletedSubQuestIds.Count - 1; i >= 0; --i) {
        ProtoQuest proto = mCompletedSubQuestIds[i].Proto as ProtoQuest;
        if (proto.ParentQuestId == parentId) {
          if (mInactiveQuestIds.Contains(mCompletedSubQuestIds[i]) == false)
            mInactiveQuestIds.Add(mCompletedSubQuestIds[i]);
          mCompletedSubQuestIds.RemoveAt(i);
          continue;
        }
      }
      //completed Quests
      for (int i = mCompletedQuestIds.Count - 1; i >= 0; --i) {
        ProtoQuest proto = mCompletedQuestIds[i].Proto as ProtoQuest;

        if (proto.ParentQuestId == parentId) {
          if (mInactiveQuestIds.Contains(mCompletedQuestIds[i]) == false)
            mInactiveQuestIds.Add(mCompletedQuestIds[i]);
          mCompletedQuestIds.RemoveAt(i);
          continue;
        }
      }
    }

    public bool ClaimQuestReward(ProtoId protoId) {
      QuestInstance activeQuest = null;
      // The stats event id is bumped once for the claim here and once more before the rewards are
      // granted.
      StatsTracking.BumpEventID();

      foreach (QuestInstance quest in mQuestsReadyForClaim) {
        if (quest.Proto.Id == protoId) {
          activeQuest = quest;
          // Removing an item inside the foreach is followed at once by break, because enumerating
          // a List after it changes throws.
          mQuestsReadyForClaim.Remove(activeQuest);

          // Daily claims count as completed for the day, Once claims are completed for good, and
          // Unlimited claims return to inactive to run again.
          switch (activeQuest.Proto.Limit) {
            case LimitType.Daily:
              mCompletedQuestIds.Add(activeQuest.Proto.Id);
              mDailyQuestsCompleted.Add(activeQuest.Proto.Id);
              break;
            case LimitType.Once:
              mCompletedQuestIds.Add(activeQuest.Proto.Id);
              break;
            case LimitType.Unlimited:
              mInactiveQuestIds.Add(activeQuest.Proto.Id);
              break;
          }
         
          break;
        }
      }

      if (activeQuest == null) {
        // Grind quests are looked up only if no ready-for-claim quest matched; removing the entry
        // frees the grind slot.
        for (int i = 0; i < mGrindQuests.Count; ++i) {
          var quest = mGrindQuests[i];
          if (quest.mQuest.Proto.Id == protoId) {
            activeQuest = quest.mQuest;

            mGrindQuests.RemoveAt(i);

            break;
          }
        }
      }

      // These checks run after the quest has already left its list, so a false return from the
      // viewer or parent check does not put it back.
      if (activeQuest == null) {
        BFDebug.Assert("Trying to claim a quest that is not ready to be claimed!");
        return false;
      }

      if (!activeQuest.Proto.DisplayInQuestViewer) {
        BFDebug.Assert("Trying to claim a FTUE quest!");
        return false;
      }

      if (activeQuest.Proto.HasParent) {
        BFDebug.Assert("Trying to claim a sub quest!");
        return false;
      }

      // Activation runs before the rewards are granted, so quests unlocked by this claim start
      // first.
      CheckForQuestsToActivate();

      // Grant quest rewards here!!!
      if (activeQuest.RewardsToGrantOnCompletion != null) {
        List<RandomItemResult> resultsWithId = null;
        resultsWithId = new List<RandomItemResult>();
        StatsTracking.BumpEventID();
        foreach (RandomItemResult result in activeQuest.RewardsToGrantOnCompletion) {
          // Granted with the last argument true, unlike the false used for activation and
          // completion grants.
          mSimulation.GrantItem(result, ref resultsWithId, default(FVector2), true);

          // Stats for quests
          if (result.Type == ProtoRandomItem.ItemType.resource) {
            // Resource rewards are logged by type, with honor going through the aether logger;
            // other resource types are not logged here.
            switch (result.ProtoAsResource.ResourceType) {
              case RTSResource.gold:
                StatsTracking.LogBFEGoldAdd(activeQuest, false, false, false, result.ItemQty);
                break;
              case RTSResource.gems:
                StatsTracking.LogBFEGemsAdd(activeQuest, false, false, false, result.ItemQty);
                break;
              case RTSResource.wood:
                StatsTracking.LogBFEWoodAdd(activeQuest, false, false, false, result.ItemQty);
                break;
              case RTSResource.food:
                StatsTracking.LogBFEFoodAdd(activeQuest, false, false, false, result.ItemQty);
                break;
              case RTSResource.honor:
                StatsTracking.LogBFEAetherAdd(activeQuest, false, false, false, result.ItemQty);
                break;
            }
          }
          else if (result.Type == ProtoRandomItem.ItemType.card) {
            ProtoCard protoCard = result.ProtoId.Proto as ProtoCard;
          }
        }

        // Every card produced by the claim is logged under one event id in whole seconds.
        List<RTSCardInstanceData> cards = mSimulation.GetCardResult(resultsWithId);
        if (cards.Count > 0) {
          long eventId = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;
          foreach (RTSCardInstanceData crd in cards) {
            StatsTracking.LogBFECardGain(crd, eventId, StatsTracking.transactionType.QuestReward, activeQuest);
          }
        }
      }

      return true;
    }

    public bool IsQuestReadyToBeClaimed(ProtoId protoId) {
      // Ready-for-claim quests answer true; for grind quests the answer is the first matching
      // entry's complete flag.
      foreach (QuestInstance quest in mQuestsReadyForClaim) {
        if (quest.Proto.Id == protoId) {
          return true;
        }
      }
      foreach(var grind in mGrindQuests) {
        if(grind.mQuest.Proto.Id == protoId) {
          return grind.mComplete;
        }
      }

      return false;
    }

    public bool AnyQuestsReadyToBeClaimed() {
      // True if any grind quest is finished or any regular quest waits to be claimed.
      foreach(var grind in mGrindQuests) {
        if (grind.mComplete) {
          return true;
        }
      }

      return mQuestsReadyForClaim.Count > 0;
    }

    #region Quest Updates (Periodic motion)

    /// <summary>
    /// Returns true if a quest has a periodic update that is due
    /// </summary>
    /// <returns></returns>
    public bool IsPeriodicUpdateNeeded() {
      // Also changes state: scanning from the end, it moves the first failed quest back to
      // inactive and stops. Otherwise it reports whether any active instance has a periodic update
      // due at the current local time.
      bool needsUpdate = false;

      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        QuestInstance instance = mActiveQuests[i];

        if (instance.Proto.FailureRequirementsNode != null && instance.Proto.FailureRequirementsNode.IsNodeComplete(mSimulation, instance)) {
          mInactiveQuestIds.Add(instance.Proto.Id);
          mActiveQuests.RemoveAt(i);
          needsUpdate = true;
          break;
        }

        if (instance.PeriodicUpdateNeeded(System.DateTime.Now, mSimulation)) {
          needsUpdate = true;
        }
      }
      return needsUpdate;
    }

    /// <summary>
    /// Apply the periodic updates
    /// </summary>
    public void ApplyPeriodicUpdate() {
      // Scans backward, returning failed quests to inactive and giving the others their periodic
      // update, then runs the completion and activation passes.
      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        QuestInstance instance = mActiveQuests[i];

        if (instance.Proto.FailureRequirementsNode != null && instance.Proto.FailureRequirementsNode.IsNodeComplete(mSimulation, instance)) {
          mInactiveQuestIds.Add(instance.Proto.Id);
          mActiveQuests.RemoveAt(i);

          // There's really only ever one parent quest active at a time in practice
          if (instance.Proto.ParentQuestId.IsNotNull) {
            // A failed subquest takes its parent and active siblings back to inactive and reopens
            // siblings that were already completed; the failed quest was added just above, which
            // is why the completed-sibling loop skips it.
            ProtoId parentQuestId = instance.Proto.ParentQuestId;

            // Quests shouldnt be able to outlive their parents...
            // Just clean them up and move them back to inactive quests
            for (int n = mActiveQuests.Count - 1; n >= 0; --n) {
              if (mActiveQuests[n].Proto.ParentQuestId == parentQuestId ||
                  mActiveQuests[n].Proto.Id == parentQuestId) {
                mInactiveQuestIds.Add(mActiveQuests[n].Proto.Id);
                mActiveQuests.RemoveAt(n);
              }
            }
            for (int n = mCompletedSubQuestIds.Count - 1; n >= 0; --n) {
              ProtoQuest completedSubQuestProto = mCompletedSubQuestIds[n].Proto as ProtoQuest;
              if (completedSubQuestProto.ParentQuestId == parentQuestId &&
                  instance.Proto != completedSubQuestProto) {
                // The duplicate check keeps an id from being listed twice in mInactiveQuestIds.
                bool alreadyAdded = false;
                foreach (ProtoId protoId in mInactiveQuestIds) {
                  if (protoId == completedSubQuestProto.Id) {
                    alreadyAdded = true;
                    break;
                  }
                }

                if (alreadyAdded == false) {
                  mInactiveQuestIds.Add(mCompletedSubQuestIds[n].Proto.Id);
                }
                mCompletedSubQuestIds.RemoveAt(n);
              }
            }

            //Since we only expect one parent this break shouldn't cause any issues
            break;
          }

          // A failed parentless quest removes only itself, so the scan goes on.
          continue;
        }

        // Quests that did not fail get their periodic update at the current local time.
        instance.PeriodicUpdate(System.DateTime.Now, mSimulation);
      }

      UpdateActiveQuests();
      CheckForQuestsToActivate();
    }

    /// <summary>
    /// Update.
    /// </summary>
    /// <param name="now"></param>
    public void Update(System.DateTime now) {
    }

    /// <summary>
    /// Update the complete status of our quests
    /// </summary>
    public void UpdateActiveQuests() {
      // Finished instances are gathered first because CompleteQuest edits mActiveQuests, which
      // cannot change while it is being enumerated.
      List<QuestInstance> questsToComplete = new List<QuestInstance>();
      foreach (QuestInstance instance in mActiveQuests) {
        if (instance.IsComplete(null)) {
          questsToComplete.Add(instance);
        }
      }

      // Grind quests are only flagged; they stay in mGrindQuests until claimed.
      for(int i = 0; i < mGrindQuests.Count; ++i) {
        var data = mGrindQuests[i];
        if(data.mQuest.IsComplete(null)) {
          data.mComplete = true;
        }
      }

      foreach (QuestInstance instance in questsToComplete) {
        // A nested CompleteQuest may already have handled an instance from this batch, so only
        // instances still active are completed.
        if (!mActiveQuests.Contains(instance)) {
          continue;
        }
        CompleteQuest(instance);
      }

      // The activation pass is skipped when nothing completed.
      if (questsToComplete.Count > 0) {
        CheckForQuestsToActivate();
      }

      // Cleared on every call, so the first-update flag covers only the first completion check
      // after a restart.
      mFirstUpdateOfSession = false;
    }

    // Does this event trigger any of our quests
    public bool IsEventRelevant(EventDescription ed) {
      // This doesnt activate... just handles state
      foreach (QuestInstance instance in mActiveQuests) {
        // True if any active quest or unfinished grind quest reacts to the event; finished grind
        // quests are ignored.
        if (instance.IsEventRelevant(ed)) {
          return true;
        }
      }
      foreach(var grind in mGrindQuests) {
        if(!grind.mComplete && grind.mQuest.IsEventRelevant(ed)) {
          return true;
        }
      }
      return false;
    }

    public void OnRequiredDialogClosed(string dialogName) {
      // check for quests whose wait periods may have expired since the last dialog close
      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        QuestInstance instance = mActiveQuests[i];

        // Periodic updates run first for every active quest, followed by an activation pass,
        // before the dialog match below.
        instance.PeriodicUpdate(System.DateTime.Now, mSimulation);
      }
      CheckForQuestsToActivate();

      bool complete = false;
      for (int i = mActiveQuests.Count - 1; i >= 0; --i) {
        QuestInstance instance = mActiveQuests[i];

        // Every active quest that requires the closed dialog, matched by exact name, goes back to
        // inactive instead of completing, with the same parent cleanup as a failed subquest.
        if(instance.Proto.RequiredOpenDialog == dialogName) {
          mInactiveQuestIds.Add(instance.Proto.Id);
          mActiveQuests.RemoveAt(i);
          complete = true;

          // There's really only ever one parent quest active at a time in practice
          if (instance.Proto.ParentQuestId.IsNotNull) {
            ProtoId parentQuestId = instance.Proto.ParentQuestId;

            // Quests shouldnt be able to outlive their parents...
            // Just clean them up and move them back to inactive quests
            for (int n = mActiveQuests.Count - 1; n >= 0; --n) {
              if (mActiveQuests[n].Proto.ParentQuestId == parentQuestId ||
                  mActiveQuests[n].Proto.Id == parentQuestId) {
                mInactiveQuestIds.Add(mActiveQuests[n].Proto.Id);
                mActiveQuests.RemoveAt(n);
              }
            }
            for (int n = mCompletedSubQuestIds.Count - 1; n >= 0; --n) {
              ProtoQuest completedSubQuestProto = mCompletedSubQuestIds[n].Proto as ProtoQuest;
              if (completedSubQuestProto.ParentQuestId == parentQuestId &&
                  instance.Proto != completedSubQuestProto) {
                bool alreadyAdded = false;
                foreach (ProtoId protoId in mInactiveQuestIds) {
                  if (protoId == completedSubQuestProto.Id) {
                    alreadyAdded = true;
                    break;
                  }
                }

                if (alreadyAdded == false) {
                  mInactiveQuestIds.Add(mCompletedSubQuestIds[n].Proto.Id);
                }
                mCompletedSubQuestIds.RemoveAt(n);
              }
            }

            //Since we only expect one parent this break shouldn't cause any issues
            break;
          }
        }
      }

      // A second activation pass runs only if some quest was sent back.
      if(complete) {
        CheckForQuestsToActivate();
      }
    }

    public void OnEventFired(EventDescription ed) {
      // Events reach all active instances and unfinished grind quests, and one completion check
      // follows.
      foreach (QuestInstance instance in mActiveQuests) {
        instance.HandleEvent(ed, mSimulation);
      }
      foreach(var grind in mGrindQuests) {
        if(!grind.mComplete) {
          grind.mQuest.HandleEvent(ed, mSimulation);
        }
      }

      UpdateActiveQuests();
    }

    #endregion

    #endregion

    #region Transient Quest Changes

    private void ApplyUIVisibilityChanges(List<string> hideUI, List<string> showUI) {      
      // Hide adds each name once and show removes it; hide is applied first, so a name in both
      // lists ends up visible.
      if (hideUI != null) {
        foreach (string ui in hideUI) {
          if (mHiddenButtons.Contains(ui) == false) {
            mHiddenButtons.Add(ui);
          }
        }
      }

      if (showUI != null) {
        foreach (string ui in showUI) {
          if (mHiddenButtons.Contains(ui) == true) {
            mHiddenButtons.Remove(ui);
          }
        }
      }
    }

    private void ApplyButtonChanges(List<string> disableButtons, List<string> enableButtons) {
      if (disableButtons != null) {
        for (int i = 0; i < disableButtons.Count; i++) {
          if (mDisabledButtons.Contains(disableButtons[i]) == false) {
            mDisabledButtons.Add(disableButtons[i]);
          }
        }
      }

      // Names are removed one by one until a "*" appears, which clears everything. Example:
      // disabled a, b, c with enable list a, * removes a and then clears b and c.
      if (enableButtons != null) {
        bool clear = false;
        for (int i = 0; i < enableButtons.Count; i++) {
          if (enableButtons[i] == "*") {
            clear = true;
            break;
          } else {
            mDisabledButtons.Remove(enableButtons[i]);
          }
        }
        if (clear) {
          mDisabledButtons.Clear();
        }
      }
    }

    public bool IsButtonHidden(string buttonName) {
      return mHiddenButtons != null && mHiddenButtons.Contains(buttonName);
    }

    public bool IsButtonDisabled(string parentDialogName, string buttonName) {
      // Entries are expected as dialog and button joined by a colon; for example dialog Shop and
      // button Buy look up "Shop:Buy".
      string fullButtonName = parentDialogName + ":" + buttonName;
      return mDisabledButtons.Contains(fullButtonName);
    }

    private void ApplyBuildingChanges(List<string> disableBuildings, List<string> enableBuildings) {
      if (disableBuildings != null) {
        for (int i = 0; i < disableBuildings.Count; i++) {
          if (mDisabledBuildingFamilies.Contains(disableBuildings[i]) == false) {
            mDisabledBuildingFamilies.Add(disableBuildings[i]);
          }
        }
      }

      // Same rules as for buttons: names are removed individually until a "*" clears the whole
      // list.
      if (enableBuildings != null) {
        bool clear = false;
        for (int i = 0; i < enableBuildings.Count; i++) {
          if (enableBuildings[i] == "*") {
            clear = true;
            break;
          } else {
            mDisabledBuildingFamilies.Remove(enableBuildings[i]);
          }
        }
        if (clear) {
          mDisabledBuildingFamilies.Clear();
        }
      }
    }

    public bool IsBuildingDisabled(string buildingFamilyName) {
      return mDisabledBuildingFamilies.Contains(buildingFamilyName);
    }

    #endregion

    #region Serialization methods

    public void Save(SerializationTypeRegistry registry, BinaryWriter writer) {
      // Writes the version first and then the fields in block order, which Load reads back in the
      // same order; there is no block for version 13, which only changed how Load reads the UX
      // node set and building families.
      writer.Write(cVersion);

      // version 1
      registry.WriteList(writer, mActiveQuests);
      
      // Completed ids are stored as a 7-bit encoded count followed by that many ids, and completed
      // subquests use the same layout.
      writer.Write7BitEncodedInt32(mCompletedQuestIds.Count);
      for (int i = 0; i < mCompletedQuestIds.Count; ++i) {
        writer.Write(mCompletedQuestIds[i]);
      }

      // version 3
      registry.WriteList(writer, mDisabledButtons);

      // version 4
      registry.WriteList(writer, mQuestsReadyForClaim);

      // version 5
      writer.Write7BitEncodedInt32(mCompletedSubQuestIds.Count);
      for (int i = 0; i < mCompletedSubQuestIds.Count; ++i) {
        writer.Write(mCompletedSubQuestIds[i]);
      }

      // version 6
      writer.Write(IsFTUEComplete);

      // version 7
      writer.WriteSet(mUXLogicNodePassed);

      // version 8
      writer.WriteList(mSuggestGameFeeds);

      // version 9
      writer.Write(mFirstUpdateOfSession);

      // version 10
      writer.WriteList(mDisabledBuildingFamilies);
      writer.Write(mDisableBuildingMovement);
      writer.Write(mDisableDeselection);
      writer.Write(mDisableCameraMovement);

      // version 11
      {
        writer.Write(mDisableFogClick);
        writer.Write(mDisableWorldNodeClick);
        writer.Write(mDisableClickHomeOnWorldMap);
      }

      // version 12
      registry.WriteList(writer, mHiddenButtons);

      // version 14
      writer.Write(mDisableGameFeed);

      // version 15
      writer.Write7BitEncodedInt32(mDailyQuestDay);
      // The daily day number is written 7-bit encoded, followed by the set of daily ids.
      writer.WriteSet(mDailyQuestsCompleted);

      // version 16
      writer.Write(CitizensDisabled);

      // version 17
      writer.Write(ChosenFTUEGod);

      // version 18
      writer.Write(mFTUETempleVisible);

      // version 19
      writer.Write(TipOfTheDay);

      // version 20
      writer.Write(FTUEBattleMap);

      // version 21
      writer.Write(mLongTapDisabled);
    }

    public void Load(SerializationTypeRegistry registry, BinaryReader reader) {
      // Each block is read only when the stored version is at least its number; fields from newer
      // blocks keep their current values.
      ushort version = reader.ReadVersion(cVersion);

      if (version >= 1) {
        mActiveQuests = registry.ReadList<QuestInstance>(reader);

        int numCompletedQuestProtoIds = reader.Read7BitEncodedInt32();
        mCompletedQuestIds = new List<ProtoId>(numCompletedQuestProtoIds);
        for (int i = 0; i < numCompletedQuestProtoIds; i++) {
          mCompletedQuestIds.Add(reader.Read<ProtoId>());
        }
      }

      // Saves older than version 2 keep no active or completed quests.
      if(version < 2) {
        // no longer support fresh war data being thrown out
        // could convert now but only used in a single internal build
        mActiveQuests.Clear();
        mCompletedQuestIds.Clear();
      }

      if (version >= 3) {
        mDisabledButtons = registry.ReadList<string>(reader);
      } else {
        mDisabledButtons = new List<string>();
      }

      if (version >= 4) {
        mQuestsReadyForClaim = registry.ReadList<QuestInstance>(reader);
      } else {
        mQuestsReadyForClaim = new List<QuestInstance>();
      }

      if (version >= 5) {
        int numCompletedSubQuestProtoIds = reader.Read7BitEncodedInt32();
        mCompletedSubQuestIds = new List<ProtoId>(numCompletedSubQuestProtoIds);
        for (int i = 0; i < numCompletedSubQuestProtoIds; i++) {
          mCompletedSubQuestIds.Add(reader.Read<ProtoId>());
        }
      }
      else {
        mCompletedSubQuestIds = new List<ProtoId>();
      }

      if (version >= 6) {
        IsFTUEComplete = reader.ReadBoolean();
      } else {
        // For saves older than version 6, the flag comes from whether the quest with this name is
        // completed, which relies on mCompletedQuestIds having been read above.
        IsFTUEComplete = IsQuestCompleted("ftue_034c");
      }

      if(version >= 7) {
        // conversion from list<int> to hashset<int> breaks previous testing
        // but not a problem since this is only "used" momentarily during load and update
        if (version < 13) {
          // Versions 7 to 12 stored the nodes as a list, so they are read into a list and copied
          // into the set.
          mUXLogicNodePassed.Clear();

          var list = new List<int>();
          reader.ReadList(list);
          foreach(var item in list) {
            mUXLogicNodePassed.Add(item);
          }
        } else {
          reader.ReadSet(mUXLogicNodePassed);
        }
      } else {
        mUXLogicNodePassed.Clear();
      }

      if(version >= 8) {
        mSuggestGameFeeds = reader.ReadList<ProtoId>();
      }

      if(version >= 9) {
        mFirstUpdateOfSession = reader.ReadBoolean();
      }

      if(version >= 10) {
        // Versions 10 to 12 read the families through the registry; later ones use the reader's
        // list method, matching writer.WriteList in Save.
        if (version < 13) {
          mDisabledBuildingFamilies = registry.ReadList<string>(reader);
        } else {
          mDisabledBuildingFamilies = reader.ReadList(mDisabledBuildingFamilies);
        }

        mDisableBuildingMovement = reader.ReadBoolean();
        mDisableDeselection = reader.ReadBoolean();
        mDisableCameraMovement = reader.ReadBoolean();
      } else {
        mDisabledBuildingFamilies = new List<string>();
      }

      if(version >= 11) {
        mDisableFogClick = reader.ReadBoolean();
        mDisableWorldNodeClick = reader.ReadBoolean();
        mDisableClickHomeOnWorldMap = reader.ReadBoolean();
      }

      if(version >= 12) {
        mHiddenButtons = registry.ReadList<string>(reader);
      }

      if(version >= 14) {
        mDisableGameFeed = reader.ReadBoolean();
      }

      if(version >= 15) {
        // The day number and the daily set are read in the order Save writes them.
        mDailyQuestDay = reader.Read7BitEncodedInt32();
        mDailyQuestsCompleted = reader.ReadSet(mDailyQuestsCompleted);
      }

      if(version >= 16) {
        CitizensDisabled = reader.ReadBoolean();
      }

      if(version >= 17) {
        ChosenFTUEGod = reader.Read<ProtoId>();
      }

      if(version >= 18) {
        mFTUETempleVisible = reader.ReadBoolean();
      }

      if(version >= 19) {
        TipOfTheDay = reader.ReadString();
      }

      if(version >= 20) {
        FTUEBattleMap = reader.ReadString();
      }

      if(version >= 21) {
        mLongTapDisabled = reader.ReadBoolean();
      }
    }
    #endregion
  }
}
