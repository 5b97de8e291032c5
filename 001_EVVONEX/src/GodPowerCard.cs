/*
 * Drives one card button in the UI. The Setup overloads fill the cost text, frame, icon and
 * darkening from a card proto and optional inventory data, SetupForInfo does the same for a
 * display-only card, and SetupForGodPower does it for a battle power. An inventory index of -1
 * marks a card with no inventory entry; otherwise CardData can reload the instance from the card
 * manager on demand. RefreshCooldownStates reads the attacking army's ability at PowerIndex and
 * drains the in-use overlay until that ability is ready. HighlightButton, Bump and Pop run
 * LeanTween animations on the card and its panel, keeping tween ids and resting positions or
 * scales so that a reversed animation returns to rest.
 */
using System;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GodPowerCard : MonoBehaviour
{
    public CanvasGroup CanvasGroup;

    public CanvasGroup CardPanel;

    public UnityEngine.UI.Image CardFrame;

    /// <summary>
    /// Public, but overwritten by the two-argument Setup, by SetupForInfo and by the CardData
    /// getter, so a value set in the inspector does not survive those calls.
    /// </summary>
    public ProtoCard CardProto;

    public RuntimeCardReference CardReference;

    public TextMeshProUGUI Cost;

    public UnityEngine.UI.Image FadeImage;

    public GameObject Glow;

    public GameObject GodCardSelectedFX;

    public GameObject InUsePanel;

    public UnityEngine.UI.Image ItemImage;

    /// <summary>
    /// Set from the proto's level-1 ability in Setup, or from the ability at the reference's star
    /// level in SetupForInfo. Here it is only tested for null, to choose how the cost text is
    /// filled.
    /// </summary>
    public ProtoAbility mAbility;

    public GameObject ManaCostPip;

    public bool PointerDown;

    public Sprite NormalFrameSprite;

    /// <summary>
    /// -1 means no inventory entry; the CardData getter only reloads from the card manager when
    /// this holds a real index.
    /// </summary>
    private int mCardIndex = -1;

    /// <summary>
    /// Set by ClickInfo after it opens or updates the collection dialog, so the next ClickCard is
    /// swallowed instead of firing ClickCallback.
    /// </summary>
    private bool mLongTapClicked;

    private RTSCardInstanceData mCardData;

    private float timePointerDown;

    private float dragDistance;

    private bool _isHighlighted;

    private bool _isBumped;

    private bool _flipped;

    private int _highlightTweenId;

    private int _bumpTweenId;

    /// <summary>
    /// Captured once, on the first Pop, from the card root's own scale; every later Pop uses it as
    /// the start and end of the pulse.
    /// </summary>
    private Vector3? _originalScale;

    /// <summary>
    /// Resting anchored position that a highlight rises from and returns to; it is replaced only
    /// when no highlight tween is running.
    /// </summary>
    private Vector2? _highlightBasePosition;

    /// <summary>
    /// Resting panel scale for Bump; it is replaced only when no bump tween is running.
    /// </summary>
    private Vector3? _bumpBaseScale;

    /// <summary>
    /// Default growth for Bump: a panel at scale 1 ends a bump up at 1.5 on each axis.
    /// </summary>
    private Vector3 _bumpAmount = new Vector3(0.5f, 0.5f, 0.5f);

    private GameObject _draggingCard;

    private ScrollRect _draggingScrollView;

    /// <summary>
    /// Index of the attacking army's ability whose cooldown this card displays.
    /// </summary>
    public int PowerIndex { get; set; }

    public int CardIndex { get
        {
            return mCardIndex;
        } }

    public Action ClickCallback { get; set; }

    /// <summary>
    /// Lazily resolves the instance from the builder sim's card manager when nothing is cached and
    /// an index is known, and copies its proto into CardProto at the same moment. The setter is
    /// private, so only the Setup methods change it.
    /// </summary>
    public RTSCardInstanceData CardData { get {
            if(mCardData == null && mCardIndex != -1)
            {
                mCardData = Anvil.BuilderSim.CardManager.GetInstance(mCardIndex);
                CardProto = mCardData.Proto;
                return mCardData;
            }
            return mCardData;
        } private set
        {
            mCardData = value;
        } }

    public void RefreshCooldownStates()
    {
        RTSBattleSim battleSim = Anvil.BattleSim;
        float fill = 0f;
        // While the ability is off cooldown nothing here changes, so an overlay shown earlier
        // stays as it was.
        if (battleSim.mAttackingArmy.IsAbilityOnCooldown(PowerIndex, battleSim.CurrentGameTime))
        {
            RTSAbility abilityForIdx = battleSim.mAttackingArmy.GetAbilityForIdx(PowerIndex, true);
            // Fill is the share of the cooldown still left. For example, ready in 3 s out of a 10
            // s cooldown gives 0.3; the Max with 0 stops it from going negative.
            fill = Mathf.Max(fill, (float)(abilityForIdx.ReadyTime - battleSim.CurrentGameTime).TotalSeconds / (float)abilityForIdx.CooldownTimeSpan.TotalSeconds);
            InUsePanel.SetActive(true);
            // Once the game has started, the fill is tweened to 0 over exactly the remaining
            // seconds, so the overlay empties when the ability becomes ready. Before that, the
            // fill is only set.
            if (Anvil.BattleSim.GameHasStarted)
            {
                LeanTween.value(InUsePanel.gameObject, delegate (float amount)
                {
                    InUsePanel.GetComponent<UnityEngine.UI.Image>().fillAmount = amount ;
                }, fill, 0f, (float)(abilityForIdx.ReadyTime - battleSim.CurrentGameTime).TotalSeconds);
            } else
            {
                InUsePanel.GetComponent<UnityEngine.UI.Image>().fillAmount = fill;
            }
        }
    }

    /// <summary>
    /// Clearing the index as well as the data stops the CardData getter from reloading the old
    /// instance.
    /// </summary>
    public void Setup()
    {
        CardPanel.gameObject.SetActive(false);
        this.CardData = null;
        mCardIndex = -1;
    }

    /// <summary>
    /// A null data skips the cost text and the icon.
    /// </summary>
    public void SetupForGodPower(BattleCardData data)
    {
        if (data != null)
        {
            int activationCost = data.Ability.ActivationCost;
            Cost.text = activationCost == -1 ? string.Empty : activationCost.ToString();
        }

        ProtoCard card = data?.Card.CardProto;

        if (card != null && card.UxId.Proto is ProtoCardUX)
        {
            Sprite hackSpriteByName = UIManager.GetHackSpriteByName(((ProtoCardUX)card.UxId.Proto).Icon);
            ItemImage.sprite = hackSpriteByName;
        }

        // The mana pip is hidden for every god power, whether or not data was given.
        ManaCostPip.gameObject.SetActive(false);
    }

    public void Setup(RTSCardInstanceData card)
    {
        Setup(card.Proto, card);
    }

    public void Setup(ProtoCard protoCard, RTSCardInstanceData cardData)
    {
        // The inventory index comes from the data's inventory slot. The frame sprite is taken from
        // the proto's UX entry only when that entry is a ProtoCardUX.
        this.CardData = cardData;
        CardProto = protoCard;
        if (cardData != null)
        {
            mCardIndex = cardData.mInventoryIdx;
        }
        else
        {
            mCardIndex = -1;
        }
        InUsePanel.SetActive(false);
        ProtoCardUX protoCardUX = protoCard.UxId.Proto as ProtoCardUX;
        ManaCostPip.SetActive(false);
        if (protoCardUX != null)
        {
            CardFrame.sprite = UIManager.GetHackSpriteByName(protoCardUX.CardFrameIcon);
        }
        if (cardData != null)
        {
            if (ManaCostPip != null)
            {
                ManaCostPip.gameObject.SetActive(false);
            }
            if (CardFrame != null)
            {
                CardFrame.material = null;
            }
            ItemImage.material = null;
            mAbility = cardData.GetAssociatedProtoAbility();
            if (FadeImage != null)
            {
                FadeImage.gameObject.SetActive(false);
            }
        }
        else
        {
            // No card data darkens the card with the fade overlay.
            FadeImage.gameObject.SetActive(true);
            this.CardData = null;
            ManaCostPip.gameObject.SetActive(false);
        }
        CardProto = protoCard;
        // mAbility is reassigned here from the proto's level 1, so this check does not depend on
        // the card data. For the cost value, inventory data wins, then the level-1 spell, then the
        // level-1 unit.
        mAbility = CardProto.TryGetAbilityForLevel(1);
        if (mAbility != null)
        {
            if (cardData != null)
            {
                int activationCost = cardData.ActivationCost;
                // An activation cost of -1 shows no number; any other value, including 0, is
                // printed.
                Cost.text = activationCost == -1 ? string.Empty : activationCost.ToString();
            }
            else if (CardProto.IsSpellCard)
            {
                int activationCost = CardProto.TryGetSpellForLevel(1).ActivationCost;
                Cost.text = activationCost == -1 ? string.Empty : activationCost.ToString();
            }
            else if (CardProto.IsUnitCard)
            {
                int activationCost = CardProto.TryGetUnitForLevel(1).ActivationCost;
                Cost.text = activationCost == -1 ? string.Empty : activationCost.ToString();
            }
            else
            {
                Cost.text = string.Empty;
            }
        }
        else if (protoCard.TagBits[0])
        {
            Cost.text = string.Empty;
        }
        else if (protoCard.TagBits[5])
        {
            Cost.text = string.Empty;
        }
        else if (protoCard.TagBits[6])
        {
            Cost.text = string.Empty;
            ManaCostPip.SetActive(false);
        }

        if (protoCard.IsDisposable)
        {
            ManaCostPip.SetActive(false);
        }

        if (protoCard.UxId.Proto is ProtoCardUX)
        {
            Sprite hackSpriteByName = UIManager.GetHackSpriteByName(((ProtoCardUX)protoCard.UxId.Proto).Icon);
            ItemImage.sprite = hackSpriteByName;
        }

        // Renames the GameObject to the proto's name.
        base.name = CardProto.Name;

        if (CardPanel != null)
        {
            CardPanel.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Display-only setup: there is no inventory index and no fade or in-use overlay. The ability
    /// is looked up at the reference's star count, while the cost still comes from the level-1
    /// spell or unit.
    /// </summary>
    public void SetupForInfo(ProtoCard protoCard, RuntimeCardReference cardRef)
    {
        CardProto = protoCard;
        CardReference = cardRef;
        mCardIndex = -1;
        InUsePanel.SetActive(false);
        FadeImage.gameObject.SetActive(false);
        ProtoCardUX protoCardUX = protoCard.UxId.Proto as ProtoCardUX;
        if (protoCardUX != null)
        {
            CardFrame.sprite = UIManager.GetHackSpriteByName(protoCardUX.CardFrameIcon);
        }
        mAbility = protoCard.TryGetAbilityForLevel(cardRef.Stars);
        if (mAbility != null)
        {
            if (CardProto.IsSpellCard)
            {
                int activationCost = CardProto.TryGetSpellForLevel(1).ActivationCost;
                Cost.text = activationCost == -1 ? string.Empty : activationCost.ToString();
            }
            else if (CardProto.IsUnitCard)
            {
                int activationCost = CardProto.TryGetUnitForLevel(1).ActivationCost;
                Cost.text = activationCost == -1 ? string.Empty : activationCost.ToString();
            }
            else
            {
                Cost.text = string.Empty;
            }
        }
        else if (protoCard.TagBits[0])
        {
            Cost.text = string.Empty;
        }
        else if (protoCard.TagBits[5])
        {
            Cost.text = string.Empty;
            Cost.text = string.Empty;
            ManaCostPip.SetActive(false);
        }
        else if (protoCard.TagBits[6])
        {
            Cost.text = string.Empty;
            ManaCostPip.SetActive(false);
        }

        // Disposable cards lose the cost text here as well as the pip, unlike in Setup.
        if (protoCard.IsDisposable)
        {
            Cost.text = string.Empty;
            ManaCostPip.SetActive(false);
        }
        if (protoCard.UxId.Proto is ProtoCardUX)
        {
            Sprite hackSpriteByName = UIManager.GetHackSpriteByName(((ProtoCardUX)protoCard.UxId.Proto).Icon);
            ItemImage.sprite = hackSpriteByName;
        }
        base.name = CardProto.Name;
    }

    /// <summary>
    /// Does nothing while a chest reward dialog is on top. With inventory data it opens the card
    /// collection dialog in info mode, or selects the card in a collection dialog already on top.
    /// </summary>
    private void ClickInfo()
    {
        if (UIManager.Instance.IsDialogOnTop<ChestRewardDialog>())
        {
            return;
        }
        if (mCardIndex != -1 && CardData != null)
        {
            CardCollectionDialog topDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
            if (topDialog == null)
            {
                UIManager.Instance.PushDialog<CardCollectionDialog>(new CardCollectionDialog.SetupData
                {
                    Card = CardData,
                    Mode = CardCollectionDialog.Mode.Info
                }, null);
            }
            else
            {
                topDialog.SelectCard(CardData, false);
            }
            mLongTapClicked = true;
        }
        else
        {
        }
    }

    public void ClickCard()
    {
        // A pending long tap consumes exactly one click; otherwise the callback runs if one is
        // set.
        if (mLongTapClicked)
        {
            mLongTapClicked = false;
            return;
        }
        if (ClickCallback != null)
        {
            ClickCallback();
            return;
        }
    }

    /// <summary>
    /// Rebuilds the card from its current proto and data; reading CardData may pull a fresh
    /// instance when only the index is known.
    /// </summary>
    public void RefreshData()
    {
        if (CardProto != null || CardData != null)
        {
            Setup(CardProto, CardData);
            // While the place-card overlay is on top, a card tied to an instance (id other than
            // -1) shows the in-use panel.
            if (UIManager.Instance.IsDialogOnTop<PlaceCardOverlay>() && CardData != null && CardData.mAssociatedInstanceId != -1)
            {
                InUsePanel.SetActive(true);
            }
        }
    }

    public void SetDarkened(bool darkened)
    {
        if (FadeImage != null)
        {
            FadeImage.gameObject.SetActive(darkened);
        }
    }

    /// <summary>
    /// Moves the card 30 units above its resting place with an overshoot ease when on, and back to
    /// the resting place when off, even when the rise has not finished.
    /// </summary>
    public void HighlightButton(bool on)
    {
        if (_isHighlighted == on)
        {
            return;
        }
        Glow.gameObject.SetActive(on);
        // The base is captured only when none is stored or the last tween has finished. Otherwise,
        // turning on again mid-return would take a half-lowered spot as the base and climb higher
        // each time. For example, a base of (0,0) rises to (0,30).
        if (on && (!_highlightBasePosition.HasValue || !LeanTween.isTweening(_highlightTweenId)))
        {
            _highlightBasePosition = base.GetComponent<RectTransform>().anchoredPosition;
        }
        // The running tween is cancelled and the new one starts from the current position, so
        // reversing mid-way has no jump.
        LeanTween.cancel(base.gameObject, _highlightTweenId);
        RectTransform rectTransform = base.GetComponent<RectTransform>();
        Vector2 anchoredPosition = rectTransform.anchoredPosition;
        Vector2 raise = new Vector2(0f, 30f);
        Vector2 raisedPosition = _highlightBasePosition.Value + raise;
        Vector2 endPosition = (!on) ? _highlightBasePosition.Value : raisedPosition;
        _highlightTweenId = LeanTween.value(base.gameObject, delegate (Vector2 value)
        {
            rectTransform.anchoredPosition = value;
        }, anchoredPosition, endPosition, 0.25f).setEase((!on) ? LeanTweenType.easeOutQuart : LeanTweenType.easeOutBack).id;
        _isHighlighted = on;
    }

    public void Bump(bool up)
    {
        Bump(up, _bumpAmount);
    }

    /// <summary>
    /// Scales the panel up by the bump amount from its resting scale, and back down to that scale,
    /// even when the bump up has not finished.
    /// </summary>
    public void Bump(bool up, Vector3 bumpAmount)
    {
        // Asking for the state the panel already has is ignored.
        if (_isBumped == up)
        {
            return;
        }
        RectTransform rectTransform = CardPanel.GetComponent<RectTransform>();
        Vector3 localScale = rectTransform.localScale;
        // The base scale is captured only when unset or idle, like the highlight position. With
        // base 1 and the default amount, the panel goes 1 to 1.5 and back to 1.
        if (up && (!_bumpBaseScale.HasValue || !LeanTween.isTweening(_bumpTweenId)))
        {
            _bumpBaseScale = localScale;
        }
        Vector3 endScale = (!up) ? _bumpBaseScale.Value : (_bumpBaseScale.Value + bumpAmount);
        LeanTween.cancel(base.gameObject, _bumpTweenId);
        _bumpTweenId = LeanTween.value(base.gameObject, delegate (Vector3 value)
        {
            rectTransform.localScale = value;
        }, localScale, endScale, 0.25f).setEase((!up) ? LeanTweenType.easeOutQuart : LeanTweenType.easeOutBack).id;
        _isBumped = up;
    }

    /// <summary>
    /// Pulses the panel from the recorded scale to 0.2 larger in 0.09 s after the delay, then back
    /// in 0.25 s with an overshoot; for example, scale 1 runs 1, 1.2, 1. The panel is reactivated
    /// inside the first tween, so a hidden card appears only once the delay has elapsed.
    /// </summary>
    public void Pop(float delay = 0f)
    {
        if (!_originalScale.HasValue)
        {
            _originalScale = transform.localScale;
        }
        RectTransform panel = CardPanel.GetComponent<RectTransform>();
        Vector3 growth = new Vector3(0.2f, 0.2f, 0.2f);
        Vector3? originalScale = _originalScale;
        Vector3? endScale = (!originalScale.HasValue) ? null : (new Vector3?(originalScale.GetValueOrDefault() + growth));
        LeanTween.value(base.gameObject, delegate (Vector3 scale)
        {
            if (!CardPanel.gameObject.activeInHierarchy)
            {
                CardPanel.gameObject.SetActive(true);
            }
            panel.localScale = scale;
        }, _originalScale.Value, endScale.Value, 0.09f).setDelay(delay).setOnComplete(delegate
        {
            LeanTween.value(base.gameObject, delegate (Vector3 scale)
            {
                panel.localScale = scale;
            }, endScale.Value, _originalScale.Value, 0.25f).setEase(LeanTweenType.easeOutBack);
        });
    }

}
