// Writes the game's prototype data (Assets/Resources/protoData_app.bytes) in the binary form that
// RTSData.Load reads (001_EVVONEX/src/EVVONEX/PELMEVEL/RTS/ProtoData/RTSData.cs): the category
// names in the game's registration order, the proto names of each pool, each proto's body, the
// postprocess block and a trailing offset. Each Write* method below mirrors one class's Load,
// field for field; the file then is read back with RTSData.DeserializeFromBytes as a check.
//
// usage: dotnet run --project tools/ProtoDataGen [OUTPUT_FILE]
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string output = args.Length > 0 ? args[0] : Path.Combine(FindRoot(), "001_EVVONEX", "src", "Assets", "Resources", "protoData_app.bytes");

			// The category order is the game's own (RTSData.RegisterProtoTypes sorts the proto classes).
			RTSData.RegisterProtoTypes();
			var categories = new List<string>();
			foreach (Type type in RTSData.RegisteredProtoTypes)
				categories.Add(RTSData.GetProtoTypeInfo(type).CategoryName);

			var file = new ProtoFile(categories);
			Content.Define(file);
			byte[] bytes = file.ToBytes(Content.WritePostprocess);
			File.WriteAllBytes(output, bytes);
			Console.WriteLine("ProtoDataGen: wrote " + bytes.Length + " bytes, " + file.ProtoCount + " protos in " + categories.Count + " categories to " + output);

			// Read it back the way the game does and check every byte was read.
			var stream = new CheckedStream(bytes);
			RTSData data = RTSData.DeserializeFromBytes(stream);
			if (stream.PositionAtClose != bytes.Length)
				throw new InvalidDataException("RTSData.Load read " + stream.PositionAtClose + " of " + bytes.Length + " bytes");
			Console.WriteLine("ProtoDataGen: read back, globals '" + RTSData.ProtoGlobals.Name + "', homeworld '" + ProtoMap.HomeworldMap.Name
				+ "' (" + ProtoMap.HomeworldMap.PlacedBuildings.Count + " buildings), " + data.GetProtoInstances<ProtoBuilding>().Count + " buildings, "
				+ data.GetProtoInstances<ProtoUnit>().Count + " units, " + data.GetProtoInstances<ProtoCard>().Count + " cards");
			return 0;
		}

		/// <summary>The repository root: the nearest folder up from here that holds EVVONEX.sln.</summary>
		static string FindRoot()
		{
			foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					if (File.Exists(Path.Combine(dir.FullName, "EVVONEX.sln")))
						return dir.FullName;
				}
			}
			throw new DirectoryNotFoundException("EVVONEX.sln not found above " + Directory.GetCurrentDirectory());
		}

		/// <summary>A memory stream that remembers where the reader stopped when it closed the stream.</summary>
		sealed class CheckedStream : MemoryStream
		{
			public long PositionAtClose = -1;

			public CheckedStream(byte[] bytes) : base(bytes, false)
			{
			}

			protected override void Dispose(bool disposing)
			{
				if (PositionAtClose < 0)
					PositionAtClose = Position;
				base.Dispose(disposing);
			}
		}
	}

	/// <summary>
	/// The protos of the file, by category, in the order they were added (the index of a proto in
	/// its pool is its position), and the writing of the whole file.
	/// </summary>
	public sealed class ProtoFile
	{
		readonly List<string> mCategories;
		readonly List<List<KeyValuePair<string, Action<Body>>>> mPools = new List<List<KeyValuePair<string, Action<Body>>>>();

		public ProtoFile(List<string> categories)
		{
			mCategories = categories;
			foreach (string category in categories)
				mPools.Add(new List<KeyValuePair<string, Action<Body>>>());
		}

		public int ProtoCount { get; private set; }

		/// <summary>Adds a proto: its category, its name, and the writer of its body.</summary>
		public void Add(string category, string name, Action<Body> body)
		{
			int type = mCategories.IndexOf(category);
			if (type < 0)
				throw new ArgumentException("unknown category " + category);
			mPools[type].Add(new KeyValuePair<string, Action<Body>>(name, body));
			ProtoCount++;
		}

		/// <summary>The type index and pool index of "category/name".</summary>
		public void Find(string path, out int type, out int index)
		{
			int slash = path.LastIndexOf('/');
			type = mCategories.IndexOf(path.Substring(0, slash));
			string name = path.Substring(slash + 1);
			index = type < 0 ? -1 : mPools[type].FindIndex(p => p.Key == name);
			if (index < 0)
				throw new ArgumentException("no proto " + path);
		}

		public byte[] ToBytes(Action<Body> postprocess)
		{
			using (var memory = new MemoryStream())
			{
				using (var writer = new BinaryWriter(memory))
				{
					var body = new Body(writer, this);
					// 1. the categories
					body.Int(mCategories.Count);
					foreach (string category in mCategories)
						body.Str(category);
					// 2. the names of each pool
					body.Int(mPools.Count);
					foreach (var pool in mPools)
					{
						body.Int(pool.Count);
						foreach (var proto in pool)
							body.Str(proto.Key);
					}
					// 3. the bodies of each pool
					foreach (var pool in mPools)
					{
						body.Int(pool.Count);
						foreach (var proto in pool)
							proto.Value(body);
					}
					// 4. the postprocess block, 5. no trailing block
					postprocess(body);
					writer.Write((uint)0);
				}
				return memory.ToArray();
			}
		}
	}

	/// <summary>
	/// Writes the values the readers of SerializationExtensions read: Int is the 7-bit form,
	/// Ref the database form of a ProtoId (present flag, type index, index), Fixed/Bits/Vec the
	/// value types' own Save.
	/// </summary>
	public sealed class Body
	{
		readonly BinaryWriter mWriter;
		readonly ProtoFile mFile;

		public Body(BinaryWriter writer, ProtoFile file)
		{
			mWriter = writer;
			mFile = file;
		}

		public void Int(int value) { mWriter.Write7BitEncodedInt32(value); }
		public void Long(long value) { mWriter.Write7BitEncodedInt64(value); }
		public void Bool(bool value) { mWriter.Write(value); }
		public void Byte(byte value) { mWriter.Write(value); }
		public void Float(float value) { mWriter.Write(value); }
		public void UShort(ushort value) { mWriter.Write(value); }
		public void Str(string value) { mWriter.Write(value ?? ""); }
		/// <summary>ReadStringOrEmpty: a flag, then the string if it is not empty.</summary>
		public void StrOrEmpty(string value) { mWriter.WriteStringOrEmpty(value); }
		/// <summary>ReadId / ReadNullableString: a flag, then the string if it is not null.</summary>
		public void Id(string value) { mWriter.WriteId(value); }
		public void Time(TimeSpan value) { mWriter.Write(value); }
		public void Seconds(double seconds) { Time(TimeSpan.FromSeconds(seconds)); }
		public void Fixed(FixedPointNumber value) { value.Save(mWriter); }
		public void Fixed(int value) { Fixed((FixedPointNumber)value); }
		public void Vec(int x, int y) { new Vec2i16(x, y).Save(mWriter); }
		public void V3(int x, int y, int z) { new FVector3(x, y, z).Save(mWriter); }

		/// <summary>A BitVector32 with the given bits set.</summary>
		public void Bits(params int[] bits)
		{
			var vector = new BitVector32();
			foreach (int bit in bits)
				vector[bit] = true;
			vector.Save(mWriter);
		}

		public void Bits(BitVector32 value) { value.Save(mWriter); }

		/// <summary>A ProtoId ("category/name") or, for null, ProtoId.Null.</summary>
		public void Ref(string path)
		{
			Bool(path != null);
			if (path == null)
				return;
			int type, index;
			mFile.Find(path, out type, out index);
			Int(type);
			Int(index);
		}

		public void Refs(params string[] paths)
		{
			Int(paths.Length);
			foreach (string path in paths)
				Ref(path);
		}

		public void Strs(params string[] values)
		{
			Int(values.Length);
			foreach (string value in values)
				Str(value);
		}

		/// <summary>ReadList(List&lt;int&gt;): a count, then 4-byte ints.</summary>
		public void Int32s(params int[] values)
		{
			Int(values.Length);
			foreach (int value in values)
				mWriter.Write(value);
		}

		public void Floats(params float[] values)
		{
			Int(values.Length);
			foreach (float value in values)
				Float(value);
		}
	}
}

