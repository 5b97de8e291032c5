/*
 * Describes one search for simulation objects: a shape, filter flags, relation and tag masks, and
 * optional callbacks. The constructors or the ChangeTypeTo methods choose the shape and store it
 * in two shared vectors; ClearOptions resets the filters but leaves the shape. PassesQueryFilter
 * sends battle and builder objects to fixed checks on flags, relations and proto tags.
 * PassesObjectTests runs the callbacks and, for battle objects, an ability's target-priority
 * ranking. Matches are recorded as instance IDs through AddFoundObject.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class SimObjectQuery
	{
		/// <summary>
		/// mPoint0 is the box corner or the circle center. mPoint1 holds the box size, or the
		/// radius in x with either the circular flag (One/Zero) or the torus hole size in y, so
		/// those two properties overwrite each other.
		/// </summary>
		FVector2 mPoint0;
		FVector2 mPoint1;
		private BitVector32 mFlags;

		public bool UseCenterToCenterRangeCheckInMapSearches;

		public RTSSimObject SelfObject;

		public BitVector32 RelationTypes;
		public BitVector32 IncludeTags;
		/// <summary>
		/// When non-null, which PopulateOptions sets up for more than one priority, this replaces
		/// IncludeTags entirely: a unit passes if any entry overlaps its tags or any entry is
		/// empty.
		/// </summary>
		BitVector32[] mIncludeTagsArray;

		public ProtoAbility AbilityWithTargetPrioritiesFilter;

		public object Context;

		/// <summary>
		/// Each callback receives the query itself, so it can read Context and the other settings.
		/// </summary>
		public TestSimObjectFunc TestSimObject;
		public TestBuilderObjectFunc TestBuilderObject; // Calls done within RTSBuilderSim.
		public TestBattleObjectFunc TestBattleObject; // Calls done within RTSBattleSim.
		public Team TeamToRelate = Team.None;

		/// <summary>
		/// Member ordinals are bit indices into mFlags.
		/// </summary>
		private enum FilterFlags
		{
			IgnoreLiving,
			IgnoreDead,
			IgnoreWalls,
			IgnoreThrowVictims,
			IgnoreElementals,
			IgnoreDistractedUnits,
			ExcludeUnTargeted,
			ExcludeCanAttack,
			ExcludeCanNotAttack,
			ExcludeCannotTakeDamage,
			ExcludeCannotBeHealed,
			ExcludeBrieflyInvisibleToTowers,
			ExcludeUnitsNotForSapperSupport,
			cMaxCount,
		}

		public SimObjectQuery()
		{
			SetDefaultFlags();
			ChangeTypeToEntireMap();
		}

		public SimObjectQuery(FVector2 boxLowerLeftCorner, FVector2 boxSize)
		{
			SetDefaultFlags();
			ChangeTypeToBox(boxLowerLeftCorner, boxSize);
		}

		public SimObjectQuery(FVector2 point, FixedPointNumber radius, bool circular = true)
		{
			SetDefaultFlags();
			ChangeTypeToRadius(point, radius, circular);
		}

		public enum QueryType
		{
			None,
			Box,
			PointRadius,
			InvertedPointRadius,
			Torus,
		}

		public QueryType Type { get; private set; }

		public FVector2 BoxLowerLeftCorner
		{
			get { return mPoint0; }
			set { mPoint0 = value; }
		}

		public FVector2 BoxSize
		{
			get { return mPoint1; }
			set { mPoint1 = value; }
		}

		public FVector2 PointRadiusCenter
		{
			get { return mPoint0; }
			set { mPoint0 = value; }
		}

		public FixedPointNumber PointRadius
		{
			get { return mPoint1.x; }
			set { mPoint1.x = value; }
		}

		public FixedPointNumber TorusCenterRadius
		{
			get { return mPoint1.y; }
			set { mPoint1.y = value; }
		}

		/// <summary>
		/// For a torus query this reads true only when the hole size equals One, because it shares
		/// mPoint1.y with TorusCenterRadius.
		/// </summary>
		public bool PointRadiusIsCircular
		{
			get { return mPoint1.y == FixedPointNumber.One; }
			set { mPoint1.y = (value ? FixedPointNumber.One : FixedPointNumber.Zero); }
		}

		public bool IgnoreLiving
		{
			get { return mFlags[(int)FilterFlags.IgnoreLiving]; }
			set { mFlags[(int)FilterFlags.IgnoreLiving] = value; }
		}
		public bool IgnoreDead
		{
			get { return mFlags[(int)FilterFlags.IgnoreDead]; }
			set { mFlags[(int)FilterFlags.IgnoreDead] = value; }
		}

		public bool IgnoreWalls
		{
			get { return mFlags[(int)FilterFlags.IgnoreWalls]; }
			set { mFlags[(int)FilterFlags.IgnoreWalls] = value; }
		}

		public bool IgnoreThrowVictims
		{
			get { return mFlags[(int)FilterFlags.IgnoreThrowVictims]; }
			set { mFlags[(int)FilterFlags.IgnoreThrowVictims] = value; }
		}

		public bool IgnoreElementals
		{
			get { return mFlags[(int)FilterFlags.IgnoreElementals]; }
			set { mFlags[(int)FilterFlags.IgnoreElementals] = value; }
		}

		public bool IgnoreDistractedUnits
		{
			get { return mFlags[(int)FilterFlags.IgnoreDistractedUnits]; }
			set { mFlags[(int)FilterFlags.IgnoreDistractedUnits] = value; }
		}

		public bool ExcludeUnTargeted
		{
			get { return mFlags[(int)FilterFlags.ExcludeUnTargeted]; }
			set { mFlags[(int)FilterFlags.ExcludeUnTargeted] = value; }
		}

		public bool ExcludeCanAttack
		{
			get { return mFlags[(int)FilterFlags.ExcludeCanAttack]; }
			set { mFlags[(int)FilterFlags.ExcludeCanAttack] = value; }
		}

		public bool ExcludeCanNotAttack
		{
			get { return mFlags[(int)FilterFlags.ExcludeCanNotAttack]; }
			set { mFlags[(int)FilterFlags.ExcludeCanNotAttack] = value; }
		}

		public bool ExcludeCannotTakeDamage
		{
			get { return mFlags[(int)FilterFlags.ExcludeCannotTakeDamage]; }
			set { mFlags[(int)FilterFlags.ExcludeCannotTakeDamage] = value; }
		}

		public bool ExcludeCannotBeHealed
		{
			get { return mFlags[(int)FilterFlags.ExcludeCannotBeHealed]; }
			set { mFlags[(int)FilterFlags.ExcludeCannotBeHealed] = value; }
		}

		public bool ExcludeBrieflyInvisibleToTowers
		{
			get { return mFlags[(int)FilterFlags.ExcludeBrieflyInvisibleToTowers]; }
			set { mFlags[(int)FilterFlags.ExcludeBrieflyInvisibleToTowers] = value; }
		}

		public bool ExcludeUnitsNotCompatForSapperSupport
		{
			get { return mFlags[(int)FilterFlags.ExcludeUnitsNotForSapperSupport]; }
			private set { mFlags[(int)FilterFlags.ExcludeUnitsNotForSapperSupport] = value; }
		}

		public void ToggleRelation(RelationType type, bool enable)
		{
			RelationTypes[(int)type] = enable;
		}

		/// <summary>
		/// Returns a team only when the relations pin one down: exactly Self or exactly Enemy, each
		/// optionally with Neutral added. Example: TeamToRelate T with {Enemy, Neutral} gives T's
		/// opposing team, while {Self, Enemy} gives None, as does a TeamToRelate of None.
		/// </summary>
		public Team OnlyTargetsOneTeam
		{
			get
			{
				if (TeamToRelate == Team.None)
					return Team.None;

				int relationCount = RelationTypes.Cardinality;
				if (relationCount == 1)
				{
					if (RelationTypes[(int)RelationType.Self])
						return TeamToRelate;

					if (RelationTypes[(int)RelationType.Enemy])
						return TeamToRelate.GetOpposingTeam();
					return Team.None;
				}

				if (relationCount == 2 && RelationTypes[(int)RelationType.Neutral])
				{
					if (RelationTypes[(int)RelationType.Self])
						return TeamToRelate;

					if (RelationTypes[(int)RelationType.Enemy])
						return TeamToRelate.GetOpposingTeam();
					return Team.None;
				}
				return Team.None;
			}
		}

		/// <summary>
		/// IncludeTags is ignored while the array variant is set, so setting a single tag asserts
		/// and drops the array so that this call takes effect.
		/// </summary>
		public void IncludeUnitTag(ProtoId tagId, bool include = true)
		{
			if (mIncludeTagsArray != null)
			{
				BFDebug.Assert("mIncludeTagsArray == null. Regular IncludeTags is ignored when the Array variant is in use. Nulling Array...");
				mIncludeTagsArray = null;
			}

			IncludeTags[tagId.Index] = include;
		}

		public void ChangeTypeToEntireMap()
		{
			Type = QueryType.None;
		}

		public void ChangeTypeToBox(FVector2 boxLowerLeftCorner, FVector2 boxSize)
		{
			Type = QueryType.Box;
			BoxLowerLeftCorner = boxLowerLeftCorner;
			BoxSize = boxSize;
		}

		public void ChangeTypeToRadius(FVector2 point, FixedPointNumber radius, bool circular)
		{
			Type = QueryType.PointRadius;
			PointRadiusCenter = point;
			PointRadius = radius;
			PointRadiusIsCircular = circular;
		}

		public void ChangeTypeToInvertedRadius(FVector2 point, FixedPointNumber radius, bool circular)
		{
			Type = QueryType.InvertedPointRadius;
			PointRadiusCenter = point;
			PointRadius = radius;
			PointRadiusIsCircular = circular;
		}

		public void ChangeTypeToTorus(FVector2 point, FixedPointNumber radius, FixedPointNumber holeSize)
		{
			Type = QueryType.Torus;
			PointRadiusCenter = point;
			PointRadius = radius;
			TorusCenterRadius = holeSize;
		}

		/// <summary>
		/// Resets filters, relations, tags and callbacks; Type and the shape vectors are not
		/// touched, so the area stays as configured.
		/// </summary>
		public void ClearOptions()
		{
			SetDefaultFlags();
			TeamToRelate = Team.None;
			SelfObject = null;
			RelationTypes.Clear();
			IncludeTags.Clear();
			mIncludeTagsArray = null;
			AbilityWithTargetPrioritiesFilter = null;
			Context = null;
			TestSimObject = null;
			TestBuilderObject = null;
			TestBattleObject = null;
		}

		/// <summary>
		/// Afterwards only IgnoreDead is on and center-to-center range checks are off, so dead
		/// objects are skipped until a caller clears IgnoreDead.
		/// </summary>
		private void SetDefaultFlags()
		{
			mFlags.Clear();
			IgnoreDead = true;
			UseCenterToCenterRangeCheckInMapSearches = false;
		}

		/// <summary>
		/// A null ability changes nothing. Otherwise RelationTypes is replaced by the ability's own
		/// mask, and each targeting priority's relations are then ORed on top.
		/// </summary>
		public void PopulateOptions(ProtoAbility ability)
		{
			if (ability == null)
				return;

			PopulateRelationOptions(ability.RelationTypes);
			PopulateOptions(ability.TargetPriorities);
		}

		/// <summary>
		/// With two or more priorities, each entry's Tags gets its own array slot, so a unit needs
		/// to match only one entry. With a single priority, its tags are ORed into IncludeTags,
		/// which is not cleared first. No priorities leaves the tags untouched. Example: entries
		/// {A} and {B} let a unit tagged B pass, and one entry {A,B} passes any overlap.
		/// </summary>
		void PopulateOptions(List<ProtoAbilityTargetingPriority> priorities)
		{
			if (priorities == null)
				return;

			bool doArray = priorities.Count > 1;
			int tagArrayCount = -1;
			if (doArray)
			{
				mIncludeTagsArray = new BitVector32[priorities.Count];
				tagArrayCount = 0;
			}

			foreach (var entry in priorities)
			{
				RelationTypes |= entry.RelationTypes;

				if (doArray)
					mIncludeTagsArray[tagArrayCount++] = entry.Tags;
				else
					IncludeTags |= entry.Tags;
			}
		}

		public void PopulateRelationOptions(BitVector32 relationTypes)
		{
			RelationTypes.Clear();
			RelationTypes |= relationTypes;
		}

		/// <summary>
		/// Limits the search to the Self relation and turns on the sapper filter; AddFoundObject
		/// then records each found unit's Target rather than the unit itself.
		/// </summary>
		public void PopulateOptionsForSapperSupport(RTSBattleObject sapper, Team team)
		{
			SelfObject = sapper;
			TeamToRelate = team;
			BitVector32 relationTypes = new BitVector32();
			relationTypes[(int)RelationType.Self] = true;
			PopulateRelationOptions(relationTypes);
			ExcludeUnitsNotCompatForSapperSupport = true;
		}

		private bool TestRelation(Team testTeam, RTSSimObject testObj)
		{
			return TeamExtensions.TestRelation(RelationTypes, TeamToRelate, SelfObject, testTeam, testObj);
		}

		#region Query Filter

		/// <summary>
		/// Dispatches on the runtime type, checking for a battle object first.
		/// </summary>
		public bool PassesQueryFilter(RTSSimObject o)
		{
			if (o == null)
			{
				return false;
			}

			var battleObj = o as RTSBattleObject;
			if (battleObj != null)
			{
				return PassesQueryFilter(battleObj);
			}

			var buildObj = o as RTSBuilderObject;
			if (buildObj != null)
			{
				return PassesQueryFilter(buildObj);
			}

			BFDebug.Assert("Unreachable: {0} (instance of {1})", o, o.GetType());
			return true;
		}

		/// <summary>
		/// The sim is cast to the matching simulation type, so passing a battle object with a
		/// builder sim, or the reverse, throws InvalidCastException.
		/// </summary>
		public bool PassesObjectTests(RTSSimulation sim, RTSSimObject o)
		{
			if (o == null)
			{
				return false;
			}

			var battleObj = o as RTSBattleObject;
			if (battleObj != null)
			{
				return PassesObjectTests((RTSBattleSim)sim, battleObj);
			}

			var buildObj = o as RTSBuilderObject;
			if (buildObj != null)
			{
				return PassesObjectTests((RTSBuilderSim)sim, buildObj);
			}

			BFDebug.Assert("Unreachable: {0} (instance of {1})", o, o.GetType());
			return true;
		}

		bool ObjectPassesQueryFilter(RTSSimObject o)
		{
			if (o == null)
				return false;

			if (IgnoreWalls && o.IsWall)
				return false;

			return true;
		}

		#endregion

		#region Builder Filter

		/// <summary>
		/// The builder callback runs before the general one, and the first false ends the test.
		/// </summary>
		public bool PassesObjectTests(RTSBuilderSim sim, RTSBuilderObject obj)
		{
			if (TestBuilderObject != null)
			{
				if (!TestBuilderObject(this, sim, obj))
					return false;
			}

			if (TestSimObject != null)
			{
				if (!TestSimObject(this, sim, obj))
					return false;
			}

			return true;
		}

		public bool PassesQueryFilter(RTSBuilderObject builderObj)
		{
			if (!ObjectPassesQueryFilter(builderObj))
				return false;

			if (!BuildingPassesQueryFilter(builderObj))
				return false;

			return true;
		}

		/// <summary>
		/// A missing ProtoUnit is allowed, but a missing ProtoBuilding fails the object.
		/// </summary>
		bool BuildingPassesQueryFilter(RTSBuilderObject builderObj)
		{
			ProtoUnit protoUnit = builderObj.ProtoUnit;
			if (protoUnit != null && !PassesQueryFilter(protoUnit))
				return false;

			if (!PassesQueryFilter(builderObj.ProtoBuilding))
				return false;

			return true;
		}

		public bool PassesQueryFilter(ProtoBuilding protoBuilding)
		{
			if (protoBuilding == null)
				return false;
			
			return true;
		}

		#endregion

		#region BattleObject Filter

		/// <summary>
		/// Callbacks run first, battle-specific then general, and then the ability's target
		/// priorities; each stage can reject the object.
		/// </summary>
		public bool PassesObjectTests(RTSBattleSim sim, RTSBattleObject obj)
		{
			if (TestBattleObject != null)
			{
				if (!TestBattleObject(this, sim, obj))
					return false;
			}

			if (TestSimObject != null)
			{
				if (!TestSimObject(this, sim, obj))
					return false;
			}

			if (!PassesTargetPriorities(obj))
				return false;

			return true;
		}

		public bool PassesQueryFilter(RTSBattleObject battleObj)
		{
			if (!ObjectPassesQueryFilter(battleObj))
				return false;

			if (!UnitPassesQueryFilter(battleObj))
				return false;
			return true;
		}

		/// <summary>
		/// Cheap state flags are checked before the relation test and the ProtoUnit tag test.
		/// Setting both IgnoreLiving and IgnoreDead rejects every object. A battle object with no
		/// ProtoUnit fails, while its ProtoBuilding is optional.
		/// </summary>
		bool UnitPassesQueryFilter(RTSBattleObject battleObj)
		{
			bool isDead = battleObj.IsDead;
			if (IgnoreLiving && !isDead)
				return false;

			if (IgnoreDead && isDead)
				return false;

			if (IgnoreElementals && battleObj.IsElemental)
				return false;

			// With IgnoreDistractedUnits set, both distracted and distracting units are excluded.
			if (IgnoreDistractedUnits && (battleObj.IsDistracted || battleObj.IsDistractingUnits))
				return false;

			if (IgnoreThrowVictims && battleObj.IsThrowVictim)
				return false;

			// Objects that cannot take damage stay in the results when CannotTakeDamageFtueHack is
			// also set.
			if (ExcludeCannotTakeDamage && battleObj.CannotTakeDamage && !battleObj.CannotTakeDamageFtueHack)
				return false;

			if (ExcludeCannotBeHealed && battleObj.CannotBeHealed)
				return false;

			if (ExcludeBrieflyInvisibleToTowers && battleObj.IsBrieflyInvisibleToTowers)
				return false;

			// Drops objects that have zero targeters.
			if (ExcludeUnTargeted && battleObj.NumberOfTargeters == 0)
				return false;

			if (!TestRelation(battleObj.Team, battleObj))
				return false;

			if (!PassesQueryFilter(battleObj.ProtoUnit))
				return false;

			if (ExcludeUnitsNotCompatForSapperSupport)
			{
				if (!RTSBattleObject.PassesSapperSupportFilter(battleObj))
					return false;
			}

			ProtoBuilding protoBuilding = battleObj.ProtoBuilding;
			if (protoBuilding != null && !PassesQueryFilter(protoBuilding))
				return false;

			return true;
		}

		/// <summary>
		/// IncludeTags needs only one shared bit, whereas
		/// ProtoAbilityTargetingPriority.PassesFilter needs every required bit;
		/// PassesTargetPriorities applies that stricter rule later when an ability filter is set.
		/// </summary>
		public bool PassesQueryFilter(ProtoUnit protoUnit)
		{
			if (protoUnit == null)
				return false;

			if (mIncludeTagsArray != null)
			{
				bool anyPrioritiesMet = false;
				// We stop at the first match.
				foreach (var tagFilter in mIncludeTagsArray)
				{
					if (tagFilter.IsAllClear)
					{
						anyPrioritiesMet = true;
						break;
					}

					BitVector32 intersection = protoUnit.Tags.And(tagFilter);
					if (intersection.IsNotZero)
					{
						anyPrioritiesMet = true;
						break;
					}
				}

				if (!anyPrioritiesMet)
					return false;
			}
			else if (IncludeTags.IsNotZero)
			{
				BitVector32 intersection = protoUnit.Tags.And(IncludeTags);
				if (intersection.IsAllClear)
					return false;
			}

			if (ExcludeCanAttack && protoUnit.CanAttack)
				return false;

			if (ExcludeCanNotAttack && !protoUnit.CanAttack)
				return false;

			return true;
		}

		/// <summary>
		/// Uses TeamToRelate as the querying team and the object's hit point fraction as health. An
		/// object passes only with an adjustment of zero or more, so one that matches no priority
		/// (cInitialTargetPriority) or only negative ones is rejected.
		/// </summary>
		private bool PassesTargetPriorities(RTSBattleObject obj)
		{
			if (AbilityWithTargetPrioritiesFilter == null)
				return true;

			RelationType foundRelationType;
			bool mayNeedForce;
			FixedPointNumber priorityAdjustedValue = AbilityWithTargetPrioritiesFilter.GetTargetPriorityAdjustment(TeamToRelate, obj.ProtoUnit, obj.Team, obj.HitpointsFraction, out foundRelationType, out mayNeedForce, obj.IsCharmed);
			return priorityAdjustedValue >= FixedPointNumber.Zero;
		}

		#endregion

		#region Collecting
		/// <summary>
		/// The overload is chosen by the argument's static type, so a battle object passed as
		/// RTSSimObject reaches this overload and skips the sapper redirect.
		/// </summary>
		public void AddFoundObject(List<int> foundObjSimIds, RTSSimObject foundObj)
		{
			foundObjSimIds.Add(foundObj.InstanceID);
		}

		/// <summary>
		/// In sapper-support mode the found unit's Target is recorded instead of the unit; a unit
		/// without a target asserts and adds nothing.
		/// </summary>
		public void AddFoundObject(List<int> foundObjSimIds, RTSBattleObject foundObj)
		{
			RTSBattleObject objToAdd = foundObj;
			if (ExcludeUnitsNotCompatForSapperSupport)
			{
				objToAdd = foundObj.Target;
				if (objToAdd == null)
				{
					BFDebug.Assert("ExcludeUnitsNotCompatForSapperSupport failure: {0} passed the query, but doesn't actually have a target and will recieve no support from {1}", foundObj, SelfObject);
					return;
				}
			}

			foundObjSimIds.Add(objToAdd.InstanceID);
		}
		#endregion

		public delegate bool TestSimObjectFunc(SimObjectQuery query, RTSSimulation sim, RTSSimObject obj);
		public delegate bool TestBattleObjectFunc(SimObjectQuery query, RTSBattleSim sim, RTSBattleObject obj);
		public delegate bool TestBuilderObjectFunc(SimObjectQuery query, RTSBuilderSim sim, RTSBuilderObject obj);
	}
}
