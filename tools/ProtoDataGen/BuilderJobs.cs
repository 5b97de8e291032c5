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
			f.Add("buildings", "house_2", b => WriteJobBuilding(b, "house_2", "house", 2, 2, "foundation_plot", null, "cards/house", 2));
			f.Add("units", "house_2", b => WriteUnit(b, "house_2", "house_2", "house", "building", false, "house", "health_building", null, Tag("Building")));

			AddCurve(f, "xp_house", 5, 5, 100);

			// ProtoExpansionPriceTier.Load: gold, wood, player rank unlocked, replacement building.
			f.Add("expansion", "tier_1", b => { b.Int(50); b.Int(0); b.Int(1); b.Ref("buildings/foundation_plot"); });

			// The gem prices (ProtoPropertyBag.Load: entries of key, kind, value): piecewise-linear
			// tables keyed "0", "1", ... of seconds left / resource amount, and their gem costs.
			AddIntBag(f, "gem_time_conversion_ranges", 60, 3600, 86400);
			AddIntBag(f, "gem_time_conversion_costs", 1, 20, 260);
			AddIntBag(f, "gem_gold_conversion_ranges", 100, 1000, 10000);
			AddIntBag(f, "gem_gold_conversion_costs", 1, 10, 75);
			AddIntBag(f, "gem_keys_conversion_ranges", 1, 10);
			AddIntBag(f, "gem_keys_conversion_costs", 5, 40);
			// The wood a level-up fusion reckons per consumed card (FuseCardCommand.Execute): bag
			// "Target_<stars of the card levelled>", entry "Input_<stars of the card consumed>".
			for (int target = 1; target <= 3; target++)
			{
				int stars = target;
				f.Add("properties", "Target_" + stars, b =>
				{
					b.Int(3);
					for (int input = 1; input <= 3; input++)
					{
						b.Str("Input_" + input); b.Int(1); b.Int(10 * stars * input);
					}
				});
			}
			f.Add("properties", "gem_conversion_rates", b => { b.Int(1); b.Str("food_per_gem"); b.Int(1); b.Int(10); });
			f.Add("properties", "food_refill_cost", b => { b.Int(1); b.Str("cost"); b.Int(1); b.Int(5); });

			// On the homeworld: an expansion next to the gold mine's plot (so it is a fringe plot),
			// and a house on its foundation.
			sHomeworldJobPlacements.Add(new Placement { Building = "expansion_plot", X = 24, Y = 16, Tier = "expansion/tier_1" });
			sHomeworldJobPlacements.Add(Placed("house", 4, 28));
		}

		/// <summary>A property bag of integers keyed "0", "1", ... (entry kind 1 = Integer).</summary>
		static void AddIntBag(ProtoFile f, string name, params int[] values)
		{
			f.Add("properties", name, b =>
			{
				b.Int(values.Length);
				for (int i = 0; i < values.Length; i++)
				{
					b.Str(i.ToString());
					b.Int(1);
					b.Int(values[i]);
				}
			});
		}

		/// <summary>A building, its unit, look and card; withCard says whether the building names its card (a placed one gets a card then).</summary>
		static void AddJobBuilding(ProtoFile f, string name, string friendlyName, string family, int width, int height, string foundation, string upgradeTo, bool withCard, params int[] tags)
		{
			AddBuildingProtos(f, name, friendlyName, family, "health_building",
				b => WriteJobBuilding(b, name, family, width, height, foundation, upgradeTo, withCard ? "cards/" + name : null, 1), tags);
		}

		/// <summary>ProtoPlaceable.Load then ProtoBuilding.Load, with a foundation name, an upgrade and a card of one's choosing.</summary>
		static void WriteJobBuilding(Body b, string name, string family, int width, int height, string foundation, string upgradeTo, string card, int stars)
		{
			// xp curve: one same-star copy fused in levels the card to its top sublevel
			WriteBuilding(b, name, family, width, height, null, stars, upgradeTo, "curves/xp_house", foundation, new[] { "grid_zone_apps/land_grid_app" }, card);
		}
	}
}
