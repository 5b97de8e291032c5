using System;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tip of the day. Used to display a famous tip of the day
/// </summary>
public class TipOfTheDay : MonoBehaviour
{
    /// <summary>
    /// The background.
    /// </summary>
    public Image Background;

    /// <summary>
    /// The text for the tip of the day
    /// </summary>
    public TextMeshProUGUI Text;

    // Use this for initialization
    public void Start()
    {
        
    }

    /// <summary>
    /// Fades the tip of the day in
    /// </summary>
    public void FadeIn()
    {
        // Players who have finished the first-time quests get a random tip from the "tips" string
        // list. Earlier players get the quest manager's current tip.
        string s = string.Empty;
        
        // Tip of the day is after the ftue
        if (Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            var properties = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("tips");

            var tips = properties.GetStringList("tips");

            // The upper bound of Random.Range for ints is exclusive, so the index is always valid.
            // An empty list still leaves no valid index.
            int i = UnityEngine.Random.Range(0, tips.Count);

            s = tips[i];

            Text.text = s;
        }
        else
        {
            Text.text = Anvil.BuilderSim.QuestManager.TipOfTheDay;
        }

        // Zero duration shows the text at once rather than fading it.
        Text.CrossFadeAlpha(1f, 0f, false);
        Background.CrossFadeAlpha(1f, 0f, false);
    }

    /// <summary>
    /// Fades the tip of the day out
    /// </summary>
    public void FadeOut()
    {
        Text.CrossFadeAlpha(0f, 0f, false);
        Background.CrossFadeAlpha(0f, 0f, false);
    }
}
