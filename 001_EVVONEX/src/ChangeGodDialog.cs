/*
 * Lists every god proto as a slot in a scroll panel, and can switch to a detail panel for one god
 * that shows its art, XP progress, level and abilities. Setup builds the slots and the boost card
 * once, and Show then opens either the list or the active god, as SetupState says. The two panels
 * and _currentGod are shared state. The select and exit handlers read which panel is visible and
 * whether _currentGod matches the sim's active god, then go back, close or switch. A switch builds
 * a temple command and collects its failures. Failures lead to a gem or message dialog; success
 * plays a timed flavor message and cloud sequence before the command is processed.
 */
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using UnityEngine;
using UnityEngine.UI;

public class ChangeGodDialog : DialogBase
{
    /// <summary>
    /// Passed as the state object to Setup. When OpenToGodList is true, Show starts on the list
    /// instead of on the active god.
    /// </summary>
    public class SetupState
    {
        public bool OpenToGodList;
    }

    public Image MarbleBG;

    public Transform    GodsPanel;
    public GameObject   GodItemPrefab;
    public GameObject   GodScrollPanel;
    public GameObject   FullGodPanel;

    [Header("Full God")]
    public Image        GodBG;
    public Image        GodImage;
    public BFFadeIn     GodSlider;
    public Slider       GodXpSlider;
    public TMPro.TextMeshProUGUI GodName;
    public TMPro.TextMeshProUGUI GodDescription;
    public TMPro.TextMeshProUGUI GodLevel;
    public BFButton     SelectGodButton;
    public TMPro.TextMeshProUGUI SelectGodLabel;
    public GameObject   SkillSliderPrefab;
    public GameObject   SkillsPanel;

    public BoostItem BoostCard;

    private SetupState      _setupState;
    /// <summary>
    /// The god shown in the detail panel, reset to the sim's active god whenever the list is shown;
    /// the button and exit handlers compare it with the active god.
    /// </summary>
    private ProtoGod        _currentGod;
    private List<ProtoId>   _godAbilities;

    public override void Setup(object state, System.Action callback)
    {
        // A missing or mistyped state falls back to a default whose OpenToGodList is false, so
        // _setupState is never null after Setup.
        _setupState = state as SetupState ?? new SetupState();

        var godProtos = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int godIdx = 0; godIdx < godProtos.Count; godIdx++)
        {
            // One slot is instantiated per god proto. A prefab without a GodItem component is left
            // unparented and not set up.
            var godSlot = Instantiate(GodItemPrefab);
            var godData = (ProtoGod)godProtos[godIdx];

            var godItem = godSlot.GetComponent<GodItem>();
            if (godItem != null)
            {
                godItem.name = "GodSlot" + godIdx;
                godItem.Setup(godData);
                godSlot.transform.SetParent(GodsPanel);
            }
        }

