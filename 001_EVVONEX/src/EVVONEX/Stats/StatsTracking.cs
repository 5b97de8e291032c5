/*
 * Records analytics events and passes each finished one to bfgGameReporting.logCustomEvent. Every
 * event is assembled in one set of static fields. A public Log method calls Clear, adds context to
 * _additionalDetails, sets the event name, value and three detail strings, and then calls the
 * private LogEvent. Context comes either from PopulateDetails (flat strings chosen by DetailType)
 * or from the AddPayload helpers (nested dictionaries stored under section keys). LogEvent fills
 * in a player level, formats a text summary, sends the event if bfgManager is initialized, and
 * clears the fields again. Because all events share these fields, one event must reach LogEvent
 * before the next one starts; the BFE methods never call Clear themselves and depend on that final
 * Clear. Methods marked with a Conditional attribute are compiled out of their callers, argument
 * expressions included, unless the named symbol is defined.
 */
using EVVONEX.Config;
using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Session;

using MiniJSON;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Text;
using UnityEngine;

namespace EVVONEX.Stats
{
    /// <summary>
    /// All members are static, so the whole process has exactly one pending event at a time.
    /// </summary>
    public class StatsTracking
    {
        public const string LogToFileKey = "LOG_STATS_TO_FILE";
                                          
        public const string LogFilenameKey = "LOG_STATS_FILENAME";

        public static readonly bool LoggingEnabled = true;

        /// <summary>
        /// Each value selects one block of keys in PopulateDetails. Because that method uses
        /// Dictionary.Add, passing the same DetailType twice for one event throws ArgumentException
        /// on the repeated key.
        /// </summary>
        public enum DetailType
        {
            Basic,
            Player,
            Economy,
            ID,
            Building,
            Deck,
            Battle,
            Card,
            DailyReward,
            Quest,
            GuildWar,
        }

        /// <summary>
        /// These cache ProtoGod lookups shared by PopulateDetails and AddPayloadPStat. Once a
        /// lookup succeeds, the proto is kept for the life of the process; while a field is still
        /// null, the lookup is repeated on each use.
        /// </summary>
        private static ProtoGod God1; // zeus
        private static ProtoGod God2; // hades
        private static ProtoGod God3; // athena
        private static ProtoGod God4; // future

        /// <summary>
        /// Name of the pending event. LogEvent sends nothing when it is null or empty.
        /// </summary>
        private static string _name = string.Empty;
        /// <summary>
        /// Numeric value of the pending event. It is 0 after Clear unless a Log method sets it.
        /// </summary>
        private static int _value;
        /// <summary>
        /// Level of the pending event. The value 0 tells LogEvent to derive the level from the
        /// player's XP rank.
        /// </summary>
        private static int _level;
        /// <summary>
        /// The three free-form detail slots of the pending event. Clear sets them to null rather
        /// than to empty strings.
        /// </summary>
        private static string _details1 = string.Empty;
        private static string _details2 = string.Empty;
        private static string _details3 = string.Empty;
        /// <summary>
        /// Key/value context sent with the event. PopulateDetails adds entries with Add, which
        /// throws on a duplicate key. The AddPayload helpers assign with the indexer, which
        /// overwrites an existing key.
        /// </summary>
        private static Dictionary<string, object> _additionalDetails = new Dictionary<string, object>();
        /// <summary>
        /// Kept separate so that LogException can send without touching an event being assembled in
        /// _additionalDetails.
        /// </summary>
        private static Dictionary<string, object> _additionalDetailsException = new Dictionary<string, object>();
        /// <summary>
        /// Shared by GetCardDataStringInternal and LogEvent. Both reset Length before use, so
        /// neither depends on what the other left behind.
        /// </summary>
        private static StringBuilder _stringBuilder = new StringBuilder(2048);
        /// <summary>
        /// Holds error text written by CheckLogEventParametersForErrors. It is emptied by Clear and
        /// by LogEvent.
        /// </summary>
        private static StringBuilder _debugLogEventBuffer = new StringBuilder(128);

        /// <summary>
        /// A new DetailType[1] holds default(DetailType), which is Basic. Passing this array to the
        /// public LogEvent therefore populates only Basic context.
        /// </summary>
        public static readonly DetailType[] cBasicDetails = new DetailType[1];

        #region Analytic Log Functions
        // ====
        // ==== All analytic logging in the game should go through this function to ensure that it is properly recorded
        // ====
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogOpenCardInformationScreen(string cardName, RTSAbility ability)
        {
            // Compiled into callers only when BF_COLLECTION_STATS is defined. Clear runs first in
            // every legacy method so that keys left by an earlier unfinished event cannot collide
            // with the Add calls in PopulateDetails.
            Clear();
			// Basic, Player and Economy form the common context for UI-style events. Each
			// DetailType may be populated only once per event.
			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			
            // A value of 1 counts the event as one occurrence. The open and close events share
            // name, details1 and details2 and differ only in details3.
            _name = "card_interface";
            _value = 1;
            _details1 = "card_interface";
            _details2 = "card_info";
            _details3 = "open";

            LogEvent();
        }

        /// <summary>
        /// Mirror of LogOpenCardInformationScreen; only details3 ('close' instead of 'open') tells
        /// the two apart, so analysis that pairs opens with closes must key on that field.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogCloseCardInformationScreen(RTSAbility ability)
        {
            Clear();
			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			
            _name = "card_interface";
            _value = 1;
            _details1 = "card_interface";
            _details2 = "card_info";
            _details3 = "close";

            LogEvent();
        }

        /// <summary>
        /// Logged under the 'card_fusion' group in details2, with details3 'open_upgrade'.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogOpenCardUpgradeScreen(string cardName, RTSAbility ability)
        {
            Clear();
			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			
            _name = "card_interface";
            _value = 1;
            _details1 = "card_interface";
            _details2 = "card_fusion";
            _details3 = "open_upgrade";

            LogEvent();
        }

        /// <summary>
        /// Deck-screen events also populate DetailType.Deck. The payload then lists each slotted
        /// battle card as u1, u2, and so on, consumables as U1, U2, and so on, and the 'deck' fill
        /// ratio.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogOpenBattleDeckScreen()
        {
            Clear();
			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );

            _name = "card_interface";
            _value = 1;
            _details1 = "deck_interface";
            _details2 = "deck";
            _details3 = "open";

            LogEvent();
        }

        /// <summary>
        /// Uses the same Deck context as the open event, so the deck contents at close can be
        /// compared with those at open.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogCloseBattleDeckScreen()
        {
            Clear();
			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );

            _name = "card_interface";
            _value = 1;
            _details1 = "deck_interface";
            _details2 = "deck";
            _details3 = "close";

