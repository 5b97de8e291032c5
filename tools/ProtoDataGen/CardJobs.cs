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
			f.Add("cards", "archer", b => WriteJobCard(b, "archer", ProtoCardEffect.EffectType.Unit, "units/archer", "", false, (int)ProtoCard.Tags.unit, ProtoCard.ProtoCardTagBits.Battle_Pos));
			f.Add("card_ux", "firebomb", b => WriteCardUx(b, "Firebomb", "Burns once."));
			f.Add("cards", "firebomb", b => WriteJobCard(b, "firebomb", ProtoCardEffect.EffectType.Unit, "units/archer", "", true, (int)ProtoCard.Tags.spell, ProtoCard.ProtoCardTagBits.Battle_Pos));

			// The god "hades" (RTSBuilderSim.GetCurrentGod: before the FTUE ends, a temple named "hades" is his, any other is Zeus's): his temple, his level and his signature card, the archer.
			AddBuilding(f, "temple_hades", "Temple of Hades", "temple", 3, 3, "health_building", Tag("Temple"));
			f.Add("god_level", "hades_1", b => { b.Int(100); b.Int(1); b.Ref(null); b.Ref(null); });
			f.Add("god", "hades", WriteHades);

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
			// duration, resources, amount, card.
			f.Add("shop_category", "boosts", b => { b.Str("Boosts"); b.Str("Favors of the gods."); b.Int(3); b.Bool(false); b.Str(""); });
			f.Add("economic_boost", "boost_gold", b => { b.Fixed(3600); b.Str("gold"); b.Fixed(2); b.Ref("cards/boost_gold"); });
			f.Add("card_ux", "boost_gold", b => WriteCardUx(b, "Golden Favor", "More gold for an hour."));
			f.Add("cards", "boost_gold", b => WriteJobCard(b, "boost_gold", ProtoCardEffect.EffectType.Boost, "economic_boost/boost_gold", "", false, (int)ProtoCard.Tags.boost));
			f.Add("shop_item", "boost_gold", b =>
			{
				b.Str("Golden Favor"); b.Str("More gold for an hour."); b.Ref("shop_category/boosts");
				b.Int(1); b.Int(0); b.Int(int.MaxValue); b.Str(""); // priority, min and max level, icon
				b.Int((int)ProtoShopItem.ProtoShopItemType.boost); b.Int((int)ProtoShopItem.ProtoShopRecipient.self);
				b.Ref("cards/boost_gold"); b.Int(1);
				b.Int((int)ProtoShopItem.ProtoShopItemCostType.resource); b.Ref("resources/gems"); b.Fixed(20);
				b.Bool(false); b.Int(0); b.Int(0);
				b.Str(""); b.Str(""); b.Str(""); b.Str(""); // no store product
				b.Bool(true); // FTUE only
			});

			// A quest shown in the quest viewer with nothing to do: it is ready to claim once active,
			// and pays 50 gold.
			AddGoldTable(f, "quest_reward_gold", "gold", 50);
			f.Add("quests", "card_collector", b => WriteViewerQuest(b, "Card Collector", "random_tables/quest_reward_gold", 0, null));
			// The next quest, active once card_collector is claimed, is completed by the UX: its
			// completion node is a UX node (time since activation) that QuestManagerUX tests and
			// reports with UXLogicNodesCompleteCommand.
			AddGoldTable(f, "quest_reward_builder", "gold", 20);
			f.Add("quests", "card_builder_arrival", b => WriteViewerQuest(b, "Home Again", "random_tables/quest_reward_builder", cBuilderArrivalNode, "quests/card_collector"));

			// The daily calendar: "m{month}d{day}" tables (RTSBuilderSim.RetrieveAvailableCalendarReward).
			AddGoldTable(f, "m1d1", "gold", 100);
			AddGoldTable(f, "m1d2", "gold", 150);
			AddGoldTable(f, "m2d1", "gems", 5);
		}

		/// <summary>ProtoCard.Load: a card with one effect, its god (or ""), consumable or not, and its tags.</summary>
		static void WriteJobCard(Body b, string name, ProtoCardEffect.EffectType effect, string effectProto, string god, bool disposable, params int[] tags)
		{
			b.Ref("card_ux/" + name);
			b.Int(3); b.Int(1); // max stars, min stars
			b.Bool(true); // can sell
			b.Int(10); // xp value
			b.Bits(tags);
			b.Int(1); b.Int((int)effect); b.Ref(effectProto);
			b.Int(0); // scenarios found in
			b.Str(god);
			b.Bool(false); // pinned god card
			b.Int(1); // unlocked at player level
			b.Int(10); // base durability
			b.Bool(disposable); b.Bool(false); // disposable, invoke on click
			b.Ref(null); b.Ref(null); // category, use limit
			b.Int(0); // deploy limit
			b.Int(0); // skills
			b.Ref("card_rarity/common");
			b.Ref(null); // card which unlocks this card
			b.Bool(false); // star-up material
			b.Ref(null); b.Ref(null); // base card, upgrade to
			b.Int(0); b.Ref(null); // promote cost, promote resource
		}

		/// <summary>ProtoGod.Load for hades (Zeus's terrain, so the builder keeps its look).</summary>
		static void WriteHades(Body b)
		{
			b.Str("Gods/Hades/Small"); b.Str("Gods/Hades/Large"); b.Str("#602080"); b.Str("Gods/Hades/Odyssey");
			b.Str("Hades"); b.Str("Lord of the underworld."); b.Str("");
			b.Ref("cards/temple_hades"); // temple card
			b.Ref(null); // granted on unlock
			b.Ref("cards/archer"); // signature battle card
			b.Ref(null); // god tower
			b.Refs("cards/archer"); // exclusive cards
			b.Refs(); b.Refs(); // defense, offense abilities
			b.Str("Music/Hades");
			b.Ref("god_level/hades_1");
			b.Ref(null); // required quest
			b.Strs("Choose Hades."); b.Str(""); b.Str(""); b.Strs("");
			b.Fixed(0); // offense resources stolen bonus
			b.Int(0); // defense resource rate bonuses
			b.Str("Terrain/Zeus/Terrain"); b.Str("Terrain/Zeus/TerrainCam"); b.Str("Terrain/Zeus/TerrainBattleCam");
			b.Str("Sound/Zeus/Ambient"); b.Str("Gods/Hades/Versus");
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
			if (requiredQuest != null)
				b.Refs(requiredQuest);
			else
				b.Refs();
			b.Int(0); // counters
			b.Bool(uxNode != 0); // completion requirement node
			if (uxNode != 0)
			{
				b.Int((int)ProtoQuestLogicNode.LogicType.TimeElapsed); b.Fixed(0); b.Int(uxNode);
			}
			b.Bool(false); b.Bool(false); // activation, failure requirement nodes
			for (int i = 0; i < 5; i++) b.Bool(false); // mark complete, in battle, optional, pandora offer, complete FTUE
			for (int i = 0; i < 5; i++) b.Bool(false); // dialog, arrow, highlight, show-me, camera move definitions
			for (int i = 0; i < 8; i++) b.Int(0); // button and building enable/disable lists
			for (int i = 0; i < 28; i++) b.Bool(false); // movement, deselection, camera, fog, world node, home, game feed switches
			for (int i = 0; i < 4; i++) b.Int(0); // show/hide UI lists
			b.Int(0); // actions on activation
			b.Bool(true); b.Bool(false); // display in quest viewer, manager activated
			// QuestDetails.Load: title, description, instruction, giver name, giver image, victory text, victory image, weight
			b.Str(title); b.Str(title + "."); b.Str(""); b.Id(null); b.Str(""); b.Str("Well done."); b.Id(null); b.Int(1);
			b.Ref(null); b.Ref(reward); // rewards on activation, on completion
			b.Bool(false); b.Bool(false); // show me, end battle on activation
			b.Ref(null); // parent quest
			b.Bool(false); // AI battle
			b.Ref(null); // ambient spawn
			b.Int(uxNode != 0 ? 1 : 0); // UX logic nodes
			if (uxNode != 0)
			{
				b.Int((int)ProtoQuestLogicNode.LogicType.TimeElapsed); b.Fixed(0); b.Int(uxNode);
			}
			b.Bool(false); b.Bool(false); // PvE battle, feed suggestion
			b.Bool(false); // social
			b.Int((int)LimitType.Once);
			b.Fixed(0); // action delay
			b.Id(null); b.Id(null); b.Id(null); // anim trigger, trigger target, anim bool
			b.Bool(false); b.Bool(false); // enable, disable citizens
			b.Id(null); // instakill target
			b.Bool(false); // deployment
			for (int i = 0; i < 5; i++) b.Bool(false); // clear deck, auto fill deck, show versus, temple visible, hide deploy zone
			b.Int(0); // set deck
			b.Bool(false); // JIT FTUE
			b.Str(""); b.Str(""); // tip of the day, FTUE battle
			b.Bool(false); b.Bool(false); // enable, disable long tap
		}
	}
}
