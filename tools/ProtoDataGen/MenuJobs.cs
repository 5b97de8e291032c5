// The protos the menu jobs need (tests/Game.Tests/MenuJobTests.cs): the build menu's categories
// (build limits), which the placeable building cards name as their Category and their buildings as
// their build limit, and the player rank the campaign menu and the leaderboard require for PvP.
// Each body mirrors its class's Load.
using System.Collections.Generic;

namespace ProtoDataGen
{
	public static partial class Content
	{
		/// <summary>
		/// The build limit of each card the build menu places (RTSCardManager.GetSortedPlaceableBuildings
		/// lists the building cards with a foundation name, temples left out): the wall in wall_limit, the
		/// other placeable buildings in tower_limit.
		/// </summary>
		static readonly Dictionary<string, string> sMenuBuildLimits = new Dictionary<string, string>
		{
			{ "cards/wall", "build_limits/wall_limit" },
			{ "cards/house", "build_limits/tower_limit" },
		};

		/// <summary>
		/// The build limit of a card ("cards/name"), or null: ProtoCard.Category (PlaceCardOverlay,
		/// RTSCardManager.GetSortedPlaceableBuildings, PlaceCardOnFoundationCommand) and the
		/// ProtoBuilding.BuildLimitId of its buildings (BuyBuildingCommand).
		/// </summary>
		static string MenuBuildLimit(string card)
		{
			string limit;
			return card != null && sMenuBuildLimits.TryGetValue(card, out limit) ? limit : null;
		}

		static partial void DefineMenuJobs(ProtoFile f)
		{
			// ProtoBuildLimits.Load: name, category sprite, hidden, the limit at each player level (one
			// entry: every level). PlaceCardOverlay offers tower_limit alone while the FTUE runs, then
			// every category that is not hidden and has cards; "Walls" is the name it and
			// BuildingCategoryButton take for the wall category; RemoveWall reads wall_limit. The wall
			// limit counts each wall segment of the town (GetNumBuildingsOfCategory, GetBuildingsOfLimitId).
			f.Add("build_limits", "tower_limit", b => { b.StrOrEmpty("Towers"); b.StrOrEmpty(""); b.Bool(false); b.Int(1); b.Int(4); });
			f.Add("build_limits", "wall_limit", b => { b.StrOrEmpty("Walls"); b.StrOrEmpty(""); b.Bool(false); b.Int(1); b.Int(200); });

			// ProtoPropertyBag.Load: entries (key, kind 1 integer, value). The player rank PvP needs
			// (CampaignMenu.Setup, LeaderboardDialog.Setup, SocialDialog's Leaderboard tab): the first.
			AddBag(f, "player_rank_requirements", "pvp_rank_req", 1);
		}
	}
}
