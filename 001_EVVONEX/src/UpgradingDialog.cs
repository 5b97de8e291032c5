/*
 * Plays a card-upgrade reveal that moves one card from a Before reference to an After reference.
 * The reveal is either a sublevel increase or a star change, and a star change is either a new
 * star on the same card or a promotion to another card proto. Setup stores the data and shows the
 * Before card. Show changes the scene lights, fills the stat rows and hides other dialogs, then
 * starts Shake. Shake fades the card in and hands off to ShakeCard, whose chained LeanTween
 * callbacks end by sliding the card aside, revealing the banner, staggering the stat rows in and
 * showing the continue prompt. The first exit click while animating snaps everything to its end
 * state, a later click closes through a load screen, and Cleanup puts the lights back.
 */
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using Random = UnityEngine.Random;
/// <summary>
/// Dialog state lives in the setup object, the spawned star and the cached light values, and the
/// tween chains in ShakeCard and OnExitButtonClicked both read them.
/// </summary>
public class UpgradingDialog : DialogBaseWorld
{
    /// <summary>
    /// Input passed to Setup; isStars is derived rather than supplied, and the dialog only ever
    /// assigns it true, when the star count or the card proto differs between Before and After.
    /// </summary>
    public sealed class SetupData {
        public RuntimeCardReference Before;
        public RuntimeCardReference After;
        public bool isStars;
    }

    /// <summary>
    /// The card view that every tween moves, rotates or fades through its RectTransform,
    /// localEulerAngles and CanvasGroup.
    /// </summary>
    public PlayableCard3D card;

    public SetupData setup;
    /// <summary>
    /// Tween durations in seconds. ShakeCard splits AnimationTimeCardAnimation into quarter, half
    /// and quarter legs, so 0.4 gives wobble legs of 0.1, 0.2 and 0.1.
    /// </summary>
    public float AnimationTimeCardSlideUp;
    public float AnimationTimeDelayCardAnimation;
    public float AnimationTimeCardUp;
    public float AnimationTimeCardDown;
    public float AnimationTimeCardAnimation;
    public float AnimationTimeDelayLevelIncreaseText;
    public float AnimationTimeLevelIncreaseText;
    public float AnimationTimeLevelIncreaseOnCard;
    public float AnimationTimeStatDelay;
    public float AnimationTimeStatStaggerDelay;
    public float AnimationTimeStat;
    public float AnimationTimeStarUp;
    /// <summary>
    /// Starting scale of a new star, which shrinks to 1. With 3 the tween runs a from 0 to 2 and
    /// the scale 3 - a ends at 1.
    /// </summary>
    public float StarSizeMax;
    public float SliderSlideDown;
    /// <summary>
    /// Number of wobble cycles ShakeCard runs before the lift; only the first cycle waits
    /// AnimationTimeDelayCardAnimation.
    /// </summary>
    public int shake;
    public GameObject LevelIncreasedText;
    public GameObject UpgradeStatObject;
    public Transform UpgradeStatContainer;
    public GameObject TapToContinueText;
    public Transform TextMask;
    /// <summary>
    /// Holds the gold star created in the same-proto star path so the exit handler can cancel its
    /// tweens and destroy it.
    /// </summary>
    public GameObject star;
    public GameObject starPrefab;
    
    /// <summary>
    /// fxLevelUp and fxStarUp are activated by Show for their branch; the kill arrays hold particle
    /// systems that the exit handler stops when it skips to the end.
    /// </summary>
    [Header("FX Settings")] public GameObject[] fxLevelUp;
    public GameObject[] killFxLevelUp;
    public GameObject[] fxStarUp;
    public GameObject[] killFxStarUp;
    public GameObject fxText;

    /// <summary>
    /// Hashed animator parameter that SetLight switches on the active light's Animator.
    /// </summary>
    private readonly int lightBoolId = BFAnimatorUtils.StringToHash("ChestRewardDialog");
    /// <summary>
    /// Sound keys for BFAudioManager: the level-up sound plays at the start of Shake, the star
    /// sound only when the star path is skipped by the exit handler.
    /// </summary>
    private readonly string CardLevelUpSound = "ui_card_level_up";
    private readonly string CardLevelUpStarSound = "ui_card_level_up_star";