namespace ProtoDataGen
{
	/// <summary>
	/// What the file holds: the "main" globals, resources, unit tags, curves, the homeworld and a
	/// campaign map, buildings (town centre, wall, temple, gold mine), a unit, their cards, the god
	/// "zeus", player ranks and a quest. Each Write* method mirrors the Load of its class.
	/// </summary>
	public static partial class Content
	{
		/// <summary>Unit tag names (ProtoUnitTag's named tags); a tag's bit is its index here.</summary>
		static readonly string[] sUnitTags =
		{
			"Internal", "HiddenInBattle", "Building", "Unselectable", "Catapult", "NotBuilding", "Wall", "InteriorWall",
			"Defense", "AbilityBuffer", "Resource", "Mortal", "SandboxSpawner", "Siege", "Barracks", "Temple", "Flying",
			"Myth", "Hero", "Headquarters", "GateHouse", "Decoration",
		};

		static partial void DefineBuilderJobs(ProtoFile f);
		static partial void DefineCardJobs(ProtoFile f);
		static partial void DefineBattleJobs(ProtoFile f);
		static partial void DefineServerJobs(ProtoFile f);
		static partial void DefineFtueJobs(ProtoFile f);
		static partial void DefineMenuJobs(ProtoFile f);
		static partial void DefineHudJobs(ProtoFile f);
		static partial void DefineSocialJobs(ProtoFile f);

		static int Tag(string name)
		{
			return Array.IndexOf(sUnitTags, name);
		}

