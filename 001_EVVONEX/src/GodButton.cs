/*
 * Shows the player's current god as a small portrait, set once in Start. With no god, Setup shows
 * the NoGod sprite and a white frame; otherwise only the portrait changes and the frame keeps its
 * color.
 */
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil;

public class GodButton : MonoBehaviour
{
    [HideInInspector]
    public enum SocketStates
    {
        Angry,
        Displeased,
        Neutral,
        Pleased,
        Happy,
    }

    public Image frame;
    public Image GodPortrait;
    public Sprite NoGod;

    public void Setup(ProtoGod god)
    {
        if (god == null)
        {
            GodPortrait.sprite = NoGod;
            frame.color = Color.white;
        }
        else
        {
            GodPortrait.sprite = UIManager.GetHackSpriteByName(god.GodSmallIcon);
        }
    }

    // Use this for initialization
    void Start()
    {
        Setup(Anvil.Anvil.BuilderSim.GetCurrentGod());
    }

    // Update is called once per frame
    void Update()
    {

    }
}
