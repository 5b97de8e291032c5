using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The FTUE from a new player's start: the campaign menu's Find Match starts the tutorial battle
	/// while it runs; winning the tutorial battle's map ends it; then the shop offers its regular rows
	/// and Find Match asks the server for another player's town and starts the PvP battle.
	/// </summary>
	public class FtueJobTests
	{
		/// <summary>
		/// What the versus dialog UxManager.StartBattle shows runs at the end of its intro (its prefab is
		/// not here): the LoadedCallback of the setup data its pending request holds for it, the battle
		/// sim and the battle mode; then what EnterBattleMode's callback runs once the terrain prefab is
		/// set up: the sim's UX listener is ready.
		/// </summary>
		static RTSBattleSim Versus()
		{
			var info = (UIManager.DialogTypeInfo)typeof(UIManager).GetMethod("GetDialogTypeInfo", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Type) }, null)
				.Invoke(UIManager.Instance, new object[] { typeof(VersusDialog) });
			object setup = info.requests.OfType<UIManager.DialogRequest<VersusDialog>>().Last().callback.Target;
			((VersusDialog.SetupData)setup.GetType().GetField("setupState").GetValue(setup)).LoadedCallback();
			Assert.True(GameHost.RunUntil(() => Anvil.ActiveUX is RTSBattleModeUX, 300), "no battle");
			Anvil.BattleSim.HandleUxListenerIsReady();
			return Anvil.BattleSim;
		}

		/// <summary>The names the rows of the shop's resources tab show (BuilderOverlay.OnGoldClick).</summary>
		static List<string> ResourcesRows()
		{
			return ServerJobTests.OpenResourcesShop().ShopItemScrollPanel.GetChildren().Select(r => r.GetComponent<ShopItem>().Name.text).ToList();
		}

		[Fact]
		public void FindMatchStartsTheTutorialBattleUntilItsMapIsWonThenThePvpBattle()
		{
			GameHost.Account other = GameHost.BootPlayer();
			GameHost.Boot();
			RTSBuilderSim builder = Anvil.BuilderSim;

			// The FTUE quest is active from the start: its map is the tutorial battle's.
			Assert.False(builder.QuestManager.IsFTUEComplete);
			Assert.Equal("campaign_1_1", builder.QuestManager.FTUEBattleMap);
			Assert.Empty(ResourcesRows());

			// Find Match during the FTUE: the tutorial battle on that map, no opponent asked for.
			MenuJobTests.OpenCampaignMenu().OnFindMatchClick();
			RTSBattleSim tutorial = Versus();
			Assert.True(tutorial.GeneratedBattle.IsPvE);
			Assert.Equal("campaign_1_1", tutorial.Map.Name);
			Assert.Null(builder.PopulatedPVPNode);
			Anvil.UxManager.ReturnToBuilderAfterBattle();
			Assert.True(GameHost.RunUntil(() => Anvil.BattleSim == null && Anvil.ActiveUX is RTSBuildModeUX, 300));

			GameHost.CompleteFTUE();

			// After it the shop's resources tab lists its items; the tip of the day shows the tips.
			Assert.Equal(new[] { "Pile of Gold" }, ResourcesRows());
			var tip = new GameObject("TipOfTheDay").AddComponent<TipOfTheDay>();
			tip.Text = GameHost.Child<TextMeshProUGUI>(tip, "Text");
			tip.Background = GameHost.Child<Image>(tip, "Background");
			tip.FadeIn();
			Assert.Equal(RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("tips").GetStringList("tips"), new[] { tip.Text.text });

			// Find Match now asks the server for an opponent and starts the PvP battle against its town.
			MenuJobTests.OpenCampaignMenu().OnFindMatchClick();
			Assert.True(GameHost.RunUntil(() => builder.PopulatedPVPNode != null, 600), "no opponent");
			Assert.Equal(other.Bfid, builder.PopulatedPVPNode.OpponentBFID);
			RTSBattleSim pvp = Versus();
			Assert.True(pvp.GeneratedBattle.IsPvp);
			Assert.Equal(other.Bfid, pvp.GeneratedBattle.OpponentData.User.BFID);
			Assert.True(pvp.GeneratedBattle.OpponentData.Buildings.Count > 0);
		}
	}
}
