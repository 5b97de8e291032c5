/*
 * Drives one build-menu button for a building card. It shows the icon and name, the built/allowed
 * count for the building's limit group, and a hint when the limit is reached. Setup and
 * RefreshData both compute mNumAllowed from the limit proto at the player's level and mNumBuilt
 * from the sim's buildings in that group. They then pick between a green-bordered buildable look
 * and a faded hint look. OnClickButton aims a BuyBuildingCommand at the grid cell under the screen
 * centre. If the command passes, it starts ghost placement and closes the codex dialog; if not, it
 * works through the errors to choose a message box.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using EVVONEX.Core.Math;
using EVVONEX.Core;

public class BuilderButton : MonoBehaviour
{
    public enum SocketStates
    {
        blank,
        informational,
        recipe,
        socketable,
        socketed,
        locked,
        placed
    }
    public Image ItemImage;
    public Image BorderImage;
    public Image FadeImage;

    public Image ButtonImage;
    public TextMeshProUGUI ItemCounts_TMP;
    public CostText CostLabel_TMP;
    public TextMeshProUGUI TimeToBuild_TMP;

    public TextMeshProUGUI Name_TMP;

    public CostText RequiredCitizens_TMP;

    public TextMeshProUGUI HintLabel_TMP;

    public Color SocketedColor;
    public Color InformationalColor;
    public Color BlankColor;
    public Color SocketableReadyColor;
    public Color SocketableMissingColor;
    public Color LockedColor;
    public Color FadeColor;

    [HideInInspector]
    public ProtoBuilding BuildingData;

    /// <summary>
    /// Kept from the last Setup that supplied a card UX. A later call passing null leaves the old
    /// value, which OnQuestionClick relies on.
    /// </summary>
    private ProtoCardUX mCardUX;
    private ProtoCard ProtoCard;

    /// <summary>
    /// Cached results of the last count calculation, shown as "built/allowed".
    /// </summary>
    private int mNumBuilt;
    private int mNumAllowed;

    /// <summary>
    /// The cast to RTSBuildModeUX and buildingData are both used without a null check once counts
    /// are computed. Callers pass -1 for needCount or haveCount to skip the count section, so only
    /// the icon and name get set.
    /// </summary>
    public void Setup(SocketStates state, ProtoCard protoCard, ProtoCardUX protoCardUX = null, string name = "", ProtoBuilding buildingData = null, int needCount = 1, int haveCount = 0)
    {
        RTSBuildModeUX activeUx = Anvil.ActiveUX as RTSBuildModeUX;

        BuildingData = buildingData;

        ProtoBuilding protoBuilding = buildingData;

        if (protoCardUX != null)
        {
            mCardUX = protoCardUX;
        }

        ProtoCard = protoCard;

        Sprite sprite = protoCardUX != null ? UIManager.GetHackSpriteByName(protoCardUX.Icon) : null;
        string item_name = protoCardUX != null ? protoCardUX.FriendlyName : null;

        ItemImage.gameObject.SetActive(sprite != null);

        if (needCount != -1 && haveCount != -1)
        {
            int baseHouseCost = 0;

            // baseHouseCost is 0 here, so the label shows a zero wood cost. canBuild later stays
            // true unless the wood amount is below zero.
            CostLabel_TMP.Setup(RTSResource.wood, baseHouseCost, true);
            TimeToBuild_TMP.text = UIHelpers.SecondsToTimeString(0);

            // Allowed defaults to 1 and is replaced by the limit proto's value for the player's
            // level only when that proto resolves.
            mNumAllowed = 1;
            ProtoId buildLimitId = protoBuilding.BuildLimitId;

            if (protoBuilding.BuildLimitId.IsNotNull)
            {
                ProtoBuildLimits buildLimit = (ProtoBuildLimits)protoBuilding.BuildLimitId.Proto;

                if (buildLimit != null)
                {
                    mNumAllowed = buildLimit.BuildingLimitForLevel(activeUx.mBuilderSim.GetPlayerLevel());
                }
            }

            // Counts buildings sharing this limit id. The count is taken even when the id is null.
            mNumBuilt = activeUx.mBuilderSim.GetBuildingsOfLimitId(buildLimitId).Count;
            ItemCounts_TMP.text = string.Format("{0}/{1}", mNumBuilt, mNumAllowed);

            // Room left plus a resolvable limit proto gives the buildable look. A building with no
            // limit proto falls to the else branch even though 1 > 0. There maxLimit stays -1 and
            // the hint reads "Building limit reached."
            if ((mNumAllowed > mNumBuilt) && protoBuilding.BuildLimitId.IsNotNull && protoBuilding.BuildLimitId.Proto != null)
            {
                bool canBuild = true;
                FixedPointNumber wood = activeUx.mBuilderSim.GetResourceAmount(RTSResource.wood);

                if (wood < baseHouseCost)
                    canBuild = false;

                if (canBuild && (mNumAllowed > mNumBuilt))
                {
                    BorderImage.gameObject.SetActive(true);
                    BorderImage.color = Color.green;
                }
            }
            else
            {
                ButtonImage.gameObject.SetActive(false);
                FadeImage.gameObject.SetActive(true);
                HintLabel_TMP.gameObject.SetActive(true);

                // Stays -1 when there is no limit proto, which selects the "limit reached" text.
                // Otherwise it holds the level at which the limit next rises.
                int maxLimit = -1;

                if (!protoBuilding.BuildLimitId.IsNull && protoBuilding.BuildLimitId.Proto != null)
                {
                    maxLimit = ((ProtoBuildLimits)buildLimitId.Proto).NextLevelLimitIncreases(activeUx.mBuilderSim.GetPlayerLevel());
                }

                // Example: with a limit of 2, 2 built and a next increase at level 4, the hint
                // reads "Upgrade your <headquarters> to Level 4 to build more!". With none built,
                // it says "to unlock!" instead.
                if (maxLimit == -1)
                {
                    HintLabel_TMP.text = "Building limit reached.";
                }
                else if (mNumBuilt == 0)
                {
                    HintLabel_TMP.text = "Upgrade your " + activeUx.mBuilderSim.GetHeadquartersName() + " to Level " + maxLimit + " to unlock!";
                }
                else
                {
                    HintLabel_TMP.text = "Upgrade your " + activeUx.mBuilderSim.GetHeadquartersName() + " to Level " + maxLimit + " to build more!";
                }
            }

            ItemCounts_TMP.text = mNumBuilt + "/" + mNumAllowed;
        }
        else
        {

        }

        if (sprite != null)
        {
            ItemImage.sprite = UIManager.GetHackSpriteByName(protoCardUX.Icon);
        }

        if (item_name != null)
        {
            Name_TMP.text = item_name;
        }
    }

    /// <summary>
    /// Sets only the icon and name. Unlike Setup, it assigns the sprite and the name even when they
    /// are null, clearing the previous ones.
    /// </summary>
    public void SetupTownCenterLevelUp(SocketStates state, ProtoCard protoCard, ProtoCardUX protoCardUX = null, string name = "", ProtoBuilding buildingData = null, int needCount = 1, int haveCount = 0)
    {
        BuildingData = buildingData;

        if (protoCardUX != null)
        {
            mCardUX = protoCardUX;
        }

        ProtoCard = protoCard;

        Sprite sprite = protoCardUX != null ? UIManager.GetHackSpriteByName(protoCardUX.Icon) : null;
        string item_name = protoCardUX != null ? protoCardUX.FriendlyName : null;

        ItemImage.gameObject.SetActive(sprite != null);

        ItemImage.sprite = sprite;

        Name_TMP.text = item_name;
    }

    /// <summary>
    /// Opens the info-only item view, but only after the first-time user experience is complete and
    /// a card UX has been recorded.
    /// </summary>
    public void OnQuestionClick()
    {
        if (mCardUX != null && EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            UIManager.Instance.PushDialog<ItemViewDialog>(new ItemViewDialog.SetupData() { isInfoOnly = true, protoCard = ProtoCard });
        }
    }

    /// <summary>
    /// Recomputes the counts with BuildingData from a previous Setup, so Setup must have stored a
    /// building first. Unlike Setup, it hides the count and cost labels. Each branch also turns the
    /// button, fade and hint objects on or off, so a button moves correctly between the full and
    /// available looks.
    /// </summary>
    public void RefreshData()
    {
        RTSBuildModeUX activeUx = Anvil.ActiveUX as RTSBuildModeUX;

        ItemCounts_TMP.gameObject.SetActive(false);
        CostLabel_TMP.gameObject.SetActive(false);
        int baseHouseCost = 0;
        CostLabel_TMP.Setup(RTSResource.wood, baseHouseCost, true);

        TimeToBuild_TMP.text = UIHelpers.SecondsToTimeString(0);

        mNumAllowed = 1;
        ProtoId buildLimitId = BuildingData.BuildLimitId;

        // Here the cast to ProtoBuildLimits is made whenever the id is not null, without checking
        // that the proto resolves.
        if (BuildingData.BuildLimitId.IsNotNull)
        {
            mNumAllowed = ((ProtoBuildLimits)buildLimitId.Proto).BuildingLimitForLevel(activeUx.mBuilderSim.GetPlayerLevel());
        }

        mNumBuilt = activeUx.mBuilderSim.GetBuildingsOfLimitId(buildLimitId).Count;

        // With no room left, the border is hidden as well, so a green border from an earlier
        // available state does not linger.
        if (mNumAllowed <= mNumBuilt)
        {
            int maxLimit = ((ProtoBuildLimits)buildLimitId.Proto).NextLevelLimitIncreases(activeUx.mBuilderSim.GetPlayerLevel());

            ButtonImage.gameObject.SetActive(false);
            FadeImage.gameObject.SetActive(true);
            HintLabel_TMP.gameObject.SetActive(true);
            BorderImage.gameObject.SetActive(false);

            if (maxLimit == -1)
            {
                HintLabel_TMP.text = "Building limit reached.";
            }
            else if (mNumBuilt == 0)
            {
                HintLabel_TMP.text = "Upgrade your " + activeUx.mBuilderSim.GetHeadquartersName() + " to Level " + maxLimit + " to unlock!";
            }
            else
            {
                HintLabel_TMP.text = "Upgrade your " + activeUx.mBuilderSim.GetHeadquartersName() + " to Level " + maxLimit + " to build more!";
            }
        }
        else
        {
            ButtonImage.gameObject.SetActive(true);
            FadeImage.gameObject.SetActive(false);
            HintLabel_TMP.gameObject.SetActive(false);

            bool canBuild = true;
            FixedPointNumber wood = activeUx.mBuilderSim.GetResourceAmount(RTSResource.wood);

            if (wood < baseHouseCost)
            {
                canBuild = false;
            }
            else
            {

            }

            if (canBuild && (mNumAllowed > mNumBuilt))
            {
                BorderImage.gameObject.SetActive(true);
                BorderImage.color = Color.green;
            }
        }

        ItemCounts_TMP.text = mNumBuilt + "/" + mNumAllowed;
    }

    public void OnClickButton()
    {
        if (ProtoCard == null)
        {
            return;
        }

        RTSBuildModeUX activeUX = Anvil.ActiveUX as RTSBuildModeUX;

        RTSBuilderObject headquarters = activeUX.mBuilderSim.GetHeadquarters();

        if (headquarters == null)
        {
            return;
        }

        // The position starts at the headquarters cell. WorldToGridPosition must assign its out
        // argument, so pos ends up as the grid cell under the ground point at the screen centre.
        Vec2i16 pos = headquarters.Position.ToVec2i16();

        Vector3 world_position = activeUX.TerrainVisual.ActiveCameraControl.ViewportToGroundWorldPosition(new Vector3(0.5f, 0.5f));

        activeUX.TerrainVisual.WorldToGridPosition(world_position, out pos);

        BuyBuildingCommand cmd = new BuyBuildingCommand(ProtoCard, pos.ToFVector2());

        if (cmd != null)
        {
            List<string> errors = new List<string>();

            // The returned bool is ignored. Success is judged only by whether any error strings
            // were added.
            cmd.CanExecute(activeUX.mBuilderSim, errors);

            if (errors.Count <= 0)
            {
                BFAudioManager.PlaySound("ui_button_close");
                // The command is not executed here. The UX places a ghost object for the player to
                // confirm, and the codex dialog closes.
                activeUX.PlaceUXObjectBeforeBuild(BuildingData.Id, pos, ProtoCard.Id);
                UIManager.Instance.PopDialog<CodexPlaceBuildingDialogReplacement>();
            }
            else
            {
                // Failure path: requirements are checked again into a fresh list. If requirements
                // pass and the building is not a temple, only the error sound plays.
                BFAudioManager.PlaySound("ui_error");

                errors = new List<string>();
                bool requirementsMet = cmd.RequirementsMet(activeUX.mBuilderSim, errors);

                if (!requirementsMet || BuildingData.Family.Contains("temple"))
                {
                    if (errors.Contains(BuyBuildingCommand.cBuildingLimitReached))
                    {
                        // The last entry of BuildingLimitForAllLevels is the limit at the highest
                        // level. Example: a top limit of 5 with 3 built gives the upgrade message;
                        // with 5 built it gives "Max already built".
                        ProtoBuildLimits limit = (ProtoBuildLimits)BuildingData.BuildLimitId.Proto;

                        if (limit.BuildingLimitForAllLevels[limit.BuildingLimitForAllLevels.Count - 1] > Anvil.BuilderSim.GetBuildingsOfLimitId(limit.Id).Count)
                        {
                            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Cannot Build", "Reached building limit, unlock more by upgrading your " + activeUX.mBuilderSim.GetHeadquartersName() + "!");
                        }
                        else
                        {
                            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Cannot Build", "Max already built");
                        }
                    }
                    else
                    {
                        // RequirementsMet refills the list. The else-if chain below tests that
                        // list, not the one from CanExecute.
                        errors = new List<string>();

                        if (cmd.RequirementsMet(activeUX.mBuilderSim, errors) && !BuildingData.Family.Contains("temple"))
                        {
                            // Placement starts only if every cost evaluates as met. Otherwise the
                            // click ends silently.
                            if (CostHelper.EvaluateAll(cmd.GetCosts(activeUX.mBuilderSim), activeUX.mBuilderSim))
                            {
                                activeUX.PlaceUXObjectBeforeBuild(BuildingData.Id, pos, ProtoCard.Id);
                                UIManager.Instance.PopDialog<CodexPlaceBuildingDialogReplacement>();
                            }
                        }
                        else if (errors.Contains(BuyBuildingCommand.cBuildingLimitReached))
                        {
                            ProtoBuildLimits limit = (ProtoBuildLimits)BuildingData.BuildLimitId.Proto;

                            if (limit.BuildingLimitForAllLevels[limit.BuildingLimitForAllLevels.Count - 1] > Anvil.BuilderSim.GetBuildingsOfLimitId(limit.Id).Count)
                            {
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Cannot Build", "Reached building limit, unlock more by upgrading your " + activeUX.mBuilderSim.GetHeadquartersName() + "!");
                            }
                            else
                            {
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Cannot Build", "Max already built");
                            }
                        }
                        else if (errors.Contains("Not Valid Placement"))
                        {
                            // The "not enough room" text is read from the "ui_clear_wilderness"
                            // property bag instead of being written in the code.
                            string message = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_clear_wilderness", false).GetString("cantbuildtext", null);
                            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Not Enough Room", message);
                        }
                        else
                        {
                            // If RequirementsMet left the list empty, CanExecute is run to collect
                            // cost errors, so that errors[0] has something to show.
                            if (errors.Count == 0)
                            {
                                cmd.CanExecute(activeUX.mBuilderSim, errors);
                            }

                            // A missing honor resource gets its own wording. Any other error
                            // string is shown as it is.
                            if (errors.Contains(RTSResource.honor.ToString()))
                            {
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Could Not Build", "Not enough Social Currency");
                            }
                            else
                            {
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Could Not Build", errors[0]);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // Rebuilds the command at the same position and reports only limit or placement
            // errors. Other errors produce no message.
            cmd = new BuyBuildingCommand(ProtoCard, pos.ToFVector2());
            List<string> errors = new List<string>();
            cmd.CanExecute(activeUX.mBuilderSim, errors);
            if (errors.Contains(BuyBuildingCommand.cBuildingLimitReached))
            {
                ProtoBuildLimits limit = (ProtoBuildLimits)BuildingData.BuildLimitId.Proto;

                if (limit.BuildingLimitForAllLevels[limit.BuildingLimitForAllLevels.Count - 1] > Anvil.BuilderSim.GetBuildingsOfLimitId(limit.Id).Count)
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Cannot Build", "Reached building limit, unlock more by upgrading your " + activeUX.mBuilderSim.GetHeadquartersName() + "!");
                }
                else
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Cannot Build", "Max already built");
                }
            }
            else if (errors.Contains("Not Valid Placement"))
            {
                string message = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_clear_wilderness", false).GetString("cantbuildtext", null);
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Not Enough Room", message);
            }
        }
    }

    /// <summary>
    /// When fade is true, the overlay is tinted with FadeColor; when false, it becomes fully
    /// transparent without being deactivated.
    /// </summary>
    public void Fade(bool fade)
    {
        FadeImage.color = fade ? FadeColor : Color.clear;
    }
}
