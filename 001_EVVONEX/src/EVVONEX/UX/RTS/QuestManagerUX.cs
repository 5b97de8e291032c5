/*
 * Connects the quest simulation to the UI. It tests UI-dependent quest conditions and sends the
 * results to the simulation as builder commands through Anvil.UxManager. Update runs two throttled
 * checks. One runs every 0.4 seconds of game time and reports active quests whose required dialog
 * is closed. The other runs every second of wall-clock time: it tests UX logic nodes and asks for
 * a periodic quest update when the quest manager needs one. Reusable list and set fields hold the
 * results of each pass and are emptied afterwards. ShowMe turns a quest's show-me definition into
 * arrows, dialogs or a battle load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;

namespace EVVONEX.UX.RTS
{
    using Anvil = EVVONEX.Anvil.Anvil;

    public class QuestManagerUX
    {
        /// <summary>
        /// Wall-clock deadline for the next one-second pass in Update; starting at construction
        /// time makes the first pass run almost immediately.
        /// </summary>
        private DateTime mUpdateQuestTime = DateTime.Now;
        /// <summary>
        /// Game-time deadline (UnityEngine.Time.time) for the next required-dialog check; starting
        /// at zero lets the first check run once Time.time passes zero.
        /// </summary>
        private float checkOpenDialogTimer = 0.0f;
        private static QuestManagerUX sInstance;
        /// <summary>
        /// Reused buffer passed by ref to the quest manager to receive active quests, then cleared
        /// after each pass.
        /// </summary>
        List<QuestInstance> mActiveQuestsMemory;
        /// <summary>
        /// UIDs of nodes that passed in the current pass; being a set, a node shared by several
        /// quests is counted once.
        /// </summary>
        HashSet<int> mCompletedLogicNodesMemory = new HashSet<int>();
        List<ProtoQuest> mInActiveQuestsMemory;

        public QuestManagerUX()
        {
            // Each construction overwrites the static field, so Instance returns the most recently
            // constructed object.
            sInstance = this;
        }

        public static QuestManagerUX Instance
        {
            get
            { return sInstance; }
        }
        /// <returns>True if the e event is relevant to this run of the Quest Manager. If this function returns false, it's safe to ignore the event altogether.</returns>
        public bool FireEvent(EventDescription ed)
        {
            if (!Anvil.BuilderSim.QuestManager.IsEventRelevant(ed))
            {
                return false;
            }
            // A relevant event is not applied here but wrapped in a UxTrackClickCommand and sent
            // down the builder command path.
            Anvil.UxManager.ProcessBuilderCommand(new UxTrackClickCommand(ed));

            return true;
        }
        
        /// <summary>
        /// Evaluates one UI-side condition; any node type not matched below falls through to true,
        /// so it always passes.
        /// </summary>
        private bool TestLogicNode(ProtoQuestLogicNode node, RTSBuilderSim sim, QuestInstance instance)
        {
            if (node.NodeType == ProtoQuestLogicNode.LogicType.UXDialogOpen)
                return UIManager.Instance.IsDialogOnStack(node.DialogName);
            if (node.NodeType == ProtoQuestLogicNode.LogicType.UXDialogClosed)
                return !UIManager.Instance.IsDialogOnStack(node.DialogName);
            if (node.NodeType == ProtoQuestLogicNode.LogicType.TimeElapsed)
            {
                // Inactive quests are tested with a null instance, so a TimeElapsed node can only
                // pass for an active quest.
                if (instance != null)
                {
                // The comparison is strict and uses sim time: with mTimeElapsed 30 and a quest
                // started 31 sim seconds ago, 30 < 31 passes, but at exactly 30 seconds it does
                // not.
                return (node.mTimeElapsed < FixedPointNumber.Create((sim.Now - instance.StartTime).TotalSeconds));
                }                
                return false;
            }
            if (node.NodeType == ProtoQuestLogicNode.LogicType.InBuildMode)
                return Anvil.BuilderMode;
            if(node.NodeType == ProtoQuestLogicNode.LogicType.NotFollowingAnyone)
                return (FollowerManagerUX.Instance.Following.Count == 0);
          if(node.NodeType == ProtoQuestLogicNode.LogicType.InGuild)
                return (GuildManagerUX.Instance.CurrentGuild != null);
            return true;
        }

        /// <summary>
        /// Gathers every passing UX logic node across active quests (tested with their instance)
        /// and inactive quest protos (tested without one). The set is sent to the simulation only
        /// when it differs from what the simulation already holds.
        /// </summary>
        public void UpdateUXProtoLogicNodes()
        {
            if (UxManager.Restarting)
                return;
            RTSBuilderSim sim = Anvil.BuilderSim;

            sim.QuestManager.GetActiveQuests(ref mActiveQuestsMemory);
                foreach(QuestInstance quest in mActiveQuestsMemory)
                {
                foreach (ProtoQuestLogicNode node in quest.Proto.UXLogicNodes)
                    {
                    if (TestLogicNode(node, sim, quest))
                    {
                        mCompletedLogicNodesMemory.Add(node.UID);
                        }
                    }
                }
                                                                 
                sim.QuestManager.GetInactiveQuestProtos(ref mInActiveQuestsMemory);
                foreach (ProtoQuest quest in mInActiveQuestsMemory)
                {
                    foreach (ProtoQuestLogicNode node in quest.UXLogicNodes)
                    {
                        if (TestLogicNode(node, sim, null))
                        {
                        mCompletedLogicNodesMemory.Add(node.UID);
                    }
                }
            }

                // Equal counts plus a subset check means the two sets are equal. For example,
                // passed {1,2} against completed {1,3} has equal counts, but 2 is missing, so the
                // command is sent; when nothing changed, no command goes out.
                if ((sim.QuestManager.mUXLogicNodePassed.Count != mCompletedLogicNodesMemory.Count) || !sim.QuestManager.mUXLogicNodePassed.IsSubsetOf(mCompletedLogicNodesMemory))
                {
                    Anvil.UxManager.ProcessBuilderCommand(new UXLogicNodesCompleteCommand(mCompletedLogicNodesMemory));
                }
            // Emptying the buffers here means each pass starts from nothing, so a node that stops
            // passing is left out of the next reported set.
            mCompletedLogicNodesMemory.Clear();
            mActiveQuestsMemory.Clear();
            mInActiveQuestsMemory.Clear();
        }
        
        /// <summary>
        /// Per-frame entry point; does nothing while the UX is restarting or before a builder sim
        /// exists.
        /// </summary>
        public void Update()
        {
            if (UxManager.Restarting)
                return;
            RTSBuilderSim sim = Anvil.BuilderSim;
            if (sim == null)
                return;

            // Check DialogOpenRequiredQuest
            if(UnityEngine.Time.time > checkOpenDialogTimer)
            {
                // With Time.time at 10.0 the next check is due after 10.4, so this block runs at
                // most about 2.5 times a second.
                checkOpenDialogTimer = UnityEngine.Time.time + 0.4f;
                sim.QuestManager.GetActiveQuests(ref mActiveQuestsMemory);
                foreach (QuestInstance quest in mActiveQuestsMemory)
                {
                    if (!string.IsNullOrEmpty(quest.Proto.RequiredOpenDialog))
                    {
                        // The command repeats on every check for as long as the quest stays active
                        // and its required dialog stays off the UI stack.
                        if (false == UIManager.Instance.IsDialogOnStack(quest.Proto.RequiredOpenDialog))
                        {
                            Anvil.UxManager.ProcessBuilderCommand(new RequiredQuestDialogClosedCommand(quest.Proto.RequiredOpenDialog));
                        }
                    }
                }
            }

            // timer-based quest specialized functions()
            if (DateTime.Now > mUpdateQuestTime)
            {
                // Logic nodes are reported before the periodic-update check, so both happen in the
                // same one-second pass.
                UpdateUXProtoLogicNodes(); // send UIManager status,
                if (sim.QuestManager.IsPeriodicUpdateNeeded())
                {
                    Anvil.UxManager.ProcessBuilderCommand(new QuestManagerPeriodicUpdateCommand());
                }
                // The next deadline is measured from after the work, so time spent in the pass
                // pushes the following one later.
                mUpdateQuestTime = DateTime.Now.AddSeconds(1.0);
            }
        }
        #region UICallbacks
        #region IQuestListCallbackBehavior
        /// <summary>
        /// The quest-list button and the quest-complete path share the same ShowMe behaviour.
        /// </summary>
        public bool ShowMeButton(ProtoQuest protoQuest)
        {
            return ShowMe(protoQuest);
        }
        #endregion

        #region IQuestCompleteCallbackBehavior
        /// <summary>
        /// Returns false when the active UX is not build mode or the quest has no show-me
        /// definition. Build, Select, Battle, Train, Upgrade and Defense return true. Research,
        /// Pandora, SocialHub, CardCollection and any unlisted type break out and reach the final
        /// false.
        /// </summary>
        public bool ShowMe(ProtoQuest protoQuest)
        {
            RTSBuildModeUX buildModeUX = Anvil.ActiveUX as RTSBuildModeUX;
            if (buildModeUX == null)
                return false;

            if (protoQuest.QuestShowMe != null)
            {
                if (protoQuest.QuestShowMe.ShowMeArrow != null)
                {
                    // Declared as null first so the lambda can refer to itself and schedule itself
                    // again.
                    Action<UXTimer> delayedShowArrow = null;
                    delayedShowArrow = (timer) =>
                   {
                       // When the timer fires, the arrow is placed only if the quest is still
                       // active; otherwise the retry chain ends.
                       if (buildModeUX.mBuilderSim.QuestManager.IsQuestActive(protoQuest.Id))
                       {
                           string targetName = protoQuest.QuestShowMe.ShowMeArrow.TargetName;
                           UnityEngine.GameObject target = null;
                           // Unit targets are looked up among the build mode's named UX objects,
                           // and every other type by scene GameObject name.
                           if (protoQuest.QuestShowMe.ShowMeArrow.TargetType == ShowArrowDefinition.ItemType.Unit)
                           {
                               RTSBaseObjectUX namedObject = buildModeUX.FindNamedObjectUX(targetName);
                               if (namedObject != null)
                               {
                                   target = namedObject.Visual.gameObject;
                               }
                           }
                           else
                           {
                               target = UnityEngine.GameObject.Find(targetName);
                           }
                           if (target == null)
                           {
                               // While the target is missing, the lambda tries again every second
                               // until the target appears or the quest stops being active.
                               buildModeUX.mTimers.DelayedCall(1.0f, delayedShowArrow);
                           }
                           else
                           {
                               ArrowIndicator.AddArrowIndicator(target, protoQuest.QuestShowMe.ShowMeArrow.ArrowDirectionInDegrees, UnityEngine.Vector3.zero, protoQuest.QuestShowMe.ShowMeArrow.WaitForDialog, protoQuest.QuestShowMe.ShowMeArrow.SelectedObject);
                           }
                       }
                   };
                    // The first attempt waits ShowMeArrow.Delay seconds. This arrow setup is
                    // independent of the Show switch below, so a quest can get both an arrow and a
                    // dialog or selection.
                    buildModeUX.mTimers.DelayedCall(protoQuest.QuestShowMe.ShowMeArrow.Delay, delayedShowArrow);
                }
                switch (protoQuest.QuestShowMe.Show)
                {
                    case QuestShowMeDefinition.ShowType.Build:
                        {
                            // The tab is chosen in the push callback, which runs with the new
                            // dialog instance.
                            UIManager.Instance.PushDialog<CodexPlaceBuildingDialogReplacement>(null, (dlg) =>
                            {
                                dlg.TabController.SelectTab(protoQuest.QuestShowMe.BuildMenuTabNumber);
                            });
                            return true;
                        }
                    case QuestShowMeDefinition.ShowType.Select:
                        {
                            buildModeUX.SelectFamilyBuilding(protoQuest.QuestShowMe);
                            return true;
                        }
                    case QuestShowMeDefinition.ShowType.Battle:
                        {
                            ProtoMap destinationMap = null;
                            // A "PVP" name (compared case-insensitively) leaves destinationMap
                            // null, as does a lookup that yields null; in both cases the world map
                            // opens after half a second.
                            if (!protoQuest.QuestShowMe.BattleMapName.Equals("PVP", StringComparison.OrdinalIgnoreCase))
                            {
                                destinationMap = RTSData.LoadedData.GetProtoObject<ProtoMap>(protoQuest.QuestShowMe.BattleMapName);
                            }
                            if (destinationMap == null)
                            {
                                float wait = 0.5f;
                                buildModeUX.mTimers.DelayedCall(wait, (timer) =>
                                {
                                    UIManager.Instance.PushDialog<WorldMapDialog>();
                                });
                            }
                            else if (buildModeUX.mBuilderSim.IsMapLocked(destinationMap))
                            {
                                // When an unlock map is defined, the message names the stars
                                // required and that map's friendly name.
                                if (destinationMap.RequiredUnlockMapId.IsNotNull)
                                {
                                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Can't battle", (LocalizedString)("This map is locked! Get " + destinationMap.RequiredStarsToUnlock + " stars on " + destinationMap.RequiredUnlockMapId.Proto.FriendlyName + " to unlock!"));
                                }
                                else
                                {
                                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Can't battle", (LocalizedString)"This map is locked! but has no lock requirement! Something happened incorrectly");
                                }
                            }
                            else
                            {
                                // The command is built now but only processed from the load
                                // screen's callback.
                                ScoutBattleCommand mScoutBattleCommand = new ScoutBattleCommand(-1, destinationMap);
                                UIManager.Instance.PushLoadScreenWithCallback(() =>
                            {
                                    Anvil.UxManager.ProcessBuilderCommand(mScoutBattleCommand);
                                }, "Loading Battle", 0.5f);
                            }
                            return true;
                        }
                    case QuestShowMeDefinition.ShowType.Research:
                        {
                            buildModeUX.SelectFamilyBuilding(protoQuest.QuestShowMe);
                        }
                        break;
                    case QuestShowMeDefinition.ShowType.Pandora:
                        {
                            UIManager.Instance.PushDialog<ShopDialog>();
                        }
                        break;
                    case QuestShowMeDefinition.ShowType.SocialHub:
                        {
                            UIManager.Instance.PushDialog<SocialDialog>();
                        }
                        break;
                    case QuestShowMeDefinition.ShowType.CardCollection:
                        {
                            UIManager.Instance.PushDialog<CardCollectionDialog>();
                        }
                        break;
                    case QuestShowMeDefinition.ShowType.Train:
                        {
                            RTSBuilderObjectUX buildingUX = buildModeUX.SelectFamilyBuilding(protoQuest.QuestShowMe);
                            if (buildingUX != null)
                            {
                                // The building is selected, and its associated card is looked up
                                // and asserted to exist.
                                RTSBuilderObject bo = buildingUX.SimObject as RTSBuilderObject;
                                if (bo != null)
                                {
                                    RTSCardInstanceData cardData = buildModeUX.mBuilderSim.CardManager.GetInstance(bo.AssociatedCardIdx);
                                    DebugUtils.Assert(cardData != null, "cardData null");
                                }
                            }
                            return true;
                        }

                    case QuestShowMeDefinition.ShowType.Upgrade:
                        {
                            RTSBuilderObjectUX buildingUX = buildModeUX.SelectFamilyBuilding(protoQuest.QuestShowMe);
                            if (buildingUX != null)
                            {
                                RTSBuilderObject buildingObject = buildingUX.Building;
                                if (buildingObject != null)
                                {
                                    RTSCardInstanceData cardData = buildModeUX.mBuilderSim.CardManager.GetInstance(buildingObject.AssociatedCardIdx);
                                    DebugUtils.Assert(cardData != null, "cardData null");
                                    if (cardData != null)
                                    {
                                        // Any open ItemViewDialog is popped before a new one is
                                        // pushed for this building's card in editable mode.
                                        UIManager.Instance.PopDialog<ItemViewDialog>();
                                        UIManager.Instance.PushDialog<ItemViewDialog>(new ItemViewDialog.SetupData() { data = cardData, isInfoOnly = false, buildingUX = buildingUX });
                                    }
                                }
                            }
                            return true;
                        }
                    case QuestShowMeDefinition.ShowType.Defense:
                        {
                            buildModeUX.SelectFamilyBuilding(protoQuest.QuestShowMe);
                            return true;
                        }
                }
            }
            return false;
        }
        #endregion
        #endregion


    }
}
