    /*
     * Drives one card widget in a Unity UI. It can show an empty socket, a card the player owns
     * (looked up by inventory index in the builder sim's card manager), a card reference for an
     * info view or a friend's shared card, or a card in battle whose god power or unit ability has
     * a cooldown. The Setup overloads first reset each visual element, then fill frame, rarity,
     * cost, level, stars and badges from the proto and instance data, and finally call SetMode so
     * the chosen Mode can hide what it does not need. Pointer events only set flags; Update turns
     * the press time into either a drag through the parent DialogBase or a long-press info view.
     * LeanTween drives highlight, bump, pop, flip and cooldown fills, and the tween ids are kept
     * in fields so a later call can cancel a running tween. Shared state is CardData/mCardIndex
     * for owned cards, SharedCard/ShareBFID for friend cards and
     * ActivatableAbility/UnitIdForUserActivatedAbility for battle units.
     */
    using System.Collections.Generic;
	using EVVONEX.Anvil;
	using EVVONEX.Core.Localization;
	using EVVONEX.PELMEVEL.RTS;
	using EVVONEX.PELMEVEL.RTS.ProtoData;

	using TMPro;

	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;
    using System;

    public class PlayableCard : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// SetMode hides elements according to this value. SocketOnly also drops the card and shows
        /// the empty socket. FavoriteCategory and BestCategory turn the widget into a labelled
        /// category tile with no card behind it.
        /// </summary>
        public enum Mode
        {
            NoInfo,
            SocketOnly,
            LowInfo,
            BattleReward,
            Battle,
            Normal,
            FavoriteCategory,
            BestCategory,
        }

        public GameObject Prefab;
        public CanvasGroup CanvasGroup;

        public BF3DSlam Slam;

        public Image Socket;
        public Image SocketLock;
        public TextMeshProUGUI SocketLockHint;
        public CanvasGroup
            CardPanel;

        public Image CardFrame;
        public Image CardFrame2;
        public Image CardFrame3;
        
        public GameObject FlippinPanel;
        public Image CardGlow;

        public ProtoCard
            CardProto;

		public RuntimeCardReference
			CardReference;

        public GameObject CheckImage;

        /// <summary>
        /// Ability index into the attacking army, checked by RefreshCooldownStates to drive the
        /// InUsePanel fill.
        /// </summary>
        public int PowerIndex { get; set; }
        /// <summary>
        /// -1 means no battle unit is bound. It is set by SetActiveGameObject and reset when the
        /// unit can no longer be found or the card is flipped to its front.
        /// </summary>
        public int UnitIdForUserActivatedAbility { get; private set; }
        public RTSAbility ActivatableAbility { get; private set; }
        public TextMeshProUGUI Cost;
        public Image FadeImage;
        public GameObject FavoritedImage;

        public GameObject SharedImage;
        public bool
            GodCard;
        

        public Image GodExclusiveBadge;

        public Image RarityBadge;

        public Image BattleMaskImage;
        public Mask BattleMask;
        public RectMask2D NonBattleMask;

        public GameObject GodCardSelectedFX;
        private int fxIndex;

        public GameObject InDeckImage;
        public GameObject InUsePanel;
        public Image ItemImage;
        public TextMeshProUGUI Level;

        public Button AbilityReadyButton;
        public GameObject CardBackDarkenImage;

        public ProtoAbility
            mAbility;

        public GameObject ManaCostPip;

        public TextMeshProUGUI Name;

        public TextMeshProUGUI CastsLeft;
        public bool PointerDown;

        public Color SelectedGlow;

        public Color ShadowColor;


        public Sprite StarEmptySprite;
        public Sprite StarEndPieceSprite;

        public Sprite NormalFrameSprite;
        public Sprite FrameBackSprite;
        public Transform StarsPanel;

        public Material UIGreyscaleMaterial;

        public TextMeshProUGUI FriendName;
        public TextMeshProUGUI ShareCooldown;
        public CostText FriendRefreshCost;

        public Action ClickCallback { get; set; }

        /// <summary>
        /// Set by ClickInfo after a long press has opened the info view, so that ClickCard swallows
        /// the single click that follows on release. OnPointerDown clears it at the start of each
        /// new press.
        /// </summary>
        private bool mLongTapClicked = false;

        [SerializeField]
        private int
            mCardIndex = -1;

        /// <summary>
        /// Measured once, on the first SetStars call that gets a non-zero reading. 0 means not yet
        /// measured.
        /// </summary>
        private float
            starWidth;

        public TextMeshProUGUI
            CardCategoryText;

        /// <summary>
        /// Seconds the pointer has been held, added up in Update and reset on release or after a
        /// long press fires.
        /// </summary>
        private float
            timePointerDown = 0f;

        private float
            dragDistance;

        public Mode
            CurrentMode = Mode.Normal;

        public int CardIndex {
            get { return mCardIndex; }
        }

		private RTSCardInstanceData
			mCardData;

		/// <summary>
		/// Lazy accessor. When nothing is cached but mCardIndex is set, it fetches the instance
		/// from the card manager and also overwrites CardProto with that instance's proto. Setting
		/// CardData to null while mCardIndex is still set makes the next read reload it, so code
		/// that wants an empty card also sets mCardIndex to -1, as Setup() and the SocketOnly mode
		/// do.
		/// </summary>
		public RTSCardInstanceData CardData {
			get {
				if (mCardData == null && CardIndex != -1) {
					mCardData = EVVONEX.Anvil.Anvil.BuilderSim.CardManager.GetInstance (CardIndex);
					CardProto = mCardData.Proto;
					return mCardData;
				}

				return mCardData;
			}

			private set {
				mCardData = value;
			}
		}

		/// <summary>
		/// Stays RuntimeCardReference.Null unless SetupForShared marks this widget as showing a
		/// friend's card. The async name callback and ClickCard both test it.
		/// </summary>
		public RuntimeCardReference
			SharedCard = RuntimeCardReference.Null;

		/// <summary>
		/// Id of the friend whose card is shown. It keys SharedCardUsageList and the player info
		/// request; -1 when not shared.
		/// </summary>
		public long
			ShareBFID = -1;

        public GameObject AutolevelButton;

        /// <summary>
        /// Binds the card to a battle unit so its user-activated ability can be shown and
        /// triggered. A null unit clears the binding. Otherwise the cooldown state is redrawn right
        /// away.
        /// </summary>
        public void SetActiveGameObject(RTSBattleObject bo)
        {
            if (bo == null)
            {
                UnitIdForUserActivatedAbility = -1;
                ActivatableAbility = null;
                return;
            }

            UnitIdForUserActivatedAbility = bo.InstanceID;
            ActivatableAbility = null;
            // Only the first ability that responds to a user-activated trigger is kept. If none
            // match, ActivatableAbility stays null.
            foreach (RTSAbility ability in bo.Abilities)
            {
                if (ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnUserActivatedAbility))
                {
                    ActivatableAbility = ability;
                    break;
                }
            }
            RefreshCooldownStates();
        }

        /// <summary>
        /// Acts only while an ability is bound: it hides the ready button and the darken overlay
        /// but keeps ActivatableAbility itself.
        /// </summary>
        private void HideActiveAbility()
        {
            if (ActivatableAbility != null)
            {
                if(AbilityReadyButton != null)
                {
                    AbilityReadyButton.gameObject.SetActive(false);
                }
                if (CardBackDarkenImage != null)
                {
                    CardBackDarkenImage.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Updates two separate pieces of battle UI. The first is the InUsePanel radial fill for
        /// the god power at PowerIndex. The second is the darken overlay and ready button for the
        /// bound unit's ability. Each fill is started at the fraction of cooldown still left and
        /// tweened to 0 over the seconds remaining.
        /// </summary>
        public void RefreshCooldownStates()
        {
            RTSBattleSim sim = EVVONEX.Anvil.Anvil.BattleSim;
            float powerCooldown = 0.0f;
            if (sim.mAttackingArmy.IsAbilityOnCooldown(PowerIndex, sim.CurrentGameTime))
            {
                RTSAbility ability = sim.mAttackingArmy.GetAbilityForIdx(PowerIndex, true);
                if (ability != null)
                {
                    // Mathf.Max against the starting 0 keeps the fraction from going negative.
                    // Example: 4 s left of a 10 s cooldown gives 0.4, and the fill tweens from 0.4
                    // to 0 over 4 s.
                    powerCooldown = Mathf.Max(powerCooldown, (float)(ability.ReadyTime - sim.CurrentGameTime).TotalSeconds / (float)ability.CooldownTimeSpan.TotalSeconds);

                    InUsePanel.SetActive(true);
                    LeanTween.value(InUsePanel.gameObject, (a) =>
                    {
                        InUsePanel.GetComponent<Image>().fillAmount = a;
                    }, powerCooldown, 0.0f, (float)(ability.ReadyTime - sim.CurrentGameTime).TotalSeconds);
                }
            }

            if (ActivatableAbility != null)
            {
                // The unit is looked up again by instance id on each refresh instead of being
                // held, so a unit that has left the instance table is noticed here.
                RTSBattleObject bo = sim.InstanceTable.GetUnitByInstanceID(UnitIdForUserActivatedAbility);
                if (bo != null)
                {
                    // Ready means the ability is off cooldown and the unit has no ability request
                    // queued (DesiredAbilityIndex -1). Only then is the overlay simply hidden.
                    if (ActivatableAbility.IsAbilityReady(bo, sim) && bo.CurrentAbilityUsage.DesiredAbilityIndex == -1)
                    {
                        if (CardBackDarkenImage != null)
                        {
                            CardBackDarkenImage.SetActive(false);
                        }
                    }
                    else if (CardBackDarkenImage != null)
                    {
                        // This branch runs only when the overlay image exists. It hides the power
                        // fill and the ready button while the overlay counts down.
                        InUsePanel.SetActive(false);
                        CardBackDarkenImage.SetActive(true);
                        AbilityReadyButton.gameObject.SetActive(false);
                        // The denominator adds the ability's active duration to its cooldown.
                        // Example: ReadyTime 6 s ahead, cooldown 10 s, duration 2 s gives from =
                        // 6/12 = 0.5, tweened to 0 over 6 s.
                        float from = (float)(ActivatableAbility.ReadyTime - sim.CurrentGameTime).TotalSeconds / ((float)ActivatableAbility.CooldownTimeSpan.TotalSeconds + ActivatableAbility.Proto.Duration.ToFloat());
                        float seconds = (float)(ActivatableAbility.ReadyTime - sim.CurrentGameTime).TotalSeconds;
                        LeanTween.value(CardBackDarkenImage.gameObject, (a) =>
                        {
                            CardBackDarkenImage.GetComponent<Image>().fillAmount = a;
                        }, from, 0.0f, seconds).setOnComplete(() =>
                        {
                            CardBackDarkenImage.gameObject.SetActive(false);
                            if (ActivatableAbility != null)
                            {
                                AbilityReadyButton.gameObject.SetActive(true);
                            }
                        });
                    }
                }
                else
                {
                    // Seems it's not safe to use this unit anymore (probably destroyed).
                    ActivatableAbility = null;
                    UnitIdForUserActivatedAbility = -1;
                }
            }
        }

        /// <summary>
        /// Resets the widget to an empty socket with no card. CardData is cleared and then
        /// mCardIndex is set to -1, so the lazy getter cannot bring the old instance back.
        /// </summary>
        public void Setup()
        {
            Socket.gameObject.SetActive(true);

            if (CardCategoryText != null)
            {
                CardCategoryText.gameObject.SetActive(false);
            }

			SocketLock.gameObject.SetActive (false);
            CastsLeft.gameObject.SetActive(false);
            CastsLeft.transform.parent.gameObject.SetActive(false);
            SocketLockHint.text = String.Empty;
            CardPanel.gameObject.SetActive(false);

            FriendRefreshCost.gameObject.SetActive(false);

            ShareCooldown.gameObject.SetActive(false);

			CardData = null;
			mCardIndex = -1;
        }

        /// <summary>
        /// Fills a battle god-power card from BattleCardData. The cost pip is turned on before the
        /// null check, so a null argument leaves the pip and cost visible with whatever text they
        /// had.
        /// </summary>
        public void SetupForGodPower(BattleCardData data)
        {
            ManaCostPip.SetActive(true);
            Cost.gameObject.SetActive(true);

            if (data != null)
            {
                int cost = data.Ability.ActivationCost;
                // An ActivationCost of -1 is shown as blank text instead of a number.
                Cost.text = cost == -1 ? string.Empty : cost.ToString();
            }
            else
            {
                return;
            }


            ProtoCard card = data.Card.CardProto;
            // Setup Item Icon
            if (card.UxId.Proto is ProtoCardUX)
            {
                Sprite itemIcon = UIManager.GetHackSpriteByName(((ProtoCardUX)card.UxId.Proto).Icon);
                ItemImage.sprite = itemIcon;
            }

            // Chooses which child of GodCardSelectedFX HighlightButton turns on. Only the two
            // listed god names set fxIndex; any other value leaves it as it was.
            switch (card.GodExclusiveTo)
            {
                case "zeus":
                    fxIndex = 0;
                    break;
                case "hades":
                    fxIndex = 1;
                    break;
            }
        }

        /// <summary>
        /// Convenience overload for an owned instance. It takes the proto from the instance, then
        /// hides the category text and records the mode again after the main Setup.
        /// </summary>
        public void Setup(RTSCardInstanceData card, Mode mode = Mode.Normal)
        {
            
            Setup(card.Proto, card, mode);

            if (CardCategoryText != null)
            {
                CardCategoryText.gameObject.SetActive(false);
            }

            CurrentMode = mode;
        }

        /// <summary>
        /// Main setup. It resets every element that other modes or earlier cards may have changed,
        /// fills the frame, rarity, level, stars and badges from either the owned instance or the
        /// proto alone, then chooses the cost display by card kind. SetMode runs last, so the
        /// mode's hiding wins over anything shown earlier.
        /// </summary>
        public void Setup(ProtoCard protoCard, RTSCardInstanceData cardData, Mode mode = Mode.Normal)
        {
            if (FriendName != null)
            {
                FriendName.text = String.Empty;
            }

            // In Normal mode without an instance, the card is treated as owned only when exactly
            // one instance of the proto exists. With zero or several, cardData stays null.
            if (mode == Mode.Normal && cardData == null)
            {
                List<RTSCardInstanceData> cards = EVVONEX.Anvil.Anvil.BuilderSim.CardManager.GetAllInstancesOfProtoID(protoCard.Id);
                if (cards.Count == 1)
                {
                    cardData = cards[0];
                }
            }

            SharedCard = RuntimeCardReference.Null;
            FadeImage.gameObject.SetActive(false);
            ItemImage.material = null;

            if (CardCategoryText != null)
            {
                CardCategoryText.gameObject.SetActive(false);
            }
            // Materials and colours are reset because other code can assign a greyscale material
            // or a tint to these images, and widgets can be reused for different cards.
            CardFrame.material = null;
            RarityBadge.material = null;

			this.ManaCostPip.GetComponent<Image> ().material = null;

            CardFrame.color = Color.white;
            RarityBadge.color = Color.white;
			this.ManaCostPip.GetComponent<Image> ().color = Color.white;
            Name.color = Color.white;
            Cost.color = Color.white;

            // Let's default to not being shared.
            SharedCard = RuntimeCardReference.Null;

            FavoritedImage.SetActive(false);

            CastsLeft.gameObject.SetActive(false);
            CastsLeft.transform.parent.gameObject.SetActive(false);
            AutolevelButton.SetActive(false);
            ShareBFID = -1;

            CardData = cardData;
            CardProto = protoCard;

            if (FriendRefreshCost != null)
            {
                FriendRefreshCost.gameObject.SetActive(false);
            }

            if (ShareCooldown != null)
            {
                ShareCooldown.gameObject.SetActive(false);
            }

            // The inventory index becomes mCardIndex so that later reads of CardData, and
            // ClickInfo, can find the instance again.
            if (cardData != null)
            {
				this.mCardIndex = cardData.mInventoryIdx;
				
			}
            else
            {
                this.mCardIndex = -1;
            }
            InUsePanel.SetActive(false);

            Name.gameObject.SetActive(false);

            CurrentMode = mode;

            if(InDeckImage != null)
            InDeckImage.SetActive(false);

            ProtoCardUX protoUX = protoCard.UxId.Proto as ProtoCardUX;

            ManaCostPip.SetActive(true);
            Cost.gameObject.SetActive(true);

            if (protoUX != null)
            {
                // One frame sprite goes to the main frame and both stack frames. It is also
                // remembered in NormalFrameSprite so Flip can restore the front after showing
                // FrameBackSprite.
                CardFrame3.sprite = CardFrame2.sprite = NormalFrameSprite = CardFrame.sprite = UIManager.GetHackSpriteByName(protoUX.CardFrameIcon);
            }

            if (CardProto.Rarity.IsNotNull)
            {
                RarityBadge.sprite = UIManager.GetHackSpriteByName(((ProtoCardRarity)CardProto.Rarity.Proto).BadgeIcon);
            }

            // Owned-card branch: favourite, shared and in-deck markers, stars and the level text
            // all come from the instance.
            if (cardData != null)
            {

                // Setup favorited image.
                FavoritedImage.SetActive(cardData.Favorited);
                if (SharedImage != null)
                {
                    // The shared marker appears only when this instance is the one the player has
                    // set as their shared card.
                    SharedImage.SetActive(cardData.mInventoryIdx == EVVONEX.Anvil.Anvil.BuilderSim.SharedCardIndex);
                }

                if (EVVONEX.Anvil.Anvil.BuilderSim.Army.BattleDeck.Contains(cardData.mInventoryIdx) && InDeckImage != null)
                {
                    InDeckImage.SetActive(true);
                }
                // An instance with an associated instance id also counts as in use and gets the
                // in-deck marker, even if it is not in the battle deck.
                if (cardData.mAssociatedInstanceId != -1 && InDeckImage != null)
                {
                    InDeckImage.SetActive(true);
                }


                if (ManaCostPip != null)
                {
                    ManaCostPip.gameObject.SetActive(true);
                }
                Cost.gameObject.SetActive(true);

                if (CardFrame != null)
                {
                    CardFrame.material = null;
                }

                if (StarsPanel != null)
                {
                    StarsPanel.gameObject.SetActive(true);
                    // SetStars with no arguments reads CardData.Stars, which was just set above.
                    SetStars();
                }

                // Setup Item Icon
                ItemImage.material = null;

                mAbility = cardData.GetAssociatedProtoAbility();

                // Setup Grayscales
                if (FadeImage != null)
                {
                    FadeImage.gameObject.SetActive(false);
                }




                // Update Level Text
                if (cardData.GetSublevel() != cardData.GetMaxSubLevel())
                {
                    Level.text = "LV " + cardData.GetSublevel();
                }
                else
                {
                    Level.text = "Max";
                }


                // In this branch, pinned god cards get no exclusive badge. In the unowned branch
                // below, every god-exclusive card gets one.
                if (protoCard.IsGodExclusive && !protoCard.IsPinnedGodCard)
                {
                    ProtoGod cardGod = RTSData.LoadedData.GetProtoObject<ProtoGod>(protoCard.GodExclusiveTo, false);
                    GodExclusiveBadge.sprite = UIManager.GetHackSpriteByName(cardGod.ExclusiveCardBadge);
                    GodExclusiveBadge.gameObject.SetActive(true);
                }
                else if (GodExclusiveBadge != null)
                {
                    GodExclusiveBadge.gameObject.SetActive(false);
                }

				// Stacked frames are for unowned proto views only, so they are hidden for a single
				// owned instance.
				CardFrame2.gameObject.SetActive(false);
				CardFrame3.gameObject.SetActive(false);
	        }
			else 
			{
				List<RTSCardInstanceData> cardInstances 
					= EVVONEX.Anvil.Anvil.BuilderSim.CardManager.GetAllInstancesOfProtoID (CardProto.Id);

				// The stack frames show how many copies of the proto are owned, except in the two
				// battle modes. Example: 2 copies shows only CardFrame2, and 3 or more shows both
				// CardFrame2 and CardFrame3.
				CardFrame3.gameObject.SetActive (mode != Mode.BattleReward && mode != Mode.Battle 
					&&  cardInstances != null && cardInstances.Count >= 3);

                CardFrame2.gameObject.SetActive(mode != Mode.BattleReward && mode != Mode.Battle
                    && cardInstances != null && cardInstances.Count >= 2);

				// mCardIndex is already -1 here, so clearing CardData keeps it empty instead of
				// triggering a reload.
				CardData = null;

                // When the proto unlocks above the player's current level, the level slot shows
                // the unlock level in green rich text instead.
                if (CardProto.PlayerLevelUnlockedAt > EVVONEX.Anvil.Anvil.BuilderSim.GetPlayerLevel())
                {
                    Level.text = "Unlocks at <color=green> Player Level " + CardProto.PlayerLevelUnlockedAt + "</color>";
                }
                else
                {
                    Level.text = string.Empty;
                }

                StarsPanel.gameObject.SetActive(false);

                if (protoCard.IsGodExclusive)
                {
                    ProtoGod cardGod = RTSData.LoadedData.GetProtoObject<ProtoGod>(protoCard.GodExclusiveTo, false);
                    GodExclusiveBadge.sprite = UIManager.GetHackSpriteByName(cardGod.ExclusiveCardBadge);
                    GodExclusiveBadge.gameObject.SetActive(true);
                }
                else
                {
                    GodExclusiveBadge.gameObject.SetActive(false);
                }
			}

            this.CardProto = protoCard;





            // The cost logic below uses the proto's level 1 ability; a null result means the card
            // has no ability and falls through to the tag checks.
            this.mAbility = this.CardProto.TryGetAbilityForLevel(1);

            // Cost source in order: the owned instance's ActivationCost, then the level 1 spell,
            // then the level 1 unit. A card that is none of these gets blank cost text.
            if (this.mAbility != null)
            {
                if (cardData != null)
                {
                    int cost = cardData.ActivationCost;
                    Cost.text = cost == -1 ? string.Empty : cost.ToString();
                }
                else if (CardProto.IsSpellCard)
                {
                    int cost = CardProto.TryGetSpellForLevel(1).ActivationCost;
                    Cost.text = cost == -1 ? string.Empty : cost.ToString();
                }
                else if (CardProto.IsUnitCard)
                {
                    int cost = CardProto.TryGetUnitForLevel(1).ActivationCost;
                    Cost.text = cost == -1 ? string.Empty : cost.ToString();
                }
                else
                {
                    Cost.text = string.Empty;
                }
            }
            else if (protoCard.TagBits[(int)ProtoCard.Tags.god] || protoCard.IsFakeCard)
            {
                Cost.text = string.Empty;
                ManaCostPip.SetActive(false);
                Cost.gameObject.SetActive(false);
            }
            else if (protoCard.TagBits[(int)ProtoCard.Tags.skin])
            {
                Cost.text = string.Empty;
                Name.gameObject.SetActive(true);
            }
            else if (protoCard.TagBits[(int)ProtoCard.Tags.fill])
            {
                Cost.text = string.Empty;
                Name.gameObject.SetActive(true);
                Cost.gameObject.SetActive(false);
                ManaCostPip.SetActive(false);
                FavoritedImage.SetActive(false);

                if (protoCard.IsStarUpMaterial)
                {
                    StarsPanel.gameObject.SetActive(true);
                    SetStars();
                }
                else
                {
                    StarsPanel.gameObject.SetActive(false);
                }
                Level.text = string.Empty;
            }

            // Checked after the chain above and not as part of it, so a disposable card hides cost
            // and level whatever branch ran before.
            if (protoCard.IsDisposable)
            {
                ManaCostPip.SetActive(false);
                Cost.gameObject.SetActive(false);

                if (protoCard.IsStarUpMaterial)
                {
                    StarsPanel.gameObject.SetActive(true);
                    // A fixed star count is passed explicitly because the card may have no
                    // CardData, and SetStars() without arguments returns early in that case.
                    if (protoCard.MinStars == protoCard.MaxStars)
                    {
                        SetStars(protoCard.MinStars);
                    }
                    else
                    {
                        SetStars();
                    }
                }
                else
                {
                    StarsPanel.gameObject.SetActive(false);
                }
                Level.text = string.Empty;
            }

            if (protoCard.UxId.Proto is ProtoCardUX)
            {
                Sprite itemIcon = UIManager.GetHackSpriteByName(((ProtoCardUX)protoCard.UxId.Proto).Icon);
                ItemImage.sprite = itemIcon;
                // FriendlyName fills the name label, which many of the paths above keep hidden.
                Name.text = protoCard.UxId.Proto is ProtoCardUX ? ((ProtoCardUX)protoCard.UxId.Proto).FriendlyName : null;
            }
            // The GameObject and frame are renamed after the proto name.
            this.name = CardProto.Name + "_card";
            CardFrame.name = CardProto.Name;
            CastsLeft.text = string.Empty;

            if (AbilityReadyButton != null)
            {
                AbilityReadyButton.gameObject.SetActive(false);
            }

            SetMode(mode);

            BFQuestUIElement quest = GetComponent<BFQuestUIElement>();
            if (quest != null)
            {
                quest.HideIfNeeded();
            }

            // The socket image is hidden and the card panel shown last, so a widget that was an
            // empty socket now shows the card.
            if (Socket != null)
            {
                Socket.gameObject.SetActive(false);
            }

            if (CardPanel != null)
            {
                CardPanel.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Fills the widget from a RuntimeCardReference without an owned instance. Stars, sublevel
        /// and ability level come from the reference, and the cost from the proto's level 1 spell
        /// or unit. mCardIndex is set to -1, so the lazy CardData getter will not fetch an
        /// instance.
        /// </summary>
        public void SetupForInfo(ProtoCard protoCard, RuntimeCardReference cardRef)
        {
            if (FriendName != null)
            {
                FriendName.SetText(string.Empty);
            }

            SharedCard = RuntimeCardReference.Null;

            ShareBFID = -1;
            CardProto = protoCard;
            CardReference = cardRef;
            this.mCardIndex = -1;
            InUsePanel.SetActive(false);

            Name.gameObject.SetActive(false);
            AutolevelButton.SetActive(false);

            FavoritedImage.SetActive(false);

            if (CardCategoryText != null)
            {
                CardCategoryText.gameObject.SetActive(false);
                CardCategoryText.text = string.Empty;
                // The mode is reset to Normal only when the category text exists, alongside hiding
                // it.
                CurrentMode = Mode.Normal;
            }

            CastsLeft.transform.parent.gameObject.SetActive(false);
            FriendRefreshCost.gameObject.SetActive(false);
            ShareCooldown.gameObject.SetActive(false);

			FadeImage.gameObject.SetActive(false);
            if(InDeckImage != null)
            InDeckImage.SetActive(false);

            ProtoCardUX protoUX = protoCard.UxId.Proto as ProtoCardUX;
            if (protoUX != null)
            {
                CardFrame3.sprite = CardFrame2.sprite = NormalFrameSprite = CardFrame.sprite = UIManager.GetHackSpriteByName(protoUX.CardFrameIcon);
            }
            if (CardProto.Rarity.IsNotNull)
            {
                RarityBadge.sprite = UIManager.GetHackSpriteByName(((ProtoCardRarity)CardProto.Rarity.Proto).BadgeIcon);
            }

            // Unlike Setup, the ability is looked up at the reference's star level instead of
            // level 1.
            mAbility = protoCard.TryGetAbilityForLevel(cardRef.Stars);

            ProtoStarLevel starLevel = RTSData.ProtoGlobals.GetStarLevel(cardRef.Stars);
            SetStars(cardRef.Stars);
            // The maximum sublevel defaults to the star level's value; a unit proto overrides it,
            // and a spell proto, checked second, overrides again.
            int maxSubLevel = starLevel.MaxSublevel;
            if (cardRef.ProtoUnit != null)
            {
                maxSubLevel = cardRef.ProtoUnit.MaxSubLevel;
            }

            if (cardRef.ProtoSpell != null)
            {
                maxSubLevel = cardRef.ProtoSpell.MaxSubLevel;
            }

            if (cardRef.Sublevel == maxSubLevel)
            {
                Level.text = "Max";
            }
            else
            {
                Level.text = "LV " + cardRef.Sublevel;
            }
            if (protoCard.IsGodExclusive)
            {
                ProtoGod cardGod = RTSData.LoadedData.GetProtoObject<ProtoGod>(protoCard.GodExclusiveTo, false);
                GodExclusiveBadge.sprite = UIManager.GetHackSpriteByName(cardGod.ExclusiveCardBadge);
                GodExclusiveBadge.gameObject.SetActive(true);
            }
            else
            {
                GodExclusiveBadge.gameObject.SetActive(false);
            }
            
            // The cost shown is always the level 1 spell or unit cost, whatever the reference's
            // level. A card that is neither hides the cost text but keeps the pip.
            if (mAbility != null)
            {
                if (CardProto.IsSpellCard)
                {
                    int cost = CardProto.TryGetSpellForLevel(1).ActivationCost;
                    Cost.text = cost == -1 ? string.Empty : cost.ToString();
                }
                else if (CardProto.IsUnitCard)
                {
                    int cost = CardProto.TryGetUnitForLevel(1).ActivationCost;
                    Cost.text = cost == -1 ? string.Empty : cost.ToString();
                }
                else
                {
                    Cost.text = string.Empty;
                    Cost.gameObject.SetActive(false);
                }
            }
            else if (protoCard.TagBits[(int)ProtoCard.Tags.god])
            {
                Cost.text = string.Empty;
                ManaCostPip.SetActive(false);
                Cost.gameObject.SetActive(false);
            }
            else if (protoCard.TagBits[(int)ProtoCard.Tags.skin])
            {
                Cost.text = string.Empty;
                Name.gameObject.SetActive(true);
                Level.text = string.Empty;
                Cost.text = string.Empty;
                ManaCostPip.SetActive(false);
                Cost.gameObject.SetActive(false);
            }
            else if (protoCard.TagBits[(int)ProtoCard.Tags.fill])
            {
                Level.text = string.Empty;
                Cost.text = string.Empty;
                ManaCostPip.SetActive(false);
                Cost.gameObject.SetActive(false);
            }

            // Applied after the tag chain, so disposable cards lose their level and cost even if a
            // branch above set them.
            if (protoCard.IsDisposable)
            {
                Level.text = string.Empty;
                Cost.text = string.Empty;
                ManaCostPip.SetActive(false);
                Cost.gameObject.SetActive(false);
            }

            if (protoCard.UxId.Proto is ProtoCardUX)
            {
                Sprite itemIcon = UIManager.GetHackSpriteByName(((ProtoCardUX)protoCard.UxId.Proto).Icon);
                ItemImage.sprite = itemIcon;
                Name.text = ((ProtoCardUX)protoCard.UxId.Proto).FriendlyName;
            }
            // Info cards always show the name label, after all the branches above have run.
            Name.gameObject.SetActive(true);
            this.name = CardProto.Name + "_card";
        }

        /// <summary>
        /// Opens the quick-level dialog for the owned card, but only when the player has at least
        /// one usable XP card; otherwise it shows a message box. Cards with no CardData or already
        /// at maximum sublevel do nothing.
        /// </summary>
        public void AutolevelClicked()
        {
            // Can't autolevel a card that's already maxed.
            if(CardData == null || CardData.GetSublevel() == CardData.GetMaxSubLevel())
            {
                return;
            }

            List<RTSCardInstanceData> list = new List<RTSCardInstanceData>();
            list = EVVONEX.Anvil.Anvil.BuilderSim.CardManager.GetUnlockedCardsWithTag(ProtoCard.Tags.xp, list);
            // Walks backwards so RemoveAt does not shift elements that have not been checked yet.
            // Star-up materials and cards worth no XP are not counted as XP sources.
            for(int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Proto.IsStarUpMaterial || list[i].Proto.mXPValue <= 0)
                {
                    list.RemoveAt(i);
                    continue;
                }
            }
                
            
            if (list.Count > 0)
            {
                UIManager.Instance.PushDialog<QuickLevelDialog>(CardData);
            }
            else
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "No XP Cards", "Can't autolevel as you have no XP cards, battle to find more!");
            }
        }

        /// <summary>
        /// Shows a friend's card. The info setup runs first, then the widget is marked as shared
        /// and its reuse state is read from SharedCardUsageList by BFID. When the card is not
        /// ready, the cooldown runs 24 hours from first use and the refresh cost scales with the
        /// number of uses, for example a reuse cost of 10 after 2 uses gives 20. If the 24 hours
        /// have passed but Ready is still false, both labels stay hidden.
        /// </summary>
        public void SetupForShared(RuntimeCardReference cardRef, long BFID)
        {
            CardPanel.gameObject.SetActive(true);

            SetupForInfo(cardRef.CardProto, cardRef);
            // CardData is cleared so the widget cannot act on an owned instance; mCardIndex was
            // already set to -1 by SetupForInfo.
            CardData = null;
            SharedCard = cardRef;
            ShareBFID = BFID;
            Name.gameObject.SetActive(false);

            RTSBuilderSim.SharedCardUsageData usageData;
            if (EVVONEX.Anvil.Anvil.BuilderSim.SharedCardUsageList.TryGetValue(BFID, out usageData))
            {
                if (usageData.Ready)
                {
                    FriendRefreshCost.gameObject.SetActive(false);
                    ShareCooldown.gameObject.SetActive(false);
                }
                else
                {
                    TimeSpan cooldown = usageData.FirstUseTimestamp + TimeSpan.FromHours(24) - EVVONEX.Anvil.Anvil.BuilderSim.Now;
                    if (cooldown > TimeSpan.Zero)
                    {
                        ShareCooldown.text = UIHelpers.SecondsToTimeString((int)cooldown.TotalSeconds);
                        FriendRefreshCost.Setup(RTSResource.FriendCardReuse, RTSData.ProtoGlobals.ReuseFriendCardCost * usageData.NumUses);
                        ShareCooldown.gameObject.SetActive(true);
                        FriendRefreshCost.gameObject.SetActive(true);
                    }
                }
            }

			// The friend's name arrives asynchronously. The callback checks, using Unity's
			// overloaded null test for destroyed objects, that the widget still exists, that info
			// came back, and that the card is still shared, since a later Setup resets SharedCard
			// to Null.
			PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(
				new List<long>() {BFID}, (List<UserInfo> info) =>
				{
					// There's gotta be a better way to be sure something is alive
					if (this == null || gameObject == null || FriendName == null || FriendName.gameObject == null || 
						(info == null || info.Count < 1 || SharedCard.IsNull))
					{
                        return;
					}

					FriendName.text = info[0].Name + "'s";
					FriendName.gameObject.SetActive(true);
				});
        }

        /// <summary>
        /// Draws the star row. Child 0 is the first star and its fill is always on. Children 1 and
        /// up are the other slots, each with child 0 as its filled image. The first deltaFromMax
        /// slots are hidden and the row is re-centred with padding. Example: 6 children, MaxStars
        /// 3, stars 2 gives delta 3, so children 1 to 3 are hidden, child 4 is filled (2 &gt; 1)
        /// and child 5 is empty (2 &gt; 2 is false).
        /// </summary>
        public void SetStars(int? stars = null, int potentialStars = 0)
        {
            if (CardData == null && !stars.HasValue)
            {
                return;
            }
            // An explicit star count wins over CardData.Stars, and a potentialStars above 0
            // overrides both.
            stars = stars.HasValue ? stars.Value : CardData.Stars;
            if (potentialStars > 0)
            {
                stars = potentialStars;
            }

            // Pinned god cards keep their star row as it is.
            if(CardData != null && CardData.Proto.IsPinnedGodCard)
            {
                return;
            }

            int deltaFromMax = 0;
            if (CardProto != null)
            {
                deltaFromMax = StarsPanel.childCount - CardProto.MaxStars;
            }
            StarsPanel.GetChild(0).GetChild(0).gameObject.SetActive(true);

            // This could potentially fail if our code tries to access this while the screen is shitting itself so let's be safe!
            if (starWidth == 0f)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(StarsPanel.GetComponent<RectTransform>());
                starWidth = StarsPanel.GetChild(1).GetComponent<RectTransform>().rect.width;
            }

            // Are we STILL doing that shit again?
            if (starWidth == 0)
            {
                // The retry calls SetStars() without arguments, so it shows CardData.Stars;
                // explicit counts are not carried over, and the retry is skipped when CardData or
                // CardProto is gone.
                LeanTween.delayedCall(Time.deltaTime, () => // call it next frame instead
                {
                    // SCRAM!
                    if(this == null ||
                        transform == null ||
                        StarsPanel == null ||
                        CardData == null ||
                        CardProto == null)
                    {
                        return;
                    }

                    SetStars();
                });
                return;
            }

            for (int i = 1; i < StarsPanel.childCount; i++)
            {
                Transform star = StarsPanel.GetChild(i);
                if (CardProto != null && i <= deltaFromMax)
                {
                    star.gameObject.SetActive(false);
                    continue;
                }

                star.gameObject.SetActive(true);
                star.GetChild(0).gameObject.SetActive(stars > i - deltaFromMax);
            }

            HorizontalLayoutGroup layout = StarsPanel.GetComponent<HorizontalLayoutGroup>();
            // Half of the hidden slots' width goes on each side. Example: starWidth 20 and delta 3
            // gives 30 pixels of left and right padding.
            layout.padding.left = (int)((starWidth * deltaFromMax) / 2f);
            layout.padding.right = (int)((starWidth * deltaFromMax) / 2f);
        }

        /// <summary>
        /// Long-press action. For an owned card it opens the collection dialog in Info mode, or
        /// selects the card in the one already on top. It also sets mLongTapClicked so the release
        /// click is ignored. It does nothing while a chest reward dialog is on top.
        /// </summary>
        private void ClickInfo()
        {
            if (UIManager.Instance.IsDialogOnTop<ChestRewardDialog>())
            {
                return;
            }

            if (mCardIndex != -1 && CardData != null)
            {
                CardCollectionDialog dialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
                if (dialog == null)
                {
                    CardCollectionDialog.SetupData setupData = new CardCollectionDialog.SetupData();
                    setupData.Card = CardData;
                    setupData.Mode = CardCollectionDialog.Mode.Info;

                    UIManager.Instance.PushDialog<CardCollectionDialog>(setupData);
                }
                else
                {
                    dialog.SelectCard(CardData, false);
                }

                mLongTapClicked = true;
            }
        }

        /// <summary>
        /// Click precedence: first a click swallowed after a long press, then a custom
        /// ClickCallback, then the reward or shop dialog on top (a chest reward is marked done),
        /// then the collection dialog on top for an owned card, and last the generic routing to any
        /// collection dialog and the placement overlay.
        /// </summary>
        public void ClickCard()
        {
            if (mLongTapClicked)
            {
                mLongTapClicked = false;
                return;
            }

            if (this.ClickCallback != null)
            {
                this.ClickCallback();
                return;
            }

            if (UIManager.Instance.IsDialogOnTop<ChestRewardDialog>() || UIManager.Instance.IsDialogOnTop<ShopDialog>())
            {
                if (UIManager.Instance.IsDialogOnTop<ChestRewardDialog>())
                {
                    UIManager.Instance.GetTopDialog<ChestRewardDialog>().DoneWithRewards = true;
                }
            }
            else if (CardData != null && UIManager.Instance.IsDialogOnTop<CardCollectionDialog>())
            {
                if (UIManager.Instance.IsDialogOnTop<CardCollectionDialog>())
                {
                    UIManager.Instance.GetTopDialog<CardCollectionDialog>().ClickCard(this);
                }
            }
            else
            {
                CardCollectionDialog dialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
                if (dialog != null)
                {
                    // Empty socket widgets are passed to the collection dialog only when they hold
                    // a shared card or are the edit deck's shared slot.
                    if (CurrentMode != Mode.SocketOnly || SharedCard.IsNotNull || dialog.EditDeck.SharedCard == this)
                    {
						dialog.ClickCard (this);
                    }
                }

                if (UIManager.Instance.IsDialogOnTop<PlaceCardOverlay>())
                {
                    UIManager.Instance.GetTopDialog<PlaceCardOverlay>().OnClickCard(this);
                }

                if(!EVVONEX.Anvil.Anvil.BuilderMode)
                {
                    // The click sound plays only outside builder mode.
                    BFAudioManager.PlaySound("ui_button_card");
                }
            }
        }

        /// <summary>
        /// Asks the battle sim to fire the bound unit's ability instead of changing state here.
        /// Replays, missing units and abilities still on cooldown are ignored.
        /// </summary>
        public void OnClickActivatedAbility()
        {
            if (ActivatableAbility == null)
            {
                return;
            }
            RTSBattleSim sim = EVVONEX.Anvil.Anvil.BattleSim;

            if (sim.IsReplay)
            {
                return;
            }

            RTSBattleObject bo = sim.InstanceTable.GetUnitByInstanceID(UnitIdForUserActivatedAbility);
            if (bo != null && !ActivatableAbility.IsAbilityOnCooldown(sim.CurrentGameTime))
            {
                RTSEffectArgs effArgs = RTSEffectArgs.Empty;
                effArgs.SourceId = bo.InstanceID;
                effArgs.SourceAbilityHandle = ActivatableAbility.Handle;
                sim.SimCommandInvokeUserActivatedAbility(effArgs);
            }
        }

        /// <summary>
        /// Rebuilds the widget from its current proto and data. Setup is called without a mode, so
        /// the card comes back in Mode.Normal whatever CurrentMode was. Under the placement
        /// overlay, an instance tied to a placed unit shows the in-use panel.
        /// </summary>
        public void RefreshData()
        {
            if (CardProto != null || CardData != null)
            {
                Setup(CardProto, CardData);
                if (UIManager.Instance.IsDialogOnTop<PlaceCardOverlay>() && CardData != null && CardData.mAssociatedInstanceId != -1)
                {
                    InUsePanel.SetActive(true);
                }
            }
        }

        /**
         * Toggle the selected status.
         * @param   selected    True to show the "selected" status.
         */
        public void SetSelected(bool selected)
        {
            if (CheckImage != null)
            {
                CheckImage.SetActive(selected);
            }
        }

        /**
         * Toggle the darkened status.
         * @param   darkened    True to show the darkened status
         */
        public void SetDarkened(bool darkened)
        {
            if (FadeImage != null)
            {
                FadeImage.gameObject.SetActive(darkened);
            }
        }

        /**
         * Toggle the glowing status.
         * @param   glowing     True to turn on the gold glow
         * @param   color       Color of the glow
         * @param   showAutoLevel   Whether to show the auto level button
         */
        public void SetGlowing(bool glowing, Color? color = null, bool showAutoLevel = false)
        {
            // The glow object is always turned on. glowing only chooses between SelectedGlow and
            // ShadowColor unless an explicit colour is given.
            CardGlow.gameObject.SetActive(true);
            if (color.HasValue)
            {
                CardGlow.color = color.Value;
            }
            else
            {
                CardGlow.color = glowing ? SelectedGlow : ShadowColor;
            }

            // The autolevel button is allowed only for an owned card below its maximum sublevel,
            // and only while glowing.
            if (CardData == null || 
                CardData.GetMaxSubLevel() == CardData.GetSublevel())
            {
                showAutoLevel = false;
            }
            AutolevelButton.SetActive(glowing && showAutoLevel);  
        }

        /// <summary>
        /// Highlight state. The base width and position record the resting layout so repeated
        /// on/off calls always return to the same place; the tween ids let a new call cancel the
        /// old motion.
        /// </summary>
        private bool _isHighlighted = false;
        public float widthIncrease = 80f;
        public float goUpAmount = 40f;
        private int _highlightTweenId;
        private int _goUpTween = -1;
        private int _glowTween = -1;
        private float? _highlightBaseWidth;
        private Vector2? _highlightBasePosition;
        /// <summary>
        /// Raises and widens the card when highlighted and returns it to rest otherwise, tweening
        /// both over 0.25 s. Repeated calls with the same value do nothing.
        /// </summary>
        public void HighlightButton(bool on)
        {
            if(_isHighlighted == on)
            {
                return;
            }

            // The resting width and position are taken when the card rises from rest, so an off
            // during the rise goes back to rest rather than below it.
            if (on && (!_highlightBaseWidth.HasValue || !LeanTween.isTweening(_highlightTweenId)))
            {
                _highlightBaseWidth = GetComponent<LayoutElement>().preferredWidth;
                _highlightBasePosition = CardPanel.GetComponent<RectTransform>().anchoredPosition;
            }

            // Running width, lift and glow tweens are cancelled so the new tweens start from
            // wherever the card is now.
            LeanTween.cancel(gameObject, _highlightTweenId);

            GameObject go = CardPanel.gameObject.gameObject;
            LeanTween.cancel(go, _goUpTween);
            LeanTween.cancel(go, _glowTween);

            var layoutElement = GetComponent<LayoutElement>();

            float startWidth = layoutElement.preferredWidth;
            float offset = widthIncrease;

            // The width goes up from the resting width when on, and back to it when off.
            float endWidth = on ? _highlightBaseWidth.Value + offset : _highlightBaseWidth.Value;

            float scaleUpAmount = goUpAmount;

            RectTransform rectTrans = go.transform.GetComponent<RectTransform>();
            // The target position is found by moving the panel to its resting spot, lifting it
            // goUpAmount along its own up axis when turning on, reading the result, and putting
            // the panel back before tweening.
            Vector2 initial = rectTrans.anchoredPosition;
            rectTrans.anchoredPosition = _highlightBasePosition.Value;
            if (on)
                go.transform.Translate(new Vector3(0f, scaleUpAmount, 0f), go.transform);

            Vector2 end = rectTrans.anchoredPosition;
            rectTrans.anchoredPosition = initial;

            // Example: resting width 200 and widthIncrease 80 tween the LayoutElement toward 280
            // when on and back to 200 when off.
            _highlightTweenId = LeanTween.value(gameObject, (float a) =>
            {
                layoutElement.preferredWidth = a;
            }, startWidth, endWidth, 0.25f).setEase(LeanTweenType.easeOutQuart).id;

            _goUpTween = LeanTween.value(go, (Vector2 a) =>
            {
                rectTrans.anchoredPosition = a;
            }, initial, end, 0.25f).setEase(LeanTweenType.easeOutQuart).id;

            CardGlow.gameObject.SetActive(on);
            // SetGlowing with showAutoLevel false also hides the autolevel button while
            // highlighted.
            SetGlowing(on, null, false);

            _isHighlighted = on;

            if (GodCard)
            {
                
                // God cards also switch their selected effect, picking the child chosen by fxIndex
                // in SetupForGodPower.
                GodCardSelectedFX.transform.GetChild(fxIndex).gameObject.SetActive(on);

            }
        }

        private bool _isBumped = false;
        private Vector3 _bumpAmount = new Vector3(0.1f, 0.1f, 0.1f);
        private int _bumpTweenId;
        private Vector3? _originalScale = null;
        /// <summary>
        /// Scales the card panel by 0.1 on each axis over 0.25 s. The resting scale is captured on
        /// the first call and reused. Example with a resting scale of 1: up tweens 1 to 1.1 with an
        /// overshoot ease, and down tweens 0.9 to 1.0.
        /// </summary>
        public void Bump(bool up)
        {
            if (_isBumped == up)
            {
                return;
            }
            RectTransform rectTransform = CardPanel.GetComponent<RectTransform>();
            if(_originalScale == null)
            {
                _originalScale = rectTransform.localScale;
            }

            var bumpAmount = _bumpAmount;
            Vector3? endScale = up ? _originalScale + bumpAmount : _originalScale - bumpAmount;
            // Cancelling the previous bump keeps two scale tweens from fighting over the same
            // transform.
            LeanTween.cancel(gameObject, _bumpTweenId);
            if (up)
            {
                _bumpTweenId = LeanTween.value(gameObject, (Vector3 a) =>
                {
                    rectTransform.localScale = a;
                }, _originalScale.Value, endScale.Value, 0.25f).setEase(up ? LeanTweenType.easeOutBack : LeanTweenType.easeOutQuart).id;
            }
            else
            {
                _bumpTweenId = LeanTween.value(gameObject, (Vector3 a) =>
                {
                    rectTransform.localScale = a;
                }, endScale.Value, _originalScale.Value, 0.25f).setEase(up ? LeanTweenType.easeOutBack : LeanTweenType.easeOutQuart).id;
            }
            _isBumped = up;
        }

        /// <summary>
        /// Quick pop: scales up by 0.2 in 0.09 s, then eases back to the resting scale in 0.25 s.
        /// The panel is made active from inside the tween, after the delay, so a hidden card
        /// appears together with its pop. It shares _originalScale with Bump.
        /// </summary>
        public void Pop(float delay = 0f)
        {
            RectTransform rectTransform = CardPanel.GetComponent<RectTransform>();
            if (_originalScale == null)
            {
                _originalScale = rectTransform.localScale;
            }
            var bumpAmount = new Vector3(0.2f, 0.2f, 0.2f);
            Vector3? endScale = _originalScale + bumpAmount;

            LeanTween.value(gameObject, (Vector3 a) =>
            {
                if (!CardPanel.gameObject.activeInHierarchy)
                    CardPanel.gameObject.SetActive(true);
                rectTransform.localScale = a;
            }, _originalScale.Value, endScale.Value, 0.09f).setDelay(delay).setOnComplete(() => 
                     LeanTween.value(gameObject, (Vector3 a) =>
                     {
                         rectTransform.localScale = a;
                     }, endScale.Value, _originalScale.Value, 0.25f).setEase(LeanTweenType.easeOutBack));
        }

        private bool _flipped = false;
        /// <summary>
        /// Turns the card face by rotating it about y to 90 degrees over 0.25 s. At that edge it
        /// swaps the face contents and the frame sprite, then eases on to 180 (back) or 0 (front)
        /// over 0.3 s. The back face shows the ready button when an ability is bound and the darken
        /// image otherwise.
        /// </summary>
        public void Flip(bool flipped)
        {
            if (_flipped == flipped)
            {
                return;
            }

            FlippinPanel.transform.localEulerAngles = new Vector3(FlippinPanel.transform.localEulerAngles.x, FlippinPanel.transform.localEulerAngles.y, 0f);
            LeanTween.value(FlippinPanel, (float a) =>
            {
                FlippinPanel.transform.localEulerAngles = new Vector3(0, a, 0f);
            }, 0, 90f, 0.25f).setOnComplete(() =>
            {
                ManaCostPip.gameObject.SetActive(!flipped);
                CastsLeft.gameObject.SetActive(!flipped);
                Cost.gameObject.SetActive(!flipped);
                // The casts-left badge comes back on the front only when it has text.
                if (!string.IsNullOrEmpty(CastsLeft.text))
                {
                    CastsLeft.transform.parent.gameObject.SetActive(!flipped);
                }
                AbilityReadyButton.gameObject.SetActive(flipped && ActivatableAbility != null);
                CardBackDarkenImage.gameObject.SetActive(flipped && ActivatableAbility == null);
                RarityBadge.gameObject.SetActive(!flipped);
                if (CardProto.IsGodExclusive)
                {
                    GodExclusiveBadge.gameObject.SetActive(!flipped);
                }
                Image img = CardFrame.GetComponent<Image>();

                img.sprite = flipped ? FrameBackSprite : NormalFrameSprite;
                float start = FlippinPanel.transform.localEulerAngles.y;
                LeanTween.value(FlippinPanel, (float a) =>
                {
                    FlippinPanel.transform.localEulerAngles = new Vector3(0, a, 0f);
                }, start, flipped ? 180f : 0f, 0.3f).setEase(LeanTweenType.easeOutBack);
            });

            // Turning to the front unbinds the unit and hides the ability UI at once, before the
            // animation ends.
            if (!flipped)
            {
                UnitIdForUserActivatedAbility = -1;
                HideActiveAbility();
            }

            _flipped = flipped;
        }

        /// <summary>
        /// Records the mode and hides the elements that do not apply to it. Normal and any value
        /// not listed change nothing else.
        /// </summary>
        public void SetMode(Mode mode)
        {
            CurrentMode = mode;
            // Set specific mode
            switch (mode)
            {
                default:
                    break;
                case Mode.NoInfo:
                    CheckImage.SetActive(false);
                    FavoritedImage.SetActive(false);
                    InDeckImage.SetActive(false);
					GodExclusiveBadge.gameObject.SetActive (false);
                    StarsPanel.gameObject.SetActive(false);
                    break;
                case Mode.SocketOnly:
                    CheckImage.SetActive(false);
                    FavoritedImage.SetActive(false);
                    InDeckImage.SetActive(false);
					GodExclusiveBadge.gameObject.SetActive (false);
                    StarsPanel.gameObject.SetActive(false);
                    CardPanel.gameObject.SetActive(false);
					SocketLock.gameObject.SetActive (false);
                    Socket.gameObject.SetActive(true);
                    // The index is cleared before CardData so the lazy getter cannot reload the
                    // instance.
                    mCardIndex = -1;
                    Cost.gameObject.SetActive(false);
                    Name.gameObject.SetActive(false);
                    Level.gameObject.SetActive(false);
					CardData = null;
                    break;
                case Mode.LowInfo:
                    CheckImage.SetActive(false);
                    FavoritedImage.SetActive(false);
                    InDeckImage.SetActive(false);
					GodExclusiveBadge.gameObject.SetActive (false);
                    break;
                case Mode.BattleReward:
                    CheckImage.SetActive(false);
                    FavoritedImage.SetActive(false);
                    InDeckImage.SetActive(false);
					GodExclusiveBadge.gameObject.SetActive (false);
					CardFrame.material = null;
					ItemImage.material = null;
					FadeImage.gameObject.SetActive (false);
                    break;
                case Mode.Battle:
                    CheckImage.SetActive(false);
                    FavoritedImage.SetActive(false);
                    InDeckImage.SetActive(false);
					GodExclusiveBadge.gameObject.SetActive (false);
                    SharedImage.SetActive(false);
                    StarsPanel.gameObject.SetActive(false);
                    Level.gameObject.SetActive(false);

                    // Battle cards clip with a mask shaped like the item sprite instead of the
                    // rectangular mask used elsewhere.
                    BattleMaskImage.sprite = ItemImage.sprite;
                    BattleMaskImage.enabled = true;
                    NonBattleMask.enabled = false;
                    BattleMask.enabled = true;
                    break;
                case Mode.FavoriteCategory:
                    CheckImage.SetActive(false);
                    FavoritedImage.SetActive(false);
                    InDeckImage.SetActive(false);
					GodExclusiveBadge.gameObject.SetActive (false);
                    StarsPanel.gameObject.SetActive(false);

                    if (CardCategoryText != null)
                    {
                        CardCategoryText.gameObject.SetActive(true);
                        CardCategoryText.text = "Favorites";
                    }
                    // Category tiles drop the proto and instance, so later clicks and refreshes
                    // treat the widget as having no card.
                    CardProto = null;
                    CardData = null;
                    Name.text = string.Empty;
                    FriendName.text = string.Empty;
                    Level.text = string.Empty;
                    Cost.text = string.Empty;
                    ManaCostPip.SetActive(false);
                    CastsLeft.transform.parent.gameObject.SetActive(false);
                    RarityBadge.gameObject.SetActive(false);
                    break;
                case Mode.BestCategory:
                    CheckImage.SetActive(false);
                    FavoritedImage.SetActive(false);
                    InDeckImage.SetActive(false);
					GodExclusiveBadge.gameObject.SetActive (false);
                    StarsPanel.gameObject.SetActive(false);

                    if (CardCategoryText != null)
                    {
                        CardCategoryText.gameObject.SetActive(true);
                        CardCategoryText.text = "Best";
                    }
                    CardProto = null;
                    CardData = null;
                    Name.text = string.Empty;
                    FriendName.text = string.Empty;
                    Level.text = string.Empty;
                    Cost.text = string.Empty;
                    ManaCostPip.SetActive(false);
                    RarityBadge.gameObject.SetActive(false);
                    CastsLeft.transform.parent.gameObject.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Each new press clears the long-tap flag and starts the hold timer that Update reads.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            mLongTapClicked = false;
            PointerDown = true;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            PointerDown = false;
            // Releasing resets the timer, so a press shorter than the thresholds in Update starts
            // neither a drag nor the info view.
            timePointerDown = 0f;
        }

        GameObject _draggingCard = null;
        ScrollRect _draggingScrollView = null;
        /// <summary>
        /// Turns a held press into an action. With drag-and-drop on, 0.15 s starts a drag.
        /// Otherwise 0.33 s opens the info view. Presses are cancelled outright until the
        /// first-time user flow is complete.
        /// </summary>
        private void Update()
		{
            if(PointerDown)
            {
                if (!EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete)
                {
                    PointerDown = false;
                    return;
                }

                timePointerDown += Time.deltaTime;
                if(UIManager.Instance.DragAndDrop)
                {
                    // _draggingCard being null allows one drag per press. If StartDrag refuses, it
                    // is tried again on each frame while the pointer stays down.
                    if (timePointerDown >= 0.15f && _draggingCard == null)
                    {
                        StartDrag();
                    }
                }
                else
                if (timePointerDown >= 0.33f)
                {
                    // Without drag-and-drop, holding past 0.33 s opens the card info, ends the
                    // press and resets the timer.
                    timePointerDown = 0f;
                    PointerDown = false;
                    ClickInfo();
                }
            }
		}

        /// <summary>
        /// Registers this card as a drop target with the nearest parent DialogBase; hovering a
        /// dragged card over it turns the glow on and off. Without a parent dialog nothing is
        /// registered.
        /// </summary>
        public void RegisterDropTarget(Action<GameObject> dropCallback)
        {
            DialogBase dialog = GetComponentInParent<DialogBase>();
            if(dialog != null)
            {
                dialog.RegisterDropTarget(gameObject, dropCallback, DragEntered, DragExited);
            }
        }

        void DragEntered()
        {
            SetGlowing(true);
        }

        void DragExited()
        {
            SetGlowing(false);
        }

        /// <summary>
        /// Starts a drag from an owned card. It spawns a copy from Prefab under the tooltip's
        /// parent, as the last sibling so it draws on top, and hands it to the dialog. The parent
        /// scroll view is disabled so the drag does not scroll it. The copy is set up from the same
        /// instance and bumped, and the original panel is hidden until EndDrag.
        /// </summary>
        void StartDrag()
        {
            DialogBase dialog = GetComponentInParent<DialogBase>();
            if(dialog == null || dialog.IsDragging || CardData == null)
            {
                return;
            }

            _draggingCard = GameObject.Instantiate(Prefab);
            _draggingCard.transform.SetParent(UIManager.Instance.Tooltip.transform.parent);
            _draggingCard.transform.SetAsLastSibling();
            _draggingCard.transform.localScale = transform.localScale;

            _draggingScrollView = GetComponentInParent<ScrollRect>();
            if(_draggingScrollView != null)
            {
                _draggingScrollView.enabled = false;
            }

            dialog.StartDrag(_draggingCard, EndDrag);

            PlayableCard card = _draggingCard.GetComponent<PlayableCard>();
            card.Setup(CardData.Proto, CardData);
            card.Bump(true);
            CardPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Called back by the dialog when the drag finishes. It destroys the copy, shows the
        /// original panel again and re-enables the scroll view that was disabled.
        /// </summary>
        void EndDrag()
        {
            Destroy(_draggingCard);
            _draggingCard = null;
            CardPanel.gameObject.SetActive(true);
            if(_draggingScrollView != null)
            {
                _draggingScrollView.enabled = true;
            }
        }

    }
