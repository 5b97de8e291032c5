/*
 * Builds and animates one 3D card for card lists and the chest reward reveal. One of three setup
 * methods fills its text, cost badge, stars, god badge and artwork from a ProtoCard plus either an
 * RTSCardInstanceData, a RuntimeCardReference or nothing. SetFrame then loads the 3D frame and
 * rarity badge prefabs asynchronously and runs a callback once they are ready. ClickFlipReward
 * turns the face-down card over with chained tweens and marks it revealed. Update then treats a
 * press held past 0.3 seconds on a revealed card as a request to open the inspect dialog.
 */
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class PlayableCard3D : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Renderer that shows the card art; its texture is set through matBlock rather than by editing
    /// its material.
    /// </summary>
    public Renderer fxRender;
    /// <summary>
    /// Created anew in every setup method, so it must not be used before one of them has run.
    /// </summary>
    MaterialPropertyBlock matBlock;
    /// <summary>
    /// Static and shared by all cards; each setup reassigns it, and PropertyToID returns the same
    /// ID for the same property name each time.
    /// </summary>
    static int texID;
    /// <summary>
    /// -1 means no inventory slot is known; while it is -1 the CardData getter does not look up an
    /// instance.
    /// </summary>
    public int mCardIndex = -1;

    public GameObject Card3dObject;
    public TMPro.TextMeshPro Name;
    public TMPro.TextMeshPro Level;
    public TMPro.TextMeshPro Cost;
    public TMPro.TextMeshPro CostGodCard;

    public Transform StarsPanel;

    private RTSCardInstanceData mCardData;
    /// <summary>
    /// Lazily fetches the instance from the card manager by mCardIndex on first read when none was
    /// assigned, and also overwrites CardProto with that instance's proto as a side effect.
    /// </summary>
    public RTSCardInstanceData CardData
    {
        get
        {
            if(mCardData == null && mCardIndex != -1)
            {
                mCardData = Anvil.BuilderSim.CardManager.GetInstance(mCardIndex);
                CardProto = mCardData.Proto;                
                return mCardData;
            }

            return mCardData;
        }
        set
        {
            mCardData = value;
        }
    }

    public ProtoCard CardProto;
    public ProtoAbility mAbility;

    public TMPro.TextMeshPro CountText;

    public GameObject GodExclusiveBadge;
    public Sprite[] GodBadges;
    private SpriteRenderer _godBadgeRender;


    public TMPro.TextMeshPro RarityText; 

    /// <summary>
    /// Read by the setup methods to show "xN", so it must be set before they run; 0 hides the count
    /// by leaving the text untouched.
    /// </summary>
    public int countAdded = 0;

    public GameObject GoldStar;

    public GameObject StarSocketCorner;

    public GameObject StarSocketMiddle;

    /// <summary>
    /// Set by the pointer handlers and polled in Update to time a long press.
    /// </summary>
    public bool PointerDown;

    public GameObject ManaBadge;

    public bool GodCard;

    public GameObject Frame3D;

    public GameObject RarityBadgeContainer;
    public GameObject RarityBadge;

    public RuntimeCardReference CardReference;
    /// <summary>
    /// Saved sibling indices that RefreshData restores; -1 means nothing was saved.
    /// </summary>
    public int siblingIndexBefore = -1;
    public int parentSiblingIndexBefore = -1;

    /// <summary>
    /// Seconds the pointer has been held, accumulated in Update.
    /// </summary>
    float _timePointerDown;
    /// <summary>
    /// Becomes true only at the end of the flip animation, not when it starts, so long-press
    /// inspection waits for the reveal to finish.
    /// </summary>
    bool _flipped;
    public bool Revealed { get { return _flipped; } }
    public string rarity;
    readonly string cardFlipSound = "ui_card_pack_flip";
    /// <summary>
    /// Copied from the rarity proto in SetFrame; decides whether the flip plays the rarity effect
    /// and whether RemoveFX does anything.
    /// </summary>
    bool _playRarityFx;
    Animator _frameAnim;
    public FX_CardRarity rarityFx;
    /// <summary>
    /// Asset path of the frame currently under Card3dObject; SetFrame compares against it to skip
    /// reloading, and it stays empty while a new frame is still loading.
    /// </summary>
    public string FramePath = string.Empty;
    /// <summary>
    /// The top ChestRewardDialog when setup ran; used to end the reveal and as the camera source
    /// for inspection.
    /// </summary>
    ChestRewardDialog _dialog;
    /// <summary>
    /// Card3dObject's local z when the flip began, so the push-out tweens move relative to it
    /// instead of drifting.
    /// </summary>
    public float zValue = 0;

    /// <summary>
    /// Fills the card from a proto and an optional instance; a null cardData means a card the
    /// player does not own, shown with one star and level-1 costs.
    /// </summary>
    public void Setup(ProtoCard protoCard, RTSCardInstanceData cardData)
    {
        _dialog = UIManager.Instance.GetTopDialog<ChestRewardDialog>();
        matBlock = new MaterialPropertyBlock();
        texID = Shader.PropertyToID("_MainTex");
        CardData = cardData;
        CardProto = protoCard;
        _flipped = false;

        if(cardData != null)
        {
            mCardIndex = cardData.mInventoryIdx;
        }

        // Cards that are not disposable and have TagBits[2] set get their cost text and mana badge
        // switched on here; later steps may still hide them.
        if (!CardProto.IsDisposable && CardProto.TagBits[2])
        {
            Cost.gameObject.SetActive(true);
            ManaBadge.SetActive(true);
        }

        mCardIndex = -1;

        // Scans every ProtoGod and marks this card as a god card if any god names it as its
        // signature battle card; the cost badge below depends on this flag.
        var godData = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < godData.Count; i++)
        {
            if (((ProtoGod)godData[i]).SignatureGodBattleCardId.Equals(protoCard.Id))
            {
                GodCard = true;
            }
        }


        if (CountText != null && countAdded != 0)
        {
            CountText.text = $"x{countAdded}";
        }

        // Owned cards take stars from CardProto.MaxStars and the instance; unowned cards go
        // through SetStars(int) with a single star.
        if (cardData != null)
        {
            SetStars();
            Level.text = "<size=15>LVL</size> " + cardData.Stars;

            if (cardData.Proto.IsDisposable)
            {
                Level.text = string.Empty;
                Cost.text = string.Empty;
            }
        }
        else
        {
            SetStars(1);
        }

        SetGodBadge(protoCard);
        // With no level-1 ability the cost branch below is skipped and Cost stays empty.
        mAbility = CardProto.TryGetAbilityForLevel(1);

        Cost.text = string.Empty;
        Sprite sprite = null;
        if (mAbility != null)
        {
            // -1 means no cost was found; the order is instance cost first, then level-1 spell
            // data, then level-1 unit data.
            int cost = -1;

            //Find the cost of playing it                    
            if (cardData != null)
            {
                cost = cardData.ActivationCost;
            }
            else if(CardProto.IsSpellCard)
            {
                cost = CardProto.TryGetSpellForLevel(1).ActivationCost;
            }
            else if(CardProto.IsUnitCard)
            {
                cost = CardProto.TryGetUnitForLevel(1).ActivationCost;
            }

            // For example, a unit card whose level-1 unit has ActivationCost 3 shows "3"; -1
            // leaves the text empty.
            if (cost != -1)
            {
                Cost.text = cost.ToString();
            }
            else
            {
                Cost.text = string.Empty;
            }

            // When the prefab has a separate god-card cost text, exactly one of the two cost
            // displays stays active, chosen by GodCard.
            if (CostGodCard != null)
            {
                CostGodCard.text = cost.ToString();
                if (GodCard)
                {
                    Cost.gameObject.SetActive(false);
                    ManaBadge.SetActive(false);
                    CostGodCard.gameObject.SetActive(true);
                }
                else
                {
                    Cost.gameObject.SetActive(true);
                    ManaBadge.SetActive(true);
                    CostGodCard.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            if (protoCard.TagBits[0])
            {
                Cost.text = string.Empty;
            }
            else if(protoCard.TagBits[5])
            {
                Cost.text = string.Empty;
            }
        }

        // The UX proto supplies the icon and display name; without it the art and Name text are
        // left as they were.
        var ux = (ProtoCardUX)protoCard.UxId.Proto;
        if (ux != null)
        {
            // The sprite's whole texture goes into the property block, so the renderer shows the
            // full texture and not a sub-rect of an atlas.
            sprite = UIManager.GetHackSpriteByName(ux.Icon);
            if(fxRender != null && sprite != null)
            {
                matBlock.SetTexture(texID, sprite.texture);
                fxRender.SetPropertyBlock(matBlock);
            }
    
            Name.text = ux != null ? ux.FriendlyName : null;
        }
        // Renames the GameObject after the proto, which makes cards easy to find in the scene
        // hierarchy.
        name = CardProto.Name;
    }


    /// <summary>
    /// Fills the card from a RuntimeCardReference, which supplies proto, stars, sublevel and
    /// ability, so costs come from the referenced star level and not from level 1.
    /// </summary>
    public void Setup(RuntimeCardReference card)
    {
        _dialog = UIManager.Instance.GetTopDialog<ChestRewardDialog>();
        CardReference = card;
        CardProto = card.CardProto;
        _flipped = false;
        matBlock = new MaterialPropertyBlock();
        texID = Shader.PropertyToID("_MainTex");

        //Set cost for each card type
        if (!CardProto.IsDisposable && CardProto.TagBits[2])
        {
            Cost.gameObject.SetActive(true);
            ManaBadge.SetActive(true);
        }

        // Rarity text starts hidden and is shown again when the flip rotation completes.
        RarityText.gameObject.SetActive(false);

        var godData = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < godData.Count; i++)
        {
            if (((ProtoGod)godData[i]).SignatureGodBattleCardId.Equals(CardProto.Id))
            {
                GodCard = true;
            }
        }


        if (CountText != null && countAdded != 0)
        {
            CountText.text = $"x{countAdded}";
        }

        //if card has a level
        Level.text = "<size=15>LVL</size> " + CardReference.Sublevel;

        //if card should not have level
        if (CardProto.IsDisposable)
        {
            Level.text = string.Empty;
            Cost.text = string.Empty;
        }

        // Disposable or TagBits[6] cards hide their stars inside SetStars unless they are star-up
        // material.
        SetStars(CardReference.Stars);
        SetGodBadge(CardProto);
        mAbility = card.ProtoAbility;


        Cost.text = string.Empty;
        Sprite sprite = null;
        if (mAbility != null)
        {
            int cost = -1;

            //Find the cost of playing it                    
            if (CardProto.IsSpellCard)
            {
                // Cost data is looked up by Stars, so a 3-star spell shows the ActivationCost of
                // its level-3 spell entry.
                cost = CardProto.TryGetSpellForLevel(CardReference.Stars).ActivationCost;
            }
            else if(CardProto.IsUnitCard)
            {
                cost = CardProto.TryGetUnitForLevel(CardReference.Stars).ActivationCost;
            }

            if (cost != -1)
            {
                Cost.text = cost.ToString();
            }
            else
            {
                Cost.text = string.Empty;
            }


            // Same god-card switch as the other setups; GodCard comes from the signature-card scan
            // above.
            if (CostGodCard != null)
            {
                CostGodCard.text = cost.ToString();
                if (GodCard)
                {
                    Cost.gameObject.SetActive(false);
                    ManaBadge.gameObject.SetActive(false);
                    CostGodCard.gameObject.SetActive(true);
                }
                else
                {
                    Cost.gameObject.SetActive(true);
                    ManaBadge.SetActive(true);
                    CostGodCard.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            if (CardProto.TagBits[0])
            {
                Cost.text = string.Empty;
            }
            else if (CardProto.TagBits[5])
            {
                Cost.text = string.Empty;
            }
        }


        // Same art and name step as in the other setups.
        var ux = (ProtoCardUX)CardProto.UxId.Proto;
        if (ux != null)
        {
            sprite = UIManager.GetHackSpriteByName(ux.Icon);
            if(fxRender != null && sprite != null)
            {               
                matBlock.SetTexture(texID, sprite.texture);
                fxRender.SetPropertyBlock(matBlock);
            }

            Name.text = ux != null ? ux.FriendlyName : null;
        }
        name = CardProto.Name;
    }

    /// <summary>
    /// Flips a face-down card up. The sound plays whenever the card is not yet revealed, even if
    /// the method then returns early.
    /// </summary>
    public void ClickFlipReward()
    {
        if (!_flipped)
        {
            BFAudioManager.PlaySound(cardFlipSound);
        }

        //Run animation to reveal if under 180
        float euler = Card3dObject.transform.localEulerAngles.y;

        // A y rotation of exactly 0 counts as already face up, so the animation only runs when the
        // card is turned.
        if (euler != 0)
        {
            // Ignores clicks while any tween on Card3dObject is still running, so rapid clicks
            // cannot start overlapping flips.
            if (LeanTween.isTweening(Card3dObject))
            {
                return;
            }
             
            // The frame animator and rarity effect only exist after SetFrame has found or loaded a
            // frame; both are optional.
            if (_frameAnim != null)
            {
                _frameAnim.SetTrigger("Reveal");
            }

            if (rarityFx != null)
            {               
                rarityFx.SetCardFrameColor(rarity);
                if (_playRarityFx)
                {
                    rarityFx.PlayFX(rarity);
                }
            }

            // Captures the starting z so both z tweens offset from the same base: out to z-50 over
            // 0.25s, then back to z over 0.15s.
            zValue = Card3dObject.transform.localPosition.z;
            LeanTween.value(Card3dObject, (float a) =>
            {
                Card3dObject.transform.localPosition = new Vector3(Card3dObject.transform.localPosition.x, Card3dObject.transform.localPosition.y, zValue + a);
            },0, -50,.25f).setEase(LeanTweenType.easeInOutQuart);

            // Rotates from 180 to 0 degrees over 0.30s; cost and rarity text are shown only when
            // it completes, so they never appear on the back face.
            LeanTween.value(Card3dObject, (float a) =>
            {
                Card3dObject.transform.localEulerAngles = new Vector3(0, a, 0);
            }, 180, 0, .30f).setOnComplete(()=>
            {
                // Same rule as the setup methods, except the mana badge also needs non-empty cost
                // text, so cards with no cost show no empty badge.
                if (!CardProto.IsDisposable && CardProto.TagBits[2])
                {
                    Cost.gameObject.SetActive(true);
                    if(Cost.text != string.Empty)
                    {
                        ManaBadge.SetActive(true);
                    }
                }
                RarityText.gameObject.SetActive(true);
            });

            // Scales the whole card from 1 to 1.5 over 0.15s; its completion starts the return
            // tweens, each delayed a further 0.15s.
            LeanTween.value(gameObject, (float a) =>
            {
                gameObject.transform.localScale = new Vector3(a, a, a);
            }, 1, 1.5f, .15F ).setOnComplete(()=>
            {
                // Brings the card back from -50 to its captured z, then clears the frame
                // animator's Unlock flag.
                LeanTween.value(Card3dObject, (float a) =>
                {
                    Card3dObject.transform.localPosition = new Vector3(Card3dObject.transform.localPosition.x, Card3dObject.transform.localPosition.y, zValue + a);
                }, -50, 0, .15f).setDelay(.15f).setOnComplete(() =>
                {
                    if(_frameAnim != null)
                    {
                        _frameAnim.SetBool("Unlock", false);
                    }
                });

                // Shrinks back from 1.5 to 1. Its completion ends the flip at about 0.45s, after
                // the 0.30s rotation has finished.
                LeanTween.value(gameObject, (float a) =>
                {
                    gameObject.transform.localScale = new Vector3(a, a, a);
                }
                , 1.5f, 1f, .15f).setDelay(.15f).setEase(LeanTweenType.easeInOutQuart).setOnComplete(() =>
                {
                    // Mutes the button click so later taps on the revealed card make no sound.
                    var button = gameObject.GetComponent<BFButton>();
                    if(button != null)
                    {
                        button.ButtonSound = BFButton.ButtonTypes.None;
                    }

                    // Marks the card revealed, which enables long-press inspection in Update.
                    _flipped = true;
                    if (_dialog.NewCardsPanel.activeInHierarchy)
                    {
                        _dialog.EndCardReveal();
                    }
                    // Tells the quest manager a reward card was flipped; it fires once per
                    // completed flip.
                    Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("rewardCardFlip", string.Empty, string.Empty, string.Empty));
                });
            });
        }
    }

    /// <summary>
    /// Starts long-press timing from zero on each new press.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        PointerDown = true;
        _timePointerDown = 0;
    }

    /// <summary>
    /// Cancels the long press; Update stops counting once this is false.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        PointerDown = false;
    }

    /// <summary>
    /// Long-press detection: time accumulates only while the pointer is down, so releasing early
    /// never opens the dialog.
    /// </summary>
    void Update()
    {
        if (PointerDown)
        {
            _timePointerDown += Time.deltaTime;

            // Requires more than 0.3s held and a finished flip; at 60 fps that takes about 19
            // frames. The flag and timer are cleared before opening, so one press opens one
            // dialog.
            if (_timePointerDown > .3f && _flipped)
            {
                PointerDown = false;
                _timePointerDown = 0;
                //have to check here to because anvil doesnt set stuff up till after the first frame
                if(_dialog == null)
                {
                    // With no chest reward dialog there is no camera to pass to the inspect
                    // dialog, so the press is dropped.
                    return;
                }

                // Inspection is allowed once the FTUE is complete, or during it as long as long
                // taps are not disabled.
                var questManager = Anvil.BuilderSim.QuestManager;
                if (questManager.IsFTUEComplete || !questManager.LongTapDisabled)
                {
                    var setup = new InspectCardDialog.SetupState()
                    {
                        CardProto = CardProto,
                        CardReference = CardReference,
                        SourceObj = gameObject,
                        SourceCamera = _dialog.Camera
                    };

                    // Opens the inspect dialog with this card as the source object, seen through
                    // the reward dialog's camera.
                    UIManager.Instance.PushDialog<InspectCardDialog>(setup, null);
                }
            }
        }
    }

    //set badge for god-exclusive cards
    public void SetGodBadge(ProtoCard protoCard)
    {
        // Non-exclusive cards just hide the badge.
        if (!protoCard.IsGodExclusive)
        {
            GodExclusiveBadge.gameObject.SetActive(false);
            return;
        }

        // Looks up the god this card is exclusive to, by the id stored on the proto.
        var god = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.LoadedData.GetProtoObject<ProtoGod>(protoCard.GodExclusiveTo, false);

        _godBadgeRender = GodExclusiveBadge.GetComponent<SpriteRenderer>();

        if(_godBadgeRender == null)
        {
            return;
        }

        // Picks the first badge sprite whose lowercased name contains the god's name; with no
        // match the badge keeps its previous state.
        for (int i = 0; i < GodBadges.Length; i++)
        {
            if (GodBadges[i].name.ToLower().Contains(god.Name))
            {
                _godBadgeRender.sprite = GodBadges[i];
                GodExclusiveBadge.gameObject.SetActive(true);
                break;
            }
        }
    }

    //Changes "Frame3D" object in card data. Will also run a callback on complete
    public void SetFrame(Action actionOnComplete)
    {
        // Same frame path as the one already spawned: the frame is kept and only the rarity parts
        // may change.
        if (((ProtoCardUX)CardProto.UxId.Proto).CardFrameIcon3d.Equals(FramePath))
        {
            if (Frame3D != null)
            {
                // Refreshes the cached animator and rarity effect from the existing frame, since
                // the flip code reads them.
                _frameAnim = Frame3D.GetComponent<Animator>();
                rarityFx = Frame3D.GetComponent<FX_CardRarity>();
            }


            //frame is fine. jut set the rarity
            if (rarity.Equals(((ProtoCardRarity)CardProto.Rarity.Proto).RarityName))
            {
                // The rarity text, name and FX flag are always set from the proto; this branch
                // only avoids reloading the badge.
                RarityText.text = ((ProtoCardRarity)CardProto.Rarity.Proto).CelebrationText;
                rarity = ((ProtoCardRarity)CardProto.Rarity.Proto).RarityName;
                _playRarityFx = ((ProtoCardRarity)CardProto.Rarity.Proto).PlayFX;

                // Nothing is loaded here, so the callback runs synchronously before SetFrame
                // returns.
                actionOnComplete?.Invoke();
            }
            else //load new badge
            {
                // Rarity changed: set the text and flags at once, then swap the badge prefab when
                // it arrives.
                RarityText.text = ((ProtoCardRarity)CardProto.Rarity.Proto).CelebrationText;
                rarity = ((ProtoCardRarity)CardProto.Rarity.Proto).RarityName;
                _playRarityFx = ((ProtoCardRarity)CardProto.Rarity.Proto).PlayFX;

                var badgePath = ((ProtoCardRarity)CardProto.Rarity.Proto).Badge3D;

                // The load callback runs later; the checks skip it if the asset failed or this
                // card or its 3D root was destroyed in the meantime.
                UxManager.DefaultAssetCache.LoadAsset<GameObject>(badgePath, (GameObject asset)=> 
                {
                    // Unity's overloaded null comparison makes this != null false once the
                    // component has been destroyed.
                    if (asset != null && this != null && Card3dObject != null)
                    {
                        if (RarityBadge != null)
                        {
                            Destroy(RarityBadge);
                        }

                        GameObject spawned = Instantiate(asset);
                        spawned.transform.SetParent(RarityBadgeContainer.transform);
                        RarityBadge = spawned;
                        spawned.transform.localPosition = Vector3.zero;
                        spawned.transform.localScale = Vector3.one;
                        spawned.transform.localEulerAngles = Vector3.zero;
                    }
                });

                // The caller's callback waits for the badge request, not for this load callback.
                UxManager.DefaultAssetCache.WaitForAssetRequests(new[] { badgePath }, () =>
                {
                    actionOnComplete?.Invoke();
                });
            }
        }
        else
        {
            //destroy the old frame and load the new one
            Destroy(Frame3D);
            // Cleared so no later call treats the destroyed frame as current; it is set again only
            // when the new frame has spawned.
            FramePath = string.Empty;

            // The frame is parented under Card3dObject, so it turns with the card during the flip.
            var framePath = ((ProtoCardUX)CardProto.UxId.Proto).CardFrameIcon3d;

            // The spawned frame is reset to zero position and rotation and unit scale, so it takes
            // its placement entirely from Card3dObject.
            UxManager.DefaultAssetCache.LoadAsset<GameObject>(framePath, (GameObject asset)=> 
            {
                if (asset != null && this != null && Card3dObject != null)
                {
                    GameObject spawned = Instantiate(asset);
                    spawned.transform.SetParent(Card3dObject.transform);
                    spawned.transform.localPosition = Vector3.zero;
                    spawned.transform.localScale = Vector3.one;
                    spawned.transform.localEulerAngles = Vector3.zero;

                    // Records the loaded path and caches the animator and rarity effect from the
                    // new frame for the flip.
                    FramePath = ((ProtoCardUX)CardProto.UxId.Proto).CardFrameIcon3d;
                    Frame3D = spawned;
                    if (Frame3D != null)
                    {
                        _frameAnim = Frame3D.GetComponent<Animator>();
                        rarityFx = Frame3D.GetComponent<FX_CardRarity>();
                    }
                }
            });

            // The badge loads alongside the frame and replaces any previous badge under
            // RarityBadgeContainer.
            var badgePath = ((ProtoCardRarity)CardProto.Rarity.Proto).Badge3D;

            UxManager.DefaultAssetCache.LoadAsset<GameObject>(badgePath, (GameObject asset)=> 
            {
                if (asset != null && this != null && Card3dObject != null)
                {
                    if (RarityBadge != null)
                    {
                        Destroy(RarityBadge);
                    }

                    GameObject spawned = Instantiate(asset);
                    spawned.transform.SetParent(RarityBadgeContainer.transform);
                    RarityBadge = spawned;
                    spawned.transform.localPosition = Vector3.zero;
                    spawned.transform.localScale = Vector3.one;
                    spawned.transform.localEulerAngles = Vector3.zero;
                }
            });

            // Text and flags are set right away, before either asset has arrived.
            RarityText.text = ((ProtoCardRarity)CardProto.Rarity.Proto).CelebrationText;
            rarity = ((ProtoCardRarity)CardProto.Rarity.Proto).RarityName;
            _playRarityFx = ((ProtoCardRarity)CardProto.Rarity.Proto).PlayFX;

            // The callback runs only after both the frame and the badge requests have finished.
            UxManager.DefaultAssetCache.WaitForAssetRequests(new[] { framePath, badgePath }, ()=> 
            {
                actionOnComplete?.Invoke();
            });
        }        
    }

    //Create a card with a specific one already passed in
    public void SetupForRewards(ProtoCard protoCard = null, RTSCardInstanceData cardData = null, int countAdded = 0, int stars = 1)
    {
        // Prepares a face-down reward card. Level, cost, mana badge and rarity text start hidden;
        // the flip brings back cost, mana badge and rarity text.
        _dialog = UIManager.Instance.GetTopDialog<ChestRewardDialog>();
        _flipped = false;
        matBlock = new MaterialPropertyBlock();
        texID = Shader.PropertyToID("_MainTex");

        // Goes through the property setter, so a null here leaves later reads free to lazy-load by
        // mCardIndex.
        CardData = cardData;

        if(CardData != null)
        {
            // Owned cards get a reference built from the instance; otherwise one is built from the
            // proto id and the requested stars.
            CardReference = new RuntimeCardReference(CardData);
        }
        else
        {
            CardReference = new RuntimeCardReference(protoCard.Id, stars, 1);
        }

        if (cardData != null)
        {
            mCardIndex = cardData.mInventoryIdx;
        }
        else
        {
            // mCardIndex is cleared only when the player owns no instance of this proto at all;
            // otherwise it keeps its current value.
            if (Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoID(protoCard.Id) == null)
            {
                mCardIndex = -1;
            }
        }

        Level.gameObject.SetActive(false);
        Cost.gameObject.SetActive(false);
        ManaBadge.gameObject.SetActive(false);


        RarityText.gameObject.SetActive(false);

        var godData = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
        for (int i = 0; i < godData.Count; i++)
        {
            if (((ProtoGod)godData[i]).SignatureGodBattleCardId.Equals(protoCard.Id))
            {
                GodCard = true;
            }
        }


        if (CountText != null && countAdded != 0)
        {
            CountText.text = $"x{countAdded}";
        }

        // Both branches show level 1; stars come from the instance or from the stars argument.
        if (cardData != null)
        {
            CardProto = cardData.Proto;
            SetStars(cardData.Stars);
            Level.text = "<size=15>LVL</size> 1";
        }
        else
        {
            CardProto = protoCard;
            SetStars(stars);
            Level.text = "<size=15>LVL</size> 1";
        }
        SetGodBadge(CardProto);
        // Costs use the instance when one exists, otherwise level-1 spell or unit data.
        mAbility = CardProto.TryGetAbilityForLevel(1);

        Cost.text = string.Empty;
        Sprite sprite = null;
        if (mAbility != null)
        {
            int cost = -1;

            //Find the cost of playing it                    
            if (cardData != null)
            {
                cost = cardData.ActivationCost;
            }
            else if(CardProto.IsSpellCard)
            {
                cost = CardProto.TryGetSpellForLevel(1).ActivationCost;
            }
            else if(CardProto.IsUnitCard)
            {
                cost = CardProto.TryGetUnitForLevel(1).ActivationCost;
            }

            // Unlike the other setups, a cost of 0 also leaves the text empty; for example, a
            // 0-cost spell shows no number.
            if (cost > 0)
            {
                Cost.text = cost.ToString();
            }
            else
            {
                Cost.text = string.Empty;
            }

            if (CostGodCard != null)
            {
                CostGodCard.text = cost.ToString();
                if (GodCard)
                {
                    Cost.gameObject.SetActive(false);
                    ManaBadge.SetActive(false);
                    CostGodCard.gameObject.SetActive(true);
                }
                else
                {
                    Cost.gameObject.SetActive(true);
                    ManaBadge.SetActive(true);
                    CostGodCard.gameObject.SetActive(false);
                }
            }

            
        }
        else
        {
            if (protoCard.TagBits[0])
            {
                Cost.text = string.Empty;
            }
            else if(protoCard.TagBits[5])
            {
                Cost.text = string.Empty;
                Level.text = string.Empty;
            }
            else if(protoCard.TagBits[6])
            {
                Level.text = string.Empty;
                Cost.text = string.Empty;
            }
        }


        // Disposable cards always end with empty level and cost, whatever the cost logic above
        // produced.
        if(protoCard.IsDisposable)
        {
            Level.text = string.Empty;
            Cost.text = string.Empty;
        }

        // The icon and name come from the protoCard argument here, not from CardProto.
        var ux = (ProtoCardUX)protoCard.UxId.Proto;
        if (ux != null)
        {
            sprite = UIManager.GetHackSpriteByName(ux.Icon);
            if(fxRender != null && sprite != null)
            {                
                matBlock.SetTexture(texID, sprite.texture);
                fxRender.SetPropertyBlock(matBlock);
            }

            Name.text = ux != null ? ux.FriendlyName : null;
        }
        name = CardProto.Name;
    }

    /// <summary>
    /// Clears the rarity effect only if this card's rarity was set to play one.
    /// </summary>
    public void RemoveFX()
    {
        if (_playRarityFx)
        {
            if (rarityFx != null)
            {
                rarityFx.RemoveFX();
            }
        }
    }

    //set the amount of stars showing for a new card
    public void SetStars()
    {
        // Fake cards get no star sockets; the rest of the method then just hides every existing
        // child.
        int maxStars = CardProto.IsFakeCard ? 0 : CardProto.MaxStars;
        for (int i = 0; i < maxStars; i++)
        {
            // Centres the row: with 5 max stars and 0.48 spacing the sockets sit at x 0 to 1.92,
            // and the panel shifts by (5-1)*0.48*-0.5 = -0.96.
            StarsPanel.transform.localPosition = new Vector3(((maxStars - 1) * .48f) * -.5f, -2.65f, -.1f);
            GameObject starSocket = null;
            // Existing children are reused by index; new sockets are created only for missing
            // slots, with the corner prefab reserved for the last slot.
            if(StarsPanel.childCount > i)
            {
                starSocket = StarsPanel.GetChild(i).gameObject;
            }
            else if(i == maxStars - 1)
            {
                starSocket = Instantiate(StarSocketCorner);
            }
            else
            {
                starSocket = Instantiate(StarSocketMiddle);
            }

            starSocket.SetActive(true);
            starSocket.transform.SetParent(StarsPanel);
            starSocket.transform.localScale = Vector3.one;
            starSocket.transform.localEulerAngles = Vector3.zero;
            starSocket.transform.localPosition = new Vector3(.48f * i, 0,0);

            // Reads CardData, which may lazy-load by mCardIndex. For example, with 3 stars,
            // sockets 0 to 2 get gold stars and the rest hide theirs.
            if (CardData.Stars > i)
            {
                GameObject goldStar = null;
                if(starSocket.transform.childCount > 0)
                {
                    goldStar = starSocket.transform.GetChild(0).gameObject;
                }
                else
                {
                    goldStar = Instantiate(GoldStar);
                }

                goldStar.transform.SetParent(starSocket.transform);

                //this is for lining up credit card countours
                if (i != maxStars - 1)
                {
                    starSocket.transform.localScale = Vector3.one;
                }
                else
                {
                    // The last socket is mirrored on x so the corner piece matches the card's
                    // outline; here this happens only when that socket holds a gold star.
                    starSocket.transform.localScale = new Vector3(-1, 1, 1);
                }
                goldStar.transform.localEulerAngles = Vector3.zero;
                goldStar.transform.localScale = Vector3.one;
                goldStar.transform.localPosition = Vector3.zero;
                goldStar.gameObject.SetActive(true);
            }
            else
            {
                if (starSocket.transform.childCount > 0)
                {
                    starSocket.transform.GetChild(0).gameObject.SetActive(false);
                }
            }
        }

        // Hides leftover sockets from a card that had more max stars, so reused panels never show
        // extra slots.
        for (int i = maxStars; i < StarsPanel.childCount; i++)
        {
            StarsPanel.GetChild(i).gameObject.SetActive(false);
        }
    }

    //set the amount of stars showing for a new card
    public void SetStars(int stars)
    {
        // Fake, disposable and TagBits[6] cards show no stars at all, unless they are star-up
        // material.
        if(CardProto.IsFakeCard || CardProto.IsDisposable || CardProto.TagBits[6])
        {
            if (!CardProto.IsStarUpMaterial)
            {
                for (int i = 0; i < StarsPanel.childCount; i++)
                {
                    GameObject false3DStars = StarsPanel.GetChild(i).gameObject;
                    false3DStars.SetActive(false);
                }
                return;
            }
        }

        // Same centring as SetStars() with 0.47 spacing and y -2.60; for example, 4 max stars
        // shift the panel by (4-1)*0.47*-0.5 = -0.705.
        StarsPanel.transform.localPosition = new Vector3(((CardProto.MaxStars - 1) * .47f) * -.5f, -2.60f, -.1f);
        for (int i = 0; i < CardProto.MaxStars; i++)
        {
            GameObject starSocket = null;
            if (StarsPanel.childCount > i)
            {
                starSocket = StarsPanel.GetChild(i).gameObject;
            }
            else if (i == CardProto.MaxStars - 1)
            {
                starSocket = Instantiate(StarSocketCorner);
            }
            else
            {
                starSocket = Instantiate(StarSocketMiddle);
            }

            starSocket.SetActive(true);
            starSocket.transform.SetParent(StarsPanel);

            //this is for lining up credit card countours
            if (i != CardProto.MaxStars - 1)
            {
                starSocket.transform.localScale = Vector3.one;
            }
            else
            {
                starSocket.transform.localScale = new Vector3(-1, 1, 1);
            }

            starSocket.transform.localEulerAngles = Vector3.zero;
            starSocket.transform.localPosition = new Vector3( .47f * i,0,0);

            // stars is the filled count; for example stars 2 with MaxStars 4 fills sockets 0 and 1
            // and hides the stars in 2 and 3.
            if (stars > i)
            {
                GameObject goldStar = null;
                if (starSocket.transform.childCount > 0)
                {
                    goldStar = starSocket.transform.GetChild(0).gameObject;
                }
                else
                {
                    goldStar = Instantiate(GoldStar);
                }

                goldStar.transform.SetParent(starSocket.transform);

                
                goldStar.transform.localScale = Vector3.one;
                goldStar.transform.localEulerAngles = Vector3.zero;
                goldStar.transform.localPosition = Vector3.zero;
                goldStar.gameObject.SetActive(true);
            }
            else
            {
                if (starSocket.transform.childCount > 0)
                {
                    starSocket.transform.GetChild(0).gameObject.SetActive(false);
                }
            }
        }

        // Hides sockets beyond MaxStars left over from earlier use of this panel.
        for (int i = CardProto.MaxStars; i < StarsPanel.childCount; i++)
        {
            StarsPanel.GetChild(i).gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Restores the hierarchy order saved in the sibling index fields, then runs the proto/instance
    /// setup again.
    /// </summary>
    public void RefreshData()
    {
        // Both saved indices are restored and reset to -1 together, so a second call does not move
        // the card again.
        if (siblingIndexBefore != -1)
        {
            transform.SetSiblingIndex(siblingIndexBefore);
            siblingIndexBefore = -1;
            transform.parent.SetSiblingIndex(parentSiblingIndexBefore);
            parentSiblingIndexBefore = -1;
        }
        // CardData is read through its getter, so a card with only an inventory index is looked up
        // here before Setup runs.
        if (CardProto != null || CardData != null)
        {
            Setup(CardProto, CardData);
        }
    }

    /// <summary>
    /// Only acts on cards with neither an instance nor an inventory index, which are treated as
    /// locked; owned cards do nothing here.
    /// </summary>
    public void ClickUse()
    {
        if (CardData == null && mCardIndex == -1)
        {
            //has to be card shared, not cards on the table
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Card Locked", (LocalizedString)"Play more to unlock this card", null, null);
        }
    }     
}
