using System.Collections.Generic;
using System.Linq;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The builder's HUD jobs from the program's start: an info tooltip of the overlay, and the citizens
	/// builder mode spawns once its terrain is set.
	/// </summary>
	public class HudJobTests
	{
		[Fact]
		public void LaurelClickShowsTheTrophiesTooltipWithItsText()
		{
			GameHost.Boot();

			// The scene's tooltip, with the title and body its prefab holds.
			Tooltip tooltip = UIManager.Instance.Tooltip;
			tooltip.Title = GameHost.Child<TextMeshProUGUI>(tooltip, "Title");
			tooltip.Body = GameHost.Child<TextMeshProUGUI>(tooltip, "Body");

			// BuilderOverlay.OnLaurelClick (the trophy slider's button): the tooltip on the slider.
			var overlay = new GameObject("BuilderOverlay").AddComponent<BuilderOverlay>();
			overlay.TrophySlider = GameHost.Child<RectTransform>(overlay, "TrophySlider");
			overlay.OnLaurelClick();
			Assert.True(tooltip.gameObject.activeSelf);
			Assert.Same(overlay.TrophySlider.gameObject, tooltip.ObjectAttached);
			Assert.Equal("Trophies", tooltip.Title.text);
			Assert.Equal(RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_info_popups").GetString("laurels"), tooltip.Body.text);
			Assert.NotEmpty(tooltip.Body.text);
		}

		[Fact]
		public void BuilderModeSpawnsItsCitizensOnceItsTerrainIsSet()
		{
			GameHost.Boot();
			var build = (RTSBuildModeUX)Anvil.ActiveUX;
			// The terrain prefab is not here: its load failed, so the mode has no terrain and no citizens.
			Assert.Null(build.TerrainVisual);

			// What UxManager.CreateUxForSim does once the terrain prefab is loaded, on a terrain with the
			// road patch manager its prefab holds: the terrain, inactive, is set up for the mode. Its Setup
			// stops at the grid prefab (not here either), so what its callback does first is done here: the
			// mode's terrain is set and populated. The camera BFRenderMode makes from its camera prefab (not
			// here) when the terrain wakes is given to the terrain instead, which stays inactive.
			var terrainObject = new GameObject("Terrain");
			terrainObject.SetActive(false);
			var terrain = terrainObject.AddComponent<BuilderTerrain>();
			terrainObject.AddComponent<RoadPatchManagerUX>();
			terrain.Setup(build, null);
			Assert.NotNull(terrain.RoadPatchManager);
			terrain.SwitchActiveCamera(new GameObject("Camera").AddComponent<Camera>());
			build.TerrainVisual = terrain;
			build.PopulateTerrain();

			// Builder mode's Update spawns the citizens, cycling through their proto names; each loads the
			// model of its look. The models are art, not here: each load fails and the game reports it
			// (BFDebug.Assert, "<model> failed to load"), which is as far as a citizen gets here.
			var reported = new List<string>();
			var exceptions = new List<string>();
			BFDebug.ClientAssertDelegate previousCallback = BFDebug.ClientAssertCallback;
			BFDebug.ClientAssertCallback = (code, message, sim, ux, replay, logs) =>
			{
				int start = message.IndexOf(": ") + 2;
				reported.Add(message.Substring(start, message.IndexOf("  callstack:") - start));
				return previousCallback == null || previousCallback(code, message, sim, ux, replay, logs);
			};
			Application.LogCallback log = (message, trace, type) =>
			{
				if (type == LogType.Exception)
					exceptions.Add(message);
			};
			Application.logMessageReceived += log;
			try
			{
				GameHost.RunUntil(() => false, 10);
			}
			finally
			{
				BFDebug.ClientAssertCallback = previousCallback;
				Application.logMessageReceived -= log;
			}
			Assert.Empty(exceptions);
			List<string> models = Enumerable.Range(0, RTSData.ProtoGlobals.CitizenCount)
				.Select(i => RTSData.LoadedData.GetProtoObject<ProtoUnit>(RTSCitizenUX.CitizenProtoNames[i % RTSCitizenUX.CitizenProtoNames.Length]))
				.Select(unit => ((ProtoUnitUx)unit.UxId.Proto).VisualName + " failed to load")
				.OrderBy(m => m).ToList();
			Assert.Equal(models, reported.Where(models.Contains).OrderBy(m => m));
		}
	}
}