		public static void Define(ProtoFile f)
		{
			f.Add("globals", "main", WriteGlobals);

			// ProtoResource.Load: the RTSResource value as one byte.
			AddResource(f, "gold", RTSResource.gold);
			AddResource(f, "wood", RTSResource.wood);
			AddResource(f, "gems", RTSResource.gems);
			AddResource(f, "food", RTSResource.food);
			AddResource(f, "trophies", RTSResource.trophies);
			AddResource(f, "honor", RTSResource.honor);
			AddResource(f, "keys", RTSResource.keys);

			// ProtoUnitTag has no body.
			foreach (string tag in sUnitTags)
				f.Add("unit_tags", tag, b => { });

			AddCurve(f, "xp_building", 100, 200, 400);
			AddCurve(f, "xp_unit", 50, 100, 200);
			AddCurve(f, "production_gold", 360, 480, 600);
			AddCurve(f, "capacity_gold", 500, 800, 1200);
			AddCurve(f, "health_building", 1000, 1200, 1500);
			AddCurve(f, "health_wall", 400, 500, 600);
			AddCurve(f, "health_unit", 100, 120, 150);
			AddCurve(f, "damage_unit", 10, 12, 15);

			// ProtoCardRarity.Load: name, code, badge icon, 3D badge, celebration text, play fx, sell value, fusion cost.
			f.Add("card_rarity", "common", b => { b.Str("Common"); b.Str("common"); b.Str(""); b.Str(""); b.Str(""); b.Bool(false); b.Fixed(1); b.Fixed(1); });

			// ProtoUnitBehavior.Load: flags, AI type, pathable areas (bit per TerrainType), wall cost, wall time, perception radius, knockback stun.
			f.Add("unit_behaviors", "melee", b => { b.Bits(); b.Int((int)ProtoAIType.Fighter); b.Bits((int)TerrainType.Land); b.Fixed(1); b.Fixed(1); b.Fixed(6); b.Fixed(0); });
			f.Add("unit_behaviors", "building", b => { b.Bits(); b.Int((int)ProtoAIType.None); b.Bits(); b.Fixed(0); b.Fixed(0); b.Fixed(0); b.Fixed(0); });

			// Buildings: each has its unit (the building's body in battle), its look, its card and the card's look.
			AddBuilding(f, "town_center", "Town Center", "headquarters", 4, 4, "health_building", Tag("Headquarters"));
			AddBuilding(f, "wall", "Wall", "wall", 1, 1, "health_wall", Tag("Wall"), Tag("Defense"));
			AddBuilding(f, "temple_zeus", "Temple of Zeus", "temple", 3, 3, "health_building", Tag("Temple"));
			AddBuilding(f, "gold_mine", "Gold Mine", "gold_mine", 2, 2, "health_building", Tag("Resource"), producing: "gold");

			// A battle unit and its card.
			f.Add("unit_ux", "hoplite", b => WriteUnitUx(b, "Units/Hoplite"));
			f.Add("units", "hoplite", b => WriteUnit(b, null, "hoplite", "infantry", "melee", true, "hoplite", "health_unit", "damage_unit", Tag("Mortal")));
			f.Add("card_ux", "hoplite", b => WriteCardUx(b, "Hoplite", "A spear fighter."));
			f.Add("cards", "hoplite", b => WriteCard(b, "hoplite", ProtoCardEffect.EffectType.Unit, "units/hoplite", (int)ProtoCard.Tags.unit, (int)ProtoCard.Tags.spell, ProtoCard.ProtoCardTagBits.Battle_Pos));

			// The god "zeus" (UxManager's default), its levels and the temple card it owns.
			f.Add("god_level", "zeus_1", b => { b.Int(100); b.Int(1); b.Ref(null); b.Ref("god_level/zeus_2"); });
			f.Add("god_level", "zeus_2", b => { b.Int(200); b.Int(2); b.Ref(null); b.Ref(null); });
			f.Add("god", "zeus", b => WriteGod(b, "Zeus", "#3060C0", "King of the gods.", "hoplite"));

			// Player ranks: rank_1 (0 to 99 xp) and rank_2.
			f.Add("player_ranks", "rank_1", b => WritePlayerRank(b, 1, 0, "player_ranks/rank_2"));
			f.Add("player_ranks", "rank_2", b => WritePlayerRank(b, 2, 100, null));

			// Grid zone apps (ProtoGridZoneApp.Load: unit filter (mask, unit list), pathing filter (mask, areas),
			// app type, and for AreaOfEffect apps their data), and per map a zone over the whole grid.
			AddGridZoneApp(f, "land_grid_app", GridZoneAppType.Buildable, TerrainType.Land);
			AddGridZoneApp(f, "water_grid_app", GridZoneAppType.Buildable, TerrainType.Water);
			AddGridZoneApp(f, "water_docks_grid_app", GridZoneAppType.Buildable, TerrainType.Water);
			AddGridZoneApp(f, "deployable_grid_app", GridZoneAppType.Landing, TerrainType.Land);
			AddGridZoneApp(f, "unbuildable_grid_app", GridZoneAppType.Disabled, TerrainType.Land);
			AddMapZone(f, "homeworld", 40, 40, "land_grid_app");
			AddMapZone(f, "campaign_1_1", 30, 30, "land_grid_app", "deployable_grid_app");

			// The homeworld and one campaign with one map.
			f.Add("map_ux", "homeworld", b => WriteMapUx(b, "Olympus", "Your city.", "-1;-1;-1"));
			f.Add("map_ux", "campaign_1_1", b => WriteMapUx(b, "The Shore", "A small camp on the shore.", "10;0;10"));
			f.Add("maps", "homeworld", b => WriteMap(b, "homeworld", 40, 40, null, WithHomeworldJobPlacements(new[]
			{
				Placed("town_center", 18, 18), Placed("temple_zeus", 10, 10), Placed("gold_mine", 26, 12),
				Placed("wall", 16, 24), Placed("wall", 17, 24), Placed("wall", 18, 24), Placed("wall", 19, 24),
			})));
			f.Add("maps", "campaign_1_1", b => WriteMap(b, "campaign_1_1", 30, 30, "campaign/campaign_1", new[]
			{
				Placed("town_center", 13, 13), Placed("gold_mine", 8, 8), Placed("wall", 12, 18), Placed("wall", 13, 18),
			}));
			// ProtoCampaignUX.Load: name, description, difficulty, scroll colour, pip colour, map image, icon, name position.
			f.Add("campaign_ux", "campaign_1", b => { b.Str("The Coast"); b.Str("The first campaign."); b.Str("easy"); b.Str("#FFFFFF"); b.Str("#FFFFFF"); b.Id(null); b.Id(null); b.V3(0, 0, 0); });
			// ProtoCampaign.Load: ux, reward, god, visible, required god.
			f.Add("campaign", "campaign_1", b => { b.Ref("campaign_ux/campaign_1"); b.Ref(null); b.Str("zeus"); b.Bool(true); b.Str(""); });

			f.Add("quests", "welcome", WriteEmptyQuest);

			// What the jobs add, each in its own file beside this one (appended after the protos above).
			DefineBuilderJobs(f);
			DefineCardJobs(f);
			DefineBattleJobs(f);
			DefineServerJobs(f);
			DefineFtueJobs(f);
			DefineMenuJobs(f);
			DefineHudJobs(f);
			DefineSocialJobs(f);
		}

		static void AddGridZoneApp(ProtoFile f, string name, GridZoneAppType type, TerrainType pathable)
		{
			f.Add("grid_zone_apps", name, b =>
			{
				b.Byte((byte)GridZoneUnitFilterMask.Off); b.Ref(null);
				b.Byte((byte)GridZonePathableAreaFilterMask.Allow); b.Bits((int)pathable);
				b.Byte((byte)type);
			});
		}

