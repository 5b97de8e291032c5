/*
 * Keeps two on-screen message lists, public and guild, in step with the message lists held by
 * ChatManagerUX. Each frame, Update compares how many messages it has already turned into entries
 * (ChatPopulated, GuildChatPopulated) with the manager's _messageList, adds prefab entries for the
 * new tail, then scrolls to the top about a frame later. ClickGuild and ClickPublic swap the
 * visible tab, the colours and the header, and PublicSelected records which channel
 * SendChatMessage writes to. DragIn slides the parent panel sideways between the closed and open
 * positions that Start computes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Anvil = EVVONEX.Anvil.Anvil;

public class Chat : MonoBehaviour
{
    /// <summary>
    /// Horizontal resting spot of the parent panel when fully shown, in its own parent's local
    /// space; Start overwrites any value set in the inspector.
    /// </summary>
    public Vector3 PositionOpen;
    private Vector3 PositionClosed;
    public bool Open = false;

    public bool PublicSelected = true;

    public Transform ChatContainer;
    public Transform GuildChatContainer;

    public GameObject GuildChatTab;
    public GameObject GlobalChatTab;

    public Image GuildTabButton;
    public Image GuildTabButtonIcon;
    public Image GlobalTabButton;
    public Image GlobalTabButtonIcon;
    public GameObject GlobalUnselected;
    public GameObject GuildUnselected;
    public Color UnselectedColor;
    public Color SelectedColor;

    public TextMeshProUGUI Header;

    public GameObject ChatMessagePrefab;

    public InputField input;

    /// <summary>
    /// Count of manager messages already shown, and so the index of the next one to add; it only
    /// grows here, and the guild counterpart is reset only by ClearGuildChat.
    /// </summary>
    public int ChatPopulated;
    public int GuildChatPopulated;

    public Transform PanelToHide;

    public Transform SelectedArrow;

    void Start()
    {
        // Open x is minus half the grandparent's width plus (own width minus half the parent's
        // width). For example, a grandparent 1000 wide and a self and parent 400 wide give -500 +
        // (400 - 200) = -300; y keeps the parent's current height.
        PositionOpen = new Vector3(-(transform.parent.parent.GetComponent<RectTransform>().rect.size.x / 2) + (this.gameObject.transform.GetComponent<RectTransform>().rect.size.x - this.gameObject.transform.parent.GetComponent<RectTransform>().rect.size.x / 2), this.gameObject.transform.parent.localPosition.y, 0);
        // Closed x puts the parent's centre half its width past the grandparent's left edge. With
        // the numbers above it is -500 - 200 = -700, so the drag range is 400 wide.
        PositionClosed = new Vector3(-(transform.parent.parent.GetComponent<RectTransform>().rect.size.x / 2) - this.gameObject.transform.parent.GetComponent<RectTransform>().rect.size.x / 2, this.gameObject.transform.parent.localPosition.y, 0);
        Open = false;
    }

    void Update()
    {
        // Rebuilds when the manager raises its flag or when its list holds more messages than have
        // been shown, so a message missed by the flag is still picked up by the count.
        if (ChatManagerUX.Instance.newMessages || ChatPopulated < ChatManagerUX.Instance._messageList.Count)
        {
            int oldPopulated = ChatPopulated;
            // Only the oldest child is removed, once per pass, and Destroy takes effect at the end
            // of the frame. So 40 children plus a batch of 5 new messages leaves 44.
            if (ChatContainer.childCount >= 40 && ChatPopulated < ChatManagerUX.Instance._messageList.Count)
            {
                Destroy(ChatContainer.GetChild(0).gameObject);
            }
            while (ChatPopulated < ChatManagerUX.Instance._messageList.Count)
            {
                AddChatMessage(ChatManagerUX.Instance._messageList[ChatPopulated], ChatContainer);
                ChatPopulated++;
            }
            // Clearing the flag means the next frame rebuilds only if the flag is raised again or
            // the list grows.
            ChatManagerUX.Instance.newMessages = false;

            if (oldPopulated != ChatPopulated)
            {
                // The scroll waits about one frame so the entries just added are placed before the
                // position is set. It applies only while the panel is open and the public tab is
                // the active one.
                LeanTween.delayedCall(Time.deltaTime, () =>
                {
                    if (Open && GlobalChatTab.activeInHierarchy)
                    {
                        PanelToHide.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition = 1f;
                    }
                });
            }
        }

        // The guild chat manager can be absent, for example before a guild is loaded, and then the
        // whole guild section is skipped.
        if (GuildManagerUX.Instance.GuildChatManagerInstance != null)
        {
            if (GuildManagerUX.Instance.GuildChatManagerInstance.newMessages || GuildChatPopulated < GuildManagerUX.Instance.GuildChatManagerInstance._messageList.Count)
            {
                int oldPopulated = GuildChatPopulated;

                if (GuildChatContainer.childCount >= 40 && GuildChatPopulated < GuildManagerUX.Instance.GuildChatManagerInstance._messageList.Count)
                {
                    Destroy(GuildChatContainer.GetChild(0).gameObject);
                }
                while (GuildChatPopulated < GuildManagerUX.Instance.GuildChatManagerInstance._messageList.Count)
                {
                    AddChatMessage(GuildManagerUX.Instance.GuildChatManagerInstance._messageList[GuildChatPopulated], GuildChatContainer);
                    GuildChatPopulated++;
                }
                GuildManagerUX.Instance.GuildChatManagerInstance.newMessages = false;

                if (oldPopulated != GuildChatPopulated)
                {
                    LeanTween.delayedCall(Time.deltaTime, () =>
                    {
                        if (Open && GuildChatTab.activeInHierarchy)
                        {
                            PanelToHide.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition = 1f;
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Has no effect when the guild tab is already selected. The offline check comes first, then a
    /// current guild. InitialDone tells "has no guild" apart from "guild data not synced yet".
    /// </summary>
    public void ClickGuild()
    {
        if (PublicSelected)
        {
            if (string.IsNullOrEmpty(Anvil.Session.SessionID))
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Currently Offline", "Guilds not available offline.", null, null);
            }
            else if (GuildManagerUX.Instance.CurrentGuild != null)
            {
                GlobalTabButton.color = UnselectedColor;
                GlobalTabButtonIcon.color = UnselectedColor;
                GuildTabButton.color = SelectedColor;
                GuildTabButtonIcon.color = SelectedColor;
                GlobalUnselected.gameObject.SetActive(true);
                GuildUnselected.SetActive(false);
                GuildChatTab.SetActive(true);
                GlobalChatTab.SetActive(false);
                PublicSelected = false;
                Header.text = GuildManagerUX.Instance.CurrentGuild.Name + " Chat";
            }
            else if (GuildManagerUX.Instance.InitialDone)
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Join a Guild!", "Join a guild to access guild chat.", null, null);
            }
            else
            {
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Currently Syncing Guild", "Try again in a minute.", null, null);
            }
        }
    }

    /// <summary>
    /// Mirror of ClickGuild's selected branch. It needs no online or guild check, because the
    /// public tab is always reachable.
    /// </summary>
    public void ClickPublic()
    {
        if (!PublicSelected)
        {
            GlobalTabButton.color = SelectedColor;
            GlobalTabButtonIcon.color = SelectedColor;
            GuildTabButton.color = UnselectedColor;
            GuildTabButtonIcon.color = UnselectedColor;
            GlobalUnselected.gameObject.SetActive(false);
            GuildUnselected.SetActive(true);
            GuildChatTab.SetActive(false);
            GlobalChatTab.SetActive(true);
            PublicSelected = true;
            Header.text = "Chat";
        }
    }

    /// <summary>
    /// Once the counter is back at 0, the next Update re-adds the guild manager's whole list from
    /// index 0. The view also switches to the public tab.
    /// </summary>
    public void ClearGuildChat()
    {
        foreach (Transform go in GuildChatContainer)
        {
            Destroy(go.gameObject);
        }
        GuildChatPopulated = 0;
        ClickPublic();
    }

    public void Slide()
    {
    }

    public void SlideIn()
    {
    }

    /// <summary>
    /// Moves the parent by the pointer's horizontal delta and clamps x to [PositionClosed.x,
    /// PositionOpen.x]. When clamped, the whole stored vector is applied, so y snaps back to its
    /// value from Start.
    /// </summary>
    public void DragIn(BaseEventData eventData)
    {
        PointerEventData pointerData = eventData as PointerEventData;
        gameObject.transform.parent.localPosition += new Vector3(pointerData.delta.x, 0, 0);
        if (gameObject.transform.parent.localPosition.x < PositionClosed.x)
        {
            gameObject.transform.parent.localPosition = PositionClosed;
        }
        else if (gameObject.transform.parent.localPosition.x > PositionOpen.x)
        {
            gameObject.transform.parent.localPosition = PositionOpen;
        }
    }

    public void EndDrag(BaseEventData eventData)
    {
    }

    public void StartDrag(BaseEventData eventData)
    {
    }

    /// <summary>
    /// Creates one entry for a manager message and fills its name and text fields directly, not
    /// through ChatItem.Setup.
    /// </summary>
    public void AddChatMessage(ChatMessage message, Transform chatContainer)
    {
        GameObject entryGO = Instantiate(ChatMessagePrefab);
        ChatItem chat = entryGO.GetComponent<ChatItem>();

        chat.Name.text = message.userName;

        chat.Message.text = message.message;

        AddToContainer(entryGO.transform, message.timestamp, chatContainer);
    }

    /// <summary>
    /// A sent line is shown by Update when the manager's poll brings it back, in its place in the
    /// channel. An entry that is not sent is shown at once, last, and is not in the manager's list.
    /// </summary>
    public void SendChatMessage()
    {
        if (!input.text.Equals(string.Empty))
        {
            GameObject entryGO = Instantiate(ChatMessagePrefab);
            ChatItem chat = entryGO.GetComponent<ChatItem>();
            chat.Name.text = Anvil.BuilderSim.Player.Name;
            chat.Message.text = input.text;
            if (PublicSelected)
            {
                entryGO.transform.SetParent(ChatContainer, false);
                entryGO.transform.SetAsLastSibling();
                // Online here means a non-null Session and SessionID, a looser test than
                // ClickGuild's IsNullOrEmpty check. An empty ID still counts as online for
                // sending.
                if (Anvil.Session != null && Anvil.Session.SessionID != null)
                {
                    ChatManagerUX.Instance.SendChatMessage(Anvil.BuilderSim.Player.Name, input.text, "english");
                    Destroy(entryGO);
                }
                input.text = string.Empty;
            }
            else
            {
                entryGO.transform.SetParent(GuildChatContainer, false);
                entryGO.transform.SetAsLastSibling();
                // Guild sending also needs the guild chat manager. Without it the local entry
                // stays in the guild list.
                if (Anvil.Session != null && Anvil.Session.SessionID != null && GuildManagerUX.Instance.GuildChatManagerInstance != null)
                {
                    GuildManagerUX.Instance.GuildChatManagerInstance.SendChatMessage(Anvil.BuilderSim.Player.Name, input.text, "english");
                    Destroy(entryGO);
                }
                input.text = string.Empty;
            }

            // Unlike the Update scroll, this one ignores which tab is active and only checks that
            // the panel is open.
            LeanTween.delayedCall(Time.deltaTime, () =>
            {
                if (Open)
                {
                    PanelToHide.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition = 1f;
                }
            });
        }
    }

    /// <summary>
    /// The loop leaves childIndex equal to container.childCount, so each entry is placed last. For
    /// example, with 12 children the new entry gets index 12.
    /// </summary>
    private void AddToContainer(Transform entry, long timestamp, Transform container)
    {
        int childIndex = 0;
        for (int i = 0; i < container.childCount; i++)
        {
            childIndex++;
        }

        entry.SetParent(container, false);
        entry.SetSiblingIndex(childIndex);
    }
}
