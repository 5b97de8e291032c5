/*
 * Requests the leaderboard during setup and builds one card per returned entry under
 * LeaderboardContainer. Setup first shows or hides an unlock notice by comparing the player's
 * level with a required rank from loaded data. LeaderboardReceived parses a list of dictionaries
 * into names, levels, trophies and ranks, creates and parents the cards, runs AutoLayout and
 * stores the count in mNumPlayers for the scroll maths in StartAtPlayer. Errors go to a message
 * box, and Show hides the BuilderOverlay.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine.UI;

public class LeaderboardDialog : DialogBaseWithListener
{
    public RectTransform LeaderboardContainer;
    public GameObject LeaderboardCardPrefab;
    public Text UnlockText;

    /// <summary>
    /// Number of cards built by the last LeaderboardReceived; StartAtPlayer divides by this minus
    /// one.
    /// </summary>
    private int mNumPlayers = 0;

    public override void Setup(object setupData, Action callback)
    {
        ProtoPropertyBag reqValues = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("player_rank_requirements");
        // Both reads default to 0, so a missing pvp_rank_req leaves the notice hidden for any
        // level of zero or more.
        if (EVVONEX.Anvil.Anvil.BuilderSim.GetPlayerLevel() < reqValues.GetInt("pvp_rank_req", 0))
        {
            UnlockText.gameObject.SetActive(true);
            UnlockText.text = "Unlock Multiplayer at Player Rank " + reqValues.GetInt("pvp_rank_req", 0).ToString() + "!";
        }
        else
        {
            UnlockText.gameObject.SetActive(false);
        }

        // Setup invokes callback itself and does not call base.Setup; cards appear only once
        // LeaderboardReceived runs.
        EVVONEX.Anvil.Anvil.Session.GetLeaderboard(LeaderboardReceived, LeaderboardError);

        if (callback != null)
            callback();
    }

    public override void OnExitButtonClicked()
    {
        base.OnExitButtonClicked();
    }

    private GameObject CreateLeaderboardCard(string name, int position, int level, int trophies, long bfid, string patron, string guildname="")
    {
        GameObject leaderboardCardObject = Instantiate(LeaderboardCardPrefab);
        LeaderboardCard card = leaderboardCardObject.GetComponent<LeaderboardCard>();
        card.SetData(new LeaderboardCard.LeaderboardData()
        {
            name = name,
            stat = trophies,
            level = level,
            place = position,
            playerBfid = bfid,
            patron = patron,
            guildname = guildname
        });

        return leaderboardCardObject;
    }

    private void LeaderboardReceived(object jsonData)
    {
        // A response that arrives after the dialog is hidden or its container is gone is dropped.
        if (!this.IsShowing || this == null || LeaderboardContainer == null)
            return;

        List<GameObject> cards = new List<GameObject>();
        // Any shape other than a list builds no cards, but the layout still runs and mNumPlayers
        // becomes 0.
        List<object> jsonList = jsonData as List<object>;

        if (jsonList != null)
        {
            for (int i = 0; i < jsonList.Count; i++)
            {
                Dictionary<string, object> dict = jsonList[i] as Dictionary<string, object>;
                if (dict != null)
                {
                    object value = null;
                    // Fields start at -1 or empty, so a missing key keeps that default, for
                    // example rank -1.
                    long bfid = -1, playerLevel = -1, trophies = -1;
                    int rank = -1;
                    string name = string.Empty, patron = string.Empty, guildName = string.Empty;

                    if (dict.TryGetValue("bfid", out value))
                    {
                        bfid = (long)value;
                    }

                    // Trophies may be a string or a long. An unparsable string sets 0 through
                    // TryParse, and any other type asserts and keeps -1.
                    if (dict.TryGetValue("trophies", out value))
                    {
                        if (value is string)
                        {
                            long.TryParse((string)value, out trophies);
                        }
                        else if (value is long)
                        {
                            trophies = (long)value;
                        }
                        else
                        {
                            BFDebug.Assert("LeaderboardReceived: invalid trophies type {0}", value.GetType());
                        }
                    }

                    // Name, level and patron come from a nested user dictionary, and level is cast
                    // directly, so it must arrive as a long.
                    if (dict.TryGetValue("user", out value))
                    {
                        Dictionary<string, object> subDict = value as Dictionary<string, object>;
                        if(subDict != null)
                        {
                            if (subDict.TryGetValue("name", out value))
                            {
                                name = (string)value;
                            }

                            if (subDict.TryGetValue("level", out value))
                            {
                                playerLevel = (long)value;
                            }

                            if (subDict.TryGetValue("patron", out value))
                            {
                                patron = (string)value;
                            }
                        }
                    }

                    if (dict.TryGetValue("rank", out value))
                    {
                        if (value is string)
                        {
                            int.TryParse((string)value, out rank);
                        }
                        else if (value is long)
                        {
                            rank = (int)(long)value;
                        }
                        else
                        {
                            BFDebug.Assert("LeaderboardReceived: invalid rank type {0}", value.GetType());
                        }
                    }

                    cards.Add(CreateLeaderboardCard(name, rank, (int)playerLevel, (int)trophies, bfid, patron, guildName));
                }
            }
        }
             
        // Cards are parented after all are built; passing false keeps each card's local position,
        // rotation and scale instead of its world placement.
        foreach (GameObject card in cards)
        {
            if (card == null)
                continue;

            RectTransform cardRectTransform = card.GetComponent<RectTransform>();
            if (cardRectTransform != null)
            {
                cardRectTransform.SetParent(LeaderboardContainer, false);
            }
        }

        if(LeaderboardContainer != null)
        {
            AutoLayout layout = LeaderboardContainer.gameObject.GetComponent<AutoLayout>();
            if (layout != null)
            {
                layout.LayoutChildren();
            }
        }

        mNumPlayers = cards.Count;
    }

    private void LeaderboardError(EVVONEX.Session.Error error)
    {
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
            "Leaderboard Error", error.Message, null, null);
    }

    /// <summary>
    /// Maps a 1-based place to a scrollbar value from 1 at the top to 0 at the bottom. With 5
    /// players, place 1 gives 1, place 3 gives 1 - 2/4 = 0.5 and place 5 gives 0.
    /// </summary>
    private void StartAtPlayer(int place)
    {
        Scrollbar vertScroll = this.gameObject.GetComponentInChildren<Scrollbar>();
        vertScroll.value = 1 - (float)(place - 1) / (mNumPlayers - 1);

        // This assumes the container's children sit in place order; the first child of the
        // matching card has its Image turned yellow.
        RectTransform playerRTransform = LeaderboardContainer.GetChild(place - 1).GetChild(0).GetComponent<RectTransform>();
        playerRTransform.GetComponent<Image>().color = UnityEngine.Color.yellow;
    }

    public override void Show()
    {
        base.Show();
        // The overlay is looked up on every Show, and nothing in this dialog turns it back on.
        UIManager.Instance.GetTopDialog<BuilderOverlay>().gameObject.SetActive(false);
    }
}