		/// <summary>A zone of the given apps over the whole map: ProtoGridZoneArea.Load (a box) and ProtoGridZone.Load (area, apps).</summary>
		static void AddMapZone(ProtoFile f, string map, int width, int height, params string[] apps)
		{
			f.Add("grid_zone_areas", map, b => { b.Byte((byte)GridZoneAreaType.Box); b.Vec(0, 0); b.Vec(width, height); });
			f.Add("grid_zones", map, b =>
			{
				b.Ref("grid_zone_areas/" + map);
				b.Int(apps.Length);
				foreach (string app in apps)
					b.Ref("grid_zone_apps/" + app);
			});
		}

		static void AddResource(ProtoFile f, string name, RTSResource resource)
		{
			f.Add("resources", name, b => b.Byte((byte)resource));
		}

		/// <summary>ProtoCurve.Load: a list of fixed-point values.</summary>
		static void AddCurve(ProtoFile f, string name, params int[] values)
		{
			f.Add("curves", name, b =>
			{
				b.Int(values.Length);
				foreach (int value in values)
					b.Fixed(value);
			});
		}

		/// <summary>
		/// ProtoPropertyBag.Load: entries of key, kind, value, given as key, value pairs; the kind is the
		/// value's (EntryKind): 1 Integer for an int, 3 String for a string, 5 StringList for a string[].
		/// A bag holding a proto id (kind 4) is written inline.
		/// </summary>
		static void AddBag(ProtoFile f, string name, params object[] keysAndValues)
		{
			if (keysAndValues.Length % 2 != 0)
				throw new ArgumentException("bag " + name + ": a key without a value");
			f.Add("properties", name, b =>
			{
				b.Int(keysAndValues.Length / 2);
				for (int i = 0; i < keysAndValues.Length; i += 2)
				{
					b.Str((string)keysAndValues[i]);
					object value = keysAndValues[i + 1];
					if (value is int)
					{
						b.Int(1); b.Int((int)value);
					}
					else if (value is string)
					{
						b.Int(3); b.Str((string)value);
					}
					else if (value is string[])
					{
						b.Int(5); b.Strs((string[])value);
					}
					else
						throw new ArgumentException("bag " + name + ", key " + keysAndValues[i] + ": no entry kind for " + value);
				}
			});
		}

		static void AddBuilding(ProtoFile f, string name, string friendlyName, string family, int width, int height, string healthCurve, int tag, int tag2 = -1, string producing = null)
		{
			int[] tags = tag2 < 0 ? new[] { Tag("Building"), tag } : new[] { Tag("Building"), tag, tag2 };
			AddBuildingProtos(f, name, friendlyName, family, healthCurve, b => WriteBuilding(b, name, family, width, height, producing), tags);
		}

		/// <summary>A building's protos: its look, the building (written by building), its unit, its card and the card's look.</summary>
		static void AddBuildingProtos(ProtoFile f, string name, string friendlyName, string family, string healthCurve, Action<Body> building, int[] tags)
		{
			f.Add("building_ux", name, b => WriteBuildingUx(b, "Buildings/" + name));
			f.Add("buildings", name, building);
			f.Add("units", name, b => WriteUnit(b, name, name, family, "building", false, name, healthCurve, null, tags));
			f.Add("card_ux", name, b => WriteCardUx(b, friendlyName, friendlyName + "."));
			f.Add("cards", name, b => WriteCard(b, name, ProtoCardEffect.EffectType.Building, "buildings/" + name, (int)ProtoCard.Tags.building));
		}

		/// <summary>A building on a map: card, building, stars, sub-level, coordinates.</summary>
		sealed class Placement
		{
			public string Building;
			public int X, Y;
			/// <summary>The expansion price tier ("expansion/name") of an expansion blocker, else null.</summary>
			public string Tier;
		}

		static Placement Placed(string building, int x, int y)
		{
			return new Placement { Building = building, X = x, Y = y };
		}

