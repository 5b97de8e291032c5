/*
 * Shows a player's deck as a spread of 3D cards while hiding the surrounding UI and lighting the
 * scene with white ambient light. Setup saves the current ambient lighting, removes flare and
 * disposable cards, and lays out the rest through ShowDeck. OnFocused switches to white lighting.
 * OnExitButtonClicked restores the saved lighting and shows the world map or overlay again. Setup
 * must run before exit, because exit restores whatever Setup captured.
 */
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;

public class ViewDeckDialog : DialogBaseWorld
{
    private const float cRewardsDelay = 4f;
    public TextMeshProUGUI Title;
    public Transform NewCardsContainer;
    private List<BattleCardData> deckToShow;
    public GameObject NewCardsPanel;
    public List<Transform> NewCards;

    public class SetupData
    {
        public string Username;
        public List<BattleCardData> Deck;
    }

    public GameObject Center;

    private Color OriginalSkyColor;
    private Color OriginalEquatorColor;
    private Color OriginalGroundColor;
    private float originalAmbientIntensity;

    /// <summary>
    /// The callback runs before any of the setup below.
    /// </summary>
    public override void Setup(object setupData, System.Action callback)
    {
        if (callback != null)
        {
            callback();
        }

        // Saved so that OnExitButtonClicked can put the lighting back after OnFocused overrides
        // it.
        OriginalSkyColor = RenderSettings.ambientSkyColor;
        OriginalEquatorColor = RenderSettings.ambientEquatorColor;
        OriginalGroundColor = RenderSettings.ambientGroundColor;
        originalAmbientIntensity = RenderSettings.ambientIntensity;

        // The cast requires setupData to be a SetupData. Filtering removes entries from the
        // caller's own Deck list, because deckToShow refers to that same list.
        var data = (SetupData)setupData;
        deckToShow = data.Deck;
        Title.text = string.Format("{0}'s Deck", data.Username);

        // Walking backward means RemoveAt never shifts entries that have not been checked yet.
        // Removing index 3 of 5 leaves indices 0 to 2 where they were.
        for (int i = deckToShow.Count - 1; i >= 0; i--)
        {
            if (deckToShow[i].Card.CardProto.IsFlareCard || deckToShow[i].Card.CardProto.IsDisposable)
                deckToShow.RemoveAt(i);
        }

        ShowDeck(deckToShow);
        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);

