using System.Collections.Generic;

using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Server;
using EVVONEX.Stats;
using EVVONEX.UX.RTS;

using UnityEngine;

/// <summary>
/// GuildManagerUX
/// 	Stores GuildUX module data.
/// </summary>
public class GuildManagerUX
{
	/// <summary>
	/// Seconds between background reloads of the player's guild. Update counts it down by
	/// Time.deltaTime, and SetupGuild resets it when a reply arrives.
	/// </summary>
	private static float TIME_UNTIL_NEXT_POLL = 60.0f;
	private const int SEARCH_MAX_RESULTS = 20;

	/// <summary>
	/// Created lazily on first access. Kill clears it, so the next Instance access builds a fresh
	/// manager with empty caches and no chat.
	/// </summary>
	private static GuildManagerUX			_instance      = null;
	public static GuildManagerUX Instance
	{
		get
		{
			if ( _instance == null )
			{
				_instance = new GuildManagerUX();
			}

			return _instance;
		}
	}

	public bool 										InitialDone					= false;
	public Guild 										CurrentGuild				= null;
	/// <summary>
	/// Counts down only while CountingDownToGetLatestGuildData is true. It can go below zero before
	/// the next poll fires.
	/// </summary>
	public float 										timeUntilNextCheck			= 0.0f;
	public Guild.GuildMember							Player						= null;
	public ChatManagerUX 								GuildChatManagerInstance 	= null;
	/// <summary>
	/// Only one poll can be in flight at a time. Update clears this when it sends a request, and
	/// only SetupGuild sets it again.
	/// </summary>
	public bool											CountingDownToGetLatestGuildData = false;

	/// <summary>
	/// Entries are never evicted or refreshed, so a cached summary stays until Kill drops the
	/// instance.
	/// </summary>
	public Dictionary<long, GuildSummaryInfo>			GuildInfoCache				= new Dictionary<long, GuildSummaryInfo>();
	public Dictionary<long, EVVONEX.PELMEVEL.RTS.UserInfo>		UserInfoCache				= new Dictionary<long, EVVONEX.PELMEVEL.RTS.UserInfo>();


	/// <summary>
	/// Kill this instance.
	/// 	Called on ux reload.
	/// </summary>
	/// <returns>void</returns>
	public void Kill()
	{
		// Only the static reference is dropped. Callbacks already handed to the server still point
		// at this old object and will update it, not the new instance.
		_instance	= null;
	}

	/// <summary>
	/// InitialGetGuild
	/// 	Grabs guild from server initially
	/// </summary>
	/// <returns>void</returns>
	public void InitialGetGuild()
	{
		// A guild is requested only when the session is logged in and the sim player has a guild.
		// Otherwise the initial load is marked finished straight away.
		if ( !string.IsNullOrEmpty(Anvil.Session.SessionID) &&
			  Anvil.Session.Sim != null &&
			  Anvil.Session.Sim.Player != null &&
			  Anvil.Session.Sim.Player.GuildID != -1
			)
		{
			Anvil.Session.LoadPlayerGuild( this.SetupGuild );
		}
		else
		{
			InitialDone = true;
		}
	}

	/// <summary>
	/// SetupGuild
	/// 	Creates Guild instance for game.
	/// </summary>
	/// <param name="res">Server response state</param>
	/// <returns>void</returns>
	public void SetupGuild( Response res )
	{
		// The countdown restarts on every reply, including errors. A failed load is therefore
		// retried one full interval later, not immediately.
		timeUntilNextCheck					= TIME_UNTIL_NEXT_POLL;
		CountingDownToGetLatestGuildData	= true;

		if ( res.IsError )
		{
			InitialDone = true;
		}
		else
		{
			// ProcessGuildData returns null on any malformed field. That null replaces the cached
			// guild, so a bad reply clears CurrentGuild.
			CurrentGuild = this.ProcessGuildData(res.JSONObject);

			UpdateGuildRelatedStateCommand updateCommand = new UpdateGuildRelatedStateCommand();

			if ( CurrentGuild == null )
			{
				InitialDone = true;

				// The guild-related state is refreshed even when no guild came back, so the sim
				// can reflect being guildless.
				if ( updateCommand.CanExecute(Anvil.BuilderSim, null) )
				{
					Anvil.UxManager.ProcessBuilderCommand(updateCommand);
				}

				return;
			}

			// GuildID is filled in only if it is still -1. An existing ID in the builder sim is
			// never overwritten here.
			if ( Anvil.BuilderSim.Player != null &&
				 Anvil.BuilderSim.Player.GuildID == -1 )
			{
				Anvil.BuilderSim.Player.GuildID = this.CurrentGuild.GID;
			}

			this.UpdateGuildInvites();

			// The chat manager is created only once, so later polls keep the same chat instance. A
			// channel or language change in a later poll does not reach it.
			if ( this.GuildChatManagerInstance == null )
			{
				this.GuildChatManagerInstance 	= new ChatManagerUX() {  _chatIndex    = 0,
															  IsGuildChat  = true,
															  _chatChannel = (int) this.CurrentGuild.Channel,
															  _language    = this.CurrentGuild.Lang
														   };
			}

			// A negative GWID means no active war, so war polling is started only for a real war
			// ID.
			if ( CurrentGuild.WarInfo != null &&
				 CurrentGuild.WarInfo.GWID >= 0 )
			{
				GuildWarManagerUX.Instance.InitiatePoll(false, null);
			}

			// InitialDone is set before the overlay refresh and the state command, so code they
			// trigger sees the initial load as finished.
			InitialDone  = true;

			if(UIManager.Instance.IsDialogOnStack<BuilderOverlay>())
			{
				UIManager.Instance.GetTopDialog<BuilderOverlay>().UpdatePlayerName();
			}

			if ( updateCommand.CanExecute(Anvil.BuilderSim, null) )
			{
				Anvil.UxManager.ProcessBuilderCommand(updateCommand);
			}
		}
	}