    /// <summary>
    /// Light references and original values captured by GetLight, so that SetLight(false) can
    /// restore what the scene had before the dialog opened.
    /// </summary>
    private Light activeLight;
    private Animator lightAnim;
    
    private Color ambientColor;

    private Light fillLight;
    private Color fillLightColor;
    private float fillLightIntensity;

    private bool IsPandora;
    
    /// <summary>
    /// The cast throws if setupData is not a SetupData. The callback reaches the caller only
    /// through the completion action handed to card.SetFrame, and only if it is not null.
    /// </summary>
    public override void Setup(object setupData, System.Action callback)
    {
        // Sets up variables from arguments.
        this.setup = (UpgradingDialog.SetupData)setupData;
        card.Setup(setup.Before);
        // Shows the Before sublevel with a smaller, coloured "LVL" prefix through TextMeshPro rich
        // text.
        card.Level.text = "<size=15><color=#969696FF>LVL</size></color> " + setup.Before.Sublevel;

        // Example: Before 2 stars, After 3 stars gives true; same stars and same proto with only
        // the sublevel changing leaves the passed value. Show repeats this same check.
        if (setup.Before.Stars != setup.After.Stars || setup.Before.CardProto != setup.After.CardProto) {
            setup.isStars = true;
        }
        
        card.SetFrame(() =>
        {
            if (callback != null)
            {
                callback();
            }
        });
    }

