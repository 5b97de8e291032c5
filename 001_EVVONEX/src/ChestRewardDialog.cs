/*
 * Runs a chest-opening reward screen that deals card rewards out of a 3D card pack in batches and
 * then sweeps each batch into the collection. Setup expands the rewards by quantity and keeps only
 * cards. It then loads the pack and buckle assets and, once those requests finish, calls
 * QueueRewards, which passes control to RevealRewards. RevealRewards and BrandNewCards alternate:
 * while currentRewards has entries, StartCardReveal and ShowCards deal the next batch and remove
 * it from the list, and when the list is empty the dialog exits. Player taps go to
 * ClickRewardsPanel, which either starts a reveal held back for the FTUE or adds the face-up cards
 * to the collection and deals the next batch. Scene lighting is overridden while the dialog is
 * open and restored by SetLight(false).
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;

public class ChestRewardDialog : DialogBaseWorld
{
    public Transform NewCardsContainer;
    /// <summary>
    /// One entry per unit of quantity, cards only; ShowCards removes each batch from the front of
    /// this list once it has been dealt.
    /// </summary>
    private List<RandomItemResult> currentRewards;
    private List<RandomItemResult> firstTimeRewards;
    public TextMeshProUGUI ContinueText;
    public TextMeshProUGUI NewCardsBottomText;
    public TextMeshProUGUI CardsAddedText;
    /// <summary>
    /// When true, OnFocused calls SkipToEndOfRewards.
    /// </summary>
    public bool DoneWithRewards;
    public GameObject NewCardsPanel;
    /// <summary>
    /// Card slots reused for every batch; ShowCards indexes the first maxCardsPerScreenNum of them,
    /// so the list must hold at least that many.
    /// </summary>
    public List<Transform> NewCards;
    private List<Transform> activeCards;
    public GameObject Center;
    readonly string MultipleCardsAddedText = "Cards Added to Collection";
    readonly string OneCardAddedText = "Card Added to Collection";
    private List<RandomItemResult> currentlyShowingRewards;
    public int NumberOfRewards = -1;
    /// <summary>
    /// Set by ClickRewardsPanel when any visible card's 3D object still has a non-zero local Y
    /// rotation, meaning it has not been flipped face up.
    /// </summary>
    public bool DoNotContinue;
    /// <summary>
    /// Set when dealing or collecting starts and cleared only by EndCardReveal; while it is true,
    /// ClickRewardsPanel will not advance.
    /// </summary>
    public bool CardsDealing;
    /// <summary>
    /// True only until the first card's frame is set in ShowCards, so the pack fanfare and the 2.05
    /// second pack delay apply to the first batch only.
    /// </summary>
    public bool showCardPack;

    /// <summary>
    /// Batch size: ShowCards deals this many slots per screen and trims this many rewards from
    /// currentRewards.
    /// </summary>
    public int maxCardsPerScreenNum;
    public GameObject cardPack;

    private GameObject cardPackNew;
    private GameObject cardPackBuckleNew;

    readonly string cardPackOpenSound = "ui_card_pack_open";
    readonly string cardSpreadSound = "ui_card_pack_drone";
    readonly string addToCollectionSound = "ui_card_pack_add_to_collection";
    readonly string addToCollectionFXSound = "ui_card_pack_add_to_collection_02";

    public GameObject AddCollectionFx;
    /// <summary>
    /// Local Z that ResetCardTransforms gives every slot before the next batch.
    /// </summary>
    public float cardOffset;

    /// <summary>
    /// Kept so AddCardsToCollection can stop the spread sound when the player continues.
    /// </summary>
    AudioObject fanCardSound;

    private Light activeLight;
    private Animator lightAnim;
    /// <summary>
    /// Animator parameter hashes are computed once here rather than on every SetBool or SetTrigger
    /// call.
    /// </summary>
    readonly int ftueBoolId = BFAnimatorUtils.StringToHash("FTUE");
    readonly int readyTriggerId = BFAnimatorUtils.StringToHash("Ready");
    readonly int openTriggerId = BFAnimatorUtils.StringToHash("Open");
    readonly int unlockBoolId = BFAnimatorUtils.StringToHash("Unlock");
    readonly int lightBoolId = BFAnimatorUtils.StringToHash("ChestRewardDialog");

    /// <summary>
    /// Values captured by GetLight so that SetLight(false) can put the scene lighting back.
    /// </summary>
    private Color ambientColor;
    private Light fillLight;
    private Color fillLightColor;
    private float fillLightIntensity;

    private bool mFTUEStarterQuest;
    private SetupData mySetup;
    /// <summary>
    /// In the FTUE, BrandNewCards sets this instead of dealing; the next tap starts the reveal.
    /// </summary>
    private bool PendingShowCards;
    /// <summary>
    /// Up to the first five card slots picked by BrandNewCards and laid out by SpreadOut in
    /// ShowCards.
    /// </summary>
    private List<Transform> cardsToSetup;

    public override void Setup(object setupData, Action callback)
    {
        base.Setup(setupData, callback);

        // A null setupData casts to null and fails at mySetup.CurRewards; any other type throws
        // InvalidCastException.
        mySetup = (SetupData)setupData;

        currentRewards = new List<RandomItemResult>();
        foreach (var item in mySetup.CurRewards)
        {
            // Adds the same item once per unit: an ItemQty of 3 gives three list entries, and 0
            // gives none.
            for (int i = 0; i < item.ItemQty; i++)
            {
                currentRewards.Add(item);
            } 
        }

        // Walks backwards so that RemoveAt does not shift indices that have not been visited yet.
        for (int i = currentRewards.Count - 1; i >= 0; i--)
        {
            if (currentRewards[i].Type != ProtoRandomItem.ItemType.card)
            {
                currentRewards.RemoveAt(i);
            }
        }
        
        firstTimeRewards = mySetup.NewRewards;

        // Hide overlay dialog when chests are opened since it can only be seen by peeking at chests
        EVVONEX.Anvil.Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
        if (UIManager.Instance.GetTopDialog<PlaceCardOverlay>() != null)
        {
            UIManager.Instance.GetTopDialog<PlaceCardOverlay>().gameObject.SetActive(false);
        }

        // Both asset paths are set below: from the chest if there is one, otherwise to the
        // fallback pack.
        var cardPackToRequest = string.Empty;
        var buckleAssetToRequest = string.Empty;

        if (mySetup.Chest != null)
        {
            cardPackToRequest = mySetup.Chest.Chest3DPrefabName;
            buckleAssetToRequest = mySetup.Chest.ChestBuckle3DPrefabName;
        }
        else // Assume gold chest on fail
        {
            cardPackToRequest = "Cards/CardPack/CardPack_03";
            buckleAssetToRequest = "Cards/CardPack/CardPack_Buckle_Gold_01";
        }

        mFTUEStarterQuest = mySetup.FTUEStarterQuest;

        var cacheRequest = new EVVONEX.Unity.AssetRequestCache();
        // The buckle is requested only inside the pack callback, so by the time it loads,
        // cardPackNew is known and can serve as its parent.
        cacheRequest.RequestAsset<GameObject>(cardPackToRequest, req => 
            {
                // A failed load is only skipped, which leaves cardPackNew null; the buckle branch
                // handles that case.
                if (string.IsNullOrEmpty(req.error) == true)
                {
                    cardPackNew = GameObject.Instantiate(req.asset);
                    SetNewAssetTransforms(cardPackNew, cardPack.transform);
                }

                cacheRequest.RequestAsset<GameObject>(buckleAssetToRequest, reqB =>
                {
                    if (string.IsNullOrEmpty(reqB.error) == true)
                    {
                        cardPackBuckleNew = GameObject.Instantiate(reqB.asset);
                        // If the pack asset failed to load, cardPackNew is still null, so the
                        // buckle goes under the cardPack holder instead.
                        Transform parent = cardPackNew != null ? MFX_Prefab.FindDeepChild(cardPackNew.transform, "shield") : null;
                        // Falls back to the pack root when it has no "shield" child.
                        if (parent == null)
                        {
                            parent = cardPackNew != null ? cardPackNew.transform : cardPack.transform;
                        }
                        SetNewAssetTransforms(cardPackBuckleNew, parent);

                    }
                });

                // Registered inside the pack callback, so dealing starts and the caller's callback
                // fires only after both requests have completed, whether they succeeded or failed.
                cacheRequest.WaitForRequests(f =>
                {
                    QueueRewards(currentRewards, firstTimeRewards);

                    if (callback != null)
                    {
                        callback();
                    }
                });
            });

        // GetLight must run before SetLight(true); in the other order, the captured values would
        // already be the overridden ones and SetLight(false) would not restore the originals.
        GetLight();

        SetLight(true);

        //Start Rewards Animation

        showCardPack = true;

        //This is the list of cards that move back into the card-opening container during the "Add to Collection" animation
        activeCards = new List<Transform>();
    }

    void GetLight()
    {
        // Caches the active light, the fill light and the current ambient colour, plus the fill
        // light's colour and intensity, for SetLight(false) to restore.
        activeLight = EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual.ActiveLight;

        fillLight = EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual.FillLight.GetComponent<Light>();

        ambientColor = RenderSettings.ambientLight;
        if (activeLight != null)
        {
            lightAnim = activeLight.GetComponent<Animator>();
        }

        if (fillLight != null)
        {
            fillLightColor = fillLight.color;
            fillLightIntensity = fillLight.intensity;
        }
    }

    /// <summary>
    /// Turning the light on sets the animator bool, makes the ambient light white (only when an
    /// active light exists) and gives the fill light a reddish colour at 0.35 intensity; turning it
    /// off puts back the values cached by GetLight.
    /// </summary>
    void SetLight(bool on)
    {
        if (lightAnim != null)
        {
            lightAnim.SetBool(lightBoolId, on);
        }

        if (activeLight != null)
        {
            if (on)
            {
                RenderSettings.ambientLight = Color.white;
            }
            else
            {
                RenderSettings.ambientLight = ambientColor;
            }
        }

        if (fillLight != null)
        {
            if (on)
            {
                fillLight.color = new Color(.6f, .24f, .24f);
                fillLight.intensity = .35f;
            }
            else
            {
                fillLight.color = fillLightColor;
                fillLight.intensity = fillLightIntensity;
            }
        }
    }

    /// <summary>
    /// Parents without keeping the world position, then resets scale and position so the asset sits
    /// at the holder's origin, and moves it to the UI layer.
    /// </summary>
    void SetNewAssetTransforms(GameObject asset, Transform parent)
    {
        asset.transform.SetParent(parent, false);
        asset.SetActive(true);
        asset.transform.localScale = Vector3.one;
        asset.transform.localPosition = Vector3.zero;
        asset.SetLayer("UI",true);
    }

    public void QueueRewards(List<RandomItemResult> rewards, List<RandomItemResult> newrewards)
    {
        // Replaces both lists and filters the one passed in, in place, so the caller's list loses
        // its non-card entries.
        currentRewards = rewards;
        firstTimeRewards = newrewards;
        for (int i = currentRewards.Count - 1; i >= 0; i--)
        {
            if (currentRewards[i].Type != ProtoRandomItem.ItemType.card)
            {
                currentRewards.RemoveAt(i);
            }
        }
        
        RevealRewards(currentRewards);
    }

    public void BrandNewCards(List<RandomItemResult> rewards)
    {
        // Quest event for opening a card pack, fired only when the active UX is the RTS build
        // mode.
        EVVONEX.UX.RTS.RTSBuildModeUX mode = EVVONEX.Anvil.Anvil.ActiveUX as EVVONEX.UX.RTS.RTSBuildModeUX;
        if (mode != null)
        {
            mode.QuestManager.FireEvent(new EVVONEX.PELMEVEL.RTS.EventDescription(nameof(EVVONEX.PELMEVEL.RTS.EventLibrary.EventType.openCardPack), string.Empty, string.Empty, string.Empty));
        }

        CardsDealing = true;

        //First, launch card animations
        if (rewards.Count > 0)
        {
            // Takes the continue text from the proto property bag; EndCardReveal and Show later
            // overwrite it with a fixed string.
            var continueText = RTSData.LoadedData.GetProtoObject<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoPropertyBag>(nameof(EVVONEX.PELMEVEL.RTS.ProtoIds.ui_reward_screen_text), false);
            ContinueText.text = continueText.GetString("newCardsText",null);
            NewCardsPanel.SetActive(true);

            cardsToSetup = new List<Transform>();

            for (int j = 0; j < rewards.Count; j++)
            {
                // No more than five slots are laid out: with 8 rewards, only slots 0 to 4 are
                // added.
                if (j < 5)
                {
                    cardsToSetup.Add(NewCards[j]);
                }
            }

            //test for FTUE, activate chest animation FTUE variant
            bool isFTUE = !EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete;

            //Fanfare for card pack animation
            if (showCardPack)
            {
                // Sets the FTUE bool first so the Ready trigger plays the FTUE variant of the pack
                // animation.
                cardPack.SetActive(true);
                Animator packAnimator = cardPack.gameObject.GetComponentInChildren<Animator>();
                if (packAnimator != null)
                {
                    if (isFTUE)
                    {
                        packAnimator.SetBool(ftueBoolId, true);
                    }

                    packAnimator.SetTrigger(readyTriggerId);
                }
            }
            
            if (isFTUE)
            {
                //FTUE : delay the card pack open sound until the "Open me!" Dialog
                PendingShowCards = true;
                // The open sound plays now unless the starter card-pack quest exists and is
                // active, in which case it is held back.
                var starterQuest = RTSData.LoadedData.GetProtoObject<ProtoQuest>(nameof(EVVONEX.PELMEVEL.RTS.ProtoIds.ftue_card_pack), false);
                if (starterQuest == null || EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsQuestActive(starterQuest.Id) == false)
                {
                    BFAudioManager.PlaySound(cardPackOpenSound);
                }
            }
            else
            {
                //While not in the FTUE, the card pack sound plays instantly
                BFAudioManager.PlaySound(cardPackOpenSound);
                // Passes the field, so after the first batch (showCardPack cleared in ShowCards)
                // the pack is not animated again and the card delay drops to 0.1 s.
                StartCardReveal(rewards, cardsToSetup, showCardPack);
            }
        }
        else
        {
            // Every call in this class passes currentRewards, so an empty list here makes
            // RevealRewards take its exit branch and close the dialog.
            RevealRewards(currentRewards);
        }
    }

    void ShowCards(List<RandomItemResult> rewards, List<Transform> cardsToSetup, float revealTime, float cardPackAnimationDelay)
    {
        // Lays out the chosen slots around Center; the cards move to these positions at the end of
        // the deal.
        UIHelpers.SpreadOut(cardsToSetup, Center.GetComponent<RectTransform>().position, 150f, 200f, 55f, 5f);

        for (int i = 0; i < maxCardsPerScreenNum; i++)
        {
            var newCard = NewCards[i].gameObject;

            // Returning here leaves the whole method, which also skips the bottom text timer and
            // the trimming of currentRewards.
            if (newCard == null)
            {
                return;
            }

            var cardButton = newCard.GetComponent<PlayableCard3D>();

            if (cardButton == null)
            {
                return;
            }

            InitializeCardTransforms(newCard.transform, cardButton, NewCardsContainer, i);

            // Slots past the reward count stay hidden and reparented but receive no data: with 3
            // rewards and 5 slots, slots 3 and 4 stay off.
            if (i >= rewards.Count)
            {
                continue;
            }

            SetupRewardProtoData(rewards[i], cardButton);

            //Cache card's layout transform and zero it out to prepare for animation
            Vector3 cardPos = GetCardDeckPosition(rewards.Count, cardButton.transform.localPosition);
            Vector3 cardRotation = cardButton.transform.localEulerAngles;
            // Stacks the cards at the pack before the fan-out: slot 0 at Z -80, slot 2 at Z -40.
            newCard.transform.localPosition = new Vector3(0, 0, 10 * i - 80);
            newCard.transform.localEulerAngles = Vector3.zero;

            Animator cardPackAnim = null;

            //Once the frame is set, lower the card pack and grab the frame's animator
            cardButton.SetFrame(() => 
            {
                if (showCardPack)
                {
                    // Only the first card to get its frame lowers the pack, because showCardPack
                    // is cleared right after.
                    LeanTween.moveLocalY(cardPack, -27.96f, .2f);
                    showCardPack = false;
                }

                cardPackAnim = cardButton.Frame3D.GetComponentInChildren<Animator>(true);
            });


            //Wait for cardPackAnimationDelay seconds and start the fanning animation
            LeanTween.delayedCall(cardPackAnimationDelay, (f) =>
            {
                newCard.SetActive(true);

                if(cardPackAnim != null)
                {
                    cardPackAnim.SetBool(unlockBoolId, true);
                }

                MoveRotateCard(newCard, cardRotation, cardPos, revealTime, revealTime);
            });
        }

        //The NewCardsBottomText has to start turning on RIGHT WHEN the cards stop moving
        LeanTween.delayedCall(cardPackAnimationDelay + revealTime, (f) =>
        {
            NewCardsBottomText.gameObject.SetActive(true);
        });

        // rewards is normally this same list, and it has already been read in the loop: with 7
        // rewards and a batch of 5, the first 5 are removed and 2 are left for the next tap.
        if (rewards.Count <= maxCardsPerScreenNum)
        {
            currentRewards.Clear();
        }
        else
        {
            currentRewards.RemoveRange(0, maxCardsPerScreenNum);
        }
    }

    /// <summary>
    /// Leaves the card hidden and its 3D object turned 180 degrees on Y, which ClickRewardsPanel
    /// reads as not yet revealed.
    /// </summary>
    private static void InitializeCardTransforms(Transform newCard, PlayableCard3D cardButton, Transform parent, int index)
    {
        //Initialize the card container: turn it off, set its parent, the card object's rotation, etc
        newCard.gameObject.SetActive(false);

        //Assign parent
        newCard.SetParent(parent, false);

        //Reset the local rotation of the 3dStamp object
        cardButton.Card3dObject.transform.localEulerAngles = new Vector3(0, 180, 0);
    }

    /// <summary>
    /// More than three rewards keeps the layout position; two or three keep X, scale Y by 0.35 and
    /// set Z to -160; one keeps X with Y 0 and Z -200; zero gives the origin. For example, 2
    /// rewards at (100, 40, z) give (100, 14, -160).
    /// </summary>
    private Vector3 GetCardDeckPosition(int rewards,Vector3 localPos)
    {
        Vector3 cardPos = Vector3.zero;

        if (rewards > 3)
        {
            return localPos;
        }

        if (rewards > 1)
        {
            cardPos = new Vector3(localPos.x, localPos.y * .35f, -160f);
        }
        else if(rewards == 1)
        {
            cardPos = new Vector3(localPos.x, 0, -200f);
        }
        return cardPos;
    }

    private void ResetCardTransforms()
    {
        // Puts every slot back at the stack origin with zero rotation so the next batch starts
        // from the same pose.
        for (int i = 0; i < NewCards.Count; i++)
        {
            NewCards[i].transform.localPosition = new Vector3(0, 0, cardOffset);
            NewCards[i].transform.localEulerAngles = Vector3.zero;
        }

    }

    private static void SetupRewardProtoData(RandomItemResult reward, PlayableCard3D cardButton)
    {
        var cardProto = reward.ProtoId.Proto as ProtoCard;
        // When the card's first effect is of Card type, the card that effect refers to is shown in
        // its place.
        if (cardProto.mEffects.Count > 0 && cardProto.mEffects[0].Type == ProtoCardEffect.EffectType.Card)
        {
            cardProto = cardProto.mEffects[0].ProtoId.Proto as ProtoCard;
        }
        cardButton.SetupForRewards(cardProto, null, 1, reward.Star);
    }

    void MoveRotateCard(GameObject card, Vector3 cardRot, Vector3 moveTo, float rotateTime, float moveTime)
    {
        if (card == null)
        {
            return;
        }

        var move = LeanTween.moveLocal(card, moveTo, moveTime);
        move.setEase(LeanTweenType.easeInOutExpo);

        // localEulerAngles range from 0 to 360, so 350 becomes -10 and the tween turns 10 degrees
        // back instead of 350 degrees forward.
        if (cardRot.z > 180f)
        {
            cardRot -= new Vector3(0f, 0f, 360f);
        }

        var rotate = LeanTween.rotateLocal(card, cardRot, rotateTime);
        rotate.setEase(LeanTweenType.easeInBack);
    }

    void StartCardReveal(List<RandomItemResult> rewards, List<Transform> cardsToSetup, bool showCardPack = true) {

        // The handle is kept in fanCardSound so the next tap can stop the sound.
        fanCardSound = BFAudioManager.PlaySound(cardSpreadSound);

        // The 2.05 s delay leaves time for the pack Open animation; without the pack, cards start
        // after 0.1 s. Each card then takes 0.8 s to fan out.
        float cardPackDelay = 2.05f;

        if (!showCardPack)
            cardPackDelay = .1f;

        else
        {
            Animator packAnimator = cardPack.gameObject.GetComponentInChildren<Animator>();
            if (packAnimator != null)
            {
                packAnimator.SetTrigger(openTriggerId);
            }
        }

        ShowCards(rewards, cardsToSetup, .8f, cardPackDelay);
    }

    //each reward card will start Add To Collection, then the panel will close
    public void AddCardsToCollection(List<Transform> activeCards)
    {
        CardsDealing = true;

        //hide the continue text when pressing "add to collection"
        ContinueText.gameObject.SetActive(false);
        AddCollectionFx.SetActive(false);

        if (fanCardSound != null)
            BFAudioManager.StopSound(fanCardSound);

        BFAudioManager.PlaySound(addToCollectionSound);

        // Splits the cards into a stacking order. With 4 cards: i=0 gives x=-1, y=2; i=1 gives
        // x=-2, y=0; i=2 gives x=1, y=1; i=3 gives x=2, y=3. With 3 cards: (-1,1), (0,0), (1,2).
        int doubleStackCount = activeCards.Count / 2;
        int oddCount = activeCards.Count % 2;

        float animateTime = 0;
        float hideCardsTime = .75f;

        for (int i = 0; i < activeCards.Count; i++)
        {
            var card = activeCards[i].gameObject;

            float x = 0;

            float y = 0;

            if (i < doubleStackCount)
            {
                x = -(i % 2 + 1);
                y = activeCards.Count - (i + 1) * 2;
            }
            else if (oddCount != 0)
            {
                x = i - doubleStackCount;
                y = (i - doubleStackCount) * 2;
            }
            else
            {
                x = (i % 2 + 1);
                y = (i - doubleStackCount) * 2 + 1;
            }


            // y sets the height and depth in the stack: y=2 moves to (0, 60, -70) and hides with
            // an X rotation of -55.
            float moveToY = 30f * y;

            float moveToZ = 15f * y - 100f;

            Vector3 moveTo = new Vector3(0f, moveToY, moveToZ);

            Vector3 hidePos = new Vector3(0, -550f, moveToZ);
            Vector3 hideRot = new Vector3(10f * y - 75f, 0, 0f);

            // x tilts each card to the side it came from before it is stacked.
            card.transform.Rotate(Vector3.up, 25f * x);
            card.transform.Rotate(Vector3.forward, -7f * x);

            var cardButton = card.GetComponent<PlayableCard3D>();
            if (cardButton != null)
            {
                cardButton.RarityText.gameObject.SetActive(false);
                cardButton.RemoveFX();
            }

            //If the activeCard count is more than 1, trigger card stacking animation
            if (activeCards.Count > 1)
            {
                // Only multiple cards get the 0.75 s stacking move; a single card has animateTime
                // 0, so it starts hiding after 0.1 s and the text flies off at once.
                animateTime = .75f;

                MoveRotateCard(card, Vector3.zero, moveTo, animateTime * .55f, animateTime);
                CardsAddedText.text = MultipleCardsAddedText;
            }
            else
            {
                CardsAddedText.text = OneCardAddedText;
            }

            LeanTween.delayedCall(animateTime + .1f, () =>
            {
                MoveRotateCard(card, hideRot, hidePos, hideCardsTime * .65f, hideCardsTime);
            });
        }

        // Text, collection FX and sound start as the stacking ends.
        LeanTween.delayedCall(animateTime, () =>
        {
            ShowTextFlyoff(CardsAddedText, 235f, 1.5f);
            //start collection fx
            AddCollectionFx.SetActive(true);
            BFAudioManager.PlaySound(addToCollectionFXSound);
        });

        // Empties the list passed in, which in practice is the activeCards field.
        activeCards.Clear();
    }

    //Puts one line of text onscreen, floats it upward maxing out at moveY, then fades it off.
    public void ShowTextFlyoff(TextMeshProUGUI text, float moveY, float duration)
    {
        // With the default timing of 1.5 s, the text rises for 1.2 s, fades in over the first 0.45
        // s and fades out over the last 0.3 s.
        text.alpha = 0f;
        text.gameObject.SetActive(true);
        Vector3 originalPos = text.rectTransform.localPosition;
        Vector3 upPos = originalPos + new Vector3(0, moveY, 0);

        //Move up, 80% of total animation's time
        var upTween = LeanTween.moveLocal(text.gameObject, upPos, duration * .8f);
        upTween.setEase(LeanTweenType.easeInOutQuart);

        //Fade up, in first 30% of the move up time
        var fadeInTween = LeanTween.value(text.gameObject, 0, 1, duration * .3f);
        fadeInTween.setEase(LeanTweenType.easeInBack);
        fadeInTween.setOnUpdate(
            (float alpha) =>
            {
                // The null check lets the tween keep running after the text object has been
                // destroyed.
                if (text == null)
                {
                    return;
                }
                text.alpha = alpha;
            });

        //Once move up is done, fade out, for the last 20% of the animation's time
        upTween.setOnComplete(() =>
        {
            var fadeOutTween = LeanTween.value(text.gameObject, 1, 0, duration * .2f);
            fadeOutTween.setEase(LeanTweenType.easeOutBack);
            fadeOutTween.setOnUpdate(
            (float alpha) =>
            {
                if (text == null)
                {
                    return;
                }
                text.alpha = alpha;
            });

            //Turn off object        
            fadeOutTween.setOnComplete(() =>
            {
                text.gameObject.SetActive(false);
                // Restoring the start position lets the same text be flown off again later.
                text.rectTransform.localPosition = originalPos;
            });
        });
    }

    public void ClickRewardsPanel()
    {
        // In the FTUE the first tap only starts the reveal that BrandNewCards held back, always
        // with the pack animation.
        if (PendingShowCards)
        {
            StartCardReveal(currentRewards, cardsToSetup, true);
            PendingShowCards = false;
            return;
        }

        DoNotContinue = false;

        //Check if any existing cards are showing/ not tweening
        activeCards.Clear();

        for (int i = 0; i < NewCards.Count; i++)
        {
            var card = NewCards[i].gameObject;
            var cardButton = card.GetComponent<PlayableCard3D>();

            if (card.activeSelf)
            {
                activeCards.Add(NewCards[i]);

                // A 3D object still turned away (Y not 0) blocks continuing;
                // InitializeCardTransforms sets it to 180.
                if (cardButton.Card3dObject.transform.localEulerAngles.y != 0)
                {
                    DoNotContinue = true;
                }

                // Sets CardsDealing but never clears it here; only EndCardReveal does.
                if (LeanTween.isTweening(card))
                {
                    CardsDealing = true;
                }
            }
        }

        if (!DoNotContinue && !CardsDealing)
        {
            AddCardsToCollection(activeCards);

            // After 2.1 s the cards have finished hiding (0.75 + 0.1 + 0.75 = 1.6 s when several
            // cards stack); the slots are then reset and the next batch is dealt, or the dialog
            // closes if none are left.
            LeanTween.delayedCall(2.1f, () =>
            {
                ResetCardTransforms();
                BrandNewCards(currentRewards);
            });
            return;
        }
    }

    public void RevealRewards(List<RandomItemResult> rewards) 
	{
        // The parameter is only null-checked and stored; the branch below tests the currentRewards
        // field.
        if (rewards == null)
		{
			return;
		}

        NewCardsPanel.SetActive(false);
        currentlyShowingRewards = rewards;

        if(currentRewards.Count > 0)
        {
            BrandNewCards(currentRewards);
        }
        else 
        {
            // For the FTUE starter quest, a load screen is pushed and BattleOverlay is named as
            // the dialog that pops it.
            if (mFTUEStarterQuest) {
                UIManager.Instance.PushLoadScreen("");
                UIManager.Instance.DialogNameToPopLoadScreen = nameof(BattleOverlay);
            }
            base.OnExitButtonClicked();
            SetLight(false);
            
            currentRewards = null;
            currentlyShowingRewards = null;
        }
	}

    public void EndCardReveal()
    {
        foreach (var card in NewCards)
        {
            var rtsCard = card.GetComponent<PlayableCard3D>();
            // Stops while any visible card has not reported Revealed, so the continue text and the
            // CardsDealing reset happen only after the last flip.
            if (rtsCard.gameObject.activeInHierarchy == true && rtsCard.Revealed == false)
            {
                return;
            }
        }
        ContinueText.text = "Tap to Continue";
        CardsDealing = false;
    }

    private void SkipToEndOfRewards()
	{
        
        if (currentlyShowingRewards == null)
		{
			return;
		}
	}

    public override void Hide()
    {
        base.Hide();
        // Restores the lighting when the dialog is hidden, not only when it exits through
        // RevealRewards.
        SetLight(false);
    }

    public override void Show()
    {
        // Turns off the dialog's RectMask2D before base.Show.
        GetComponent<RectMask2D>().enabled = false;

        base.Show();

        UIManager.Instance.PopLoadScreen(.5f);

        // If a world map dialog is on top, every world map dialog is hidden; otherwise the overlay
        // dialog is hidden.
        if (UIManager.Instance.GetTopDialog<WorldMapDialog>() != null)
        {
            var worldMaps = UIManager.Instance.GetAllDialog<WorldMapDialog>();
            if (worldMaps.Count > 0)
            {
                for (int i = 0; i < worldMaps.Count; i++)
                {
                    worldMaps[i].gameObject.SetActive(false);
                }
            }
        }
        else
        {
            EVVONEX.Anvil.Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
        }

        if (UIManager.Instance.IsDialogOnStack<CampaignMenu>() == true)
        {
            UIManager.Instance.GetTopDialog<CampaignMenu>().gameObject.SetActive(false);
        }

        if (UIManager.Instance.IsDialogOnStack<ShareDialog>() == true)
        {
            UIManager.Instance.GetTopDialog<ShareDialog>().gameObject.SetActive(false);
        }

        // During the FTUE the continue prompt is shown straight away with fixed text.
        if(EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete == false)
        {
            ContinueText.text = "Tap to Continue";
            ContinueText.gameObject.SetActive(true);            
        }

        EVVONEX.UX.RTS.RTSBaseModeUX.UseRoomAmbientSounds = true; //Should really only be on during RTS, but will set to false on Cleanup
    }

    public override void OnFocused()
    {
        base.OnFocused();

        // Focusing again re-hides the world map or overlay, as Show does.
        if (UIManager.Instance.GetTopDialog<WorldMapDialog>() != null)
        {
            UIManager.Instance.GetTopDialog<WorldMapDialog>().gameObject.SetActive(false);
        }
        else
        {
            EVVONEX.Anvil.Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
        }
		if (DoneWithRewards)
		{
			SkipToEndOfRewards();
		}
	}

    public override void Cleanup()
    {
        base.Cleanup();

        // LeanTween.cancelAll stops every running tween in the scene, not only this dialog's,
        // including its pending delayed calls.
        LeanTween.cancelAll();

        // Room ambient sounds stay on while a ShopDialog is still on the stack.
        if (!UIManager.Instance.IsDialogOnStack<ShopDialog>())
        {
            EVVONEX.UX.RTS.RTSBaseModeUX.UseRoomAmbientSounds = false;
        }

        if (!EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            // During the FTUE, a ShopDialog on the stack is popped together with this dialog.
            if (UIManager.Instance.IsDialogOnStack<ShopDialog>())
            {
                UIManager.Instance.PopDialog<ShopDialog>();
            }
        }
    }

    public class SetupData
    {
        /// <summary>
        /// Each entry is expanded by its ItemQty in Setup; non-card entries are dropped. When Chest
        /// is null, the fallback gold pack assets are used.
        /// </summary>
        public List<RandomItemResult> CurRewards;
        public List<RandomItemResult> NewRewards;
        public ProtoChest Chest;
        public bool FTUEStarterQuest;
    }
}