	public Guild ProcessGuildData( Dictionary<string, object> data )
	{
		// Any invite whose key is not a number fails the whole parse, just like a missing required
		// field.
		const bool FAIL_ON_EMPTY_INVITE 		= true;

		// These -1 and empty values stay only when a field is optional. The period timestamp and
		// both point totals are never read from data, so they always keep these defaults.
		long  gid 								= -1;
		bool open 								= true;
		string name 							= string.Empty;
		string motto 							= string.Empty;
		string motd 							= string.Empty;
		string lang 							= string.Empty;
		string cc 								= string.Empty;
		long  channel 							= -1;
		long gmBfid 							= -1;
		long createdTimestamp 					= -1;
		long updatedTimestamp 					= -1;
		long periodTimestamp 					= -1;
		int points_total 						= 0;
		int points_period 						= 0;

		List<Guild.GuildMember> members 		= new List<Guild.GuildMember>();
		List<Guild.GuildInvite> invites 		= new List<Guild.GuildInvite>();

		bool attemptError 						= false;

		// Each required field that is missing or unreadable sets attemptError. Reading continues
		// so that every field is tried before the result is decided.
		attemptError |= !UIHelpers.AttemptToGetLongFromDictionary(data, "gid", ref gid, true);
		attemptError |= !UIHelpers.AttemptToGetBoolFromDictionary(data, "open", ref open, true);
		attemptError |= !UIHelpers.AttemptToGetStringFromDictionary(data, "name", ref name, true);
		attemptError |= !UIHelpers.AttemptToGetStringFromDictionary(data, "motto", ref motto, true);
		attemptError |= !UIHelpers.AttemptToGetStringFromDictionary(data, "motd", ref motd, true);
		attemptError |= !UIHelpers.AttemptToGetStringFromDictionary(data, "lang", ref lang, true);
		attemptError |= !UIHelpers.AttemptToGetStringFromDictionary(data, "cc", ref cc, true);
		attemptError |= !UIHelpers.AttemptToGetLongFromDictionary(data, "chan", ref channel, true);
		attemptError |= !UIHelpers.AttemptToGetLongFromDictionary(data, "created", ref createdTimestamp, true);
		attemptError |= !UIHelpers.AttemptToGetLongFromDictionary(data, "updated", ref updatedTimestamp, true);
		// master and social are optional, so their absence does not fail the parse.
		UIHelpers.AttemptToGetLongFromDictionary(data, "master", ref gmBfid, false);

		Dictionary<string, object> social 		= null;
		UIHelpers.AttemptToGetDictionaryFromDictionary(data, "social", ref social, false);

		Dictionary<string, object> members_data = null;
		attemptError |= !UIHelpers.AttemptToGetDictionaryFromDictionary(data, "members", ref members_data, true);

		// On an error the member loop is skipped. Invites are still read, but the method returns
		// null at the end anyway.
		if ( attemptError )
		{
			BFDebug.DevLog("ProcessGuildData data error!");
		}
		else if ( members_data != null )
		{
			foreach (KeyValuePair<string, object> pair in  members_data )
			{
				Dictionary<string, object> value = pair.Value as Dictionary<string, object>;

				if ( value == null )
				{
					BFDebug.DevLog("ProcessGuildData data error for member: " + pair.Key + "!");
					continue;
				}

				Guild.GuildMember member 		= new Guild.GuildMember();

				member.BFID 					= -1;
				member.GID 						= gid;
				member.JoinedTimestamp			= -1;
				member.Rank						= Guild.MemberType.Member;

				// A member whose key is not a numeric BFID is skipped without a log entry. Members
				// with non-dictionary data are logged before being skipped.
				if ( !long.TryParse(pair.Key, out member.BFID) )
				{
					continue;
				}

				UIHelpers.AttemptToGetLongFromDictionary(value, "join", ref member.JoinedTimestamp, false);
				// Rank defaults to Member when the field is missing or cannot be parsed.
				UIHelpers.AttemptToGetEnumFromDictionary<Guild.MemberType>(value, "rank", ref member.Rank, false);

				if ( social != null )
				{
					Dictionary<string, object> memberSocialInfo = null;
					UIHelpers.AttemptToGetDictionaryFromDictionary(social, member.BFID.ToString(), ref memberSocialInfo, false);
					if ( memberSocialInfo != null )
					{
						EVVONEX.PELMEVEL.RTS.UserInfo info = EVVONEX.PELMEVEL.RTS.UserInfo.CreateFrom(memberSocialInfo);
						member.SetInfoFields(info);
					}
				}

				members.Add(member);

				// Player is set only when the local user is found. If the user is absent, Player
				// keeps its value from an earlier parse.
				if ( member.BFID == Anvil.Session.BFID )
				{
					Player = member;
				}
			}
		}

		Dictionary<string, object> invite_data  = null;
		// A missing invites dictionary counts as an error and makes the method return null.
		attemptError |= !UIHelpers.AttemptToGetDictionaryFromDictionary(data, "invites", ref invite_data, true);
		if ( invite_data != null )
		{
			foreach ( KeyValuePair<string, object> pair in  invite_data )
			{
				long toBFID 					= -1;
				if ( !long.TryParse(pair.Key, out toBFID) )
				{
					BFDebug.DevLog("ProcessGuildData data error for invite " + pair.Key + "!");
					attemptError |= FAIL_ON_EMPTY_INVITE;
					continue;
				}

				Dictionary<string, object> value = pair.Value as Dictionary<string, object>;
				if ( value == null )
				{
					BFDebug.DevLog("ProcessGuildData data error for invite: " + pair.Key + "!");
					attemptError = true;
					continue;
				}

				Guild.GuildInvite invite   		= new Guild.GuildInvite()
													{
														ToBFID				= toBFID
													};

				attemptError |= !UIHelpers.AttemptToGetLongFromDictionary(value, "fromBfid", ref invite.FromBFID, true);
				UIHelpers.AttemptToGetStringFromDictionary(value, "fromName", ref invite.FromName, false);

				// attemptError is cumulative, so after the first bad invite, every later invite is
				// skipped too.
				if ( !attemptError )
				{
					invites.Add(invite);
				}

				// Get invitee info from social data if availible.
				if ( social != null )
				{
					Dictionary<string, object> inviteeData = null;
					UIHelpers.AttemptToGetDictionaryFromDictionary(social, invite.ToBFID.ToString(), ref inviteeData, false);

					// These defaults apply only when the social entry exists. Without it the
					// invite keeps whatever ToName and ToLevel the object starts with. For
					// example, BFID 42 becomes "User_42" if no name is present.
					if ( inviteeData != null )
					{
						invite.ToName					= "User_" + invite.ToBFID;
						invite.ToLevel					= -1;

						UIHelpers.AttemptToGetStringFromDictionary(inviteeData, "name", ref invite.ToName, false);
						UIHelpers.AttemptToGetIntFromDictionary(inviteeData, "level", ref invite.ToLevel, false);
					}
				}
			}
		}

		if ( !attemptError )
		{
			Guild guild = new Guild()
						{
							GID				 	= gid,
							Open				= open,
							Name				= name,
							Motto				= motto,
							MOTD				= motd,
							Lang				= lang,
							CC					= cc,
							Channel				= channel,
							GuildmasterBFID		= gmBfid,
							CreatedTimestamp	= createdTimestamp,
							UpdatedTimestamp	= updatedTimestamp,
							PeriodTimestamp		= periodTimestamp,
							Points_total		= points_total,
							Points_period		= points_period,
							GuildMembers 		= members,
							GuildInvites		= invites == null ? new List<Guild.GuildInvite>() : invites,
							TotalMembers 		= members.Count
						};

			return guild;
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Update this instance.
	/// 	This function will update the player's guild data with the server on an interval, if the player has a valid guild.
	/// </summary>
	/// <returns>void</returns>
	public void Update()
	{
		// The countdown runs only while the sim player has a guild. Chat below still updates
		// either way.
		if( Anvil.Session.Sim != null
			&& Anvil.Session.Sim.Player != null
			&& Anvil.Session.Sim.Player.GuildID != -1 )
		{
			// The poll fires only when the time has run out and no request is pending. While a
			// request is pending, the timer keeps decreasing.
			if ( timeUntilNextCheck <= 0.0f && CountingDownToGetLatestGuildData )
			{
				Anvil.Session.LoadPlayerGuild( this.SetupGuild );

				CountingDownToGetLatestGuildData = false;
				// Don't reset timeUntilNextCheck here, wait till response from Anvil.Session.LoadPlayerGuild( this.SetupGuild );
			}
			else
			{
				timeUntilNextCheck -= Time.deltaTime;
			}
		}

		// Update chat
		if ( this.GuildChatManagerInstance != null )
		{
			this.GuildChatManagerInstance.Update();
		}
	}

	/// <summary>
	/// Sends a request without touching the countdown flags. The reply still goes through
	/// SetupGuild, which resets the timer and re-arms polling.
	/// </summary>
	public void InitiatePoll()
	{
		if( Anvil.Session.Sim != null
			&& Anvil.Session.Sim.Player != null
			&& Anvil.Session.Sim.Player.GuildID != -1 )
		{
			Anvil.Session.LoadPlayerGuild( this.SetupGuild );
		}
	}

	/// <summary>
	/// NewlyCreatedGuild
	/// 	Setup Guild after a confirmation, from the sever, that a guild has been created.
	/// </summary>
	/// <param name="currentGuild">Current guild.</param>
	public void NewlyCreatedGuild( Dictionary<string, object> currentGuild )
	{
		// No null check follows this call, so a malformed creation reply makes the next lines
		// throw.
		this.CurrentGuild = this.ProcessGuildData( currentGuild );

		if ( Anvil.BuilderSim.Player != null &&
			 Anvil.BuilderSim.Player.GuildID == -1 )
		{
			Anvil.BuilderSim.Player.GuildID = this.CurrentGuild.GID;
		}

		this.UpdateGuildInvites();

		// Unlike SetupGuild, this always replaces any existing chat manager with one on the new
		// guild's channel.
		this.GuildChatManagerInstance = new ChatManagerUX() {  _chatIndex    = 0,
															  IsGuildChat  = true,
															  _chatChannel = (int) this.CurrentGuild.Channel,
															  _language    = this.CurrentGuild.Lang
														   };

		InitialDone = true;

		// Dialogs are closed before GuildJoinedDialog is pushed, so the joined dialog ends up on
		// top.
		UIManager.Instance.PopDialog<NewGuildDialog>();
		UIManager.Instance.PopDialog<ConnectingDialog>();
		UIManager.Instance.PushDialog<GuildJoinedDialog>( CurrentGuild );

		Anvil.ActiveUX.RaiseEvent( RTSBaseModeUX.RTSUXEventType.GuildChanged );	// Fire event on ourselfs.
	}


	/// <summary>
	/// Asks for player info for every invitee. Matching invites are filled in later by
	/// GuildInviteUpdateResponse.
	/// </summary>
	public void UpdateGuildInvites()
	{
		if ( CurrentGuild == null )
			return;

		// Construct list of bfids of players with invalid data to pass to PlayerInfoManagerUX.GetNeededPlayerInfo(...)
		List<long> userBFIDsToUpdate = new List<long>();
		for ( int i = 0; i < CurrentGuild.GuildInvites.Count; i++ )
		{
			userBFIDsToUpdate.Add(CurrentGuild.GuildInvites[i].ToBFID);
		}

		// GetNeededPlayerInfo will return the User Info we need.
		PlayerInfoManagerUX.Instance.GetNeededPlayerInfo(userBFIDsToUpdate, this.GuildInviteUpdateResponse);
	}

	public void GuildInviteUpdateResponse( List<EVVONEX.PELMEVEL.RTS.UserInfo> users )
	{
		// The guild may have been cleared, for example by leaving, before the player info came
		// back.
		if ( CurrentGuild == null )
			return;

		if ( users == null )
			return;

		for ( int i = 0; i < users.Count; i++ )
		{
			EVVONEX.PELMEVEL.RTS.UserInfo user = users[i];

			if ( user == null )
			{
				BFDebug.Assert("GuildInviteUpdateResponse - received null UserInfo from GetNeededPlayerInfo");
				continue;
			}

			// A BFID can match more than one invite, and every match gets updated.
			for ( int j = 0; j < CurrentGuild.GuildInvites.Count; j++ )
			{
				Guild.GuildInvite member = CurrentGuild.GuildInvites[j];

				if ( member.ToBFID != user.BFID )
					continue;

				member.ToName 			= user.Name;
				member.ToTrophies 		= user.Trophies;
				member.ToLevel 			= user.Level;
				member.ready 			= true;
			}
		}
	}


	/// <summary>
	/// Assumes CurrentGuild is not null. This and the next two lookups throw when the player has no
	/// guild.
	/// </summary>
	public bool IsUserInGuild(long bfid)
	{
		for ( int i = 0; i < CurrentGuild.GuildMembers.Count; i++ )
		{
			if ( CurrentGuild.GuildMembers[i].BFID == bfid )
			{
				return true;
			}
		}

		return false;
	}

	public Guild.MemberType GetGuildMemberRank(long bfid)
	{
		for ( int i = 0; i < CurrentGuild.GuildMembers.Count; i++ )
		{
			if ( CurrentGuild.GuildMembers[i].BFID == bfid )
			{
				return CurrentGuild.GuildMembers[i].Rank;
			}
		}

		// None means the BFID is not a member of the current guild.
		return Guild.MemberType.None;
	}

	public bool IsUserInvited(long bfid )
	{
		for ( int i = 0; i < CurrentGuild.GuildInvites.Count; i++ )
		{
			if ( CurrentGuild.GuildInvites[i].ToBFID == bfid )
			{
				return true;
			}
		}

		return false;
	}

	#region Guild Configuration Calls

	/// <summary>
	/// SetGuildOptions
	/// 	Calls server to set guild options
	/// </summary>
	/// <param name="Name">Name of the guild</param>
	/// <param name="Motto">Guild Motto</param>
	/// <param name="MOTD">Message of the day</param>
	/// <param name="language">Guild Language</param>
	/// <param name="countrycode">Guild ISO Countrycode</param>
	public void SetGuildOptions(string Name = "", string Motto = "", string MOTD = "", string language = "", string countrycode = "")
	{
		// Passing null for the open flag leaves it out of this call. SetGuildOptionOpen below
		// sends only that flag, with empty strings for the text fields.
		Anvil.Session.SetGuildOptions(
				      Name,
				      Motto,
				      MOTD,
				      null,
				      language,
				      countrycode,
				      OptionsChange
				      );
	}

	/// <summary>
	/// Sets the guild option open.
	/// </summary>
	/// <param name="Open">If set to <c>true</c> open.</param>
	public void SetGuildOptionOpen(bool Open)
	{
		Anvil.Session.SetGuildOptions(string.Empty, string.Empty, string.Empty, Open, string.Empty, string.Empty, OptionsChange);
	}

	/// <summary>
	/// OptionsChange
	/// 	Handles response after options have been sent to server.
	/// </summary>
	/// <param name="res">Server response state</param>
	/// <returns>void</returns>
	public void OptionsChange(Response res)
	{
		UIManager.Instance.PopDialog<ConnectingDialog>();

		if (res.IsError)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Change", res.ErrorMessage);
		}
		else
		{
			// On success the reply holds the full guild, which replaces the local copy.
			CurrentGuild = this.ProcessGuildData(res.JSONObject);
			UpdateGuildInvites();

			InitialDone = true;

			EVVONEX.Anvil.Anvil.ActiveUX.RaiseEvent( RTSBaseModeUX.RTSUXEventType.GuildInfoUpdated );
		}
	}

	#endregion

	#region Search Guilds Calls

	/// <summary>
	/// Guild search server call.
	/// </summary>
	/// <param name="guild">Guild name filter.</param>
	/// <param name="player">Player name filter.</param>
	/// <param name="callback">Callback.</param>
	public void SearchGuilds(string guild, string player,
				 System.Action<List<Guild>> callback)
	{
		// The player filter comes first in GuildSearch's arguments, the reverse of this method's
		// parameter order.
		Anvil.Session.GuildSearch(player, guild,
					  string.Empty, SEARCH_MAX_RESULTS,
					  (a) => ParseSearch(a, callback));
	}


	/// <summary>
	/// Receive search data from server (GetGuildList call), for list view of serched guilds.
	/// </summary>
	/// <param name="res">Server response.</param>
	public void ParseSearch(Response res, System.Action<List<Guild>> callback)
	{
		// On error the callback is never called, so callers get no reply at all.
		if (res.IsError)
		{
			return;
		}


		List<Guild> sevguilds = new List<Guild>();
		//search results are guild objects in a list
		List<object> seralguilds = (List<object>)res.Data;
		foreach (var sa in seralguilds)
		{
			//convert each one to a dictionary
			var p = (Dictionary<string, object>)sa;
			//process dictionary

			long gid    = -1;
			string cc   = string.Empty;
			bool open   = true;
			string name = string.Empty;
			string motto= string.Empty;
			string lang = string.Empty;
			long size   = -1;

			object obj;
			bool success = true;
			if (p.TryGetValue("gid", out obj))
				gid = (long)obj;
			else
				success = false;
			if (p.TryGetValue("cc", out obj))
				cc = (string)obj;
			else
				success = false;
			if (p.TryGetValue("open", out obj))
				open = (bool)obj;
			else
				success = false;
			if (p.TryGetValue("name", out obj))
				name = (string)obj;
			else
				success = false;

			if (p.TryGetValue("motto", out obj))
				motto = (string)obj;
			else
				success = false;
			if (p.TryGetValue("lang", out obj))
				lang = (string)obj;
			else
				success = false;
			// A missing size field, like any other missing field, drops this guild from the
			// results instead of failing the whole search.
			if (p.TryGetValue("size", out obj))
				size = (long)obj;
			else
				success = false;

			//make a new guild out of that information
			if (success)
			{
				var guild = new Guild()
				{
					GID          = gid,
					Open         = open,
					Name         = name,
					Motto        = motto,
					Lang         = lang,
					CC           = cc,
					TotalMembers = (int)size
				};

				sevguilds.Add(guild);
			}
			else
			{
				BFDebug.Assert("Invalid Guild, could not be processed");
			}
		}
		if (callback != null)
		{
			callback.Invoke(sevguilds);
		}
	}

	#endregion

	#region Guild Join calls

	public void GetGuild(long guildId, System.Action<Guild> callback)
	{
		Anvil.Session.LoadGuild(guildId,
					(a) => RecieveGuild(a, callback)
					);
	}
	
	public void RecieveGuild(Response res, System.Action<Guild> callback)
	{
		// Error replies are not checked here. Whatever ProcessGuildData makes of the reply,
		// possibly null, is passed straight to the callback.
		Guild guild = ProcessGuildData(res.JSONObject); // modified data from sever

		if (callback != null)
		{
			callback.Invoke(guild);
		}
	}

	/// <summary>
	/// Invited to the specified guild.
	/// </summary>
	/// <param name="guildId">Guild identifier.</param>
	/// <param name="callback">Callback.</param>
	public void Invited(long guildId, System.Action<bool> callback)
	{
		Anvil.Session.CheckInviteStatus(
					guildId,
					(a) => InvitedHandler(a, callback)
					);
	}

	/// <summary>
	/// Invited handler.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="callback">Callback.</param>
	public void InvitedHandler(Response res, System.Action<bool> callback)
	{
		if (res.IsError)
		{
			if (callback != null)
			{
				callback.Invoke(false);
			}
		}
		else if (callback != null)
		{
			callback.Invoke((bool)res.Data);
			return;
		}
	}

	/// <summary>
	/// Accepts the invite.
	/// </summary>
	/// <param name="guildID">Guild I.</param>
	/// <param name="callback">Callback.</param>
	public void AcceptInvite(long guildID, System.Action<Guild> callback)
	{
		Anvil.Session.AcceptGuildInvite(
			guildID,
			(a) => JoinGuildResponseHandler(a, callback)
			);
	}

	/// <summary>
	/// Joins the new guild
	/// </summary>
	/// <param name="guildID">Guild I.</param>
	/// <param name="callback">Callback.</param>
	public void JoinGuild(long guildID, System.Action<Guild> callback)
	{
		Anvil.Session.JoinGuild(guildID,
			(a) => JoinGuildResponseHandler(a, callback)
			);
	}

	/// <summary>
	/// Join guild response handler.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="callback">Callback.</param>
	private void JoinGuildResponseHandler(Response res, System.Action<Guild> callback)
	{
		if (res.IsError)
		{
			UIManager.Instance.PopDialog<ConnectingDialog>();
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Join", res.ErrorMessage);
		}
		else
		{
			CurrentGuild = this.ProcessGuildData(res.JSONObject); // modified data from sever
			UpdateGuildInvites();

			// The old chat manager is always replaced so that chat follows the joined guild's
			// channel.
			GuildChatManagerInstance = null;
			GuildChatManagerInstance = new ChatManagerUX() {  _chatIndex    = 0,
															  IsGuildChat  = true,
															  _chatChannel = (int) CurrentGuild.Channel,
															  _language    = CurrentGuild.Lang
														   };

			UIManager.Instance.PopDialog<ConnectingDialog>();

			// The callback runs before the sim's GuildID is updated and before the state command,
			// so it sees the new guild but the old sim state.
			if ( callback != null )
			{
				callback.Invoke(CurrentGuild);
			}


			Anvil.BuilderSim.Player.GuildID	= CurrentGuild.GID;
			
			UpdateGuildRelatedStateCommand updateCommand = new UpdateGuildRelatedStateCommand();

			if ( updateCommand.CanExecute( Anvil.BuilderSim, null ) )
			{
				Anvil.UxManager.ProcessBuilderCommand( updateCommand );
				// The join is logged only when the state command can run.
				StatsTracking.LogBFEGuildJoin();
			}

			// QuestUX event fiering for joining a guild.	// Technically this should be in LoadManagerUX.cs, but to save a round trip call
			if ( QuestManagerUX.Instance != null )			// to the server, LOADS and LOADP the guild after we join it have been removed.
			{
				QuestManagerUX.Instance.FireEvent( new EventDescription( "join_guild", string.Empty, string.Empty, "1" ) );
			}
		}
	}

	#endregion Guild join calls

	#region Admin calls

	/// <summary>
	/// Disinvite the specified playerID.
	/// </summary>
	/// <param name="bfid">Bfid.</param>
	/// <param name="callback">Callback.</param>
	public void Disinvite(long bfid, System.Action<bool> callback)
	{
		Anvil.Session.UninviteToGuild(bfid,
			(a) => DisinviteHandler(a, bfid, callback)
			);
	}

	/// <summary>
	/// Kick the specified playerID.
	/// </summary>
	/// <param name="bfid">Bfid.</param>
	public void KickFromGuild(long bfid)
	{
		Anvil.Session.KickFromGuild(bfid,
			(a) => KickHandler(a, bfid)
			);
	}

	/// <summary>
	/// Server response for kicking.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="bfid">Bfid.</param>
	public void KickHandler(Response res, long bfid)
	{
		if (res.IsError)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Kick", res.ErrorMessage);
		}
		else
		{

			// The member is removed locally on success, without reloading the roster. The
			// roster-changed event fires even on error.
			for (int i = 0; i < CurrentGuild.GuildMembers.Count; i++)
			{
				if (CurrentGuild.GuildMembers[i].BFID == bfid)
				{
					CurrentGuild.GuildMembers.Remove(CurrentGuild.GuildMembers[i]);

					StatsTracking.LogBFEGuildKick(bfid);

					break;
				}
			}
		}

		Anvil.ActiveUX.RaiseEvent( RTSBaseModeUX.RTSUXEventType.GuildRosterChanged );

		UIManager.Instance.PopDialog<ConnectingDialog>();
	}