        if (UIManager.Instance.GetTopDialog<PlaceCardOverlay>() != null)
        {
            UIManager.Instance.GetTopDialog<PlaceCardOverlay>().gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Leaves card mode first, then runs the base exit, then shows the hidden dialogs again.
    /// </summary>
    public override void OnExitButtonClicked()
    {
        Anvil.ActiveUX.SetCardMode(false, true);
        base.OnExitButtonClicked();

        if (UIManager.Instance.GetTopDialog<PlaceCardOverlay>() != null)
        {
            UIManager.Instance.GetTopDialog<PlaceCardOverlay>().gameObject.SetActive(true);
        }

        if (UIManager.Instance.GetTopDialog<WorldMapDialog>() != null)
        {
            UIManager.Instance.GetTopDialog<WorldMapDialog>().gameObject.SetActive(true);

            // The terrain visual's first child stays hidden while the world map is showing, and is
            // shown again otherwise. Both branches expect ActiveUX to be an RTSBuildModeUX.
            GameObject go = ((RTSBuildModeUX)Anvil.ActiveUX).TerrainVisual.transform.GetChild(0).gameObject;
            go.SetActive(false);
        }

        else
        {
            Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(true);

            GameObject go = ((RTSBuildModeUX)Anvil.ActiveUX).TerrainVisual.transform.GetChild(0).gameObject;
            go.SetActive(true);
        }

        // Puts back the ambient lighting saved in Setup.
        RenderSettings.ambientSkyColor = OriginalSkyColor;
        RenderSettings.ambientEquatorColor = OriginalEquatorColor;
        RenderSettings.ambientGroundColor = OriginalGroundColor;
        RenderSettings.ambientIntensity = originalAmbientIntensity;

        deckToShow = null;
    }

    /// <summary>
    /// The first NewCards.Count cards reuse the pooled transforms. Any further cards are clones of
    /// NewCards[0], so at least one pooled card must exist. Clones are not added to NewCards, which
    /// means OnFocused checks only the pooled cards.
    /// </summary>
    public void ShowDeck(List<BattleCardData> cardsInDeck)
    {
        NewCardsPanel.SetActive(true);

        var spread = new List<Transform>();

        for (int i = 0; i < cardsInDeck.Count; ++i)
        {
            Transform card;

            // Pool the cards
            if (i < NewCards.Count)
            {
                card = NewCards[i];
            }
            else
            {
                card = Instantiate(NewCards[0]).transform;
            }

            spread.Add(card);
        }

        UIHelpers.SpreadOut(spread, Center.transform.position, 95f, 20 * 10f, 6 * 10f, 0.5f * 10, true);

        for (int i = 0; i < cardsInDeck.Count; ++i)
        {
            var passData = spread[i];
            GameObject card = passData.gameObject;
            card.transform.SetParent(NewCardsContainer, false);
            card.SetActive(true);
            PlayableCard3D playCard = card.GetComponent<PlayableCard3D>();

            // Configure card details.
            var data = cardsInDeck[i];
            // Builds a fresh instance from the card's proto id and applies the deck's stars and
            // sublevel, so the rewards display shows that card's level.
            RTSCardInstanceData cardInst = new RTSCardInstanceData(data.Card.CardProto.Id);
            cardInst.SetStar(data.Card.Stars, null);
            cardInst.SetSublevel(data.Card.Sublevel);

            playCard.SetupForRewards(cardInst.Proto, cardInst, 0);
            playCard.SetStars(data.Card.Stars);
            playCard.Level.text = $"LVL {data.Card.Sublevel}";
            playCard.SetFrame(null);
        }
    }


    protected override void Update()
    {
        base.Update();
    }

    public override void Show()
    {
        base.Show();
        UIManager.Instance.PopLoadScreen(0.5f);
        
        // When a world map dialog is on top, every world map dialog is hidden. Otherwise the
        // overlay is hidden.
        if((bool) UIManager.Instance.GetTopDialog<WorldMapDialog>())
        {
            List<WorldMapDialog> Wdialog = UIManager.Instance.GetAllDialog<WorldMapDialog>();
            if (Wdialog.Count > 0)
            {
                foreach (var item in Wdialog)
                    item.gameObject.SetActive(false);
            }
        }
        else
            Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);

        if (UIManager.Instance.IsDialogOnStack<CampaignMenu>())
        {
            UIManager.Instance.GetTopDialog<CampaignMenu>().gameObject.SetActive(false);
        }

        if (UIManager.Instance.IsDialogOnStack<ShareDialog>())
        {
            UIManager.Instance.GetTopDialog<ShareDialog>().gameObject.SetActive(false);
        }
    }

    public override void Hide()
    {
        base.Hide();
    }

    /// <summary>
    /// Sets Unlock on the frame animator of each pooled card whose 3D object is turned on y. Then
    /// hides the world map or the overlay, and sets white ambient light at intensity 1.1.
    /// </summary>
    public override void OnFocused()
    {
        base.OnFocused();
        if (NewCardsContainer.gameObject.activeInHierarchy)
        {
            for (int i = 0; i < NewCards.Count; ++i)
            {
                if (NewCards[i].GetComponent<PlayableCard3D>())
                {
                    if (NewCards[i].GetComponent<PlayableCard3D>().Card3dObject.transform.localEulerAngles.y != 0)
                    {
                        if (NewCards[i].GetComponent<PlayableCard3D>().Frame3D != null)
                            NewCards[i].GetComponent<PlayableCard3D>().Frame3D.GetComponentInChildren<Animator>().SetBool("Unlock", true);
                    }
                }
            }
        }
        
        if (UIManager.Instance.GetTopDialog<WorldMapDialog>() != null)
        {
            UIManager.Instance.GetTopDialog<WorldMapDialog>().gameObject.SetActive(false);
        }
        else
            Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);

        RenderSettings.ambientSkyColor = Color.white;
        RenderSettings.ambientEquatorColor = Color.white;
        RenderSettings.ambientGroundColor = Color.white;
        RenderSettings.ambientIntensity = 1.1f;
    }

}