		/// <summary>ProtoGlobals.Load (ProtoDataExtensions.cs), with the game's own defaults where the class has them.</summary>
		static void WriteGlobals(Body b)
		{
			var g = new ProtoGlobals();
			b.Int(g.ShareVersion);
			b.Bits((int)ProtoGlobals.UnityLogType.Error, (int)ProtoGlobals.UnityLogType.Assert, (int)ProtoGlobals.UnityLogType.Exception);
			b.Int(g.RecordedUnityLogsBufferMaxCount);
			WriteGameSpeeds(b);
			b.Int(g.DebugDeviceOutputMaxLines);
			b.Ref("maps/homeworld");
			b.Ref("player_ranks/rank_1");
			b.Ref(null); // guild war
			b.Ref(null); // flare ability
			b.Int(g.MaxHarvestableSpawns);
			b.Int(g.MaxDaysToKeepAttackRecord);
			b.Int(g.MaxAttackRecordsToKeep);
			b.Int(g.CitizenWorkTime);
			b.Int(g.RewardChestsLimit);
			b.Time(g.RewardChestUnlockTime);
			b.Time(g.BattleRefreshTime);
			b.Ref(null); // reward chest table
			b.Ref(null); // defense reward chest
			b.Ref("resources/gold"); // defense chest resource
			b.Int(g.DefenseChestResourceLimit);
			b.Int(g.DefenseChestCost);
			b.Int(g.DefenseWonReward);
			b.Int(28); // days in the calendar reward
			b.Int(g.UnsocketCost);
			b.Int(g.DurabilityRecoveryRate);
			b.Int(g.FoodRecoveryPeriod);
			b.Fixed(1); // food recovery amount
			b.Int(g.FuseBuilderWoodCost);
			b.Int(g.FuseBattleGoldCost);
			b.Int(g.FuseBuilderStarupWoodCost);
			b.Int(g.FuseBattleStarupGoldCost);
			b.Fixed(g.CardFuseSameRaritySkillXPMultiplier);
			b.Fixed(g.SkillCardFuseSameRaritySkillXPMultiplier);
			b.Fixed(g.DuplicateDifferentStarSkillXPMultiplier);
			b.Fixed(g.DuplicateSameStarSkillXPMultiplier);
			b.Fixed(1); // same-card xp bonus: FuseCardCommand and CardImprove multiply a same-card fusion's xp by it
			// star levels (ProtoStarLevel.Load): upgrade cost, honor cost, max sub-level, base xp, max xp, sell multiplier, stat bonus
			b.Int(3);
			for (int star = 1; star <= 3; star++)
			{
				b.Int(100 * star); b.Int(10 * star); b.Int(3); b.Fixed(10 * star); b.Fixed(100 * star); b.Fixed(star); b.Fixed(0);
			}
			// interior wall gold costs, by walls bought so far: one past the rank cap (2), as the
			// refused wall is priced too (PurchaseInternalWallCommand.GetCosts, PlaceCardOverlay.UpdateWallCountText)
			b.Int(3); b.Fixed(100); b.Fixed(200); b.Fixed(300);
			b.Int(3); b.Fixed(0); b.Fixed(0); b.Fixed(0); // interior wall wood costs

			var net = g.Networking; // ProtoNetworkingGlobals.Load
			b.Bool(net.ApplicationPausedTimeThresholdForRestartEnabled);
			b.Time(net.ApplicationPausedTimeThresholdForRestart);
			b.Bool(net.ServerLoggingEnabled);
			b.Int(net.NonSynchronousRequestMaxRetries);
			b.Floats(net.NonSynchronousRequestRetryDelays.ToArray());
			b.Float(net.NonSynchronousRequestTimeoutDelay);
			b.Float(net.SynchronousRequestRetryDelay);
			b.Time(net.SynchronousRequestTimeOutDelay);
			b.Bits(net.SynchronousRequestCategories);

			var path = g.PathFinding; // ProtoPathFindingGlobals.Load
			b.Int(path.InitialNodeHeapSize);
			b.Int(path.MaxPathFindOperationsPerFrame);
			b.Int(path.MaxUnitsAllowedToSearchForTargetsPerFrame);
			b.Int(path.WallsRemovedBeforePathRefresh);
			b.Time(path.CachedPathsLifeTime);
			b.Int(path.CachedPathsLifeTimeInBuildingsRemainingDiff);
			b.Time(path.MaxNumberOfAttackUnitsHighWaterMarkLastUpdateCooldown);

			var social = g.Social; // ProtoSocialGlobals.Load
			b.Int(social.PointsForLike); b.Int(social.PointsForComment); b.Int(social.PointsForView); b.Int(social.PointsForReshare);
			b.Int(social.PointsForThank); b.Int(social.PointsForGiftClaim); b.Int(social.PointsDailyCap);

			// ProtoWorldManagerGlobals.Load: the shares of gold and wood at risk in PvP (storage, collector).
			b.Fixed(FixedPointNumber.OneQuarter); b.Fixed(FixedPointNumber.OneQuarter); b.Fixed(FixedPointNumber.OneHalf); b.Fixed(FixedPointNumber.OneHalf);
			// ProtoUnitGlobals.Load reads nothing.

			var battle = g.Battle; // ProtoBattleGlobals.Load
			b.Time(battle.EndGameDueToIdleUnitsTime);
			b.Fixed(FixedPointNumber.OneTenth); // timed mana percent
			b.Fixed(1); // timed mana multiplier
			b.Fixed(battle.DefaultCooldown);
			b.Int(battle.MaxConsumablesAllowedInBattle);
			b.Fixed(1); // knockback get-up time
			b.Fixed(1); // time per added mana
			b.Fixed(1); // mana to add
			b.Int(battle.DeployZoneWidth);
			b.Int(battle.DeployZoneBuildingBuffer);
			b.Fixed(battle.SecondsToAutoBattleStart);
			b.Fixed(battle.AdjacentPerceptionRange);
			b.Fixed(battle.SecondsToStartShowingCooldownWidget);
			b.Time(battle.SecondsPerLootEffect);
			b.Time(battle.PassiveVFXPerSecond);
			WriteGameSpeeds(b);
			WriteGameSpeeds(b);
			b.Int(1); b.Fixed(50); b.Fixed(20); b.Bool(true); // Elo data: destruction percent, K, attacker wins

			// ProtoAvengeGlobals.Load: resources to avenger, to avenged, resource to social conversion.
			b.Fixed(FixedPointNumber.OneHalf); b.Fixed(FixedPointNumber.OneQuarter); b.Fixed(1);

			// ProtoRenderGlobals.Load: display settings by name (ProtoDeviceDisplaySettings.Load).
			b.Int(1);
			b.Str("Default"); b.Int(1920); b.Int(1080); b.Float(1f); b.Float(0.5f); b.Int(1920); b.Int(1080);

			b.Int(0); // ProtoStatObjectMap.Load: proto -> stat id
			b.Int(0); // starting city expansions
			b.Int(0); // starting city fringe expansions
			b.Fixed(g.ReuseFriendCardCost);
			b.Int(g.DailyRewardResetHour);
			b.Fixed(g.PercentOverageAutoLevel);
			b.Ref("resources/gold"); // card sell resource
			b.Str("Star up this card."); b.Str("Promote this card."); b.Str("Level up this card.");
			b.Int(g.CitizenCount);
			b.Fixed(g.PerXPCost);
		}

		/// <summary>ProtoGameSpeeds.Load: speeds (name, multiplier), then the default index.</summary>
		static void WriteGameSpeeds(Body b)
		{
			b.Int(2);
			b.Str("1x"); b.Float(1f);
			b.Str("2x"); b.Float(2f);
			b.Int(0);
		}

		/// <summary>ProtoPlaceableUx.Load then ProtoBuildingUx.Load.</summary>
		static void WriteBuildingUx(Body b, string visual)
		{
			WritePlaceableUx(b, visual);
			b.StrOrEmpty(""); b.StrOrEmpty(""); b.StrOrEmpty(""); // destruction fx, scaffold prefab, melee damage fx
			b.Bool(true); b.Bool(false); b.Bool(false); // dirt footprint, dirt road, rotate turret
			b.Int(0); // void footprint
			b.StrOrEmpty(""); b.StrOrEmpty(""); b.StrOrEmpty(""); // wall prefab, wall post prefab, wall centre prefab
		}

