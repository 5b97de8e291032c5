// The protos the FTUE jobs need: the FTUE quest that QuestManager activates from the start, which
// gives CampaignMenu.OnFindMatchClick its tutorial battle map and ends the FTUE once that map is
// won; and the tips TipOfTheDay shows after the FTUE. Each body mirrors its class's Load.
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static partial class Content
	{
		/// <summary>The UID of ftue_battle's completion node (ProtoQuestLogicNode.UID).</summary>
		const int cFtueBattleNode = 9301;

		static partial void DefineFtueJobs(ProtoFile f)
		{
			// ProtoQuest.Load: outside the quest viewer and not manager (grind) activated, with no
			// requirement, so QuestManager.CheckForQuestsToActivate activates it from the start and
			// ActivateQuest sets FTUEBattleMap (CampaignMenu.OnFindMatchClick's tutorial battle).
			// Its counter "completedPVE campaign_1_1" (QuestInstance.CheckTotalCount, a total the
			// periodic update reads from RTSBuilderSim.CampaignMapHasBeenCleared) completes it once
			// that map is won; CompleteQuest then sets IsFTUEComplete.
			f.Add("quests", "ftue_battle", b => WriteFtueQuest(b, "campaign_1_1"));

			// ProtoPropertyBag.Load: one entry "tips", kind 5 (a string list), read by TipOfTheDay.FadeIn
			// (GetStringList("tips")) once the FTUE is complete.
			f.Add("properties", "tips", b =>
			{
				b.Int(1);
				b.Str("tips");
				b.Int(5);
				b.Strs("Upgrade your walls to keep raiders out of your town.");
			});
		}

		/// <summary>
		/// ProtoQuest.Load of the FTUE quest: one counter (ProtoQuestCounter.Load: name, description,
		/// image, use total, EventDescription.Load (version, fields), target) on the map won, and a
		/// completion node (ProtoQuestLogicNode.Load: Counter, counter name, UID) on it; marked
		/// complete, completing the FTUE, assigning the map as the FTUE battle; everything else off.
		/// </summary>
		static void WriteFtueQuest(Body b, string map)
		{
			string counter = "completedPVE " + map;
			b.Int(0); // required quests
			b.Int(1); // counters
			b.Str(counter); b.Str(""); b.Str(""); b.Bool(true);
			b.UShort(1); b.Strs("completedPVE", map, "", "");
			b.Int(1);
			b.Bool(true); b.Int((int)ProtoQuestLogicNode.LogicType.Counter); b.Str(counter); b.Int(cFtueBattleNode); // completion requirement node
			b.Bool(false); b.Bool(false); // activation, failure requirement nodes
			b.Bool(true); // mark complete
			b.Bool(false); b.Bool(false); b.Bool(false); // in battle, optional, pandora offer
			b.Bool(true); // complete FTUE on completion
			for (int i = 0; i < 5; i++) b.Bool(false); // dialog, arrow, highlight, show-me, camera move definitions
			for (int i = 0; i < 8; i++) b.Int(0); // button and building enable/disable lists
			for (int i = 0; i < 28; i++) b.Bool(false); // movement, deselection, camera, fog, world node, home, game feed switches
			for (int i = 0; i < 4; i++) b.Int(0); // show/hide UI lists
			b.Int(0); // actions on activation
			b.Bool(false); b.Bool(false); // display in quest viewer (no details follow), manager activated
			b.Ref(null); b.Ref(null); // rewards on activation, on completion
			b.Bool(false); b.Bool(false); // show me, end battle on activation
			b.Ref(null); // parent quest
			b.Bool(false); // AI battle
			b.Ref(null); // ambient spawn
			b.Int(0); // UX logic nodes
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
			b.Str(""); // tip of the day
			b.Str(map); // FTUE battle
			b.Bool(false); b.Bool(false); // enable, disable long tap
		}
	}
}
