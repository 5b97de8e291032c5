/*
 * Lets the player edit their battle deck. It keeps a local copy of the army's battle deck and
 * consumable deck as lists of inventory indices, with -1 marking an empty slot, draws them into
 * card slots, and saves each change back through a SetDeckCommand. Setup must run first: it loads
 * both lists from the army and calls SetupCurrentDeck, which redraws every slot, the god power,
 * the star total and the shared and consumable slots. OnClickCard is the main entry point:
 * clicking a card outside the deck adds it to the first free slot, clicking one inside removes it,
 * and each change is saved and redrawn, or reverted by re-running Setup when the save fails. A
 * separate shared mode reuses the collection dialog's scroll panel to list cards shared by guild
 * members and followed players, and picking one issues a SetFriendCardCommand.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX;
using EVVONEX.Anvil;

public class EditDeck : MonoBehaviour
{
    /// <summary>
    /// Pairs a card shared by another player with that player's BFID, so each entry in the
    /// shared-card list can be set up with both through SetupForShared.
    /// </summary>
    public struct SharedCardInfo
    {
        public RuntimeCardReference SharedCard;
        public long BFID;
    }

    /// <summary>
    /// Card slots for deck positions 1 and up: DeckList[i] shows _currentDeck[i + 1], because
    /// position 0 holds the god card, which GodPower shows instead.
    /// </summary>
    public List<PlayableCard> DeckList;
    /// <summary>
    /// Indexed like DeckList; ClickLock anchors its tooltip to DeckLocks[lockSlot].
    /// </summary>
    public List<GameObject> DeckLocks;
    public PlayableCard ConsumableCard;
    public PlayableCard SharedCard;
    public GodPowerCard GodPower;
    public GameObject BattleButton;
    public TMPro.TextMeshProUGUI Mana;
    /// <summary>
    /// True while the collection dialog's scroll panel lists shared cards instead of the player's
    /// own; OnClickCard and Close behave differently until it is reset.
    /// </summary>
    bool mSharedMode = false;

    /// <summary>
    /// Star total of the shown deck, rebuilt from zero by each SetupCurrentDeck.
    /// </summary>
    int teamCost = 0;

    /// <summary>
    /// Inventory indices of the local battle deck, position 0 being the god card and -1 an empty
    /// slot; it differs from the army only until SaveDeck applies it.
    /// </summary>
    List<int> _currentDeck = new List<int>();
    /// <summary>
    /// Local consumable deck in the same form; only its first entry is drawn, in ConsumableCard.
    /// </summary>
    List<int> _consumableDeck = new List<int>();
    /// <summary>
    /// Kept so Setup can be re-run with the same callback when a save fails or shared mode ends.
    /// </summary>
    System.Action _callBack = null;
    /// <summary>
    /// Raised with false after each saved add or remove.
    /// </summary>
    public System.Action<bool> CardsUpdated;
    public TMPro.TextMeshProUGUI TeamCost;

    /// <summary>
    /// Loads both local lists from the army and redraws. The battle list always gets
    /// NumberOfCardsInDeck entries: with 5 entries and a BattleCardDeckCount of 3 it becomes [d0,
    /// d1, d2, -1, -1]. The consumable list copies every entry and is then padded with -1 up to
    /// NumberOfConsumableCardsInDeck, but is not cut if longer. Re-running this discards any
    /// unsaved local change.
    /// </summary>
    public void Setup(System.Action callback)
    {
        _callBack = callback;
        _currentDeck = new List<int>();
        _consumableDeck = new List<int>();

        for(int i = 0; i < Anvil.BuilderSim.Army.NumberOfCardsInDeck; i++)
        {
            if(i < Anvil.BuilderSim.Army.BattleCardDeckCount)
            {
                _currentDeck.Insert(i, Anvil.BuilderSim.Army.BattleDeck[i]);
            }
            else
            {
                _currentDeck.Insert(i, -1);
            }
        }

        var consumableDeck = Anvil.BuilderSim.Army.ConsumableBattleDeck;
        for(int i = 0; i < consumableDeck.Count; i++)
        {
            _consumableDeck.Insert(i, consumableDeck[i]);
        }

        while(_consumableDeck.Count < Anvil.BuilderSim.Army.NumberOfConsumableCardsInDeck)
        {
            _consumableDeck.Add(-1);
        }

        // The battle button is only shown when a callback was given.
        BattleButton.SetActive(_callBack != null);

        SetupCurrentDeck();
    }

    /// <summary>
    /// Redraws every slot from the local lists. Filled slots are set up in low-info mode and add
    /// their stars to teamCost unless the card is the pinned god card or disposable; empty slots
    /// show only the socket.
    /// </summary>
    void SetupCurrentDeck()
    {
        teamCost = 0;
        for(int i = 0; i < DeckList.Count; i++)
        {
            var card = DeckList[i];
            var socketLock = card.SocketLock.gameObject;
            if((i + 1) < _currentDeck.Count && _currentDeck[i + 1] != -1)
            {
                var cardData = Anvil.BuilderSim.CardManager.GetInstance(_currentDeck[i + 1]);
                // Pop plays only when the slot gets a different card while its panel was hidden,
                // that is, when an empty slot is being filled.
                bool doPop = card.CardData != cardData && !card.CardPanel.gameObject.activeInHierarchy;
                card.Setup(cardData.Proto, cardData, PlayableCard.Mode.LowInfo);
                card.CardPanel.gameObject.SetActive(true);
                card.SocketLock.gameObject.SetActive(false);
                if(doPop)
                {
                    card.Pop(0);
                }
                card.SocketLockHint.text = string.Empty;

                if(!cardData.Proto.IsPinnedGodCard && !cardData.Proto.IsDisposable)
                {
                    teamCost += cardData.Stars;
                }
                // Stores back the inventory index of the instance the card manager returned for
                // this entry.
                _currentDeck[i+1] = cardData.mInventoryIdx;
            }
            else
            {
                card.Setup();
                card.SetMode(PlayableCard.Mode.SocketOnly);
                // A slot is locked once its position reaches the deck size: with
                // NumberOfCardsInDeck at 6, DeckList[5] maps to position 6 and is locked, while
                // DeckList[4] is not.
                socketLock.SetActive((i + 1) >= Anvil.BuilderSim.Army.NumberOfCardsInDeck);
                if(socketLock.activeSelf)
                {
                    int level = -1;
                    level = ProtoPlayerRank.GetBattleDeckSlotUnlockRank((i+1));

                    // A lock with a known unlock rank shows that level; a rank of -1 shows the
                    // shared-card text instead.
                    card.SocketLockHint.text = level > -1
                        ? string.Format("Level {0}", level)
                        : "Shared Card";
                }
                card.CardPanel.gameObject.SetActive(false);
            }
        }

        // Position 0 must hold a valid inventory index here, since it is passed straight to the
        // card manager.
        var godCard = Anvil.BuilderSim.CardManager.GetInstance(_currentDeck[0]);
        GodPower.Setup(godCard);

        // The star limit comes from the generated battle's opponent map, only outside builder mode
        // and only when positive; otherwise it stays 0.
        int debugMax = 0;
        if(!Anvil.BuilderMode)
        {
            if(Anvil.BattleSim.GeneratedBattle.OpponentData.Map.StarLimit > 0)
            {
                debugMax = Anvil.BattleSim.GeneratedBattle.OpponentData.Map.StarLimit;
            }
        }
        // The total turns red when over the limit, as in 9/8.
        TeamCost.text = string.Format(teamCost > debugMax ? "<color=red>{0}</color>/{1}" : "{0}/{1}", teamCost, debugMax);
        // With no limit the whole counter is hidden.
        if(debugMax <= 0)
        {
            TeamCost.transform.parent.gameObject.SetActive(false);
        }

        // The shared slot shows the card panel when the army has a friend card, and the empty
        // socket otherwise.
        SharedCard.CardPanel.gameObject.SetActive(Anvil.BuilderSim.Army.FriendCardRef.IsNotNull);
        SharedCard.Socket.gameObject.SetActive(!SharedCard.CardPanel.gameObject.activeSelf);
        if(Anvil.BuilderSim.Army.FriendCardRef.IsNotNull)
        {
            SharedCard.SetupForShared(Anvil.BuilderSim.Army.FriendCardRef, Anvil.BuilderSim.Army.FriendCardBFID);
        }
        else
        {
            SharedCard.FriendName.text = string.Empty;
        }

        ConsumableCard.SocketLock.gameObject.SetActive(false);
        // Only the first consumable entry is shown; -1 shows the socket instead of the panel.
        var consumableData = _consumableDeck[0];
        ConsumableCard.CardPanel.gameObject.SetActive(consumableData != -1);
        ConsumableCard.Socket.gameObject.SetActive(consumableData == -1);
        if(consumableData > -1)
        {
            var cardData = Anvil.BuilderSim.CardManager.GetInstance(consumableData);
            ConsumableCard.Setup(cardData, PlayableCard.Mode.LowInfo);
        }
        else
        {
            ConsumableCard.Setup();
        }
        ConsumableCard.SocketLockHint.text = "Consumable";
    }

    /// <summary>
    /// lockSlot is a DeckList index, so its deck position is lockSlot + 1, and the test lockSlot +
    /// 2 &gt; NumberOfCardsInDeck matches the lock rule in SetupCurrentDeck. Clicks on open slots
    /// do nothing. The tooltip names the unlock level, or guild membership when no rank is set.
    /// </summary>
    public void ClickLock(int lockSlot)
    {
        if(lockSlot + 2 > Anvil.BuilderSim.Army.NumberOfCardsInDeck)
        {
            var rankLock = -1;
            rankLock = ProtoPlayerRank.GetBattleDeckSlotUnlockRank((lockSlot + 1));

            if(rankLock > -1)
            {
                UIManager.Instance.Tooltip.Show("Locked", string.Format("Player Level {0} Required", rankLock), DeckLocks[lockSlot].gameObject);
            }
            else
            {
                UIManager.Instance.Tooltip.Show("Locked", "Guild Membership Required", DeckLocks[lockSlot].gameObject);
            }
        }
    }

    /// <summary>
    /// Opens shared mode, which requires guild membership. The current friend card is first cleared
    /// and the deck redrawn; if clearing is refused, the first reason is shown but the list is
    /// still built. Candidates come from guild members and from followed players who follow back.
    /// Only cards shared by another player, that are not pinned god cards and that have TagBits[2]
    /// set are kept; OnClickCard requires the same bit before adding a card.
    /// </summary>
    public void ClickSharedCard()
    {
        if(GuildManagerUX.Instance.CurrentGuild == null)
        {
            UIManager.Instance.Tooltip.Show("Locked", "Guild Membership Required", this.SharedCard.gameObject);
            return; 
        }

        var clearFriend = new SetFriendCardCommand(-1, RuntimeCardReference.Null);

        var failReason = new List<string>();
        if(clearFriend.CanExecute(Anvil.BuilderSim, failReason))
        {
            Anvil.UxManager.ProcessBuilderCommand(clearFriend);
            SetupCurrentDeck();
        }
        else
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Can't Use", failReason[0]);
        }

        // Shared mode borrows the topmost CardCollectionDialog's scroll panel; its own cards come
        // back through PopulateCards when shared mode ends.
        var cardDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();

        var sharedCardInfos = new List<SharedCardInfo>();
        for(int i = 0; i < GuildManagerUX.Instance.CurrentGuild.GuildMembers.Count; ++i)
        {
            var info = new SharedCardInfo 
            {
                SharedCard = GuildManagerUX.Instance.CurrentGuild.GuildMembers[i].SharedCard,
                BFID = GuildManagerUX.Instance.CurrentGuild.GuildMembers[i].BFID,
            };
            if(info.BFID != Anvil.BuilderSim.Player.BFID && 
               info.SharedCard.IsNotNull && 
               !info.SharedCard.CardProto.IsPinnedGodCard && 
               info.SharedCard.CardProto.TagBits[2])
            {
                sharedCardInfos.Add(info);
            }
        }
        var followerList = FollowerManagerUX.Instance.Following; 
        for(int i = 0; i < followerList.Count; ++i)
        {
            var follower = followerList[i]; 
            // Only followed players who also follow the user are considered.
            if(follower.FollowsUser)
            {
                var info = new SharedCardInfo 
                {
                    SharedCard = follower.SharedCard,
                    BFID = follower.BFID,
                };
                if(info.BFID != Anvil.BuilderSim.Player.BFID &&
                    info.SharedCard.IsNotNull && 
                    !info.SharedCard.CardProto.IsPinnedGodCard && 
                    info.SharedCard.CardProto.TagBits[2])
                {
                    sharedCardInfos.Add(info);
                }
            }
        }
        
        if(sharedCardInfos.Count > 0)
        {
            mSharedMode = true;
            // Replaces the panel's per-item setup. Each child shows a shared card and is marked
            // selected, glowing and bumped when it equals the army's current friend card. Its
            // materials are set to null, its frame, badge, pip and text tints are set to white,
            // and the shared card's stars are shown.
            cardDialog.CardScrollPanel.SetupObjectFunction = (index, child) => 
            {
                var info = sharedCardInfos[index];
                var card = child.GetComponent<PlayableCard>();
                card.SetupForShared(info.SharedCard, info.BFID);
                card.SetSelected(Anvil.BuilderSim.Army.FriendCardRef == info.SharedCard);
                card.SetGlowing(Anvil.BuilderSim.Army.FriendCardRef == info.SharedCard);
                card.Bump(Anvil.BuilderSim.Army.FriendCardRef == info.SharedCard);
                cardDialog.SetupCardForCollection(card);
                card.FadeImage.gameObject.SetActive(false);
                card.ItemImage.material = null;
                card.CardFrame.material = null;
                card.RarityBadge.material = null;
                card.ManaCostPip.GetComponent<UnityEngine.UI.Image>().material = null;
                card.CardFrame.color = Color.white;
                card.RarityBadge.color = Color.white;
                card.ManaCostPip.GetComponent<UnityEngine.UI.Image>().color = Color.white;
                card.Name.color = Color.white;
                card.Cost.color = Color.white;
                card.StarsPanel.gameObject.SetActive(true);
                card.SetStars(info.SharedCard.Stars);
            };
            cardDialog.CardScrollPanel.SetupObjects(sharedCardInfos);
        }
        else
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "No Shared Cards", "Members of your Guild must share a card in order for you to use it.", null);
        }
    }

    /// <summary>
    /// Sends the local deck to the builder sim. Battle and consumable entries are joined, empties
    /// are dropped, position 0 is forced to the god power's card, and the list is padded with -1 to
    /// the army's BattleDeck count. For example, [g, 5, -1, 7] and [-1] with a count of 5 give [g,
    /// 5, 7, -1, -1]. Returns true only when the command ran here; false means it was refused or is
    /// waiting for confirmation, and callers then re-run Setup.
    /// </summary>
    bool SaveDeck()
    {
        List<int> sendDeck = new List<int>();
        sendDeck.AddRange(_currentDeck);
        sendDeck.AddRange(_consumableDeck);
        sendDeck.RemoveAll(a => a == -1);
        if(sendDeck.Count == 0)
        {
            sendDeck.Add(GodPower.CardData.mInventoryIdx);
        }
        else
        {
            if(sendDeck[0] != GodPower.CardData.mInventoryIdx)
            {
                sendDeck[0] = GodPower.CardData.mInventoryIdx;
            }
        }
        
        if(sendDeck.Count < Anvil.BuilderSim.Army.BattleDeck.Count)
        {
            while(sendDeck.Count < Anvil.BuilderSim.Army.BattleDeck.Count)
            {
                sendDeck.Add(-1);
            }
        }
        var cmd = new SetDeckCommand(new List<int>(sendDeck));
        var failReason = new List<string>();
        int debugMax = 0;
        if(!Anvil.BuilderMode)
        {
            debugMax = Anvil.BattleSim.GeneratedBattle.OpponentData.Map.StarLimit;
        }
        if(cmd.CanExecute(Anvil.BuilderSim, failReason))
        {
            int deckCost = 0;
            // Uses the same star rule as teamCost, over positions 1 to DeckList.Count, so the god
            // at position 0 is skipped.
            for(int i = 1; i < _currentDeck.Count && i <= DeckList.Count; i++)
            {
                if(_currentDeck[i] == -1)
                {
                    continue;
                }
                var deckCard = Anvil.BuilderSim.CardManager.GetInstance(_currentDeck[i]);
                if(!deckCard.Proto.IsPinnedGodCard && !deckCard.Proto.IsDisposable)
                {
                    deckCost += deckCard.Stars;
                }
            }
            // Over the limit, the player must confirm. Continue runs the command later and
            // notifies the dialog, but this call has already returned false, so the caller reverts
            // the view to the army's deck until then.
            if(debugMax > 0 && deckCost > debugMax)
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, "Over Max Stars", "This deck will put you over your max star limit and you won't be able to battle. Are you sure?", "Continue", "Edit Deck",
                () => 
                {
                    Anvil.UxManager.ProcessBuilderCommand(cmd);
                    UIManager.Instance.GetTopDialog<CardCollectionDialog>().OnSuccessfulDeckSave();
                },
                () => 
                { 
                });
                return false;
            }

            Anvil.UxManager.ProcessBuilderCommand(cmd);
            return true;
        }
        else
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Invalid Card", failReason[0]);
        }
        return false;
    }

    /// <summary>
    /// Handles any card click, checked in this order: the shared slot opens shared mode; a card
    /// carrying a share tries to become the friend card; in shared mode any other click leaves
    /// shared mode; otherwise an owned card is added to or removed from the deck.
    /// </summary>
    public void OnClickCard(PlayableCard cardClicked)
    {
        if(cardClicked == SharedCard)
        {
            ClickSharedCard();
            return;
        }

        if(cardClicked.ShareBFID != -1 && cardClicked.SharedCard != RuntimeCardReference.Null)
        {
            BFAudioManager.PlaySound("ui_button_card");
            var setFriend = new SetFriendCardCommand(cardClicked.ShareBFID, cardClicked.SharedCard);

            var failReason = new List<string>();
            if(setFriend.CanExecute(Anvil.BuilderSim, failReason))
            {
                // A free change runs at once and leaves shared mode. One with costs goes through
                // the gem dialog, which carries the command and closes shared mode in its
                // callback.
                if(setFriend.GetCosts(Anvil.BuilderSim) == null)
                {
                    Anvil.UxManager.ProcessBuilderCommand(setFriend);
                    this.Close(false);
                }
                else
                {
                    UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData 
                        { 
                            type = GemUseDialog.GemUseCases.RefreshFriend, 
                            CommandToExecute = setFriend,
                            callback = () =>
                            {
                                this.Close(false);
                            }
                        });
                }
            }
            else
            {
                // Refusals are matched by their exact reason text to friendlier messages; a reason
                // naming the gems resource opens the need-gems dialog.
                if(failReason.Contains("Cannot use a card of the same type as one in your deck"))
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Invalid Card", "This card is already in your Battle Deck.", null);
                }
                else if(failReason.Contains("Cannot use this card as your current god"))
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Invalid Card", "You must change your active god in order to use this card.", null);
                }
                else if(failReason.Contains(RTSResource.gems.ToString()))
                {
                    UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData 
                        { 
                            type = GemUseDialog.GemUseCases.NeedGems, 
                        });
                }
                else
                {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Invalid Card", failReason[0]);
                }
            }
            return;
        }
        if(mSharedMode)
        {
            // Close(false) in shared mode restores the deck and the dialog's list without saving.
            this.Close(false);
            return;
        }
        if(cardClicked.CardData == null)
        {
            return;
        }

        // Adding path, for a card in neither list. It is refused when exclusive to another god,
        // ignored without TagBits[2], and refused when the deck already holds as many cards of its
        // proto as the build limit for the player's level, unless the debug flag lifts that check.
        if (!_currentDeck.Contains(cardClicked.CardData.mInventoryIdx) && !_consumableDeck.Contains(cardClicked.CardData.mInventoryIdx))
        {
            var builderSim = Anvil.BuilderSim.CardManager;
            var card = builderSim.GetInstance(cardClicked.CardData.mInventoryIdx);
            if(card.Proto.IsGodExclusive && !card.Proto.GodExclusiveTo.Equals(Anvil.BuilderSim.GetCurrentGodName()))
            {
                var god = RTSData.LoadedData.GetProtoObject<ProtoGod>(card.Proto.GodExclusiveTo, false);
                UIManager.Instance.ShowMessageBox(
                    MessageBox.ButtonState.CheckOnly, 
                    "Exclusive Card", 
                    string.Format("Switch to {0} in order to add this card to your Battle Deck.", god.GodFriendlyName));
                BFAudioManager.PlaySound("ui_error");
                return;
            }
            if(!card.Proto.TagBits[2])
            {
                return;
            }
            int count = 0;
            // Copies are counted over all battle positions, the god slot included, by comparing
            // protos.
            for(int i = 0; i < _currentDeck.Count; ++i)
            {
                if(_currentDeck[i] == -1)
                {
                    continue;
                }
                var deckCard = builderSim.CardInventory[_currentDeck[i]];
                if(deckCard != null && deckCard.Proto == card.Proto)
                {
                    count++;
                }
            }

            bool bIgnoreBuildingRequirements = Anvil.BuilderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements);
            if(!bIgnoreBuildingRequirements)
            {
                var level = Anvil.BuilderSim.CardManager.mSimulation.GetPlayerLevel();
                var builds = card.Proto.UseLimit.Proto as ProtoBuildLimits;
                if (builds != null)
                {
                    var max = builds.BuildingLimitForLevel(level);
                    if (count >= max)
                    {
                        BFAudioManager.PlaySound("ui_error");
                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Card Limit Reached", "The limit for this card has been reached.");
                        return;
                    }
                }
            }

            // Disposable cards take the first empty consumable slot and others the first empty
            // battle slot; with no free slot the error sound plays and nothing is saved.
            int cardIdx = -1;
            if(cardClicked.CardData.Proto.IsDisposable)
            {
                cardIdx = _consumableDeck.IndexOf(-1);
                if (cardIdx > -1)
                {
                    _consumableDeck[cardIdx] = cardClicked.CardData.mInventoryIdx;
                }
            }
            else
            {
                cardIdx = _currentDeck.IndexOf(-1);
                if (cardIdx > -1)
                {
                    _currentDeck[cardIdx] = cardClicked.CardData.mInventoryIdx;
                }
            }

            if (cardIdx > -1)
            {
                if (SaveDeck())
                {
                    SetupCurrentDeck();
                    cardClicked.CheckImage.SetActive(true);
                    CardsUpdated.Invoke(false);
                    var cardDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
                    cardDialog.CardScrollPanel.Refresh(false);
                }
                else
                {
                    // A refused or pending save reloads from the army, undoing the local insert.
                    this.Setup(_callBack);
                }
                
                BFAudioManager.PlaySound("ui_button_card");
            }
            else
            {
                BFAudioManager.PlaySound("ui_error");
            }

        }
        else if (_currentDeck.Contains(cardClicked.CardData.mInventoryIdx))
        {
            // Removal from the battle deck waits until the FTUE is complete; clicking the pinned
            // god card opens the god change dialog instead of emptying its slot.
            if (Anvil.BuilderSim.QuestManager.IsFTUEComplete)
            {
                BFAudioManager.PlaySound("ui_button_default");
                if(cardClicked.CardData.Proto.IsPinnedGodCard)
                {
                    UIManager.Instance.PushDialog<ChangeGodDialog>();
                }
                else
                {
                    int cardIdx = _currentDeck.IndexOf(cardClicked.CardData.mInventoryIdx);
                    _currentDeck[cardIdx] = -1;
                    if(SaveDeck())
                    {
                        SetupCurrentDeck();
                        CardsUpdated.Invoke(false);
                    }
                    else
                    {
                        this.Setup(_callBack);
                    }
                }
            }
        }
        else if(_consumableDeck.Contains(cardClicked.CardData.mInventoryIdx))
        {
            // Consumable removal has no FTUE gate; the slot is set to -1 and saved the same way as
            // a battle card.
            BFAudioManager.PlaySound("ui_button_default");
            if(cardClicked.CardData.Proto.IsPinnedGodCard)
            {
                UIManager.Instance.PushDialog<ChangeGodDialog>();
            }
            else
            {
                int cardIdx = _consumableDeck.IndexOf(cardClicked.CardData.mInventoryIdx);
                _consumableDeck[cardIdx] = -1;
                if(SaveDeck())
                {
                    SetupCurrentDeck();
                    CardsUpdated.Invoke(false);
                    var cardDialog = UIManager.Instance.GetTopDialog<CardCollectionDialog>();
                    cardDialog.CardScrollPanel.Refresh(false);
                }
                else
                {
                    this.Setup(_callBack);
                }
            }
        }
    }

    /// <summary>
    /// Leaves shared mode by reloading the deck and the dialog's own cards; returns whether shared
    /// mode was on.
    /// </summary>
    public bool BackOutFromShared()
    {
        if(mSharedMode)
        {
            this.Setup(_callBack);
            UIManager.Instance.GetTopDialog<CardCollectionDialog>().PopulateCards();
            mSharedMode = false;
            return true;
        }
        return false;
    }


    /// <summary>
    /// Returns true only when the deck was saved, and only then empties the local lists. In shared
    /// mode it first leaves shared mode and saves only when forceClose is true, so Close(false)
    /// there just backs out.
    /// </summary>
    public bool Close(bool forceClose = false)
    {
        if(mSharedMode)
        {
            this.Setup(_callBack);
            UIManager.Instance.GetTopDialog<CardCollectionDialog>().PopulateCards();
            mSharedMode = false;

            if(forceClose)
            {
                if(SaveDeck())
                {
                    _currentDeck.Clear();
                    _consumableDeck.Clear();
                    return true;
                }
            }
            return false;
        }
        else
        {
            if(SaveDeck())
            {
                _currentDeck.Clear();
                _consumableDeck.Clear();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Empties both lists without saving; Setup must run before SetupCurrentDeck again, since that
    /// method reads position 0 of each list.
    /// </summary>
    public void ClearDecks()
    {
        _currentDeck.Clear();
        _consumableDeck.Clear();
    }

    /// <summary>
    /// True when the card's inventory index is in either local list; card.CardData must be set.
    /// </summary>
    public bool CardSelected(PlayableCard card)
    {
        return (_currentDeck.Contains(card.CardData.mInventoryIdx) || _consumableDeck.Contains(card.CardData.mInventoryIdx));
    }
}