		/// <summary>ProtoPlaceableUx.Load then ProtoUnitUx.Load.</summary>
		static void WriteUnitUx(Body b, string visual)
		{
			WritePlaceableUx(b, visual);
			b.Int(1); // attack animations
			b.Str(""); // summon fx
			b.Fixed(0); // altitude
			b.Id(null); // garrison icon
			b.Fixed(1); // rotation speed scalar
			b.Int((int)HotSpotHeight.Any); // target hot spot
			b.Str(""); // defense material
			b.Bool(false); b.Bool(false); // suppress fade-out, disable battle rotation
		}

		/// <summary>ProtoPlaceableUx.Load: icon, visual, sound set, blob shadows (off), ux components, fx prefabs, fx materials.</summary>
		static void WritePlaceableUx(Body b, string visual)
		{
			b.Id(null); b.Str(visual); b.Ref(null); b.Bool(false); b.Int(0); b.Int(0); b.Int(0);
		}

		/// <summary>ProtoCardUX.Load.</summary>
		static void WriteCardUx(Body b, string friendlyName, string description)
		{
			b.Str(friendlyName); b.Str(description); b.Str(""); // name, description, hint
			b.Id(null); b.Id(null); b.Str(""); b.Id(null); // icon, type, odyssey icon, training icon
			b.Bool(false); b.Str(""); // hidden, tab
			b.Str(""); b.Str(""); b.Str(""); // power frame, card frame, 3D card frame
			b.Int(0); // sort order
			b.StrOrEmpty(""); b.StrOrEmpty(""); // favourite target, damage type
			b.Int(0); // card tags
		}

		/// <summary>ProtoCard.Load: a card whose one effect is the building or unit it places.</summary>
		static void WriteCard(Body b, string name, ProtoCardEffect.EffectType effect, string effectProto, params int[] tags)
		{
			WriteCard(b, name, effect, effectProto, false, tags);
		}

		/// <summary>ProtoCard.Load: a card with one effect, consumable or not, and its tags.</summary>
		static void WriteCard(Body b, string name, ProtoCardEffect.EffectType effect, string effectProto, bool disposable, params int[] tags)
		{
			b.Ref("card_ux/" + name);
			b.Int(3); b.Int(1); // max stars, min stars
			b.Bool(true); // can sell
			b.Int(10); // xp value
			b.Bits(tags);
			b.Int(1); b.Int((int)effect); b.Ref(effectProto); // effects: type and proto
			b.Int(0); // scenarios found in
			b.Str(""); // god exclusive to
			b.Bool(false); // pinned god card
			b.Int(1); // unlocked at player level
			b.Int(10); // base durability
			b.Bool(disposable); b.Bool(false); // disposable, invoke on click
			b.Ref(MenuBuildLimit("cards/" + name)); b.Ref(null); // category (MenuJobs.cs), use limit
			b.Int(0); // deploy limit
			b.Int(0); // skills
			b.Ref("card_rarity/common");
			b.Ref(null); // card which unlocks this card
			b.Bool(false); // star-up material
			b.Ref(null); b.Ref(null); // base card, upgrade to
			b.Int(0); b.Ref(null); // promote cost, promote resource
		}

		/// <summary>
		/// ProtoPlaceable.Load then ProtoBuilding.Load: placed on the land zone. The wall's foundation is the
		/// plain wall, itself (SocketWallCardCommand): the build menu lists only cards with a foundation name.
		/// </summary>
		static void WriteBuilding(Body b, string name, string family, int width, int height, string producing)
		{
			WriteBuilding(b, name, family, width, height, producing, 1, null, "curves/xp_building", family == "wall" ? name : null, "cards/" + name);
		}

		/// <summary>
		/// ProtoPlaceable.Load then ProtoBuilding.Load, with the stars, upgrade, xp curve, foundation name
		/// and card given; placed on the land zone.
		/// </summary>
		static void WriteBuilding(Body b, string name, string family, int width, int height, string producing, int stars,
			string upgradeTo, string xpCurve, string foundation, string card)
		{
			b.Vec(width, height); b.Vec(width, height); // footprint, action footprint
			b.Ref("units/" + name); b.Ref("building_ux/" + name); b.Ref(null); // unit, ux, ux at max level
			b.Int(1); // gutter
			b.Int(stars);
			b.Str(family);
			b.Int(0); // pathing width modifier
			b.Bool(true); // movable
			b.Int((int)(producing != null ? ProtoBuilding.ProductionType.resource : ProtoBuilding.ProductionType.none));
			b.Ref(producing != null ? "resources/" + producing : null);
			// resource storage: every building lists gold and wood
			b.Int(2); b.Byte((byte)RTSResource.gold); b.Int(0); b.Byte((byte)RTSResource.wood); b.Int(0);
			b.Ref(upgradeTo); b.Ref(xpCurve); // upgrade to, xp curve
			b.Ref(null); // socketed card
			b.Int(1); // required rank
			b.Int(10); // xp value
			b.Id(foundation); // foundation name
			b.Ref(MenuBuildLimit(card)); b.Ref(null); // build limit (its card's category, MenuJobs.cs), building reward
			b.Fixed(0); // mana value
			b.Bits((int)TerrainType.Land); // placeable areas
			b.Refs("grid_zone_apps/land_grid_app"); // placeable grid apps
			b.Bits(); // trainable unit tags
			b.Ref(card);
			b.Ref(producing != null ? "curves/production_" + producing : null);
			b.Ref(producing != null ? "curves/capacity_" + producing : null);
			b.Int(1); // weight for reward in battle
			b.Fixed(10); b.Fixed(10); // gold reward, wood reward
			b.Ref(null); // interior wall
			b.Int(0); // corner width
			b.Bool(false); // destroy on defender spawn
			b.Fixed(1); b.Fixed(1); // raid weights gold, wood
		}

