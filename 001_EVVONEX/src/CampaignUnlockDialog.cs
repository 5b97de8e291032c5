/*
 * Plays a timed campaign unlock reveal and then closes itself. Setup takes a SetupState, whose
 * campaign supplies the icon and title. Show stages the scroll growth, title pop-in and effects,
 * then pops the dialog after 4 seconds, and Hide runs the state's CloseCallback.
 */
using System;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CampaignUnlockDialog : DialogBase
{
    public RectTransform ScrollRect;

    public Image Image;

    public TextMeshProUGUI CampaignTitle;

    public Transform TitleTransform;

    public BFFadeIn ScrollFadeIn;

    public BFSlider TitleSlider;

    public BFFader ScrollGlowFader;

    public GameObject ScrollFX;

    public GameObject BurstFX;

    public GameObject TextFX;

    private SetupState _setupState;

    public override void Setup(object state, Action callback)
    {
        // state must be a SetupState; anything else leaves _setupState null, and the next line
        // throws.
        _setupState = state as SetupState;
        ProtoCampaignUX protoCampaignUx = (ProtoCampaignUX)_setupState.ProtoCampaign.UxId.Proto;
        Image.sprite = UIManager.GetHackSpriteByName(protoCampaignUx.IconName);
        CampaignTitle.SetText(protoCampaignUx.FriendlyName);
        base.Setup(state, callback);
    }

    public override void Show()
    {
        base.Show();
        // The scroll starts 220 high. After 0.4 seconds it grows to 456 over 0.5 seconds with an
        // overshooting ease, keeping the width read here.
        ScrollRect.sizeDelta = new Vector2(390.2f, 220);
        ScrollFadeIn.Show();
        float width = ScrollRect.rect.width;
        
        LeanTween.value(ScrollRect.gameObject, v =>
        {
            ScrollRect.sizeDelta = v;

        }, new Vector2(width, 220), new Vector2(width, 456), 0.5f).setEase(LeanTweenType.easeOutBack).setDelay(0.4f);

        // The title starts hidden at zero scale and is activated on the first update of its tween,
        // at 0.6 seconds.
        TitleTransform.localScale = Vector3.zero;
        TitleTransform.gameObject.SetActive(false);
        LeanTween.value(TitleTransform.gameObject, v =>
        {
            if (!TitleTransform.gameObject.activeInHierarchy)
            {
                TitleTransform.gameObject.SetActive(true);
            }
            TitleTransform.localScale = v;
        }, Vector3.zero, Vector3.one, 0.5f).setEase(LeanTweenType.easeOutQuart).setDelay(0.6f);

        ScrollGlowFader.Hide();
        TitleSlider.Show();

        // The effects switch on at 0.37 and 0.7 seconds, overlapping the scroll and title tweens.
        LeanTween.delayedCall(0.37F, () =>
        {
            ScrollFX.SetActive(true);
            BurstFX.SetActive(true);
        });
        
        LeanTween.delayedCall(0.7F, () =>
        {
            TextFX.SetActive(true);
        });
        
        LeanTween.delayedCall(4, () =>
        {
            UIManager.Instance.PopDialog(this);
        });
    }

    public override void Hide()
    {
        base.Hide();
        _setupState.CloseCallback?.Invoke();
    }

    public class SetupState
    {
        public ProtoCampaign ProtoCampaign;

        public Action CloseCallback;
    }
}
