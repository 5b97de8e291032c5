using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	[ProtoDataCategoryName("units")]
	public sealed class ProtoUnit : ProtoPlaceable, IProtoAssociatedWithCard, IPlayableProtoObject, IReferenceDamageTypes
	{
		private ProtoId		mUxId;
		private ProtoId		mUxIdForMaxLevel;
		private int			mStars;
		private string		mFamily;
		private UnitTagsData mTagsData;

		public ProtoId		XPCurveId;
		public bool			DeployAnywhere;

		public ProtoId		KillRewardId;

		public ProtoId		UpgradeToId;
		public int			ActivationCost;
		public ProtoId		BehaviorId;

		public ProtoId		HealthCurveId;
		public ProtoId		DamageCurveId;

		public TimeSpan		SummonTime;
		public FixedPointNumber MoveSpeed;
		public FixedPointNumber MoveSpeedBuilder;

		private FixedPointNumber mBaseAttackSpeed;

		private int			mPopulationSize;

		public ProtoAbility				SummonAbility;
        public FixedPointNumber			CastTime;

		public TimeSpan  Cooldown = TimeSpan.FromSeconds(15);
		public TimeSpan  Warmup = TimeSpan.FromSeconds(0);
		public int		MaxSubLevel = 1;
		
		public FixedPointNumber DefenderGuardLeash          = FixedPointNumber.Create(20f);
		public FixedPointNumber DefenderDefenseLeash        = FixedPointNumber.Create(20f);
		public FixedPointNumber DefenderActivationRange     = FixedPointNumber.Zero;
		
		/// <summary>
		/// Defaults of MaxValue and Zero form an empty range until Load overwrites both values.
		/// </summary>
		private FixedPointNumber mMinAttackRange = FixedPointNumber.MaxValue;
		private FixedPointNumber mMaxAttackRange = FixedPointNumber.Zero;
		
		public BitVector32		DamageKeywords = new BitVector32();
		public BitVector32		DamageTypes = new BitVector32();
		
		public FixedPointNumber SecondsPerCellMove { get; private set; }

		private ProtoUnit mUpgradedFrom;

		private BitVector32 mFlags = new BitVector32();

		public bool			CanAttack { get { return mFlags[(int)UnitFlags.CanAttack]; } private set { mFlags[(int)UnitFlags.CanAttack] = value; } }

		private bool		CanAttackWallsFlag { get { return mFlags[(int)UnitFlags.CanAttackWalls]; } set { mFlags[(int)UnitFlags.CanAttackWalls] = value; } }

		public ProtoId UxId => mUxId;
		public ProtoId UxIdForMaxLevel => mUxIdForMaxLevel;
		public int Stars => mStars;
		public string Family => mFamily;
		public UnitTagsData TagsData => mTagsData;
		
		public override BitVector32 Tags
		{
			get { return (BitVector32)mTagsData; }
		}

		public int RequiredLevel { get { return -1; } }

		public ProtoCurve	HealthCurve
		{
			get { return (ProtoCurve)HealthCurveId.Proto; }
		}

		public ProtoCurve	DamageCurve
		{
			get { return (ProtoCurve)DamageCurveId.Proto; }
		}

		/// <summary>
		/// Gets the base attack speed.
		/// </summary>
		/// <value>The base attack speed.</value>
		public FixedPointNumber BaseAttackSpeed
		{
			get
			{
				return mBaseAttackSpeed;
			}
		}

		public int		 Size { get { return mPopulationSize; } }

		public ProtoId BuildingProtoId { get; internal set; }
		public bool IsBuilding => BuildingProtoId.IsNotNull;

		public List<ProtoId> AbilityIds { get; private set; }

		/// <summary>
		/// Does the unit take up all center cells?
		/// </summary>
		public bool PathableSides => Footprint.x > 0;

		/// <summary>
		/// Half the footprint width, for example 3 cells gives 1.5.
		/// </summary>
		public FixedPointNumber	Radius { get { return Footprint.x * FixedPointNumber.OneHalf; } }

		/// <summary> Ally units in this action radius will perform their OnAllyTargeted action. </summary>
		public FixedPointNumber ActionRadius
		{
			get { return ActionFootprint.x * FixedPointNumber.OneHalf; }
		}

		public ProtoUnit()
		{
			AbilityIds = new List<ProtoId>();
			BuildingProtoId = ProtoId.Null;
		}

		/// <summary>
		/// Read order must mirror the writer field for field; a single mismatch shifts every later
		/// value.
		/// </summary>
		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			
			mUxId = reader.Read<ProtoId>();
			mUxIdForMaxLevel = reader.Read<ProtoId>();

			mStars = reader.Read7BitEncodedInt32();
			mFamily = reader.ReadStringOrEmpty();

			BuildingProtoId = reader.Read<ProtoId>();
			// Buildings have no upgrade or XP fields in the stream; for them UpgradeToId and
			// XPCurveId keep their default values, and skipping this check would misalign every
			// later read.
			if (!IsBuilding)
			{
				UpgradeToId = reader.Read<ProtoId>();
				XPCurveId = reader.Read<ProtoId>();
			}
			BehaviorId		= reader.Read<ProtoId>();
			CanAttack		= reader.ReadBoolean();
			SummonTime      = reader.ReadTimeSpan();
			CastTime		= reader.Read<FixedPointNumber>();
			mTagsData		= reader.Read<UnitTagsData>();

			MoveSpeed		    = reader.Read<FixedPointNumber>();
			MoveSpeedBuilder    = reader.Read<FixedPointNumber>();
			mBaseAttackSpeed	= reader.Read<FixedPointNumber>();

			mPopulationSize = reader.Read7BitEncodedInt32();

			DefenderGuardLeash      = reader.Read<FixedPointNumber>();
			DefenderDefenseLeash    = reader.Read<FixedPointNumber>();
			DefenderActivationRange = reader.Read<FixedPointNumber>();
			
			DamageKeywords = reader.Read<BitVector32>();
			DamageTypes = reader.Read<BitVector32>();
			
			// Fills the list created in the constructor instead of replacing it.
			reader.ReadList(AbilityIds);
			reader.ReadProtoRef<ProtoAbility>(out SummonAbility);
			AssociatedProtoCard = reader.ReadProtoRef<ProtoCard>();

			mMinAttackRange = reader.Read<FixedPointNumber>();
			mMaxAttackRange = reader.Read<FixedPointNumber>();
			SecondsPerCellMove = reader.Read<FixedPointNumber>();
			CanAttackWallsFlag = reader.ReadBoolean();
			
			// The back-link used by GetOtherUnitLevel to walk downgrades; null for the first unit
			// in a chain.
			reader.ReadProtoRef(out mUpgradedFrom);
			
			HealthCurveId = reader.Read<ProtoId>();
			DamageCurveId = reader.Read<ProtoId>();
			
			MaxSubLevel = reader.ReadPositiveInt32();

			KillRewardId = reader.Read<ProtoId>();
			ActivationCost = reader.ReadPositiveInt32();
			Cooldown = reader.ReadTimeSpan();
			Warmup = reader.ReadTimeSpan();

			DeployAnywhere = reader.ReadBoolean();
		}

		#region IProtoAssociatedWithCard Members

		public ProtoCard AssociatedProtoCard { get; set; }

		ProtoCurve IProtoAssociatedWithCard.XPCurve
		{
			get { return XPCurveId.Proto as ProtoCurve; }
		}

		ProtoId IProtoAssociatedWithCard.UpgradeToId
		{
			get { return UpgradeToId; }
		}

		ProtoAbility IPlayableProtoObject.PlayCardAbility
		{
			get { return SummonAbility; }
		}

		BitVector32 IReferenceDamageTypes.DamageTypesReferenced
		{
			get { return DamageTypes; }
		}

		#endregion

		/// <summary>
		/// Returns which well-known unit tag this unit has (if any).  Should really only be one among the known set.
		/// Used primarily for UX decision making purposes.
		/// No guarantees as to which unit tag might "win" if the unit has multiple.  You've been warned.
		/// </summary>
		/// <returns>The first matching unit tag, otherwise 32 if none are found</returns>
		public int GetProtoUnitDefiningTag()
		{
			if (Tags[ProtoUnitTag.Hero])
				return ProtoUnitTag.Hero;
			// order matters, myth before mortal so that we won't accidentally show a myth as somewhere along the actual upgrade-path like for other units that can upgrade without changing tags.
			if (Tags[ProtoUnitTag.Myth])
				return ProtoUnitTag.Myth;
			if (Tags[ProtoUnitTag.Mortal])
				return ProtoUnitTag.Mortal;
			// 32 is one past the last bit index of a 32-bit vector, so it never matches a real
			// tag.
			return 32;
		}

		/// <summary>
		/// Gets the min and max attack range of this unit.
		/// </summary>
		/// <param name="min">Will hold the min attack range of this unit.</param>
		/// <param name="max">Will hold the max attack range of this unit.</param>
		public void GetAttackRange(out FixedPointNumber min, out FixedPointNumber max)
		{
			min = mMinAttackRange;
			max = mMaxAttackRange;
		}

		public ProtoAbility PrimaryAbility
		{
			// Null when the unit has no abilities; otherwise the first listed id is treated as the
			// primary one.
			get { return AbilityIds.Count == 0 ? null : (ProtoAbility)AbilityIds[0].Proto; }
		}
		
		public bool CanAttackWalls(Team myTeam)
		{
			// Only Player1 units ever attack walls, whatever the stored flag says.
			return myTeam == Team.Attacker && CanAttackWallsFlag;
		}

		/// <summary>
		/// Gets the proto unit when upgraded or downgraded to a specific level (which may
		/// differ from the upgrade level for the particular proto unit).
		/// </summary>
		public ProtoUnit GetOtherUnitLevel(int otherLevel)
		{
			ProtoUnit otherUnit = null;

			if (otherLevel == this.Stars)
			{
				otherUnit = this;
			}
			else if (otherLevel < this.Stars)
			{
				for (var unit = mUpgradedFrom; unit != null; unit = unit.mUpgradedFrom)
				{
					if (unit.Stars == otherLevel)
					{
						otherUnit = unit;
						break;
					}
				}
			}
			else if (otherLevel > this.Stars)
			{
				ProtoId unitMeta = this.UpgradeToId;
				while (unitMeta.IsNotNull)
				{
					// The cast assumes every UpgradeToId in the chain refers to a ProtoUnit.
					var unit = (ProtoUnit)unitMeta.Proto;

					if (unit.Stars == otherLevel)
					{
						otherUnit = unit;
						break;
					}

					unitMeta = unit.UpgradeToId;
				}
			}

			if (otherUnit == null)
			{
				BFDebug.LogError("ProtoUnit::GetOtherUnitLevel Couldn't find unit");
				return null;
			}

			return otherUnit;
		}

		/// <summary>
		/// Bit positions in mFlags; renumbering them changes which stored bit each property reads.
		/// </summary>
		enum UnitFlags
		{
			CanAttack,
			CanAttackWalls,
		}
	}
}
