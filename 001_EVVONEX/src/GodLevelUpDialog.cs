/*
 * Runs the god level-up dialog. Setup fills the reward icons, shows the starting level and hides
 * other overlays. Show builds the stat comparison rows, plays a sound and slams in the shield. Its
 * callback, fxShowEffects, switches to the new level and reveals the title, rewards, stat rows and
 * a tap-to-continue label. Exit is accepted only once that label has fully faded in; it then keeps
 * only card rewards and opens ChestRewardDialog for them.
 */
using EVVONEX;
using EVVONEX.Anvil;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GodLevelUpDialog : DialogBaseWorld
{
    /// <summary>
    /// From and To are counts of sub-levels summed across star levels; SetupStats maps them back to
    /// a star level and a sub-level.
    /// </summary>
    public class SetupData
    {
        public List<EVVONEX.PELMEVEL.RTS.ProtoData.RandomItemResult> Rewards;
        public int From;
        public int To;
        public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGod God;
    }

    /// <summary>
    /// Filled in parallel by the SetupStats callback, so index i in both lists is the same stat
    /// row, as fxShowEffects relies on.
    /// </summary>
    List<BFFader> StatFaders = new List<BFFader>();
    List<BFSlider> StatSliders = new List<BFSlider>();

    public Transform Shield;
    public BF3DSlam ShieldSlam;
    public BFSlider ShieldSheen;
    public BFSlider ShieldSlider;
    public GameObject ShieldFX;
    public BFSlider TitleSlider;
    public BFFader TitleFader;
    public Image GodImage;
    public BFSlider RewardsSlider;
    public BFFader RewardsFader;
    public BFFader TapToContinueText;
    public BFFader TapToContinueTextMoreThan4;
    public VerticalLayoutGroup StatsLayoutGroup;
    public Transform RewardContainer;
    public GameObject GiftPrefab;
    public Transform StatUpSlideInContainer;
    public GameObject StatUpSlideInPrefab;
    public TextMeshProUGUI LevelNumber;

    SetupData mySetup = null;

    /// <summary>
    /// setupData must be a SetupData; the as-cast yields null otherwise, and the first field access
    /// then throws.
    /// </summary>
    public override void Setup(object setupData, System.Action callback)
    {
        mySetup = setupData as SetupData;

        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);

        LevelNumber.text = mySetup.From.ToString();

        bool receivedCard = false;

        GodImage.sprite = UIManager.GetHackSpriteByName(mySetup.God.GodSmallIcon);

        // Only the first card reward gets an entry. For rewards [card, resource, card], two gift
        // items are created.
        for (int i = 0; i < mySetup.Rewards.Count; ++i)
        {
            EVVONEX.PELMEVEL.RTS.ProtoData.RandomItemResult resultItem = mySetup.Rewards[i];

            if(resultItem.Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.card && receivedCard == true)
            {
                continue;
            }

            GameObject go = GameObject.Instantiate(GiftPrefab);
            GiftItem item = go.GetComponent<GiftItem>();
            go.transform.SetParent(RewardContainer, false);

            item.Count.text = resultItem.ItemQty.ToString();
            item.Image.gameObject.SetActive(true);

            // Count labels read "+50" for a resource, "x3" for a card and "+100XP" for player XP,
            // with the image hidden for XP.
            if(resultItem.Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.resource)
            {
                item.Count.text = string.Format("+{0}", item.Count.text);
                item.Image.sprite = UIManager.GetHackSpriteForResource(resultItem.ProtoAsResource.ResourceType);
            }
            else if (resultItem.Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.card)
            {
                item.Count.text = string.Format("x{0}", item.Count.text);
                receivedCard = true;
            }
            else if(resultItem.Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.playerXp)
            {
                item.Image.gameObject.SetActive(false);
                item.Count.text = string.Format("+{0}XP", item.Count.text);
            }
        }

        if(mySetup.Rewards.Count == 0)
        {
            RewardContainer.gameObject.SetActive(false);
        }

        PlaceCardOverlay placOverlay = UIManager.Instance.GetTopDialog<PlaceCardOverlay>();

        if(null != placOverlay)
        {
            placOverlay.gameObject.SetActive(false);
        }

        if (callback != null)
        {
            callback();
        }
    }

    public override void Show()
    {
        base.Show();

        SetupStats();

        SlamInShield();
        BFAudioManager.PlaySound("ui_level_up_god_start");
    }

    /// <summary>
    /// Maps From and To to a star level and sub-level by adding each star level's MaxSubLevel in
    /// turn until the running total reaches the value. With sub-level counts 5, 5, 5, From 7 is
    /// passed at level 2 (total 10), giving sub-level 7 minus 5, which is 2.
    /// </summary>
    void SetupStats()
    {
        var card = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(mySetup.God.SignatureGodBattleCardId);

        // With no card instance, no stat rows are added and fxShowEffects falls back to the
        // regular tap label.
        if (card == null)
        {
            return;
        }

        int fromLevel = mySetup.From;
        int toLevel = mySetup.To;

        int leveToCompareFrom = -1;
        int levelToCompareTo = -1;

        int subLevelToCompareFrom = -1;
        int subLevelToCompareTo = -1;

        int totalSubLevels = 0;

        for (int lvl = 1; lvl <= card.Proto.MaxStars; ++lvl)
        {
            int maxSubLevel = 0;
            // Unit cards read their sub-level counts from unit data, and other cards from spell
            // data.
            if (card.Proto.TagBits[(int)EVVONEX.PELMEVEL.RTS.ProtoTags.SpecialTags.Unit])
            {
                maxSubLevel = card.Proto.TryGetUnitForLevel(lvl).MaxSubLevel;
            }
            else
            { 
                maxSubLevel = card.Proto.TryGetSpellForLevel(lvl).MaxSubLevel;
            }

            totalSubLevels += maxSubLevel;

            if(fromLevel <= totalSubLevels && leveToCompareFrom == -1)
            {
                leveToCompareFrom = lvl;
                subLevelToCompareFrom = fromLevel - (totalSubLevels - maxSubLevel);
            }

            if (toLevel <= totalSubLevels && levelToCompareTo == -1)
            {
                levelToCompareTo = lvl;
                subLevelToCompareTo = toLevel - (totalSubLevels - maxSubLevel);
            }
        }

        // A value past the total leaves the level at -1; a sub-level of 0 or less, such as From 0
        // giving level 1 and sub-level 0, is raised to 1.
        if(subLevelToCompareTo <= 0)
        {
            subLevelToCompareTo = 1;
        }

        if(subLevelToCompareFrom <= 0)
        {
            subLevelToCompareFrom = 1;
        }
        
        var cardFrom = new EVVONEX.PELMEVEL.RTS.ProtoData.RuntimeCardReference(mySetup.God.SignatureGodBattleCardId, leveToCompareFrom, subLevelToCompareFrom);
        var cardTo = new EVVONEX.PELMEVEL.RTS.ProtoData.RuntimeCardReference(mySetup.God.SignatureGodBattleCardId, levelToCompareTo, subLevelToCompareTo);

        // For each created row, the fader and slider delays grow by 0.3 s times the totalStats
        // value passed in, so 2 adds 0.6 s. Both are stored for fxShowEffects, and the secondary
        // description and resource image are hidden.
        UIHelpers.SetupStatsForCardUpgrade(cardFrom, StatUpSlideInContainer, StatUpSlideInPrefab, cardTo, false,
            (GameObject go, int totalStats) =>
        {
            BFFader fader = go.GetComponent<BFFader>();
            BFSlider slider = go.GetComponent<BFSlider>();

            fader.Delay += totalStats * 0.3f;
            slider.Delay += totalStats * 0.3f;

            StatFaders.Add(fader);
            StatSliders.Add(slider);

            UnitInfoStatObject statObject = go.GetComponent<UnitInfoStatObject>();

            if (statObject != null)
            {
                statObject.StatDesc2.gameObject.SetActive(false);
                statObject.ResourceImage.gameObject.SetActive(false);
            }

        }, true, 0);
    }

    /// <summary>
    /// Effects switch on after 0.1 s, and the slam calls fxShowEffects when it finishes.
    /// </summary>
    void SlamInShield()
    {
        LeanTween.delayedCall(0.1f, () =>
        {
            ShieldFX.SetActive(true);
        });
        ShieldSlam.Show(fxShowEffects);
    }

    /// <summary>
    /// Taps are ignored until either tap label's CanvasGroup alpha is exactly 1, which means it has
    /// finished fading in.
    /// </summary>
    public override void OnExitButtonClicked()
    {
        if(TapToContinueText.GetComponent<CanvasGroup>().alpha == 1.0f || TapToContinueTextMoreThan4.GetComponent<CanvasGroup>().alpha == 1.0f)
        {
            base.OnExitButtonClicked();

            UIManager.Instance.PopDialog<DarkenCameraDialog>();

            if(mySetup.Rewards != null && mySetup.Rewards.Count > 0)
            {
                // Walks backward so RemoveAt does not skip elements. This leaves only cards in the
                // caller's own Rewards list, which is then passed as both current and new rewards.
                for(int i = mySetup.Rewards.Count - 1; i >= 0; --i)
                {
                    if(mySetup.Rewards[i].Type != EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.card)
                    {
                        mySetup.Rewards.RemoveAt(i);
                    }
                }

                if (mySetup.Rewards.Count > 0)
                {
                    UIManager.Instance.PushLoadScreen(string.Empty);
                    UIManager.Instance.PushDialog<ChestRewardDialog>(new ChestRewardDialog.SetupData
                    {
                        CurRewards = mySetup.Rewards,
                        NewRewards = mySetup.Rewards
                    });
                }
                else if(UIManager.Instance.IsDialogOnStack<BuilderOverlay>()
                    && !UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
                {
                    UIManager.Instance.GetTopDialog<BuilderOverlay>().gameObject.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// Runs when the shield slam finishes: it shows the new level, reveals the panels, and animates
    /// each stat row in with its own sound.
    /// </summary>
    void fxShowEffects()
    {
        BFAudioManager.PlaySound("ui_level_up_player_slide_level");
        LevelNumber.text = mySetup.To.ToString();

        ShieldSheen.Show();
        ShieldSlider.Hide();

        TitleSlider.Show();
        TitleFader.Show();
        RewardsSlider.Show();
        RewardsFader.Show();

        // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right. If the last stat
        // row's bottom lies below the regular label's bottom, the rows would overlap it, so the
        // alternate label is shown.
        if(StatFaders.Count > 0)
        {
            Vector3[] stat = new Vector3[4];
            Vector3[] tpct = new Vector3[4];
            RectTransform stats = StatFaders[StatFaders.Count - 1].GetComponent<RectTransform>();
            RectTransform tapCont = TapToContinueText.GetComponent<RectTransform>();

            stats.GetWorldCorners(stat);
            tapCont.GetWorldCorners(tpct);

            if(stat[3].y < tpct[0].y)
            {
                TapToContinueTextMoreThan4.Show();
            }
            else
            {
                TapToContinueText.Show();
            }
        }
        else
        {
            TapToContinueText.Show();
        }

        // The layout group is disabled so it stops overriding positions. Each row's current
        // anchoredPosition becomes its show position, and its hide position lies 500 units to the
        // right.
        StatsLayoutGroup.enabled = false;

        for(int i = 0; i < StatFaders.Count; ++i)
        {
            var fader = StatFaders[i];
            fader.Show();

            var slider = StatSliders[i];
            RectTransform rt = slider.GetComponent<RectTransform>();
            slider.ShowPos = rt.anchoredPosition;
            slider.HidePos = new Vector3(slider.ShowPos.x + 500, slider.ShowPos.y, slider.ShowPos.z);
            slider.Show();

            // The row's sound plays after the slider's own staggered delay, so it fires as that
            // row begins to slide in.
            LeanTween.delayedCall(slider.Delay, (f) =>
            {
                BFAudioManager.PlaySound("ui_level_up_player_slide_bonus");
            });
        }
    }
}
