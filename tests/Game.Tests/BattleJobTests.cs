using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The battle jobs from the program's start: a campaign battle started from the world map's
	/// command, played with the deck's card, ended by the battle's own end command, and its results.
	/// </summary>
	public class BattleJobTests
	{
		static ProtoMap CampaignMap()
		{
			return RTSData.LoadedData.GetProtoInstances<ProtoMap>().Cast<ProtoMap>().First(m => m.Name == "campaign_1_1");
		}

		/// <summary>Food for the attack, as the gem-store button grants its resources (a debug command).</summary>
		static void GiveFood(int amount)
		{
			Anvil.UxManager.ProcessBuilderCommand(new DebugModifyResourcesCommand(RTSResource.food, amount));
		}

		/// <summary>
		/// What the versus dialog's LoadedCallback runs (UxManager.StartBattle): the battle sim and the
		/// battle mode; then what EnterBattleMode's callback runs once the terrain prefab is set up
		/// (the prefab is not here): the sim's UX listener is ready.
		/// </summary>
		static RTSBattleModeUX EnterBattle(GeneratedBattle generated)
		{
			Anvil.BeginBattleSim(generated, Anvil.Session.Now, false, false);
			typeof(UxManager).GetMethod("EnterBattleMode", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Anvil.UxManager, new object[] { false, false });
			Assert.True(GameHost.RunUntil(() => Anvil.ActiveUX is RTSBattleModeUX, 300));
			Anvil.BattleSim.HandleUxListenerIsReady();
			return (RTSBattleModeUX)Anvil.ActiveUX;
		}

		static int AttackerUnits(RTSBattleSim sim)
		{
			return sim.InstanceTable.mIDTable.Values.OfType<RTSBattleObject>().Count(u => u.Team == Team.Attacker && !u.IsDead);
		}

		/// <summary>A player signed in earlier: its bfid and its PlayerPrefs (the cached access token).</summary>
		sealed class Player
		{
			public long Bfid;
			public string PlayerPrefsPath;
		}

		/// <summary>
		/// Boots a new player. The social managers are singletons that outlive the engine's reset, so
		/// they are killed first, as Anvil.ResetToLogin does when the game restarts.
		/// </summary>
		static Player BootPlayer()
		{
			KillManagers();
			GameHost.Boot();
			PlayerPrefs.Save();
			return new Player { Bfid = Anvil.Session.BFID, PlayerPrefsPath = Engine.PlayerPrefsPath };
		}

		/// <summary>Boots again as a player signed in before.</summary>
		static void BootAs(Player player)
		{
			KillManagers();
			GameHost.ResetEngine();
			Engine.PlayerPrefsPath = player.PlayerPrefsPath;
			Player.Program.CreateScene();
			Assert.True(GameHost.RunUntil(() => Anvil.BuilderMode && Anvil.ActiveUX != null && Anvil.BuilderSim != null, 1200), "the game did not reach builder mode");
			Assert.Equal(player.Bfid, Anvil.Session.BFID);
		}

		static void KillManagers()
		{
			MailManagerUX.Instance.Kill();
			ChatManagerUX.Instance.Kill();
			FollowerManagerUX.Instance.Kill();
			GuildManagerUX.Instance.Kill();
			FeedManagerUX.Instance.Kill();
		}

		/// <summary>CampaignMenu.OnFindMatchClick: RTSSession.GetPVPOpponent, waiting for the server-first command's answer.</summary>
		static bool FindOpponent()
		{
			bool? found = null;
			Anvil.Session.GetPVPOpponent(res => found = true, res => found = false);
			Assert.True(GameHost.RunUntil(() => found.HasValue, 600), "no answer to FindPVPOpponentCommand");
			return found.Value;
		}

		/// <summary>
		/// A new player (the defender, its town on the server), then a new player who finds it as its
		/// opponent and attacks it: the attack command the battle overlay sends for the found opponent
		/// (StartPvpBattleCommand), the deck's cards played until the battle's end command settles it.
		/// </summary>
		static RTSBattleSim AttackAnotherPlayer(out Player defender, out Player attacker)
		{
			defender = BootPlayer();
			attacker = BootPlayer();
			RTSBuilderSim builder = Anvil.BuilderSim;
			Assert.True(FindOpponent());
			Assert.Equal(defender.Bfid, builder.PopulatedPVPNode.OpponentBFID);
			Anvil.UxManager.ProcessBuilderCommand(new DebugModifyResourcesCommand(RTSResource.gold, 500));
			Anvil.UxManager.StartBattleCommand(new StartPvpBattleCommand(defender.Bfid));
			Assert.NotNull(builder.GeneratedBattle);
			RTSBattleModeUX battle = EnterBattle(builder.GeneratedBattle);
			RTSBattleSim sim = Anvil.BattleSim;
			for (int i = 0; i < 2; i++)
			{
				battle.SetSelectedCard(0, false);
				battle.InvokeSelectedCard();
			}
			Assert.True(Engine.RunUntil(() => builder.GeneratedBattle == null, 60 * 600));
			return sim;
		}

		[Fact]
		public void PvpBattleAgainstAnotherPlayersTown()
		{
			Player defender, attacker;
			RTSBattleSim sim = AttackAnotherPlayer(out defender, out attacker);
			Assert.True(sim.GeneratedBattle.IsPvp);
			Assert.Equal(defender.Bfid, sim.GeneratedBattle.OpponentData.User.BFID);
			Assert.True(sim.Summary.AttackerWins);
			Assert.Null(Anvil.BuilderSim.PopulatedPVPNode);
		}

		[Fact]
		public void CampaignBattleFromWorldMapToBattleResults()
		{
			GameHost.Boot();
			RTSBuilderSim builder = Anvil.BuilderSim;
			ProtoMap map = CampaignMap();
			GiveFood(5);
			FixedPointNumber food = builder.GetResourceAmount(RTSResource.food);
			FixedPointNumber gold = builder.GetResourceAmount(RTSResource.gold);

			// WorldMapDialog.PVEBattle: the start command through UxManager.StartBattleCommand.
			Anvil.UxManager.StartBattleCommand(new StartPveBattleCommand(map));
			GeneratedBattle generated = builder.GeneratedBattle;
			Assert.NotNull(generated);
			Assert.True(generated.IsPvE);
			Assert.Equal(food - map.CostToAttack, builder.GetResourceAmount(RTSResource.food));

			RTSBattleModeUX battle = EnterBattle(generated);
			RTSBattleSim sim = Anvil.BattleSim;
			Assert.NotNull(Anvil.BattleReplay);
			Assert.False(sim.GameHasStarted);

			// The deck's card, selected and played as the battle overlay does: its squad lands and the battle starts.
			FixedPointNumber mana = sim.mAttackingArmy.CurrentPowerPoints;
			battle.SetSelectedCard(0, false);
			battle.InvokeSelectedCard();
			Assert.True(GameHost.RunUntil(() => AttackerUnits(sim) > 0, 60));
			Assert.True(sim.GameHasStarted);
			Assert.True(sim.mAttackingArmy.CurrentPowerPoints < mana);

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
		}

		[Fact]
		public void CampaignBattleStartNeedsFoodAndNoPendingBattle()
		{
			GameHost.Boot();
			RTSBuilderSim builder = Anvil.BuilderSim;
			ProtoMap map = CampaignMap();
			var errors = new List<string>();

			// A new player has no food: the attack is refused for it and nothing is generated.
			Assert.Equal(FixedPointNumber.Zero, builder.GetResourceAmount(RTSResource.food));
			Assert.False(new StartPveBattleCommand(map).CanExecute(builder, errors));
			Assert.Contains(RTSResource.food.ToString(), errors);
			Anvil.UxManager.StartBattleCommand(new StartPveBattleCommand(map));
			Assert.Null(builder.GeneratedBattle);

			// With food the battle is generated; a second one waits until the first is finished.
			GiveFood(5);
			Anvil.UxManager.StartBattleCommand(new StartPveBattleCommand(map));
			GeneratedBattle first = builder.GeneratedBattle;
			Assert.NotNull(first);
			errors.Clear();
			Assert.False(new StartPveBattleCommand(map).CanExecute(builder, errors));
			Assert.Contains("Cannot enter battle before finishing battle", errors);
			Assert.Same(first, builder.GeneratedBattle);
		}

		[Fact]
		public void CardPlaysCostManaAndAreRefusedWithoutIt()
		{
			GameHost.Boot();
			GiveFood(5);
			Anvil.UxManager.StartBattleCommand(new StartPveBattleCommand(CampaignMap()));
			RTSBattleModeUX battle = EnterBattle(Anvil.BuilderSim.GeneratedBattle);
			RTSBattleSim sim = Anvil.BattleSim;
			BattleCardData card = sim.mAttackingArmy.BattleAbilities[0];
			int cost = card.Ability.mProtoAbility.ActivationCost;
			Assert.True(cost > 0);

			// Each play takes the card's cost from the battle's mana, down to what is left.
			FixedPointNumber mana = sim.mAttackingArmy.CurrentPowerPoints;
			battle.SetSelectedCard(0, false);
			battle.InvokeSelectedCard();
			GameHost.RunUntil(() => AttackerUnits(sim) > 0, 60);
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
		}
	}
}
