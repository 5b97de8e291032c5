/*
 * Fills a pre-battle detail panel for one enemy map, then launches that battle or debug-wins it.
 * Setup reads a SetupState for a PVP or campaign battle, and SetupFromData looks the map up by
 * proto id. Both resolve Map and choose between the battle button and an unlock message. Both also
 * add map and per-building gold and wood into TotalGold and TotalWood, and flatten building reward
 * tables into ActualItems to spawn one icon per distinct card. Battle, OnInstaWinClicked and the
 * exit handler use the Map left by the last setup, so a setup must run before them.
 */
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Util;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EnemyDetailDialog : DialogBase {

    /// <summary>
    /// Argument for the typed Setup; WorldMapBattleId is handed to the instant-win command on the
    /// non-PVP path.
    /// </summary>
    public sealed class SetupState {
        public RTSBattleInstanceData BattleData;
        public int WorldMapBattleId;
        public ProtoId ProtoMapNodeId;
    }

    public TextMeshProUGUI Name;
    public TextMeshProUGUI CostText;
    public Image CostIcon;
    public TextMeshProUGUI CooldownText;
    public TextMeshProUGUI BattleText;
    public TextMeshProUGUI RewardGoldLabel;
    public Image RewardGoldIcon;
    public TextMeshProUGUI RewardWoodLabel;
    public Image RewardWoodIcon;
    public Color BattleColor;
    public Color OnCooldownColor;
    public BFButton BattleButton;
    public TextMeshProUGUI UnlockText;
    public BFButton InstaWinButton;
    /// <summary>
    /// Title written to Name: the opponent's user name for PVP with a known user, otherwise the
    /// map's FriendlyName.
    /// </summary>
    private string mMapName;
    /// <summary>
    /// Created on the non-PVP Setup path and in SetupFromData; OnInstaWinClicked shows a message
    /// box instead while it is null.
    /// </summary>
    private DebugInstantWinLocalBattle mDebugInstantWinLocalBattleCommand;

    public ProtoMap Map { get; set; }
    public RTSBattleInstanceData Bid { get; set; }
    /// <summary>
    /// Distinct card ids gathered from building reward tables, kept in first-seen order. It is only
    /// appended to, so a second setup on the same instance keeps the earlier entries.
    /// </summary>
    List<ProtoId> ActualItems = new List<ProtoId>();
    public GameObject MaterialPrefab;
    public Transform MaterialParent;
    public TextMeshProUGUI MapDescription;
    public GameObject MainPanel;
    public Image ResourceIcon;
    public GameObject ChestSquare;
    public Image ChestIcon;
    public TextMeshProUGUI ChestName;
    public GameObject XPSquare;
    public TextMeshProUGUI XPCount;
    /// <summary>
    /// Both setups add to TotalGold and TotalWood with += instead of assigning, so the totals start
    /// from whatever the fields already hold.
    /// </summary>
    public int TotalGold;
    public int TotalWood;

    /// <summary>
    /// The argument is cast with "as", so null or any other type reaches the typed overload as
    /// null, and reading state.BattleData then throws NullReferenceException.
    /// </summary>
    public override void Setup(object setupData, System.Action callback) {
        Setup(setupData as SetupState, callback);
    }

    void Setup(SetupState state, System.Action callback) {
        var builderSim = Anvil.BuilderSim;

        Bid = state.BattleData;


        // Starts from the battle's own map proto; the PVP branch may replace it with the
        // opponent's map.
        Map = Bid.ProtoMapId.Proto as ProtoMap;
        List<ProtoRandomItem> PossibleToWin = new List<ProtoRandomItem>();

        ResourceIcon.sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(Map.ResourceToReward));

        if (Bid.BattleType == RTSBattleInstanceData.BattleTypes.PVP) {
            // If "pvp_rank_req" is missing from this bag the requirement is 0, so a player level
            // of 0 or more leaves PVP unlocked. Example: level 3 with a requirement of 5 hides the
            // button and shows "Unlock PVP battles at Town Center Level 5!".
            ProtoPropertyBag playerPropertyBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("player_rank_requirements", false);
            OpponentBuilderData data = Bid.OwnerBuilderData;
            // With no opponent user, Map and the name stay from the battle's map, and the patron
            // further down is left null.
            if (data != null && data.User != null) {
                Map = data.Map;
                mMapName = data.User.Name;
            }
            int pvpReq = playerPropertyBag.GetInt("pvp_rank_req", 0);
            if (builderSim.GetPlayerLevel() < pvpReq) {
                BattleButton.gameObject.SetActive(false);
                UnlockText.gameObject.SetActive(true);
                UnlockText.text = "Unlock PVP battles at Town Center Level " + pvpReq + "!";
            } else {
                UnlockText.gameObject.SetActive(false);
                BattleButton.gameObject.SetActive(true);
            }
        } else {
            mDebugInstantWinLocalBattleCommand = new DebugInstantWinLocalBattle(state.WorldMapBattleId, Map);
            mMapName = Map.FriendlyName;
            if (Map != null) {
                bool clearedMap = builderSim.CampaignMapHasBeenCleared(Map.Id);
                // A cleared map pays its secondary rewards. Example: ResourceReward 100 and
                // SecondaryResourceReward 40 add 100 gold on the first clear and 40 on replays.
                TotalGold += clearedMap ? Map.SecondaryResourceReward : Map.ResourceReward;
                TotalWood += clearedMap ? Map.SecondaryResourceReward2 : Map.ResourceReward2;

                // Interim labels; they are rewritten once building rewards have been added further
                // down.
                RewardGoldLabel.text = string.Format("+{0}", TotalGold);
                RewardWoodLabel.text = string.Format("+{0}", TotalWood);

                if (clearedMap) {
                    XPCount.text = string.Format("+{0}", Map.SecondaryPlayerXPReward.ToString());
                    // Walks the tables in order and shows the first chest found, then stops. A
                    // non-null table without a chest hides the square and the search goes on, so
                    // the square ends hidden if no table has a chest. With no non-null table it
                    // keeps its previous state.
                    for (int i = 0; i < Map.SecondaryRewardTableIds.Count; i++) {
                        if (Map.SecondaryRewardTableIds[i].IsNotNull) {
                            var type = ((ProtoRandomTable)Map.SecondaryRewardTableIds[i].Proto).GetFirstChestInTable();
                            if(type != null) {
                                ChestSquare.SetActive(true);
                                ChestIcon.sprite = UIManager.GetHackSpriteByName(type.ChestIcon);
                                ChestName.text = type.ChestName;
                                break;
                            }
                            ChestSquare.SetActive(false);
                        }
                    }
                }
                else {
                    XPCount.text = string.Format("+{0}", Map.PlayerXPReward.ToString());
                    for (int i = 0; i < Map.RewardTableIds.Count; i++) {
                        if (Map.RewardTableIds[i].IsNotNull) {
                            var type = ((ProtoRandomTable)Map.RewardTableIds[i].Proto).GetFirstChestInTable();
                            if(type != null) {
                                ChestSquare.SetActive(true);
                                ChestIcon.sprite = UIManager.GetHackSpriteByName(type.ChestIcon);
                                ChestName.text = type.ChestName;
                                break;
                            }
                            ChestSquare.SetActive(false);
                        }
                    }
                }
            }

            // The AllMapsUnlockedMode preference, when nonzero, lets a locked map still show its
            // battle button.
            if (builderSim.IsMapLocked(Map) && PlayerPrefs.GetInt("AllMapsUnlockedMode", 0) == 0) {
                BattleButton.gameObject.SetActive(false);
                UnlockText.gameObject.SetActive(true);
                UnlockText.text = "Unlock this battle by beating " + Map.RequiredUnlockMap.FriendlyName + "!";
            } else {
                UnlockText.gameObject.SetActive(false);
                BattleButton.gameObject.SetActive(true);
            }
        }

        // Each placed building can add a reward table to the item list, and only positive gold or
        // wood rewards are added, truncated by ToInt.
        foreach (var placement in Map.PlacedBuildings) {
            ProtoBuilding bld = placement.RuntimeCardReference.ProtoBuilding;

            if (bld.BuildingRewardId.IsNotNull) {
                PossibleToWin.AddRange(((ProtoRandomTable)bld.BuildingRewardId.Proto).mItems);
            }
            if (bld.GoldReward > FixedPointNumber.Zero) {
                TotalGold += bld.GoldReward.ToInt();
            }
            if (bld.WoodReward > FixedPointNumber.Zero) {
                TotalWood += bld.WoodReward.ToInt();
            }
        }

        // Flattens nested tables into ActualItems before one icon prefab is instantiated per card
        // id.
        AddToActualItems(PossibleToWin);
        for (int i = 0; i < ActualItems.Count; i++) {
            GameObject go = Instantiate(MaterialPrefab);
            ItemIconSquare iis = go.GetComponent<ItemIconSquare>();
            var cardUX = RTSData.LoadedData.GetProtoCardUXForCard(ActualItems[i]);
            // Icons are set up in the reward socket state, labelled with the card's FriendlyName
            // and shown without a border.
            iis.Setup(ItemIconSquare.SocketStates.reward, cardUX,  cardUX.FriendlyName, null, 0, 0);
            iis.BorderImage.gameObject.SetActive(false);

            go.GetComponent<RectTransform>().SetParent(MaterialParent);
            go.SetActive(true);
        }
        string patronName;

        if (Bid.BattleType == RTSBattleInstanceData.BattleTypes.PVP) {
            patronName = Bid.OwnerBuilderData?.User?.Patron;
        }
        else { 
            patronName = Map.GodName;
        }

        Name.text = mMapName;
        MapDescription.text = Map.FriendlyDescription;
        // Same fixed visibility that Update reapplies every frame.
        CostText.gameObject.SetActive(false);
        CostIcon.gameObject.SetActive(true);
        CooldownText.gameObject.SetActive(false);
        BattleText.gameObject.SetActive(true);
        bool showInstaWin = PlayerPrefs.GetInt("InstaWinMode", 0) != 0;
        InstaWinButton.gameObject.SetActive(showInstaWin);

        // Final labels, now including the building rewards added in the placement loop.
        RewardGoldLabel.text = string.Format("+{0}", TotalGold);
        RewardWoodLabel.text = string.Format("+{0}", TotalWood);

        callback?.Invoke();
    }

    public override void SetupFromData(string type, string data, System.Action callback) {
        var builderSim = Anvil.BuilderSim;

        // The data string is the map's proto id.
        Map = RTSData.LoadedData.GetProtoObject<ProtoMap>(data, false);
        List<ProtoRandomItem> PossibleToWin = new List<ProtoRandomItem>();

        ResourceIcon.sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(Map.ResourceToReward));
        // -1 is used as the world map battle id because this path has no SetupState.
        mDebugInstantWinLocalBattleCommand = new DebugInstantWinLocalBattle(-1, Map);
        mMapName = Map.FriendlyName;
        if (Map != null) {
            bool clearedMap = builderSim.CampaignMapHasBeenCleared(Map.Id);
            // A cleared map pays its secondary rewards, as in Setup.
            TotalGold += clearedMap ? Map.SecondaryResourceReward : Map.ResourceReward;
            TotalWood += clearedMap ? Map.SecondaryResourceReward2 : Map.ResourceReward2;

            RewardGoldLabel.text = string.Format("+{0}", TotalGold);
            RewardWoodLabel.text = string.Format("+{0}", TotalWood);
        }

        // Unlike Setup, this check ignores the AllMapsUnlockedMode preference and resolves the
        // required map through RequiredUnlockMapId.
        if (builderSim.IsMapLocked(Map)) {
            BattleButton.gameObject.SetActive(false);
            UnlockText.gameObject.SetActive(true);
            UnlockText.text = "Unlock this battle by beating " + ((ProtoMap)Map.RequiredUnlockMapId.Proto).FriendlyName + "!";
        } else {
            UnlockText.gameObject.SetActive(false);
            BattleButton.gameObject.SetActive(true);
        }



        // Same building reward accumulation and icon spawning as in Setup.
        foreach (var placement in Map.PlacedBuildings) {
            ProtoBuilding bld = placement.RuntimeCardReference.ProtoBuilding;

            if (bld.BuildingRewardId.IsNotNull) {
                PossibleToWin.AddRange(((ProtoRandomTable)bld.BuildingRewardId.Proto).mItems);
            }
            if (bld.GoldReward > FixedPointNumber.Zero) {
                TotalGold += bld.GoldReward.ToInt();
            }
            if (bld.WoodReward > FixedPointNumber.Zero) {
                TotalWood += bld.WoodReward.ToInt();
            }
        }

        AddToActualItems(PossibleToWin);
        for (int i = 0; i < ActualItems.Count; i++) {
            GameObject go = Instantiate(MaterialPrefab);
            ItemIconSquare iis = go.GetComponent<ItemIconSquare>();
            var cardUX = RTSData.LoadedData.GetProtoCardUXForCard(ActualItems[i]);
            iis.Setup(ItemIconSquare.SocketStates.reward, cardUX, cardUX.FriendlyName, null, 0, 0);
            iis.BorderImage.gameObject.SetActive(false);

            go.GetComponent<RectTransform>().SetParent(MaterialParent);
            go.SetActive(true);
        }

        Name.text = mMapName;
        MapDescription.text = Map.FriendlyDescription;
        CostText.gameObject.SetActive(false);
        CostIcon.gameObject.SetActive(true);
        CooldownText.gameObject.SetActive(false);
        BattleText.gameObject.SetActive(true);
        bool showInstaWin = PlayerPrefs.GetInt("InstaWinMode", 0) != 0;
        InstaWinButton.gameObject.SetActive(showInstaWin);

        RewardGoldLabel.text = string.Format("+{0}", TotalGold);
        RewardWoodLabel.text = string.Format("+{0}", TotalWood);
        callback?.Invoke();
    }

    /// <summary>
    /// Adds card ids not already present and recurses into nested tables; other item types are
    /// ignored. Example: [card A, table T{card A, card B}] leaves ActualItems as [A, B].
    /// </summary>
    public void AddToActualItems(List<ProtoRandomItem> PossibleToWin) {
        for (int i = 0; i < PossibleToWin.Count; i++) {
            if (PossibleToWin[i].Type == ProtoRandomItem.ItemType.card) {
                if (ActualItems.Contains(PossibleToWin[i].ProtoId) == false) {
                    ActualItems.Add(PossibleToWin[i].ProtoId);
                }
            }
            else {
                if (PossibleToWin[i].Type == ProtoRandomItem.ItemType.table) {
                    AddToActualItems(((ProtoRandomTable)PossibleToWin[i].ProtoId.Proto).mItems);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing while the cooldown text is active. It sets a return action first, then starts
    /// the battle inside a loading screen callback.
    /// </summary>
    public void Battle(bool WarningCheck = true) {
        if (CooldownText.gameObject.activeInHierarchy)
            return;

        // After the battle, this rebuilds the campaign menu and then pushes the world map for
        // Map's campaign on top of it.
        Anvil.UxManager.ReturnAction = () => {
            UIManager.Instance.DialogNameToPopLoadScreen = "WorldMapDialog";
            UIManager.Instance.PushDialog<CampaignMenu>(null, (CampaignMenu a) => {
                UIManager.Instance.PushDialog<WorldMapDialog>((ProtoCampaign)Map.CampaignId.Proto);
            });
        };
        UIManager.Instance.PushLoadScreenWithCallback(() => {
            var builderSim = Anvil.BuilderSim;
            UIManager.Instance.PopDialog<BuilderOverlay>();
            // Builds a PVE battle against an opponent generated from Map with two fresh Random
            // instances, after popping the BuilderOverlay.
            Anvil.UxManager.StartBattle(GeneratedBattle.CreatePve(builderSim, OpponentBuilderData.CreateFromSim(RTSBuilderSim.CreateBuilderFromMap(Map, new EVVONEX.Core.Random(), new EVVONEX.Core.Random())), builderSim.Army, true, 0, true), true);
        }, "Loading Battle", 0.5f);
    }

    public void OnInstaWinClicked() {
        // Without a map or a command, for example after a PVP setup, plays an error sound and
        // shows a message box.
        if (Map != null && mDebugInstantWinLocalBattleCommand != null) {
            Anvil.UxManager.ProcessBuilderCommand(mDebugInstantWinLocalBattleCommand);
        }
        else {
            BFAudioManager.PlaySound("ui_error");
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "WIP", "Instawin against other players not implemented yet");
        }
    }

    public override void OnExitButtonClicked() {
        // The base exit runs only while this dialog is on the stack, but the top WorldMapDialog is
        // reactivated either way.
        if(UIManager.Instance.IsDialogOnStack<EnemyDetailDialog>())
             base.OnExitButtonClicked();
        UIManager.Instance.GetTopDialog<WorldMapDialog>().gameObject.SetActive(true);
    }

    public override void OnFocused() {
        base.OnFocused();

        // The overlay is hidden both on first show and whenever this dialog regains focus.
        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
    }

    public override void Show() {
        base.Show();

        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
    }

    protected override void Update() {
        base.Update();

        CostText.gameObject.SetActive(false);
        CostIcon.gameObject.SetActive(true);
        CooldownText.gameObject.SetActive(false);
        BattleText.gameObject.SetActive(true);
    }

}
