/*
 * Shows the player rank-up screen. Setup builds one gift tile per reward and shows the From rank's
 * level. Show then adds a row for each capacity that grows between the two ranks and starts the
 * shield slam. When the slam finishes, its callback shows the To level, reveals the title, rewards
 * and a tap-to-continue prompt, and slides the stat rows in one after another. The exit handler
 * waits until a prompt is fully visible, then closes and passes any card rewards to a chest reward
 * dialog; Setup must run before Show.
 */
using System;
using System.Collections.Generic;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class PlayerLevelUpDialog : DialogBaseWorld
{
    public class SetupData
    {
        public List<RandomItemResult> Rewards;
        public int From;
        public int To;
    }

    public Transform Shield;
    public BF3DSlam ShieldSlam;
    public BFSlider ShieldSheen;
    public BFSlider ShieldSlider;
    public GameObject ShieldFX;
    public BFSlider TitleSlider;
    public BFFader TitleFader;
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
    private SetupData mySetup;
    /// <summary>
    /// AddStat fills StatFaders and StatSliders together, so the same index is the same stat row;
    /// SlamInShield relies on this pairing.
    /// </summary>
    private List<BFFader> StatFaders = new List<BFFader>();
    private List<BFSlider> StatSliders = new List<BFSlider>();

    public override void Setup(object setupData, Action callback)
    {
        // The `as` cast leaves mySetup null when the setup object is of another type.
        mySetup = setupData as SetupData;
        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
        LevelNumber.text = string.Format("{0}", RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>(string.Format("rank_{0}", mySetup.From)).Level);

        // Only the first card reward gets a tile; later card entries are skipped.
        bool cardAlreadyLoaded = false;
        for (int i = 0; i < mySetup.Rewards.Count; i++)
        {
            var item = mySetup.Rewards[i];
            if (item.Type == ProtoRandomItem.ItemType.card && cardAlreadyLoaded)
                continue;
            GameObject prefab = Instantiate(GiftPrefab);
            var gift = prefab.GetComponent<GiftItem>();
            prefab.transform.SetParent(RewardContainer, false);
            gift.Count.text = item.ItemQty.ToString();

            // The image is turned back on for each tile because playerXp tiles hide it; other item
            // types keep the plain count and the prefab's sprite.
            gift.Image.gameObject.SetActive(true);
            if (item.Type == ProtoRandomItem.ItemType.resource)
            {
                // For example, a resource quantity of 50 reads "+50", a card quantity of 3 reads
                // "x3", and 200 player XP reads "+200XP".
                gift.Count.text = string.Format("+{0}", gift.Count.text);
                gift.Image.sprite = UIManager.GetHackSpriteForResource(item.ProtoAsResource.ResourceType);
            }
            else if (item.Type == ProtoRandomItem.ItemType.card)
            {
                gift.Count.text = string.Format("x{0}", gift.Count.text);
                cardAlreadyLoaded = true;

            }
            else if (item.Type == ProtoRandomItem.ItemType.playerXp)
            {
                gift.Image.gameObject.SetActive(false);
                gift.Count.text = string.Format("+{0}XP", gift.Count.text);
            }
        }

        PlaceCardOverlay card_overlay = UIManager.Instance.GetTopDialog<PlaceCardOverlay>();
        if (card_overlay != null)
        {
            card_overlay.gameObject.SetActive(false);
        }
        if (callback != null)
            callback();

    }
    public override void Show()
    {
        base.Show();
        BFAudioManager.PlaySound("ui_level_up_player_start");
        BFAudioManager.PlaySound("music_stinger_level_up");
        // Stats must exist before SlamInShield runs, because its completion callback iterates
        // StatFaders.
        SetupStats();
        SlamInShield();
    }
  
    private void SetupStats()
    {
        // Here `from` holds the To rank and `to` holds the From rank. Each AddStat call therefore
        // passes the From value as old and the To value as new, and a row is added only when the
        // To value is strictly greater.
        ProtoPlayerRank from = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>(string.Format("rank_{0}",mySetup.To));
        ProtoPlayerRank to = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>(string.Format("rank_{0}", mySetup.From));
        var index = 0;
        if (from.GoldCap > to.GoldCap)
        {
            AddStat("Gold Storage", to.GoldCap, from.GoldCap, index++);
        }
        if (from.WoodCap > to.WoodCap)
        {
            AddStat("Wood Storage", to.WoodCap, from.WoodCap, index++);
        }
        if (from.FoodCap > to.FoodCap)
        {
            AddStat("Food Storage", to.FoodCap, from.FoodCap, index++);
        }
        if(@from.ExpansionLimit > to.ExpansionLimit)
        {
            AddStat("Expansion Limit", to.ExpansionLimit, from.ExpansionLimit, index++);
        }
        if (from.NumberOfCardsInDeck > to.NumberOfCardsInDeck)
        {
            // Both displayed deck sizes are one less than the stored counts; counts 8 and 9 show
            // as 7 and 8.
            AddStat("Deck Size", to.NumberOfCardsInDeck-1, from.NumberOfCardsInDeck-1, index++);
        }
        if(from.NumberOfConsumableCardsInHand > to.NumberOfConsumableCardsInHand)
        {
            AddStat("Consumable Deck Size", to.NumberOfConsumableCardsInHand, from.NumberOfConsumableCardsInHand, index++);
        }
    }

    /// <summary>
    /// totalStats is the row's position. It adds 0.3s per row to the prefab's own delays: row 0
    /// gets nothing extra, row 2 gets 0.6s.
    /// </summary>
    private void AddStat(string title, int oldStat, int newStat, int totalStats)
    {
        GameObject prefab = Instantiate(StatUpSlideInPrefab);
        prefab.transform.SetParent(StatUpSlideInContainer, false);
        BFFader fader = prefab.GetComponent<BFFader>();
        BFSlider slider = prefab.GetComponent<BFSlider>();
        var statItem = prefab.GetComponent<UnitInfoStatObject>();
        statItem.StatHeader.text = title;
        statItem.StatDesc.text = oldStat.ToString();
        if(statItem.StatDesc2 != null)
        {
            statItem.StatDesc2.text = newStat.ToString();
        }
        fader.Delay += totalStats * 0.3f;
        slider.Delay += totalStats * 0.3f;
        StatFaders.Add(fader);
        StatSliders.Add(slider);
    }

    private void SlamInShield()
    {
        LeanTween.delayedCall(0.1f, () =>
        {
            ShieldFX.SetActive(true);
        });
        // Everything in this callback runs only after the slam animation completes.
        ShieldSlam.Show(() =>
        {
            BFAudioManager.PlaySound("ui_level_up_player_slide_level");
            LevelNumber.text = string.Format("{0}",
                RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>(string.Format("rank_{0}", mySetup.To)).Level);
            ShieldSheen.Show();
            ShieldSlider.Hide();
            TitleSlider.Show();
            TitleFader.Show();
            RewardsSlider.Show();
            RewardsFader.Show();
            if (StatFaders.Count > 0)
            {
                var laststat =
                    StatFaders[StatFaders.Count - 1].GetComponent<RectTransform>();
                var taptocont = TapToContinueText.GetComponent<RectTransform>();
                Vector3[] lastcorners = new Vector3[4];
                Vector3[] tptccorners = new Vector3[4];
                laststat.GetWorldCorners(lastcorners);
                taptocont.GetWorldCorners(tptccorners);
                // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right. This
                // compares the last stat's bottom edge with the prompt's bottom edge, and shows
                // the alternate prompt when the stats reach lower.
                if (lastcorners[3].y < tptccorners[0].y)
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
            // The layout group is disabled before anchoredPosition is read, so it cannot
            // reposition its children while they slide from the captured ShowPos.
            StatsLayoutGroup.enabled = false;
            for (int i = 0; i < StatFaders.Count; i++)
            {
                BFFader statFader = StatFaders[i];
                statFader.Show();
                BFSlider statslider = StatSliders[i];
                var recttransform = statslider.GetComponent<RectTransform>();
                statslider.ShowPos = recttransform.anchoredPosition;
                // Each row starts 500 units to the right of its laid-out position.
                statslider.HidePos = new Vector3(statslider.ShowPos.x + 500f, statslider.ShowPos.y, statslider.ShowPos.z);
                statslider.Show();
                // The bonus sound plays at each row's own delay, in step with the staggered
                // slide-ins.
                LeanTween.delayedCall(statslider.Delay, (o) =>
                {
                    BFAudioManager.PlaySound("ui_level_up_player_slide_bonus");
                });
            }
        });
    }

    public override void OnExitButtonClicked()
    {
        // Taps are ignored until one prompt's CanvasGroup alpha is exactly 1.
        if (TapToContinueText.GetComponent<CanvasGroup>().alpha == 1f || TapToContinueTextMoreThan4.GetComponent<CanvasGroup>().alpha == 1f)
        {
            base.OnExitButtonClicked();
            UIManager.Instance.PopDialog<DarkenCameraDialog>();
            if(mySetup.Rewards != null && mySetup.Rewards.Count > 0)
            {
                // Iterating backward lets RemoveAt drop non-card items without skipping entries.
                // This edits the setup object's Rewards list in place.
                for (int i = mySetup.Rewards.Count - 1; i >= 0; i--)
                {
                    if(mySetup.Rewards[i].Type != ProtoRandomItem.ItemType.card)
                    {
                        mySetup.Rewards.RemoveAt(i);
                    }
                }
                if (mySetup.Rewards.Count > 0)
                {
                    UIManager.Instance.PushLoadScreen(string.Empty);
                    // The same filtered card list is passed as both the current and the new
                    // rewards.
                    UIManager.Instance.PushDialog<ChestRewardDialog>(new ChestRewardDialog.SetupData
                    {
                        CurRewards = mySetup.Rewards,
                        NewRewards = mySetup.Rewards
                    }, null);
                }
                else if(UIManager.Instance.IsDialogOnStack<BuilderOverlay>() && !UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
                {
                    UIManager.Instance.GetTopDialog<BuilderOverlay>().gameObject.SetActive(true);
                }
            }
        }
        
    }
}
