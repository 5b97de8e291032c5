// The protos the HUD, the battle exits and the builder's citizens look up by name
// (tests/Game.Tests/HudJobTests.cs, BattleJobTests.cs): the load screen text shown when leaving a
// battle, the results or a replay; the texts of the HUD's info tooltips; and the two citizens
// builder mode spawns (RTSCitizenUX.CitizenProtoNames), with their look and behaviour. Each body
// mirrors its class's Load.
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;

namespace ProtoDataGen
{
	public static partial class Content
	{
		static partial void DefineHudJobs(ProtoFile f)
		{
			// ProtoPropertyBag.Load: the string "text" the load screen shows when BattleOverlay.OnExitButtonClicked,
			// BattleResultsDialog.OnResultDialogClicked/OnHomeButtonClicked and ReplayFinishedDialog.OnClickHome/
			// OnClickContinue go back to the builder.
			AddBag(f, "ui_load_screen_text", "text", "Returning to your city...");

			// ProtoPropertyBag.Load: the tooltip texts of BuilderOverlay.OnXPClick ("level"), OnLaurelClick
			// ("laurels"), OnCitizensClick ("citizens") and of the social widget (ResourceWidgetAnvil.OnClick, "social").
			AddBag(f, "ui_info_popups",
				"level", "Win battles and build to earn favor and rise in rank.",
				"laurels", "Laurels are won in battles against other players.",
				"citizens", "Your minions build and harvest for you.",
				"social", "Aether is earned by liking, commenting and sharing.");

			// ProtoUnitBehavior.Load: flags, AI type, pathable areas (bit per TerrainType), wall cost, wall time,
			// perception radius, knockback stun. The citizens walk the land (RTSCitizenUX's wander paths, the road
			// paths of RoadPatchManagerUX.DrawRoad).
			f.Add("unit_behaviors", "civilian", b => { b.Bits(); b.Int((int)ProtoAIType.Civilian); b.Bits((int)TerrainType.Land); b.Fixed(1); b.Fixed(1); b.Fixed(0); b.Fixed(0); });

			// The citizens RTSBuildModeUX spawns once its terrain is set, by name (RTSCitizenUX.CitizenProtoNames);
			// the model each loads is its look's visual. They walk as the civilian behaviour does, at their move
			// speed (RTSCitizenUX.Update), and have no card, abilities, health or damage.
			foreach (string name in RTSCitizenUX.CitizenProtoNames)
			{
				f.Add("unit_ux", name, b => WriteUnitUx(b, "Units/" + name));
				f.Add("units", name, b => WriteUnit(b, null, name, "civilian", "civilian", false, null, null, null));
			}
		}
	}
}
