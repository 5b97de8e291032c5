/*
 * Central UI controller that registers each dialog type's prefab path in Awake, loads prefabs on
 * demand, and keeps a stack of open dialogs with ordered sort values. A push adds a
 * DialogStackInfo to mDialogStack at once and then calls RequestDialog. When the asset arrives,
 * Update notifies the type info, which creates the instance and runs the Setup, PreShow and
 * ShowDialog callback chain. Pops work down from the top, release requests or destroy instances,
 * reshow dialogs that a fullscreen entry had hidden, and refocus the new top. The same object also
 * runs the loading screen, the title dialog, quest toasters, message boxes, and a queue that holds
 * further error boxes while one is on the stack.
 */
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Invoked with a dialog type and a millisecond count; it is set together with the transition
    /// handler through SetDialogTimeToFirstShowHandler.
    /// </summary>
    public Action<Type, long> DialogTimeToFirstShowHandler;
    /// <summary>
    /// Receives the dialog type, a stage name ("RequestDialog", "PreShow", "ShowDialog" or
    /// "Callback") and the milliseconds since the previous stage. PushDialogTiming calls it from
    /// the setup-state PushDialog overload.
    /// </summary>
    public Action<Type, string, long> DialogTransitionTimingHandler;

    /// <summary>
    /// Default parent for registered dialogs. When a type info's node is this object, instancing
    /// parents the new dialog through its RectTransform.
    /// </summary>
    public UIManagerNode uGuiNode;
    /// <summary>
    /// Set when the title dialog request completes and cleared by HideAndUnloadTitleDialog. Start
    /// shows it only when it is already assigned in the scene. UpdateSpecialDialogZOrders pins it
    /// at 100 while it is showing.
    /// </summary>
    public TitleDialog TitleDialog;
    /// <summary>
    /// One toaster reused for every quest notification. It is set up and shown in place and never
    /// becomes a dialog stack entry.
    /// </summary>
    public QuestToaster QuestToasterInstance;
    /// <summary>
    /// Canvas whose sorting order UpdateSpecialDialogZOrders fixes at 104. Its GameObject is also
    /// the target handed to text-only quest toasters.
    /// </summary>
    public Canvas ArrowIndicators;
    public DarkeningLayer DarkeningLayer;
    public Tooltip Tooltip;
    public StatTooltip StatTooltip;
    public SpinnerDialog Spinner;
    /// <summary>
    /// Created from the LoadingScreen resource in Awake when not assigned, so the load screen
    /// methods can use it without a null check.
    /// </summary>
    public LoadingScreen mLoadingScreen;
    /// <summary>
    /// Name of the dialog that must be on top before PopLoadScreen fades the screen out; an empty
    /// or null value lets the fade happen at once.
    /// </summary>
    public string DialogNameToPopLoadScreen;
    public bool DragAndDrop;
    public static VersusDialog VersusDialog;
    public static VersusShieldDialog VersusShieldDialog;
    public ChatDialog Chat;
    public Color GreenButton;
    public Color RedButton;
    public Color OrangeButton;
    public Color DisabledButton;
    public Color DisabledText;
    public Material UiGrayscaleMaterial;
    public Material UiGrayscaleMaterial2DRect;

    /// <summary>
    /// Assigned in Awake, so the last UIManager to wake is the one reached through Instance.
    /// </summary>
    private static UIManager mInstance;
    /// <summary>
    /// Taken from a component on the same GameObject in Awake; null if that component is absent.
    /// PopDialog checks it before use.
    /// </summary>
    private static ToasterManager mToasterInstance;
    private static FlyOffManager mFlyOffInstance;
    /// <summary>
    /// Next sort value handed to a pushed dialog. A push takes the current value and skips 1, so
    /// successive pushes from 0 get 0, 2, 3, 4. Each removed stack entry decrements it, and
    /// GoToDialog resets it to 0 after emptying the stack.
    /// </summary>
    private int mZOrder;

    /// <summary>
    /// GameObject of the last stack entry. It is null when the stack is empty or that entry's
    /// dialog has not loaded yet. Pushes add the entry before loading, so this can be null right
    /// after a push.
    /// </summary>
    public GameObject TopDialog
    {
        get
        {
            DialogStackInfo top = mDialogStack.Count > 0 ? mDialogStack[mDialogStack.Count - 1] : null;
            return top != null && top.dialog != null ? top.dialog.gameObject : null;
        }
    }

    public static UIManager Instance
    {
        get { return mInstance; }
    }

    public static ToasterManager ToasterInstance
    {
        get { return mToasterInstance; }
    }

    public static FlyOffManager FlyOffInstance
    {
        get { return mFlyOffInstance; }
    }

    /// <summary>
    /// Called at the start of the setup-state PushDialog. It hides each tooltip only when it is
    /// active and enabled, and both tooltip fields must be assigned.
    /// </summary>
    public void HideTooltips()
    {
        if (Tooltip.isActiveAndEnabled)
        {
            Tooltip.Hide();
        }
        if (StatTooltip.isActiveAndEnabled)
        {
            StatTooltip.Hide();
        }
    }

    #region Metric tracking

    /// <summary>
    /// Does nothing before an instance has woken, so handlers passed that early are dropped and not
    /// stored for later.
    /// </summary>
    public static void SetDialogTimeToFirstShowHandler(Action<Type, long> firstShowHandler, Action<Type, string, long> transitionHandler)
    {
        if (Instance!=null)
        {
            Instance.DialogTimeToFirstShowHandler = firstShowHandler;
            Instance.DialogTransitionTimingHandler = transitionHandler;
        }
    }

    #endregion

    #region Unity methods

    /// <summary>
    /// Registration must happen here, before Start and any push, because RequestDialog returns null
    /// and every PushDialog does nothing for a type without a DialogTypeInfo.
    /// </summary>
    private void Awake()
    {
        mInstance = this;
        mToasterInstance = this.gameObject.GetComponent<ToasterManager>();
        mFlyOffInstance = this.gameObject.GetComponent<FlyOffManager>();

        if (mLoadingScreen == null)
        {
            // The instance is moved to last sibling and then hidden until PushLoadScreen activates
            // it.
            var go = Instantiate(Resources.Load("LoadingScreen")) as GameObject;
            go.transform.SetAsLastSibling();
            mLoadingScreen = go.GetComponent<LoadingScreen>();
            mLoadingScreen.gameObject.SetActive(false);
        }

        // The arguments are the parent node, the asset path later passed to
        // AssetManager.RequestAsset, whether the dialog is fullscreen (it hides showing entries
        // below it), and whether chat is shown while it is focused.
        RegisterDialogType<TitleDialog>(this.uGuiNode, "UI/TitleDialog", true);
        RegisterDialogType<BuilderOverlay>(this.uGuiNode, "UI/BuilderOverlay/BuilderOverlayCanvas", true, true);
        // The PlayerPrefs flag picks the battle overlay prefab: 0 selects the old canvas, and any
        // other value, or a missing key through the default of 1, selects the new one.
        // ReregisterBattleDialog repeats this choice later.
        RegisterDialogType<BattleOverlay>(this.uGuiNode, PlayerPrefs.GetInt("UsePrototypeBattle", 1) == 0 ? "UI/BattleOverlay/BattleOverlayCanvas_Old" : "UI/BattleOverlay/BattleOverlayCanvas", true);
        RegisterDialogType<EditorOverlay>(this.uGuiNode, "UI/EditorOverlay/EditorOverlay", false);
        RegisterDialogType<MessageBox>(this.uGuiNode, "UI/GeneralDialogs/MessageBox", false);
		RegisterDialogType<MessageBoxNoTMP>(this.uGuiNode, "UI/GeneralDialogs/MessageBox_NoTMP", false);
		// ErrorBox uses the MessageBox prefab path under its own type key, so its requests, stack
		// entries and sort rules are tracked apart from MessageBox.
		RegisterDialogType<ErrorBox>(this.uGuiNode, "UI/GeneralDialogs/MessageBox", false);

        RegisterDialogType<ServerMessageBox>(this.uGuiNode, "UI/GeneralDialogs/ServerMessageBox", false);

        RegisterDialogType<VersusDialog>(this.uGuiNode, "UI/BattleOverlay/VersusDialog", false);
        RegisterDialogType<VersusShieldDialog>(this.uGuiNode, "UI/BattleOverlay/VersusShieldDialog", false);
        RegisterDialogType<VictoryDefeatDialog>(this.uGuiNode, "UI/BattleOverlay/VictoryDefeatDialog", false);
        RegisterDialogType<VictoryDefeatFrameDialog>(this.uGuiNode, "UI/BattleOverlay/VictoryDefeatFrameDialog", false);
        RegisterDialogType<BattleResultsDialog>(this.uGuiNode, "UI/BattleOverlay/BattleResultsDialog", false);
		RegisterDialogType<ReplayFinishedDialog>(this.uGuiNode, "UI/BattleOverlay/ReplayFinishedDialog", false);
		RegisterDialogType<SandboxOverlay>(this.uGuiNode, "UI/BuilderOverlay/SandboxOverlay", false);
        RegisterDialogType<ItemViewDialog>(this.uGuiNode, "UI/BuilderOverlay/ItemViewDialog", true);
        RegisterDialogType<ChangeGodDialog>(this.uGuiNode, "UI/Gods/ChangeGodDialog", true);
        RegisterDialogType<BoostsDialog>(this.uGuiNode, "UI/Gods/BoostsDialog", true);
        RegisterDialogType<WorldMapDialog>(this.uGuiNode, "UI/WorldMap/WorldMapDialog", true);
        RegisterDialogType<CampaignUnlockDialog>(this.uGuiNode, "UI/WorldMap/CampaignUnlockDialog", true);
        RegisterDialogType<EnemyDetailDialog>(this.uGuiNode, "UI/WorldMap/EnemyDetailDialog", false);
        RegisterDialogType<LeaderboardDialog>(this.uGuiNode, "UI/BuilderOverlay/LeaderboardDialog", true);
        RegisterDialogType<CodexPlaceBuildingDialogReplacement>(this.uGuiNode, "UI/BuilderOverlay/CodexPlaceBuildingDialogReplacement", true);
        RegisterDialogType<AccountDialog>(this.uGuiNode, "UI/GeneralDialogs/AccountDialog", false);
        RegisterDialogType<GemUseDialog>(this.uGuiNode, "UI/BuilderOverlay/GemUseDialog", false);
        RegisterDialogType<GemStoreDialog>(this.uGuiNode, "UI/BuilderOverlay/GemStoreDialog", true);
        RegisterDialogType<QuestMessage>(this.uGuiNode, "UI/BuilderOverlay/QuestMessage", false);
        RegisterDialogType<QuestToaster>(this.uGuiNode, "UI/BuilderOverlay/QuestToaster", false);
        RegisterDialogType<CampaignMenu>(this.uGuiNode, "UI/WorldMap/CampaignMenu", true);
        RegisterDialogType<SocialDialog>(this.uGuiNode, "UI/Social/SocialDialog", false);
        RegisterDialogType<FeedElementViewDialog>(this.uGuiNode, "UI/Social/FeedElementViewDialog", false);
        RegisterDialogType<QuestsDialog>(this.uGuiNode, "UI/BuilderOverlay/QuestsDialog", false);
        RegisterDialogType<LanguageDialog>(this.uGuiNode, "UI/Social/LanguageDialog", false);
        RegisterDialogType<FeedbackDialog>(this.uGuiNode, "UI/Social/FeedbackDialog", false);
        RegisterDialogType<GuildInfoDialog>(this.uGuiNode, "UI/Social/GuildInfoDialog", false);
        RegisterDialogType<EditGuildDialog>(this.uGuiNode, "UI/Social/EditGuildDialog", false);
        RegisterDialogType<NewGuildDialog>(this.uGuiNode, "UI/Social/NewGuildDialog", false);
        RegisterDialogType<GuildJoinedDialog>(this.uGuiNode, "UI/Social/GuildJoinedDialog", false);
        RegisterDialogType<GuildInvitesDialog>(this.uGuiNode, "UI/Social/GuildInvitesDialog", false);
        RegisterDialogType<ConnectingDialog>(this.uGuiNode, "UI/ConnectingDialog", false);
        RegisterDialogType<ShopDialog>(this.uGuiNode, "UI/Shop/ShopDialog", false);
        RegisterDialogType<PurchaseConfirmationDialog>(this.uGuiNode, "UI/Shop/PurchaseConfirmationDialog", false);
        RegisterDialogType<ShareDialog>(this.uGuiNode, "UI/GameFeed/ShareDialog", false);
        RegisterDialogType<ViewReplayDialog>(this.uGuiNode, "UI/Social/ViewReplayDialog", false);
        RegisterDialogType<CardCollectionDialog>(this.uGuiNode, "UI/BuilderOverlay/CardCollectionDialog", true);
        RegisterDialogType<FoodOfferDialog>(this.uGuiNode, "UI/BuilderOverlay/FoodOfferDialog", false);
        RegisterDialogType<ChestRewardDialog>(this.uGuiNode, "UI/BuilderOverlay/ChestRewardDialog", true);
        RegisterDialogType<ViewDeckDialog>(this.uGuiNode, "UI/BuilderOverlay/ViewDeckDialog", true);
        RegisterDialogType<UpgradingDialog>(this.uGuiNode, "UI/BuilderOverlay/UpgradingDialog", true);
        RegisterDialogType<OtherPlayerActionMenu>(this.uGuiNode, "UI/BuilderOverlay/OtherPlayerActionMenu", false);
        RegisterDialogType<TemplateDialog>(this.uGuiNode, "UI/TemplateProtoUI/TemplateDialog", true);
        // The fourth argument turns chat on whenever this overlay is pushed or refocused.
        RegisterDialogType<PlaceCardOverlay>(this.uGuiNode, "UI/BuilderOverlay/PlaceCardOverlay", false, true);
        RegisterDialogType<InspectCardDialog>(this.uGuiNode, "UI/BuilderOverlay/InspectCardDialog", false);
        RegisterDialogType<PlayerLevelUpDialog>(this.uGuiNode, "UI/BattleOverlay/PlayerLevelUpDialog", false);
        RegisterDialogType<GodLevelUpDialog>(this.uGuiNode, "UI/BattleOverlay/GodLevelUpDialog", false);
        RegisterDialogType<QuickLevelDialog>(this.uGuiNode, "UI/BuilderOverlay/QuickLevelDialog", false);
        RegisterDialogType<DarkenCameraDialog>(this.uGuiNode, "UI/DarkenCameraDialog", true);
    }

    /// <summary>
    /// Replaces the BattleOverlay entry with a new DialogTypeInfo, so the next request loads
    /// whichever prefab the current flag selects. Any cached prefab or request list of the old
    /// entry is no longer reachable from the map.
    /// </summary>
    public void ReregisterBattleDialog()
    {
        if (PlayerPrefs.GetInt("UsePrototypeBattle", 1) == 0)
        {
            RegisterDialogType<BattleOverlay>(this.uGuiNode, "UI/BattleOverlay/BattleOverlayCanvas_Old", true);
        }
        else
        {
            RegisterDialogType<BattleOverlay>(this.uGuiNode, "UI/BattleOverlay/BattleOverlayCanvas", true);
        }
    }

    private void Destroy()
    {
    }

    /// <summary>
    /// Runs after every Awake, so all dialog types are registered before the title dialog is shown
    /// here.
    /// </summary>
    private void Start()
    {
        if (TitleDialog != null)
        {
            // TitleDialog is already set, so ShowTitleDialog skips the asset request and runs its
            // PreShow and Show callback directly on the scene instance.
            ShowTitleDialog();
        }
        if (QuestToasterInstance != null)
        {
            QuestToasterInstance.gameObject.SetActive(false);
        }
        if (DarkeningLayer != null)
        {
            DarkeningLayer.gameObject.SetActive(false);
        }

        BFDebug.AssertMessageBoxCallback = ShowErrorBox;
    }

    /// <summary>
    /// Runs three checks each frame. It delivers newly loaded prefabs to waiting requests, shows
    /// pending quest toasters whose awaited dialog is on top, and turns Escape into the top
    /// dialog's exit button.
    /// </summary>
    private void Update()
    {
        foreach (var kv in mDialogTypeInfo)
        {
            DialogTypeInfo info = kv.Value;
            // True only after a prefab load, or a request on an already loaded type, has set
            // notifyRequests. Notify clears the flag so each batch is delivered once.
            if (info.RequiresNotificationUpdate)
            {
                info.Notify();
            }
        }

        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = PendingQuestToasters.Count - 1; i >= 0; --i)
        {
            ProtoQuest quest = PendingQuestToasters[i];
            bool watchForDialog = false;
            // An empty WaitForDialog shows the toaster at once. Otherwise it waits until the top
            // dialog's GameObject name contains that text; for example, a clone named
            // "QuestsDialog(Clone)" contains "QuestsDialog".
            if (string.IsNullOrEmpty(quest.DialogToShowOnActivation.WaitForDialog))
            {
                watchForDialog = true;
            }
            else if (TopDialog != null && TopDialog.name.Contains(quest.DialogToShowOnActivation.WaitForDialog))
            {
                watchForDialog = true;
            }

            if (watchForDialog)
            {
                QuestToasterInstance.Setup(
                    new QuestToaster.SetupState() { protoQuest = quest },
                    () =>
                    {
                        QuestToasterInstance.PreShow(()=>
                            {
                                // Sorted at 105, above message boxes at 103 and arrow indicators
                                // at 104. Once it is showing, the next UpdateSpecialDialogZOrders
                                // call raises it to 150.
                                QuestToasterInstance.SetZOrder(105);
                                QuestToasterInstance.Show();
                            });
                    });
                
                PendingQuestToasters.RemoveAt(i);
            }
        }

        RTSBuilderSim sim = EVVONEX.Anvil.Anvil.BuilderSim;

        // Escape triggers the top dialog's exit button only when no builder sim exists or its FTUE
        // is complete, and only while that dialog's CanvasGroup is interactable. Dialogs
        // instantiated by a request always receive a CanvasGroup, so the lookup finds one for
        // them.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (sim == null || sim.QuestManager.IsFTUEComplete)
            {
                if (TopDialog != null && TopDialog.GetComponent<CanvasGroup>().interactable)
                {
                    TopDialog.GetComponent<DialogBase>().OnExitButtonClicked();
                }
            }
        }
    }

    #endregion

    #region Type registration

    /// <summary>
    /// Maps each registered dialog type to its load state. RegisterDialogType assigns through the
    /// indexer, so registering a type again replaces its entry, including the cached prefab and
    /// request list.
    /// </summary>
    private Dictionary<Type, DialogTypeInfo> mDialogTypeInfo = new Dictionary<Type, DialogTypeInfo>();

    /// <summary>
    /// Per-type registration and load state. prefab is set when the asset request succeeds and
    /// cleared when the type's last request is released. notifyRequests tells the next Update to
    /// hand the prefab to every queued request.
    /// </summary>
    public sealed class DialogTypeInfo
    {
        public Type type;
        public UIManagerNode node;
        public string path;
        public bool isFullscreen;
        public bool showsChat;

        public GameObject prefab;
        /// <summary>
        /// Non-null while a load is in flight, which stops RequestDialog from starting a second
        /// load for the same type.
        /// </summary>
        public EVVONEX.Unity.IAssetRequest<GameObject> prefabAssetRequest;
        public bool notifyRequests;
        public List<DialogRequest> requests = new List<DialogRequest>();
        public List<DialogStackInfo> stackInfos = new List<DialogStackInfo>();

        public bool RequiresNotificationUpdate
        {
            get
            {
                return notifyRequests && requests.Count > 0;
            }
        }
        /// <summary>
        /// Visits every queued request, including ones already served. A served request with a
        /// dialog skips instancing, and its callback was nulled after first use, so it neither
        /// instantiates again nor calls back twice.
        /// </summary>
        public void Notify()
        {
            if (notifyRequests)
            {
                notifyRequests = false;
                for (int i=0; i<requests.Count; ++i)
                {
                    requests[i].OnDialogTypeLoaded(this);
                }
            }
        }
    }

    /// <summary>
    /// Untyped base that lets one list on a type info hold requests for any dialog type. instance
    /// chooses between a new copy of the prefab and the component on the prefab asset itself.
    /// </summary>
    public class DialogRequest
    {
        public readonly Type dialogType;
        public readonly bool instance;

        public DialogRequest(Type dialogType, bool instance)
        {
            this.dialogType = dialogType;
            this.instance = instance;
        }

        public virtual void Notify()
        {
        }

        public virtual void Cleanup()
        {
        }

        public virtual void OnDialogTypeLoaded(DialogTypeInfo info)
        {
        }
    }

    /// <summary>
    /// Typed request that holds the dialog it produced and a one-shot callback receiving it.
    /// </summary>
    public sealed class DialogRequest<T> : DialogRequest where T : DialogBase
    {
        public T dialog;
        public Action<T> callback;

        public DialogRequest(bool instance)
            : base(typeof(T), instance)
        {
        }

        /// <summary>
        /// Runs during Update's notify pass. With instance set, it clones the prefab, adds a
        /// CanvasGroup if needed, sets its alpha to 0 so the clone is invisible when activated,
        /// parents it under the type's node, activates it and resets its scale. Without instance,
        /// it takes the component from the prefab asset.
        /// </summary>
        public override void OnDialogTypeLoaded(DialogTypeInfo info)
        {
            if (dialog == null)
            {
                if (instance)
                {
                    GameObject go = UnityEngine.Object.Instantiate(info.prefab);

                    //auto add canvasgroup
                    if (go.GetComponent<CanvasGroup>() == null)
                    {
                        go.AddComponent<CanvasGroup>();
                    }
                    go.GetComponent<CanvasGroup>().alpha = 0f;

                    // The main uGUI node is used through its RectTransform and other nodes through
                    // their transform. Passing false keeps the prefab's local layout rather than
                    // its world position.
                    if (info.node == UIManager.Instance.uGuiNode)
                    {
                        go.GetComponent<RectTransform>().SetParent(UIManager.Instance.uGuiNode.GetComponent<RectTransform>(), false);
                    }
                    else
                    {
                        go.transform.SetParent(info.node.transform, false);
                    }

                    if (!go.activeSelf)
                    {
                        go.SetActive(true);
                    }

					go.transform.localScale = Vector3.one;
                    dialog = go.GetComponent<T>();

                    // A missing component asserts and leaves dialog null, so the callback does not
                    // run. The next notify pass for this type then instantiates another copy.
                    if (dialog == null)
                    {
                        DebugUtils.Assert("Dialog Prefab " + info.prefab.name + " does not have component " + typeof(T).Name);
                        return;
                    }
                }
                else
                {
                    dialog = info.prefab.GetComponent<T>();
                }
            }
            Notify();
        }

        /// <summary>
        /// Delivers the dialog once, then drops the callback so later notify passes do not call it
        /// again.
        /// </summary>
        public override void Notify()
        {
            if (callback != null)
            {
                callback(dialog);
                callback = null;
            }
        }

        /// <summary>
        /// Only an instanced dialog is hidden, cleaned up and destroyed. A non-instanced request
        /// only drops its reference to the prefab's component.
        /// </summary>
        public override void Cleanup()
        {
            callback = null;
            if (dialog != null)
            {
                if (instance)
                {
                    if (dialog.IsShowing)
                    {
                        dialog.Hide();
                    }
                    dialog.Cleanup();
                    UnityEngine.Object.Destroy(dialog.gameObject);
                }
                dialog = null;
            }
        }
    }

    /// <summary>
    /// One stack entry. dialogType and ZOrder are set at push time, while dialog fills in when the
    /// load completes, so code that reads the stack must allow dialog to be null.
    /// </summary>
    public sealed class DialogStackInfo
    {
        public Type dialogType;
        public DialogRequest dialogRequest;
        public DialogBase dialog;
        public Action<DialogStackInfo> callback;
        public int ZOrder = 0;

        public DialogStackInfo(Type dialogType)
        {
            this.dialogType = dialogType;
        }
    }

    #endregion

    #region Type registration

    private void RegisterDialogType<T>(UIManagerNode node, string path, bool isFullscreen, bool showsChat = false) where T : DialogBase
    {
        RegisterDialogType(typeof(T), node, path, isFullscreen, showsChat);
    }

    private void RegisterDialogType(Type type, UIManagerNode node, string path, bool isFullscreen, bool showsChat = false)
    {
        mDialogTypeInfo[type] = new DialogTypeInfo
        {
            type = type,
            node = node,
            path = path,
            isFullscreen = isFullscreen,
            showsChat = showsChat
        };
    }

    private DialogTypeInfo GetDialogTypeInfo<T>() where T : DialogBase
    {
        return GetDialogTypeInfo(typeof(T));
    }

    /// <summary>
    /// Returns null for an unregistered type, and RequestDialog and the PushDialog overloads then
    /// do nothing.
    /// </summary>
    private DialogTypeInfo GetDialogTypeInfo(Type type)
    {
        DialogTypeInfo result;
        if (mDialogTypeInfo.TryGetValue(type, out result))
        {
            return result;
        }
        return null;
    }

    /// <summary>
    /// Empties every request list without calling Cleanup. Created instances and in-flight asset
    /// loads are left as they are, and stack entries keep their dialogRequest references.
    /// </summary>
    public void CancelAllRequests()
    {
        foreach (var kv in mDialogTypeInfo)
        {
            kv.Value.requests.Clear();
        }
    }

    #endregion

    #region Dialog requests

    /// <summary>
    /// True only when the highest stacked entry of type T is also the stack top. A T lower down, or
    /// one still loading, gives false.
    /// </summary>
    public bool IsDialogOnTop<T>() where T : DialogBase
    {
        T dialogOnTop = GetTopDialog<T>();
        return dialogOnTop != null && dialogOnTop.gameObject == TopDialog;
    }

    /// <summary>
    /// Queues a request on the type's info and makes sure its prefab will load. A cached prefab is
    /// delivered on the next Update. Otherwise, if no load is running, it starts one whose
    /// completion caches the prefab and flags delivery. The callback therefore always runs from
    /// Update's notify pass, never inside this call, and an unregistered type returns null.
    /// </summary>
    public DialogRequest<T> RequestDialog<T>(bool instance, Action<T> callback = null) where T : DialogBase
    {
        DialogRequest<T> request = null;
        DialogTypeInfo info = GetDialogTypeInfo(typeof(T));
        if (info != null)
        {
            request = new DialogRequest<T>(instance);
			request.callback = callback;
            info.requests.Add(request);
            if (info.prefab != null)
            {
                info.notifyRequests = true;
            }
            else if (info.prefabAssetRequest == null)
            {
                info.prefabAssetRequest = EVVONEX.Unity.AssetManager.RequestAsset<GameObject>(info.path, assetRequest =>
                    {
                        // Cleared first so a later RequestDialog can start a fresh load after a
                        // failure. On failure the queued requests stay waiting and receive
                        // nothing.
                        info.prefabAssetRequest = null;
                        if (assetRequest.asset != null)
                        {
                            info.prefab = assetRequest.asset;
                            info.notifyRequests = true;
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("Couldn't find asset: " + info.path);
                        }
                    });
            }
        }
        return request;
    }

    /// <summary>
    /// First looks for the request that produced this dialog and releases it, which also drops the
    /// prefab when that was the type's last request. A dialog with no matching request is hidden,
    /// cleaned up and destroyed here.
    /// </summary>
    public void ReleaseDialog<T>(T dialog) where T : DialogBase
    {
        if (dialog == null)
        {
            return;
        }

        DialogTypeInfo info = GetDialogTypeInfo(typeof(T));
        if (info != null)
        {
            DialogRequest request = info.requests.Find(req => (req as DialogRequest<T>).dialog == dialog);
            if (request != null)
            {
                ReleaseDialogRequest(request);
                return;
            }
        }

        if (dialog.IsShowing)
            dialog.Hide();

        dialog.Cleanup();
        UnityEngine.Object.Destroy(dialog.gameObject);
    }

    /// <summary>
    /// Removes the request from its type. When none remain, it drops the cached prefab and cancels
    /// any in-flight load, then lets the request clean up and destroy its own instance.
    /// </summary>
    public void ReleaseDialogRequest(DialogRequest request)
    {
        if (request == null)
        {
            return;
        }

        DialogTypeInfo info = GetDialogTypeInfo(request.dialogType);
        if (info != null)
        {
            info.requests.Remove(request);
            if (info.requests.Count == 0)
            {
                info.prefab = null;
                info.notifyRequests = false;
                if (info.prefabAssetRequest != null)
                {
                    EVVONEX.Unity.AssetManager.CancelAssetRequest(info.prefabAssetRequest);
                    info.prefabAssetRequest = null;
                }
            }
        }

        request.Cleanup();
    }
    #endregion

    #region Dialog Stack
    /// <summary>
    /// Index 0 is the bottom entry and the last index is the top.
    /// </summary>
    private List<DialogStackInfo> mDialogStack = new List<DialogStackInfo>();

    public int DialogStackCount
    {
        get { return mDialogStack.Count;}
    }


    /// <summary>
    /// Returns names top first, so a stack [A, B, C] yields [C, B, A]. Each entry uses its
    /// GameObject name once loaded and its type name before that.
    /// </summary>
    public string[] GetDialogStackNames()
    {
        if(mDialogStack == null)
        {
            return null;
        }

        int dialogCount = mDialogStack.Count;
        string[] dialogs = new string[dialogCount];

        for(int creep = 0; creep < dialogCount; ++creep)
        {
            DialogStackInfo stackInfo = mDialogStack[creep];
            dialogs[dialogCount - 1 - creep] = stackInfo.dialog != null ? stackInfo.dialog.name : stackInfo.dialogType.Name;
        }

        return dialogs;
    }

    /// <summary>
    /// Reports the time since the last reset and restarts the watch, so each stage's value covers
    /// only that stage. Without a handler nothing is reported and the watch keeps running.
    /// </summary>
    private void PushDialogTiming(Type dialogType, string metric, Stopwatch stopWatch)
    {
        if (DialogTransitionTimingHandler != null)
        {
            DialogTransitionTimingHandler(dialogType, metric, stopWatch.ElapsedMilliseconds);
            stopWatch.Reset();
            stopWatch.Start();
        }
    }

    /// <summary>
    /// Reserves the stack slot at once, then loads. On delivery the dialog takes its reserved sort
    /// value, the fixed-order dialogs are reapplied, and Setup, PreShow, ShowDialog, the caller's
    /// callback and the chat update run in that order. Each stage is wrapped so an exception
    /// becomes an assert instead of escaping into Update. The entry stays on the stack in either
    /// case.
    /// </summary>
    public void PushDialog<T>(object setupState, Action<T> callback = null) where T : DialogBase
    {
        HideTooltips();
        DialogTypeInfo info = GetDialogTypeInfo<T>();
        if (info != null)
        {
            DialogStackInfo stackInfo = new DialogStackInfo(typeof(T));

            // With mZOrder at 0, this entry gets 0 and the counter becomes 2, so the next push
            // gets 2 and the one after that gets 3.
            stackInfo.ZOrder = mZOrder++;
            if (mZOrder == 1) { mZOrder++;}
            mDialogStack.Add(stackInfo);

            var sw = Stopwatch.StartNew();
            var type = typeof (T);

            // Stored so that a pop made before loading completes can release the request and
            // cancel the asset load.
            stackInfo.dialogRequest = RequestDialog<T>(true, dialog =>
            {
                stackInfo.dialog = dialog;
                stackInfo.dialog.SetZOrder(stackInfo.ZOrder);
                // Runs after SetZOrder so the title dialog, the toaster, message boxes and error
                // boxes get their fixed sort values back above the counter-based ones.
                UpdateSpecialDialogZOrders();
                try
                {
                    stackInfo.dialog.Setup(setupState, () =>
                    {
                        try
                        {
                            PushDialogTiming(type, "RequestDialog", sw);
                            stackInfo.dialog.PreShow(() =>
                            {
                                try
                                {
                                    PushDialogTiming(type, "PreShow", sw);
                                    ShowDialog(stackInfo);
                                    PushDialogTiming(type, "ShowDialog", sw);
                                }
                                catch (Exception ex)
                                {
                                    BFDebug.Assert("ShowDialog failed: {0}", ex);
                                }
                                try
                                {
                                    if (callback != null)
                                    {
                                        callback(stackInfo.dialog as T);
                                    }

                                    PushDialogTiming(type, "Callback", sw);
                                    ToggleChat(info.showsChat);
                                }
                                catch (Exception ex)
                                {
                                    BFDebug.Assert("PreShow callback failed: {0}", ex);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            BFDebug.Assert("Setup callback failed: {0}", ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    BFDebug.Assert("Setup failed: {0}", ex);
                }
            });
        }
    }
    /// <summary>
    /// Same stack and load flow with null passed to Setup, and without tooltip hiding, timing or
    /// exception handling.
    /// </summary>
    public void PushDialog<T>() where T : DialogBase
    {
        DialogTypeInfo info = GetDialogTypeInfo<T>();
        if (info != null)
        {
            DialogStackInfo stackInfo = new DialogStackInfo(typeof(T));

            stackInfo.ZOrder = mZOrder++;
            if (mZOrder == 1) { mZOrder++; }
            mDialogStack.Add(stackInfo);

            stackInfo.dialogRequest = RequestDialog<T>(true, (dialog) =>
            {
                stackInfo.dialog = dialog;
                stackInfo.dialog.SetZOrder(stackInfo.ZOrder);
                UpdateSpecialDialogZOrders();
                stackInfo.dialog.Setup(null, () =>
                {
                    stackInfo.dialog.PreShow(() =>
                    {
                        ShowDialog(stackInfo);
                        ToggleChat(info.showsChat);
                    });
                }
                    );
            }
            );
        }
    }

    /// <summary>
    /// A dialog that reports HasDataSetup and receives a non-empty type or data string is built
    /// through SetupFromData. Every other case falls back to Setup(null).
    /// </summary>
    public void PushDialog<T>(string type, string data) where T : DialogBase
    {
        DialogTypeInfo info = GetDialogTypeInfo<T>();
        if (info != null)
        {
            DialogStackInfo stackInfo = new DialogStackInfo(typeof(T));

            stackInfo.ZOrder = mZOrder++;
            if (mZOrder == 1) { mZOrder++; }

            mDialogStack.Add(stackInfo);

            stackInfo.dialogRequest = RequestDialog<T>(true, (dialog) =>
            {
                var theType = type;
                var theData = data;

                stackInfo.dialog = dialog;
                stackInfo.dialog.SetZOrder(stackInfo.ZOrder);
                UpdateSpecialDialogZOrders();
                if (string.IsNullOrEmpty(theType) && string.IsNullOrEmpty(theData) || !stackInfo.dialog.HasDataSetup)
                {
                    stackInfo.dialog.Setup(null, () =>
                    {
                        stackInfo.dialog.PreShow(() =>
                        {
                            ShowDialog(stackInfo);
                            ToggleChat(info.showsChat);
                        });
                    });
                }
                else
                {
                    stackInfo.dialog.SetupFromData(theType, theData, () =>
                    {
                        stackInfo.dialog.PreShow(() =>
                        {
                            ShowDialog(stackInfo);
                            ToggleChat(info.showsChat);
                        });
                    });
                }
            }
            );
        }
    }

    /// <summary>
    /// Stacks an existing dialog and shows it immediately, without loading. Its request is found by
    /// instance so a later pop releases it. A dialog with no request gets dialogRequest null, and
    /// PopDialog then hides, cleans up and destroys it directly.
    /// </summary>
    public void PushDialog<T>(T dialog) where T : DialogBase
    {
        if (dialog == null)
        {
            return;
        }

        DialogTypeInfo info = GetDialogTypeInfo<T>();
        if (info != null)
        {
            DialogStackInfo stackInfo = new DialogStackInfo(typeof(T));

            stackInfo.dialogRequest = info.requests.Find(request => (request as DialogRequest<T>).dialog == dialog);
            stackInfo.dialog = dialog;

            // The entry's ZOrder field stays 0 here; the counter value goes straight to the
            // dialog.
            stackInfo.dialog.SetZOrder(mZOrder++);
            if (mZOrder == 1) { mZOrder++; }
            UpdateSpecialDialogZOrders();
            // ShowDialog locates the entry by its stack index, so the Add must come before it.
            mDialogStack.Add(stackInfo);
            ShowDialog(stackInfo);
        }
    }

    /// <summary>
    /// Fixed sort values are layered over the counter: a showing title dialog gets 100, a top
    /// MessageBox or ServerMessageBox 103, the arrow indicators 104, a showing quest toaster 150,
    /// and every ErrorBox on the stack 200. PushLoadScreen uses 500 for the loading screen.
    /// </summary>
    private void UpdateSpecialDialogZOrders()
    {
        if (TitleDialog != null && TitleDialog.IsShowing)
        {
            TitleDialog.SetZOrder(100);
        }

        if (QuestToasterInstance != null && QuestToasterInstance.IsShowing)
        {
            QuestToasterInstance.SetZOrder(150);
        }

        //set current error messagebox higher than messageboxes
        DialogStackInfo topDialogStackInfo = mDialogStack.Count > 0 ? mDialogStack[mDialogStack.Count - 1] : null;
        if (topDialogStackInfo != null)
        {
            // Only the top entry is raised, so a message box lower in the stack keeps its counter
            // value. A top entry still loading has a null dialog and matches neither test.
            if (topDialogStackInfo.dialog is MessageBox || mDialogStack[mDialogStack.Count - 1].dialog is ServerMessageBox)
            {
                topDialogStackInfo.dialog.SetZOrder(103);
            }
        }


        // Set ErrorBox(s) high so we can clamp zorder for ErrorBox. Only 1 should be up at a time
        for (int i = 0; i < mDialogStack.Count; i++)
        {
            DialogBase db = mDialogStack[i].dialog;
            if (db is ErrorBox)
            {
                db.SetZOrder(200);
            }
        }

        if (ArrowIndicators != null)
        {
            ArrowIndicators.GetComponent<Canvas>().sortingOrder = 104;
        }
    }

    /// <summary>
    /// Passes false, so dialogs without a request are destroyed without Hide and no dialog is
    /// refocused. Error and server message boxes are held back while more than one pop remains, so
    /// any above the bottom entry stay on the stack.
    /// </summary>
    public void PopAll()
    {
        PopDialog(mDialogStack.Count, false);
        HideAndUnloadTitleDialog();
        HideQuestToaster();
		HideConnectingPopUp();
    }

    /// <summary>
    /// Pops the number of dialogs specified, defaults to 1
    /// </summary>
    public void PopDialog(int numToPop = 1, bool callHideAndFocused=true)
    {
        // Removes up to numToPop entries from the top. Error and server message boxes met while
        // more than one pop remains are set aside and put back afterwards in their original order.
        // For example, popping 3 from [A, B, ErrorBox, C] releases C and B and leaves [A,
        // ErrorBox].
        List<DialogStackInfo> holdingStackInfos = new List<DialogStackInfo>();

        int orgNumToPop = numToPop;
        bool isPoppingErrorBox = false;

        while (numToPop > 0 && mDialogStack.Count > 0)
        {
            //Grab topmost dialog
            int last = mDialogStack.Count - 1;
            DialogStackInfo stackInfo = mDialogStack[last];
            if (ToasterInstance != null && stackInfo != null && stackInfo.dialog != null && stackInfo.dialog.transform != null)
            {
                ToasterInstance.Clear(stackInfo.dialog.transform);
            }
            mDialogStack.RemoveAt(last);
            // Decremented once per removed entry, held ones included, so the next push reuses the
            // freed sort values.
            mZOrder--;

            if (stackInfo != null)
            {
                if (numToPop > 1 && (stackInfo.dialogType == typeof(ErrorBox) || stackInfo.dialogType == typeof(ServerMessageBox)))
                {
                    holdingStackInfos.Add(stackInfo);
                }
                else
                {
                    // A requested dialog is destroyed through its request, which may also drop the
                    // prefab. A directly pushed one is handled here, and Hide is skipped when
                    // callHideAndFocused is false.
                    if (stackInfo.dialogRequest != null)
                    {
                        ReleaseDialogRequest(stackInfo.dialogRequest);
                        stackInfo.dialogRequest = null;
                    }
                    else if (stackInfo.dialog != null)
                    {
                        if (stackInfo.dialog.IsShowing && callHideAndFocused)
                        {
                            stackInfo.dialog.Hide();
                        }
                        stackInfo.dialog.Cleanup();
                        UnityEngine.Object.Destroy(stackInfo.dialog.gameObject);
                        stackInfo.dialog = null;
                    }
                }

                // Only a single pop that removes an ErrorBox brings up the next queued error. Bulk
                // pops leave the queue waiting.
                if (orgNumToPop == 1 && stackInfo.dialogType == typeof(ErrorBox))
                {
                    isPoppingErrorBox = true;
                }
            }

            numToPop--;
        }

        if(isPoppingErrorBox == true)
        {
            ShowNextError();
        }
        
        while (holdingStackInfos.Count > 0)
        {
            mDialogStack.Add(holdingStackInfos[holdingStackInfos.Count - 1]);
            holdingStackInfos.RemoveAt(holdingStackInfos.Count - 1);
        }

        if (EVVONEX.Anvil.Anvil.BuilderSim != null && 
            EVVONEX.Anvil.Anvil.BuilderSim.QuestManager != null && 
            !EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            //Validate all UX proto logic nodes after we close out a menu, allowing us to jump back into flow seamlessly
            EVVONEX.UX.RTS.QuestManagerUX.Instance.UpdateUXProtoLogicNodes();
        }

        // Reshows dialogs that a fullscreen entry had hidden, now that the top may have changed.
        PopDialogShowHidden();

        // The new top gets OnFocused and its chat setting, unless callHideAndFocused is false or
        // its dialog has not loaded yet.
        if (mDialogStack.Count > 0)
        {
            DialogStackInfo stackInfo = mDialogStack[mDialogStack.Count - 1];
            if (stackInfo != null)
            {
                DialogBase dialog = stackInfo.dialog;
                if (dialog != null && callHideAndFocused)
                {
                    DialogTypeInfo dialogInfo = GetDialogTypeInfo(stackInfo.dialogType);
                    dialog.OnFocused();
                    if (dialogInfo != null)
                    {
                        ToggleChat(dialogInfo.showsChat);
                    }
                }
            }
        }

        //after popping a dialog, check if there are temp assets loaded that need to be unloaded
        EVVONEX.Unity.AssetManager.RunUnloadUnusedResources();
    }

    /// <summary>
    /// Shows every loaded, hidden entry from the topmost fullscreen entry upward, or from the
    /// bottom when none is fullscreen; with [A full, B, C full, D] only C and D are considered.
    /// Each pushed entry's type is registered, because every push requires a DialogTypeInfo.
    /// </summary>
    private void PopDialogShowHidden()
    {
        int fullscreenIndex = mDialogStack.FindLastIndex(info => GetDialogTypeInfo(info.dialogType).isFullscreen);
        for (int i = (fullscreenIndex == -1 ? 0 : fullscreenIndex); i < mDialogStack.Count; ++i)
        {
            DialogStackInfo info = mDialogStack[i];
            if (info.dialog != null && !info.dialog.IsShowing)
            {
                info.dialog.Show();
            }
        }
    }

    /// <summary>
    /// Pops the given dialog off the stack
    /// </summary>
    public void PopDialog(DialogBase dialog)
    {
        // Entries above the match are popped too, because the pop goes through the count-based
        // overload.
        DialogStackInfo stackInfo = mDialogStack.FindLast(info => info.dialog == dialog);
        if (stackInfo != null)
        {
            PopDialog(stackInfo);
        }
    }

    /// <summary>
    /// Matches by type, so the highest entry of type T is popped even while it is still loading,
    /// together with everything above it.
    /// </summary>
    public void PopDialog<T>()
    {
        DialogStackInfo stackInfo = mDialogStack.FindLast(info => info.dialogType == typeof(T));
        if (stackInfo != null)
        {
            PopDialog(stackInfo);
        }
    }

    /// <summary>
    /// Converts an entry into a pop count: index 1 in a stack of 4 pops 3. OnCloseAction is read
    /// before the pop destroys the dialog and runs only after all pops finish. An entry not on the
    /// stack pops nothing.
    /// </summary>
    private void PopDialog(DialogStackInfo stackInfo)
    {
        int stackIndex = mDialogStack.IndexOf(stackInfo);
        Action onCloseAction = null;

        if (stackInfo != null)
        {
            if (stackInfo.dialog != null) 
            {
                onCloseAction = stackInfo.dialog.OnCloseAction;
            }
            if (stackIndex >= 0)
            {
                PopDialog(mDialogStack.Count - stackIndex);
            }
        }

        if (onCloseAction != null)
        {
            onCloseAction();
        }
    }

    /// <summary>
    /// Returns the dialog of the highest entry of type T. It is null when no such entry is stacked
    /// or when that entry is still loading.
    /// </summary>
    public T GetTopDialog<T>() where T : DialogBase
    {
        DialogStackInfo stackInfo = mDialogStack.FindLast(info => info.dialogType == typeof(T));
        return stackInfo != null ? stackInfo.dialog as T : null;
    }

    /// <summary>
    /// Results are in stack order, bottom first, and an entry still loading contributes null.
    /// </summary>
    public List<T> GetAllDialog<T>() where T : DialogBase
    {
        List<T> result = new List<T>();

        for(int creep = 0; creep < mDialogStack.Count; creep++)
        {
            if(mDialogStack[creep].dialogType == typeof(T))
            {
                result.Add(mDialogStack[creep].dialog as T);
            }
        }

        return result;
    }

    /// <summary>
    /// Includes a null for each entry whose dialog has not loaded yet.
    /// </summary>
    public List<DialogBase> GetAllDialog()
    {
        List<DialogBase> result = new List<DialogBase>();

        for (int creep = 0; creep < mDialogStack.Count; creep++)
        {
            result.Add(mDialogStack[creep].dialog);
        }

        return result;
    }

    public bool IsDialogOnStack<T>() where T : DialogBase
    {
        if(string.IsNullOrEmpty(name))
        {
            return false;
        }
        // Matches by type, so an entry whose dialog is still loading counts as present.
        DialogStackInfo stackInfo = mDialogStack.FindLast(info => info.dialogType == typeof(T));
        return stackInfo != null;
    }

    /// <summary>
    /// Compares against Type.ToString(), which is the full type name including any namespace, not
    /// the GameObject name.
    /// </summary>
    public bool IsDialogOnStack(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        DialogStackInfo stackInfo = mDialogStack.FindLast(info => info.dialogType.ToString() == name);
        return stackInfo != null;
    }
    /// <summary>
    /// Will actually pop the dialog if it's on the stack, else it will push.
    /// </summary>
    public bool ToggleDialog<T>(Func<object> getSetupState=null, Action<T> pushCallback=null) where T : DialogBase
    {
        // Returns false when it popped and true when it pushed. getSetupState runs only on the
        // push path.
        if (Instance.IsDialogOnStack<T>())
        {
            Instance.PopDialog<T>();
            return false;
        }
        else
        {
            object setupState = getSetupState != null ? getSetupState() : null;
            Instance.PushDialog(setupState, pushCallback);
            return true;
        }
    }

    /// <summary>
    /// Pops all the current dialogs, then pushes the new one.
    /// </summary>
    public void GoToDialog<T>(object setupState = null, Action<T> callback = null) where T : DialogBase
    {
        // The counter is reset after the stack is emptied, so the pops cannot lower it further.
        PopDialog(mDialogStack.Count);
        mZOrder = 0;
        PushDialog(setupState, callback);
    }

    public void GoToDialog<T>(T dialog) where T : DialogBase
    {
        // Empties the stack and resets the counter, so the given instance is stacked at sort value
        // 0.
        PopDialog(mDialogStack.Count);
        mZOrder = 0;
        PushDialog(dialog);
    }

    /// <summary>
    /// Pops all instances of the current dialog until the target dialog is on the top.
    /// If target dialog is not on the stack, nothing is done.
    /// </summary>
    public T PopToDialog<T>() where T : DialogBase
    {
        // Pops one entry at a time until an entry of type T is on top, then returns its dialog,
        // which is null if that entry is still loading.
        if (!Instance.IsDialogOnStack<T>())
        {
            return null;
        }

        while (mDialogStack[mDialogStack.Count - 1].dialogType != typeof(T))
        {
            PopDialog();
        }
        return mDialogStack[mDialogStack.Count - 1].dialog as T;
    }

    public void ShowDialog<T>(object setupState = null, Action<T> callback = null) where T : DialogBase
    {
        // Shows an instance outside the stack: it gets no stack entry, sort value, focus or chat
        // change. Because its request stays queued, ReleaseDialog can later find and free it.
        RequestDialog<T>(true, (dialog) =>
            {
                dialog.Setup(setupState, () =>
                    {
                        dialog.PreShow(() =>
                            {
                                dialog.Show();
                                if (callback != null)
                                {
                                    callback(dialog);
                                }
                            });
                    });
            });
    }

    /// <summary>
    /// Shows the entry unless a fullscreen entry sits above it; in that case PopDialogShowHidden
    /// shows it once the entries above are popped. A top entry is focused unless the title dialog
    /// is showing. A fullscreen entry then hides every showing entry beneath it.
    /// </summary>
    private void ShowDialog(DialogStackInfo stackInfo)
    {
        int stackIndex = mDialogStack.IndexOf(stackInfo);

        bool deferShow = false;
        for (int i = mDialogStack.Count - 1; i > stackIndex; --i)
        {
            if (GetDialogTypeInfo(mDialogStack[i].dialogType).isFullscreen)
            {
                deferShow = true;
                break;
            }
        }

        if (!deferShow)
        {
            stackInfo.dialog.Show();
            if (stackIndex == mDialogStack.Count - 1)
            {
                if (TitleDialog == null || !TitleDialog.IsShowing)
                {
                    DialogTypeInfo info = GetDialogTypeInfo(stackInfo.dialogType);
                    stackInfo.dialog.OnFocused();
                    ToggleChat(info.showsChat);
                }
            }

            if (GetDialogTypeInfo(stackInfo.dialogType).isFullscreen)
            {
                for (int i = stackIndex - 1; i >= 0; --i)
                {
                    DialogStackInfo info = mDialogStack[i];
                    if (info.dialog != null && info.dialog.IsShowing)
                    {
                        info.dialog.Hide();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses Chat's Show and Hide directly, so unlike ToggleChat it ignores FTUE state and leaves
    /// the GameObject's active state alone.
    /// </summary>
    public void ShowChat(bool show)
    {
        if (show)
        {
            Chat.Show();
        }
        else
        {
            Chat.Hide();
        }
    }

    /// <summary>
    /// Chat is forced off until the FTUE is complete, and turning it on calls Chat.Setup every
    /// time.
    /// </summary>
    private void ToggleChat(bool show)
    {
        RTSBuilderSim sim = EVVONEX.Anvil.Anvil.BuilderSim;

        if (sim != null && !sim.QuestManager.IsFTUEComplete)
        {
            show = false;
        }

        Chat.gameObject.SetActive(show);
        if (show)
        {
            Instance.Chat.Setup();
        }
    }

    #endregion

    #region dialogs

    /// <summary>
    /// When the screen is inactive, this activates it at sort order 500, sets the text, and fades
    /// the image and text from transparent to full over fadeToTime. When the screen is already
    /// active, it only updates the text, sets the screen canvas to 150 and forces full color alpha.
    /// </summary>
    public void PushLoadScreen(string textToShow = "", float fadeToTime = 0.0f)
    {
        if (!mLoadingScreen.gameObject.activeInHierarchy)
        {
            mLoadingScreen.GetComponent<Canvas>().sortingOrder = 500;
            Canvas loadingcanvas = mLoadingScreen.GetComponent<Canvas>();
            loadingcanvas.overrideSorting = true;


            mLoadingScreen.gameObject.SetActive(true);
            Text textcomp = mLoadingScreen.LoadingText;
            Image imgcomp = mLoadingScreen.ScreenImage;
            textcomp.text = textToShow;

			// The zero-length cross-fade snaps the alpha to 0, so the following fade always starts
			// from transparent.
			imgcomp.CrossFadeAlpha(0.0f, 0.0f, false);
            imgcomp.CrossFadeAlpha(1.0f, fadeToTime, false);

			textcomp.CrossFadeAlpha(0.0f, 0.0f, false);
            textcomp.CrossFadeAlpha(1.0f, fadeToTime, false);

            // The cross-fade alpha is separate from the Graphic color alpha, which PopLoadScreen's
            // tween writes. With no fade time, the color alpha is set to full directly.
            if (fadeToTime == 0.0f)
            {
                imgcomp.color = new Color(imgcomp.color.r, imgcomp.color.g, imgcomp.color.b, 1.0f);
                textcomp.color = new Color(textcomp.color.r, textcomp.color.g, textcomp.color.b, 1.0f);
            }
        }
        else
        {
            Text textcomp = mLoadingScreen.LoadingText;
            textcomp.text = textToShow;
            Canvas canvas = mLoadingScreen.ScreenCanvas;
            canvas.sortingOrder = 150;
            canvas.overrideSorting = true;
            Image imgcomp = mLoadingScreen.GetComponent<Image>();
            imgcomp.color = new Color(imgcomp.color.r, imgcomp.color.g, imgcomp.color.b, 1.0f);
            textcomp.color = new Color(textcomp.color.r, textcomp.color.g, textcomp.color.b, 1.0f);
            if (fadeToTime == 0.0f)
            {
                imgcomp.color = new Color(imgcomp.color.r, imgcomp.color.g, imgcomp.color.b, 1.0f);
                textcomp.color = new Color(textcomp.color.r, textcomp.color.g, textcomp.color.b, 1.0f);
            }
        }
    }


    public void PopLoadScreen(float fadeTime = 0.5f)
    {
        // The short overlay names are mapped to canvas names; for example, "BuilderOverlay"
        // becomes "BuilderOverlayCanvas" before it is compared with the top dialog's DialogName.
        if (DialogNameToPopLoadScreen == "BuilderOverlay")
        {
            DialogNameToPopLoadScreen = "BuilderOverlayCanvas";
        }
        if (DialogNameToPopLoadScreen == "BattleOverlay")
        {
            DialogNameToPopLoadScreen = "BattleOverlayCanvas";
        }
        if (mLoadingScreen != null && mLoadingScreen.gameObject.activeSelf)
        {
            // If the top dialog does not match, the name is kept, so a later call, such as one
            // made after that dialog is pushed, can still complete the fade.
            if (string.IsNullOrEmpty(DialogNameToPopLoadScreen) ||
                Instance.TopDialog != null && Instance.TopDialog.GetComponent<DialogBase>().DialogName.Equals(DialogNameToPopLoadScreen))
            {
                mLoadingScreen.GetComponent<Image>().CrossFadeAlpha(0.0f, fadeTime, false);
                mLoadingScreen.GetComponentInChildren<Text>().CrossFadeAlpha(0.0f, fadeTime, false);

                // The cross-fade takes the renderer alpha to 0 while this tween raises the color
                // alpha from 0 to 1 over the same time. On completion the screen is deactivated
                // and its sort order reset to 0, with its colors left at full alpha for the next
                // push.
                LeanTween.value(mLoadingScreen.gameObject, (value) =>
                                {
                                    mLoadingScreen.GetComponent<Image>().color = new Color(mLoadingScreen.GetComponent<Image>().color.r, mLoadingScreen.GetComponent<Image>().color.g, mLoadingScreen.GetComponent<Image>().color.b, value);
                                    mLoadingScreen.GetComponentInChildren<Text>().color = new Color(mLoadingScreen.GetComponentInChildren<Text>().color.r, mLoadingScreen.GetComponentInChildren<Text>().color.g, mLoadingScreen.GetComponentInChildren<Text>().color.b, value);
                                }, 0.0f, 1.0f, fadeTime).setOnComplete(() =>
                                {
                                    mLoadingScreen.GetComponent<Canvas>().sortingOrder = 0;
                                    mLoadingScreen.gameObject.SetActive(false);
                                });

                DialogNameToPopLoadScreen = string.Empty;
            }
        }
        else
        {
            // Clears a leftover name when the screen is already hidden, so the next PopLoadScreen
            // does not wait on it.
            if (!mLoadingScreen.gameObject.activeSelf)
            {
                DialogNameToPopLoadScreen = string.Empty;
            }
        }
    }
    public void PushLoadScreenWithCallback(Action callback, string textToShow = "", float fadeToTime = 0.5f)
    {
        PushLoadScreen(textToShow, fadeToTime);

        // The callback runs fadeToTime seconds later, when the fade-in started by PushLoadScreen
        // has had its full duration.
        LeanTween.delayedCall(fadeToTime, callback).setDestroyOnComplete(true);
    }


    public void PushLoadScreenNoFadeWithCallback(Action callback, string textToShow = "")
    {
        // Cancelling tweens on the load screen first stops a fade-out from PopLoadScreen from
        // deactivating the screen after this push. The callback then runs at once with the screen
        // at full alpha.
        LeanTween.cancel(mLoadingScreen.gameObject);
        PushLoadScreen(textToShow, 0.0f);
        callback();
    }

    public void HideConnectingPopUp()
    {
    }

    #region Title Dialog

    /// <summary>
    /// Non-null while the title dialog is loading. Repeat calls during the load only update
    /// _showTapToPlay, which the pending callback reads when it runs.
    /// </summary>
    private DialogRequest<TitleDialog> _showTitleDialogRequest = null;
    private bool _showTapToPlay = false;

    public void ShowTitleDialog(bool showTapToPlay = false)
    {
        _showTapToPlay = showTapToPlay;
        if (_showTapToPlay)
        {
            //The tap to play screen won't show on launch until something
            //else happens. Force the thing to redraw.
            bfgManager.updateViewController();
        }

        if (_showTitleDialogRequest != null)
        {
            return;
        }

        // Reads _showTapToPlay when PreShow completes, so the value from the latest call wins, and
        // it switches the loading bar and tap-to-play prompt to match.
        Action<TitleDialog> callback = (dialog) =>
        {
            _showTitleDialogRequest = null;

            TitleDialog = dialog;

            dialog.PreShow(() =>
                {
                    // Sort value 100 is the same one UpdateSpecialDialogZOrders reapplies on each
                    // push while the title is showing.
                    dialog.SetZOrder(100);
                    dialog.Show();
                    if (_showTapToPlay)
                    {
                        LoadingBar.Hide();
                        dialog.ShowTapToPlay();
                    }
                    else
                    {
                        LoadingBar.Show();
                        dialog.HideTapToPlay();
                    }
                });
        };

        if (TitleDialog == null)
        {
            _showTitleDialogRequest = RequestDialog(true, callback);
        }
        else
        {
            // When the title dialog is already loaded, PreShow and Show run again on the existing
            // instance without a new request.
            callback(TitleDialog);
        }
    }

    /// <summary>
    /// Releases either the loaded title dialog or its pending request. It then focuses the top
    /// stack entry, because ShowDialog skips focusing while the title dialog is showing.
    /// </summary>
    public void HideAndUnloadTitleDialog()
    {
        if (TitleDialog != null)
        {
            ReleaseDialog(TitleDialog);
            TitleDialog = null;
        }
        else if (_showTitleDialogRequest != null)
        {
            ReleaseDialogRequest(_showTitleDialogRequest);
            _showTitleDialogRequest = null;
        }

        if (mDialogStack.Count > 0)
        {
            DialogBase dialog = mDialogStack[mDialogStack.Count - 1].dialog;
            if (dialog != null)
            {
                dialog.OnFocused();
            }
        }

        //after closing the title dialog, check if there are temp assets loaded that need to be unloaded
        EVVONEX.Unity.AssetManager.RunUnloadUnusedResources();
    }

    #endregion

    #region ToasterMessages

    /// <summary>
    /// Quests whose toaster is waiting for a particular dialog. Update shows the toaster for each
    /// one and removes it once its condition holds.
    /// </summary>
    public List<ProtoQuest> PendingQuestToasters = new List<ProtoQuest>();

    /// <summary>
    /// A quest without an activation dialog hides the toaster. A quest that is neither IsFTUE nor
    /// IsJitftue gets a text-only toaster with its title at the top. Any other quest shows the
    /// quest toaster now if its wait condition already holds; otherwise this call does nothing.
    /// </summary>
    public void ShowQuestToaster(ProtoQuest protoQuest)
    {
        if(protoQuest.DialogToShowOnActivation == null)
        {
            HideQuestToaster();
            return;
        }

        if(!protoQuest.IsFTUE && 
           !protoQuest.IsJitftue)
        {
            ToasterInstance.PushToaster(Instance.ArrowIndicators.gameObject, new ToasterMessage.MessageData()
                    {
                        text = protoQuest.QuestDetails.Title,
                        messageType = ToasterMessage.MessageType.textonly,
                        side = ToasterMessage.ScreenSide.top
                    });

            return;
        }

        bool watchForDialog = false;
        if (string.IsNullOrEmpty(protoQuest.DialogToShowOnActivation.WaitForDialog))
        {
            watchForDialog = true;
        }
        else if (TopDialog != null && TopDialog.name.Contains(protoQuest.DialogToShowOnActivation.WaitForDialog))
        {
            watchForDialog = true;
        }

        if(watchForDialog)
        {
            QuestToasterInstance.Setup(
                new QuestToaster.SetupState()
                {
                    protoQuest = protoQuest
                },
                () => {
                    QuestToasterInstance.PreShow(() =>
                        {
                            QuestToasterInstance.SetZOrder(150);
                            QuestToasterInstance.Show();
                            QuestMessage.ApplyUIVisibilityChanges(protoQuest.HideUIOnActivation, protoQuest.ShowUIOnActivation);
                        });
                });
        }
    }
    /// <summary>
    /// With immediate set, the GameObject is deactivated without running Hide.
    /// </summary>
    public void HideQuestToaster(bool immediate = false)
    {
        if (QuestToasterInstance == null || QuestToasterInstance.gameObject == null)
        {
            return;
        }

        if (immediate)
        {
            QuestToasterInstance.gameObject.SetActive(false);
        }
        else
        {
            QuestToasterInstance.Hide();
        }
    }

    #endregion
    #region MessageBox

    /// <summary>
    /// Before pushing, this points the MessageBox type's parent node at the current top entry's
    /// node, or at uGuiNode when the stack is empty. The node is read only at delivery, so the last
    /// call before the next Update decides the parent for every instance delivered then.
    /// </summary>
    public void ShowMessageBox(MessageBox.SetupState state_)
    {
        DialogTypeInfo info = GetDialogTypeInfo<MessageBox>();
        DialogTypeInfo i = mDialogStack.Count > 0 ? GetDialogTypeInfo(mDialogStack[mDialogStack.Count - 1].dialogType) : null;
        info.node = (i != null) ? i.node : uGuiNode;
        
        PushDialog<MessageBox>(state_, null);
    }

    public void ShowMessageBox(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        Action okCb = null, Action cancelCb = null)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        ShowMessageBox(state);
    }

    public void ShowMessageBox(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        LocalizedString okButtonText, Action okCb, Action cancelCb)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        // A null okButtonText leaves the SetupState's button text null.
        state.okButtonText = okButtonText != null ? okButtonText.ToString() : null;
        ShowMessageBox(state);
    }

    public void ShowMessageBox(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        LocalizedString okButtonText, LocalizedString cancelButtonText, Action okCb, Action cancelCb = null)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        state.okButtonText = okButtonText != null ? okButtonText.ToString() : null;
        state.cancelButtonText = cancelButtonText != null ? cancelButtonText.ToString() : null;
        ShowMessageBox(state);
    }

    #endregion
    #region MessageBoxNoTMP

    /// <summary>
    /// Uses the same node retargeting as ShowMessageBox, applied to the MessageBoxNoTMP type.
    /// </summary>
    public void ShowMessageBoxNoTMP(MessageBox.SetupState state_)
    {
        DialogTypeInfo info = GetDialogTypeInfo<MessageBoxNoTMP>();
        DialogTypeInfo i = mDialogStack.Count > 0 ? GetDialogTypeInfo(mDialogStack[mDialogStack.Count - 1].dialogType) : null;
        info.node = (i != null) ? i.node : uGuiNode;

        PushDialog<MessageBoxNoTMP>(state_, null);
    }

    public void ShowMessageBoxNoTMP(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        Action okCb, Action cancelCb)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        ShowMessageBoxNoTMP(state);
    }

    public void ShowMessageBoxNoTMP(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        LocalizedString okButtonText, Action okCb, Action cancelCb)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        state.okButtonText = okButtonText != null ? okButtonText.ToString() : null;
        ShowMessageBoxNoTMP(state);
    }

    public void ShowMessageBoxNoTMP(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        LocalizedString okButtonText, LocalizedString cancelButtonText, Action okCb, Action cancelCb)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        state.okButtonText = okButtonText != null ? okButtonText.ToString() : null;
        state.cancelButtonText = cancelButtonText != null ? cancelButtonText.ToString() : null;
        ShowMessageBoxNoTMP(state);
    }

    #endregion

    #region ServerMessageBox

    /// <summary>
    /// Uses the same node retargeting as ShowMessageBox. Bulk pops hold ServerMessageBox entries
    /// back, as they do ErrorBox entries.
    /// </summary>
    public void ShowServerMessageBox(MessageBox.SetupState state_)
    {
        DialogTypeInfo info = GetDialogTypeInfo<ServerMessageBox>();
        DialogTypeInfo i = mDialogStack.Count > 0 ? GetDialogTypeInfo(mDialogStack[mDialogStack.Count - 1].dialogType) : null;
        info.node = (i != null) ? i.node : uGuiNode;
        
        PushDialog<ServerMessageBox>(state_, null);
    }

    public void ShowServerMessageBox(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        Action okCb, Action cancelCb)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        ShowServerMessageBox(state);
    }

    public void ShowServerMessageBox(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        LocalizedString okButtonText, Action okCb, Action cancelCb)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        state.okButtonText = okButtonText != null ? okButtonText.ToString() : null;
        ShowServerMessageBox(state);
    }

    public void ShowServerMessageBox(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        LocalizedString okButtonText, LocalizedString cancelButtonText, Action okCb, Action cancelCb)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;
        state.okButtonText = okButtonText != null ? okButtonText.ToString() : null;
        state.cancelButtonText = cancelButtonText != null ? cancelButtonText.ToString() : null;
        ShowServerMessageBox(state);
    }

    #endregion

    #region Error

    /// <summary>
    /// Used as a set of invited ids; the only value ever stored is 1.
    /// </summary>
    private Dictionary<long, int> mInvitedFriends = new Dictionary<long, int>();

    public void RegisterInvitedFriend(long bfid_)
    {
        mInvitedFriends[bfid_] = 1;
    }

    public bool AlreadyInvitedFriend(long bfid_)
    {
        return mInvitedFriends.ContainsKey(bfid_);
    }

    /// <summary>
    /// Clears the hash after the callback, so the same error can be shown again once the box has
    /// been answered.
    /// </summary>
    void OnErrorBoxResponse(int hashCode, Action<bool> callback, bool ignoreFuture)
    {
        if (callback != null)
        {
            callback(ignoreFuture);
        }

        mActiveErrorBoxHashes.Remove(hashCode);
    }

    /// <summary>
    /// Variant for error boxes without a hash, so there is nothing to clear.
    /// </summary>
    void OnErrorBoxResponse(Action<bool> callback, bool ignoreFuture)
    {
        if (callback != null)
        {
            callback(ignoreFuture);
        }
    }

    //for our client errors
    public void ShowErrorBox(string title, string message, int hashCode, Action<bool> callback)
    {
        // Drops the call while an error with the same hash is queued or showing. The hash is freed
        // only through the box's OK or cancel callback.
        if (!mActiveErrorBoxHashes.Add(hashCode))
        {
            return;
        }

        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = MessageBox.ButtonState.CheckAndX;
        state.title = title;
        state.message = message;
        state.okButtonText = "Continue";
        state.cancelButtonText = "Ignore Future";
        state.okCb = () => { OnErrorBoxResponse(hashCode, callback, false); };
        state.cancelCb = () => { OnErrorBoxResponse(hashCode, callback, true); };
        state.closeAfterButtonPress = true;

        // Queues behind a stacked ErrorBox or earlier queued errors, keeping arrival order.
        // PopDialog pushes the next one after a single ErrorBox pop.
        if (Instance.IsDialogOnStack<ErrorBox>() || ErrorsWaitingToShow.Count > 0)
        {
            ErrorsWaitingToShow.Add(state);
        }
        else
        {
            ShowErrorBox(state);
        }
    }

    /// <summary>
    /// Same as the hashed overload but with no duplicate suppression.
    /// </summary>
    public void ShowErrorBox(string title, string message, Action<bool> callback)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = MessageBox.ButtonState.CheckAndX;
        state.title = title;
        state.message = message;
        state.okButtonText = "Continue";
        state.cancelButtonText = "Ignore Future";
        state.okCb = () => { OnErrorBoxResponse(callback, false); };
        state.cancelCb = () => { OnErrorBoxResponse(callback, true); };
        state.closeAfterButtonPress = true;

        if (Instance.IsDialogOnStack<ErrorBox>() || ErrorsWaitingToShow.Count > 0)
        {
            ErrorsWaitingToShow.Add(state);
        }
        else
        {
            ShowErrorBox(state);
        }
    }

    /// <summary>
    /// Single-button variant with no callback, using the same error queue.
    /// </summary>
    public void ShowExceptionBox(string title, string message)
    {
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = MessageBox.ButtonState.CheckOnly;
        state.title = title;
        state.message = message;
        state.okButtonText = "Continue";
        state.closeAfterButtonPress = true;

        if (Instance.IsDialogOnStack<ErrorBox>() || ErrorsWaitingToShow.Count > 0)
        {
            ErrorsWaitingToShow.Add(state);
        }
        else
        {
            ShowErrorBox(state);
        }
    }

    //for our old error restart

    public void ShowErrorMessageBox(MessageBox.ButtonState btnState, LocalizedString title, LocalizedString message,
        Action okCb, Action cancelCb)
    {
        // Keeps the caller's buttons and callbacks but goes through the error queue and the
        // ErrorBox type.
        MessageBox.SetupState state = new MessageBox.SetupState(true);
        state.btnState = btnState;
        state.title = (string)title;
        state.message = (string)message;
        state.okCb = okCb;
        state.cancelCb = cancelCb;

        if (Instance.IsDialogOnStack<ErrorBox>() || ErrorsWaitingToShow.Count > 0)
        {
            ErrorsWaitingToShow.Add(state);
        }
        else
        {
            ShowErrorBox(state);
        }
    }

    /// <summary>
    /// First-in, first-out queue: ShowNextError always takes index 0.
    /// </summary>
    public List<MessageBox.SetupState> ErrorsWaitingToShow = new List<MessageBox.SetupState>();
    HashSet<int> mActiveErrorBoxHashes = new HashSet<int>();
    /// <summary>
    /// Pushes at once without checking the queue; the queueing overloads decide when to call it.
    /// The ErrorBox parent node is retargeted the same way as in ShowMessageBox.
    /// </summary>
    public void ShowErrorBox(MessageBox.SetupState state_)
    {

        DialogTypeInfo info = GetDialogTypeInfo<ErrorBox>();
        DialogTypeInfo i = mDialogStack.Count > 0 ? GetDialogTypeInfo(mDialogStack[mDialogStack.Count - 1].dialogType) : null;
        info.node = (i != null) ? i.node : uGuiNode;

        PushDialog<ErrorBox>(state_, null);
    }

    /// <summary>
    /// Called from PopDialog after a single ErrorBox pop. An empty queue does nothing.
    /// </summary>
    public void ShowNextError()
    {
        if (ErrorsWaitingToShow.Count > 0)
        {
            ShowErrorBox(ErrorsWaitingToShow[0]);
            ErrorsWaitingToShow.RemoveAt(0);
        }
    }

    #endregion

    #region Spinner

    /// <summary>
    /// A null title keeps the spinner's current text.
    /// </summary>
    public void ShowSpinner(string titleText = null)
    {
        if (titleText != null)
        {
            Spinner.Title.text = titleText;
        }

        Spinner.gameObject.SetActive(true);
    }

    public void HideSpinner()
    {
        Spinner.gameObject.SetActive(false);
    }


    #endregion

    #endregion

    #region MouseEventListener

    /// <summary>
    /// Because of the Conditional attribute, calls to these methods are left out of builds that do
    /// not define UNITY_EDITOR, and the bodies are empty.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    void InitializeMouseEventListener()
    {
    }

    [Conditional("UNITY_EDITOR")]
    void DisposeMouseEventListener()
    {
    }

    [Conditional("UNITY_EDITOR")]
    void PollMouseEvents()
    {
    }

    [Conditional("UNITY_EDITOR")]
    void AlertListenersOfMouseEvents()
    {
    }

    #endregion
}
