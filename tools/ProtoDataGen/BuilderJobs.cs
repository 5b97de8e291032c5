// The protos the builder jobs need (tests/Game.Tests/BuilderJobTests.cs): an expansion plot with its
// price tier and the foundation it leaves, a house that stands on that foundation and upgrades to a
// second star, the gem price tables of the speed-up and resource purchases, and their places on the
// homeworld. Each writer mirrors its class's Load, field for field.
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static partial class Content
	{
		/// <summary>Placements the job files add to the homeworld map (after its own).</summary>
		static readonly List<Placement> sHomeworldJobPlacements = new List<Placement>();

		static Placement[] WithHomeworldJobPlacements(Placement[] placements)
		{
			var all = new List<Placement>(placements);
			all.AddRange(sHomeworldJobPlacements);
			return all.ToArray();
		}

		static partial void DefineBuilderJobs(ProtoFile f)
		{
			// The foundation a placeable building stands on (its card can be taken off and put back),
			// the expansion plot (8x8, one plot of the wall grid) and the house on a foundation.
			AddJobBuilding(f, "foundation_plot", "Foundation", "foundation", 2, 2, null, null, false, Tag("Building"));
			AddJobBuilding(f, "expansion_plot", "Wilderness", "expansion", 8, 8, null, null, false, Tag("Building"));
			AddJobBuilding(f, "house", "House", "house", 2, 2, "foundation_plot", "buildings/house_2", true, Tag("Building"));
			// The house at its second star: the same card, the next building of its upgrade chain.
			f.Add("building_ux", "house_2", b => WriteBuildingUx(b, "Buildings/house_2"));
			f.Add("buildings", "house_2", b => WriteBuilding(b, "house_2", "house", 2, 2, null, 2, null, "curves/xp_house", "foundation_plot", "cards/house"));
			f.Add("units", "house_2", b => WriteUnit(b, "house_2", "house_2", "house", "building", false, "house", "health_building", null, Tag("Building")));

			AddCurve(f, "xp_house", 5, 5, 100);

			// ProtoExpansionPriceTier.Load: gold, wood, player rank unlocked, plots in the tier, replacement building.
			f.Add("expansion", "tier_1", b => { b.Int(50); b.Int(0); b.Int(1); b.Int(1); b.Ref("buildings/foundation_plot"); });

			// The gem prices (ProtoPropertyBag.Load: entries of key, kind, value): piecewise-linear
			// tables keyed "0", "1", ... of seconds left / resource amount, and their gem costs.
			AddBag(f, "gem_time_conversion_ranges", "0", 60, "1", 3600, "2", 86400);
			AddBag(f, "gem_time_conversion_costs", "0", 1, "1", 20, "2", 260);
			AddBag(f, "gem_gold_conversion_ranges", "0", 100, "1", 1000, "2", 10000);
			AddBag(f, "gem_gold_conversion_costs", "0", 1, "1", 10, "2", 75);
			AddBag(f, "gem_keys_conversion_ranges", "0", 1, "1", 10);
			AddBag(f, "gem_keys_conversion_costs", "0", 5, "1", 40);
			// The wood a level-up fusion reckons per consumed card (FuseCardCommand.Execute): bag
			// "Target_<stars of the card levelled>", entry "Input_<stars of the card consumed>".
			for (int target = 1; target <= 3; target++)
				AddBag(f, "Target_" + target, "Input_1", 10 * target, "Input_2", 20 * target, "Input_3", 30 * target);
			AddBag(f, "gem_conversion_rates", "food_per_gem", 10);
			AddBag(f, "food_refill_cost", "cost", 5);

			// On the homeworld: an expansion next to the gold mine's plot (so it is a fringe plot),
			// and a house on its foundation.
			sHomeworldJobPlacements.Add(new Placement { Building = "expansion_plot", X = 24, Y = 16, Tier = "expansion/tier_1" });
			sHomeworldJobPlacements.Add(Placed("house", 4, 28));
		}

		/// <summary>
		/// A building, its unit, look and card; withCard says whether the building names its card (a placed one gets a card then).
		/// Its xp curve: one same-star copy fused in levels the card to its top sublevel.
		/// </summary>
		static void AddJobBuilding(ProtoFile f, string name, string friendlyName, string family, int width, int height, string foundation, string upgradeTo, bool withCard, params int[] tags)
		{
			AddBuildingProtos(f, name, friendlyName, family, "health_building",
				b => WriteBuilding(b, name, family, width, height, null, 1, upgradeTo, "curves/xp_house", foundation, withCard ? "cards/" + name : null), tags);
		}
	}
}
