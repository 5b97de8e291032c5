// The protos the card jobs need (deck, card collection, gods and temple, boosts, quests, the daily
// calendar): a second battle card (archer), a consumable card, a second god (hades) with his
// temple, the temple switch cost, a boost sold in the "boosts" shop category, two quests shown in the
// quest viewer with rewards (one completed by the UX), and the calendar's day tables. Each body mirrors its class's Load.
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static partial class Content
	{
		static partial void DefineCardJobs(ProtoFile f)
		{
			// A battle card the deck can hold (tagged for the battle deck), and a consumable one.
			f.Add("unit_ux", "archer", b => WriteUnitUx(b, "Units/Archer"));
			f.Add("units", "archer", b => WriteUnit(b, null, "archer", "infantry", "melee", true, "archer", "health_unit", "damage_unit", Tag("Mortal")));
			f.Add("card_ux", "archer", b => WriteCardUx(b, "Archer", "A bowman."));
			f.Add("cards", "archer", b => WriteCard(b, "archer", ProtoCardEffect.EffectType.Unit, "units/archer", false, (int)ProtoCard.Tags.unit, ProtoCard.ProtoCardTagBits.Battle_Pos));
			f.Add("card_ux", "firebomb", b => WriteCardUx(b, "Firebomb", "Burns once."));
			f.Add("cards", "firebomb", b => WriteCard(b, "firebomb", ProtoCardEffect.EffectType.Unit, "units/archer", true, (int)ProtoCard.Tags.spell, ProtoCard.ProtoCardTagBits.Battle_Pos));

			// The god "hades" (RTSBuilderSim.GetCurrentGod: before the FTUE ends, a temple named "hades" is his, any other is Zeus's): his temple, his level and his signature card, the archer.
			AddBuilding(f, "temple_hades", "Temple of Hades", "temple", 3, 3, "health_building", Tag("Temple"));
			f.Add("god_level", "hades_1", b => { b.Int(100); b.Int(1); b.Ref(null); b.Ref(null); });
			f.Add("god", "hades", b => WriteGod(b, "Hades", "#602080", "Lord of the underworld.", "archer", ""));

			// ProtoPropertyBag.Load: entries (key, kind, value); kind 1 integer, 4 proto id.
			// Switching temples costs 100 gold and the next switch waits an hour.
			f.Add("properties", RTSGOD.FavorTempleSwitchCost, b =>
			{
				b.Int(3);
				b.Str("switch_resource"); b.Int(4); b.Ref("resources/gold");
				b.Str("gold"); b.Int(1); b.Int(100);
				b.Str("time"); b.Int(1); b.Int(3600);
			});

			// A gold boost, sold for 20 gems in the "boosts" category (offered while the FTUE runs,
			// ProtoShopItem.GetShopItems), its card (the boost tag only) and ProtoEconomicBoost.Load:
			// duration, resources, amount, card. The category is hidden: ShopDialog makes no tab for it
			// (PurchaseShopItemCommand grants no boost); BoostsDialog and PurchaseBoostCardCommand
			// list its items (ProtoShopCategory.BoostCategory).
			f.Add("shop_category", "boosts", b => { b.Str("Boosts"); b.Str("Favors of the gods."); b.Int(3); b.Bool(true); b.Str(""); });
			f.Add("economic_boost", "boost_gold", b => { b.Fixed(3600); b.Str("gold"); b.Fixed(2); b.Ref("cards/boost_gold"); });
			f.Add("card_ux", "boost_gold", b => WriteCardUx(b, "Golden Favor", "More gold for an hour."));
			f.Add("cards", "boost_gold", b => WriteCard(b, "boost_gold", ProtoCardEffect.EffectType.Boost, "economic_boost/boost_gold", false, (int)ProtoCard.Tags.boost));
			f.Add("shop_item", "boost_gold", b => WriteShopItem(b, "Golden Favor", "shop_category/boosts", (int)ProtoShopItem.ProtoShopItemType.boost,
				(int)ProtoShopItem.ProtoShopRecipient.self, "cards/boost_gold", 1, (int)ProtoShopItem.ProtoShopItemCostType.resource, "resources/gems", 20, "",
				"More gold for an hour.", true));

			// A quest shown in the quest viewer with nothing to do: it is ready to claim once active,
			// and pays 50 gold.
			AddGoldTable(f, "quest_reward_gold", "gold", 50);
			f.Add("quests", "card_collector", b => WriteViewerQuest(b, "Card Collector", "random_tables/quest_reward_gold", 0, null));
			// The next quest, active once card_collector is claimed, is completed by the UX: its
			// completion node is a UX node (time since activation) that QuestManagerUX tests and
			// reports with UXLogicNodesCompleteCommand.
			AddGoldTable(f, "quest_reward_builder", "gold", 20);
			f.Add("quests", "card_builder_arrival", b => WriteViewerQuest(b, "Home Again", "random_tables/quest_reward_builder", cBuilderArrivalNode, "quests/card_collector"));

			// The daily calendar: "m{month}d{day}" tables for each of the 28 days (DaysInCalendarReward,
			// WriteGlobals) of months 1 and 2 (RTSBuilderSim.RetrieveAvailableCalendarReward, and
			// RetrieveCurrentCalendarRewardMonth for SocialDialog's Rewards tab): in month 1 gold, 100 on
			// day 1 and 50 more each day; in month 2 five gems a day.
			for (int day = 1; day <= 28; day++)
				AddGoldTable(f, "m1d" + day, "gold", 50 + 50 * day);
			for (int day = 1; day <= 28; day++)
				AddGoldTable(f, "m2d" + day, "gems", 5);
		}

		/// <summary>ProtoRandomTable.Load: one guaranteed resource item (ProtoRandomItem.Load) of a fixed amount.</summary>
		static void AddGoldTable(ProtoFile f, string name, string resource, int amount)
		{
			f.Add("random_tables", name, b =>
			{
				b.StrOrEmpty(""); // icon
				b.Int(0); // total weight: none (unweighted)
				b.Int(1);
				b.Int((int)ProtoRandomItem.ItemType.resource); b.Id(resource); b.Ref("resources/" + resource);
				b.Int(amount); b.Int(amount); // quantity min, max
				b.Int(0); b.Int(1); // range min, max
				b.Int(0); b.Bool(false); // star, unfusable
				b.Int(0); // weight: none
				b.Bool(false); // conditions
				b.Int(1); // max roll
				b.Bool(true); // all items guaranteed
				b.Bool(false); b.Bool(false); b.Bool(false); // card allowances, rarity allowances, star weights
			});
		}

		/// <summary>The UID of card_builder_arrival's UX node (ProtoQuestLogicNode.UID matches the UX's report to the sim).</summary>
		const int cBuilderArrivalNode = 9101;

		/// <summary>
		/// ProtoQuest.Load: shown in the quest viewer (QuestDetails.Load), a completion reward, claimable
		/// once, after the required quest if any; no requirement nodes, or with uxNode a completion node
		/// and the same UX node "time elapsed since activation &gt; 0" (ProtoQuestLogicNode.Load: type,
		/// seconds, UID).
		/// </summary>
		static void WriteViewerQuest(Body b, string title, string reward, int uxNode, string requiredQuest)
		{
			b.Refs(requiredQuest != null ? new[] { requiredQuest } : new string[0]); // required quests
			b.Int(0); // counters
			b.Bool(uxNode != 0); // completion requirement node
			if (uxNode != 0)
			{
				b.Int((int)ProtoQuestLogicNode.LogicType.TimeElapsed); b.Fixed(0); b.Int(uxNode);
			}
			b.Bool(false); b.Bool(false); // activation, failure requirement nodes
			WriteQuestFlags(b, false);
			b.Bool(true); b.Bool(false); // display in quest viewer, manager activated
			// QuestDetails.Load: title, description, instruction, giver name, giver image, victory text, victory image, weight
			b.Str(title); b.Str(title + "."); b.Str(""); b.Id(null); b.Str(""); b.Str("Well done."); b.Id(null); b.Int(1);
			b.Ref(null); b.Ref(reward); // rewards on activation, on completion
			WriteQuestTail(b, uxNode, LimitType.Once);
		}
	}
}
