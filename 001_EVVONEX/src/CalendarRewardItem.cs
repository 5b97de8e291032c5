/*
 * Shows one day of the daily reward calendar and lets the player claim it. Setup picks an icon for
 * the reward based on its type. It then compares the zero-based day index with the simulation's
 * CalendarRewardDay: earlier days are shown as claimed and greyed, and the current day gets
 * effects when its reward is ready. OnClick checks the same current-day condition again and runs
 * the consume command. PlayClaim then switches this item to the claimed look and reports it
 * through the callback stored by Setup.
 */
using System;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EVVONEX.Anvil;

public class CalendarRewardItem : MonoBehaviour
{
    public UnityEngine.UI.Image BG;
    public UnityEngine.UI.Image ItemImage;
    public TextMeshProUGUI RewardCount;
    public TextMeshProUGUI DayNumber;
    
	public GameObject Claimed;
    public GameObject Check;
    public GameObject TodayFX;

    public Material GreyscaleMaterial;

    public BF3DSlam Slam;

    public Color DefaultColor;
    public Color TodayColor;

    /// <summary>
    /// Set only by Setup and read by OnClick; it defaults to false, so a click before Setup only
    /// plays the error sound.
    /// </summary>
    bool _today;
    private Action<GameObject> _claimCallback;
    
    public void Setup(ProtoRandomItem item, int dayNumber, System.Action<GameObject> claimCallback)
    {
        _claimCallback = claimCallback;
        
        // Convert the reward type into UI icons
        Sprite itemSprite = null;
        DayNumber.text = string.Format("Day {0}",dayNumber);
        
        RewardCount.text = string.Format("x{0}",item.ItemQtyMax);
        switch (item.Type)
        {
            case ProtoRandomItem.ItemType.resource:
                itemSprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(item.ProtoAsResource.ResourceType));
                break;
            case ProtoRandomItem.ItemType.card:
                ProtoCard card = (ProtoCard)item.ProtoId.Proto;
                // When the card's first effect grants another card, the icon shows that granted
                // card's UX icon; otherwise the card's own UX icon is used.
                if (card.mEffects.Count > 0 && card.mEffects[0] != null && card.mEffects[0].ProtoId.IsNotNull &&
                    card.mEffects[0].Type == ProtoCardEffect.EffectType.Card)
                {
                    card = (ProtoCard)card.mEffects[0].ProtoId.Proto;
                    ProtoCardUX cardUX = (ProtoCardUX)card.UxId.Proto;
                    itemSprite = UIManager.GetHackSpriteByName(cardUX.Icon);
                } 
                else
                {
                    ProtoCardUX cardUX = (ProtoCardUX)card.UxId.Proto;
                    itemSprite = UIManager.GetHackSpriteByName(cardUX.Icon);
                }
                break;
            case ProtoRandomItem.ItemType.table:
                itemSprite = UIManager.GetHackSpriteByName(item.ProtoAsRandomTable.Icon);
                break;
            case ProtoRandomItem.ItemType.chest:
                itemSprite = UIManager.GetHackSpriteByName(item.ProtoAsChest.ChestIcon);
                break;
        }

        // Apply Item Icon
        if (itemSprite != null)
        {
            ItemImage.sprite = itemSprite;
        }
        

        // Days are numbered from 1 but CalendarRewardDay counts from 0. With dayNumber 3 the index
        // is 2, so this day is today when CalendarRewardDay is 2 and claimed once it is 3 or more.
        int rewardIndex = dayNumber - 1;
        var sim = Anvil.BuilderSim;

        // Apply Greyscale and other overlays based on progression
        Claimed.SetActive(rewardIndex < sim.CalendarRewardDay);
        // The quantity text is hidden when the reward has no quantity or the day is already
        // claimed.
        RewardCount.gameObject.SetActive(item.ItemQtyMax > 0 && !(rewardIndex < sim.CalendarRewardDay));
        Check.SetActive(rewardIndex < sim.CalendarRewardDay);


        // Today? Apply fancy fx
        _today = rewardIndex == sim.CalendarRewardDay; 
        // The today styling needs the reward to be ready as well; otherwise the else branch greys
        // claimed days and clears the material on later ones.
        if (_today && sim.IsCalendarRewardReady())
        {
            DayNumber.color = TodayColor;
            TodayFX.SetActive(true);
        }
        else
        {
            ItemImage.material = rewardIndex < sim.CalendarRewardDay ? GreyscaleMaterial : null;
            BG.material = rewardIndex < sim.CalendarRewardDay ? GreyscaleMaterial : null;
            DayNumber.color = DefaultColor;
        }
    }
    
    public void OnClick()
    {
        // Claim the reward
        if (_today && Anvil.BuilderSim.IsCalendarRewardReady())
        {
            // CanExecute is checked before the command is processed; when it fails, control falls
            // through to the error sound.
            ConsumeCalendarRewardCommand reward = new ConsumeCalendarRewardCommand();
            if(reward.CanExecute(Anvil.BuilderSim))
            {
                Anvil.UxManager.ProcessBuilderCommand(reward);
                PlayClaim();
                
                // Claim sound
                BFAudioManager.PlaySound("ui_button_claim_daily_reward");
                return;
            }
        }
        
        BFAudioManager.PlaySound("ui_error");
    }

    /// <summary>
    /// Applies the claimed look directly instead of re-running Setup. It then passes this item's
    /// GameObject to the callback and plays the slam animation, whose completion hides it again.
    /// </summary>
    private void PlayClaim()
    {
        // Show claimed state
        Claimed.SetActive(true);
        Check.SetActive(true);
        
        RewardCount.gameObject.SetActive(false);

        ItemImage.material = GreyscaleMaterial;
        BG.material = GreyscaleMaterial;
        
        // Callback for each claim
        if (_claimCallback != null)
        {
            _claimCallback(gameObject);
        }

        Slam.Show(() =>
        {
            Slam.Hide(Vector3.one);
            return;
        });
        TodayFX.SetActive(false);
    }

}