	/// <summary>
	/// Server response for disinviting.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="bfid">Bfid.</param>
	/// <param name="callback">Callback.</param>
	private void DisinviteHandler(Response res, long bfid, System.Action<bool> callback)
	{
		if (res.IsError)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Disinvite", res.ErrorMessage);
			// Both branches call the callback without a null check, so a callback is required.
			callback.Invoke(false);
		}
		else
		{

			for (int i = 0; i < CurrentGuild.GuildInvites.Count; i++)
			{
				if (CurrentGuild.GuildInvites[i].ToBFID == bfid)
				{
					CurrentGuild.GuildInvites.Remove(CurrentGuild.GuildInvites[i]);
					break;
				}
			}
			callback.Invoke(true);
		}

		UIManager.Instance.PopDialog<ConnectingDialog>();
	}

	/// <summary>
	/// Promote the user indicated by bfid.
	/// </summary>
	/// <param name="bfid">Bfid.</param>
	public void Promote(long bfid)
	{
		// Rank codes sent to the server here: 1 for promote, 2 for demote and 0 for guildmaster.
		// The local ranks set in the handlers must match.
		Anvil.Session.SetGuildRank(bfid, 1, 
			(a) => PromoteHandler(a, bfid)
		);
	}

	/// <summary>
	/// Server response for promoting.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="bfid">Bfid.</param>
	public void PromoteHandler(Response res, long bfid)
	{
		if (res.IsError)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Promote", res.ErrorMessage);
		}
		else
		{
			for (int i = 0; i < CurrentGuild.GuildMembers.Count; i++)
			{
				if (CurrentGuild.GuildMembers[i].BFID == bfid)
				{
					CurrentGuild.GuildMembers[i].Rank = Guild.MemberType.Officer;
				}
			}

			StatsTracking.LogBFEGuildPromote(bfid);
		}

		Anvil.ActiveUX.RaiseEvent( RTSBaseModeUX.RTSUXEventType.GuildRosterChanged );

		UIManager.Instance.PopDialog<ConnectingDialog>();
	}

	/// <summary>
	/// Demote the specified user indicated by bfid.
	/// </summary>
	/// <param name="bfid">Bfid.</param>
	public void Demote(long bfid)
	{
		Anvil.Session.SetGuildRank(bfid, 2,
			(a) => DemoteHandler(a, bfid)
		);
	}

	/// <summary>
	/// Server response for demoting.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="bfid">Bfid.</param>
	public void DemoteHandler(Response res, long bfid)
	{
		if (res.IsError)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Demote", res.ErrorMessage);
		}
		else
		{
			for (int i = 0; i < CurrentGuild.GuildMembers.Count; i++)
			{
				if (CurrentGuild.GuildMembers[i].BFID == bfid)
				{
					CurrentGuild.GuildMembers[i].Rank = Guild.MemberType.Member;
				}
			}

			StatsTracking.LogBFEGuildDemote(bfid);
		}

		Anvil.ActiveUX.RaiseEvent( RTSBaseModeUX.RTSUXEventType.GuildRosterChanged );

		UIManager.Instance.PopDialog<ConnectingDialog>();
	}

	/// <summary>
	/// Make the user indicated by bfid gaurdmaster.
	/// </summary>
	/// <param name="bfid">Bfid.</param>
	public void MakeGuildmaster(long bfid)
	{
		Anvil.Session.SetGuildRank(bfid, 0,
			(a) => MakeGuildMasterHandler(a, bfid)
		);
	}

	/// <summary>
	/// Server response for making a guild master.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="bfid">Bfid.</param>
	public void MakeGuildMasterHandler(Response res, long bfid)
	{
		if (res.IsError)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Unable to Make Leader", res.ErrorMessage);
		}
		else
		{
			for (int i = 0; i < CurrentGuild.GuildMembers.Count; i++)
			{
				if (CurrentGuild.GuildMembers[i].BFID == bfid)
				{
					CurrentGuild.GuildMembers[i].Rank = Guild.MemberType.Leader;
				}
			}

			// On success the local player steps down to Officer, since the leader role passes to
			// the target.
			Player.Rank = Guild.MemberType.Officer;
		}

		Anvil.ActiveUX.RaiseEvent( RTSBaseModeUX.RTSUXEventType.GuildRosterChanged );

		UIManager.Instance.PopDialog<ConnectingDialog>();
	}
	#endregion

	#region Cancel calls
	/// <summary>
	/// Leaves the current guild.
	/// </summary>
	/// <param name="leftCallback">Callback.</param>
	public void LeaveGuild(System.Action leftCallback)
	{
		// The dialog pushed here is popped by the handler on both success and error.
		UIManager.Instance.PushDialog<ConnectingDialog>();
		Anvil.Session.LeaveGuild((response) => LeaveGuildResponseHandler(response, leftCallback));
	}

	/// <summary>
	/// Server response for leaving guilds.
	/// </summary>
	/// <param name="res">Res.</param>
	/// <param name="callback">Callback.</param>
	private void LeaveGuildResponseHandler(Response res, System.Action callback)
	{
		if (res.IsError)
		{
			UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "You can never leave", res.ErrorMessage);
		}
		else
		{
			StatsTracking.LogBFEGuildLeave();

			// Local guild state is cleared before the state command runs, so the command sees the
			// player as guildless.
			CurrentGuild = null;
			Player = null;
			GuildChatManagerInstance = null;
			Anvil.BuilderSim.Player.GuildID = (-1);

			UpdateGuildRelatedStateCommand updateCommand = new UpdateGuildRelatedStateCommand();
			
			if ( updateCommand.CanExecute( Anvil.BuilderSim, null ) )
			{
				// GuildChanged and the caller's callback run only when the command can execute and
				// its reply arrives. Otherwise leftCallback is never called.
				Anvil.UxManager.ProcessBuilderCommand( updateCommand, delegate( Response response )
																	  {
																          Anvil.ActiveUX.RaiseEvent( RTSBaseModeUX.RTSUXEventType.GuildChanged );
																		  callback();
																	  }, null );
			}

			FeedManagerUX.Instance.mGuildFeedMessages.Clear();
		}

		UIManager.Instance.PopDialog<ConnectingDialog>();
	}
	#endregion


	#region Guild & Player Info Cache Functions
	/// <summary>
	/// Gets the guild summary info for the specified guild by id.
	///	Will check cache, and query the server if the guild is not in the cache.
	/// </summary>
	/// <returns>The guild summary info.</returns>
	/// <param name="gid">Guild Id.</param>
	public GuildSummaryInfo GetGuildSummaryInfo( long gid, System.Action<GuildSummaryInfo> callback  )
	{
		// On a cache miss this returns null at once, and the callback runs later. On a server
		// error the callback never runs and nothing is cached.
		GuildSummaryInfo info 	= null;

		if ( GuildInfoCache.TryGetValue(gid, out info) )
		{
			if ( callback != null )
			{
				callback(info);
			}
		}
		else
		{
			Anvil.Session.GetGuildInfo(gid, delegate(Response res)
											{
												if ( res.IsError )
												{
												}
												else
												{
													Dictionary<string, object> data = res.Data  as Dictionary<string, object>;

													info = new GuildSummaryInfo();
													info.ParseData(data);

													GuildInfoCache[gid] = info;

													if ( callback != null )
													{
														callback(info);
													}
												}
											});
		}

		return info;
	}


	/// <summary>
	/// Gets the player summary info for the speciffied player.
	/// 	Will check for a cache of summary info for the speciffied user, and send a GETUP's if there is a cache miss.
	/// </summary>
	/// <returns>The player summary info.</returns>
	/// <param name="bfid">Bfid of player.</param>
	/// <param name="callback">Callback to call when we recieve server response of GETUP</param>
	public EVVONEX.PELMEVEL.RTS.UserInfo GetPlayerSummaryInfo( long bfid, System.Action<EVVONEX.PELMEVEL.RTS.UserInfo> callback  )
	{
		// Works like GetGuildSummaryInfo. A miss returns null now, and an error or empty reply
		// means the callback is never called.
		EVVONEX.PELMEVEL.RTS.UserInfo info 	= null;

		if ( UserInfoCache.TryGetValue(bfid, out info) )
		{
			if ( callback != null )
			{
				callback(info);
			}
		}
		else
		{
			Anvil.Session.GetUserInfoByBFID(bfid, delegate(Response res)
													{
														if ( res.IsError )
														{
														}
														else
														{
															List<object> data = res.Data as List<object>;
															if ( data != null && data.Count >= 1 )
															{
																Dictionary<string, object> public_info = data[0] as Dictionary<string, object>;
																info = EVVONEX.PELMEVEL.RTS.UserInfo.CreateFrom(public_info);
																UserInfoCache[bfid] = info;

																if ( callback != null )
																{
																	callback(info);
																}
															}
														}
													});

		}
		return info;
	}
	#endregion Guild & Player Info Cache Functions

}