    /// <summary>
    /// Recursive wobble. Each positive count chains three z-rotation tweens, 0 to 3, 3 to -3 and -3
    /// back to 0 degrees, then calls itself with one less. At zero or below it runs the lift and
    /// the outcome branch instead. If shake is 0 the card goes straight to the lift with no wobble.
    /// </summary>
    public void ShakeCard(int shakes)
    {
        if (shakes>0)
        {
            // Example with shake = 2: call(2) runs a delayed wobble, call(1) an undelayed one, and
            // call(0) runs the lift and outcome.
            if (shakes == shake)
            {
                LeanTween.value(card.gameObject,a => { card.transform.localEulerAngles = new Vector3(0,0,a);}, 0, 3, AnimationTimeCardAnimation / 4).setDelay(AnimationTimeDelayCardAnimation).setOnComplete(()=>{
                    LeanTween.value(card.gameObject,a => { card.transform.localEulerAngles = new Vector3(0,0,a);}, 3, -3, AnimationTimeCardAnimation / 2).setOnComplete(()=>{
                        LeanTween.value(card.gameObject,a => { card.transform.localEulerAngles = new Vector3(0,0,a);}, -3, 0, AnimationTimeCardAnimation / 4).setOnComplete(()=>{
                            ShakeCard(shakes - 1);
                        });
                    });
                });
            }
            else
            {
                // Cycles after the first start at once, so only one delay is paid across the whole
                // wobble.
                LeanTween.value(card.gameObject,a => { card.transform.localEulerAngles = new Vector3(0,0,a);}, 0, 3, AnimationTimeCardAnimation / 4).setOnComplete(()=>{
                    LeanTween.value(card.gameObject,a => { card.transform.localEulerAngles = new Vector3(0,0,a);}, 3, -3, AnimationTimeCardAnimation / 2).setOnComplete(()=>{
                        LeanTween.value(card.gameObject,a => { card.transform.localEulerAngles = new Vector3(0,0,a);}, -3, 0, AnimationTimeCardAnimation / 4).setOnComplete(()=>{
                            ShakeCard(shakes - 1);
                        });
                    });
                });
                
            }
        }
        else
        {
            // The start position is captured once so the lift is relative to where Shake left the
            // card.
            Vector2 anchoredPos = card.transform.GetComponent<RectTransform>().anchoredPosition;
            
            // Lifts 50 units while tilting the z angle as -5 × (a / 50). At a = 25 the tilt is
            // -2.5 degrees; at the top it is -5.
            LeanTween.value(card.gameObject,a => { card.transform.GetComponent<RectTransform>().anchoredPosition = anchoredPos+new Vector2(0,a);card.transform.localEulerAngles = new Vector3(0,0,-5*(a/50));}, 0, 50, AnimationTimeCardUp).setEase(LeanTweenType.easeOutQuart).setOnComplete(()=>{
                // Re-reads the position at the top of the lift, then lowers it 50 while the tilt
                // goes from -5 back to 0, so the card ends where the lift began.
                Vector2 anchoredPos2 = card.transform.GetComponent<RectTransform>().anchoredPosition;
                LeanTween.value(card.gameObject,a => { card.transform.GetComponent<RectTransform>().anchoredPosition = anchoredPos2 -new Vector2(0,a);card.transform.localEulerAngles = new Vector3(0,0,-5+5*(a/50));}, 0, 50, AnimationTimeCardDown).setEase(LeanTweenType.easeInOutCirc).setOnComplete(()=>{
                    // A sublevel-only upgrade: the card is not rebuilt, only its level text
                    // changes.
                    if (!setup.isStars)
                    {
                        // A colour tween of AnimationTimeLevelIncreaseOnCard length on the Level
                        // object; its completion writes the new level text and starts the
                        // slide-aside.
                        LeanTween.value(card.Level.gameObject, card.Level.color, new Color(0, 1f, 0), AnimationTimeLevelIncreaseOnCard).setEase(LeanTweenType.easeInOutQuart).setOnComplete(()=>{
                            // Shows MAX when the After sublevel equals the card's maximum,
                            // otherwise the new number in green.
                            if (setup.After.Sublevel==setup.After.GetMaxSubLevel())
                            {
                                card.Level.text = "<color=green>MAX</color>";
                            }
                            else
                            {
                                card.Level.text = "<color=green><size=15>LVL</size> " + setup.After.Sublevel + "</color>";
                            }
                            Vector2 anchoredPos3 = card.transform.GetComponent<RectTransform>().anchoredPosition;

                            // Widening TextMask from 0 to 600 reveals the banner. The y-turn to
                            // -25 is delayed by the duration minus 0.1, so with 0.5 s the slide
                            // runs 0 to 0.5 and the turn runs 0.4 to 0.9.
                            LeanTween.value(TextMask.gameObject, a => {TextMask.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, a);}, 0, 600, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart);
                            LeanTween.value(card.gameObject, a => {card.transform.localEulerAngles = new Vector3(0f,a,0f);}, 0, -25, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart).setDelay(AnimationTimeLevelIncreaseText - 0.1f);
                            
                            // Slides the card 150 to the left; the stat rows only animate once
                            // this slide completes.
                            LeanTween.value(card.gameObject,a => { card.transform.GetComponent<RectTransform>().anchoredPosition = anchoredPos3 -new Vector2(a,0);}, 0, 150, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart).setOnComplete(()=>{
                                // Puts the container at x = 250, opposite the card, and disables
                                // ContentSizeFitter and VerticalLayoutGroup so the layout does not
                                // overwrite the row positions the tweens write each frame.
                                UpgradeStatContainer.GetComponent<RectTransform>().anchoredPosition = new Vector2(250, UpgradeStatContainer.transform.GetComponent<RectTransform>().anchoredPosition.y);
                                UpgradeStatContainer.GetComponent<ContentSizeFitter>().enabled = false;
                                UpgradeStatContainer.GetComponent<VerticalLayoutGroup>().enabled = false;

                                // With no rows the continue prompt shows at once; otherwise the
                                // last row's fade completion shows it.
                                if (UpgradeStatContainer.childCount > 0)
                                {
                                    for (int i = 0; i < UpgradeStatContainer.childCount; i++)
                                    {
                                        // Copies i so each lambda captures its own index; the
                                        // for-loop variable is shared, so without the copy every
                                        // closure would see the final value.
                                        int child = i;
                                        // The last row has the largest delay and the same
                                        // duration, so it finishes last. With 3 rows, stagger 0.1
                                        // and duration 0.3, rows start at 0, 0.1 and 0.2, and the
                                        // last ends at 0.5, when the prompt appears.
                                        if (child == UpgradeStatContainer.childCount - 1)
                                        {
                                            // Moves the row's x from 100 to 150 while keeping its
                                            // current y each frame.
                                            LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(a, UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition.y);}, 100, 150, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                            // Fades the row in through its CanvasGroup, so every
                                            // row object needs one.
                                            LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<CanvasGroup>().alpha = a;}, 0, 1, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child).setOnComplete(()=>
                                            {
                                                TapToContinueText.SetActive(true);
                                            });
                                        }
                                        else
                                        {
                                            // Same slide and fade for the other rows, with no
                                            // completion action.
                                            LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(a, UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition.y);}, 100, 150, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                            LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<CanvasGroup>().alpha = a;}, 0, 1, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                        }
                                    }
                                }
                                else
                                {
                                    TapToContinueText.SetActive(true);
                                }
                            });
                        });
                    }
                    else 
                    {
                        // Same proto means a star added to the same card; a different proto means
                        // a promotion and takes the else branch.
                        if (setup.Before.CardProto == setup.After.CardProto)
                        {
                            // The level text resets to 1 before the star lands.
                            card.Level.text = "<color=green><size=15>LVL</size> 1</color>";
                            // A copy of the card's GoldStar is parented to StarsPanel at x = 0.48
                            // × Before.Stars, so 2 existing stars put it at 0.96.
                            star = GameObject.Instantiate(card.GoldStar);
                            star.transform.SetParent(card.StarsPanel);
                            star.transform.localScale = Vector3.one;
                            star.transform.localEulerAngles = Vector3.zero;
                            star.transform.localPosition = new Vector3(0.48f * setup.Before.Stars, 0, 0);
                            star.GetComponentsInChildren<Animator>()[0].SetTrigger("StarUp");

                            // Adds a CanvasGroup so the star can be faded, and starts it invisible
                            // at StarSizeMax scale.
                            star.AddComponent<CanvasGroup>();
                            star.GetComponent<CanvasGroup>().alpha = 0;
                            star.transform.localScale = new Vector3(StarSizeMax,StarSizeMax,StarSizeMax);
                            
                            // Shrinks the star to scale 1 with an elastic ease over
                            // AnimationTimeStarUp, while the tween set up after this fades it in
                            // over half that time.
                            LeanTween.value(star.gameObject,
                                a =>
                                {
                                    star.transform.localScale = new Vector3(StarSizeMax-a,StarSizeMax-a,StarSizeMax-a);
                                },
                                0, StarSizeMax-1, AnimationTimeStarUp).setEase(LeanTweenType.easeInElastic).setOnComplete(()=>
                                {
                                    // The card is rebuilt with After only after the star has
                                    // landed, so the star is visible before the new card data
                                    // replaces it.
                                    card.Setup(setup.After);
                                    
                                    Vector2 anchoredPos3 = card.transform.GetComponent<RectTransform>().anchoredPosition;

                                    LeanTween.value(TextMask.gameObject, a => {TextMask.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, a);}, 0, 600, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart);
                                    // Mirrors the sublevel layout: the card turns to +25 and
                                    // slides 150 to the right.
                                    LeanTween.value(card.gameObject, a => {card.transform.localEulerAngles = new Vector3(0f,a,0f);}, 0, 25, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart).setDelay(AnimationTimeLevelIncreaseText - 0.1f);
                            
                                    LeanTween.value(card.gameObject,a => { card.transform.GetComponent<RectTransform>().anchoredPosition = anchoredPos3 +new Vector2(a,0);}, 0, 150, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart).setOnComplete(()=>{
                                        // The stat container goes to x = -150, on the left. There
                                        // is no empty-container check here, so with no rows
                                        // TapToContinueText stays inactive and the first exit
                                        // click takes the snap-to-end path.
                                        UpgradeStatContainer.GetComponent<RectTransform>().anchoredPosition = new Vector2(-150, UpgradeStatContainer.transform.GetComponent<RectTransform>().anchoredPosition.y);
                                        UpgradeStatContainer.GetComponent<ContentSizeFitter>().enabled = false;
                                        UpgradeStatContainer.GetComponent<VerticalLayoutGroup>().enabled = false;

                                        for (int i = 0; i < UpgradeStatContainer.childCount; i++)
                                        {
                                            int child = i;
                                            if (child == UpgradeStatContainer.childCount - 1)
                                            {
                                                LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(a, UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition.y);}, 100, 150, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                                LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<CanvasGroup>().alpha = a;}, 0, 1, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child).setOnComplete(()=>
                                                {
                                                    TapToContinueText.SetActive(true);
                                                });
                                            }
                                            else
                                            {
                                                LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(a, UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition.y);}, 100, 150, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                                LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<CanvasGroup>().alpha = a;}, 0, 1, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                            }
                                        }

                                    });
                                });
                            // Runs in parallel with the shrink, since both tweens are started in
                            // the same frame.
                            LeanTween.value(star.gameObject,
                                a =>
                                {
                                    star.transform.GetComponent<CanvasGroup>().alpha = a;
                                },
                                0, 1, AnimationTimeStarUp/2).setEase(LeanTweenType.easeInCirc);
                        }
                        else
                        {
                            // A promotion has no star animation: the banner text is replaced and
                            // the card switches to After immediately, then slides aside the same
                            // way as a star-up.
                            LevelIncreasedText.GetComponent<TextMeshProUGUI>().text = "Card Promoted!";
                            card.Level.text = "<color=green><size=15>LVL</size> 1</color>";
                            card.Setup(setup.After);
                            
                            Vector2 anchoredPos3 = card.transform.GetComponent<RectTransform>().anchoredPosition;

                            LeanTween.value(TextMask.gameObject, a => {TextMask.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, a);}, 0, 600, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart);
                            LeanTween.value(card.gameObject, a => {card.transform.localEulerAngles = new Vector3(0f,a,0f);}, 0, 25, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart).setDelay(AnimationTimeLevelIncreaseText - 0.1f);
                            
                            LeanTween.value(card.gameObject,a => { card.transform.GetComponent<RectTransform>().anchoredPosition = anchoredPos3 +new Vector2(a,0);}, 0, 150, AnimationTimeLevelIncreaseText).setEase(LeanTweenType.easeOutQuart).setOnComplete(()=>{
                                UpgradeStatContainer.GetComponent<RectTransform>().anchoredPosition = new Vector2(-150, UpgradeStatContainer.transform.GetComponent<RectTransform>().anchoredPosition.y);
                                UpgradeStatContainer.GetComponent<ContentSizeFitter>().enabled = false;
                                UpgradeStatContainer.GetComponent<VerticalLayoutGroup>().enabled = false;

                                for (int i = 0; i < UpgradeStatContainer.childCount; i++)
                                {
                                    int child = i;
                                    if (child == UpgradeStatContainer.childCount - 1)
                                    {
                                        LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(a, UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition.y);}, 100, 150, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                        LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<CanvasGroup>().alpha = a;}, 0, 1, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child).setOnComplete(()=>
                                        {
                                            TapToContinueText.SetActive(true);
                                        });
                                    }
                                    else
                                    {
                                        LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(a, UpgradeStatContainer.GetChild(child).transform.GetComponent<RectTransform>().anchoredPosition.y);}, 100, 150, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                        LeanTween.value(UpgradeStatContainer.GetChild(child).gameObject,a => { UpgradeStatContainer.GetChild(child).transform.GetComponent<CanvasGroup>().alpha = a;}, 0, 1, AnimationTimeStat).setEase(LeanTweenType.easeInOutQuart).setDelay(AnimationTimeStatStaggerDelay * child);
                                    }
                                }

                            });
                        }
                        
                    }
                });
            });
        }
    }

    /// <summary>
    /// Sets the card 50 units below its resting position and slides it up while alpha = (a + 50) /
    /// 50, so a = -50 gives 0, -25 gives 0.5 and 0 gives 1. It then sets the frame colour and
    /// starts the wobble with the configured count.
    /// </summary>
    public void Shake()
    {
        BFAudioManager.PlaySound(CardLevelUpSound);

        Vector2 anchoredPos = card.transform.GetComponent<RectTransform>().anchoredPosition;
        LeanTween.value(card.gameObject,
            a =>
            {
                card.transform.GetComponent<RectTransform>().anchoredPosition =
                    anchoredPos + new Vector2(0f, a);
                // Requires a CanvasGroup on the card.
                card.GetComponent<CanvasGroup>().alpha = (a + 50) / 50;
            },
            -50, 0, AnimationTimeCardSlideUp).setEase(LeanTweenType.easeInOutQuart)
            .setOnComplete(() =>
            {
                // The frame colour is applied after the fade-in and before the first wobble.
                card.rarityFx.SetCardFrameColor(card.rarity);
                ShakeCard(shake);
            });
    }

    /// <summary>
    /// Must run before SetLight(true), as Show does; otherwise the cached ambient and fill values
    /// would be the dialog's own and the restore would keep them.
    /// </summary>
    void GetLight()
    {
        activeLight = Anvil.ActiveUX.TerrainVisual.ActiveLight;
        fillLight = Anvil.ActiveUX.TerrainVisual.FillLight.GetComponent<Light>();
        // The ambient colour is cached unconditionally, but SetLight only writes ambient back when
        // an active light was found.
        ambientColor = RenderSettings.ambientLight;
        if (activeLight != null)
        {
            // lightAnim stays null if no active light was found, and SetLight then skips the
            // animator.
            lightAnim = activeLight.GetComponent<Animator>();
        }
        if (fillLight != null)
        {
            fillLightColor = fillLight.color;
            fillLightIntensity = fillLight.intensity;
        }
    }

    /// <summary>
    /// With on, it sets the animator bool, a white ambient and a fixed fill colour at 0.35
    /// intensity. With off, it clears the bool and restores the values GetLight cached. Each part
    /// is skipped when its light is null.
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
                fillLight.color = new Color(0.6f, 0.24f, 0.24f);
                fillLight.intensity = 0.35f;
            }
            else
            {
                fillLight.color = fillLightColor;
                fillLight.intensity = fillLightIntensity;
            }
        }
    }

    /// <summary>
    /// Two-stage handler. While the card or container is tweening, or the prompt is not yet shown,
    /// it cancels the tweens and forces the end layout. Otherwise it closes the dialog.
    /// </summary>
    public override void OnExitButtonClicked()
    {
        // The rows tween on their own objects, which this check does not cover; the prompt check
        // catches them, since the prompt appears only when the last row finishes.
        if (LeanTween.isTweening(card.gameObject) || LeanTween.isTweening(UpgradeStatContainer.gameObject) || !TapToContinueText.activeInHierarchy)
        {
            //Cancels all Leantweens
            LeanTween.cancel(card.gameObject);
            LeanTween.cancel(LevelIncreasedText.gameObject);
            LeanTween.cancel(card.Level.gameObject);
            LeanTween.cancel(UpgradeStatContainer.gameObject);
            // Each row is cancelled and made fully visible, because its fade may have been stopped
            // part-way.
            for (int child = 0; child < UpgradeStatContainer.childCount; child++)
            {
                LeanTween.cancel(UpgradeStatContainer.GetChild(child).gameObject);
                UpgradeStatContainer.GetChild(child).GetComponent<CanvasGroup>().alpha = 1;
            }

            LeanTween.cancel(TextMask.gameObject);
            
            //Fixes card to correct position
            if (!setup.isStars)
            {
                if (setup.After.Sublevel == setup.After.GetMaxSubLevel())
                {
                    card.Level.text = "<color=green>MAX</color>";
                }
                else
                {
                    card.Level.text = "<color=green><size=15>LVL</size> " + setup.After.Sublevel + "</color>";
                }
                LevelIncreasedText.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0,LevelIncreasedText.transform.GetComponent<RectTransform>().anchoredPosition.y);
                LevelIncreasedText.transform.GetComponent<CanvasGroup>().alpha = 1;

                UpgradeStatContainer.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(250, UpgradeStatContainer.transform.GetComponent<RectTransform>().anchoredPosition.y);
                UpgradeStatContainer.transform.GetComponent<CanvasGroup>().alpha = 1;

                card.GetComponent<RectTransform>().anchoredPosition = new Vector2(-150, 0);
                // Stop(true) also stops child particle systems.
                foreach (var killEffect in killFxLevelUp)
                {
                    killEffect.GetComponentInChildren<ParticleSystem>().Stop(true);
                }

                card.transform.localEulerAngles = new Vector3(0, -25, 0);
            }
            else
            {
                // Unparenting first removes the star from StarsPanel at once, since Destroy only
                // takes effect at the end of the frame.
                if (star != null)
                {
                    star.transform.parent = null;
                    LeanTween.cancel(star.gameObject);
                    Destroy(star);
                }
                
                // Applies the After stars and card directly, since the skipped tween chain would
                // have done that.
                card.SetStars(setup.After.Stars);
                card.Setup(setup.After);
                card.Level.text = "<color=green><size=15>LVL</size> 1</color>";
                BFAudioManager.PlaySound(CardLevelUpStarSound);
                
                LevelIncreasedText.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0,LevelIncreasedText.transform.GetComponent<RectTransform>().anchoredPosition.y);
                LevelIncreasedText.transform.GetComponent<CanvasGroup>().alpha = 1;

                // Forces the star end state: the container on the left at -150 and the card at
                // (150, 0) with a +25 y-turn, the mirror of the sublevel layout.
                UpgradeStatContainer.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(-150, UpgradeStatContainer.transform.GetComponent<RectTransform>().anchoredPosition.y);
                UpgradeStatContainer.transform.GetComponent<CanvasGroup>().alpha = 1;

                card.GetComponent<RectTransform>().anchoredPosition = new Vector2(150, 0);
                // Unlike the level-up loop, this one tolerates null entries and entries without a
                // ParticleSystem.
                foreach (var killEffect in killFxStarUp)
                {
                    if (killEffect != null && killEffect.GetComponentInChildren<ParticleSystem>() != null)
                    {
                        killEffect.GetComponentInChildren<ParticleSystem>().Stop(true);
                    }
                }

                card.transform.localEulerAngles = new Vector3(0, 25, 0);
            }
            
            // Restores the mask's full width and re-enables the layout components, so the rows
            // return to VerticalLayoutGroup control after the manual tweens.
            TextMask.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 600);
            UpgradeStatContainer.GetComponent<ContentSizeFitter>().enabled = true;
            UpgradeStatContainer.GetComponent<VerticalLayoutGroup>().enabled = true;
            TapToContinueText.SetActive(true);
            card.GetComponent<CanvasGroup>().alpha = 1;
            
            fxText.GetComponentInChildren<ParticleSystem>().Stop(true);
        }
        else
        {
            // Closing happens inside the load-screen callback. The base exit, leaving card mode
            // and popping the load screen wait a further 0.5 s, while the FTUE block below runs
            // straight away within the callback.
            UIManager.Instance.PushLoadScreenWithCallback(() =>
            {
                LeanTween.delayedCall(0.5f, () =>
                {
                    base.OnExitButtonClicked();
                    Anvil.ActiveUX.SetCardMode(false);
                    UIManager.Instance.PopLoadScreen();
                });

                // Handles FTUE logic
                if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete && UIManager.Instance.IsDialogOnStack<CardCollectionDialog>())
                {
                    UIManager.Instance.PopDialog<CardCollectionDialog>();
                    Anvil.ActiveUX.TerrainVisual.CameraGroundTransform.SetActive(true);
                    Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(true);

                }
            });        
        }
    }
    
    /// <summary>
    /// Restores the scene lighting before the base cleanup runs.
    /// </summary>
    public override void Cleanup()
    {
        SetLight(false);
        base.Cleanup();
    }

    /// <summary>
    /// The order matters: lights are cached before they are changed, the card is reset to Before,
    /// and isStars is recomputed. Shake only schedules tweens, so the stat rows created below exist
    /// before ShakeCard's finale iterates over them.
    /// </summary>
    public override void Show()
    {
        // Disables the RectMask2D on this dialog, which lets the card's movement outside the
        // dialog bounds stay visible.
        GetComponent<RectMask2D>().enabled = false;
        GetLight();
        SetLight(true);
        base.Show();
        UIManager.Instance.PopLoadScreen();
        card.Setup(setup.Before);
        if (setup.Before.Stars != setup.After.Stars || setup.Before.CardProto != setup.After.CardProto) {
            setup.isStars = true;
        }
        Shake();
        //Add stat upgrades

        if (!setup.isStars)
        {
            // Sublevel path: sets the banner text, shows the Before level, enables the level-up
            // effects and builds the stat rows.
            LevelIncreasedText.GetComponent<TextMeshProUGUI>().text = "Level Increased";
            card.Level.text = "<size=15><color=#969696FF>LVL</size></color> " + setup.Before.Sublevel;
           
            foreach (var fx in fxLevelUp)
            {
                fx.gameObject.SetActive(true);
            }
            
            SetStatsSublevels();
        }
        else
        {
            // Star path: the ability decides which stat builder is used. A null ability uses the
            // card builder; otherwise bit 1 of the Before proto's TagBits chooses between the card
            // and spell builders.
            ProtoAbility protoAbility = setup.Before.ProtoAbility;

            card.rarityFx.SetCardFrameColor(card.rarity);
            LevelIncreasedText.GetComponent<TextMeshProUGUI>().text = "Stars Increased";
            // The promotion text set here is replaced with "Card Promoted!" when the promotion
            // branch of ShakeCard runs.
            if (setup.Before.CardProto != setup.After.CardProto)
                LevelIncreasedText.GetComponent<TextMeshProUGUI>().text = "Card Promoted";
        
            foreach (var fx in fxStarUp)
            {
                fx.gameObject.SetActive(true);
            }

            // The card shows its Before stars and MAX until the star animation rebuilds it and
            // resets the level to 1.
            card.SetStars(setup.Before.Stars);
            card.Level.text = "<color=green>MAX</color>";
            card.rarityFx.SetCardFrameColor(card.rarity);
            
            if (protoAbility != null)
            {
                if (setup.Before.CardProto.TagBits[1])
                {
                    SetStatsStars();
                }
                else
                {
                    SetSpellStatsStars();   
                }
            }
            else
            {
                SetStatsStars();
            }
        }

        // Hides the BuilderOverlay when it is the top dialog of that type.
        if (UIManager.Instance.GetTopDialog<BuilderOverlay>())
        {
            UIManager.Instance.GetTopDialog<BuilderOverlay>().gameObject.SetActive(false);
        }

        // When a WorldMapDialog is found, every WorldMapDialog the UIManager returns is hidden,
        // not only the top one.
        if (UIManager.Instance.GetTopDialog<WorldMapDialog>())
        {
            List<WorldMapDialog> worldMapDialogs = UIManager.Instance.GetAllDialog<WorldMapDialog>();
            if (worldMapDialogs.Count > 0)
            {
                for (int i = 0; i < worldMapDialogs.Count; i++)
                {
                    worldMapDialogs[i].gameObject.SetActive(false);
                }
            }
        }

        // Stack membership is checked, but only the dialog returned by GetTopDialog is hidden.
        if (UIManager.Instance.IsDialogOnStack<ShareDialog>())
        {
            UIManager.Instance.GetTopDialog<ShareDialog>().gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Fills UpgradeStatContainer with rows built from UpgradeStatObject, comparing Before against
    /// After; SetStatsSublevels makes the identical call.
    /// </summary>
    public void SetStatsStars()
    {
        UIHelpers.SetupStatsForCardUpgrade(setup.Before, UpgradeStatContainer, UpgradeStatObject, setup.After);
    }
    
    public void SetStatsSublevels()
    {
        UIHelpers.SetupStatsForCardUpgrade(setup.Before, UpgradeStatContainer, UpgradeStatObject, setup.After);
    }

    /// <summary>
    /// Same container and row prefab as SetStatsStars, but built through the spell-card variant of
    /// the UIHelpers setup.
    /// </summary>
    public void SetSpellStatsStars()
    {
        UIHelpers.SetupStatsForSpellCardUpgrade(setup.Before, UpgradeStatContainer, UpgradeStatObject, setup.After);
    }
}