		/// <summary>
		/// ProtoPlaceable.Load then ProtoUnit.Load; building is the building the unit stands for (null for a battle
		/// unit or a citizen); a citizen has no card and no curves.
		/// </summary>
		static void WriteUnit(Body b, string building, string ux, string family, string behavior, bool canAttack, string card, string healthCurve, string damageCurve, params int[] tags)
		{
			b.Vec(1, 1); b.Vec(1, 1); // footprint, action footprint
			b.Ref(building != null ? null : "unit_ux/" + ux); b.Ref(null); // ux, ux at max level
			b.Int(1); // stars
			b.StrOrEmpty(family);
			b.Ref(building != null ? "buildings/" + building : null);
			if (building == null)
			{
				b.Ref(null); // upgrade to
				b.Ref("curves/xp_unit");
			}
			b.Ref("unit_behaviors/" + behavior);
			b.Bool(canAttack);
			b.Seconds(1); // summon time
			b.Fixed(0); // cast time
			b.Bits(tags);
			b.Fixed(building != null ? 0 : 2); b.Fixed(building != null ? 0 : 2); b.Fixed(1); // move speed, in the builder, attack speed
			b.Int(1); // population
			b.Fixed(5); b.Fixed(5); b.Fixed(5); // defender leashes: guard, defense, activation range
			b.Bits(); b.Bits(); // damage keywords, damage types
			WriteUnitAbilities(b, ux); // abilities, summon ability (BattleJobs.cs; none unless it gives some)
			b.Ref(card != null ? "cards/" + card : null);
			b.Fixed(0); b.Fixed(1); // min and max attack range
			b.Fixed(1); // seconds per cell
			b.Bool(false); // can attack walls
			b.Ref(null); // upgraded from
			b.Ref(healthCurve != null ? "curves/" + healthCurve : null);
			b.Ref(damageCurve != null ? "curves/" + damageCurve : null);
			b.Int(3); // max sub-level
			b.Ref(null); // kill reward
			b.Int(UnitActivationCost(ux)); // activation cost: the mana to play its card (BattleJobs.cs)
			b.Seconds(0); b.Seconds(0); // cooldown, warm-up
			b.Bool(false); // deploy anywhere
		}

		/// <summary>
		/// ProtoGod.Load for god (its name as shown; its ids are in lower case), with its signature card.
		/// Every god has Zeus's terrain and ambient sound, so the builder keeps its look.
		/// </summary>
		static void WriteGod(Body b, string god, string color, string description, string signatureCard, params string[] voices)
		{
			string id = god.ToLowerInvariant();
			b.Str("Gods/" + god + "/Small"); b.Str("Gods/" + god + "/Large"); b.Str(color); b.Str("Gods/" + god + "/Odyssey");
			b.Str(god); b.Str(description); b.Str("");
			b.Ref("cards/temple_" + id); // temple card
			b.Ref(null); // granted on unlock
			b.Ref("cards/" + signatureCard); // signature battle card
			b.Ref(null); // god tower
			b.Refs("cards/" + signatureCard); // exclusive cards
			b.Refs(); b.Refs(); // defense, offense abilities
			b.Str("Music/" + god);
			b.Ref("god_level/" + id + "_1");
			b.Ref(null); // required quest
			b.Strs("Choose " + god + "."); b.Str(""); b.Str(""); b.Strs(voices); // flavour, sprite, backer sprite, voice
			b.Fixed(0); // offense resources stolen bonus
			b.Int(0); // defense resource rate bonuses
			b.Str("Terrain/Zeus/Terrain"); b.Str("Terrain/Zeus/TerrainCam"); b.Str("Terrain/Zeus/TerrainBattleCam");
			b.Str("Sound/Zeus/Ambient"); b.Str("Gods/" + god + "/Versus");
		}

		/// <summary>ProtoPlayerRank.Load.</summary>
		static void WritePlayerRank(Body b, int level, int requiredXp, string nextRank)
		{
			b.Int(level); b.Int(requiredXp);
			b.Ref(null); // reward table
			b.Int(100 * level); // food cap
			b.Str("Rank " + level);
			foreach (int cap in new[] { 4, 4, 3, 2, 1, 1 }) // building caps, one per ProtoBuilding.CapTags
				b.Int(cap * level);
			b.Int((int)RTSResource.gold); b.Int(100 * level); // rank-up resource and cost
			b.Int(500 * level); b.Int(500 * level); // gold and wood loss caps
			b.Int(10 * level); // xp reward
			b.Ref(nextRank);
			b.Fixed(10); // mana in battle
			b.Int32s(0); b.Int32s(1); // cards rewarded by buildings (GeneratedBattle rolls one count: none), their weights
			b.Int(4); b.Int(2); // cards in deck, consumables in hand
			b.Int(3 * level); b.Int(3 * level); // star limits deck, town
			WriteBattleChestTables(b); // battle chest tables (BattleJobs.cs)
			b.Int(1000 * level); b.Int(1000 * level); // gold cap, wood cap
			b.Fixed(5); // initial mana
			b.Int(2); // matchmaking delta
			b.Int(5); b.Int(5); // connection slots, purchasable
			b.Int(4 * level); // expansion limit
			b.Int(2); // interior wall cap: the interior wall costs list one more
			b.Int(180); // battle time
			b.Int(10); b.Int(10); // gold and wood cost to refresh the opponent
		}

		/// <summary>ProtoMapUx.Load.</summary>
		static void WriteMapUx(Body b, string friendlyName, string description, string worldMapPosition)
		{
			b.Str(friendlyName); b.Str(description);
			b.Ref("god/zeus");
			b.Str("Terrain/Grid");
			b.Str(worldMapPosition);
			b.Int(0); // pip slot
			b.Str(""); // versus image
		}

