/*
 * Describes one quest as static game data: the conditions that activate, complete or fail it, its
 * counters, and a large set of UI, camera, deck, battle and reward effects applied on activation
 * or completion. An instance is filled in one of two ways. Load reads every field from a binary
 * stream in one fixed order, after the base class has read its own part. The copy constructor
 * duplicates another quest. The remaining members only read the loaded data: whether the quest
 * counts as FTUE, which counters are displayed, which battle definition matches a name, and
 * whether a parent quest is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("quests")]
    public sealed class ProtoQuest : ProtoBase
    {
        public List<ProtoId> QuestIdsRequiredForActivation;
        public List<ProtoQuestCounter> Counters;
        /// <summary>
        /// Each of the three requirement nodes may be null. Load reads each one with ReadNullable,
        /// and the copy constructor builds a new node only when the source has one, leaving the
        /// copy's field null otherwise.
        /// </summary>
        public ProtoQuestLogicNode CompletionRequirementsNode;
        public ProtoQuestLogicNode ActivationRequirementsNode;
        public ProtoQuestLogicNode FailureRequirementsNode;
        public bool mMarkComplete;
        public bool InBattle;
        public bool Optional;
        public bool DisableCitizensOnActivation;
        public bool EnableCitizensOnActivation;
        public bool PandoraFreeOfferOnActivation;
        public ShowDialogDefinition DialogToShowOnActivation;
        /// <summary>
        /// Load reads this only when DisplayInQuestViewer is true, with no presence flag of its
        /// own, so on a freshly built quest that is not shown in the viewer it stays null.
        /// </summary>
        public QuestDetails QuestDetails;
        public ShowArrowDefinition ArrowToShowOnActivation;
        public HighlightItemDefinition HighlightItemOnActivation;
        public QuestShowMeDefinition QuestShowMe;
        public CameraMoveDefinition CameraMoveOnActivation;
        /// <summary>
        /// Filled by Load from the stream after the UI show/hide lists. The copy constructor gives
        /// the copy its own list holding the same actions.
        /// </summary>
        public List<ProtoDialog.ProtoButtonAction> ActionsOnActivation;
        public List<string> EnableButtonsOnActivation;
        public List<string> DisableButtonsOnActivation;
        public List<string> EnableButtonsOnCompletion;
        public List<string> DisableButtonsOnCompletion;
        public List<string> EnableBuildingsOnActivation;
        public List<string> DisableBuildingsOnActivation;
        public List<string> EnableBuildingsOnCompletion;
        public List<string> DisableBuildingsOnCompletion;
        public string AnimTriggerToSetOnActivation;
        public string AnimBoolToSetOnActivation;
        public string AnimTriggerTargetOnActivation;
        public string InstakillTargetOnActivation;
        public bool EnableLongTapOnActivation;
        public bool DisableLongTapOnActivation;
        public bool EnableBuildingMovementOnActivation;
        public bool DisableBuildingMovementOnActivation;
        public bool EnableBuildingMovementOnCompletion;
        public bool DisableBuildingMovementOnCompletion;
        public bool TempleSetVisibleOnActivation;
        public bool EnableWorldNodeClickOnActivation;
        public bool DisableWorldNodeClickOnActivation;
        public bool EnableWorldNodeClickOnCompletion;
        public bool DisableWorldNodeClickOnCompletion;
        public bool EnableFogClickOnActivation;
        public bool DisableFogClickOnActivation;
        public bool EnableFogClickOnCompletion;
        public bool DisableFogClickOnCompletion;
        public bool EnableHomeOnOdysseyClickOnActivation;
        public bool DisableHomeOnOdysseyClickOnActivation;
        public bool EnableHomeOnOdysseyClickOnCompletion;
        public bool DisableHomeOnOdysseyClickOnCompletion;
        public bool EnableDeselectionOnActivation;
        public bool DisableDeselectionOnActivation;
        public bool EnableDeselectionOnCompletion;
        public bool DisableDeselectionOnCompletion;
        public bool EnableCameraMovementOnActivation;
        public bool DisableCameraMovementOnActivation;
        public bool EnableCameraMovementOnCompletion;
        public bool DisableCameraMovementOnCompletion;
        public bool EnableGameFeedOnActivation;
        public bool DisableGameFeedOnActivation;
        public bool EnableGameFeedOnCompletion;
        public bool DisableGameFeedOnCompletion;
        public List<string> ShowUIOnActivation;
        public List<string> HideUIOnActivation;
        public List<string> ShowUIOnCompletion;
        public List<string> HideUIOnCompletion;
        public bool CompleteFTUEOnCompletion;
        public bool DisplayInQuestViewer;
        public bool ManagerActivated;
        public bool ShowMeOnActivation;
        public bool EndBattleOnActivation;
        public bool ClearDeckOnActivation;
        public bool AutoFillDeckOnActivation;
        public bool ShowVersusOnActivation;
        public bool HideDeployZoneOnActivation;
        public bool IsJitftue;
        public AITroopDeployment DeploymentOnActivation;
        /// <summary>
        /// Load never reads this field, so a loaded quest keeps the empty-string default. Only the
        /// copy constructor replaces it, with the source's value.
        /// </summary>
        public string RequiredOpenDialog = string.Empty;
        /// <summary>
        /// Starts at FixedPointNumber.Zero. Load overwrites it unconditionally, reading it right
        /// after Limit.
        /// </summary>
        public FixedPointNumber PerformActionDelay = FixedPointNumber.Zero;
        public AIBattleDefinition PerformAIBattleOnActivation;
        public PveBattleDefinition PerformPveBattleOnActivation;
        public SuggestGameFeedDefinition SuggestGameFeedOnCompletion;
        /// <summary>
        /// Load reads this with BinaryReader.ReadString, so after loading it is never null, though
        /// it may be empty.
        /// </summary>
        public string AssignFTUEBattleOnActivation = string.Empty;
        /// <summary>
        /// Neither Load nor the copy constructor assigns this string, so it keeps its empty initial
        /// value unless other code sets it. AmbientSpawnOnActivationId is the field that both of
        /// them handle.
        /// </summary>
        public string AmbientSpawnOnActivation = string.Empty;
        public ProtoId AmbientSpawnOnActivationId = ProtoId.Null;
        public string SetTipOfTheDayOnActivation = string.Empty;
        /// <summary>
        /// The copy constructor assigns this reference directly. A copied quest therefore shares
        /// this list object with its source, and a change made through either one is seen by both.
        /// </summary>
        public List<string> SetDeckOnActivation = new List<string>();
        
        public bool CompleteOnSessionRestart;

        /// <summary>
        /// The default constructor sets this to LimitType.Once. Load overwrites it with a 7-bit
        /// encoded integer cast straight to the enum without a range check, so any number in the
        /// stream becomes the field's value.
        /// </summary>
        public LimitType Limit;

        public bool IsSocial;

        /// <summary>
        /// Both reward ids start as ProtoId.Null and are always read from the stream. An absent
        /// reward is therefore stored as a null id value rather than signalled by a presence flag.
        /// </summary>
        public ProtoId RewardsToGrantOnActivationId = ProtoId.Null;
        public ProtoId RewardsToGrantOnCompletionId = ProtoId.Null;

        //Linked list (using Id)
        public ProtoId ParentQuestId = ProtoId.Null;

        /// <summary>
        /// The copy constructor assigns this list by reference, so a copy and its source hold the
        /// same node list, unlike most other lists, which are duplicated.
        /// </summary>
        public List<ProtoQuestLogicNode> UXLogicNodes = new List<ProtoQuestLogicNode>();

        /// <summary>
        /// Creates every list field empty, so Load can pass them to ReadList and the copy
        /// constructor can wrap them in new List instances without null checks. It also sets Limit
        /// to Once, the value a quest has before any data is loaded.
        /// </summary>
        public ProtoQuest()
        {
            QuestIdsRequiredForActivation = new List<ProtoId>();
            Counters = new List<ProtoQuestCounter>();
            EnableButtonsOnActivation = new List<string>();
            DisableButtonsOnActivation = new List<string>();
            EnableButtonsOnCompletion = new List<string>();
            DisableButtonsOnCompletion = new List<string>();
            ShowUIOnActivation = new List<string>();
            HideUIOnActivation = new List<string>();
            ShowUIOnCompletion = new List<string>();
            HideUIOnCompletion = new List<string>();
            EnableBuildingsOnActivation = new List<string>();
            DisableBuildingsOnActivation = new List<string>();
            EnableBuildingsOnCompletion = new List<string>();
            DisableBuildingsOnCompletion = new List<string>();
            SetTipOfTheDayOnActivation = string.Empty;

            ActionsOnActivation = new List<ProtoDialog.ProtoButtonAction>();

            EnableBuildingMovementOnActivation = false;
            DisableBuildingMovementOnActivation = false;
            EnableBuildingMovementOnCompletion = false;
            DisableBuildingMovementOnCompletion = false;

            EnableDeselectionOnActivation = false;
            DisableDeselectionOnActivation = false;
            EnableDeselectionOnCompletion = false;
            DisableDeselectionOnCompletion = false;

            EnableCameraMovementOnActivation = false;
            DisableCameraMovementOnActivation = false;
            EnableCameraMovementOnCompletion = false;
            DisableCameraMovementOnCompletion = false;

            EnableWorldNodeClickOnActivation = false;
            DisableWorldNodeClickOnActivation = false;
            EnableWorldNodeClickOnCompletion = false;
            DisableWorldNodeClickOnCompletion = false;
            
            EnableFogClickOnActivation = false;
            DisableFogClickOnActivation = false;
            EnableFogClickOnCompletion = false;
            DisableFogClickOnCompletion = false;

            EnableHomeOnOdysseyClickOnActivation = false;
            DisableHomeOnOdysseyClickOnActivation = false;
            EnableHomeOnOdysseyClickOnCompletion = false;
            DisableHomeOnOdysseyClickOnCompletion = false;

            EnableGameFeedOnActivation = false;
            DisableGameFeedOnActivation = false;
            EnableGameFeedOnCompletion = false;
            DisableGameFeedOnCompletion = false;

            IsSocial = false;

            Limit = LimitType.Once;
        }

        /// <summary>
        /// Lists are copied into new List instances with the same elements: adding to or removing
        /// from the copy leaves the source's list unchanged, but the elements are not cloned.
        /// Definition objects such as the dialog, arrow, camera and battle definitions are assigned
        /// by reference and shared.
        /// </summary>
        public ProtoQuest(ProtoQuest q)
        {
            // Of the base class's state, only Name is copied here.
            Name = q.Name;
            QuestIdsRequiredForActivation = new List<ProtoId>(q.QuestIdsRequiredForActivation);
            Counters = new List<ProtoQuestCounter>(q.Counters);

            // The logic nodes are rebuilt through ProtoQuestLogicNode's own constructor rather
            // than shared. The null guards keep an absent node absent in the copy.
            if (q.CompletionRequirementsNode != null)
            {
                CompletionRequirementsNode = new ProtoQuestLogicNode(q.CompletionRequirementsNode);
            }
            if (q.ActivationRequirementsNode != null)
            {
                ActivationRequirementsNode = new ProtoQuestLogicNode(q.ActivationRequirementsNode);
            }
            if (q.FailureRequirementsNode != null)
            {
                FailureRequirementsNode = new ProtoQuestLogicNode(q.FailureRequirementsNode);
            }

            EnableButtonsOnActivation = new List<string>(q.EnableButtonsOnActivation);
            DisableButtonsOnActivation = new List<string>(q.DisableButtonsOnActivation);
            EnableButtonsOnCompletion = new List<string>(q.EnableButtonsOnCompletion);
            DisableButtonsOnCompletion = new List<string>(q.DisableButtonsOnCompletion);
            ActionsOnActivation = new List<ProtoDialog.ProtoButtonAction>(q.ActionsOnActivation);
            EnableBuildingsOnActivation = new List<string>(q.EnableBuildingsOnActivation);
            DisableBuildingsOnActivation = new List<string>(q.DisableBuildingsOnActivation);
            EnableBuildingsOnCompletion = new List<string>(q.EnableBuildingsOnCompletion);
            DisableBuildingsOnCompletion = new List<string>(q.DisableBuildingsOnCompletion);
            AnimTriggerTargetOnActivation = q.AnimTriggerTargetOnActivation;
            AnimBoolToSetOnActivation = q.AnimBoolToSetOnActivation;
            AnimTriggerToSetOnActivation = q.AnimTriggerToSetOnActivation;
            EnableCitizensOnActivation = q.EnableCitizensOnActivation;
            DisableCitizensOnActivation = q.DisableCitizensOnActivation;
            SetTipOfTheDayOnActivation = q.SetTipOfTheDayOnActivation;
            InstakillTargetOnActivation = q.InstakillTargetOnActivation;
            AssignFTUEBattleOnActivation = q.AssignFTUEBattleOnActivation;
            EnableLongTapOnActivation = q.EnableLongTapOnActivation;
            DisableLongTapOnActivation = q.DisableLongTapOnActivation;
            EnableBuildingMovementOnActivation = q.EnableBuildingMovementOnActivation;
            DisableBuildingMovementOnActivation = q.DisableBuildingMovementOnActivation;
            EnableBuildingMovementOnCompletion = q.EnableBuildingMovementOnCompletion;
            DisableBuildingMovementOnCompletion = q.DisableBuildingMovementOnCompletion;

            EnableDeselectionOnActivation = q.EnableDeselectionOnActivation;
            DisableDeselectionOnActivation = q.DisableDeselectionOnActivation;
            EnableDeselectionOnCompletion = q.EnableDeselectionOnCompletion;
            DisableDeselectionOnCompletion = q.DisableDeselectionOnCompletion;

            EnableCameraMovementOnActivation = q.EnableCameraMovementOnActivation;
            DisableCameraMovementOnActivation = q.DisableCameraMovementOnActivation;
            EnableCameraMovementOnCompletion = q.EnableCameraMovementOnCompletion;
            DisableCameraMovementOnCompletion = q.DisableCameraMovementOnCompletion;

            EnableWorldNodeClickOnActivation = q.EnableWorldNodeClickOnActivation;
            DisableWorldNodeClickOnActivation = q.DisableWorldNodeClickOnActivation;
            EnableWorldNodeClickOnCompletion = q.EnableWorldNodeClickOnCompletion;
            DisableWorldNodeClickOnCompletion = q.DisableWorldNodeClickOnCompletion;

            EnableFogClickOnActivation = q.EnableFogClickOnActivation;
            DisableFogClickOnActivation = q.DisableFogClickOnActivation;
            EnableFogClickOnCompletion = q.EnableFogClickOnCompletion;
            DisableFogClickOnCompletion = q.DisableFogClickOnCompletion;

            EnableHomeOnOdysseyClickOnActivation = q.EnableHomeOnOdysseyClickOnActivation;
            DisableHomeOnOdysseyClickOnActivation = q.DisableHomeOnOdysseyClickOnActivation;
            EnableHomeOnOdysseyClickOnCompletion = q.EnableHomeOnOdysseyClickOnCompletion;
            DisableHomeOnOdysseyClickOnCompletion = q.DisableHomeOnOdysseyClickOnCompletion;

            EnableGameFeedOnActivation = q.EnableGameFeedOnActivation;
            DisableGameFeedOnActivation = q.DisableGameFeedOnActivation;
            EnableGameFeedOnCompletion = q.EnableGameFeedOnCompletion;
            DisableGameFeedOnCompletion = q.DisableGameFeedOnCompletion;

            ShowUIOnActivation = new List<string>(q.ShowUIOnActivation);
            HideUIOnActivation = new List<string>(q.HideUIOnActivation);
            ShowUIOnCompletion = new List<string>(q.ShowUIOnCompletion);
            HideUIOnCompletion = new List<string>(q.HideUIOnCompletion);
            RequiredOpenDialog = q.RequiredOpenDialog;
            IsJitftue = q.IsJitftue;

            PerformActionDelay = q.PerformActionDelay;
            mMarkComplete = q.mMarkComplete;
            Optional = q.Optional;
            InBattle = q.InBattle;

            PandoraFreeOfferOnActivation = q.PandoraFreeOfferOnActivation;
            CompleteFTUEOnCompletion = q.CompleteFTUEOnCompletion;
            ClearDeckOnActivation = q.ClearDeckOnActivation;
            // Unlike the other list fields above, this line copies the reference, not the list
            // contents.
            SetDeckOnActivation = q.SetDeckOnActivation;
            AutoFillDeckOnActivation = q.AutoFillDeckOnActivation;
            ShowVersusOnActivation = q.ShowVersusOnActivation;
            HideDeployZoneOnActivation = q.HideDeployZoneOnActivation;

            DialogToShowOnActivation = q.DialogToShowOnActivation;
            HighlightItemOnActivation = q.HighlightItemOnActivation;
            QuestShowMe = q.QuestShowMe;
            TempleSetVisibleOnActivation = q.TempleSetVisibleOnActivation;

            AmbientSpawnOnActivationId = q.AmbientSpawnOnActivationId;
            
            QuestDetails = q.QuestDetails;
            ArrowToShowOnActivation = q.ArrowToShowOnActivation;
            CameraMoveOnActivation = q.CameraMoveOnActivation;
            DisplayInQuestViewer = q.DisplayInQuestViewer;
            SuggestGameFeedOnCompletion = q.SuggestGameFeedOnCompletion;
            ManagerActivated = q.ManagerActivated;
            ShowMeOnActivation = q.ShowMeOnActivation;
            EndBattleOnActivation = q.EndBattleOnActivation;

            RewardsToGrantOnActivationId = q.RewardsToGrantOnActivationId;
            RewardsToGrantOnCompletionId = q.RewardsToGrantOnCompletionId;

            ParentQuestId = q.ParentQuestId;
            PerformAIBattleOnActivation = q.PerformAIBattleOnActivation;
            DeploymentOnActivation = q.DeploymentOnActivation;
            PerformPveBattleOnActivation = q.PerformPveBattleOnActivation;

            // The reference is shared here too, so editing the UX node list of either quest
            // affects both.
            UXLogicNodes = q.UXLogicNodes;

            CompleteOnSessionRestart = q.CompleteOnSessionRestart;
            IsSocial = q.IsSocial;
            Limit = q.Limit;
        }

        /// <summary>
        /// True only when all three checks pass. For example, DisplayInQuestViewer false,
        /// SuggestGameFeedOnCompletion null and IsJitftue false give true. Setting
        /// DisplayInQuestViewer to true, or loading any game feed suggestion, gives false.
        /// </summary>
        public bool IsFTUE
        {
            get
            {
                return !this.DisplayInQuestViewer && this.SuggestGameFeedOnCompletion == null && !this.IsJitftue;
            }
        }

        /// <summary>
        /// Scans Counters in list order and returns the first counter whose Name equals the
        /// argument. With duplicate names, later counters are never returned. Returns null when no
        /// counter matches, including when the list is empty.
        /// </summary>
        public ProtoQuestCounter GetProtoCounter(string name)
        {
            foreach (var counter in Counters)
            {
                // String == compares ordinally, so the match is case-sensitive and "Kills" does
                // not find "kills".
                if (counter.Name == name)
                {
                    return counter;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new list on every read, so callers may change the result freely and repeated
        /// reads cost a full pass over Counters.
        /// </summary>
        public List<string> CountersToBeCompleted
        {
            get
            {
                var namesList = new List<string>();
                foreach (var counter in Counters)
                {
                    // A counter is listed when it has any description or any image. A null
                    // Description also passes this test, because null is not equal to
                    // string.Empty. Only a counter with an exactly empty description and a null
                    // Image is left out.
                    if (counter.Description != string.Empty || counter.Image != null)
                    {
                        namesList.Add(counter.Name);
                    }
                }
                return namesList;
            }
        }

        /// <summary>
        /// The quest holds at most one AI battle definition, so this returns it only when it exists
        /// and its Name equals the argument, and null in every other case.
        /// </summary>
        public AIBattleDefinition GetAIBattleDefinition(string name)
        {
            if (PerformAIBattleOnActivation != null && PerformAIBattleOnActivation.Name == name)
            {
                return PerformAIBattleOnActivation;
            }
            return null;
        }

		/// <summary>
		/// Same rule as GetAIBattleDefinition, applied to the single PvE battle definition.
		/// </summary>
		public PveBattleDefinition GetPveBattleDefinition(string name)
		{
			if (PerformPveBattleOnActivation != null && PerformPveBattleOnActivation.Name == name)
			{
				return PerformPveBattleOnActivation;
			}
			return null;
		}

		public bool HasParent
		{
			get
			{
				return ParentQuestId.IsNotNull;
			}
		}

		/// <summary>
		/// The order of reads below is the stream layout itself. Moving, adding or removing any
		/// read shifts every later field and corrupts the rest of the quest. Fields whose presence
		/// flag reads false are not reset, so they keep whatever value the instance already held.
		/// </summary>
		public override void Load(BinaryReader reader)
		{
			// The base part of the record comes first in the stream, so it must be read before any
			// quest field.
			base.Load(reader);

			reader.ReadList(QuestIdsRequiredForActivation);
			reader.ReadList(Counters);
			reader.ReadNullable(out CompletionRequirementsNode);
			reader.ReadNullable(out ActivationRequirementsNode);
			reader.ReadNullable(out FailureRequirementsNode);
			mMarkComplete = reader.ReadBoolean();
			InBattle = reader.ReadBoolean();
			Optional = reader.ReadBoolean();
			PandoraFreeOfferOnActivation = reader.ReadBoolean();
			CompleteFTUEOnCompletion = reader.ReadBoolean();
			// Each optional definition is stored as a boolean presence flag, followed by the
			// definition's own data only when the flag is true.
			if (reader.ReadBoolean())
			{
				DialogToShowOnActivation = new ShowDialogDefinition();
				DialogToShowOnActivation.Load(reader);
			}
			if (reader.ReadBoolean())
			{
				ArrowToShowOnActivation = new ShowArrowDefinition();
				ArrowToShowOnActivation.Load(reader);
			}
			if (reader.ReadBoolean())
			{
				HighlightItemOnActivation = new HighlightItemDefinition();
				HighlightItemOnActivation.Load(reader);
			}
			if (reader.ReadBoolean())
			{
				QuestShowMe = new QuestShowMeDefinition();
				QuestShowMe.Load(reader);
            }
            if (reader.ReadBoolean())
            {
                CameraMoveOnActivation = new CameraMoveDefinition();
                CameraMoveOnActivation.Load(reader);
            }

            reader.ReadList(EnableButtonsOnActivation);
			reader.ReadList(DisableButtonsOnActivation);
			reader.ReadList(EnableButtonsOnCompletion);
			reader.ReadList(DisableButtonsOnCompletion);

			reader.ReadList(EnableBuildingsOnActivation);
			reader.ReadList(DisableBuildingsOnActivation);
			reader.ReadList(EnableBuildingsOnCompletion);
			reader.ReadList(DisableBuildingsOnCompletion);
			EnableBuildingMovementOnActivation = reader.ReadBoolean();
			DisableBuildingMovementOnActivation = reader.ReadBoolean();
			EnableBuildingMovementOnCompletion = reader.ReadBoolean();
			DisableBuildingMovementOnCompletion = reader.ReadBoolean();

			EnableDeselectionOnActivation = reader.ReadBoolean();
			DisableDeselectionOnActivation = reader.ReadBoolean();
			EnableDeselectionOnCompletion = reader.ReadBoolean();
			DisableDeselectionOnCompletion = reader.ReadBoolean();

			EnableCameraMovementOnActivation = reader.ReadBoolean();
			DisableCameraMovementOnActivation = reader.ReadBoolean();
			EnableCameraMovementOnCompletion = reader.ReadBoolean();
			DisableCameraMovementOnCompletion = reader.ReadBoolean();

			EnableFogClickOnActivation = reader.ReadBoolean();
			DisableFogClickOnActivation = reader.ReadBoolean();
			EnableFogClickOnCompletion = reader.ReadBoolean();
			DisableFogClickOnCompletion = reader.ReadBoolean();

			EnableWorldNodeClickOnActivation = reader.ReadBoolean();
			DisableWorldNodeClickOnActivation = reader.ReadBoolean();
			EnableWorldNodeClickOnCompletion = reader.ReadBoolean();
			DisableWorldNodeClickOnCompletion = reader.ReadBoolean();

			EnableHomeOnOdysseyClickOnActivation = reader.ReadBoolean();
			DisableHomeOnOdysseyClickOnActivation = reader.ReadBoolean();
			EnableHomeOnOdysseyClickOnCompletion = reader.ReadBoolean();
			DisableHomeOnOdysseyClickOnCompletion = reader.ReadBoolean();

			EnableGameFeedOnActivation = reader.ReadBoolean();
			DisableGameFeedOnActivation = reader.ReadBoolean();
			EnableGameFeedOnCompletion = reader.ReadBoolean();
			DisableGameFeedOnCompletion = reader.ReadBoolean();

			reader.ReadList(ShowUIOnActivation);
			reader.ReadList(HideUIOnActivation);
			reader.ReadList(ShowUIOnCompletion);
			reader.ReadList(HideUIOnCompletion);

			reader.ReadList(ActionsOnActivation);

			// DisplayInQuestViewer must be read before the QuestDetails block, because its value
			// alone decides whether that block exists in the stream. ManagerActivated sits between
			// them.
			DisplayInQuestViewer = reader.ReadBoolean();
			ManagerActivated = reader.ReadBoolean();
			if (this.DisplayInQuestViewer)
			{
				QuestDetails = new QuestDetails();

				QuestDetails.Load(reader);
			}

			RewardsToGrantOnActivationId = reader.Read<ProtoId>();
			RewardsToGrantOnCompletionId = reader.Read<ProtoId>();

			ShowMeOnActivation = reader.ReadBoolean();
			EndBattleOnActivation = reader.ReadBoolean();

			ParentQuestId = reader.Read<ProtoId>();

			// From here, optional objects are read through reader.Read<T> after their presence
			// flag, instead of being constructed and then loaded in place as the definitions above
			// are.
			if (reader.ReadBoolean())
			{
				PerformAIBattleOnActivation = reader.Read<AIBattleDefinition>();
			}
            AmbientSpawnOnActivationId = reader.Read<ProtoId>();
            // Reads into the existing UXLogicNodes list. On a quest made by the copy constructor,
            // that list object is also held by the source quest.
            reader.ReadList(UXLogicNodes);

            if (reader.ReadBoolean())
            {
                PerformPveBattleOnActivation = reader.Read<PveBattleDefinition>();
            }

            if (reader.ReadBoolean())
            {
                SuggestGameFeedOnCompletion = reader.Read<SuggestGameFeedDefinition>();
            }
            IsSocial = reader.ReadBoolean();
			// The enum is stored compactly as a 7-bit encoded integer rather than a fixed-size
			// field.
			Limit = (LimitType) reader.Read7BitEncodedInt32();

            PerformActionDelay = reader.Read<FixedPointNumber>();
            // These three strings and InstakillTargetOnActivation use ReadNullableString, so
            // unlike the strings read near the end they may be null after loading.
            AnimTriggerToSetOnActivation = reader.ReadNullableString();
            AnimTriggerTargetOnActivation = reader.ReadNullableString();
            AnimBoolToSetOnActivation = reader.ReadNullableString();
            EnableCitizensOnActivation = reader.ReadBoolean();
            DisableCitizensOnActivation = reader.ReadBoolean();
            InstakillTargetOnActivation = reader.ReadNullableString();

            // The deployment uses the same nullable encoding as the requirement nodes, leaving it
            // null when the stream marks it absent.
            reader.ReadNullable(out DeploymentOnActivation);
            ClearDeckOnActivation = reader.ReadBoolean();
            AutoFillDeckOnActivation = reader.ReadBoolean();
            ShowVersusOnActivation = reader.ReadBoolean();
            TempleSetVisibleOnActivation = reader.ReadBoolean();
            HideDeployZoneOnActivation = reader.ReadBoolean();

            // Unlike the other ReadList calls, this one assigns the returned list back to the
            // field.
            SetDeckOnActivation = reader.ReadList(SetDeckOnActivation);
            IsJitftue = reader.ReadBoolean();
            // BinaryReader.ReadString reads a length-prefixed string and never yields null, which
            // replaces the empty-string default with the stored text.
            SetTipOfTheDayOnActivation = reader.ReadString();

            AssignFTUEBattleOnActivation = reader.ReadString();

            // The long-tap flags are the last fields in the record. Any field added to the stream
            // must be read at the end, after them, to keep this order.
            EnableLongTapOnActivation = reader.ReadBoolean();
            DisableLongTapOnActivation = reader.ReadBoolean();
        }
	}

    /// <summary>
    /// Marks a field or property as a reference to a quest. It may be applied only once per member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoQuestReferenceAttribute : ProtoDataReferenceAttribute
    {
    }
}
