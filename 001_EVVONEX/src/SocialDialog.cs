/*
 * Drives a tabbed social dialog with home feed, profile, friends, guild, guild search, mail,
 * leaderboard, options, battle log and daily rewards pages, all built from shared manager
 * singletons. Setup wires tab buttons and the home feed, and Show applies the requested tab once.
 * SwitchTab then fills the chosen page, and UX events and OnFocused refresh only the page on
 * screen. Scroll panels get their per-row setup delegates lazily and read list fields by index, so
 * each refresh replaces the field before calling SetupObjects. Mail keeps a cursor into the mail
 * manager's list so each incoming message is handled once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SocialDialog : DialogBaseWithListener
{
	#region SetupData	
	/// <summary>
	/// Start-up request passed to Setup; Show applies Tab once and, for the Mail tab, opens a new
	/// message to User.
	/// </summary>
	public class SetupState
	{
		public UserInfo User;
		/// <summary>
		/// Default for a state built without a tab; SetupFromData always sets Tab from its string,
		/// and a null or wrong-typed state in Setup falls back to Home instead.
		/// </summary>
		public Tab Tab = Tab.Leaderboard;
	}
	#endregion
	
	#region STRUCTS / ENUMS
    private struct AudioObj
    {
        public float Volume;
        public string Label;
    }

	/// <summary>
	/// Options, Leaderboard, GuildPortal and Log open as overlay panels without their own tab
	/// button; None is only assigned to force SwitchTab past its same-tab early return.
	/// </summary>
	public enum Tab
	{
		Profile,
		Options,
		Friends,
		Guild,
		GuildPortal,
		Mail,
		Leaderboard,
		Log,
		Rewards,
		Home,
		None
	}
	/// <summary>
	/// Each value picks which mail action buttons SetMailButtonStates shows and which handlers it
	/// wires to them.
	/// </summary>
	private enum MailButtonStates
	{
		Reading,
		Replying,
		Sending,
		GuildInvite,
		Reward,
		Clear
	}
	#endregion
    #region DATA
    /// <summary>
    /// The list order is the cycle order of the options volume buttons: Off, High, Med, Low, then
    /// back to Off, because SetAudioLevel wraps the index modulo the count.
    /// </summary>
    private static readonly List<AudioObj> _audioSettings = new List<AudioObj>
    {
        new AudioObj { Volume = 0f, Label = "Off" },
        new AudioObj { Volume = 1f, Label = "High" },
        new AudioObj { Volume = .5f, Label = "Med" },
        new AudioObj { Volume = .25f, Label = "Low" }
    };
	#endregion
    
    #region INSPECTOR FIELDS
    [Header("Home")]
    public CyclingImages			CoverFlow;
    public BFScrollPanel			Feed;
    /// <summary>
    /// Snapshot of the home feed that the Feed panel's row delegate indexes; PopulateMainFeed
    /// rebuilds it.
    /// </summary>
    List<FeedMessage>				_feedMessages;

    [Header("Tabs")]
	public BFTabButton 				ProfileTab;
	public BFTabButton 				FriendsTab;
	public BFTabButton 				GuildTab;
	public BFTabButton 				MailTab;
	public BFTabButton 				PvPTab;
	public BFTabButton 				RewardsTab;
	public BFTabButton 				HomeTab;
	public GameObject				DailyRewardsPip;

	[Header("Leaderboard")]
	public GameObject				LeaderboardPanel;
	public LeaderboardCard 			PlayerLeaderboardCard;
	public BFScrollPanel			LeaderboardScrollPanel;
	public TextMeshProUGUI			LeaderboardUnlockLabel;


	[Header("Guild")]
	public GameObject				GuildPanel; 
	public BFTabButton 				GuildInfoTab;
	public BFTabButton 				GuildRosterTab;
	public GameObject 				GuildInfoPanel;
	public GameObject 				NotInGuildGuildLabel;
	public BFScrollPanel			GuildFeedScrollPanel;
	public BFScrollPanel 			GuildRosterScrollPanel;
	public RectTransform 			GuildRectTransform;
	public RectTransform 			GuildRosterRectTransform;
	public BFFader 					GuildRosterFeedFader;
	public TextMeshProUGUI			GuildName;
	public TextMeshProUGUI			GuildLeader;
	public TextMeshProUGUI			GuildTotalMembers;
	public TextMeshProUGUI			GuildMotto;
	public TextMeshProUGUI			GuildMOTD;
	public TextMeshProUGUI			GuildStatus;
	public BFButton					LeaveGuildButton;
	public TextMeshProUGUI			GuildPublicLabel;
	public GameObject[]				ButtonsUnavailableToOfficers;
	public GameObject[]				ButtonsUnavailableToStandardMembers;
	public TMP_InputField			GuildSearchInput;

	[Header("Guild Portal")]
	public GameObject				GuildPortalPanel;
	public BFScrollPanel			GuildListScrollPanel;
	public TMP_InputField			GuildSearchInputField;
	
	[Header("Friends")]
	public RectTransform			ScreenRectTransform;
	public BFScrollPanel			FriendScrollPanel;    
	public RectTransform			FriendRectTransform;
	public BFFader					FriendFeedFader;
	public BFScrollPanel			ConnectionsFeedScrollPanel;
	public TMP_InputField			UserSearchInput;
	public GameObject				UserSearchCancelButton;

	[Header("Mail")]
	public Transform 				MailContainer;
	public BFScrollPanel 			MailScrollPanel;
	public TextMeshProUGUI 			MailFromName;
	public TextMeshProUGUI 			MailTime;
	public TextMeshProUGUI 			MailDate;
	public TextMeshProUGUI 			MailBody;

	public BFButton 				SingleButton;
	public TextMeshProUGUI 			SingleButtonText;

	public GameObject 				ConfirmCancelButtons;
	public TextMeshProUGUI			ConfirmButtonText;
	public BFButton 				ConfirmButton;
	public TextMeshProUGUI 			CancelButtonText;
	public BFButton 				MailCancelButton;

	public TMP_InputField 			MailReplyBody;

	public NotificationPip 			MailPip;
	
	public Transform				MailGiftContainer;
	public GameObject				NoMailLabel;
	public GameObject 				MailDivider;
	public GameObject				MailGiftPrefab;
	
	[Header("Profile")]
	public Image						GodBG;
	public Image						MarbleBG;
	public Image						GodImage;
	public BFFadeIn					GodSlider;
	public TextMeshProUGUI			PlayerName;
	public TextMeshProUGUI 			WinPercent;
	public GameObject				ProfileGuildInfoPanel;
	public GameObject				NoGuildLabel;
	public TextMeshProUGUI			ProfileGuildName;
	public TextMeshProUGUI			GuildRank;
	public TextMeshProUGUI			GuildTrophies;
	public TextMeshProUGUI			Followers;
	public TextMeshProUGUI			Friends;
	public TextMeshProUGUI			Followed;
	public TextMeshProUGUI			Rank;
	public TextMeshProUGUI			GodName;
	public ResourceWidgetAnvil 		TrophiesWidget;

	public ResourceWidgetAnvil 		GodLevelWidget;
	public ResourceWidgetAnvil 		PlayerLevelWidget;

	[Header("Options")] 
	public GameObject 				OptionsPanel;

	public TextMeshProUGUI 			IDLabel;
	public TextMeshProUGUI 			ClientLabel;
	public TextMeshProUGUI 			SoundFXLabel;
	public TextMeshProUGUI 			MusicLabel;
	
	[Header("PvP")]
	public GameObject 				PvPLogPanel;
	public TextMeshProUGUI 			PvPWinPercent;
	public TextMeshProUGUI 			PvPMatchesPlayed;
	
	public BFScrollPanel            PvPLogsScrollPanel;
	#endregion
	
	#region VARS
	/// <summary>
	/// Index into _audioSettings for the music level; -1 when the stored volume matches no entry.
	/// </summary>
	private int _currentMusicVolume;
	private int _currentSFXVolume;

    List<FeedMessage> GuildFeed = new List<FeedMessage>();

    List<FeedMessage> ConnectionsFeed = new List<FeedMessage>();

    List<MailMessage> _mailMessages = new List<MailMessage>();

    List<Follower> 								_socialList = new List<Follower>();
	List<Guild.GuildMember> 					_guildMembers = new List<Guild.GuildMember>();
	/// <summary>
	/// Selection state of player cards keyed by BFID, written by card callbacks and cleared when
	/// the Friends or Guild roster is rebuilt.
	/// </summary>
	Dictionary<long, bool> 						_selectedSocialPlayers = new Dictionary<long, bool>();
	/// <summary>
	/// Expanded state of battle log rows keyed by record id, so it survives scroll panel refreshes
	/// that reuse row objects.
	/// </summary>
	Dictionary<long, bool> 						_selectedBattleLogs = new Dictionary<long, bool>(); 
	
	/// <summary>
	/// Message shown in the reading pane; null when the pane is cleared, and holding only a bfid
	/// while composing a new message.
	/// </summary>
	public MailMessage							CurrentMailMessage;
	
	public Tab 									CurrentTab;
	/// <summary>
	/// Start-up request held from Setup until Show applies it, then set to null, so later Profile
	/// tab visits show the local player.
	/// </summary>
	SetupState									_setupState;
	private BFTabButton _currentTabButton;
	/// <summary>
	/// Count of MailManagerUX._messageList entries already handled by UpdateMail.
	/// </summary>
	private int _mailPopulated = 0;
	
	private List<QuestInstance> 				_quests;
	private List<Guild> 						_guildSearch;
	
	private int _playerPvPRank;
	/// <summary>
	/// Player whose profile is shown; null means the local player, and leaderboard callbacks use it
	/// to pick which rank to display.
	/// </summary>
	private UserInfo _viewingOtherUser = null;
	/// <summary>
	/// Battle log rows built once on the first Log visit and reused afterwards.
	/// </summary>
	private List<AttackRecord> _currentBattleLogs;
	
	/// <summary>
	/// Calendar rewards for the current month; non-null means the reward icons were already
	/// instantiated.
	/// </summary>
	private List<ProtoRandomTable> MonthOfRewards = null;
	#endregion

	#region Overrides & PopulateSocialLists
	public override void SetupFromData(string type, string data, Action callback)
	{
		// Enum.Parse throws for a string that matches no Tab name.
		Setup(new SetupState() { Tab = (Tab)Enum.Parse( typeof( Tab ), type ) }, callback);
	}

	/// <summary>
	/// Subscribes lambdas to the tab buttons' TabSelected events, so each call adds another
	/// handler; base.Setup runs last, after wiring.
	/// </summary>
	public override void Setup(object state, Action callback)
	{
		_setupState = state as SetupState;
		
		if(_setupState == null)
		{
			// A missing or wrong-typed state opens the Home tab.
			_setupState = new SetupState(){Tab = Tab.Home};
		}
		ProfileTab.TabSelected += () => SwitchTab(Tab.Profile);
		FriendsTab.TabSelected += () => SwitchTab(Tab.Friends);
		GuildTab.TabSelected += () => SwitchTab(Tab.Guild);
		MailTab.TabSelected += () => SwitchTab(Tab.Mail);
		RewardsTab.TabSelected += () => SwitchTab(Tab.Rewards);
		GuildInfoTab.TabSelected += ShowGuildInfo;
		HomeTab.TabSelected += () => SwitchTab(Tab.Home);
		
		// The mail tab pip follows the mail manager's unread count.
		MailPip.Subscribe(MailManagerUX.Instance.UnreadInInbox);

		// When the player has no guild, the Guild tab button opens the guild search panel;
		// SwitchTab and HandleUXEvent reassign this panel when membership changes.
		if (GuildManagerUX.Instance.CurrentGuild == null)
		{
			GuildTab.TabPanel = GuildPortalPanel;
		}
        
        FeedManagerUX.Instance.InitialGetGameFeedEntries();
        // Row delegate for the home feed; clicking a feed entry pushes a new SocialDialog on the
        // Home tab and pops the load screen once that dialog is set up.
        Feed.SetupObjectFunction = delegate (int i, Transform t)
        {
            GameFeedElement message = t.GetComponent<GameFeedElement>();
            if (message == null)
                return;
            message.Setup(_feedMessages[i], () =>
            {
                UIManager.Instance.DialogNameToPopLoadScreen = typeof(SocialDialog).Name;
                UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState
                {
                    Tab = Tab.Home
                }, d => UIManager.Instance.PopLoadScreen());
            });
        };
        
        base.Setup(state, callback);
	}
	
	/// <summary>
	/// Applies the start-up tab without the click sound, then clears _setupState so it is used only
	/// once.
	/// </summary>
	public override void Show()
	{
		if (_setupState != null)
		{
			SwitchTab(_setupState.Tab, false);
			
			// Opens the compose view only for a real user id; a BFID of -1 skips it.
			if (CurrentTab == Tab.Mail && _setupState.User != null && _setupState.User.BFID != -1)
				OnMailClickOpenForNew(_setupState.User);
			
			_setupState = null;
		}

		RTSBaseModeUX.UseRoomAmbientSounds = true;
		// Cover flow offers are built only while the container is still empty, so repeated Show
		// calls do not add duplicates.
		if (CoverFlow.ImagesContainer.childCount == 0)
			CoverFlow.SetupOfferItems();

		base.Show();
	}

	/// <summary>
	/// Rebuilds _feedMessages from the feed manager's big feed and puts local quest-driven entries
	/// in front.
	/// </summary>
	private void PopulateMainFeed()
	{
        List<FeedMessage> mainFeedMessages = FeedManagerUX.Instance.mBigFeedMessages;
        // GetRange over the whole list makes a copy, so inserting local items never changes the
        // manager's list.
        _feedMessages = new List<FeedMessage>(mainFeedMessages.GetRange(0, mainFeedMessages.Count));
        
        //add item if it is a local feed element and its quest is active
		for (int i = 0; i < ProtoFeedType.LocalFeedItemTypes.Count; i++)
		{
			ProtoFeedType localFeedItem = ProtoFeedType.LocalFeedItemTypes[i].Proto as ProtoFeedType;
            // A local item is added only when it names a quest and that quest is active; items
            // without a quest are skipped.
            if (localFeedItem.ShowOnQuest.IsNotNull)
            {
                if (!Anvil.BuilderSim.QuestManager.IsQuestActive(localFeedItem.ShowOnQuest))
                {
                    continue;
                }
            }
            else continue;
            // Insert at 0 puts each accepted item before the ones accepted earlier: local items A
            // then B give B, A, then the server feed.
            _feedMessages.Insert(0, new FeedMessage(-1, string.Empty, string.Empty, "localFeedItem", 0, 
					localFeedItem, null, 0, 0, false, false, false));
		}
		Feed.SetupObjects(_feedMessages);
		
    }

	/// <summary>
	/// Turns room ambient sounds back off, since Show turned them on while the dialog is open.
	/// </summary>
	public override void Cleanup()
	{
		base.Cleanup();

		RTSBaseModeUX.UseRoomAmbientSounds = false;
	}

	/// <summary>
	/// Fills the page for the tab, records CurrentTab, and for the pages with their own tab button
	/// simulates a click on that button and hides the overlay panels.
	/// </summary>
	public void SwitchTab(Tab tab, bool playSound = true)
	{
		// Calling with the tab already shown does nothing; callers that must force a rebuild first
		// set CurrentTab to None.
		if (CurrentTab == tab) return;

		switch (tab)
		{
			case Tab.Profile:
				_currentTabButton = ProfileTab;
				// _setupState is only non-null before Show has finished, so later Profile visits
				// show the local player.
				SetupProfile(_setupState != null ? _setupState.User : null);
				break;
			case Tab.Home:
				_currentTabButton = HomeTab;
				PopulateMainFeed();
				break;

			case Tab.Options:
				// Overlay tabs deselect the current tab button but keep _currentTabButton, so the
				// final block below is skipped for them.
				if (_currentTabButton != null) _currentTabButton.SetSelected(false);

				SetupOptions();
				OptionsPanel.SetActive(true);
				break;

			case Tab.Friends:
				_currentTabButton = FriendsTab;

				SetupFriends();
				//Populate Friends
				_selectedSocialPlayers.Clear();
				PopulateConnections();
				break;

			case Tab.Guild:

				// Without a guild the Guild tab shows the search portal instead of the guild page.
				if (GuildManagerUX.Instance.CurrentGuild == null)
				{
					if (_currentTabButton != null) _currentTabButton.SetSelected(false);

					SetupGuildPortal();
					GuildPortalPanel.SetActive(true);
					GuildPanel.SetActive(false);
				}
				else
				{
					GuildTab.TabPanel = GuildPanel;

					SetupGuildInfo();
					PopulateGuildFeed();
					_selectedSocialPlayers.Clear();
					SetupGuildRoster();
					GuildPanel.SetActive(true);
				}

				// Set in both branches so the click simulation below targets the Guild tab button.
				_currentTabButton = GuildTab;
				break;

			case Tab.Mail:
				_currentTabButton = MailTab;

				SetupMailScrollPanel();
				UpdateMail();
				break;
			case Tab.Leaderboard:

				if (_currentTabButton != null) _currentTabButton.SetSelected(false);
				
				RefreshLeaderboard();
				SetupLeaderboard();
				LeaderboardPanel.SetActive(true);
				break;
			case Tab.GuildPortal:

				if (_currentTabButton != null) _currentTabButton.SetSelected(false);

				SetupGuildPortal();
				GuildPortalPanel.SetActive(true);
				break;
			case Tab.Log:

				if (_currentTabButton != null) _currentTabButton.SetSelected(false);
				PvPLogPanel.SetActive(true);
				SetupPvP();
				break;
			case Tab.Rewards:

				_currentTabButton = RewardsTab;
				SetupRewards();
				break;
		}

		// Set before the simulated click, so a TabSelected handler that calls SwitchTab again
		// returns at once on the same-tab check.
		CurrentTab = tab;
		// Only tabs with their own tab button reach here; every one of them assigned
		// _currentTabButton above.
		if (tab != Tab.Leaderboard && tab != Tab.GuildPortal && tab != Tab.Options && tab != Tab.Log)
		{
			//Widget setup
			BFButton.ButtonTypes oldSound = _currentTabButton.ButtonSound;
			// Temporarily silences the button so a programmatic switch makes no click sound, then
			// restores the original sound type.
			if (!playSound)
				_currentTabButton.ButtonSound = BFButton.ButtonTypes.None;

			_currentTabButton.OnPointerClick(null);
			
			if (!playSound)
				_currentTabButton.ButtonSound = oldSound;
			
			LeaderboardPanel.SetActive(false);
			OptionsPanel.SetActive(false);
			PvPLogPanel.SetActive(false);

			// The guild portal stays visible while the player has no guild, because it stands in
			// for the Guild page.
			if (GuildManagerUX.Instance.CurrentGuild != null)
			{
				GuildPortalPanel.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Refreshes the page on screen when the dialog regains focus, then may advance the reward
	/// calendar and updates the daily rewards pip.
	/// </summary>
	public override void OnFocused()
	{
		base.OnFocused();

		switch (CurrentTab)
		{
			case Tab.Friends:
				ConnectionsFeedScrollPanel.Refresh();
				break;
			case Tab.Guild:
				GuildFeedScrollPanel.Refresh();
				SetupGuildInfo();
				SetupGuildRoster();
				break;
			case Tab.Profile:
				SetupProfile();
				break;
			case Tab.Home:
				SwitchTab(Tab.Home);
				break;
		}

		// navigating menus could make the calendar advance
		if (Anvil.BuilderSim.IsCalendarReadyToAdvanceToNextMonth())
		{
			// The command runs only when CanExecute accepts it for the current builder state.
			AdvanceCalendarToNextMonthCommand cmd = new AdvanceCalendarToNextMonthCommand();
			if (cmd.CanExecute(Anvil.BuilderSim))
			{
				Anvil.UxManager.ProcessBuilderCommand(cmd);
			}
		}
		
		// Pip shows whether a calendar reward can be claimed now.
		DailyRewardsPip.gameObject.SetActive(Anvil.BuilderSim.IsCalendarRewardReady());
	}
	#endregion

	#region Events
	/// <summary>
	/// Each update event refreshes its page only when that page is on screen; the home feed is
	/// rebuilt on every main feed update.
	/// </summary>
	protected override void HandleUXEvent(RTSBaseModeUX.RTSUXEvent uxEvent)
	{
		base.HandleUXEvent(uxEvent);
		switch (uxEvent.Type)
		{
			case RTSBaseModeUX.RTSUXEventType.MailUpdated:
				if (CurrentTab == Tab.Mail)
				{
					UpdateMail();
				}
				break;
            case RTSBaseModeUX.RTSUXEventType.MainFeedUpdated:
                PopulateMainFeed();
                break;
			case RTSBaseModeUX.RTSUXEventType.ConnectionsUpdated:
				if (CurrentTab == Tab.Friends)
				{
					SetupFriends();
				}
				break;
			case RTSBaseModeUX.RTSUXEventType.GuildFeedUpdated:

				if (CurrentTab == Tab.Guild)
				{
					PopulateGuildFeed();
				}
				break;
			case RTSBaseModeUX.RTSUXEventType.GuildInfoUpdated:
			case RTSBaseModeUX.RTSUXEventType.GuildRosterChanged:
				if (CurrentTab == Tab.Guild)
				{
					SetupGuildInfo();
				}
				break;
			// Membership changed, so the Guild tab panel is chosen again and CurrentTab is reset
			// to None so SwitchTab rebuilds the Guild page even if it is already on screen.
			case RTSBaseModeUX.RTSUXEventType.GuildChanged:
				//Leaving or joining a new guild
				CurrentTab = Tab.None;
				GuildTab.TabPanel = GuildManagerUX.Instance.CurrentGuild != null ? GuildPanel : GuildPortalPanel;
				SwitchTab( Tab.Guild );
				break;
		}
	}	
	#endregion

	#region Friends
	/// <summary>
	/// Merges followers, following and suggested lists, sorts them into category order and hands
	/// them to PopulateFriends.
	/// </summary>
	private void SetupFriends()
	{
		// The row delegate is installed once; it reads _socialList by index, so later rebuilds
		// only need to replace that list.
		if (FriendScrollPanel.SetupObjectFunction == null)
		{
			FriendScrollPanel.SetupObjectFunction = delegate(int i, Transform t)
			{
				SocialPlayerCard socialCard = t.GetComponent<SocialPlayerCard>();
				if (socialCard == null)
					return;
				
				socialCard.Setup(_socialList[i], (bfid, selected) =>
				{
					_selectedSocialPlayers[bfid] = selected;
					//Refresh panel without jumping to top
					FriendScrollPanel.Refresh();
				});
			};
		}
		
		List<Follower> socialList = new List<Follower>();
		socialList.AddRange(FollowerManagerUX.Instance.Followers);
		socialList.AddRange(FollowerManagerUX.Instance.Following);
		socialList.AddRange(FollowerManagerUX.Instance.SuggestedToFollow);

		// Resulting order: mutual friends, then people followed but not following back, then
		// followers only, then suggested, names ascending within each group.
		socialList.Sort(delegate(Follower a, Follower b)
		{
			if (a.Mutual && b.Mutual)
				return a.Name.CompareTo(b.Name);
			if (a.Mutual && !b.Mutual) // a - mutual, b-notmutual
				return -1;
			if (b.Mutual && !a.Mutual) // a - notmutual, b-mutual
				return 1;
			
			// Both a and b are not mutual 
			if (a.FollowsUser && b.FollowsUser)
				return a.Name.CompareTo(b.Name);
			// A follower is sorted after a non-suggested, non-follower entry, so people the user
			// follows come before followers.
			if (a.FollowsUser && !b.FollowsUser && !b.Suggested) // a - followsActiveUser, b-notfollowsActiveUser
				return 1;
			if (b.FollowsUser && !a.FollowsUser && !a.Suggested) // a - notfollowsActiveUser, b-followsActiveUser
				return -1;
			
			// Both a and b don't follow the active user
			if (a.Suggested && !b.Suggested)
				return 1;
			if (b.Suggested && !a.Suggested)
				return -1;
			return a.Name.CompareTo(b.Name);
		});
			
		PopulateFriends(socialList);

	}

	/// <summary>
	/// Shows a player list split into titled categories whose start indexes come from counting the
	/// leading groups of the sorted list.
	/// </summary>
	private void PopulateFriends(List<Follower> socialList)
	{
		// Unity's overloaded null check treats a destroyed GameObject as null, so this skips work
		// after the dialog is destroyed.
		if (gameObject == null) return;

		_socialList = socialList;

		int mutual = 0;
		int followingOnly = 0;
		int followersOnly = 0;
		// Counting stops at the first suggested entry, so the list must already be in SetupFriends
		// order. Example: 2 mutual, 3 following only, 1 follower gives categories starting at 0,
		// 2, 5 and 6.
		for (int i = 0; i < _socialList.Count; i++)
		{
			if (_socialList[i].Mutual)
				mutual++;
			else if (_socialList[i].FollowsUser)
				followersOnly++;
			else if (!_socialList[i].Suggested)
				followingOnly++;
			else break; // rest are suggested, we're done
		}
		List<BFScrollPanel.Category> categories = new List<BFScrollPanel.Category>
		{
			new BFScrollPanel.Category {Index = 0, Name = "Friends"},
			new BFScrollPanel.Category {Index = mutual, Name = "People I Follow"},
			new BFScrollPanel.Category {Index = mutual + followingOnly, Name = "Followers"},
			new BFScrollPanel.Category {Index = mutual + followingOnly + followersOnly, Name = "Suggested"}
		};
		FriendScrollPanel.SetupObjects(_socialList, categories);
	}

	/// <summary>
	/// Searches by the Friends or Guild search box depending on the current tab, treating an
	/// all-digit entry as a BFID and anything else as a user name.
	/// </summary>
	public void OnSearchUsersClick()
	{
		string userNameOrID = string.Empty;
		if (CurrentTab == Tab.Friends)
		{
			userNameOrID = UserSearchInput.text;
		}
		else
		{
			userNameOrID = GuildSearchInput.text;
		}
		// The pattern also matches an empty string, which the inner check then skips; long.Parse
		// throws OverflowException for digit strings beyond the range of long.
		if (Regex.IsMatch(userNameOrID, @"^[0-9]*$"))
		{
			if (!string.IsNullOrEmpty(userNameOrID))
			{
				UIManager.Instance.PushDialog<ConnectingDialog>();
				Anvil.Session.GetUserInfoByBFID(long.Parse(userNameOrID), SetupSearchResult);
			}
		}
		else
		{
			if (!string.IsNullOrEmpty(userNameOrID))
			{
				UIManager.Instance.PushDialog<ConnectingDialog>();
				Anvil.Session.GetUserInfoByUserName(userNameOrID, SetupSearchResult);
			}
		}
		// The cancel button is shown even when the input was empty and no search ran.
		UserSearchCancelButton.SetActive(true);
	}

	/// <summary>
	/// Clears both search boxes and rebuilds the list of the current tab from the managers, undoing
	/// a search result.
	/// </summary>
	public void CancelUserSearch()
	{
		UserSearchCancelButton.SetActive(false);
		UserSearchInput.text = string.Empty;
		GuildSearchInput.text = string.Empty;
		if (CurrentTab == Tab.Friends)
		{
			SetupFriends();
		}
		else
		{
			SetupGuildRoster();
		}
	}

	/// <summary>
	/// Closes the connecting dialog and shows matches in the Guild roster or the Friends list, or a
	/// message box when the response is missing, an error or empty.
	/// </summary>
	private void SetupSearchResult(Response res)
	{
		UIManager.Instance.PopDialog<ConnectingDialog>();
		if (res == null || res.IsError || res.Data == null || ((List<object>) res.Data).Count <= 0)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Unable to find", (LocalizedString)"Unable to find players of that name or id");
		}
		else
		{
			List<object> data = (List<object>) res.Data;
			List<Follower> found = new List<Follower>();
			for (int i = 0; i < data.Count; i++)
			{
				found.Add(FollowerManagerUX.Instance.ParseFollowerFromServer(data[i]));
			}
			if (CurrentTab == Tab.Guild)
			{
				// Replaces the roster row delegate with one bound to the search results;
				// SetupGuildRoster installs the roster delegate again afterwards.
				GuildRosterScrollPanel.SetupObjectFunction = delegate(int i, Transform transform)
				{
					SocialPlayerCard socialCard = transform.GetComponent<SocialPlayerCard>();
					if (socialCard == null)
						return;
					socialCard.Setup(found[i], (bfid, selected) =>
					{
						_selectedSocialPlayers[bfid] = selected;
						GuildRosterScrollPanel.Refresh();
					});
				};
				GuildRosterScrollPanel.SetupObjects(found);
			}
			else
			{
				// Search results are not sorted, so the category split in PopulateFriends only
				// counts the leading run of matching entries.
				PopulateFriends(found);
			}
		}
	}
	
	/// <summary>
	/// Copies the friend feed into a new ConnectionsFeed list before showing it, so the panel
	/// indexes a list the manager does not change.
	/// </summary>
	private void PopulateConnections()
	{
        ConnectionsFeed = new List<FeedMessage>();
        SetupConnectionsScrollPanel();
        for (int i = 0; i < FeedManagerUX.Instance.mFriendFeedMessages.Count; i++)
        {
        	ConnectionsFeed.Add(FeedManagerUX.Instance.mFriendFeedMessages[i]);
        }
        
        ConnectionsFeedScrollPanel.SetupObjects(ConnectionsFeed);
    }
	
	/// <summary>
	/// Installs the connections row delegate once; it reads the ConnectionsFeed field at call time,
	/// so replaced lists are picked up.
	/// </summary>
	private void SetupConnectionsScrollPanel()
	{
		if (ConnectionsFeedScrollPanel.SetupObjectFunction != null)
			return;

		ConnectionsFeedScrollPanel.SetupObjectFunction = delegate(int i, Transform obj)
		{
			GameFeedElement message = obj.GetComponent<GameFeedElement>();
			ShowReplay(message, ConnectionsFeed[i], Tab.Friends);
		};
	}
	
	/// <summary>
	/// Sets up a feed row whose click reopens SocialDialog on returnTab after a load screen; rows
	/// without a GameFeedElement are left alone.
	/// </summary>
	private void ShowReplay(GameFeedElement mess, FeedMessage feedMessage, Tab returnTab)
	{
		if (mess != null)
		{
			mess.Setup(feedMessage, () =>
			{
				UIManager.Instance.DialogNameToPopLoadScreen = typeof(SocialDialog).Name;
				UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState
				{
					Tab = returnTab
				}, d => UIManager.Instance.PopLoadScreen());
			});
		}
	}

	public void OnFriendsFilterClicked()
	{
	}
	public void OnFriendsAddSlotsClicked()
	{
		UIManager.Instance.PushDialog<ShopDialog>(new ShopDialog.SetupState
		{ 
			Category = ProtoShopCategory.SocialCategory.Proto as ProtoShopCategory
		});
	}

	public void OnFriendsBuyGiftClicked()
	{
		UIManager.Instance.PushDialog<ShopDialog>(new ShopDialog.SetupState
		{ 
			Category = ProtoShopCategory.GiftsCategory.Proto as ProtoShopCategory
		});
	}
	#endregion

	#region Guild
	/// <summary>
	/// Rebuilds the guild roster sorted by rank; returns without changes when the player has no
	/// guild.
	/// </summary>
	private void SetupGuildRoster()
	{
		Guild guild = GuildManagerUX.Instance.CurrentGuild;

		if (guild == null)
			return;
		
		// Assigned on every call because a guild search in SetupSearchResult may have replaced
		// this delegate.
		GuildRosterScrollPanel.SetupObjectFunction = delegate(int i, Transform t)
		{
			SocialPlayerCard socialCard = t.GetComponent<SocialPlayerCard>();
			if (socialCard == null)
				return;
			
			socialCard.Setup(_guildMembers[i], (bfid, selected) =>
			{
				_selectedSocialPlayers[bfid] = selected;
				//Refresh panel without jumping to top
				GuildRosterScrollPanel.Refresh();
			});
		};
		 _guildMembers = new List<Guild.GuildMember>(guild.GuildMembers);
		// Sorts by the member type's natural order, ascending.
		_guildMembers.Sort(delegate(Guild.GuildMember a, Guild.GuildMember b)
		{
			return a.Rank.CompareTo(b.Rank);
		});

		PopulateRoster(_guildMembers);
	}
	
	/// <summary>
	/// Shows the roster/feed fader right away, with no delay.
	/// </summary>
	void ShowGuildInfo()
	{
		GuildRosterFeedFader.Delay = 0;
		GuildRosterFeedFader.Show(true);
	}
	
	private void PopulateRoster(List<Guild.GuildMember> members)
	{
		if (gameObject == null) return;
		
		GuildRosterScrollPanel.SetupObjects(members);
		
	}
	
	/// <summary>
	/// Fills the guild info page, or shows the not-in-guild label and selects the info tab when
	/// there is no guild.
	/// </summary>
	private void SetupGuildInfo()
	{
		Guild myguild = GuildManagerUX.Instance.CurrentGuild;

		GuildInfoPanel.SetActive(myguild != null);
		NotInGuildGuildLabel.SetActive(myguild == null);
		LeaveGuildButton.SetAvailable(myguild != null, myguild != null ? UIManager.Instance.RedButton : UIManager.Instance.DisabledButton);
		if (myguild == null)
		{
			GuildInfoTab.SetSelected(true);
			return;
		}
		GuildName.text = !string.IsNullOrEmpty(myguild.Name) ? myguild.Name : "Name Not Set";
		GuildMotto.text = !string.IsNullOrEmpty(myguild.Motto) ? myguild.Motto : string.Empty;
		GuildMOTD.text = !string.IsNullOrEmpty(myguild.MOTD) ? myguild.MOTD : string.Empty;
		GuildTotalMembers.text = string.Format("{0} members", myguild.TotalMembers);
		GuildStatus.text = string.Format("Status: {0}", myguild.Open ? "Public" : "Private" );
		
		Guild.GuildMember guildLeader = myguild.GetLeader();
		GuildLeader.text = (guildLeader != null) ? guildLeader.Name : "Nobody?";
		
		// Officers and standard members each get their own set of buttons hidden; other ranks keep
		// all buttons.
		Guild.MemberType type = GuildManagerUX.Instance.Player.Rank;
		if (type == Guild.MemberType.Officer)
		{
			foreach (var gameObject in ButtonsUnavailableToOfficers)
			{
				gameObject.SetActive( false );
			}
		}
		else if (type == Guild.MemberType.Member)
		{
			foreach (var gameObject in ButtonsUnavailableToStandardMembers)
			{
				gameObject.SetActive(false);
			}
		}
	}

	public void OnGuildEditNameClicked()
	{
		UIManager.Instance.PushDialog<NewGuildDialog>( GuildManagerUX.Instance.CurrentGuild );
	}
	/// <summary>
	/// Shows a connecting dialog, asks the guild manager to flip the public/private option, and
	/// sets the label from the Open value read right afterwards.
	/// </summary>
	public void OnGuildEditStatusClicked()
	{
		UIManager.Instance.PushDialog<ConnectingDialog>();
		GuildManagerUX.Instance.SetGuildOptionOpen( !GuildManagerUX.Instance.CurrentGuild.Open );
		GuildPublicLabel.text = GuildManagerUX.Instance.CurrentGuild.Open ? "Status: Public" : "Status: Private";
	}
	public void OnGuildEditLeaderClicked()
	{

	}
	public void OnGuildEditClicked()
	{
		UIManager.Instance.PushDialog<EditGuildDialog>( GuildManagerUX.Instance.CurrentGuild );
	}

	/// <summary>
	/// After confirmation, leaves the guild and, once that finishes, clears the cached guild feed
	/// and redraws the feed and info page.
	/// </summary>
	public void OnGuildLeaveClicked()
	{
		if (GuildManagerUX.Instance.CurrentGuild != null)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckAndX, (LocalizedString)"Are you Sure?", (LocalizedString)"Leave your current guild?",
				(LocalizedString)"YES", (LocalizedString)"NO",
				() =>
				{
					GuildManagerUX.Instance.LeaveGuild(() =>
					{
						FeedManagerUX.Instance.mGuildFeedMessages.Clear();
						PopulateGuildFeed();
						SetupGuildInfo();
					});
				},null);
		}
	}

	/// <summary>
	/// Guild search needs a session id and finished initial guild loading; otherwise a message box
	/// explains why it is unavailable.
	/// </summary>
	public void OnGuildSearchClicked()
	{
		if (string.IsNullOrEmpty(Anvil.Session.SessionID))
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Currently Offline", (LocalizedString)"Guilds not available offline.");
			return;
		}
		if (GuildManagerUX.Instance.InitialDone == false)
		{
			UIManager.Instance.ShowMessageBox( MessageBox.ButtonState.CheckOnly, (LocalizedString)"Checking Guild State", (LocalizedString)"Currently checking guild state, try again in a minute." );
			return;
		}

		SwitchTab(Tab.GuildPortal);
	}
	
	/// <summary>
	/// Copies the cached guild feed into a new GuildFeed list and shows it; an empty cache gives an
	/// empty feed.
	/// </summary>
	private void PopulateGuildFeed()
	{
        GuildFeed = new List<FeedMessage>();
        SetupGuildFeedScrollPanel();
        for (int i = 0; i < FeedManagerUX.Instance.mGuildFeedMessages.Count; i++)
        {
            GuildFeed.Add(FeedManagerUX.Instance.mGuildFeedMessages[i]);
        }
        GuildFeedScrollPanel.SetupObjects(GuildFeed);
    }

    /// <summary>
    /// Installs the guild feed row delegate once; it reads GuildFeed at call time, so each new list
    /// is used.
    /// </summary>
    private void SetupGuildFeedScrollPanel()
    {
        if (GuildFeedScrollPanel.SetupObjectFunction != null)
            return;

        GuildFeedScrollPanel.SetupObjectFunction = delegate (int i, Transform obj)
        {
            GameFeedElement message = obj.GetComponent<GameFeedElement>();
            ShowReplay(message, GuildFeed[i], Tab.Guild);
        };
    }
	
	/// <summary>
	/// Installs the guild list row delegate once and starts a search with the current search text.
	/// </summary>
	private void SetupGuildPortal()
	{
		if (GuildListScrollPanel.SetupObjectFunction == null)
		{
			GuildListScrollPanel.SetupObjectFunction = delegate(int i, Transform t)
			{
				GuildSearchElement element = t.GetComponent<GuildSearchElement>();
				if (element == null)
					return;
				
				// Rows get a 1-based position number.
				element.Setup(_guildSearch[i], i + 1);
			};
		}

		DoGuildSearch();
	}

	/// <summary>
	/// Runs only with a session id; results arrive through PopulateGuilds, which stores them for
	/// the row delegate.
	/// </summary>
	public void DoGuildSearch()
	{
		if (!string.IsNullOrEmpty(Anvil.Session.SessionID))
		{
			GuildManagerUX.Instance.SearchGuilds(GuildSearchInputField.text, string.Empty, PopulateGuilds);
		}
	}
	
	void PopulateGuilds(List<Guild> list)
	{
		_guildSearch = list;
		GuildListScrollPanel.SetupObjects(list);
	}
	
	public void OnClickCreateGuild()
	{
		UIManager.Instance.PushDialog<NewGuildDialog>();
	}

	public void OnClickViewInvites()
	{
		UIManager.Instance.PushDialog<GuildInvitesDialog>( GuildManagerUX.Instance.CurrentGuild );
	}
	#endregion

	#region Mail

	/// <summary>
	/// Installs the mail row delegate once; UpdateMail returns early until it exists, so the Mail
	/// tab must be opened through SwitchTab first.
	/// </summary>
	void SetupMailScrollPanel()
	{
		if (MailScrollPanel.SetupObjectFunction != null)
			return;
		MailScrollPanel.SetupObjectFunction = delegate(int i, Transform obj)
		{
			MailMessageObject mail = obj.GetComponent<MailMessageObject>();

			if (mail != null)
			{
				mail.Setup(this, _mailMessages[i]);
			}
		};
	}

	/// <summary>
	/// Moves new messages from the mail manager into _mailMessages, adds a system message for
	/// pending thanks, redraws the list and opens the first message when none is selected.
	/// </summary>
	void UpdateMail()
	{
		if (MailScrollPanel.SetupObjectFunction == null)
			return;

		if (MailManagerUX.Instance.newMessages || _mailPopulated < MailManagerUX.Instance._messageList.Count)
		{
			// _mailPopulated only moves forward, so each manager message is handled once; guild
			// invites are added later by CheckGuildInviteStatus, only if the invite is still
			// valid.
			while (_mailPopulated >= 0 && _mailPopulated < MailManagerUX.Instance._messageList.Count)
			{
				MailMessage message = MailManagerUX.Instance._messageList[_mailPopulated++];

				if (message.type.Equals("guild_invite"))
				{
					GuildManagerUX.Instance.GetGuild(message.gid, delegate(Guild a)
					{
						CheckGuildInviteStatus(message, a);
					});
				}
				else
				{
					_mailMessages.Add(message);
				}
			}
			MailManagerUX.Instance.newMessages = false;
		}

		// Builds the thanks text with the amount and a comma-separated list of thanking users,
		// e.g. two users A and B give "from A, B".
		if (Anvil.BuilderSim.AccumulatedThanks > 0)
		{
			string thankString = "You were thanked for your Shared Card and received " + Anvil.BuilderSim.AccumulatedThanks + " Aether from ";
			
			for (int i = 0; i < Anvil.BuilderSim.AccumulatedThankingUsers.Count; i++)
			{
				if (i != 0)
					thankString += ", ";
				
				thankString += Anvil.BuilderSim.AccumulatedThankingUsers[i];
			}
			MailMessage fakeMessage = new MailMessage(-1, "System", -1, "recieve_thanks", string.Empty, -1, "thanks_reward", false, thankString, false, null);
			if (!_mailMessages.Contains(fakeMessage))
				_mailMessages.Add(fakeMessage);
		}
		
		MailScrollPanel.SetupObjects(_mailMessages);
		
		// When a message was already selected the pane is cleared instead, so after a refresh
		// either the first message is shown or nothing is.
		if ( CurrentMailMessage == null && _mailMessages.Count > 0)
		{
			OnMailClickOpen(_mailMessages[0]);
		}
		else
		{
			SetMailButtonStates(MailButtonStates.Clear);
		}
	}

	public void OnMailFilterClicked()
	{
	}

	/// <summary>
	/// Accepting an invite while in a guild first asks to leave, then leaves and accepts in
	/// sequence; on success the invite mail is deleted and the Guild tab is shown.
	/// </summary>
	void OnMailAcceptGuildClicked()
	{
		if (CurrentMailMessage.inviteGuild == null)
			return;

		if (GuildManagerUX.Instance.CurrentGuild != null)
		{
			UIManager.Instance.ShowMessageBox( MessageBox.ButtonState.CheckAndX,  (LocalizedString)"Leave Current Guild?",
				(LocalizedString)"Leave your current guild to join this one?",  (LocalizedString)"Yes", (LocalizedString)"Cancel",
				() =>
			{
				UIManager.Instance.PushDialog<ConnectingDialog>();
				GuildManagerUX.Instance.LeaveGuild( () =>
				{
					GuildManagerUX.Instance.AcceptInvite(CurrentMailMessage.inviteGuild.GID, a =>
					{
						OnMailDeleteClicked(CurrentMailMessage);

						SwitchTab(Tab.Guild);
					});
				});
			}, ()=>
				{
					return;
				});
		}
		else
		{
			UIManager.Instance.PushDialog<ConnectingDialog>();
			GuildManagerUX.Instance.AcceptInvite(CurrentMailMessage.inviteGuild.GID, a => 
			{
				OnMailDeleteClicked(CurrentMailMessage);
				
				SwitchTab(Tab.Guild);
			});
		}
	}
	
	/// <summary>
	/// Claims the selected gift from the server and applies it locally, or consumes accumulated
	/// thanks for the synthesized thanks message.
	/// </summary>
	void OnMailAcceptGift()
	{
		if (CurrentMailMessage != null && CurrentMailMessage.giftPayload != null)
		{
			UIManager.Instance.PushDialog<ConnectingDialog>();
			Anvil.Session.ClaimGift(CurrentMailMessage.id, (res) =>
			{
				UIManager.Instance.PopDialog<ConnectingDialog>();
				
				if (res.IsError)
				{
					UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Error", (LocalizedString)$"Issue claiming gift.  {res.ErrorMessage}");
				}
				else
				{
					// Rewards are applied locally only after the server accepted the claim; only
					// card rewards are shown in the chest dialog.
					List<RandomItemResult> rewards = Anvil.BuilderSim.ClaimGift(CurrentMailMessage.giftPayload);
					List<RandomItemResult> chestRewards = new List<RandomItemResult>();
					for (int i = 0; i < rewards.Count; i++) 
					{
						if (rewards[i].Type == ProtoRandomItem.ItemType.card)
							chestRewards.Add(rewards[i]);
					}
					if (chestRewards.Count > 0)
					{
						UIManager.Instance.PushDialog<ChestRewardDialog>(new ChestRewardDialog.SetupData()
						{
							NewRewards = chestRewards,
							CurRewards = chestRewards,
						});
					}
					
					// The claimed message is removed from both the dialog list and the manager
					// list so UpdateMail cannot add it again.
					_mailMessages.Remove(CurrentMailMessage);
					MailManagerUX.Instance._messageList.Remove(CurrentMailMessage);
					CurrentMailMessage = null;
					UpdateMail();
				}
			});
		}
		else if (CurrentMailMessage != null && CurrentMailMessage.type.Equals("thanks_reward"))
		{
			ConsumeThanksCommand cmd = new ConsumeThanksCommand();
			if (cmd.CanExecute(Anvil.BuilderSim))
			{
				Anvil.UxManager.ProcessBuilderCommand(cmd);
				_mailMessages.Remove(CurrentMailMessage);
				// The thanks message exists only in this dialog, so the unread counter is lowered
				// here by hand.
				MailManagerUX.Instance.UnreadInInbox.Value--;
				CurrentMailMessage = null;
				UpdateMail();
			}
		}
	}
	/// <summary>
	/// Sends the decline without waiting for the result and deletes the invite mail right away.
	/// </summary>
	void DeclineGuildInvite()
	{
		Anvil.Session.DeclineGuildInvite(CurrentMailMessage.inviteGuild.GID, a=>{});
		OnMailDeleteClicked(CurrentMailMessage);
	}
	/// <summary>
	/// Deletes the given message or, by default, the selected one, both on the server by id and
	/// from the displayed list, then clears the reading pane.
	/// </summary>
	void OnMailDeleteClicked(MailMessage mess = null)
	{
		//Can only delete mail after server has loaded because i need their ID for server removal
		if (mess == null)
		{
			mess = CurrentMailMessage;
		}
		
		_mailPopulated = _mailPopulated--;
		MailManagerUX.Instance.MarkMailForDelete(mess.id);

		//Next delete mail from UX
		_mailMessages.Remove(mess);
		
		MailScrollPanel.Refresh(true);

		SetMailButtonStates(MailButtonStates.Clear);
	}

	/// <summary>
	/// Selects the message in the list, fills the reading pane, marks it read and sets the action
	/// buttons for its type.
	/// </summary>
	public void OnMailClickOpen(MailMessage message)
	{
		for (int i = 0; i < MailContainer.childCount; i++)
		{
			MailMessageObject msg = MailContainer.GetChild(i).GetComponent<MailMessageObject>();
			if (msg != null && msg.MyMailMessage != message)
			{
				msg.SetSelected( false );
			}
			else
			{
				msg.SetSelected( true );   
			}
		}	

		MailFromName.text = message.userName;
		if (MailFromName.text.IsNullOrEmpty())
		{
			// A blank sender name is fetched from the player summary; the callback writes it only
			// if this message is still selected and the label still exists.
			GuildManagerUX.Instance.GetPlayerSummaryInfo( message.bfid, obj =>
			{
				if (MailFromName != null && CurrentMailMessage == message)
					MailFromName.text = obj.Name;
			});
		}
		// A timestamp of -1 shows no time or date.
		MailTime.text = message.timestamp != -1L ? UIHelpers.ToDateString(message.timestamp, "h:mm tt" ) : string.Empty;
		MailDate.text = message.timestamp != -1L ? UIHelpers.ToDateString(message.timestamp, "M/dd/yyyy" ) : string.Empty;
		MailBody.text = message.message;

		if (!message.Read)
		{
			// Messages whose bfid and gid are both -1 are only marked read locally.
			if (message.bfid != -1 || message.gid != -1)
			{
				MailManagerUX.Instance.MarkMailRead(new string[] { message.id });
			}
		}

		message.Read = true;
		CurrentMailMessage = message;

		MailBody.gameObject.SetActive(true);
		MailReplyBody.gameObject.SetActive(false);

		// Guild invites get Accept/Delete, thanks and gift messages get Accept, and all others get
		// Reply/Delete or Delete.
		if (message.type.Equals("guild_invite"))
		{
			SetMailButtonStates(MailButtonStates.GuildInvite);
			if (message.inviteGuild != null)
			{
				MailBody.text = string.Format( "-GUILD INVITE-\nGuild Name: {0}\nLeader: {1}\nMembers: {2}\n{3}",
					message.inviteGuild.Name, message.inviteGuild.GetLeader().Name, message.inviteGuild.TotalMembers, message.message );
			}
		}
		else if (message.type.Equals("thanks_reward"))
		{
			SetMailButtonStates(MailButtonStates.Reward);
		}
		else if (message.giftPayload != null)
		{
			SetMailButtonStates(MailButtonStates.Reward);
			object giftTable;
			if (message.giftPayload.TryGetValue("table", out giftTable))
			{
				string table = giftTable as string;

				ProtoRandomTable randomTable = RTSData.LoadedData.GetProtoObject<ProtoRandomTable>( table );
				string icon = randomTable.Icon;
				// Gift tables without an icon use a common frame sprite.
				if (icon.IsNullOrEmpty() == true)
				{
					icon = "Back_Frame_Common";
				}

				GiftItem item = null;
				// The gift container holds one GiftItem that is reused on later opens; the prefab
				// is instantiated only the first time.
				if (MailGiftContainer.childCount > 0)
				{
					item = MailGiftContainer.GetChild(0).GetComponent<GiftItem>();
				}
				else
				{
					item = Instantiate(MailGiftPrefab).GetComponent<GiftItem>();
					item.transform.SetParent(MailGiftContainer);
				}
				item.transform.localScale = Vector3.one;
				item.Count.text = "x1";
				item.Image.sprite = UIManager.GetHackSpriteByName(icon);
				item.gameObject.SetActive(true);
			}
		}
		else
		{
			SetMailButtonStates(MailButtonStates.Reading);
		}
	}

	/// <summary>
	/// Switches the pane into an empty reply editor signed with the player's name, keeping
	/// CurrentMailMessage as the reply target.
	/// </summary>
	void OnMailClickReply()
	{
		MailFromName.text = Anvil.BuilderSim.Player.Name;
		MailTime.text = string.Empty;

		MailBody.gameObject.SetActive(false);
		MailReplyBody.text = string.Empty;
		MailReplyBody.gameObject.SetActive(true);

		SetMailButtonStates(MailButtonStates.Replying);
	}

	/// <summary>
	/// Opens the Mail tab if needed and starts a new message to the given user; the placeholder
	/// message has only a bfid and no id.
	/// </summary>
	public void OnMailClickOpenForNew(UserInfo info)
	{
		if (CurrentTab != Tab.Mail)
		{
			SwitchTab(Tab.Mail);
		}
		MailFromName.text = Anvil.BuilderSim.Player.Name;
		MailTime.text = string.Empty;

		MailBody.gameObject.SetActive(false);
		MailReplyBody.text = string.Empty;
		
		MailReplyBody.gameObject.SetActive(true);
		CurrentMailMessage = new MailMessage {bfid = info.BFID};
		SetMailButtonStates(MailButtonStates.Sending);
	}

	/// <summary>
	/// Sends the reply text to CurrentMailMessage's bfid, leaves the editor, then opens the first
	/// message in the list if there is one; empty text does nothing.
	/// </summary>
	void OnMailClickSend()
	{
		if (CurrentMailMessage != null && !MailReplyBody.text.IsNullOrEmpty())
		{
			UIManager.Instance.PushDialog<ConnectingDialog>();
			MailManagerUX.Instance.SendMailMessage(CurrentMailMessage.bfid, MailReplyBody.text);
			OnMailClickCancelReply();

			if (_mailMessages.Count > 0)
			{
				OnMailClickOpen(_mailMessages[0]);
			}
		}
	}
	/// <summary>
	/// A message without an id is a new compose, so cancelling clears the pane; otherwise the
	/// original message is shown again.
	/// </summary>
	void OnMailClickCancelReply()
	{
		if (CurrentMailMessage.id == null || CurrentMailMessage.id.Equals(string.Empty))
		{
			SetMailButtonStates(MailButtonStates.Clear);
		}
		else
		{
			OnMailClickOpen(CurrentMailMessage);
		}
	}

	/// <summary>
	/// Removes all listeners and hides every action control first, so each state wires only its own
	/// handlers, then enables the controls for the given state.
	/// </summary>
	private void SetMailButtonStates(MailButtonStates state)
	{
		ConfirmButton.onClick.RemoveAllListeners();
		MailCancelButton.onClick.RemoveAllListeners();
		SingleButton.onClick.RemoveAllListeners();

		ConfirmCancelButtons.SetActive(false);
		SingleButton.gameObject.SetActive(false);
		MailGiftContainer.gameObject.SetActive(false);
		SingleButton.transform.parent.gameObject.SetActive(true);
		
		NoMailLabel.SetActive(state == MailButtonStates.Clear);
		MailDivider.SetActive(state != MailButtonStates.Clear);
		
		SingleButton.image.color = UIManager.Instance.GreenButton;
		
		switch (state)
		{
			case MailButtonStates.Reading:
				// System messages cannot be replied to, so they get a single red Delete button.
				if (CurrentMailMessage.isSystem)
				{
					SingleButton.gameObject.SetActive(true);
					SingleButtonText.text = "Delete";
					SingleButton.image.color = UIManager.Instance.RedButton;
					SingleButton.onClick.AddListener(() => OnMailDeleteClicked());
				}
				else
				{
					ConfirmCancelButtons.SetActive(true);
					ConfirmButtonText.text = "Reply";
					CancelButtonText.text = "Delete";
					ConfirmButton.onClick.AddListener( OnMailClickReply );
					MailCancelButton.onClick.AddListener(() => OnMailDeleteClicked());
				}
				break;
			case MailButtonStates.Replying:
				ConfirmCancelButtons.SetActive(true);
				ConfirmButtonText.text = "Send";
				CancelButtonText.text = "Cancel";
				ConfirmButton.onClick.AddListener( OnMailClickSend );
				MailCancelButton.onClick.AddListener( OnMailClickCancelReply );
				break;
			// Clearing also deselects every mail row and sets CurrentMailMessage to null.
			case MailButtonStates.Clear:
				MailBody.text = string.Empty;

				MailBody.gameObject.SetActive(true);
				MailReplyBody.gameObject.SetActive(false);

				SingleButton.transform.parent.gameObject.SetActive(false);

				MailFromName.text = string.Empty;
				MailTime.text = string.Empty;
				MailDate.text = string.Empty;

				for (int i = 0; i < MailContainer.childCount; i++)
				{
					MailMessageObject msg = MailContainer.GetChild(i).GetComponent<MailMessageObject>();
					if (msg != null)
					{
						msg.SetSelected( false );
					}
				}
				CurrentMailMessage = null;
				break;
			
			case MailButtonStates.GuildInvite:
				ConfirmCancelButtons.SetActive(true);
				ConfirmButtonText.text = "Accept";
				CancelButtonText.text = "Delete";
				ConfirmButton.onClick.AddListener( OnMailAcceptGuildClicked );
				MailCancelButton.onClick.AddListener( DeclineGuildInvite );
				break;
			case MailButtonStates.Sending:
				ConfirmCancelButtons.SetActive(true);
				ConfirmButtonText.text = "Send";
				CancelButtonText.text = "Cancel";
				ConfirmButton.onClick.AddListener( OnMailClickSend );
				MailCancelButton.onClick.AddListener( OnMailClickCancelReply );
				break;
			case MailButtonStates.Reward:
				SingleButton.gameObject.SetActive( true );
				SingleButtonText.text = "Accept";
				SingleButton.onClick.AddListener( OnMailAcceptGift );
				MailGiftContainer.gameObject.SetActive(true);
				break;
		}			
	}
	/// <summary>
	/// Adds a guild invite to the mail list only if the server still reports an invite from that
	/// guild; a stale invite is deleted instead.
	/// </summary>
	private void CheckGuildInviteStatus(MailMessage message, Guild guild)
	{
		if (message == null || guild == null)
			return;

		GuildManagerUX.Instance.Invited(guild.GID, a =>
		{
			//UI could be destroyed while we wait
			if (gameObject == null)
				return;
			if (a)
			{
				if (MailScrollPanel == null)
					return;

				message.inviteGuild = guild;
				_mailMessages.Add(message);
				MailScrollPanel.Refresh(true);
			}
			else
				OnMailDeleteClicked(message);
		});
	}

	/// <summary>
	/// Returns the sibling index of the first mail object, in hierarchy order and including
	/// inactive ones, whose timestamp is at or before the given one, or 0 when none is. Example:
	/// timestamps 300, 200, 100 and a query of 250 give the index of the 200 row.
	/// </summary>
	public int FindPosition(long timestamp)
	{
		MailMessageObject[] mails = MailContainer.GetComponentsInChildren<MailMessageObject>(true);

		for (int i = 0; i < mails.Length; i++)
		{
			if (mails[i].MyMailMessage.timestamp <= timestamp)
				return mails[i].transform.GetSiblingIndex();
		}

		return 0;
	}
	#endregion

	#region Leaderboard
	/// <summary>
	/// Shows the unlock hint below the required player level; otherwise fills the leaderboard from
	/// cached data or requests it.
	/// </summary>
	private void SetupLeaderboard()
	{
		ProtoPropertyBag bag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("player_rank_requirements");
		// A missing key gives 0, which unlocks the leaderboard at any level.
		int pvpRankReq = bag.GetInt("pvp_rank_req", 0);

		//lock 
		bool pvpUnlocked = Anvil.BuilderSim.GetPlayerLevel() >= pvpRankReq;

		// The checks rely on Unity's overloaded null check to stop when the dialog was destroyed.
		if(this == null || LeaderboardUnlockLabel == null || this.transform == null || this.gameObject == null)
			return;

		LeaderboardUnlockLabel.gameObject.SetActive(!pvpUnlocked);
		if (!pvpUnlocked)
		{
			LeaderboardUnlockLabel.text = "Unlock Multiplayer at Player Rank " + pvpRankReq + "!";
		}
		else
		{
			if (LeaderboardScrollPanel.SetupObjectFunction == null)
			{
				LeaderboardScrollPanel.SetupObjectFunction = delegate(int i, Transform t)
	            {
	                LeaderboardCard card = t.GetComponent<LeaderboardCard>();
	                if (card == null)
	                    return;
	                card.SetData(LeaderboardManagerUX.Instance.LeaderboardData[i]);
	            };
			}
			
			if (LeaderboardManagerUX.Instance.LeaderboardData != null)
			{
				LeaderboardScrollPanel.SetupObjects(LeaderboardManagerUX.Instance.LeaderboardData);
			}
			else
			{
				RefreshLeaderboard();
			}
		}
	}
	
	/// <summary>
	/// Requests leaderboard data and, in the callback, finds the local player's and the viewed
	/// user's places, shows the player's own card only if found, refills the panel and sets the
	/// rank label.
	/// </summary>
	private void RefreshLeaderboard()
	{
		LeaderboardManagerUX.Instance.GetLeaderboard((leaderboardList) =>
		{
			// The callback can arrive after the dialog or its labels were destroyed, so it returns
			// early then.
			if(this == null || this.transform == null || this.gameObject == null || PlayerLeaderboardCard == null || Rank == null)
				return;

			bool found = false;
			int rank = 0;

			if (leaderboardList != null)
			{
				for (int i = 0; i < leaderboardList.Count; i++)
				{
					LeaderboardCard.LeaderboardData data = leaderboardList[i];
					if (data == null)
					{
						BFDebug.Assert("RefreshLeaderboard: null leaderboardData at index {0}", i);
						continue;
					}
					if (data.playerBfid == Anvil.BuilderSim.BFID  && PlayerLeaderboardCard != null)
					{
						PlayerLeaderboardCard.SetData(data);
						_playerPvPRank = data.place;
						found = true;
					}

					if (_viewingOtherUser != null && _viewingOtherUser.BFID == data.playerBfid)
					{
						rank = data.place;
					}
				}
			}
			else
			{
				BFDebug.Assert("RefreshLeaderboard: leaderboardList is null");
			}

			if (PlayerLeaderboardCard == null)
			{
				BFDebug.Assert("RefreshLeaderboard: PlayerLeaderboardCard is null");
			}
			else if (PlayerLeaderboardCard.transform.parent == null)
			{
				BFDebug.Assert("RefreshLeaderboard: PlayerLeaderboardCard.transform.parent is null");
			}
			else
			{
				PlayerLeaderboardCard.transform.parent.gameObject.SetActive( found );
			}

			// Calls SetupLeaderboard again so the panel is filled with the data that just arrived.
			SetupLeaderboard();

			if (Rank == null)
			{
				BFDebug.Assert("RefreshLeaderboard: Rank is null");
			}
			else if (_viewingOtherUser == null)
			{
				// A place of 0 means not found and shows "-".
				Rank.SetText(_playerPvPRank > 0 ? _playerPvPRank.ToString() : "-");
			}
			else
			{
				Rank.SetText(rank > 0 ? rank.ToString() : "-");
			}
		});
	}
	
	/// <summary>
	/// Same rank lookup as the RefreshLeaderboard callback but on the cached list; it expects
	/// LeaderboardData to be non-null.
	/// </summary>
	public void SetupDataFromCachedLeaderboard()
	{
		bool found = false;
		int rank = 0;
		for (int i = 0; i < LeaderboardManagerUX.Instance.LeaderboardData.Count; i++)
		{
			LeaderboardCard.LeaderboardData data = LeaderboardManagerUX.Instance.LeaderboardData[i];
			if (data.playerBfid == Anvil.BuilderSim.BFID)
			{
				PlayerLeaderboardCard.SetData(data);
				_playerPvPRank = data.place;
				found = true;
			}

			if (_viewingOtherUser != null && _viewingOtherUser.BFID == data.playerBfid)
			{
				rank = data.place;
			}
		}
		PlayerLeaderboardCard.transform.parent.gameObject.SetActive( found );
		LeaderboardScrollPanel.SetupObjects(LeaderboardManagerUX.Instance.LeaderboardData);
		if (_viewingOtherUser == null)
		{
			Rank.SetText(_playerPvPRank > 0 ? _playerPvPRank.ToString() : "-");
		}
		else
		{
			Rank.SetText(rank > 0 ? rank.ToString() : "-");
		}
	}

	/// <summary>
	/// Returns the leaderboard place for a BFID, or -1 when it is not listed.
	/// </summary>
	private int GetRank(long bfid)
	{
		foreach (var item in LeaderboardManagerUX.Instance.LeaderboardData)
		{
			if (item.playerBfid == bfid)
			{
				return item.place;
			}
		}

		return -1;
	}
	#endregion

	#region Profile
	/// <summary>
	/// Fills the profile page for another user, or for the local player when user is null; the
	/// resource widgets stay enabled only for the local player.
	/// </summary>
	public void SetupProfile(UserInfo user = null) 
	{
		_viewingOtherUser = user;

		TrophiesWidget.enabled = user == null;
		GodLevelWidget.enabled = user == null;
		PlayerLevelWidget.enabled = user == null;
		// Placeholder until the leaderboard lookup below sets the rank.
		Rank.SetText("---");

		if (LeaderboardManagerUX.Instance.LeaderboardData == null)
		{
			RefreshLeaderboard();
		}
		else
		{
			SetupDataFromCachedLeaderboard();
			if (_viewingOtherUser == null)
			{
				Rank.SetText(_playerPvPRank > 0 ? _playerPvPRank.ToString() : "-");
			}
			else
			{
				Rank.SetText(GetRank(_viewingOtherUser.BFID).ToString());
			}
		}
		RTSBuilderSim builderSim = Anvil.BuilderSim;
		RTSPlayer player = builderSim.Player;

		PlayerName.SetText(user != null ? user.Name : player.Name);

		if (user == null)
		{
			int pct = builderSim.GetPlayerWinPercent();
			WinPercent.SetText($"Win Rate: {(pct > -1 ? pct.ToString() : "-")}%");
		}
		else
		{
			WinPercent.SetText(string.Empty);
		}

		//dev check, if a player has no god something went wrong on a dev machine
		if (user != null && user.Patron.IsNullOrEmpty())
		{
			string log = $"User {user.BFID} has no god";
			Anvil.Session.SendClientException("0", log);
			user.Patron = "zeus";
		}
		// Falls back to the default god prototype when the lookup returns null.
		ProtoGod god = user == null ? builderSim.GetCurrentGod() : RTSData.LoadedData.GetProtoObject<ProtoGod>(user.Patron);
		if (god == null)
		{
			god = RTSData.LoadedData.GetProtoObject<ProtoGod>("zeus");
		}

		MarbleBG.sprite = UIManager.GetHackSpriteByName(god.VersusBackgroundImage);
		MarbleBG.color = Color.white;
		GodImage.sprite = UIManager.GetHackSpriteByName(god.GodLargeIcon);
		GodName.SetText(god.GodFriendlyName);

		// The local player's guild name comes from the guild manager and another user's from their
		// info; null means no guild and shows the no-guild label.
		string guildName = user == null ? GuildManagerUX.Instance.CurrentGuild != null ? GuildManagerUX.Instance.CurrentGuild.Name : null : user.Guild;
		NoGuildLabel.SetActive(guildName == null);
		ProfileGuildInfoPanel.SetActive(guildName != null);
		
		if (guildName != null)
		{
			ProfileGuildName.SetText(guildName);
			GuildRank.SetText(user == null 
				? GuildManagerUX.Instance.GetGuildMemberRank(player.BFID).ToString() 
				: ((Guild.MemberType)user.GuildRank).ToString());
			
			GuildTrophies.SetText( "0" );
		}

		Followers.SetText($"{(user == null ? FollowerManagerUX.Instance.Followers.Count : user.Followers)} Followers");
		Friends.SetText($"{(user == null ? FollowerManagerUX.Instance.TotalFriends : user.Friends)} Friends");
		Followed.SetText($"{(user == null ? FollowerManagerUX.Instance.Following.Count : user.Followed)} Followed");

		GodSlider.Show(false, -1f);

		if (user != null)
		{
			// Closes the connecting dialog and shows the other user's level and trophies in place
			// of the player's own values.
			UIManager.Instance.PopDialog<ConnectingDialog>();
			PlayerLevelWidget.ResourceValue.SetText( user.Level.ToString( ) );
			TrophiesWidget.ResourceValue.SetText( user.Trophies.ToString( ) );
			GodLevelWidget.ResourceValue.SetText( "-" );
		}
	}

	/// <summary>
	/// Account and god changes are only offered on the local player's own profile.
	/// </summary>
	public void OnProfileNameClick()
	{
		if (_viewingOtherUser != null)
			return;

		UIManager.Instance.PushDialog<AccountDialog>();
	}

	public void OnProfileGodClick()
	{
		if (_viewingOtherUser != null)
			return;

		UIManager.Instance.PushDialog<ChangeGodDialog>( );
	}

	public void OnProfileOptionsClick()
	{
		SwitchTab(Tab.Options);
	}

	public void OnProfileLeaderboardClick()
	{
		SwitchTab(Tab.Leaderboard);
	}

	public void OnLogClick()
	{
		SwitchTab(Tab.Log);
	}

	public void OnShopClick()
	{
		UIManager.Instance.PushDialog<ShopDialog>();
	}
	
	#endregion

	#region Options

	/// <summary>
	/// Shows version and id, then maps the current music and effects volumes to _audioSettings
	/// entries by exact float match.
	/// </summary>
	private void SetupOptions()
	{
		ClientLabel.SetText($"Client Version: <color=yellow>{Anvil.CurrentConfig.GetValue<string>("bundleVersion")}");
		IDLabel.SetText($"Anvil ID: <color=yellow>{Anvil.BuilderSim.Player.BFID}");

		float musicVolume = BFAudioManager.GetMusicVolume();
		_currentMusicVolume = _audioSettings.FindIndex( audioObj => audioObj.Volume == musicVolume);
		
		float sFXVolume = BFAudioManager.GetEffectsVolume();
		_currentSFXVolume = _audioSettings.FindIndex( audioObj => audioObj.Volume == sFXVolume );
		
		SetAudioLevel( MusicLabel, "Music", _currentMusicVolume );
		SetAudioLevel( SoundFXLabel, "Sound FX", _currentSFXVolume );
	}

	public void OnOptionsLanguageClicked()
	{
		UIManager.Instance.PushDialog<LanguageDialog>();
	}

	public void OnOptionsFeedbackClicked()
	{
		UIManager.Instance.PushDialog<FeedbackDialog>();
	}

	public void OnOptionsRaveClicked()
	{
		Anvil.ShowRave();
	}

	public void OnOptionsMusicLevelClicked()
	{
		SetAudioLevel( MusicLabel, "Music", _currentMusicVolume + 1 );
	}

	public void OnOptionsSFXLevelClicked()
	{
		SetAudioLevel( SoundFXLabel, "Sound FX", _currentSFXVolume + 1 );
	}

	/// <summary>
	/// Wraps the index into the list, stores and applies the chosen volume and updates the label.
	/// Example: Low is index 3, 3 + 1 gives 4, 4 % 4 gives 0, which is Off.
	/// </summary>
	private void SetAudioLevel( TextMeshProUGUI label, string prefix, int audioLevel )
	{
		audioLevel %= _audioSettings.Count;
		// An index of -1 stays -1 after the modulo and changes nothing; the next click gives 0,
		// which is Off.
		if ( audioLevel >= 0 && audioLevel < _audioSettings.Count )
		{
			AudioObj audioObj = _audioSettings[ audioLevel ];
			// The label argument decides whether the music or the effects volume is changed.
			if ( label == MusicLabel )
			{
				_currentMusicVolume = audioLevel;
				PlayerPrefs.SetFloat("MusicVolume", audioObj.Volume);
				BFAudioManager.SetMusicVolume(audioObj.Volume, false);
			}
			else
			{
				_currentSFXVolume = audioLevel;
				PlayerPrefs.SetFloat("SFXVolume", audioObj.Volume);
				BFAudioManager.SetEffectsVolume(audioObj.Volume, false);
			}


			PlayerPrefs.Save();
			label.SetText($"{prefix}: {audioObj.Label}");

		}
	}

	public void OnPrivacyPolicyClicked()
	{
		Application.OpenURL("http://www.publisher.example/company/privacy.html");
	}

	public void OnTOSClicked()
	{
		Application.OpenURL("http://www.publisher.example/company/terms.html");
	}

	public void OnHelpClicked()
	{
		Application.OpenURL("https://support.publisher.example/hc/en-us/articles/229825507");
	}

	public void OnForumsClicked()
	{
		OpenURL("https://forums.publisher.example");
	}

	/// <summary>
	/// Empty or null URLs are ignored.
	/// </summary>
	void OpenURL(string url)
	{
		if (url.IsNullOrEmpty())
		{
			return;
		}

		Application.OpenURL(url);
	}
	#endregion

	#region PvP Log
	/// <summary>
	/// Shows match count and win rate, builds the battle log list on the first visit and refreshes
	/// replay status of the cached list on later ones.
	/// </summary>
	private void SetupPvP()
	{
		if (_currentBattleLogs != null)
		{
			Anvil.Session.UpdateReplayStatus(_currentBattleLogs);
		}
		RTSBuilderSim builderSim = Anvil.BuilderSim;

		PvPMatchesPlayed.SetText($"{builderSim.AttackRecordManager.MatchesFought} Matches Played");

		int pct = builderSim.GetPlayerWinPercent();
		PvPWinPercent.SetText($"Win Rate: {(pct > -1 ? pct.ToString() : "-")}%");

		// The delegate doubles as a first-visit flag, so the log list is built once per dialog and
		// later records are not added.
		if (PvPLogsScrollPanel.SetupObjectFunction == null)
		{
			Anvil.Session.UpdateReplayStatus(builderSim.AttackRecordManager.AttackRecords.Values);
			_currentBattleLogs = new List<AttackRecord>();
			foreach (var record in builderSim.AttackRecordManager.AttackRecords.Values)
			{
				// Records whose defender BFID is -1 are left out of the list.
				if (record.DefenderInfo.BFID != -1)
				{
					_currentBattleLogs.Add(record);
				}
				// Unviewed defense records of the local player are marked viewed when the log is
				// first opened.
				if (record.IsDefenseRecord(Anvil.BuilderSim.Player.BFID) && !record.Viewed)
				{
					Anvil.UxManager.ProcessBuilderCommand(new MarkAttackRecordViewedCommand(record.RecordId));
				}
			}
			// Reverses the record dictionary's enumeration order for display.
			_currentBattleLogs.Reverse();

			PvPLogsScrollPanel.SetupObjectFunction = (i,t) =>
			{
				BattleLogItem battleLog = t.GetComponent<BattleLogItem>();
				if (battleLog == null)
				{
					return;
				}

				battleLog.Setup(_currentBattleLogs[i], (id, expanded) =>
				{
					_selectedBattleLogs[id] = expanded;
					PvPLogsScrollPanel.Refresh();
				}, userInfo =>
				{
					SwitchTab(Tab.Profile);
					SetupProfile(userInfo);
				}, _selectedBattleLogs.GetOrDefault(_currentBattleLogs[i].RecordId, false));
			};
		}
		PvPLogsScrollPanel.SetupObjects(_currentBattleLogs);
	}
	#endregion

	#region Daily Rewards
	[Header("Daily Rewards")]
	public GameObject RewardIconSquarePrefab;
	public GameObject ClaimFX;
	public Transform[] RewardsPanels;

	/// <summary>
	/// Builds the month's reward icons once; later visits only hide the claim effect.
	/// </summary>
	private void SetupRewards()
	{
		if (MonthOfRewards != null)
		{
			ClaimFX.SetActive(false);
			
			return;
		}
		
		MonthOfRewards = Anvil.BuilderSim.RetrieveCurrentCalendarRewardMonth();
		
		for (int i = 0; i < MonthOfRewards.Count; i++)
		{
			GameObject obj = Instantiate(RewardIconSquarePrefab);
			// Seven days per panel: day index 6 goes to panel 0, 7 to panel 1 and 20 to panel 2.
			obj.transform.SetParent(RewardsPanels[(int)Math.Floor(i / 7D)]);
			obj.gameObject.SetActive(true);
			obj.transform.localScale = Vector3.one;

			CalendarRewardItem rewardObj = obj.GetComponent<CalendarRewardItem>();

			// Each day shows the first item of its reward table and a 1-based day number.
			rewardObj.Setup( MonthOfRewards[i].mItems[0], i + 1, PlayClaimFX );
		}
	}

	/// <summary>
	/// Moves the claim effect onto the clicked reward, then reparents it three levels up keeping
	/// its world position, so it stays in place but outside the reward's own container.
	/// </summary>
	private void PlayClaimFX(GameObject reward)
	{
		ClaimFX.transform.SetParent(reward.transform);
		ClaimFX.transform.localPosition = Vector3.zero;
		ClaimFX.transform.SetParent(reward.transform.parent.parent.parent, true);
		ClaimFX.SetActive(true);

		DailyRewardsPip.SetActive(false);
	}
	
	#endregion
}
