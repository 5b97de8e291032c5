using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The battle jobs from the program's start: a campaign battle started from the world map's
	/// command, played with the deck's card, ended by the battle's own end command, and its results;
	/// a battle against another player's town found by the server (PvP), the defender's log of it,
	/// its replay from the server and watching it again, and its avenge by a follower of the defender.
	/// </summary>
	public class BattleJobTests
	{
		static int AttackerUnits(RTSBattleSim sim)
		{
			return sim.InstanceTable.mIDTable.Values.OfType<RTSBattleObject>().Count(u => u.Team == Team.Attacker && !u.IsDead);
		}

		/// <summary>
		/// CampaignMenu.OnFindMatchClick of a player who has finished the FTUE: behind the load screen,
		/// RTSSession.GetPVPOpponent, waiting for the server-first command's answer: an opponent found
		/// (the PvP battle started), or the "No Opponents" box.
		/// </summary>
		static bool FindOpponent()
		{
			Assert.True(Anvil.BuilderSim.QuestManager.IsFTUEComplete);
			MenuJobTests.OpenCampaignMenu().OnFindMatchClick();
			Assert.True(GameHost.RunUntil(() => Anvil.BuilderSim.PopulatedPVPNode != null || UIManager.Instance.IsDialogOnStack<MessageBox>(), 600), "no answer to FindPVPOpponentCommand");
			return Anvil.BuilderSim.PopulatedPVPNode != null;
		}

		/// <summary>
		/// A new player (the defender, its town on the server), then a new player who finds it as its
		/// opponent and attacks it: the attack command the battle overlay sends for the found opponent
		/// (StartPvpBattleCommand), and the battle fought.
		/// </summary>
		static RTSBattleSim AttackAnotherPlayer(out GameHost.Account defender, out GameHost.Account attacker)
		{
			defender = GameHost.BootPlayer();
			attacker = GameHost.BootPlayer();
			RTSBuilderSim builder = Anvil.BuilderSim;
			GameHost.CompleteFTUE();
			Assert.True(FindOpponent());
			Assert.Equal(defender.Bfid, builder.PopulatedPVPNode.OpponentBFID);
			GameHost.Give(RTSResource.gold, 500);
			Anvil.UxManager.StartBattleCommand(new StartPvpBattleCommand(defender.Bfid));
			return Fight(builder);
		}

		/// <summary>The builder's generated battle, entered and fought to the results (GameHost.Fight).</summary>
		static RTSBattleSim Fight(RTSBuilderSim builder)
		{
			Assert.NotNull(builder.GeneratedBattle);
			return GameHost.Fight(GameHost.EnterBattle(builder.GeneratedBattle));
		}

		/// <summary>
		/// What builder mode does on setting up its overlay (BuilderOverlay.Setup): the pending attack
		/// records from the server, then their processing (OnAttackRecordsSuccess's command).
		/// </summary>
		static void GetPendingAttackRecords()
		{
			bool done = false;
			Anvil.Session.GetPendingAttackRecords(() =>
			{
				Anvil.UxManager.ProcessBuilderCommand(new ProcessPendingAttackRecordsCommand());
				done = true;
			}, error => Assert.Fail(error.ToString()));
			Assert.True(GameHost.RunUntil(() => done, 600), "no attack records");
		}

		[Fact]
		public void PvpBattleAgainstAnotherPlayersTownIsInTheDefencesLogOnceAndViewedOnce()
		{
			GameHost.Account defender, attacker;
			RTSBattleSim attack = AttackAnotherPlayer(out defender, out attacker);
			Assert.True(attack.GeneratedBattle.IsPvp);
			Assert.Equal(defender.Bfid, attack.GeneratedBattle.OpponentData.User.BFID);
			Assert.True(attack.Summary.AttackerWins);
			Assert.Equal(attack.GeneratedBattle.OpponentData.Map.StarConditions.Count, attack.Summary.Stars);
			// A won opponent is done with: the next search finds a new one.
			Assert.Null(Anvil.BuilderSim.PopulatedPVPNode);
			Assert.Contains(defender.Bfid, Anvil.BuilderSim.RecentPVPOpponents);

			// The defender signs in again and finds the attack in its log.
			GameHost.BootAs(defender);
			RTSBuilderSim builder = Anvil.BuilderSim;
			GetPendingAttackRecords();

			AttackRecord record = builder.AttackRecordManager.AttackRecords.Values.Single(r => r.AttackerInfo.BFID == attacker.Bfid);
			Assert.True(record.IsDefenseRecord(defender.Bfid));
			Assert.True(record.Processed);
			Assert.Equal(attack.Summary.Stars, record.NumStars);
			Assert.Equal(attack.Summary.StartTime, record.StartTime);
			Assert.Equal(new[] { record }, builder.AttackRecordManager.DefenseRecordsReadyToView());
			FixedPointNumber trophies = builder.GetResourceAmount(RTSResource.trophies);
			FixedPointNumber gold = builder.GetResourceAmount(RTSResource.gold);

			// The server lists the attack again: it is neither added nor processed twice.
			GetPendingAttackRecords();
			Assert.Single(builder.AttackRecordManager.AttackRecords.Values, r => r.AttackerInfo.BFID == attacker.Bfid);
			Assert.Same(record, builder.AttackRecordManager.AttackRecords[record.RecordId]);
			Assert.Equal(trophies, builder.GetResourceAmount(RTSResource.trophies));
			Assert.Equal(gold, builder.GetResourceAmount(RTSResource.gold));

			// The log tab marks it viewed (SocialDialog); then nothing waits to be viewed. A record is
			// marked viewed once (the command's MarkViewed); an unknown one is not marked.
			Anvil.UxManager.ProcessBuilderCommand(new MarkAttackRecordViewedCommand(record.RecordId));
			Assert.True(record.Viewed);
			Assert.Null(builder.AttackRecordManager.DefenseRecordsReadyToView());
			Assert.False(builder.AttackRecordManager.MarkViewed(record.RecordId));
			Assert.False(builder.AttackRecordManager.MarkViewed(record.RecordId + 1));
		}

		[Fact]
		public void ReplayOfAnAttackIsFoundOnlyUnderItsKeyAndPlaysToTheSameResult()
		{
			GameHost.Account defender, attacker;
			BattleSummary fought = AttackAnotherPlayer(out defender, out attacker).Summary;
			GameHost.BootAs(defender);
			GetPendingAttackRecords();
			AttackRecord record = Anvil.BuilderSim.AttackRecordManager.AttackRecords.Values.Single(r => r.AttackerInfo.BFID == attacker.Bfid);
			string attackKey = SimulationReplay.CalculateReplayKey(fought.StartTime, attacker.Bfid, defender.Bfid);
			string other = SimulationReplay.CalculateReplayKey(fought.StartTime, defender.Bfid, attacker.Bfid);

			// The log's replay check (do_replays_exist): the attack's key only.
			Dictionary<string, bool> exist = null;
			Assert.True(Anvil.Session.CheckForReplays(new List<string> { attackKey, other }, status => exist = status.ContainsKey(other) ? status : null));
			Assert.True(GameHost.RunUntil(() => exist != null, 600));
			Assert.True(exist[attackKey]);
			Assert.False(exist[other]);

			// No key, or a key the server has no replay for: an error, no replay.
			string error = null;
			Assert.False(Anvil.Session.GetReplay(string.Empty, (k, r) => Assert.Fail("a replay without a key"), e => error = e));
			Assert.NotNull(error);
			error = null;
			Assert.True(Anvil.Session.GetReplay(other, (k, r) => Assert.Fail("a replay for " + other), e => error = e));
			Assert.True(GameHost.RunUntil(() => error != null, 600));

			// The battle log's replay button (BattleLogItem.OnClickReplay) on the attack's log entry: the replay from the server, played behind the load screen.
			var item = new GameObject("BattleLogItem").AddComponent<BattleLogItem>();
			item.RectTransform = item.gameObject.AddComponent<RectTransform>();
			item.ButtonsPanel = GameHost.Child<RectTransform>(item, "ButtonsPanel");
			item.BGImage = item.gameObject.AddComponent<Image>();
			item.Message = item.gameObject.AddComponent<TextMeshProUGUI>();
			item.Duration = GameHost.Child<TextMeshProUGUI>(item, "Duration");
			item.Setup(record, null, null, false);
			item.OnClickReplay();
			Assert.True(GameHost.RunUntil(() => Anvil.ActiveUX is RTSBattleModeUX, 600), "no replay");
			RTSBattleSim sim = Anvil.BattleSim;
			Assert.True(sim.IsReplay);
			Assert.Equal(record.ToReplayKey(), sim.FilmReplayKey);
			// The battle's completed event, as the battle mode gets it.
			BattleCompletedEvent completed = null;
			sim.OnSimEvent += e => completed = e as BattleCompletedEvent ?? completed;
			sim.HandleUxListenerIsReady();

			// The overlay's play button.
			Anvil.ReplayIsPaused = false;
			Assert.True(Engine.RunUntil(() => sim.SimEndReached, 60 * 600));
			Assert.Equal(fought.AttackerWins, sim.Summary.AttackerWins);
			Assert.Equal(fought.Stars, sim.Summary.Stars);
			Assert.Equal(fought.DamagePercent, sim.Summary.DamagePercent);
			Assert.Equal(fought.Duration, sim.Summary.Duration);

			// At its end the battle mode pushes ReplayFinishedDialog with the battle's completed event
			// (after the battle overlay's victory message; the overlay's prefab is not here); its watch
			// again button plays the replay again.
			var finished = new GameObject("ReplayFinishedDialog").AddComponent<ReplayFinishedDialog>();
			finished.Title = finished.gameObject.AddComponent<TextMeshProUGUI>();
			finished.ShareButton = GameHost.Child<BFButton>(finished, "ShareButton");
			finished.Setup(completed, null);
			finished.OnClickWatchAgain();
			Assert.True(GameHost.RunUntil(() => Anvil.BattleSim != sim && Anvil.ActiveUX is RTSBattleModeUX, 600), "no replay again");
			RTSBattleSim again = Anvil.BattleSim;
			Assert.True(again.IsReplay);
			again.HandleUxListenerIsReady();
			Anvil.ReplayIsPaused = false;
			Assert.True(Engine.RunUntil(() => again.SimEndReached, 60 * 600));
			Assert.Equal(fought.Stars, again.Summary.Stars);
			Assert.Equal(fought.Duration, again.Summary.Duration);
		}

		/// <summary>
		/// The connections feed a player's social dialog shows after following the player (OtherPlayerActionMenu.Follow),
		/// as FeedManagerUX keeps it.
		/// </summary>
		static List<FeedMessage> FollowAndReadFeed(long bfid)
		{
			Assert.False(GameHost.Wait(done => Anvil.Session.FollowUser(bfid, done)).IsError);
			FeedManagerUX.Instance.InitialGetGameFeedEntries();
			Assert.True(GameHost.RunUntil(() => FeedManagerUX.Instance.mFriendFeedMessages.Count > 0, 600), "no connections feed");
			return FeedManagerUX.Instance.mFriendFeedMessages;
		}

		[Fact]
		public void AvengeAFollowedPlayersLostDefenceOnceByAnotherPlayer()
		{
			GameHost.Account defender, attacker;
			AttackAnotherPlayer(out defender, out attacker);

			// A third player follows the beaten defender; its connections feed shows the lost defence.
			GameHost.Account avenger = GameHost.BootPlayer();
			FeedMessage lost = FollowAndReadFeed(defender.Bfid).Single(m => m.FeedType.Id == ProtoFeedType.AR_UnAvenged);
			Assert.Equal(defender.Bfid, lost.OwnerId);

			// The attacker cannot avenge its own attack.
			GameHost.BootAs(attacker);
			Assert.True(GameHost.Wait(done => Anvil.Session.AcquireAvenge(lost, done)).IsError);

			// FeedElementViewDialog.ClickAvenge: the attacker's town from /game/avenge, then the avenge command.
			GameHost.BootAs(avenger);
			RTSBuilderSim builder = Anvil.BuilderSim;
			GameHost.Give(RTSResource.gold, 500);
			var avenge = new StartAvengeBattleCommand();
			Assert.True(CostHelper.EvaluateAll(avenge.GetCosts(builder), builder));
			Response answer = GameHost.Wait(done => Anvil.Session.AcquireAvenge(lost, done));
			Assert.False(answer.IsError);
			Assert.True(builder.StoreAvengeData((Dictionary<string, object>)answer.Data));
			Anvil.UxManager.ProcessBuilderCommand(avenge);
			Assert.True(builder.GeneratedBattle.IsAvenge);
			Assert.Equal(attacker.Bfid, builder.GeneratedBattle.OpponentData.User.BFID);
			Assert.Equal(defender.Bfid, builder.GeneratedBattle.OriginalDefender);

			RTSBattleSim sim = Fight(builder);
			Assert.True(sim.Summary.AttackerWins);
			Assert.Null(builder.AvengeNodeData);

			// The next player cannot avenge it again; its feed shows it avenged.
			GameHost.Boot();
			Assert.True(GameHost.Wait(done => Anvil.Session.AcquireAvenge(lost, done)).IsError);
			Assert.Equal(ProtoFeedType.AR_Avenged, FollowAndReadFeed(defender.Bfid).Single(m => m.Id == lost.Id).FeedType.Id);
		}

		[Fact]
		public void PvpAttackNeedsItsCostAndTheFoundOpponentAndRefreshesCost()
		{
			GameHost.Boot();
			GameHost.Account other = GameHost.BootPlayer();
			RTSBuilderSim builder = Anvil.BuilderSim;
			GameHost.CompleteFTUE();

			// The first search is free; the opponent found is another player's town.
			Assert.Null(new FindPVPOpponentCommand().GetCosts(builder));
			Assert.True(FindOpponent());
			RTSPvpNodeData node = builder.PopulatedPVPNode;
			Assert.NotEqual(other.Bfid, node.OpponentBFID);
			Assert.True(node.BuilderData.Buildings.Count > 0);

			// Another search before the refresh time costs the rank's wood and gold: refused without them
			// (the FTUE's battle won some wood).
			Assert.NotNull(new FindPVPOpponentCommand().GetCosts(builder));
			GameHost.Give(RTSResource.wood, -builder.GetResourceAmount(RTSResource.wood));
			GameHost.Errors(new FindPVPOpponentCommand());

			// The attack costs the rank's attack resource: refused without it, nothing generated.
			ProtoPlayerRank rank = RTSData.LoadedData.GetPlayerRankForXp(builder.PlayerXp);
			GameHost.Give(rank.AttackResource, -builder.GetResourceAmount(rank.AttackResource));
			Assert.Contains(rank.AttackResource.ToString(), GameHost.Errors(new StartPvpBattleCommand(node.OpponentBFID)));
			Anvil.UxManager.StartBattleCommand(new StartPvpBattleCommand(node.OpponentBFID));
			Assert.Null(builder.GeneratedBattle);

			// With it, only the opponent found can be attacked; that attack takes the cost.
			GameHost.Give(rank.AttackResource, 2 * rank.AttackCost);
			Anvil.UxManager.ProcessBuilderCommand(new StartPvpBattleCommand(other.Bfid));
			Assert.Null(builder.GeneratedBattle);
			FixedPointNumber held = builder.GetResourceAmount(rank.AttackResource);
			Anvil.UxManager.StartBattleCommand(new StartPvpBattleCommand(node.OpponentBFID));
			Assert.True(builder.GeneratedBattle.IsPvp);
			Assert.Equal(node.OpponentBFID, builder.GeneratedBattle.OpponentData.User.BFID);
			Assert.Equal(held - rank.AttackCost, builder.GetResourceAmount(rank.AttackResource));
		}

		[Fact]
		public void CampaignBattleFromWorldMapToBattleResults()
		{
			GameHost.Boot();
			RTSBuilderSim builder = Anvil.BuilderSim;
			ProtoMap map = GameHost.CampaignMap();
			GameHost.Give(RTSResource.food, 5);
			FixedPointNumber food = builder.GetResourceAmount(RTSResource.food);
			FixedPointNumber gold = builder.GetResourceAmount(RTSResource.gold);

			// The map's pip clicked on the world map: its battle, scouted.
			RTSBattleModeUX battle = GameHost.ScoutWorldMapBattle(map);
			RTSBattleSim sim = Anvil.BattleSim;
			Assert.Same(map, sim.Map);
			Assert.NotNull(Anvil.BattleReplay);
			Assert.Null(builder.GeneratedBattle);

			// The battle overlay's battle button (BattleOverlay.StartBattle): the scouted battle's start command through UxManager.StartBattleCommand.
			Anvil.UxManager.StartBattleCommand(Anvil.UxManager.StartBattleCmd);
			GeneratedBattle generated = builder.GeneratedBattle;
			Assert.NotNull(generated);
			Assert.True(generated.IsPvE);
			Assert.Equal(food - map.CostToAttack, builder.GetResourceAmount(RTSResource.food));
			Assert.False(sim.GameHasStarted);

			// The deck's card, selected and played as the battle overlay does: its squad lands, the battle
			// starts and the card's cost is taken from the battle's mana.
			BattleCardData card = sim.mAttackingArmy.BattleAbilities[0];
			int cost = card.Ability.mProtoAbility.ActivationCost;
			Assert.True(cost > 0);
			FixedPointNumber mana = sim.mAttackingArmy.CurrentPowerPoints;
			battle.SetSelectedCard(0, false);
			battle.InvokeSelectedCard();
			Assert.True(GameHost.RunUntil(() => AttackerUnits(sim) > 0, 60));
			Assert.True(sim.GameHasStarted);
			Assert.True(sim.mAttackingArmy.CurrentPowerPoints < mana);
			Assert.Equal(mana - cost, sim.mAttackingArmy.CurrentPowerPoints);

			// Without the mana for it the card is refused and no squad lands.
			sim.mAttackingArmy.CurrentPowerPoints = FixedPointNumber.Zero;
			int units = AttackerUnits(sim);
			var args = RTSEffectArgs.Empty;
			args.Trigger = ProtoAbility.AbilityTrigger.Activate;
			args.SetSourceAbility(card.Ability);
			args.TargetId = -1;
			args.TargetPosition = new Vec2i16(2, 2);
			Assert.False(card.Ability.CanPayAbilityCost(sim.mAttackingArmy.CurrentPowerPoints));
			sim.SimCommandCastAbility(args);
			GameHost.RunUntil(() => false, 30);
			Assert.Equal(units, AttackerUnits(sim));

			// The squad razes the base; the battle's end command settles it in the builder.
			Assert.True(Engine.RunUntil(() => builder.GeneratedBattle == null, 60 * 600));
			Assert.True(sim.Summary.AttackerWins);
			Assert.Equal(FixedPointNumber.One, sim.Summary.DamagePercent);
			Assert.Equal(2, builder.MapProgress[map.Id]);
			Assert.True(builder.GetResourceAmount(RTSResource.gold) > gold);

			// The results dialog hands the battle's XP to the player.
			int xp = builder.PlayerXp;
			Assert.True(builder.XPGained > FixedPointNumber.Zero);
			Anvil.UxManager.ProcessBuilderCommand(new ConsumePlayerXPCommand());
			Assert.True(builder.PlayerXp > xp);
			Assert.Equal(FixedPointNumber.Zero, builder.XPGained);

			// Its continue (BattleResultsDialog.OnResultDialogClicked): back to the builder behind the load screen.
			new GameObject("BattleResultsDialog").AddComponent<BattleResultsDialog>().OnResultDialogClicked();
			Assert.Equal(LoadScreenText(), UIManager.Instance.mLoadingScreen.LoadingText.text);
			Assert.True(GameHost.RunUntil(() => Anvil.BattleSim == null && Anvil.ActiveUX is RTSBuildModeUX, 300));
		}

		[Fact]
		public void CampaignSquadTargetsWhatItCanReach()
		{
			GameHost.Boot();
			GameHost.Give(RTSResource.food, 5);
			RTSBattleModeUX battle = GameHost.ScoutWorldMapBattle(GameHost.CampaignMap());
			RTSBattleSim sim = Anvil.BattleSim;
			Anvil.UxManager.StartBattleCommand(Anvil.UxManager.StartBattleCmd);
			battle.SetSelectedCard(0, false);
			battle.InvokeSelectedCard();

			// The squad's current targets as its AI picks them: a target walked to on the path found
			// to it can be got in range of; one already in range is aimed at with the unit's ability.
			FieldInfo current = typeof(RTSBattleObject).GetField("mCurrentTargetStackData", BindingFlags.NonPublic | BindingFlags.Instance);
			var walked = new List<RTSBattleObject.TargetStackData>();
			var inRange = new List<RTSBattleObject.TargetStackData>();
			Assert.True(Engine.RunUntil(() =>
			{
				foreach (RTSBattleObject unit in sim.InstanceTable.mIDTable.Values.OfType<RTSBattleObject>().Where(u => u.Team == Team.Attacker && !u.IsDead))
				{
					var target = (RTSBattleObject.TargetStackData)current.GetValue(unit);
					if (target.IsUnitTarget && target.MoveOrder != null)
						walked.Add(target);
					else if (target.IsUnitTarget && target.IsAlreadyInRange)
						inRange.Add(target);
				}
				return walked.Count > 0 && inRange.Count > 0;
			}, 60 * 600));
			Assert.All(walked, t => Assert.False(t.CantGetInRangeWithOrder));
			Assert.All(inRange, t => Assert.NotNull(t.Ability));
		}

		/// <summary>The text the load screen shows on leaving a battle ("ui_load_screen_text").</summary>
		static string LoadScreenText()
		{
			string text = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_load_screen_text").GetString("text");
			Assert.NotEmpty(text);
			return text;
		}

		[Fact]
		public void LeavingAScoutedBattleGoesBackToTheBuilderBehindTheLoadScreen()
		{
			GameHost.Boot();
			RTSBuilderSim builder = Anvil.BuilderSim;
			ProtoMap map = GameHost.CampaignMap();
			GameHost.Give(RTSResource.food, 5);
			FixedPointNumber food = builder.GetResourceAmount(RTSResource.food);
			RTSBattleModeUX battle = GameHost.ScoutWorldMapBattle(map);
			Assert.NotNull(Anvil.UxManager.StartBattleCmd);

			// The battle overlay's leave button while scouting (BattleOverlay.OnExitButtonClicked): no
			// confirmation, the load screen, then the scouting ends and the builder comes back. The overlay
			// holds the battle mode its Setup is given (the rest of Setup fills its prefab's widgets and
			// reads the terrain's building UX, none of it here); it stays inactive, as its Update reads them.
			var overlayObject = new GameObject("BattleOverlay");
			overlayObject.SetActive(false);
			var overlay = overlayObject.AddComponent<BattleOverlay>();
			typeof(BattleOverlay).GetField("mBattleMode", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(overlay, battle);
			overlay.OnExitButtonClicked();
			Assert.Equal(LoadScreenText(), UIManager.Instance.mLoadingScreen.LoadingText.text);
			Assert.True(GameHost.RunUntil(() => Anvil.BattleSim == null && Anvil.ActiveUX is RTSBuildModeUX, 300));
			Assert.Null(builder.GeneratedBattle);
			Assert.Equal(food, builder.GetResourceAmount(RTSResource.food));
		}

		[Fact]
		public void CampaignBattleStartNeedsFoodAndNoPendingBattle()
		{
			GameHost.Boot();
			RTSBuilderSim builder = Anvil.BuilderSim;
			ProtoMap map = GameHost.CampaignMap();

			// A new player has no food: the attack is refused for it and nothing is generated.
			Assert.Equal(FixedPointNumber.Zero, builder.GetResourceAmount(RTSResource.food));
			Assert.Contains(RTSResource.food.ToString(), GameHost.Errors(new StartPveBattleCommand(map)));
			Anvil.UxManager.StartBattleCommand(new StartPveBattleCommand(map));
			Assert.Null(builder.GeneratedBattle);

			// With food the battle is generated; a second one waits until the first is finished.
			GameHost.Give(RTSResource.food, 5);
			Anvil.UxManager.StartBattleCommand(new StartPveBattleCommand(map));
			GeneratedBattle first = builder.GeneratedBattle;
			Assert.NotNull(first);
			Assert.Contains("Cannot enter battle before finishing battle", GameHost.Errors(new StartPveBattleCommand(map)));
			Assert.Same(first, builder.GeneratedBattle);
		}
	}
}
