/*
 * Shows one campaign as a menu slot. Setup fills the icon, scroll art, texts and progress from the
 * campaign's UX data, works out whether the campaign is locked, and draws it greyed when it is.
 * CheckLockedState sets _locked, and _locked together with _animating decides whether OnClick
 * opens the world map dialog for the campaign. AnimateUnlock plays a timed reveal that removes the
 * locked look and clears _locked when it ends.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CampaignButton : MonoBehaviour
{
    public Image Image;

    public Image ScrollImage;

    public TextMeshProUGUI Title;

    public TextMeshProUGUI Description;

    public TextMeshProUGUI Difficulty;

    public Slider Progress;

    public TextMeshProUGUI ProgressLabel;

    public GameObject lockedStuff;

    public BFFadeIn FadeIn;
    
    public BFFader ScrollFader;
    
    public BFFader LockFader;

    public GameObject LockFX;

    private ProtoCampaign _campaign;

    /// <summary>
    /// Loaded lazily from the serialized _campaignName when Setup has not supplied the campaign, so
    /// a button configured in the scene can still resolve it.
    /// </summary>
    private ProtoCampaign Campaign => _campaign ?? (_campaign = RTSData.LoadedData.GetProtoObject<ProtoCampaign>(_campaignName));

    [SerializeField]
    private string _campaignName;

    private bool _locked;
    
    private bool _animating;

    public void Setup(ProtoCampaign camp, float f)
    {
        _campaign = camp;
        _campaignName = camp.Id.Name;
        ProtoCampaignUX campaignUX = (ProtoCampaignUX)camp.UxId.Proto;

        Image.sprite = UIManager.GetHackSpriteByName(campaignUX.IconName);
        ScrollImage.sprite = UIManager.GetHackSpriteByName(campaignUX.ScrollColor);
        Title.text = campaignUX.FriendlyName;

        if (Description != null)
        {
            Description.text = campaignUX.FriendlyDescription;
        }

        if (Difficulty != null)
        {
            Difficulty.text = string.Format("Difficulty Level: {0}", campaignUX.DifficultyLevel);
        }
        
        // Must run after _campaign is assigned, because it reads Campaign.
        CheckLockedState();

        float percentComplete = camp.GetCompletionProgress(Anvil.BuilderSim);
        Progress.value = percentComplete;
        // The value is truncated, not rounded: 0.456 shows as "45% Done".
        ProgressLabel.text = string.Format("{0}% Done", (int)(percentComplete * 100d));

        if (FadeIn != null)
        {
            FadeIn.Show(false, f);
        }

        bool isUnlocked = Anvil.BuilderSim.IsUnlockedCampaign(_campaign);
        
        // A campaign reported by IsUnlockedCampaign is drawn locked while _locked stays false;
        // AnimateUnlock later removes that look.
        SetLocked(_locked || isUnlocked);
    }

    public void AnimateUnlock()
    {
        // _animating blocks OnClick for the whole sequence. Both faders appear first. After 1
        // second the lock visuals give way to the plain artwork, and 0.2 seconds later the scroll
        // fader hides and both flags clear.
        _animating = true;
        LockFader.Show();
        ScrollFader.Show();

        LeanTween.delayedCall(1f, () =>
        {
            LockFX.SetActive(true);
            LockFader.Hide();
            lockedStuff.SetActive(false);
            Image.material = null;
            Image.color = Color.white;
            ScrollImage.material = null;
            ScrollImage.color = Color.white;
            LeanTween.delayedCall(.2f, () =>
            {
                ScrollFader.Hide();
                _animating = false;
                _locked = false;
            });
        });
    }

    public void SetLocked(bool locked)
    {
        lockedStuff.SetActive(locked);
        ProgressLabel.gameObject.SetActive(!locked);
        // Locked slots get the grayscale material plus a 0.6 grey tint, while unlocked ones go
        // back to no material and white; the progress bar's parent and the label are hidden while
        // locked.
        Image.material = locked ? UIManager.Instance.UiGrayscaleMaterial : null;
        Image.color = locked ? new Color(0.6f, 0.6f, 0.6f) : Color.white;
        ScrollImage.material = locked ? UIManager.Instance.UiGrayscaleMaterial : null;
        ScrollImage.color = locked ? new Color(0.6f, 0.6f, 0.6f) : Color.white;
        Progress.transform.parent.gameObject.SetActive(!locked);
    }

    public void OnClick()
    {
        if (!_locked && !_animating)
        {
            UIManager.Instance.PushDialog<WorldMapDialog>(Campaign);
        }
    }

    private void CheckLockedState()
    {
        // A nonzero AllMapsUnlockedMode preference skips the check and leaves _locked false.
        if (PlayerPrefs.GetInt("AllMapsUnlockedMode", 0) != 0)
        {
            return;
        }

        IList<ProtoBase> protoInstances = RTSData.LoadedData.GetProtoInstances<ProtoMap>();
        foreach (ProtoBase proto in protoInstances)
        {
            ProtoMap map = proto as ProtoMap;

            if (map.CampaignId == Campaign.Id && map.Visible)
            {
                // The first visible map of this campaign that turns out to be unlocked ends the
                // check with the campaign open.
                if(!Anvil.BuilderSim.IsMapLocked(map)) return;
                ProtoMap reqmap = map.RequiredUnlockMapId.Proto as ProtoMap;
                // A locked map whose prerequisite is missing or belongs to another campaign locks
                // the whole campaign. A prerequisite inside this campaign lets the scan go on to
                // the next map.
                if (reqmap == null || reqmap.CampaignId != Campaign.Id)
                {
                    _locked = true;
                    return;
                }
            }
        }
    }
}