            LogEvent();
        }

        /// <summary>
        /// Deck details are read when this method runs, so the payload shows the new order only if
        /// the caller logs after the deck has been updated.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogDeckRearranged()
        {
            Clear();
			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );

            _name = "card_interface";
            _value = 1;
            _details1 = "deck_interface";
            _details2 = "deck";
            _details3 = "rearranged";

            LogEvent();
        }

        /// <summary>
        /// The event name depends on both the card kind and starUp. A building card with starUp
        /// true gives 'building_star'; a unit card with starUp false gives 'unit_level'.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogCurrencySpentOnCardLevelUp(RTSCardInstanceData cid, RTSResource resource, int amountSpent, bool starUp)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			// Card context writes every inventory card as c1 to cN, so this payload grows with the
			// size of the collection.
			PopulateDetails( DetailType.Card );
			PopulateDetails( DetailType.ID );

            ProtoCard cardProto = cid.Proto;
            if (cardProto.IsBuildingCard)
            {
                _name = starUp ? "building_star" : "building_level";
            }
            else if (cardProto.IsUnitCard)
            {
                _name = starUp ? "unit_star" : "unit_level";
            }
            else
            {
                // Cards that are neither building nor unit cards return here without sending. The
                // details already populated stay in _additionalDetails until the next Clear, which
                // the next legacy event performs first.
                return;
            }

            _value = amountSpent;
            _details1 = "economy";
            // The resource enum becomes text through string concatenation, so RTSResource.gold
            // gives 'gold_spend'.
            _details2 = resource + "_spend";
            // details3 encodes the upgraded card with GetCardDataString: rarity code, two-digit
            // level, stars, two skill levels and name, run together.
            _details3 = GetCardDataString(cid.Proto.Id, cid);

            LogEvent();
        }

        /// <summary>
        /// Unlike the currency variant, this method checks the card kind before PopulateDetails. An
        /// unsupported card therefore returns while the payload is still empty.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogCardSpentOnCardLevelUp(RTSCardInstanceData cid, RTSCardInstanceData consumeCid, bool starUp)
        {
            Clear();

            ProtoCard cardProto = cid.Proto;
            if (cardProto.IsBuildingCard)
            {
                _name = "building_level";
            }
            else if (cardProto.IsUnitCard)
            {
                _name = "unit_level";
            }
            else
            {
                return;
            }

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Card );
			PopulateDetails( DetailType.ID );

            _value = 1;
            _details1 = "economy";
            // details2 carries the consumed card prefixed with 'card_fusion: ', while details3
            // carries the card that received the level.
            _details2 = "card_fusion: " + GetCardDataString(consumeCid.Proto.Id, consumeCid);
            _details3 = GetCardDataString(cid.Proto.Id, cid);

            LogEvent();
        }


        /// <summary>
        /// Records use of a card owned by another player. The owner's id goes into details2 as
        /// decimal text, and value is always 1.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogFriendCardUsed(RTSCardInstanceData cid, long bfidOwner)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Card );

            ProtoCard cardProto = cid.Proto;

            _value = 1;
            _name = "friend_card_used";
            _details1 = "friend_card_used";
            _details2 = bfidOwner.ToString();
            _details3 = GetCardDataString(cid.Proto.Id, cid);

            LogEvent();
        }

        /// <summary>
        /// Same shape as LogFriendCardUsed, with name and details1 set to 'friend_thanked'.
        /// </summary>
        [Conditional("BF_COLLECTION_STATS")]
        public static void LogFriendThanked(RTSCardInstanceData cid, long bfidOwner)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Card );

            ProtoCard cardProto = cid.Proto;

            _value = 1;
            _name = "friend_thanked";
            _details1 = "friend_thanked";
            _details2 = bfidOwner.ToString();
            _details3 = GetCardDataString(cid.Proto.Id, cid);

            LogEvent();
        }

        /// <summary>
        /// The economy events from here on are compiled only when BF_ECON_STATS is defined. This
        /// one names the event after the building's proto name and puts the wood amount in value.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogWoodSpentOnBuildingUpgrade(RTSBuilderObject building, int woodSpent)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			// Building context walks every building in the town and reads Anvil.BuilderSim
			// directly, so this event expects a loaded builder simulation.
			PopulateDetails( DetailType.Building );
			PopulateDetails( DetailType.ID );

            _name = building.ProtoBuilding.Name;
            _value = woodSpent;
            _details1 = "economy";
            _details2 = "wood spend";
            _details3 = "building_upgrade";

            LogEvent();
        }

        /// <summary>
        /// The expansion position is written as zero-padded three-digit coordinates; a position of
        /// (4, 12) gives details3 '004x012'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCurrencySpentOnTownExpansion(EVVONEX.Core.Math.Vec2i16 expansionPos, RTSResource resourceType, int currencySpent)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "town_expansion";
            _value = currencySpent;
            _details1 = "economy";
            _details2 = resourceType + "_spend";
            _details3 = expansionPos.x.ToString("D3") + "x" + expansionPos.y.ToString("D3");

            LogEvent();
        }

        /// <summary>
        /// Records XP spent on a card. details3 is the card proto's display name, not the encoded
        /// card string.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogXPCurrencySpent(RTSAbility cardAbility, int xpSpent)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "collection";
            _value = xpSpent;
            _details1 = "economy";
            _details2 = "xp_spend";
            _details3 = cardAbility.ProtoCard.Name;

            LogEvent();
        }

        /// <summary>
        /// All gift events use the name 'personal_gift' and are told apart by details2. DailyReward
        /// context adds the 'cal_day' key, and the gifter id goes into details3 as decimal text.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogGiftGold(int goldCollected, int gifterBfid)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "personal_gift";
            _value = goldCollected;
            _details1 = "economy";
            _details2 = "gold_collect";
            _details3 = gifterBfid.ToString();

            LogEvent();
        }

        /// <summary>
        /// Same layout as LogGiftGold, with details2 'wood_collect'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogGiftWood(int woodCollected, int gifterBfid)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "personal_gift";
            _value = woodCollected;
            _details1 = "economy";
            _details2 = "wood_collect";
            _details3 = gifterBfid.ToString();

            LogEvent();
        }

        /// <summary>
        /// Same layout as LogGiftGold, with details2 'food_collect'. The first argument becomes
        /// value.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogGiftFood(int woodCollected, int gifterBfid)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "personal_gift";
            _value = woodCollected;
            _details1 = "economy";
            _details2 = "food_collect";
            _details3 = gifterBfid.ToString();

            LogEvent();
        }

        /// <summary>
        /// Same layout as LogGiftGold, with details2 'gems_collect'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogGiftGems(int gemsCollected, int gifterBfid)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "personal_gift";
            _value = gemsCollected;
            _details1 = "economy";
            _details2 = "gems_collect";
            _details3 = gifterBfid.ToString();

            LogEvent();
        }

        /// <summary>
        /// value counts the cards received, and details3 holds the gifter id, as in the currency
        /// gifts.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogGiftCard(string abilityName, int numCards, int gifterBfid)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "personal_gift";
            _value = numCards;
            _details1 = "economy";
            _details2 = "card_collect";
            _details3 = gifterBfid.ToString();

            LogEvent();
        }

        /// <summary>
        /// Daily reward events use the name 'daily_reward'. details3 names the reward kind instead
        /// of a gifter.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogDailyRewardGold(int goldCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "daily_reward";
            _value = goldCollected;
            _details1 = "economy";
            _details2 = "gold_collect";
            _details3 = "gold_reward";

            LogEvent();
        }

        /// <summary>
        /// Wood daily reward; details3 is 'wood_reward'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogDailyRewardWood(int woodCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "daily_reward";
            _value = woodCollected;
            _details1 = "economy";
            _details2 = "wood_collect";
            _details3 = "wood_reward";

            LogEvent();
        }

        /// <summary>
        /// Food daily reward; value is the amount given as the first argument.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogDailyRewardFood(int woodCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "daily_reward";
            _value = woodCollected;
            _details1 = "economy";
            _details2 = "food_collect";
            _details3 = "food_reward";

            LogEvent();
        }

        /// <summary>
        /// Gem daily reward; details3 is 'gems_reward'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogDailyRewardGems(int gemsCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "daily_reward";
            _value = gemsCollected;
            _details1 = "economy";
            _details2 = "gems_collect";
            _details3 = "gems_reward";

            LogEvent();
        }

        /// <summary>
        /// Unlike the currency rewards, details3 here is the ability name supplied by the caller.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogDailyRewardCard(string abilityName, int numCards)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "daily_reward";
            _value = numCards;
            _details1 = "economy";
            _details2 = "card_collect";
            _details3 = abilityName;

            LogEvent();
        }

        /// <summary>
        /// currencyType is concatenated into details2, so 'gold' gives 'gold_collect'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCurrencyDropCollectedFromBuilding(RTSBuilderObject building, string currencyType, int currencyCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Building );
			PopulateDetails( DetailType.ID );

            _name = "town";
            _value = currencyCollected;
            _details1 = "economy";
            _details2 = currencyType + "_collect";
            _details3 = "building_drip";

            LogEvent();
        }

        /// <summary>
        /// The name is 'exchange_' plus the currency, value is the gems paid, and details3 is the
        /// amount received. Buying 500 wood for 20 gems gives name 'exchange_wood', value 20 and
        /// details3 '500'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCurrencyPurchased(string currencyType, int amountPurchased, int gemsSpent)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "exchange_" + currencyType;
            _value = gemsSpent;
            _details1 = "economy";
            _details2 = "gem_spend";
            _details3 = amountPurchased.ToString();

            LogEvent();
        }

        /// <summary>
        /// Social reward from the game feed. value is the amount, and details2 has the form
        /// '&lt;currency&gt;_collect'.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCurrencyEarnedFromGameFeed(string currencyType, int currencyCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "social_reward";
            _value = currencyCollected;
            _details1 = "economy";
            _details2 = currencyType + "_collect";
            _details3 = "game_feed";

            LogEvent();
        }

        /// <summary>
        /// Daily-reward card event that takes an RTSAbility; details3 is the card proto's name.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCardEarnedFromDailyRewards(RTSAbility cardAbility, int numCards)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.DailyReward );
			PopulateDetails( DetailType.ID );

            _name = "daily_reward";
            _value = numCards;
            _details1 = "economy";
            _details2 = "card_collect";
            _details3 = cardAbility.ProtoCard.Name;

            LogEvent();
        }

        /// <summary>
        /// details3 stays null from Clear. LogEvent writes an empty string for it in the text
        /// summary but passes the null field on to logCustomEvent.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogSpendGemsOnPortal1x(int gems)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "mystic_gem";
            _value = gems;
            _details1 = "economy";
            _details2 = "gem spend";
      
            LogEvent();
        }

        /// <summary>
        /// Produces the same name, details and layout as LogSpendGemsOnPortal1x; only the gem
        /// amount in value differs.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogSpendGemsOnPortal10x(int gems)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "mystic_gem";
            _value = gems;
            _details1 = "economy";
            _details2 = "gem spend";
   
            LogEvent();
        }

        /// <summary>
        /// Instance overload: details3 is the full encoded card string, including level, stars and
        /// skill levels.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCardEarnedFromLootChest(RTSCardInstanceData card, int numCards)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "card_collect";
            _value = numCards;
            _details1 = "economy";
            _details2 = "card_collect";
            _details3 = GetCardDataString(card.Proto.Id, card);

            LogEvent();
        }

        /// <summary>
        /// Proto overload: only the proto is available, so details3 is just the card's name,
        /// without level or star data.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCardEarnedFromLootChest(ProtoCard card, int numCards)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "card_collect";
            _value = numCards;
            _details1 = "economy";
            _details2 = "card_collect";
            _details3 = card.Name;

            LogEvent();
        }

        /// <summary>
        /// Timer-skip events share the name 'timer_skip'. details3 separates a chest skip (the
        /// chest's name) from a building skip ('building_upgrade').
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogGemsSpendToSpeedChestOpening(int gemsSpent, string lootchestName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "timer_skip";
            _value = gemsSpent;
            _details1 = "economy";
            _details2 = "gem spend";
			_details3 = lootchestName;

            LogEvent();
        }

        /// <summary>
        /// Building timer skip; value is the gems spent.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogGemsSpendToSpeedBuildingComplete(int gemsSpent)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "timer_skip";
            _value = gemsSpent;
            _details1 = "economy";
            _details2 = "gem spend";
            _details3 = "building_upgrade";

            LogEvent();
        }

        /// <summary>
        /// value is the amount collected, and details3 is the chest's name.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogCurrencyEarnedFromLootChest(string currencyType, int amount, string lootchestName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "loot_chest";
            _value = amount;
            _details1 = "economy";
            _details2 = currencyType + "_collect";
            _details3 = lootchestName;

            LogEvent();
        }

        /// <summary>
        /// Quest rewards populate Basic, Player, Economy and ID but not DailyReward, so no
        /// 'cal_day' key is present.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogQuestRewardGold(int goldCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "quest_reward";
            _value = goldCollected;
            _details1 = "economy";
            _details2 = "gold_collect";
            _details3 = "gold_reward";

            LogEvent();
        }

        /// <summary>
        /// Gem quest reward; value is the number of gems collected.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogQuestRewardGems(int gemCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "quest_reward";
            _value = gemCollected;
            _details1 = "economy";
            _details2 = "gem_collect";
            _details3 = "gem_reward";

            LogEvent();
        }

        /// <summary>
        /// Wood quest reward; value is the amount collected.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogQuestRewardWood(int woodCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "quest_reward";
            _value = woodCollected;
            _details1 = "economy";
            _details2 = "wood_collect";
            _details3 = "wood_reward";

            LogEvent();
        }

        /// <summary>
        /// Food quest reward; value is the amount collected.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogQuestRewardFood(int foodCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "quest_reward";
            _value = foodCollected;
            _details1 = "economy";
            _details2 = "food_collect";
            _details3 = "food_reward";

            LogEvent();
        }

        /// <summary>
        /// Card quest reward; value counts the cards, and details3 is the given ability name.
        /// </summary>
        [Conditional("BF_ECON_STATS")]
        public static void LogQuestRewardCards(string abilityName, int cardsCollected)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );
			
            _name = "quest_reward";
            _value = cardsCollected;
            _details1 = "economy";
            _details2 = "card_collect";
            _details3 = abilityName;

            LogEvent();
        }

        /// <summary>
        /// The PVE events are compiled only when BF_PVE_STATS is defined and add Deck and Battle
        /// context. Battle context contributes only a constant 'battle_id' of '0'.
        /// </summary>
        [Conditional("BF_PVE_STATS")]
        public static void LogPVEStart()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "PVE Start";
            _value = 1;
            _details1 = "pve";
            _details2 = "pve_start";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// value is the mana available when the card was played. details3 encodes the deployed card
        /// through GetCardDataString.
        /// </summary>
        [Conditional("BF_PVE_STATS")]
        public static void LogPVECardDeployed(RTSAbility ability, RTSCardInstanceData cardInstanceData, int availableMana)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "card deployed";
            _value = availableMana;
            _details1 = "pve";
            _details2 = "card_play";
            _details3 = GetCardDataString(ability.Proto.Id, cardInstanceData);

            LogEvent();
        }

        /// <summary>
        /// Identical to LogPVECardDeployed except that details2 is 'pve_consumable'.
        /// </summary>
        [Conditional("BF_PVE_STATS")]
        public static void LogPVEConsumableCardDeployed(RTSAbility ability, RTSCardInstanceData cardInstanceData, int availableMana)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "card deployed";
            _value = availableMana;
            _details1 = "pve";
            _details2 = "pve_consumable";
            _details3 = GetCardDataString(ability.Proto.Id, cardInstanceData);

            LogEvent();
        }

        /// <summary>
        /// value is the star count of the win.
        /// </summary>
        [Conditional("BF_PVE_STATS")]
        public static void LogPVEWin(int stars)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "PVE Win";
            _value = stars;
            _details1 = "pve";
            _details2 = "pve_win";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// Loss event; value 1 counts one loss.
        /// </summary>
        [Conditional("BF_PVE_STATS")]
        public static void LogPVELoss()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );
			
            _name = "PVE Loss";
            _value = 1;
            _details1 = "pve";
            _details2 = "pve_loss";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// The PVP events put the defender into the event name. Defender 12345 gives 'pvp_12345',
        /// so each opponent gets its own event name.
        /// </summary>
        [Conditional("BF_PVP_STATS")]
        public static void LogPVPStart(long defenderId)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "pvp_" + defenderId.ToString();
            _value = 1;
            _details1 = "pvp";
            _details2 = "pvp_start";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// Card played in PVP; value is the mana available at the moment of play.
        /// </summary>
        [Conditional("BF_PVP_STATS")]
        public static void LogPVPCardDeployed(long defenderId, RTSAbility ability, RTSCardInstanceData cardInstanceData, int availableMana)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "pvp_" + defenderId.ToString();
            _value = availableMana;
            _details1 = "pvp";
            _details2 = "card_play";
            _details3 = GetCardDataString(ability.Proto.Id, cardInstanceData);

            LogEvent();
        }

        /// <summary>
        /// The consumable PVP event uses the fixed name 'consumable' instead of the defender-based
        /// name.
        /// </summary>
        [Conditional("BF_PVP_STATS")]
        public static void LogPVPConsumableCardDeployed(long defenderId, RTSAbility ability, RTSCardInstanceData cardInstanceData, int availableMana)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "consumable";
            _value = availableMana;
            _details1 = "pvp";
            _details2 = "pvp_consumable";
            _details3 = GetCardDataString(ability.Proto.Id, cardInstanceData);

            LogEvent();
        }

        /// <summary>
        /// value holds the stars, and details3 holds the trophy count as text.
        /// </summary>
        [Conditional("BF_PVP_STATS")]
        public static void LogPVPWin(long defenderId, int stars, int trophies)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "pvp_" + defenderId.ToString();
            _value = stars;
            _details1 = "pvp";
            _details2 = "pvp_win";
            _details3 = trophies.ToString();

            LogEvent();
        }

        /// <summary>
        /// Opponent-found event: value is 0, and details3 carries the defender's player level.
        /// </summary>
        [Conditional("BF_PVP_STATS")]
        public static void LogPVPFind(long defenderId, int defenderPlayerLevel)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "pvp_" + defenderId.ToString();
            _value = 0;
            _details1 = "pvp";
            _details2 = "pvp_find_oth";
            _details3 = defenderPlayerLevel.ToString();

            LogEvent();
        }

        /// <summary>
        /// Loss event: value is 1, and details3 is the trophy count as text.
        /// </summary>
        [Conditional("BF_PVP_STATS")]
        public static void LogPVPLoss(long defenderId, int trophies)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Deck );
			PopulateDetails( DetailType.Battle );

            _name = "pvp_" + defenderId.ToString();
            _value = 1;
            _details1 = "pvp";
            _details2 = "pvp_loss";
            _details3 = trophies.ToString();

            LogEvent();
        }

        /// <summary>
        /// The social events are compiled only when BF_SOCIAL_STATS is defined. They all use the
        /// name 'social' and identify the feature in details2 and the action in details3.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogOpenChat()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = 1;
            _details1 = "social";
            _details2 = "chat";
            _details3 = "open";

            LogEvent();
        }

        /// <summary>
        /// Chat send; value is 1 per message logged.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogChatSend()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = 1;
            _details1 = "social";
            _details2 = "chat";
            _details3 = "send";

            LogEvent();
        }


        /// <summary>
        /// The sender id is cast from long to int for value. In an unchecked context, ids outside
        /// int range keep only their low 32 bits; for example, 4294967297 becomes 1.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogMailOpen(long bfidFrom)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = (int)bfidFrom;
            _details1 = "social";
            _details2 = "mail";
            _details3 = "open";

            LogEvent();
        }

        /// <summary>
        /// Applies the same long-to-int cast as LogMailOpen, here to the recipient id.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogMailSend(long bfidTo)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = (int)bfidTo;
            _details1 = "social";
            _details2 = "mail";
            _details3 = "send";

            LogEvent();
        }

        /// <summary>
        /// Game feed opened; value is 1.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogOpenGameFeed()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = 1;
            _details1 = "social";
            _details2 = "game_feed";
            _details3 = "open";

            LogEvent();
        }

        /// <summary>
        /// Game feed share; value is 1.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogGameFeedShare()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = 1;
            _details1 = "social";
            _details2 = "game_feed";
            _details3 = "share";

            LogEvent();
        }

        /// <summary>
        /// value is the liked player's id, narrowed to int as in the mail events.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogGameFeedLike(long bfidLiked)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = (int)bfidLiked;
            _details1 = "social";
            _details2 = "game_feed";
            _details3 = "like";

            LogEvent();
        }

        /// <summary>
        /// value is the commented player's id, narrowed to int.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogGameFeedComment(long bfidCommented)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "social";
            _value = (int)bfidCommented;
            _details1 = "social";
            _details2 = "game_feed";
            _details3 = "comment";

            LogEvent();
        }

        /// <summary>
        /// Quest progress events are compiled under BF_SOCIAL_STATS and grouped by details1 'ui'.
        /// details3 is the quest name.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogQuestActive(string questName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "quest";
            _value = 1;
            _details1 = "ui";
            _details2 = "quest_active";
            _details3 = questName;

            LogEvent();
        }

        /// <summary>
        /// Quest completion; same layout as LogQuestActive, with details2 'quest_complete'.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogQuestComplete(string questName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "quest";
            _value = 1;
            _details1 = "ui";
            _details2 = "quest_complete";
            _details3 = questName;

            LogEvent();
        }

        /// <summary>
        /// The claim event also adds ID context, so its econ_id matches that of other events logged
        /// before the next BumpEventID.
        /// </summary>
        [Conditional("BF_SOCIAL_STATS")]
        public static void LogQuestClaimed(string questName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.ID );

            _name = "quest";
            _value = 1;
            _details1 = "ui";
            _details2 = "quest_claim";
            _details3 = questName;

            LogEvent();
        }

        /// <summary>
        /// The town events are compiled only when BF_TOWN_STATS is defined. The info and build-mode
        /// views carry no Building context.
        /// </summary>
        [Conditional("BF_TOWN_STATS")]
        public static void LogBuildingInfoOpened(string buildingName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = buildingName;
            _value = 1;
            _details1 = "building_interface";
            _details2 = "building_info";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// Build mode opened; the event name is the fixed 'build_mode'.
        /// </summary>
        [Conditional("BF_TOWN_STATS")]
        public static void LogBuildingModeOpened()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "build_mode";
            _value = 1;
            _details1 = "building_interface";
            _details2 = "build_mode";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// The create and remove events add Building context, so the counts reflect the town as it
        /// stands when the method is called.
        /// </summary>
        [Conditional("BF_TOWN_STATS")]
        public static void LogBuildingCreated(string buildingName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Building ); 

            _name = buildingName;
            _value = 1;
            _details1 = "building_interface";
            _details2 = "building_created";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// Same as LogBuildingCreated, with details2 'building_removed'.
        /// </summary>
        [Conditional("BF_TOWN_STATS")]
        public static void LogBuildingRemoved(string buildingName)
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );
			PopulateDetails( DetailType.Building ); 

            _name = buildingName;
            _value = 1;
            _details1 = "building_interface";
            _details2 = "building_removed";
            _details3 = string.Empty;

            LogEvent();
        }

        /// <summary>
        /// The UI events are compiled only when BF_UI_STATS is defined. They come in open/close
        /// pairs that differ only in details3.
        /// </summary>
        [Conditional("BF_UI_STATS")]
        public static void LogOpenLeaderboardDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "leaderboard";
            _value = 1;
            _details1 = "ui";
            _details2 = "pvp_leaderboard";
            _details3 = "open";

            LogEvent();
        }

        [Conditional("BF_UI_STATS")]
        public static void LogCloseLeaderboardDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "leaderboard";
            _value = 1;
            _details1 = "ui";
            _details2 = "pvp_leaderboard";
            _details3 = "close";

            LogEvent();
        }

        /// <summary>
        /// Battle log dialog events use the name 'pvp' and details2 'battle_log'.
        /// </summary>
        [Conditional("BF_UI_STATS")]
        public static void LogOpenBattleLogDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "pvp";
            _value = 1;
            _details1 = "ui";
            _details2 = "battle_log";
            _details3 = "open";

            LogEvent();
        }

        [Conditional("BF_UI_STATS")]
        public static void LogCloseBattleLogDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "pvp";
            _value = 1;
            _details1 = "ui";
            _details2 = "battle_log";
            _details3 = "close";

            LogEvent();
        }

        /// <summary>
        /// PVE map dialog events use the name 'pve' and details2 'pve_map'.
        /// </summary>
        [Conditional("BF_UI_STATS")]
        public static void LogOpenPVEDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "pve";
            _value = 1;
            _details1 = "ui";
            _details2 = "pve_map";
            _details3 = "open";

            LogEvent();
        }

        [Conditional("BF_UI_STATS")]
        public static void LogClosePVEDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "pve";
            _value = 1;
            _details1 = "ui";
            _details2 = "pve_map";
            _details3 = "close";

            LogEvent();
        }

        /// <summary>
        /// Guild home dialog events use the name 'guild'.
        /// </summary>
        [Conditional("BF_UI_STATS")]
        public static void LogOpenGuildDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "guild";
            _value = 1;
            _details1 = "ui";
            _details2 = "guild_home";
            _details3 = "open";

            LogEvent();
        }

        [Conditional("BF_UI_STATS")]
        public static void LogCloseGuildDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "guild";
            _value = 1;
            _details1 = "ui";
            _details2 = "guild_home";
            _details3 = "close";

            LogEvent();
        }

        /// <summary>
        /// Market dialog events use the name 'market'.
        /// </summary>
        [Conditional("BF_UI_STATS")]
        public static void LogOpenMarketDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "market";
            _value = 1;
            _details1 = "ui";
            _details2 = "market";
            _details3 = "open";

            LogEvent();
        }

        [Conditional("BF_UI_STATS")]
        public static void LogCloseMarketDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "market";
            _value = 1;
            _details1 = "ui";
            _details2 = "market";
            _details3 = "close";

            LogEvent();
        }

        /// <summary>
        /// Message-of-the-day dialog events use the name 'motd'.
        /// </summary>
        [Conditional("BF_UI_STATS")]
        public static void LogOpenMOTDDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "motd";
            _value = 1;
            _details1 = "ui";
            _details2 = "motd";
            _details3 = "open";

            LogEvent();
        }

        [Conditional("BF_UI_STATS")]
        public static void LogCloseMOTDDialog()
        {
            Clear();

			PopulateDetails( DetailType.Basic );
			PopulateDetails( DetailType.Player );
			PopulateDetails( DetailType.Economy );

            _name = "motd";
            _value = 1;
            _details1 = "ui";
            _details2 = "motd";
            _details3 = "close";

            LogEvent();
        }

        public static void DeleteLogFile()
        {
        }

        /// <summary>
        /// Resets every pending-event field; a null name makes LogEvent skip sending. Both builders
        /// keep their capacity, because only Length is reset. _additionalDetailsException is not
        /// touched here.
        /// </summary>
        public static void Clear()
        {
            _name = null;
            _value = 0;
            _level = 0;
            _details1 = null;
            _details2 = null;
            _details3 = null;
            _additionalDetails.Clear();

            _stringBuilder.Length = 0;
            _debugLogEventBuffer.Length = 0;
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Helper for getting card descriptions for logging.
        /// </summary>
        private static string GetCardDataStringInternal(ProtoCard protoCard, int level, int stars)
        {
            // Builds a compact card code from the proto's rarity, the given level and stars, two
            // skill levels and the name.
            var protoId = protoCard.Id;
            var name = protoCard.Name;

            // The rarity code defaults to 'X' when the rarity reference does not resolve to a
            // ProtoCardRarity, because the as-cast then yields null.
            string rarityCode = "X";
            var rarity = protoCard.Rarity.Proto as ProtoCardRarity;  
            if (rarity != null)
            {
                rarityCode = rarity.Code;
            }

            // Reusing the shared builder is possible because the result is copied out with
            // ToString before returning, and LogEvent resets the builder before writing its
            // summary.
            _stringBuilder.Length = 0;
            _stringBuilder.Append(rarityCode);
            // Worked example: rarity code 'R', level 5, 2 stars, skill levels 3 and 1 and name
            // 'archer' give 'R05231archer'. Only the level is padded, to two digits.
            _stringBuilder.Append(level.ToString("D2"));
            _stringBuilder.Append(stars);
            _stringBuilder.Append(protoCard.GetSkillLevel(0, stars));
            _stringBuilder.Append(protoCard.GetSkillLevel(1, stars));
            _stringBuilder.Append(name);
            return _stringBuilder.ToString();
        }

        /// <summary>
        /// Helper for getting card descriptions for logging.
        /// </summary>
        private static string GetCardDataString(RuntimeCardReference cardData)
        {
            // For a runtime reference, the level comes from Sublevel and the stars from Stars.
            return GetCardDataStringInternal(cardData.CardProto, cardData.Sublevel, cardData.Stars);
        }

        /// <summary>
        /// Helper for getting card descriptions for logging.
        /// </summary>
        private static string GetCardDataString(ProtoId protoId, RTSCardInstanceData cardData)
        {
            // For an instance, the level comes from GetSublevel and the card from the instance's
            // own Proto.
            return GetCardDataStringInternal(cardData.Proto, cardData.GetSublevel(), cardData.Stars); 
        }

		// ====
		// ==== Helper function for adding details to log event
		// ====
		private static void PopulateDetails( DetailType detailType )
		{
            // Without a session nothing is added, so events logged before a session exists carry
            // no context keys.
            if (Anvil.Anvil.Session == null)
            {
                return;
            }

            RTSSession session = Anvil.Anvil.Session;
			// The builder simulation may be absent. The Player, Economy, ID, Deck, Card,
			// DailyReward and Quest cases check for it; Basic reads only the session and the
			// config.
			RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            AnvilBuildConfig config = Anvil.Anvil.CurrentConfig;
            RTSPlayer player = null;

            if (builderSim != null)
            {
                player = builderSim.Player;
            }

            switch ( detailType )
			{
			case DetailType.Basic:
				// BFGUDID is added with an empty value. The BFE payload fills its own 'bfgudid'
				// from bfgutils in AddPayloadBfgsdk.
				_additionalDetails.Add("BFGUDID", string.Empty);

                // Editor and player builds map to the same label, so events from the Windows
                // editor report 'Windows'.
                switch(Application.platform)
                {
                    case RuntimePlatform.Android:
                        _additionalDetails.Add("plat",  "Android");
                    break;
                    case RuntimePlatform.IPhonePlayer:
                        _additionalDetails.Add("plat", "iOS");
                    break;
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:
                        _additionalDetails.Add("plat", "Windows");
                    break;
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        _additionalDetails.Add("plat", "OSX");
                    break;
                    default:
                        _additionalDetails.Add("plat", "other");
                    break;
                }

                _additionalDetails.Add("osver", SystemInfo.operatingSystem);
                _additionalDetails.Add("ver", config.bundleVersion);

                // The sessionID key is left out when running offline or when the session has no
                // id, so consumers must handle its absence.
                if (!RTSSession.RunOffline && !string.IsNullOrEmpty(session.SessionID))
				{
					_additionalDetails.Add( "sessionID", session.SessionID );
				}
                _additionalDetails.Add("bfid",  session.BFID.ToString());
				break;
		    case DetailType.Player:
                if (builderSim != null)
                {
                    
                    // The user level is looked up from XP through the rank table and written with
                    // three digits; level 7 becomes '007'.
                    int userLevel = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp).Level;
                    // God protos are fetched once and cached in the static fields; God1 and God2
                    // are then used without a null check.
                    if (God1 == null)
                        God1 = RTSData.LoadedData.GetProtoObject<ProtoGod>("zeus");
                    if (God2 == null)
                        God2 = RTSData.LoadedData.GetProtoObject<ProtoGod>("hades");
                    int zeusLevel = builderSim.GodManager.GetGodLevel(God1.Id);
                    int hadesLevel = builderSim.GodManager.GetGodLevel(God2.Id);
                    _additionalDetails.Add("user_lvl",  userLevel.ToString("D3"));
                    _additionalDetails.Add("god1_lvl",  zeusLevel.ToString("D3"));
                    _additionalDetails.Add("god2_lvl",  hadesLevel.ToString("D3"));
                    // A guild id of -1 is written as '-'; any other id is written as its decimal
                    // text.
                    if (player.GuildID == -1)
                    {
                        _additionalDetails.Add("gid",  "-");
                    }
                    else
                    {
                        _additionalDetails.Add("gid",  player.GuildID.ToString());
                    }
                   
                    _additionalDetails.Add("trophy",  builderSim.GetResourceAmount(RTSResource.trophies).ToInt().ToString());
                    // grank and gmember are fixed strings here. The BFE pstat payload reads guild
                    // rank and member count from GuildManagerUX instead.
                    _additionalDetails.Add("grank",  "0");
                    _additionalDetails.Add("gmember",  "00");
                    // IAP spend is formatted with two decimals; 4.5 becomes '4.50'.
                    _additionalDetails.Add("iap",  builderSim.SimStats.IAPCurrencySpent.ToString("0.00"));
                    _additionalDetails.Add("connect",  builderSim.ConnectionSlots.ToString());
                    _additionalDetails.Add("followers",  builderSim.SessionNumFollowers.ToString());
                    _additionalDetails.Add("friends",  builderSim.SessionNumFriends.ToString());
                    _additionalDetails.Add("following", FollowerManagerUX.Instance.TotalFollowers.ToString());
                    _additionalDetails.Add("is_fb", "N");
                    _additionalDetails.Add("is_gc", "N");
                    // Install time is the first-use time as a Windows file time (100-nanosecond
                    // ticks since 1601 UTC), written in decimal.
                    _additionalDetails.Add("install",  builderSim.FirstUseTime.ToFileTimeUtc().ToString());
                    _additionalDetails.Add("pgift_total",  builderSim.SimStats.TotalGiftsPurchased.ToString());
                    _additionalDetails.Add("pgift_use",  builderSim.SimStats.TotalGiftsGiven.ToString());
                    _additionalDetails.Add("pgift_rec",  builderSim.SimStats.TotalGiftsReceived.ToString());

                    //Card share
                    if (builderSim.SharedCardIndex != -1)
                    {
                        // If a share index is set but not found in the inventory, no cshare key is
                        // added. With no share (-1), the key is present and empty.
                        RTSCardInstanceData cardInstance = null;
                        builderSim.CardManager.CardInventory.TryGetValue(builderSim.SharedCardIndex, out cardInstance);
                        if (cardInstance != null)
                        {
                            string cardData = GetCardDataString(cardInstance.CardId, cardInstance);
                            _additionalDetails.Add("cshare", cardData);
                        }
                    }
                    else
                    {
                        _additionalDetails.Add("cshare", string.Empty);
                    }
                    
                }
		        break;
		    case DetailType.Economy:
                if (builderSim != null)
                {
                    // Balances are read from the simulation at call time, so the order of logging
                    // relative to a spend decides which balance is recorded. Honor is reported as
                    // social_bal.
                    _additionalDetails.Add("gold_bal",  builderSim.GetResourceAmount(RTSResource.gold).ToInt().ToString());
                    _additionalDetails.Add("gem_bal",  builderSim.GetResourceAmount(RTSResource.gems).ToInt().ToString());
                    _additionalDetails.Add("wood_bal",  builderSim.GetResourceAmount(RTSResource.wood).ToInt().ToString());
                    _additionalDetails.Add("xp_bal",  builderSim.PlayerXp.ToString());
                    _additionalDetails.Add("social_bal",  builderSim.GetResourceAmount(RTSResource.honor).ToInt().ToString());
                    _additionalDetails.Add("food_bal",  builderSim.GetResourceAmount(RTSResource.food).ToInt().ToString());
                }
			    break;
		    case DetailType.ID:
                if (builderSim != null)
                {
                    // econ_id is the current StatEventID. It changes only when BumpEventID runs,
                    // so every event in between shares it.
                    _additionalDetails.Add("econ_id",  builderSim.StatEventID.ToString());
                }
                break;
            case DetailType.Building:
                // Building summary
                int numPremiumCards = 0;
                int numMythicCards = 0;
                int numHeroicCards = 0;
                int numMilitaryBuildings = 0;
                int numResourceBuildings = 0;
                int numSupportBuildings = 0;
                int numFoundations = 0;
                int numUnlockedBuildings = 0;
                int numFarms = 0;
                int numMilitaryTowers = 0;
                // buildingIndex starts at 1 and produces keys b1, b2 and so on, only for buildings
                // whose card instance resolves.
                int buildingIndex = 1;

                // Each building is classified independently, so one building can count toward
                // several totals, such as the tower and resource counts.
                foreach (RTSBuilderObject building in builderSim.Buildings)
                {
                    // Exclude expansion blockers
                    if (building == null || building.IsExpansionBlocker || building.IsWall)
                    {
                        continue;
                    }

                    // Exclude foundations
                    if (building.ProtoBuilding.IsFoundation)
                    {
                        // Foundations count only toward the denominator of 'found' and skip every
                        // other classification.
                        ++numFoundations;
                        continue;
                    }

                    // Every remaining building except the headquarters counts as unlocked.
                    if (!building.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
                    {
                        ++numUnlockedBuildings;
                    }

                    RTSCardInstanceData cardData = Anvil.Anvil.BuilderSim.CardManager.GetInstance(building.AssociatedCardIdx);
                                        
                    string family = building.ProtoUnit.Family;
                    // A socketed card is categorized by the tags of its level-1 unit, checking
                    // Hero before Myth. Anything else socketed counts as premium.
                    if (building.ProtoBuilding.SocketedCardId.IsNotNull)
                    {
                        ProtoCard pc = building.ProtoBuilding.SocketedCardId.Proto as ProtoCard;
                        if (pc != null)
                        {
                            ProtoUnit pu = pc.TryGetUnitForLevel(1);
                            if (pu != null)
                            {                               
                                if (pu.Tags[ProtoUnitTag.Hero])
                                {
                                    ++numHeroicCards;
                                }
                                else if (pu.Tags[ProtoUnitTag.Myth])
                                {
                                    ++numMythicCards;
                                }
                                else 
                                {
                                    ++numPremiumCards;
                                }
                            }
                        }
                    }

                    // Family checks are substring matches. Any family containing 'tower' counts as
                    // military, and 'ballista_tower' additionally counts as a military tower.
                    if (family.Contains("tower"))
                    {
                        ++numMilitaryBuildings;
                        if (family == "ballista_tower")
                        {
                            ++numMilitaryTowers;
                        }
                    }
                    else if (family.Contains("support"))
                    {
                        ++numSupportBuildings;
                    }

                    // Resource-tagged buildings are split into farms (family exactly 'farm') and
                    // other resource buildings.
                    if (building.ProtoUnit.Tags[ProtoUnitTag.Resource])
                    {
                        if (family == "farm")
                        {
                            ++numFarms;
                        }
                        else
                        {
                            ++numResourceBuildings;
                        }
                    }

                    if (cardData != null)
                    {
                        string data = GetCardDataString(building.ProtoBuilding.Id, cardData); 

                        _additionalDetails.Add( "b"+buildingIndex, data );
                        ++buildingIndex;
                    }
                }

				_additionalDetails.Add( "bart", numMilitaryTowers.ToString() );
				_additionalDetails.Add( "brift", numMythicCards.ToString() );
				_additionalDetails.Add( "bhgar", numHeroicCards.ToString() );
				_additionalDetails.Add( "bgarr", numPremiumCards.ToString() );
				_additionalDetails.Add( "becon", numResourceBuildings.ToString() );
				_additionalDetails.Add( "bsupp", numSupportBuildings.ToString() );
                // 'found' is written as unlocked over total; 7 unlocked buildings and 3
                // foundations give '7/10'.
                _additionalDetails.Add( "found", numUnlockedBuildings.ToString() + "/" + (numFoundations+numUnlockedBuildings).ToString());
				_additionalDetails.Add( "bfarm", numFarms.ToString() );
				_additionalDetails.Add( "btow", numMilitaryBuildings.ToString() );

                // Wall data
                string wallData = string.Empty;
                // The town wall is described once, through the simulation's associated wall card.
                // An empty string is written when either the card or its building proto does not
                // resolve.
                RTSCardInstanceData card = builderSim.CardManager.GetInstance(builderSim.AssociatedWall);
                if (card != null)
                {
                    ProtoBuilding pc = card.GetAssociatedProtoBuilding();
                    if (pc != null)
                    {
                        wallData = GetCardDataString(pc.Id, card);
                    }
                }                
                _additionalDetails.Add("wall", wallData);
                int numFortifications = builderSim.NumUsedInteriorWalls;
                // fort is the number of interior walls in use, as reported by the simulation.
                _additionalDetails.Add( "fort", numFortifications.ToString());

                break;
		    case DetailType.Deck:
                if (builderSim != null)
                {
                    var cardManager = builderSim.CardManager;
                    if (cardManager != null)
                    {
                        int i = 0;
                        // Slots holding -1 are empty and skipped. u-keys count only cards actually
                        // written, so cards in slots 0, 2 and 5 become u1, u2 and u3.
                        for (int cardIndex = 0; cardIndex < builderSim.Army.BattleDeck.Count; cardIndex++)
                        {
                            if (builderSim.Army.BattleDeck[cardIndex] == -1)
                            {
                                continue;
                            }
                            RTSCardInstanceData battleCard = cardManager.CardInventory[builderSim.Army.BattleDeck[cardIndex]];
                            // An RTSAbility is built only to reach the card proto. Cards without a
                            // level-1 ability are left out of the numbering.
                            RTSAbility battleCardRTSAbility = new RTSAbility(battleCard);
                            ProtoAbility ability = battleCardRTSAbility.ProtoCard.TryGetAbilityForLevel(1);
                            if (ability != null)
                            {
								string data = GetCardDataString(ability.Id, battleCard);
                                _additionalDetails.Add("u" + (i + 1), data);  
                                ++i;
                            }
                        }
                        int currentBattleCardList = builderSim.Army.BattleCardDeckCount;
                        int maxBattleCardList = builderSim.Army.BattleDeck.Count;
                        // 'deck' is BattleCardDeckCount over the number of slots, for example
                        // '6/8'.
                        _additionalDetails.Add("deck", currentBattleCardList + "/" + maxBattleCardList);

                        // Consumables restart the numbering with an upper-case U. The default
                        // string comparer is case-sensitive, so U1 and u1 are distinct keys.
                        i = 0;
                        for (int cardIndex = 0; cardIndex < builderSim.Army.ConsumableBattleDeck.Count; cardIndex++)
                        {
                            if (builderSim.Army.ConsumableBattleDeck[cardIndex] == -1)
                            {
                                continue;
                            }
                            RTSCardInstanceData battleCard = cardManager.CardInventory[builderSim.Army.ConsumableBattleDeck[cardIndex]];
                            RTSAbility battleCardRTSAbility = new RTSAbility(battleCard);
                            ProtoAbility ability = battleCardRTSAbility.ProtoCard.TryGetAbilityForLevel(1);
                            if (ability != null)
                            {
                                string data = GetCardDataString(ability.Id, battleCard);
                                _additionalDetails.Add("U" + (i + 1), data);
                                ++i;
                            }
                        }
                    }
                }
				break;
            case DetailType.Battle:
				// Battle context holds only a constant id of '0'.
				_additionalDetails.Add( "battle_id", "0" );
                break;
            case DetailType.Card:
                if (builderSim != null)
                {
                    int cardCount = 0;
                    // Every inventory card is written as c1 to cN, in the dictionary's enumeration
                    // order.
                    foreach (var inventoryPair in builderSim.CardManager.CardInventory)
                    {
                        RTSCardInstanceData inventoryCard = inventoryPair.Value;
                        string data = GetCardDataString(inventoryCard.Proto.Id, inventoryCard);
                        _additionalDetails.Add("c" + (cardCount + 1), data);
                        ++cardCount;
                    }
                }
                break;
            case DetailType.DailyReward:
                if (builderSim != null)
                {
                    // cal_day is a four-digit day count, an underscore and a two-digit month; day
                    // 12 in month 3 gives '0012_03'.
                    string dayStr = builderSim.GetDailyRewardDayConsumedNumber().ToString("D4");
                    dayStr += "_";
                    dayStr += builderSim.GetDailyRewardMonthNumber().ToString("D2");

                    _additionalDetails.Add("cal_day", dayStr);
                }
                break;
            case DetailType.Quest:
		        if (builderSim != null)
                {
                    var questList = new List<QuestInstance>();
                    // Active quests are joined as comma-separated stat ids. With no active quests,
                    // the key holds an empty string.
                    builderSim.QuestManager.GetActiveQuests(ref questList);
                    string result = string.Empty;
                    bool first = true;
                    foreach (var quest in questList)
                    {
                        if (!first)
                        {
                            result += ",";
                        }
                        string statQuestID = RTSData.ProtoGlobals.StatObjectMap.GetIdForProto(quest.Proto.Id);
                        result = result + statQuestID;
						
                        first = false;
                    }
                    _additionalDetails.Add("quest", result);
                }
                break;
            case DetailType.GuildWar:
                break;
		    }
		}

        #endregion

        #region Batch Log Functions

        /// <summary>
        /// Advances StatEventID, which the ID context and the econ and battle payloads read. Events
        /// logged before the bump keep the old id, and nothing happens without a builder
        /// simulation.
        /// </summary>
        public static void BumpEventID()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            if (builderSim != null)
            {
                builderSim.StatEventID += 1;
            }
        }

        // Helper for specifying a number of details types
        public static void LogEvent(
            string name,
            int value,
            int level,
            string details1,
            string details2,
            string details3,
            DetailType[] populateDetails, 
            Dictionary<string, object> additionalDetails = null)
        {
            // Builds and sends an event in one call. populateDetails is applied in array order and
            // may be null; repeating a DetailType in it throws on the duplicate Add. Passing level
            // 0 lets LogEvent derive the level.
            Clear();

            if (populateDetails != null)
            {
                for (int i = 0; i < populateDetails.Length; ++i)
                {
                    PopulateDetails(populateDetails[i]);
                }
            }

            _name = name;
            _value = value;
            _level = level;
            _details1 = details1;
            _details2 = details2;
            _details3 = details3;
            // The caller's dictionary is merged in after the populated context.
            _additionalDetails.Merge(additionalDetails);

            LogEvent();
        }

        /// <summary>
        /// Sends the pending event and always ends with Clear, so every path leaves the shared
        /// fields empty for the next event.
        /// </summary>
        private static void LogEvent()
        {
            // An event with a null or empty name is dropped without sending but is still cleared
            // below.
            if (string.IsNullOrEmpty(_name) == false)
            {
                // Compute the level
                if (_level == 0 && RTSData.LoadedData != null && Anvil.Anvil.BuilderSim != null)
                {
                    // A level of 0 means the level is derived: the rank for the player's current
                    // XP is used, or 1 if no rank matches. With XP inside a level-9 rank, the
                    // event is sent with level 9.
                    var rank = RTSData.LoadedData.GetPlayerRankForXp(Anvil.Anvil.BuilderSim.PlayerXp);
                    if (rank != null)
                    {
                        _level = rank.Level;
                    }
                    else
                    {
                        _level = 1;
                    }
                }
                else if (_level == 0)
                {
                    _level = 1; // this happens in the main menu
                }


                _stringBuilder.Length = 0;
                // The summary writes empty strings for null detail fields and then appends the
                // JSON form of _additionalDetails.
                _stringBuilder.AppendFormat(
                    "LogCustomEvent\n   name={0}\n   details1={1}\n   details2={2}\n   details3={3}\n   level={4}\n   value={5}\n   additionalDetails:\n",
                    _name, _details1 ?? string.Empty, _details2 ?? string.Empty, _details3 ?? string.Empty, _level, _value);
                
                string additionalJSON = Json.Serialize(_additionalDetails, true);
                _stringBuilder.Append(additionalJSON);
                
                string message = _stringBuilder.ToString();

                // Nothing reaches the reporting SDK until bfgManager is initialized. Events logged
                // before that are cleared, not kept.
                if (bfgManager.isInitialized())
                {
                    if (string.IsNullOrEmpty(_details1))
                    {
                        // Events with no details1, including every BFE event, are sent with an
                        // empty name, zero value and level, and the event name placed in the
                        // details1 slot.
                        bfgGameReporting.logCustomEvent(string.Empty, 0, 0, _name, string.Empty, string.Empty, _additionalDetails);
                    }
                    else
                    {
                        // Otherwise each field goes into its own slot; a null details2 or details3
                        // is passed through as null.
                        bfgGameReporting.logCustomEvent(_name, _value, _level, _details1, _details2, _details3, _additionalDetails);
                    }
                }

                _debugLogEventBuffer.Length = 0;

            }
            Clear();
        }

        private static bool CheckLogEventParametersForErrors()
        {
            // Writes into _debugLogEventBuffer every additional-detail value that is null or not a
            // string, and returns true if any was found. The nested dictionaries and numbers
            // stored by the AddPayload helpers count as non-string values here.
            bool error = false;
            _debugLogEventBuffer.AppendFormat("Event {0} errors:", _name);
            _debugLogEventBuffer.AppendLine();

            if (_additionalDetails != null)
            {
                foreach (var pair in _additionalDetails)
                {
                    if (pair.Value == null)
                    {
                        error = true;
                        _debugLogEventBuffer.AppendFormat("\tadditionalDetails[{0}]'s value is null", pair.Key);
                        _debugLogEventBuffer.AppendLine();
                    }
                    else
                    {
                        string asString = pair.Value as string;
                        if (asString == null)
                        {
                            error = true;
                            _debugLogEventBuffer.AppendFormat("\tadditionalDetails[{0}]'s value is not a string ({1})", pair.Key, pair.Value.GetType());
                            _debugLogEventBuffer.AppendLine();
                        }
                    }
                }
            }

            return error;
        }

        #endregion

        #region Content Download Event Logging

        /// <summary>
        /// Selects which event name a content-download event uses, through DownloadTypeEventNames.
        /// </summary>
        public enum DownloadType
        {
            Initial,
            Update,
            Background,
            Protodata
        }

        /// <summary>
        /// Every DownloadType value has an entry. The indexer in LogContentDownload would throw
        /// KeyNotFoundException for a value not listed.
        /// </summary>
        public static Dictionary<DownloadType, string> DownloadTypeEventNames = new Dictionary<DownloadType, string>
        {
            { DownloadType.Initial,    "content_dl" },
            { DownloadType.Update,     "content_update" },
            { DownloadType.Background, "background_dl" },
            { DownloadType.Protodata,  "protodata_dl" },
        };

        /// <summary>
        /// Begin passes TimeSpan.Zero, so no downloadtime key is written; it logs level 1 and value
        /// 1.
        /// </summary>
        public static void LogContentDownloadBegin(DownloadType downloadType, string assetGroupName)
        {
            LogContentDownload(downloadType, assetGroupName, TimeSpan.Zero, 1, 1, "step_begin");
        }

        public static void LogContentDownloadProgress(DownloadType downloadType, string assetGroupName, System.TimeSpan elapsed, long downloaded, long total)
        {
            // Progress reuses details3 'step_begin' with value 2. rate is downloaded divided by
            // elapsed seconds, so 5000000 over 2.5 seconds gives '2000000'. With zero elapsed
            // time, the double division gives Infinity, or NaN when downloaded is also 0.
            LogContentDownload(downloadType, assetGroupName, elapsed, 1, 2, "step_begin", new Dictionary<string, object>
            {
                { "downloaded", downloaded.ToString() },
                { "download_total", total.ToString() },
                { "rate", (downloaded / elapsed.TotalSeconds).ToString() },
            });
        }

        public static void LogContentDownloadComplete(DownloadType downloadType, string assetGroupName, TimeSpan elapsed)
        {
            // Complete and fail share level 2 and value 1 and differ only in details3.
            LogContentDownload(downloadType, assetGroupName, elapsed, 2, 1, "step_complete");
        }

        public static void LogContentDownloadFail(DownloadType downloadType, string assetGroupName, TimeSpan elapsed)
        {
            LogContentDownload(downloadType, assetGroupName, elapsed, 2, 1, "step_fail");
        }

        /// <summary>
        /// Download events carry only Basic context and the fixed details 'progression' and
        /// 'tutorial'.
        /// </summary>
        private static void LogContentDownload(DownloadType downloadType, string assetGroupName, TimeSpan elapsed, int level, int value, string details3, Dictionary<string, object> additional_ = null)
        {            
            Clear();

            PopulateDetails(DetailType.Basic);

            _name = DownloadTypeEventNames[downloadType];

            _level = level;
            _value = value;
            _details1 = "progression";
            _details2 = "tutorial";
            _details3 = details3;

            // downloadtime is written in seconds with two decimals; 83.456 seconds become '83.46'.
            if (elapsed > TimeSpan.Zero)
            {
                _additionalDetails["downloadtime"] = elapsed.TotalSeconds.ToString("0.00");
            }

            // assetgroup is written only for a non-empty group name.
            if (string.IsNullOrEmpty(assetGroupName) == false)
            {
                _additionalDetails["assetgroup"] = assetGroupName;
            }

            _additionalDetails.Merge(additional_);
            LogEvent();
        }
        #endregion

        #region Exception Log Functions

        /// <summary>
        /// Sends a separate 'exception' event whose only key is the error code. Its own dictionary
        /// leaves any event being assembled in the shared fields intact, and any exception from the
        /// reporting call is swallowed.
        /// </summary>
        public static void LogException(string error_code)
        {
            try
            {
                if (bfgManager.isInitialized())
                {
                    _additionalDetailsException.Clear();
                    _additionalDetailsException["code"] = error_code;
                    bfgGameReporting.logCustomEvent("exception", 0, 0, string.Empty, string.Empty, string.Empty, _additionalDetailsException);
                }
            }
            catch
            {
                // shouldn't happen, but if it does, just move on...
            }
        }
        #endregion

        #region Tap2Play/Notifications
        /// <summary>
        /// Navigation events set only the name and details1, plus details3 for notifications. value
        /// stays 0 from Clear, and LogEvent derives the level.
        /// </summary>
        public static void LogTapToPlayShown()
        {
            Clear();

            PopulateDetails(DetailType.Basic);
            PopulateDetails(DetailType.Player);
            PopulateDetails(DetailType.Economy);
            // Card context adds the whole inventory as c-keys to this event.
            PopulateDetails(DetailType.Card);

            _details1 = "nav";
            _name = "tap_to_play_shown";

            LogEvent();
        }

        /// <summary>
        /// The notification id is carried in details3.
        /// </summary>
        public static void LogNotificationClicked(string notificationID)
        {
            Clear();

            PopulateDetails(DetailType.Basic);
            PopulateDetails(DetailType.Player);
            PopulateDetails(DetailType.Economy);

            _details1 = "nav";
            _details3 = notificationID;
            _name = "tap_to_play_shown";

            LogEvent();
        }

        /// <summary>
        /// When the main menu is shown without a builder simulation, LogEvent falls back to level
        /// 1.
        /// </summary>
        public static void LogMainMenuShown()
        {
            Clear();

            PopulateDetails(DetailType.Basic);
            PopulateDetails(DetailType.Player);
            PopulateDetails(DetailType.Economy);

            _details1 = "nav";
            _name = "main_menu_shown";

            LogEvent();
        }
        #endregion

        #region BFE Analytics
        // BFE (Beta Feedback Event) Build Standards
        // eventName<=80c detail1<=30c detail2<=20c detail3<=30c level! value<=999999
        // The event name must be unique for all events (with one exception)
        // When a standard is added/modified/removed it must:
        //     be completed before releasing a build destined for Beta
        //     not be released without a version change
        //     A new event name must be used for a new payload and
        //     the payload must be changed constant events
        // For Purchases/Shop EventName="purchase" and the payload must contain the purchase name
        // For Speed II Rank Up EventName="speedII_rankUp" and the payload must contain the rank name
        // For CardUpgrade EventName="card_upgrade"

        // Mandatory (must be sent to DataCenter immediately followed by Mandatory modules)
        public enum transactionType
        {
            /// <summary>
            /// Names the source of a card gain. AddPayloadCardGain writes the member name as
            /// t_type; for example, ShopPurchase gives 'ShopPurchase'.
            /// </summary>
            ShopPurchase,
            RankUp,
            DailyReward,
            GuildwarReward,
            BattleReward,
            QuestReward,
            EventReward,
            Gift,
            Other // Deprecated
        }

        /// <summary>
        /// Per-proto counts of cards consumed in an upgrade, by category. AddPayloadCardUpgrade
        /// flattens each field into a key suffixed with the proto's name.
        /// </summary>
        public class SacrificesData
        {
            public int econ;
            public int attack;
            public int defense;
            public int xp;
            public int consumable;
        }

        /// <summary>
        /// Caches the distinct-card count computed in AddPayloadPagg. Clearing the flag makes the
        /// next pagg payload count again.
        /// </summary>
        private static bool mDistinctCardsValid = false;
        private static int mNumDistinctCards = 0;

        /// <summary>
        /// Call after the card inventory changes; otherwise pagg keeps reporting the count from
        /// before the change.
        /// </summary>
        public static void InvalidateDistinctCards()
        {
            mDistinctCardsValid = false;
        }

        /// <summary>
        /// The getter returns false, so every block guarded by IsEventInProgress is skipped.
        /// </summary>
        public static bool IsEventInProgress
        {
            get
            {
                return (false);
            }
        }

        // Mandatory
        public static void LogBFESessionStart()
        {
            // BFE events never call Clear first. They rely on the previous LogEvent having emptied
            // the shared fields, and they write each payload under its own key. They set no
            // details1, so LogEvent sends them with the name in the details1 slot.
            _name = "session_start";
            AddPayloadBfgsdk();
            AddPayloadPStat();
            AddPayloadInv();
            AddPayloadPagg();
            if (IsEventInProgress)
            {
                AddPayloadEvent();
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFESessionEnd()
        {
            // Carries the same payload set as session start, under the name 'session_end'.
            _name = "session_end";
            AddPayloadBfgsdk();
            AddPayloadPStat();
            AddPayloadInv();
            AddPayloadPagg();
            if (IsEventInProgress)
            {
                AddPayloadEvent();
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGuildStatus()
        {
            // Guild status swaps the pagg player aggregates for the gagg guild section.
            _name = "guild_status";
            AddPayloadBfgsdk();
            AddPayloadPStat();
            AddPayloadInv();
            AddPayloadGagg();
            if (IsEventInProgress)
            {
                AddPayloadEvent();
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFETownSnapshot()
        {
            // Sends one 'town_snapshot' event per building with a card, all sharing one group
            // value. Buildings with card index -1 are skipped, and walls are represented only by
            // the first wall encountered.
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            bool isWallHandled = false;

            // group is the epoch value for DateTime.Now divided by 1000 with integer truncation.
            // Every event from this snapshot carries it as ts, so the events can be grouped
            // together.
            long group = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;
            
            foreach (var building in builderSim.Buildings)
            {
                if (building == null || building.AssociatedCardIdx == -1)
                {
                    continue;
                }

                if (building.IsWall)
                {
                    // Only the first wall whose card resolves is logged; isWallHandled is set only
                    // after that event is sent.
                    if (!isWallHandled)
                    {
                        RTSCardInstanceData card = builderSim.CardManager.CardInventory[building.AssociatedCardIdx];
                        if (card == null)
                        {
                            continue;
                        }
                        LogBFESingleCard(card, group, "town_snapshot");
                        isWallHandled = true;
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    RTSCardInstanceData card = builderSim.CardManager.CardInventory[building.AssociatedCardIdx];
                    if (card == null)
                    {
                        continue;
                    }
                    LogBFESingleCard(card, group, "town_snapshot");
                }
            }
        }

        // Mandatory
        public static void LogBFECardSnapshot()
        {
            // Sends one 'card_snapshot' event per inventory card, all with the same group value.
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            long group = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;

            foreach (var card in builderSim.CardManager.CardInventory)
            {
                LogBFESingleCard(card.Value, group, "card_snapshot");
            }
        }

        /// <summary>
        /// Each card event carries pstat and one card_snapshot section. Because LogEvent clears
        /// after sending, pstat is rebuilt for every card.
        /// </summary>
        private static void LogBFESingleCard(RTSCardInstanceData card, long group, string name)
        {
            _name = name;
            AddPayloadPStat();
            AddPayloadCardsAgg(card, group);
            LogEvent();
        }

        // Mandatory
        public static void LogBFEBoostAdd(RTSCardInstanceData data, EVVONEX.Core.Math.FixedPointNumber amount)
        {
            // The boost section is derived from the card's associated economic-boost proto, and
            // amount is stored as its cost.
            _name = "boost_add";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadPagg(); //4
            AddPayloadBoost(data, amount); //5
            LogEvent();
        }

        // Mandatory
        public static void LogBFECardLevel(RuntimeCardReference result, RuntimeCardReference start, Dictionary<ProtoId, SacrificesData> sacrifices)
        {
            // The level, promote and evolve events use the same payloads and differ only in name.
            _name = "card_level";
            AddPayloadPStat(); //1
            AddPayloadCardUpgrade(result, start, sacrifices); //2,3
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //4-EventID
            }
            AddPayloadEcon(); //4-BattleID, 5-EcondID
            LogEvent();
        }

        // Mandatory
        public static void LogBFECardPromote(RuntimeCardReference result, RuntimeCardReference start, Dictionary<ProtoId, SacrificesData> sacrifices)
        {
            // Promotion event; same payload set as LogBFECardLevel.
            _name = "card_promote";
            AddPayloadPStat(); //1
            AddPayloadCardUpgrade(result, start, sacrifices); //2,3
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //4-EventID
            }
            AddPayloadEcon(); //4-BattleID, 5-EcondID
            LogEvent();
        }

        // Mandatory
        public static void LogBFECardEvolve(RuntimeCardReference result, RuntimeCardReference start, Dictionary<ProtoId, SacrificesData> sacrifices)
        {
            // Evolution event; same payload set as LogBFECardLevel.
            _name = "card_evolve";
            AddPayloadPStat(); //1
            AddPayloadCardUpgrade(result, start, sacrifices); //2,3
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //4-EventID
            }
            AddPayloadEcon(); //4-BattleID, 5-EcondID
            LogEvent();
        }
        
        // Mandatory
        public static void LogBFECardGain(RTSCardInstanceData card, long group, transactionType tType, QuestInstance quest = null)
        {
            // Adds one extra section depending on tType. DailyReward adds 'daily', QuestReward
            // adds 'quest' only when a quest is given, and BattleReward adds 'battle' with ts 0
            // because no group is passed.
            _name = "card_gain";
            AddPayloadPStat(); //1
            AddPayloadEcon(); //2
            AddPayloadCardGain(card, group, tType); //3
            if (tType == transactionType.DailyReward)
            {
                AddPayloadDaily(); //4-DailyRewards
            }
            else if (tType == transactionType.QuestReward && quest != null)
            {
                AddPayloadQuest(quest); //4-QuestID
            }
            else if (tType == transactionType.GuildwarReward)
            {
                AddPayloadGuildWar(); //4-GuildWarID
            }
            else if (tType == transactionType.BattleReward)
            {
                AddPayloadBattle(); //4-EventID
            }

            if (IsEventInProgress)
            {
                AddPayloadEvent(); //5-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFECardSold(List<RTSCardInstanceData> cards, long group, transactionType tType)
        {
            // All cards in the list go into one 'card_sold' event as pipe-separated fields that
            // share the given group.
            _name = "card_sold";
            AddPayloadPStat(); //1
            AddPayloadEcon(); //2
            AddPayloadCardSold(cards, group, tType); //3
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //4-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGemsAdd(QuestInstance quest, bool isDailyReward, bool isGuildWarReward, bool isBattleReward, int delta)
        {
            // type takes the first true flag in the order daily, guild war, battle, or stays
            // empty. With isDailyReward and isBattleReward both true, t_type is 'daily_reward',
            // yet both the 'daily' and 'battle' sections are added below.
            string type = string.Empty;

            if (isDailyReward)
            {
                type = "daily_reward";
            }
            else if (isGuildWarReward)
            {
                type = "guild_war_reward";
            }
            else if (isBattleReward)
            {
                type = "battle_reward";
            }

            _name = "gem_add";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadGems(delta, type); //5
            // A quest section is added whenever a quest is passed, independent of the reward
            // flags.
            if (quest != null)
            {
                AddPayloadQuest(quest); //6-QuestID
            }
            if (isDailyReward)
            {
                AddPayloadDaily(); //6-DailyRewards
            }
            if (isBattleReward)
            {
                AddPayloadBattle(); //6-EventID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //7-Event
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEWoodAdd(QuestInstance quest, bool isDailyReward, bool isGuildWarReward, bool isBattleReward, int delta)
        {
            // Applies the same flag handling as LogBFEGemsAdd, with a wood section.
            string type = string.Empty;

            if (isDailyReward)
            {
                type = "daily_reward";
            }
            else if (isGuildWarReward)
            {
                type = "guild_war_reward";
            }
            else if (isBattleReward)
            {
                type = "battle_reward";
            }

            _name = "wood_add";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadWood(delta, type); //5
            if (quest != null)
            {
                AddPayloadQuest(quest); //6-QuestID
            }
            if (isDailyReward)
            {
                AddPayloadDaily(); //6-DailyRewards
            }
            if (isBattleReward)
            {
                AddPayloadBattle(); //6-EventID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //7-Event
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGoldAdd(QuestInstance quest, bool isDailyReward, bool isGuildWarReward, bool isBattleReward, int delta)
        {
            // Applies the same flag handling as LogBFEGemsAdd, with a gold section.
            string type = string.Empty;

            if (isDailyReward)
            {
                type = "daily_reward";
            }
            else if (isGuildWarReward)
            {
                type = "guild_war_reward";
            }
            else if (isBattleReward)
            {
                type = "battle_reward";
            }

            _name = "gold_add";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadGold(delta, type); //5
            if (quest != null)
            {
                AddPayloadQuest(quest); //6-QuestID
            }
            if (isDailyReward)
            {
                AddPayloadDaily(); //6-DailyRewards
            }
            if (isBattleReward)
            {
                AddPayloadBattle(); //6-EventID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //7-Event
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEFoodAdd(QuestInstance quest, bool isDailyReward, bool isGuildWarReward, bool isBattleReward, int delta)
        {
            // Unlike the gem, wood and gold variants, the flags do not choose a t_type; the food
            // section's t_type is always 'food_add'.
            _name = "food_add";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadFood(delta, "food_add"); //5
            if (quest != null)
            {
                AddPayloadQuest(quest); //6-QuestID
            }
            if (isDailyReward)
            {
                AddPayloadDaily(); //6-DailyRewards
            }
            if (isBattleReward)
            {
                AddPayloadBattle(); //6-EventID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //7-Event
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEAetherAdd(QuestInstance quest, bool isDailyReward, bool isGuildWarReward, bool isBattleReward,
            int delta)
        {            
            // As in LogBFEFoodAdd, t_type is fixed ('aether_add'); the flags only decide which
            // extra sections are added.
            _name = "aether_add";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadAether(delta, "aether_add"); //5
            if (quest != null)
            {
                AddPayloadQuest(quest); //6-QuestID
            }
            if (isDailyReward)
            {
                AddPayloadDaily(); //6-DailyRewards
            }
            if (isBattleReward)
            {
                AddPayloadBattle(); //6-EventID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //7-Event
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGemSpend(int delta)
        {
            // The spend events pass the event name as t_type and the caller's delta as the change.
            _name = "gem_remove";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadAether(delta, "gem_remove"); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGoldSpend(int delta)
        {            
            _name = "gold_remove";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadAether(delta, "gold_remove"); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEWoodSpend(int delta)
        {            
            _name = "wood_remove";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadAether(delta, "wood_remove"); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEAetherSpend(int delta)
        {
            _name = "aether_remove";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadAether(delta, "aether_remove"); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEPurchase(string name, EVVONEX.Core.Math.FixedPointNumber cost)
        {
            // The purchase name and cost go into the 'iap' section; cost is stored as the
            // FixedPointNumber's text.
            _name = "purchase";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadEcon(); //4
            AddPayloadIap(name, cost); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEPVPNoFood()
        {
            // The no-food events carry only the SDK section.
            _name = "pvp_no_food";
            AddPayloadBfgsdk(); //1
            LogEvent();
        }

        // Mandatory
        public static void LogBFEPVENoFood()
        {
            _name = "pve_no_food";
            AddPayloadBfgsdk(); //1
            LogEvent();
        }

        // Mandatory
        private static void LogBFEDeck(long group)
        {
            // Sends one 'battle_deck' event per filled deck slot, all sharing group; empty slots
            // (-1) are skipped.
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            for (int i = 0; i < builderSim.Army.BattleDeck.Count; ++i)
            {
                string type = string.Empty;
                if (builderSim.Army.BattleDeck[i] == -1)
                {
                    continue;
                }
                RTSCardInstanceData card = builderSim.CardManager.GetInstance(builderSim.Army.BattleDeck[i]);

                // The mana cost is the unit's activation cost if there is a unit, otherwise the
                // spell's, otherwise 0.
                int manaCost = 0;
                ProtoUnit pu = card.CardReference.ProtoUnit;
                ProtoSpell ps = card.CardReference.ProtoSpell;
                if (pu != null)
                {
                    manaCost = pu.ActivationCost;
                }
                else if (ps != null)
                {
                    manaCost = ps.ActivationCost;
                }

                // Slot 0 is labelled 'god_ability'. When a friend card is present, the slot whose
                // index equals BattleAbilities.Count - 1 is labelled 'guild_card'. Every other
                // slot is typed by AddPayloadCardDeck from the card proto.
                if (i == 0)
                {
                    type = "god_ability";
                }
                else if (builderSim.Army.FriendCardRef.IsNotNull && i == builderSim.Army.BattleAbilities.Count - 1)
                {
                    type = "guild_card";
                }

                _name = "battle_deck";
                AddPayloadPStat(); //1               
                AddPayloadCardDeck(card, manaCost, group, type); //2
                LogEvent();
            }
        }

        /// <summary>
        /// Works like LogBFETownSnapshot, but over the given building list and through each
        /// building's runtime card reference. The first wall is sent and later walls are skipped.
        /// </summary>
        private static void LogBFETown(List<RTSBuilderObject> buildings, long group)
        {
            bool isWallHandled = false;
            foreach (var building in buildings)
            {
                if (building == null)
                {
                    continue;
                }

                RuntimeCardReference card = building.RuntimeCardReference;

                if (card.ProtoBuilding.IsWall)
                {
                    if (!isWallHandled)
                    {
                        _name = "town_snapshot";
                        AddPayloadPStat(); //1
                        AddPayloadTownCard(card, group); //2
                        LogEvent();
                        isWallHandled = true;
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    //Card
                    _name = "town_snapshot";
                    AddPayloadPStat(); //1
                    AddPayloadTownCard(card, group); //2
                    LogEvent();
                }
            }
        }

        // Mandatory / Optional
        public static void LogBFEPVPStart(QuestInstance quest, long defenderBFID, int defenderLevel, bool isGuildWarReward, List<RTSBuilderObject> buildings)
        {
            // Sends the pvp_start event first and only then the town and deck events, so
            // LogEvent's final Clear keeps them apart. All of them share the group value, which
            // also appears as the battle ts.
            _name = "pvp_start";
            AddPayloadPStat(); //1

            long group = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now)/1000;

            AddPayloadBattle(group); //2-BattleID
            AddPayloadPvp(defenderBFID, defenderLevel, 0); //3
            if (quest != null)
            {
                AddPayloadQuest(quest); //4-QuestID
            }
            if (isGuildWarReward)
            {
                AddPayloadGuildWar(); //4-GuildWarID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //5-Event
            }
            LogEvent();

            //Custom events
            LogBFETown(buildings, group);
            LogBFEDeck(group);
        }

        // Mandatory / Optional
        public static void LogBFEPVEStart(QuestInstance quest, bool isGuildWarReward, ProtoId mapProto, List<RTSBuilderObject> buildings)
        {            
            // Follows the same order as LogBFEPVPStart, with a pve section naming the map and 0
            // stars.
            _name = "pve_start";
            AddPayloadPStat(); //1

            long group = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;
            
            AddPayloadBattle(group); //2-BattleID
            AddPayloadPve(mapProto, 0); //3
            if (quest != null)
            {
                AddPayloadQuest(quest); //4-QuestID
            }
            if (isGuildWarReward)
            {
                AddPayloadGuildWar(); //4-GuildWarID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //5-Event
            }
            LogEvent();

            //Custom events
            LogBFETown(buildings, group);
            LogBFEDeck(group);
        }

        // Mandatory / Optional
        public static void LogBFEPVPComplete(bool won, QuestInstance quest, long defenderBFID, int defenderLevel, int stars,
            int trophiesDelta, bool isGuildWarReward, BattleSummary battleSum, List<RTSBuilderObject> buildings)
        {
            // The outcome picks the name. trophiesDelta and the battle summary add the trophies
            // and battle_stats sections before the town and deck events are sent.
            _name = won ? "pvp_win" : "pvp_loss";
            long group = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;
            AddPayloadPStat(); //1
            AddPayloadBattle(group); //2-BattleID
            AddPayloadPvp(defenderBFID, defenderLevel, stars); //3
            AddPayloadTrophies(trophiesDelta); //4-PVPTrophies
            AddPayloadBattleStats(battleSum); //4-BattleStats
            if (quest != null)
            {
                AddPayloadQuest(quest); //5-QuestID
            }
            if (isGuildWarReward)
            {
                AddPayloadGuildWar(); //5-GuildWarID
            }
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-Event
            }
            LogEvent();

            //Custom events
            LogBFETown(buildings, group);
            LogBFEDeck(group);
        }

        // Mandatory / Optional
        public static void LogBFEPVEComplete(bool won, QuestInstance quest, bool isGuildWarReward, ProtoId mapProto, int stars, BattleSummary battleSum, List<RTSBuilderObject> buildings)
        {
            _name = won ? "pve_win" : "pve_loss";
            long group = TimeUtils.ToMillisecondsSinceUnixEpoch(System.DateTime.Now) / 1000;
            AddPayloadPStat(); //1
            AddPayloadBattle(group); //2-BattleID
            AddPayloadPve(mapProto, stars); //3
            // PVE completion reports a trophy change of 0 alongside the current trophy amount.
            AddPayloadTrophies(0); //4-PVPTrophies
            AddPayloadBattleStats(battleSum); //4-BattleStats
            if (quest != null)
            {
                AddPayloadQuest(quest); //5-QuestID
            }
            if (isGuildWarReward)
            {
                AddPayloadGuildWar(); //5-GuildWarID
            } 
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-Event
            }
            LogEvent();

            //Custom events
            LogBFETown(buildings, group);
            LogBFEDeck(group);
        }

        // Mandatory
        public static void LogBFEGuildCreate()
        {
            // Create, join and leave pass -1 as the target player; kick, promote and demote pass
            // the target's id.
            _name = "guild_create";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadGagg(); //4-Guild
            AddPayloadGuild(-1); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGuildJoin()
        {
            _name = "guild_join";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadGagg(); //4-Guild
            AddPayloadGuild(-1); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGuildLeave()
        {
            _name = "guild_leave";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadGagg(); //4-Guild
            AddPayloadGuild(-1); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGuildKick(long targetBFID)
        {
            // Kick event; the guild section's player field holds the kicked player's id.
            _name = "guild_kick";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadGagg(); //4-Guild
            AddPayloadGuild(targetBFID); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGuildPromote(long targetBFID)
        {
            _name = "guild_promote";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadGagg(); //4-Guild
            AddPayloadGuild(targetBFID); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        // Mandatory
        public static void LogBFEGuildDemote(long targetBFID)
        {
            _name = "guild_demote";
            AddPayloadBfgsdk(); //1
            AddPayloadPStat(); //2
            AddPayloadInv(); //3
            AddPayloadGagg(); //4-Guild
            AddPayloadGuild(targetBFID); //5
            if (IsEventInProgress)
            {
                AddPayloadEvent(); //6-EventID
            }
            LogEvent();
        }

        /// <summary>
        /// Builds the 'bfgsdk' section: device id from bfgutils, bundle version, session id (empty
        /// without a session), the rave id or 'na' when RaveSocial is disabled, and the same
        /// platform labels as Basic context.
        /// </summary>
        private static void AddPayloadBfgsdk()
        {
            RTSSession session = Anvil.Anvil.Session;
            AnvilBuildConfig config = Anvil.Anvil.CurrentConfig;
            
            Dictionary<string, object> sdk = new Dictionary<string, object>();
            sdk["bfgudid"] = bfgutils.bfgUDID();
            sdk["version"] = config.bundleVersion;
            sdk["sessionid"] = session != null ? session.SessionID : string.Empty;
            if (RaveSocial.IsEnabled())
            {
                sdk["raveid"] = RaveSocial.GetCurrentRaveId();
            }
            else
            {
                sdk["raveid"] = "na";
            }
            string platform = string.Empty;
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    platform = "Android";
                    break;
                case RuntimePlatform.IPhonePlayer:
                    platform = "iOS";
                    break;
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    platform = "Windows";
                    break;
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    platform = "OSX";
                    break;
                default:
                    platform = "other";
                    break;
            }

            sdk["platform"] = platform;
            _additionalDetails["bfgsdk"] = sdk;
        }

        private static void AddPayloadPStat()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            // Without a builder simulation, the event goes out with no pstat section.
            if (builderSim == null)
            {
                return;
            }
            int userLevel = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp).Level;
            // These lookups pass true as the second argument. Each god's level stays 0 when its
            // proto is not found.
            if (God1 == null)
                God1 = RTSData.LoadedData.GetProtoObject<ProtoGod>("zeus", true);
            if (God2 == null)
                God2 = RTSData.LoadedData.GetProtoObject<ProtoGod>("hades", true);
            if (God3 == null)
                God3 = RTSData.LoadedData.GetProtoObject<ProtoGod>("athena", true);
            if (God4 == null)
                God4 = RTSData.LoadedData.GetProtoObject<ProtoGod>("tbd", true);

            int zeusLevel = 0;
            int hadesLevel = 0;
            int athenaLevel = 0;
            int futureGodLevel = 0;

            if (God1 != null)
            {
                zeusLevel = builderSim.GodManager.GetGodLevel(God1.Id);
            }
            if (God2 != null)
            {
                hadesLevel = builderSim.GodManager.GetGodLevel(God2.Id);
            }
            if (God3 != null)
            {
                athenaLevel = builderSim.GodManager.GetGodLevel(God3.Id);
            }
            if (God4 != null)
            {
                futureGodLevel = builderSim.GodManager.GetGodLevel(God4.Id);
            }

            // cshare_alias is empty both when nothing is shared and when the shared index is
            // missing from the inventory.
            string cardShare = string.Empty;
            if (builderSim.SharedCardIndex != -1)
            {
                RTSCardInstanceData cardInstance = null;
                builderSim.CardManager.CardInventory.TryGetValue(builderSim.SharedCardIndex, out cardInstance);
                if (cardInstance != null)
                {
                    cardShare = GetCardDataString(cardInstance.CardId, cardInstance);
                }
            }

            Dictionary<string, object> pstat = new Dictionary<string, object>();
            Guild currentGuild = GuildManagerUX.Instance.CurrentGuild;
            Guild.GuildMember thePlayer = GuildManagerUX.Instance.Player;
            ProtoGod currentGod = builderSim.GetCurrentGod();
            // Values keep their native types (ints, longs, strings) instead of being converted to
            // text as in PopulateDetails.
            pstat["bfid"] = builderSim.Player.BFID;
            pstat["user_lvl"] = userLevel;
            pstat["god1_lvl"] = zeusLevel;
            pstat["god2_lvl"] = hadesLevel;
            pstat["god3_lvl"] = athenaLevel;
            pstat["god4_lvl"] = futureGodLevel;
            pstat["god_current"] = currentGod != null ? currentGod.Name : "none";
            pstat["cshare_alias"] = cardShare;
            pstat["cshare_other"] = builderSim.SimStats.TotalFriendCardsUsed;
			pstat["cshare_tot_thank"] = builderSim.SimStats.TotalThanksReceived;
            pstat["find_oth_a"] = builderSim.SimStats.TotalFindPVPOpponents;
            // Without a current guild, gid and gmember are 0. grank is empty when there is no
            // guild member record.
            pstat["gid"] = currentGuild != null ? currentGuild.GID : 0;
            pstat["grank"] = thePlayer != null ? thePlayer.Rank.ToString() : string.Empty;
            pstat["gmember"] = currentGuild != null ? currentGuild.TotalMembers : 0;
            pstat["trophies"] = builderSim.GetResourceAmount(RTSResource.trophies).ToString();
			pstat["bookings"] = "??";
			pstat["followers"] = builderSim.SessionNumFollowers.ToString();
			pstat["following"] = FollowerManagerUX.Instance.TotalFollowers.ToString();
			pstat["friends"] = builderSim.SessionNumFriends.ToString();
			pstat["connect"] = builderSim.ConnectionSlots;
            pstat["pgift_total"] = builderSim.SimStats.TotalGiftsPurchased;
            pstat["pgift_use"] = builderSim.SimStats.TotalGiftsGiven;
            pstat["pgift_rec"] = builderSim.SimStats.TotalGiftsReceived;
			pstat["install"] = builderSim.FirstUseTime.ToFileTimeUtc().ToString();

            _additionalDetails["pstat"] = pstat;
        }

        private static void AddPayloadEcon()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            Dictionary<string, object> subEvent = new Dictionary<string, object>();
            // The econ section holds only the current StatEventID.
            subEvent["id"] = builderSim.StatEventID;
            _additionalDetails["econ"] = subEvent;

            // Don't bump the EventID here, as the way the servers work, the battleID is somehow a component of the econ, so you all probably want to re-bump, pun intended.
        }
        
        private static void AddPayloadBattle(long group = 0)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            Dictionary<string, object> subEvent = new Dictionary<string, object>();
            // The battle id is the same StatEventID as econ. ts defaults to 0 when no group is
            // passed.
            subEvent["id"] = builderSim.StatEventID;
            subEvent["ts"] = group;
            _additionalDetails["battle"] = subEvent;
        }

        private static void AddPayloadPagg()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            // Reports lifetime collected and consumed totals per currency from SimStats, plus card
            // totals and guilds joined.
            Dictionary<string, object> pagg = new Dictionary<string, object>();
            Dictionary<string, object> sub = new Dictionary<string, object>();

            // Premium currency
            sub["collected"] = builderSim.SimStats.GemsPurchased;
            sub["consumed"] = builderSim.SimStats.TotalGemsConsumed;
            pagg["gems"] = sub;

            // Food
            sub = new Dictionary<string, object>();
            sub["collected"] = builderSim.SimStats.TotalFoodCollected;
            sub["consumed"] = builderSim.SimStats.TotalFoodConsumed;
            pagg["food"] = sub;

            // Wood
            sub = new Dictionary<string, object>();
            sub["collected"] = builderSim.SimStats.TotalWoodCollected;
            sub["consumed"] = builderSim.SimStats.TotalWoodConsumed;
            pagg["wood"] = sub;

            // Gold
            sub = new Dictionary<string, object>();
            sub["collected"] = builderSim.SimStats.TotalGoldCollected;
            sub["consumed"] = builderSim.SimStats.TotalGoldConsumed;
            pagg["gold"] = sub;

            // Not an actual payload item, but should avoid bashing the heap
            if (!mDistinctCardsValid)
            {
                // Distinct cards are counted by base id. Two copies of card A, a promoted card
                // whose BaseCardId is A, and one card B give a count of 2.
                HashSet<ProtoId> seenCards = new HashSet<ProtoId>();
                mNumDistinctCards = 0;

                foreach (var card in builderSim.CardManager.CardInventory)
                {
                    RTSCardInstanceData cardInstance = card.Value;
                    ProtoCard cardProto = cardInstance.Proto;

                    ProtoId id = cardProto.BaseCardId.IsNull ? cardProto.Id : cardProto.BaseCardId;
                    if (seenCards.Contains(id) == false)
                    {
                        seenCards.Add(id);
                        ++mNumDistinctCards;
                    }
                }
                mDistinctCardsValid = true;
            }

            sub = new Dictionary<string, object>();
            sub["collected"] = builderSim.SimStats.TotalCardsCollected;
            sub["consumed"] = builderSim.SimStats.TotalCardsFused;

            sub["distinct"] = mNumDistinctCards;

            pagg["cards"] = sub;
			pagg["guild_join"] = builderSim.SimStats.TotalGuildsJoined;
			
            _additionalDetails["pagg"] = pagg;
        }

        private static void AddPayloadGagg()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            Guild.GuildMember thePlayer = GuildManagerUX.Instance.Player;

            Dictionary<string, object> gagg = new Dictionary<string, object>();

            // The guild id comes from the player record even when GuildManagerUX has no current
            // guild; the name, ages and type then stay empty strings.
            long guildId = builderSim.Player.GuildID; 
            int memberCount = 0;
            string guildName = string.Empty;
            string guildAge = string.Empty;
            string playerAge = string.Empty;
            string openvsprivate = string.Empty;

            if (GuildManagerUX.Instance.CurrentGuild != null)
            {
                guildName = GuildManagerUX.Instance.CurrentGuild.Name;
                memberCount = GuildManagerUX.Instance.CurrentGuild.TotalMembers;
                DateTime timeGuildCreated = TimeUtils.FromMillisecondsSinceUnixEpoch(GuildManagerUX.Instance.CurrentGuild.CreatedTimestamp);
                // Ages are days since the UTC timestamps, rounded to two places; 36 hours gives
                // '1.5'.
                double daysGuildCreated = (System.DateTime.UtcNow - timeGuildCreated).TotalDays;
                guildAge = Math.Round(daysGuildCreated, 2).ToString();

                DateTime timePlayerJoinedGuild = TimeUtils.FromMillisecondsSinceUnixEpoch(GuildManagerUX.Instance.Player.JoinedTimestamp);
                double daysPlayerInGuild = (System.DateTime.UtcNow - timePlayerJoinedGuild).TotalDays;
                playerAge = Math.Round(daysPlayerInGuild, 2).ToString();

                if (GuildManagerUX.Instance.CurrentGuild.Open)
                {
                    openvsprivate = "open";
                }
                else
                {
                    openvsprivate = "private";
                }
            }

            gagg["id"] = guildId;
            gagg["name"] = guildName;
            gagg["rank"] = thePlayer != null ? thePlayer.Rank.ToString() : string.Empty;
            gagg["members"] = memberCount;
            gagg["guild_age"] = guildAge;
            gagg["player_age"] = playerAge;
            gagg["type"] = openvsprivate;

            Dictionary<string, object> chat = new Dictionary<string, object>();
            chat["sent"] = builderSim.SimStats.TotalGuildChatSent;
            gagg["chat"] = chat;

            _additionalDetails["gagg"] = gagg;
        }

        private static void AddPayloadInv()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;            

            Dictionary<string, object> inv = new Dictionary<string, object>();
            // Current balances, XP and the inventory size are stored as numbers; honor is reported
            // as aether_bal.
            inv["gem_bal"] = builderSim.GetResourceAmount(RTSResource.gems).ToInt();
            inv["aether_bal"] = builderSim.GetResourceAmount(RTSResource.honor).ToInt();
            inv["food_bal"] = builderSim.GetResourceAmount(RTSResource.food).ToInt();
            inv["gold_bal"] = builderSim.GetResourceAmount(RTSResource.gold).ToInt();
            inv["wood_bal"] = builderSim.GetResourceAmount(RTSResource.wood).ToInt();
            inv["xp_bal"] = builderSim.PlayerXp;
            inv["cards"] = builderSim.CardManager.CardInventory.Count;

            _additionalDetails["inv"] = inv;
        }

        private static void AddPayloadCardDeck(RTSCardInstanceData card, int manaCost, long group, string cardType = "")
        {
            Dictionary<string, object> cardSnapshot = new Dictionary<string, object>();
            
            string alias = string.Empty;
            string rarity = string.Empty;
            string promotion = string.Empty;
            string star = string.Empty;
            string type = string.Empty;

            // Without a card proto the method returns before writing, so the event goes out
            // without a deck_snapshot section.
            if (card.CardReference.CardProto == null)
            {
                return;
            }
            alias = card.CardReference.CardProto.Name;
            rarity = card.CardReference.CardProto.Rarity.Name;
            promotion = card.CardReference.CardProto.PromotionLevel.ToString();
            star = card.CardReference.Stars.ToString();
            // An empty cardType means the type is taken from the proto's GetCardType. LogBFEDeck
            // passes 'god_ability' or 'guild_card' to override it.
            if (cardType == string.Empty)
            {
                type = card.CardReference.CardProto.GetCardType();
            }
            else
            {
                type = cardType;
            }

            cardSnapshot["alias"] = alias;
            cardSnapshot["rarity"] = rarity;
            cardSnapshot["promotion"] = promotion;
            cardSnapshot["star"] = star;
            cardSnapshot["manaCost"] = manaCost;
            cardSnapshot["card_cat"] = type; 
            cardSnapshot["ts"] = group;

            _additionalDetails["deck_snapshot"] = cardSnapshot;
        }

        private static void AddPayloadCardsAgg(RTSCardInstanceData card, long group)
        {
            Dictionary<string, object> cardSnapshot = new Dictionary<string, object>();

            string alias = string.Empty;
            string rarity = string.Empty;
            string promotion = string.Empty;
            string star = string.Empty;
            string type = string.Empty;

            // Same snapshot as AddPayloadCardDeck but without mana cost, written under
            // 'card_snapshot'; nothing is written when the proto is missing.
            if (card.CardReference.CardProto == null)
            {
                return;
            }
            alias = card.CardReference.CardProto.Name;
            rarity = card.CardReference.CardProto.Rarity.Name;
            promotion = card.CardReference.CardProto.PromotionLevel.ToString();
            star = card.CardReference.Stars.ToString();
            type = card.CardReference.CardProto.GetCardType();

            cardSnapshot["alias"] = alias; 
            cardSnapshot["rarity"] = rarity;
            cardSnapshot["promotion"] = promotion;
            cardSnapshot["star"] = star;
            cardSnapshot["card_cat"] = type;
            cardSnapshot["ts"] = group;

            _additionalDetails["card_snapshot"] = cardSnapshot;
        }
        
        private static void AddPayloadTownCard(RuntimeCardReference cardRef, long group)
        {
            Dictionary<string, object> cardSnapshot = new Dictionary<string, object>();

            string alias = string.Empty;
            string rarity = string.Empty;
            string promotion = string.Empty;
            string star = string.Empty;
            string type = string.Empty;

            // Describes the card through a runtime reference and writes it under 'town_card';
            // nothing is written when the proto is missing.
            if (cardRef.CardProto == null)
            {
                return;
            }
            alias = cardRef.CardProto.Name;
            rarity = cardRef.CardProto.Rarity.Name;
            promotion = cardRef.CardProto.PromotionLevel.ToString();
            star = cardRef.Stars.ToString();
            type = cardRef.CardProto.GetCardType();

            cardSnapshot["alias"] = alias;
            cardSnapshot["rarity"] = rarity;
            cardSnapshot["promotion"] = promotion;
            cardSnapshot["star"] = star;
            cardSnapshot["card_cat"] = type;
            cardSnapshot["ts"] = group;

            _additionalDetails["town_card"] = cardSnapshot;
        }

        private static void AddPayloadTown()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> town = new Dictionary<string, object>();

            string alias = string.Empty;
            string rarity = string.Empty;
            string promotion = string.Empty;
            string star = string.Empty;

            string level = string.Empty;
            string skill1 = string.Empty;
            string skill2 = string.Empty;
            bool firstBuilding = true;

            // Builds parallel pipe-separated lists with one position per building whose card
            // instance and proto resolve. Two such buildings give alias 'A|B', level '3|1' and so
            // on.
            foreach (var building in builderSim.Buildings)
            {
                if (building == null || building.AssociatedCardIdx == -1)
                {
                    continue;
                }

                RTSCardInstanceData inst = builderSim.CardManager.CardInventory[building.AssociatedCardIdx];
                if (inst == null)
                {
                    continue;
                }

                ProtoCard pc = inst.Proto;
                if (pc == null)
                {
                    continue;
                }

                // A separator is added only before entries after the first, so no list starts or
                // ends with '|'.
                if (!firstBuilding)
                {
                    alias += '|';
                    rarity += '|';
                    promotion += '|';
                    level += '|';
                    skill1 += '|';
                    skill2 += '|';
                    star += '|';
                }
                else
                {
                    firstBuilding = false;
                }

                alias += pc.Name;
                rarity += pc.Rarity.Name;
                promotion += pc.PromotionLevel.ToString();
                level += inst.GetSublevel().ToString();
                star += inst.Stars.ToString();
                skill1 += pc.GetSkillLevel(0, inst.Stars);
                skill2 += pc.GetSkillLevel(1, inst.Stars);
            }

            Dictionary<string, object> buildings = new Dictionary<string, object>();

            buildings["alias"] = alias;
            buildings["rarity"] = rarity;
            buildings["promotion"] = promotion;
            buildings["star"] = star;
            buildings["level"] = level;
            buildings["skill1"] = skill1;
            buildings["skill2"] = skill2;

            town["buildings"] = buildings;

            _additionalDetails["town"] = town;
            
        }

        private static void AddPayloadDeck()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> deck = new Dictionary<string, object>();

            string alias = string.Empty;
            string rarity = string.Empty;
            string star = string.Empty;
            string level = string.Empty;
            string skill1 = string.Empty;
            string skill2 = string.Empty;
            string mana = string.Empty;
            string consumable = string.Empty;
            string consumable_rarity = string.Empty;
            string godAbility = string.Empty;

            RuntimeCardReference card;
            bool first = true;
            for (int i = 0; i < builderSim.Army.BattleAbilities.Count; ++i)
            {
                // The separator is appended before the null-proto check. A card without a proto
                // therefore leaves an empty position and keeps the lists aligned: cards A, none
                // and C give alias 'A||C'.
                if (first)
                {
                    first = false;
                }
                else
                {
                    alias += '|';
                    rarity += '|';
                    star += '|';
                    level += '|';
                    skill1 += '|';
                    skill2 += '|';
                    mana += '|';
                }   

                card = builderSim.Army.BattleAbilities[i].Card;
                ProtoCard protoCard = card.CardProto;
                if (protoCard == null)
                {
                    continue;
                }
                // When several disposable cards are present, the last one seen sets consumable and
                // consumable_rarity.
                if (protoCard.IsDisposable)
                {
                    consumable = protoCard.Name;
                    consumable_rarity = protoCard.Rarity.Name;
                }

                // Get mana cost for playing this card
                int manaCost = 0;
                ProtoUnit pu = card.ProtoUnit;
                ProtoSpell ps = card.ProtoSpell;
                if (pu != null)
                {
                    manaCost = pu.ActivationCost;
                }
                else if (ps != null)
                {
                    manaCost = ps.ActivationCost;
                }

                // Entry 0 of BattleAbilities is recorded as the god ability.
                if (i == 0)
                {
                    godAbility = protoCard.Name;
                }

                alias += protoCard.Name;
                rarity += protoCard.Rarity.Name;
                star += card.Stars.ToString();
                level += card.Sublevel.ToString();
                skill1 += protoCard.GetSkillLevel(0, card.Stars);
                skill2 += protoCard.GetSkillLevel(1, card.Stars);
                mana += manaCost;
            }

            Dictionary<string, object> cards = new Dictionary<string, object>();

            cards["alias"] = alias;
            cards["rarity"] = rarity;
            cards["star"] = star;
            cards["level"] = level;
            cards["skill_1"] = skill1;
            cards["skill_2"] = skill2;
            cards["mana"] = mana;
            deck["cards"] = cards;

            deck["size"] = builderSim.Army.NumberOfCardsInDeck;
            deck["con"] = consumable_rarity;
            deck["god_ability"] = godAbility;
            
            Dictionary<string, object> guildWar = new Dictionary<string, object>();

            string cardName = string.Empty;
            string cardRarity = string.Empty;
            string cardStar = string.Empty;
            string cardLevel = string.Empty;
            string cardSkill1 = string.Empty;
            string cardSkill2 = string.Empty;
            string cardMana = string.Empty;

            // With a friend card set, the last BattleAbilities entry is described as the guild
            // card; otherwise every guild_card field is an empty string.
            if (builderSim.Army.FriendCardRef.IsNotNull)
            {
                var lastBattleCardIndex = builderSim.Army.BattleAbilities.Count - 1;
                card = builderSim.Army.BattleAbilities[lastBattleCardIndex].Card;
                ProtoCard protoCard = card.CardProto;

                // Get mana cost for playing this card
                int manaCost = 0;
                ProtoUnit pu = card.ProtoUnit;
                ProtoSpell ps = card.ProtoSpell;
                if (pu != null)
                {
                    manaCost = pu.ActivationCost;
                }
                else if (ps != null)
                {
                    manaCost = ps.ActivationCost;
                }

                cardName = protoCard.Name;
                cardRarity = protoCard.Rarity.Name;
                cardStar = card.Stars.ToString();
                cardLevel = card.Sublevel.ToString();
                cardSkill1 = protoCard.GetSkillLevel(0, card.Stars).ToString();
                cardSkill2 = protoCard.GetSkillLevel(1, card.Stars).ToString();
                cardMana = manaCost.ToString();
            }

            guildWar["alias"] = cardName;
            guildWar["rarity"] = cardRarity;
            guildWar["star"] = cardStar;
            guildWar["level"] = cardLevel;
            guildWar["skill_1"] = cardSkill1;
            guildWar["skill_2"] = cardSkill2;
            guildWar["mana"] = cardMana;
            deck["guild_card"] = guildWar;

            _additionalDetails["deck"] = deck;
        }

        private static void AddPayloadDaily()
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            Dictionary<string, object> daily = new Dictionary<string, object>();

            // Uses the same format as DailyReward context; day 12 in month 3 gives '0012_03'.
            string dayStr = builderSim.GetDailyRewardDayConsumedNumber().ToString("D4");
            dayStr += "_";
            dayStr += builderSim.GetDailyRewardMonthNumber().ToString("D2");

            daily["cal_day"] = dayStr;

            _additionalDetails["daily"] = daily;
        }

        private static void AddPayloadQuest(QuestInstance quest)
        {
            // A null quest adds nothing; otherwise the section records the quest proto's name and
            // start time.
            if (quest == null)
            {
                return;
            }

            Dictionary<string, object> questInfo = new Dictionary<string, object>();
            questInfo["id"] = quest.Proto.Name;
            questInfo["start"] = quest.StartTime;
            _additionalDetails["quest"] = questInfo;
        }

        private static void AddPayloadCardGain(RTSCardInstanceData card, long group, transactionType tType)
        {
            Dictionary<string, object> cardGain = new Dictionary<string, object>();

            string source = string.Empty;
            string alias = string.Empty;
            string rarity = string.Empty;
            string promotion = string.Empty;
            string star = string.Empty;
            string type = string.Empty;

            // No card_gain section is written when the card has no proto. t_type is the enum
            // member name; for example, QuestReward gives 'QuestReward'.
            if (card.CardReference.CardProto == null)
            {
                return;
            }
            source = tType.ToString();
            alias = card.CardReference.CardProto.Name;
            rarity = card.CardReference.CardProto.Rarity.Name;
            promotion = card.CardReference.CardProto.PromotionLevel.ToString();
            star = card.CardReference.Stars.ToString();
            type = card.CardReference.CardProto.GetCardType();

            cardGain["t_type"] = source;
            cardGain["alias"] = alias;
            cardGain["rarity"] = rarity;
            cardGain["promotion"] = promotion;
            cardGain["star"] = star;
            cardGain["card_cat"] = type;
            cardGain["ts"] = group;

            _additionalDetails["card_gain"] = cardGain;
        }

        private static void AddPayloadCardSold(List<RTSCardInstanceData> cards, long group, transactionType tType)
        {
            Dictionary<string, object> cardsGain = new Dictionary<string, object>();

            string sources = string.Empty;
            string aliases = string.Empty;
            string rarities = string.Empty;
            string promotions = string.Empty;
            string stars = string.Empty;
            string aether = string.Empty;
            string types = string.Empty;

            // Separators are placed before the null-proto skip, as in AddPayloadDeck, so positions
            // stay aligned. An empty list leaves every field an empty string.
            bool first = true;
            foreach (RTSCardInstanceData card in cards)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sources += '|';
                    aliases += '|';
                    rarities += '|';
                    promotions += '|';
                    stars += '|';
                    aether += '|';
                    types += '|';
                }

                if (card.CardReference.CardProto == null)
                {
                    continue;
                }
                sources += tType.ToString();
                aliases += card.CardReference.CardProto.Name;
                rarities += card.CardReference.CardProto.Rarity.Name;
                promotions += card.CardReference.CardProto.PromotionLevel.ToString();
                stars += card.CardReference.Stars.ToString();
                // aether is the card's SellValue, appended as text.
                aether += card.SellValue;
                types += card.CardReference.CardProto.GetCardType();
            }

            cardsGain["t_type"] = sources;
            cardsGain["alias"] = aliases;
            cardsGain["rarity"] = rarities;
            cardsGain["promotion"] = promotions;
            cardsGain["star"] = stars;
            cardsGain["aether"] = aether;
            cardsGain["card_cat"] = types;
            cardsGain["ts"] = group;

            _additionalDetails["card_sold"] = cardsGain;
        }

        private static void AddPayloadCardUpgrade(RuntimeCardReference result, RuntimeCardReference start, Dictionary<ProtoId, SacrificesData> sacrifices)
        {              
            Dictionary<string, object> cardResult = new Dictionary<string, object>();

            // Setup card result payload
            Dictionary<string, object> cardRes = new Dictionary<string, object>();
            // Each card's mana is the unit's activation cost if there is a unit, otherwise the
            // spell's, otherwise 0.
            int resultManaCost = 0;
            ProtoUnit units = result.ProtoUnit;
            ProtoSpell spell = result.ProtoSpell;
            ProtoBuilding functionalUnit = result.ProtoBuilding;
            if (units != null)
            {
                resultManaCost = units.ActivationCost;
            }
            else if (spell != null)
            {
                resultManaCost = spell.ActivationCost;
            }
            cardRes["alias"] = result.CardProto.Name;
            cardRes["rarity"] = result.CardProto.Rarity.Name;
            cardRes["promotion"] = result.CardProto.PromotionLevel.ToString();
            cardRes["star"] = result.Stars.ToString();
            cardRes["level"] = result.Sublevel.ToString();
            cardRes["skill_1"] = result.CardProto.GetSkillLevel(0, result.Stars);
            cardRes["skill_2"] = result.CardProto.GetSkillLevel(1, result.Stars);
            cardRes["mana"] = resultManaCost;
            cardRes["card_cat"] = result.CardProto.GetCardType();
            cardResult["card_result"] = cardRes;

            // Setup card start payload
            cardRes = new Dictionary<string, object>();
            int startManaCost = 0;
            units = start.ProtoUnit;
            spell = start.ProtoSpell;
            functionalUnit = start.ProtoBuilding;
            if (units != null)
            {
                startManaCost = units.ActivationCost;
            }
            else if (spell != null)
            {
                startManaCost = spell.ActivationCost;
            }
            cardRes["alias"] = start.CardProto.Name;
            cardRes["rarity"] = start.CardProto.Rarity.Name;
            cardRes["promotion"] = start.CardProto.PromotionLevel.ToString();
            cardRes["star"] = start.Stars.ToString();
            cardRes["level"] = start.Sublevel.ToString();
            cardRes["skill_1"] = start.CardProto.GetSkillLevel(0, start.Stars);
            cardRes["skill_2"] = start.CardProto.GetSkillLevel(1, start.Stars);
            cardRes["mana"] = startManaCost;
            cardRes["card_cat"] = start.CardProto.GetCardType();
            cardResult["card_start"] = cardRes;

            // setup card sacrifices
            cardRes = new Dictionary<string, object>();
            // Each sacrifice proto becomes five keys named by category and proto name. A proto
            // named 'knight' with econ 2 yields 'econ_knight' = 2, and likewise for attack,
            // defense, xp and consumable.
            foreach (KeyValuePair<ProtoId, SacrificesData> sacrifice in sacrifices)
            {
                cardRes["econ_" + sacrifice.Key.Name] = sacrifice.Value.econ;
                cardRes["attack_" + sacrifice.Key.Name] = sacrifice.Value.attack;
                cardRes["defense_" + sacrifice.Key.Name] = sacrifice.Value.defense;
                cardRes["xp_" + sacrifice.Key.Name] = sacrifice.Value.xp;
                cardRes["consumable_" + sacrifice.Key.Name] = sacrifice.Value.consumable;
            }
            cardResult["card_sacrifices"] = cardRes;

            _additionalDetails["card_upgrade"] = cardResult;
        }

        private static void AddPayloadPvp(long bfid, int level, int stars)
        {
            Dictionary<string, object> pvp = new Dictionary<string, object>();
            // The start events pass 0 stars; the completion events pass the stars earned.
            pvp["defender_id"] = bfid;
            pvp["battle_stars"] = stars;
            pvp["defender_lvl"] = level;

            _additionalDetails["pvp"] = pvp;
        }

        private static void AddPayloadTrophies(int trophiesDelta)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> trophies = new Dictionary<string, object>();
            trophies["change"] = trophiesDelta;
            // value is the trophy amount exactly as GetResourceAmount returns it, without the
            // ToInt conversion used in the currency sections.
            trophies["value"] = builderSim.GetResourceAmount(RTSResource.trophies);
            
            _additionalDetails["trophies"] = trophies;
        }

        private static void AddPayloadPve(ProtoId mapId, int stars)
        {
            Dictionary<string, object> pveId = new Dictionary<string, object>();
            // The map is identified by its proto id's name.
            pveId["map_id"] = mapId.Name;
            pveId["battle_stars"] = stars;

            _additionalDetails["pve"] = pveId;
        }

        private static void AddPayloadFood(int delta, string transactionType)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> food = new Dictionary<string, object>(); 
            // change is the caller's delta, and value is the food balance read at call time and
            // converted with ToInt.
            food["t_type"] = transactionType;
            food["change"] = delta;
            food["value"] = builderSim.GetResourceAmount(RTSResource.food).ToInt();

            _additionalDetails["food"] = food;
        }

        private static void AddPayloadGold(int delta, string transactionType)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> gold = new Dictionary<string, object>();
            // Same layout as the food section, for gold.
            gold["t_type"] = transactionType;
            gold["change"] = delta;
            gold["value"] = builderSim.GetResourceAmount(RTSResource.gold).ToInt();

            _additionalDetails["gold"] = gold;
        }

        private static void AddPayloadGems(int delta, string transactionType)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> gems = new Dictionary<string, object>();
            // Same layout as the food section, for gems.
            gems["t_type"] = transactionType;
            gems["change"] = delta;
            gems["value"] = builderSim.GetResourceAmount(RTSResource.gems).ToInt();

            _additionalDetails["gems"] = gems;
        }

        private static void AddPayloadWood(int delta, string transactionType)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> wood = new Dictionary<string, object>();
            // Same layout as the food section, for wood.
            wood["t_type"] = transactionType;
            wood["change"] = delta;
            wood["value"] = builderSim.GetResourceAmount(RTSResource.wood).ToInt();

            _additionalDetails["wood"] = wood;
        }

        private static void AddPayloadAether(int delta, string transactionType)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> aether = new Dictionary<string, object>();
            aether["t_type"] = transactionType;
            aether["change"] = delta;
            // The balance is read from the honor resource.
            aether["value"] = builderSim.GetResourceAmount(RTSResource.honor).ToInt();

            _additionalDetails["aether"] = aether;
        }

        // Mandatory / Optional
        private static void AddPayloadGuildWar()
        {
        }

        private static void AddPayloadGuild(long targetId)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;
            Guild.GuildMember thePlayer = GuildManagerUX.Instance.Player;

            Dictionary<string, object> guild = new Dictionary<string, object>();
            // gid comes from the player record, and player is the target id, which is -1 for
            // actions on oneself.
            guild["gid"] = builderSim.Player.GuildID;
            guild["player"] = targetId;
            guild["grank"] = thePlayer != null ? thePlayer.Rank.ToString() : string.Empty; // this data is actually optional in this context

            _additionalDetails["guild"] = guild;
        }

        private static void AddPayloadBattleStats(BattleSummary battleSum)
        {
            RTSBuilderSim builderSim = Anvil.Anvil.BuilderSim;

            Dictionary<string, object> plays = new Dictionary<string, object>();
            string indexes = string.Empty;
            string pmana = string.Empty;
            int total_pmana = 0;
            string abandon = string.Empty;

            bool first = true;
            // Played cards are matched against BattleAbilities by proto name to find their deck
            // indexes.
            List<BattleCardData> battleAbilities = builderSim.Army.BattleAbilities;

            for (int j = 0; j < battleSum.PlayedCards.Count; ++j) // For all played cards
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    indexes += '|';
                    pmana += '|';
                }
                string played = battleSum.PlayedCards[j].CardProto.Name;

                // The search does not stop at the first match, so a name found in several deck
                // entries appends all their indexes back to back, for example '13' for entries 1
                // and 3.
                int i = 0;
				for (i = 0; i < battleAbilities.Count; ++i)
				{
					if (played == battleAbilities[i].Card.CardProto.Name) // Find the right card
					{
						indexes += i.ToString();
					}
				}
				
                if (battleSum.PlayedCards[j].CardProto.IsDisposable && i >= battleAbilities.Count) // Consumable was used
                {
                    indexes += "-1";
                }

                int manaCost = 0;
                ProtoUnit pu = battleSum.PlayedCards[j].ProtoUnit;
                ProtoSpell ps = battleSum.PlayedCards[j].ProtoSpell;
                if (pu != null)
                {
                    manaCost = pu.ActivationCost;
                }
                else if (ps != null)
                {
                    manaCost = ps.ActivationCost;
                }
				
				// Per-play mana is PlayedMana for that play plus the card's activation cost,
				// rounded to a whole number; 3.4 plus a cost of 4 gives '7'.
				pmana += System.Math.Round((decimal)(battleSum.PlayedMana[j] + manaCost), 0);
                total_pmana += manaCost; // The accumulated mana is actually part of battleSum.PlayedMana
            }
            // Battle time comes from the rank proto named 'rank_' plus the attacker's level, for
            // example 'rank_12'. time_remain is that battle time minus the duration.
            ProtoPlayerRank rank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>("rank_" + battleSum.Attacker.Level);
            if (battleSum.abandonBattle == true) { abandon = "1"; } else { abandon = "0"; }

            plays["plays"] = indexes;
            plays["mana"] = pmana;
            plays["batte_stars"] = battleSum.Stars;
            // Damage is scaled by 100 and rounded to two places; 0.4567 becomes '45.67'.
            plays["damage"] = System.Math.Round((decimal)(battleSum.DamagePercent * 100), 2).ToString();
            plays["time_remain"] = rank.BattleTime - battleSum.Duration;
            plays["mana_played"] = total_pmana;
            plays["xp"] = battleSum.XpEarned;
            plays["abandon"] = abandon;

            _additionalDetails["battle_stats"] = plays;
        }

        private static void AddPayloadEvent()
        {
        }

        private static void AddPayloadIap(string name, EVVONEX.Core.Math.FixedPointNumber cost)
        {
            // The iap section stores the name and the text form of the cost.
            Dictionary<string, object> iap = new Dictionary<string, object>();
            iap["name"] = name;
            iap["cost"] = cost.ToString();
            _additionalDetails["iap"] = iap;
        }

        private static void AddPayloadBoost(RTSCardInstanceData data, Core.Math.FixedPointNumber amount)
        {
            Dictionary<string, object> boost = new Dictionary<string, object>();
            ProtoEconomicBoost pd = data.GetAssociatedProtoBoost();
            List<RTSResource> resources = pd.ResourcesToAffect;
            // Affected resources are the enum names joined with '|'.
            string affectedResources = string.Empty;
            bool first = true;
            for (int i = 0; i < resources.Count; ++i)
            {
                if (!first)
                {
                    affectedResources += '|';
                }
                else
                {
                    first = false;
                }
                affectedResources += resources[i].ToString();
            }
            
            var duration = pd.Duration;

            // The boost duration is divided by 3600 and rounded to two places; 5400 gives '1.5'.
            decimal hours = (decimal) duration / 3600;
            hours = Math.Round(hours, 2);
            
            // name is the card's friendly UX name, cost is the amount passed in, and multiplier is
            // the boost proto's Amount.
            boost["name"] = data.ProtoUX.FriendlyName;
            boost["duration"] = hours.ToString();
            boost["type"] = affectedResources;
            boost["cost"] = amount;
            boost["multiplier"] = pd.Amount;

            _additionalDetails["boost"] = boost;
        }

        #endregion

    }
}