		/// <summary>ProtoMap.Load.</summary>
		static void WriteMap(Body b, string ux, int width, int height, string campaign, Placement[] buildings)
		{
			b.Ref("map_ux/" + ux);
			b.Vec(width, height);
			b.Refs("grid_zones/" + ux); // grid zones
			b.Bool(true); // visible
			b.Int(100); b.Int(0); b.Int(50); b.Int(0); // resource rewards, secondary rewards
			b.Int(10); b.Int(5); // player xp rewards
			b.Int(10); b.Int(5); // god xp rewards
			b.Byte((byte)RTSResource.food); b.Byte((byte)RTSResource.gold); b.Byte((byte)RTSResource.wood); // resource to attack, to reward, second reward
			b.Int(campaign != null ? 1 : 0); // cost to attack
			b.Int(1); // player rank
			b.Refs(); b.Refs(); // reward tables, secondary reward tables
			WriteStarConditions(b); // star conditions (BattleJobs.cs)
			b.Int(buildings.Length);
			foreach (Placement p in buildings)
			{
				// RuntimeCardReference.Load (version 4): card, proto, stars, sub-level
				b.UShort(4); b.Ref("cards/" + p.Building); b.Ref("buildings/" + p.Building); b.Int(1); b.Int(1);
				b.Vec(p.X, p.Y);
				b.Int((int)BuildingRotation.None);
				b.Bool(false); b.Bool(false); // no resources exposed for attack
				b.Ref(p.Tier); // expansion tier
				b.Int(0); // gatehouse corners
			}
			b.Ref(null); b.Int(0); // required unlock map, stars to unlock
			b.Ref(campaign);
			b.Int(3); // star limit
			b.Int32s(); // expansions cleared
			b.Int(0); b.Int(0); // player rank and god level required
			b.Ref(null); b.Ref(null); b.Ref(null); // god for the god level, quest required, disabled when god unlocked
			b.Int(1); // god level
		}

		/// <summary>ProtoQuest.Load with every flag false and every list empty.</summary>
		static void WriteEmptyQuest(Body b)
		{
			b.Int(0); b.Int(0); // required quests, counters
			b.Bool(false); b.Bool(false); b.Bool(false); // completion, activation, failure requirement nodes
			WriteQuestFlags(b, false);
			b.Bool(false); b.Bool(false); // display in quest viewer (no details follow), manager activated
			b.Ref(null); b.Ref(null); // rewards on activation, on completion
			WriteQuestTail(b, 0, LimitType.Unlimited);
		}

		/// <summary>ProtoQuest.Load from mark complete to the actions on activation: the other flags false, the lists empty.</summary>
		static void WriteQuestFlags(Body b, bool markComplete, bool completeFtue = false)
		{
			b.Bool(markComplete);
			for (int i = 0; i < 3; i++) b.Bool(false); // in battle, optional, pandora offer
			b.Bool(completeFtue);
			for (int i = 0; i < 5; i++) b.Bool(false); // dialog, arrow, highlight, show-me, camera move definitions
			for (int i = 0; i < 8; i++) b.Int(0); // button and building enable/disable lists
			for (int i = 0; i < 28; i++) b.Bool(false); // movement, deselection, camera, fog, world node, home, game feed switches
			for (int i = 0; i < 4; i++) b.Int(0); // show/hide UI lists
			b.Int(0); // actions on activation
		}

		/// <summary>
		/// ProtoQuest.Load from show me to the end; with uxNode a UX node "time elapsed since activation
		/// &gt; 0" (ProtoQuestLogicNode.Load: type, seconds, UID).
		/// </summary>
		static void WriteQuestTail(Body b, int uxNode, LimitType limit, string ftueBattle = "")
		{
			b.Bool(false); b.Bool(false); // show me, end battle on activation
			b.Ref(null); // parent quest
			b.Bool(false); // AI battle
			b.Ref(null); // ambient spawn
			b.Int(uxNode != 0 ? 1 : 0); // UX logic nodes
			if (uxNode != 0)
			{
				b.Int((int)ProtoQuestLogicNode.LogicType.TimeElapsed); b.Fixed(0); b.Int(uxNode);
			}
			b.Bool(false); b.Bool(false); // PvE battle, feed suggestion
			b.Bool(false); // social
			b.Int((int)limit);
			b.Fixed(0); // action delay
			b.Id(null); b.Id(null); b.Id(null); // anim trigger, trigger target, anim bool
			b.Bool(false); b.Bool(false); // enable, disable citizens
			b.Id(null); // instakill target
			b.Bool(false); // deployment
			for (int i = 0; i < 5; i++) b.Bool(false); // clear deck, auto fill deck, show versus, temple visible, hide deploy zone
			b.Int(0); // set deck
			b.Bool(false); // JIT FTUE
			b.Str(""); b.Str(ftueBattle); // tip of the day, FTUE battle
			b.Bool(false); b.Bool(false); // enable, disable long tap
		}

		/// <summary>RTSData.LoadPostprocessData.</summary>
		public static void WritePostprocess(Body b)
		{
			b.Vec(1, 1); // largest unit footprint
			b.Int32s(1); // possible unit footprints
			b.Int32s(1); b.Int32s(); b.Int32s(); // by terrain: land, water, air
			b.Int(1); b.Bits((int)TerrainType.Land); // possible terrain type sets
			b.Refs("buildings/wall"); // walls
			// player rank bands: start xp, end xp, rank, next rank
			b.Int(2);
			b.Int(0); b.Int(99); b.Ref("player_ranks/rank_1"); b.Ref("player_ranks/rank_2");
			b.Int(100); b.Int(int.MaxValue); b.Ref("player_ranks/rank_2"); b.Ref(null);
			b.Refs("player_ranks/rank_1"); // town centre ranks
			// the cards of each ProtoCard.Tags value (one slot per tag); a slot without cards is absent
			for (int tag = 0; tag < (int)ProtoCard.Tags.cMaxCount; tag++)
			{
				string[] cards = tag == (int)ProtoCard.Tags.building ? new[] { "cards/town_center", "cards/wall", "cards/temple_zeus", "cards/gold_mine" }
					: tag == (int)ProtoCard.Tags.unit || tag == (int)ProtoCard.Tags.spell ? new[] { "cards/hoplite" }
					: null;
				b.Bool(cards != null);
				if (cards != null)
					b.Refs(cards);
			}
		}
	}
}
