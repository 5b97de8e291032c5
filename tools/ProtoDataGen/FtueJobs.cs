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
			AddBag(f, "tips", "tips", new[] { "Upgrade your walls to keep raiders out of your town." });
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
			WriteQuestFlags(b, true, true);
			b.Bool(false); b.Bool(false); // display in quest viewer (no details follow), manager activated
			b.Ref(null); b.Ref(null); // rewards on activation, on completion
			WriteQuestTail(b, 0, LimitType.Once, map);
		}
	}
}