        // The boost card is refreshed here and again on every focus, so it reflects changes made
        // while another dialog, such as the boosts dialog, was on top.
        RefreshBoost();
        base.Setup(state, callback);
    }

    public override void Show()
    {
        base.Show();
        if(_setupState.OpenToGodList)
            ShowGodsList();
        else
            SelectGod(Anvil.BuilderSim.GetCurrentGod());
    }

    public override void OnFocused()
    {
        base.OnFocused();
        RefreshBoost();
    }

    void RefreshBoost()
    {
        var cm = Anvil.BuilderSim.CardManager;
        var inst = cm.GetInstance(Anvil.BuilderSim.BoostCard);
        // A quest-hidden boost button hides the whole card and skips the rest. Otherwise the card
        // shows the boost instance's proto, or hides its info when no instance exists.
        if (Anvil.BuilderSim.QuestManager != null && Anvil.BuilderSim.QuestManager.IsButtonHidden(BoostCard.name))
        {
            BoostCard.gameObject.SetActive(false);
            return;
        }
        if (inst == null)
        {
            BoostCard.ToggleInfo(false);
        }
        else
        {
            BoostCard.Setup(inst.Proto, null);
        }
    }

    public void SelectGodWithHack(ProtoGod god)
    {
        SelectGod(god);
    }

    private void SelectGod(ProtoGod god)
    {
        GodScrollPanel.SetActive(false);
        FullGodPanel.SetActive(true);

        GodImage.sprite = UIManager.GetHackSpriteByName(god.GodLargeIcon);
        GodName.text    = god.GodFriendlyName;
        GodDescription.text = god.GodFriendlyDescription;
        GodBG.sprite = UIManager.GetHackSpriteByName(god.VersusBackgroundImage);
        MarbleBG.color = UIHelpers.HexToColor(god.GodBGColor);

        // The label and colour mark whether the shown god is already active. OnGodButtonClicked
        // makes the same comparison to choose between returning to the list and switching.
        var isCurrentGod = Anvil.BuilderSim.GetCurrentGod() == god;
        SelectGodLabel.text = isCurrentGod ? "Change God" : "Select God";
        SelectGodButton.image.color = isCurrentGod ? UIManager.Instance.OrangeButton : UIManager.Instance.GreenButton;

        var godManager = Anvil.BuilderSim.GodManager;

        float currXp  = godManager.GetGodXP(god.Id);
        float needXp  = godManager.GetNextLevelXP(god.Id);
        // The fill fraction is current XP over next-level XP, e.g. 150 of 600 gives 0.25.
        GodXpSlider.value = currXp / needXp;
        GodLevel.text = string.Format("Lv {0}", godManager.GetGodLevel(god.Id));

        SetupGodAbilities(god);

        // _currentGod is set only after the panel is filled, so later clicks act on this god.
        _currentGod = god;
        GodSlider.Show(false, -1f);
    }

    private void SetupGodAbilities(ProtoGod protoGod)
    {
        // Defense abilities come first, then offense, and the sort orders them all by
        // RequiredGodLevel, e.g. levels 5, 1, 3 become 1, 3, 5. List.Sort is not stable, so
        // abilities with equal levels may end in any order.
        _godAbilities             = new List<ProtoId>(protoGod.DefenseAbilities);
        _godAbilities.AddRange(protoGod.OffenseAbilities);
        _godAbilities.Sort((id, protoId) =>
        {
            ProtoAbility p = id.Proto as ProtoAbility;
            ProtoAbility q = protoId.Proto as ProtoAbility;
            return p.RequiredGodLevel.CompareTo(q.RequiredGodLevel);
        });

        // The callback indexes _godAbilities with i, so it relies on the same sorted list that was
        // passed to the container.
        UIHelpers.SetupContainer<SkillXPSlider>(SkillSliderPrefab, SkillsPanel, _godAbilities, (skillSlider, i) =>
        {
            ProtoAbility a = (ProtoAbility) _godAbilities[i].Proto;
            skillSlider.Setup(a, protoGod);

            // Tooltip text comes from the ability's UX proto, not from the ability proto itself.
            ProtoAbilityUx pA = a.UxId.Proto as ProtoAbilityUx;
            skillSlider.AddTooltip(pA.FriendlyName, pA.FriendlyDescription);
        });
    }

    public void OnGodButtonClicked()
    {
        // Pressing the button on the already-active god returns to the list; on any other god it
        // tries to switch.
        if (Anvil.BuilderSim.GetCurrentGod() == _currentGod)
            ShowGodsList();
        else
            ChangeGod();
    }

    public void OnBoostsButtonClicked()
    {
        UIManager.Instance.PushDialog<BoostsDialog>();
    }

    public override void OnExitButtonClicked()
    {
        // Exit steps back one level. It goes from the detail panel to the list when the dialog
        // opened on the list or a non-active god is shown. It goes from the visible list back to
        // the detail of _currentGod when the dialog opened on the active god. Otherwise the dialog
        // closes.
        if((_setupState.OpenToGodList && FullGodPanel.activeInHierarchy) || (FullGodPanel.activeInHierarchy && _currentGod != null && _currentGod != Anvil.BuilderSim.GetCurrentGod()))
            ShowGodsList();
        else if(!_setupState.OpenToGodList && GodsPanel.gameObject.activeInHierarchy)
            SelectGod(_currentGod);
        else
            base.OnExitButtonClicked();
    }

    private void ShowGodsList()
    {
        FullGodPanel.SetActive(false);
        GodScrollPanel.SetActive(true);
        // Because _currentGod is reset here, a later exit from the list reopens the active god,
        // not the last one browsed.
        _currentGod = Anvil.BuilderSim.GetCurrentGod();

        // Clears the god colour that SelectGod put on the marble background.
        MarbleBG.color = Color.white;
        GodSlider.SetOut();
    }

    private void ChangeGod()
    {
        SwitchTempleCommand temple = null;
        ProtoId godTemple = _currentGod.TempleCardId;
        // A god without a temple card cannot be chosen, so a locked message is shown and nothing
        // else runs.
        if (godTemple.IsNull)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Locked", "This god is currently locked");
            return;
        }
        
        // Uses the first owned instance of the temple card, or new instance data for it when none
        // is owned; its inventory index goes into the command.
        RTSCardInstanceData hutInstard = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(godTemple) ?? new RTSCardInstanceData(godTemple);
        // If the god is already active, exit handling runs instead of issuing a command.
        if (Anvil.BuilderSim.GetCurrentGod().Equals(_currentGod))
        {
            OnExitButtonClicked();
            return;
        }

        temple =  new SwitchTempleCommand(hutInstard.mInventoryIdx, _currentGod.TempleCardId);
        List<string> failures = new List<string>();
        if (temple != null)
        {
            // CanExecute and the cost evaluation both append to the same failures list. The
            // branches below match its entries against resource names or fixed message strings, so
            // those strings must stay in step with whatever produces them.
            temple.CanExecute(Anvil.Session.Sim, failures);
            CostHelper.EvaluateAll(temple.GetCosts(Anvil.Session.Sim), Anvil.Session.Sim, failures);

            if (failures.Count > 0)
            {

                ProtoPropertyBag templeBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>(
                    "favor_temple_switch_cost", false);
                // The resource a switch spends is read from the favor_temple_switch_cost property
                // bag.
                RTSResource resourceNeeded = ((ProtoResource) templeBag.GetProtoId("switch_resource").Proto).ResourceType;
					// A shortfall in a non-honor switch resource offers gems. UseGems is set on
					// the command, and the amount passed is the bag's cost minus what the sim
					// holds, e.g. 500 needed with 320 held gives 180. When the bag lacks the key,
					// 999999 is used as the cost.
					if(failures.Contains(resourceNeeded.ToString()) && resourceNeeded != RTSResource.honor) {
                    temple.UseGems = true;
                    UIManager.Instance.PushDialog<GemUseDialog>(
						new GemUseDialog.SetupData() {
                        type = GemUseDialog.GemUseCases.NeedResources,
							ResourceType = resourceNeeded,
                        ResourcesNeeded = templeBag.GetInt(resourceNeeded.ToString(), 999999) - Anvil.BuilderSim.GetResourceAmount(resourceNeeded),
                        CommandToExecute = temple,
                        callback = () => { OnExitButtonClicked(); }
                    });
                }
                else if (failures.Contains(RTSResource.honor.ToString()) ||
                         failures.Contains("Upgrade your temple to be able to unlock more gods"))
                {
                    // An honor shortfall or a temple-level limit is not offered gems; the first
                    // failure text is shown instead.
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Locked", failures[0]);
                }
                else if (failures.Contains("Citizens are working here, can't switch Gods") || failures.Contains("Temple on cooldown from switching"))
                {
                    
                        // Busy citizens or a switch cooldown open the gem dialog in its switch-god
                        // mode, which is handed the command and runs OnExitButtonClicked when
                        // done.
                        UIManager.Instance.PushDialog<GemUseDialog>(
                            new GemUseDialog.SetupData() {
	                            type = GemUseDialog.GemUseCases.SwitchGod,
                            CommandToExecute = temple,
                            callback = () => { OnExitButtonClicked(); }
                        });
                }
                else
                {
                    // Any other failure shows only its first entry.
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Locked", failures[0]);
                }
            }
            else
            {
                // The god is copied before exiting, because OnExitButtonClicked calls ShowGodsList
                // here and that resets _currentGod.
                var chosenGod = _currentGod;
                OnExitButtonClicked();

                // A random flavor line and voice clip are picked. Random.Range with int bounds
                // excludes the upper bound, so the index stays within each list.
                var message = chosenGod.GodChooseFlavor[Random.Range(0, chosenGod.GodChooseFlavor.Count)];
                var sprite  = chosenGod.GodChooseSprite;
                var backer  = chosenGod.GodChooseBackerSprite;
                var voice   = chosenGod.GodChooseVoice[Random.Range(0, chosenGod.GodChooseVoice.Count)];
                UIManager.Instance.PushDialog<QuestMessage>(new QuestMessage.SetupState
                {
                    message = message,
                    imageLocation = DialogLocations.CenterLeft,
                    side = DialogLocations.CenterLeft,
                    sprite = sprite,
                    backerSprite = backer,
                    closeAfterButtonPress = true,
                    voiceClip = voice
                });

                // The build-mode UX is captured now. If the active UX is another type, the cloud
                // sequence and the command processing are both skipped.
                RTSBuildModeUX builderMode = Anvil.ActiveUX as RTSBuildModeUX;
                // Timeline: after 2 s the flavor message is dismissed, and 0.5 s later clouds show
                // for the god's lowercased name. After 1.55 s more they are unparented and the
                // loading text appears, and 1.55 s after that the command is processed, about 5.6
                // s after success.
                LeanTween.delayedCall(2f, (_1) =>
                {
                    QuestMessage dialog = UIManager.Instance.GetTopDialog<QuestMessage>();
                    if (dialog)
                    {
                        dialog.OnClickOffDialog();
                    }
                    LeanTween.delayedCall(0.5f, (_2) =>
                    {
                        if (builderMode != null)
                        {
                            var cloudCanvas = builderMode.BuilderOverlay.CloudCanvas;
                            var loadingText = builderMode.BuilderOverlay.CloudLoadingText;
                            builderMode.BuilderOverlay.ShowClouds(chosenGod.Name.ToLower(), false, 1f);
                            LeanTween.delayedCall(1.55f, (_3) =>
                            {
                                builderMode.BuilderOverlay.UnparentClouds();
                                if (loadingText != null)
                                    loadingText.gameObject.SetActive(true);

                                LeanTween.delayedCall(1.55f, (_4) =>
                                {
                                    BFAudioManager.PlaySound("ui_button_city");
                                    Anvil.UxManager.ProcessBuilderCommand(temple, null, null);
                                    // The temple command is processed only at this point.
                                    // GodSwitchAction is stored on BuilderOverlay; when it runs,
                                    // it destroys the captured cloud canvas and restarts the
                                    // builder music.
                                    BuilderOverlay.GodSwitchAction = () =>
                                    {
                                        Destroy(cloudCanvas);
                                        RTSBaseModeUX.StopMusic(1.5f);
                                        RTSBaseModeUX.StartMusic(MusicState.Builder, false);
                                    };
                                });
                            });
                        }
                    });
                });
            }
                   
        }
    }
}
