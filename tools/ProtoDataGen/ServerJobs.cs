// The protos the server jobs need (shop, in-app purchase, gifts, guild creation): a shop category,
// shop items bought with gems, one bought in the store, one sent as a gift, the random table the
// gift grants, and the guild creation cost; the feed types the feed jobs share and show, with the
// quests of the feed items. Each body mirrors its class's Load.
using System;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static partial class Content
	{
		static partial void DefineServerJobs(ProtoFile f)
		{
			// ProtoShopCategory.Load: name, description, priority, hidden, hint icon.
			f.Add("shop_category", "resources", b => { b.Str("Resources"); b.Str("Gold and gems."); b.Int(1); b.Bool(false); b.Str(""); });
			f.Add("shop_category", "gifts", b => { b.Str("Gifts"); b.Str("Presents for friends."); b.Int(2); b.Bool(false); b.Str(""); });

			// Type 1 resource, 3 random table; recipient 0 self, 1 friends; cost type 0 store, 1 resource.
			// A pile of gold for 10 gems; 100 gems from the store (product "gems_small", in the gems category of
			// SocialJobs.cs); a gift of gold for 5 gems.
			f.Add("shop_item", "gold_small", b => WriteShopItem(b, "Pile of Gold", "shop_category/resources", (int)ProtoShopItem.ProtoShopItemType.resource, (int)ProtoShopItem.ProtoShopRecipient.self, "resources/gold", 500, (int)ProtoShopItem.ProtoShopItemCostType.resource, "resources/gems", 10, ""));
			f.Add("shop_item", "gems_small", b => WriteShopItem(b, "Sack of Gems", "shop_category/gems", (int)ProtoShopItem.ProtoShopItemType.resource, (int)ProtoShopItem.ProtoShopRecipient.self, "resources/gems", 100, (int)ProtoShopItem.ProtoShopItemCostType.IAP, null, 1, "gems_small"));
			f.Add("shop_item", "gift_gold", b => WriteShopItem(b, "Gift of Gold", "shop_category/gifts", (int)ProtoShopItem.ProtoShopItemType.randomtable, (int)ProtoShopItem.ProtoShopRecipient.friends, "random_tables/gift_gold", 1, (int)ProtoShopItem.ProtoShopItemCostType.resource, "resources/gems", 5, ""));

			// The gift's table: 200 gold.
			AddGoldTable(f, "gift_gold", "gold", 200);

			// ProtoPropertyBag.Load: entries (key, kind, value); kind 1 integer, 4 proto id.
			f.Add("properties", "create_guild_cost", b =>
			{
				b.Int(2);
				b.Str("cost");
				b.Int(1);
				b.Int(500);
				b.Str("cost_id");
				b.Int(4);
				b.Ref("resources/gold");
			});

			DefineFeedTypes(f);
		}

		/// <summary>
		/// The feed types (ProtoFeedType, "feedtypes"): the ones FeedManagerUX shares by name, each
		/// category's default (empty subcategory) where the category has one, a local feed item
		/// shown while its quest is active, and a server feed type tied to a later quest.
		/// </summary>
		static void DefineFeedTypes(ProtoFile f)
		{
			// The quest a local feed item is shown on: active from the start, never completed by
			// itself (a False completion node), completed by clicking the item
			// (InitiateGameFeedQuestCommand); and the quest after it.
			f.Add("quests", "feed_follow_friends", b => WriteFeedQuest(b, null, 9201));
			f.Add("quests", "feed_join_guild", b => WriteFeedQuest(b, "quests/feed_follow_friends", 9202));

			// Each with its own priority and type id.
			int typeId = 1;
			Action<string, string, string, string, bool, string> add = (name, category, subCategory, text, isLocal, quest) =>
			{
				int id = typeId++;
				f.Add("feedtypes", name, b => WriteFeedType(b, category, subCategory, text, id, isLocal, quest));
			};
			add("BuildingUpgrade", "upgrade", "", "{0} upgraded a building.", false, null);
			add("TownCenterUpgrade", "upgrade", "town_center", "{0} upgraded the town center.", false, null);
			add("TempleUpgrade", "upgrade", "temple", "{0} upgraded a temple.", false, null);
			add("UnitUpgrade", "unit", "", "{0} upgraded a unit.", false, null);
			add("UnitUpgradeMax", "unit", "max", "{0} mastered a unit.", false, null);
			add("RankUp", "progress", "rank", "{0} reached a new rank.", false, null);
			add("LeaderboardRank", "progress", "leaderboard", "{0} climbed the leaderboard.", false, null);
			add("ReplayData", "battle", "replay", "{0} shared a battle.", false, null);
			add("FeedQuest", "quest", "", "{0} finished a quest.", false, null);
			add("FollowFriends", "tip", "follow", "Follow your friends to see their news here.", true, "quests/feed_follow_friends");
			add("JoinGuildTip", "tip", "guild", "Join a guild to share news with it.", false, "quests/feed_join_guild");
			// The other types GameFeedElement.Setup compares every entry with (ProtoFeedType's named types),
			// each in a category of its own, as IsSubcategoryOf matches on the category; AvengeRequest in
			// the "attack" category of AR_UnAvenged and AR_Avenged (BattleJobs.cs), which
			// GameFeedElement.SetupAvengeRequest shows as avenge requests.
			add("SendGift", "gift", "", "{0} sent a gift.", false, null);
			add("BattleResults", "battle_result", "", "{0} fought a battle.", false, null);
			add("ConnectionChange", "connection", "", "{0} made a new connection.", false, null);
			add("GuildMembership", "guild_membership", "", "{0} joined a guild.", false, null);
			add("GuildInvite", "guild_invite", "", "{0} was invited to a guild.", false, null);
			add("AvengeRequest", "attack", "", "{0} asks to be avenged.", false, null);
		}

		/// <summary>
		/// ProtoQuest.Load of a quest outside the quest viewer, after the required quest if any, whose
		/// completion node (False, with its UID) never completes, marked complete once completed.
		/// </summary>
		static void WriteFeedQuest(Body b, string requiredQuest, int uid)
		{
			b.Refs(requiredQuest != null ? new[] { requiredQuest } : new string[0]); // required quests
			b.Int(0); // counters
			b.Bool(true); b.Int((int)EVVONEX.PELMEVEL.RTS.ProtoData.ProtoQuestLogicNode.LogicType.False); b.Int(uid); // completion requirement node, its UID
			b.Bool(false); b.Bool(false); // activation, failure requirement nodes
			WriteQuestFlags(b, true);
			b.Bool(false); b.Bool(false); // display in quest viewer (no details follow), manager activated
			b.Ref(null); b.Ref(null); // rewards on activation, on completion
			WriteQuestTail(b, 0, EVVONEX.PELMEVEL.RTS.LimitType.Once);
		}

		/// <summary>
		/// ProtoShopItem.Load: name, description (else the name), category, priority, min/max level, icon,
		/// type, recipient, proto, quantity, cost type, cost resource, cost amount, boolean, two values,
		/// the four product ids (generic, Android, Google, Amazon) and the FTUE-only flag.
		/// </summary>
		static void WriteShopItem(Body b, string name, string category, int type, int recipient, string proto, int quantity,
			int costType, string costResource, int costAmount, string productId, string description = null, bool ftueOnly = false)
		{
			b.Str(name);
			b.Str(description ?? name + ".");
			b.Ref(category);
			b.Int(1);
			b.Int(0);
			b.Int(int.MaxValue);
			b.Str("");
			b.Int(type);
			b.Int(recipient);
			b.Ref(proto);
			b.Int(quantity);
			b.Int(costType);
			b.Ref(costResource);
			b.Fixed(costAmount);
			b.Bool(false);
			b.Int(0);
			b.Int(0);
			b.Str(productId);
			b.Str("");
			b.Str("");
			b.Str("");
			b.Bool(ftueOnly);
		}
	}
}
