/*
 * A slide-out chat panel that shows either the global or the guild message list through a
 * BFScrollPanel. Start installs the per-row callback and calls Setup, which subscribes to UX
 * events so that ChatUpdated triggers Refresh, then sets the slider's show and hide positions from
 * the panel width. Refresh picks the manager that matches _mode and hands its list to the scroll
 * panel, but only while the panel is showing. _currentMessages remembers rows already shown so
 * that only new ones fade in, and switching tabs clears it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using EVVONEX.UX.RTS;

public class ChatDialog : MonoBehaviour
{
    public enum Mode
    {
        Global,
        Guild
    }

    public RectTransform DialogRectTransform;
    public RectTransform PanelRectTransform;
    public BFSlider Slider;
    public BFScrollPanel ChatScrollPanel;
    public TextMeshProUGUI EmptyChatLabel;
    public TMP_InputField Input;
    public Transform Arrow;
    public BFButton JoinGuildButton;

    private bool _showing;
    private bool _setup;
    private Mode _mode;
    private RTSBaseModeUX.UXEventHandler _uxListener;
    /// <summary>
    /// Keyed by message timestamp, with the row index as the value. A second message with the same
    /// timestamp as one already stored is not animated, and the ContainsKey check keeps Add from
    /// throwing on that duplicate.
    /// </summary>
    private Dictionary<long, int> _currentMessages = new Dictionary<long, int>();

    private void Start()
    {
        // Called for row i, and it reads index i of the current mode's manager list. This relies
        // on the scroll panel having been built from that same list in Refresh.
        ChatScrollPanel.SetupObjectFunction = (int i, Transform t) =>
        {
            ChatItem chatItem = t.GetComponent<ChatItem>();
            if (chatItem != null)
            {
                ChatManagerUX cm = GuildManagerUX.Instance.GuildChatManagerInstance;
                if (_mode == Mode.Global)
                {
                    cm = ChatManagerUX.Instance;
                }
                ChatMessage message = cm._messageList[i];
                bool animate = !_currentMessages.ContainsKey(message.timestamp);
                chatItem.Setup(message, animate);
                if (animate)
                {
                    _currentMessages.Add(message.timestamp, i);
                }
            }
        };
        // If the panel has no width yet, Setup only attaches the listener; the slider part is
        // retried from OnShowClicked.
        Setup();
    }

    public void ClickGuild()
    {
        _mode = Mode.Guild;
        _currentMessages.Clear();
        Refresh();
    }

    public void ClickGlobal()
    {
        _mode = Mode.Global;
        _currentMessages.Clear();
        Refresh();
    }

    /// <summary>
    /// If a SocialDialog is already on the stack, it switches that dialog to guild search instead
    /// of pushing another. The chat panel hides either way.
    /// </summary>
    public void ClickJoinGuild()
    {
        if (UIManager.Instance.IsDialogOnStack<SocialDialog>())
        {
            SocialDialog sd = UIManager.Instance.GetTopDialog<SocialDialog>();
            if (sd != null)
            {
                sd.OnGuildSearchClicked();
            }
        }
        else
        {
            UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState
            {
                Tab = SocialDialog.Tab.GuildPortal
            });
        }
        Hide();
    }

    public void Setup()
    {
        // The listener is attached at most once, because it is guarded by _uxListener separately
        // from _setup.
        if (_setup)
        {
            return;
        }
        if (_uxListener == null)
        {
            _uxListener = (RTSBaseModeUX.RTSUXEvent e) =>
            {
                if (e.Type == RTSBaseModeUX.RTSUXEventType.ChatUpdated)
                {
                    Refresh();
                }
            };
            EVVONEX.Anvil.Anvil.ActiveUX.OnUxEvent += _uxListener;
        }
        // Without a laid-out width the hide position would be wrong, so _setup stays false and the
        // next call tries again.
        if(PanelRectTransform.rect.width <= 0)
        {
            return;
        }
        Slider.ShowPos = Vector3.zero;
        // The panel hides by moving one full width to the left. For example, a width of 320 gives
        // a hide x of -320.
        Slider.HidePos = new Vector3(-PanelRectTransform.rect.width, Slider.ShowPos.y, 0);
        Slider.SetInitialPosition();
        _setup = true;
    }

    public void OnShowClicked()
    {
        Setup();
        if (_showing)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public void Show()
    {
        // Placing the dialog last among its siblings draws it above them. The arrow's x scale of 1
        // or -1 mirrors it to point the way the panel will move next.
        DialogRectTransform.transform.SetAsLastSibling();
        Slider.Show();
        Arrow.localScale = new Vector3(1, 1, 1);
        _showing = true;
        Refresh();
        BFAudioManager.PlaySound("ui_slide_in");
    }

    public void Hide()
    {
        Slider.Hide();
        Arrow.localScale = new Vector3(-1, 1, 1);
        _showing = false;
        BFAudioManager.PlaySound("ui_slide_out");
    }

    /// <summary>
    /// Calls made while hidden do nothing, so Show calls Refresh itself to catch up.
    /// </summary>
    private void Refresh()
    {
        if (!_showing)
        {
            return;
        }

        ChatManagerUX cm = GuildManagerUX.Instance.GuildChatManagerInstance;
        if (_mode == Mode.Global)
        {
            cm = ChatManagerUX.Instance;
            Input.interactable = true;
            JoinGuildButton.gameObject.SetActive(false);
        }
        else
        {
            JoinGuildButton.gameObject.SetActive(GuildManagerUX.Instance.CurrentGuild == null);
            // In guild mode, typing is allowed only with both a current guild and a guild chat
            // manager.
            Input.interactable = GuildManagerUX.Instance.CurrentGuild != null && GuildManagerUX.Instance.GuildChatManagerInstance != null;
        }

        // The label shows "Fetching Chat!" except in guild mode without a guild, where it invites
        // the player to join one.
        EmptyChatLabel.text = _mode == Mode.Global || GuildManagerUX.Instance.CurrentGuild != null ? "Fetching Chat!" : "Join a Guild\n<size=15>To access chat & take place in Guild Events!</size>";
        // A missing guild manager gives the scroll panel an empty list rather than null.
        ChatScrollPanel.SetupObjects(cm != null ? cm._messageList : new List<ChatMessage>());
    }

    /// <summary>
    /// Removes the handler from the UX event so Refresh is not called on a destroyed dialog.
    /// </summary>
    private void OnDestroy()
    {
        if (_uxListener != null)
        {
            EVVONEX.Anvil.Anvil.ActiveUX.OnUxEvent -= _uxListener;
        }
    }

    public void SendChatMessage()
    {
        if (!Input.text.Equals(string.Empty))
        {
            // When offline, nothing is sent, but the input is still cleared below.
            if (EVVONEX.Anvil.Anvil.Session != null && EVVONEX.Anvil.Anvil.Session.SessionID != null)
            {
                ChatManagerUX cm = GuildManagerUX.Instance.GuildChatManagerInstance;
                if (_mode == Mode.Global)
                {
                    cm = ChatManagerUX.Instance;
                }
                cm.SendChatMessage(EVVONEX.Anvil.Anvil.BuilderSim.Player.Name, Input.text, "english");
                // Refresh here redraws from the manager's list, so the sent line appears only once
                // the manager holds it.
                Refresh();
            }
            Input.text = string.Empty;
        }
    }
}
