using System;
using System.Linq;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Holds one owned card's progress (xp, stars through CardReference, durability, flags) and
    /// pushes changes to the linked building when the card is socketed. Sublevel is never stored on
    /// its own: it is recomputed from mXp against the associated proto's XP curve and written back
    /// into CardReference.Sublevel.
    /// </summary>
    public sealed class RTSCardInstanceData : IRegisteredSerializable
	{
		/// <summary>
		/// this SHOULD be just "xp", but currently the card reference also holds sublevel,
		/// and I don't want to have two sources of truth
		/// </summary>
		private int mXp;
		public int mInventoryIdx = -1;
		/// <summary>
		/// -1 means no building is linked to this card; SetStar, AddXp and Upgrade only touch the
		/// building when this is set.
		/// </summary>
		public int mAssociatedInstanceId = -1;
		public RuntimeCardReference CardReference;
		public int Durability = 5;
		public const int cMaxStars = 10;
		public bool Favorited = false;
		public bool Unfusable = false;

		public RTSCardInstanceData()
		{
		}

		public RTSCardInstanceData( ProtoId cardId )
		{
			// A new card starts at 1 star and sublevel 1, with durability taken from the card
			// proto.
			CardReference = new RuntimeCardReference( cardId, 1, 1 );
			Durability = this.Proto.BaseDurability;
		}

		public RTSCardInstanceData( RTSCardInstanceData data )
		{
			this.mXp = data.mXp;
			// Builds a fresh RuntimeCardReference, with the sublevel recomputed from the source's
			// xp rather than read from its reference.
			CardReference = new RuntimeCardReference( data.CardId, data.Stars, data.GetSublevel() );
			this.mInventoryIdx = data.mInventoryIdx;
			this.mAssociatedInstanceId = data.mAssociatedInstanceId;
			this.Durability = data.Durability;
		}

		public RTSCardInstanceData( RuntimeCardReference data )
		{
			// A card built from a reference starts with no xp, no inventory slot, no linked
			// building and durability 1, whatever the proto's base durability is.
			this.mXp = 0;
			CardReference = new RuntimeCardReference( data.CardProto.Id, data.Stars, data.Sublevel );
			this.mInventoryIdx = -1;
			this.mAssociatedInstanceId = -1;
			this.Durability = 1;
		}

		public int Xp
		{
			get
			{
				return this.mXp;
			}
		}

		public ProtoId CardId
		{
			get
			{
				return CardReference.Id;
			}
		}

		public int Stars
		{
			get
			{
				return CardReference.Stars;
			}
			private set
			{
				// Writes into the current CardReference, so SetStar must swap in an upgraded
				// reference before assigning this.
				CardReference.Stars = value;
			}
		}

		public int ActivationCost
		{
			get
			{
				if ( this.Proto.IsSpellCard )
					return this.GetAssociatedProtoSpell().ActivationCost;

				if ( this.Proto.IsUnitCard )
					return this.GetAssociatedProtoUnit().ActivationCost;

				// Cards that are neither spell nor unit report -1.
				return -1;
			}
		}

		public int SellValue
		{
			get
			{
				ProtoCardRarity rarity = (ProtoCardRarity)this.Proto.Rarity.Proto;
				// Base price plus a per-star bonus, then one half added before ToInt. With
				// SellValue 10, 2 stars and multiplier 0.5: 10 + 2 * (10 * 0.5) = 20, and 20.5
				// goes to ToInt.
				return (rarity.SellValue + this.Stars * ( rarity.SellValue * RTSData.ProtoGlobals.GetStarLevel( this.Stars ).SellMultiplier ) + FixedPointNumber.OneHalf ).ToInt();
			}
		}

		public ProtoCard Proto
		{
			get
			{
				return (ProtoCard)this.CardId.Proto;
			}
		}

		public int XPToMaxLevel
		{
			get
			{
				// The total is the sum of every step of the associated proto's XP curve, so for
				// curve [10, 20, 30] it is 60. Without an associated proto it is 0.
				IProtoAssociatedWithCard assoc = (IProtoAssociatedWithCard)this.GetAssociatedProto();
				if ( assoc != null )
				{
					ProtoCurve curve = assoc.XPCurve;
					FixedPointNumber xpSum = FixedPointNumber.Zero;
					for ( int i = 0; i < curve.Values.Count; ++i )
					{
						xpSum += curve.Values [ i ];
					}
					return xpSum.ToInt();
				}
				return 0;
			}
		}

		public ProtoCardUX ProtoUX
		{
			get
			{
				return this.CardId.IsNotNull ? (ProtoCardUX)this.Proto.UxId.Proto : null;
			}
		}

		public RTSCardInstanceData Clone()
		{
			RTSCardInstanceData copyCard = new RTSCardInstanceData( this );
			return copyCard;
		}

		public int GetImprovementCost( int numItemsToFuse )
		{
			int curStars = this.Stars;
			int baseImprovementCost = 100;
			// Scales linearly: 2 stars fusing 3 items costs 100 * 2 * 3 = 600.
			int improvementCost = baseImprovementCost * curStars * numItemsToFuse;
			return improvementCost;
		}

		public void SetSublevel( int sublevel )
		{
			if ( sublevel <= 0 )
				sublevel = 1;

			//Can't use GetXPRequiredForNextSubLevel, because that only calculates the cost given our current sublevel
			//The system that is doing this is building up xp from the beginning, so it needs the total until the sublevel
			int maxXpLevel = this.XPToMaxLevel;
			// Maps sublevel 1..max linearly onto 0..XPToMaxLevel. With maxLevel 5, sublevel 3 and
			// max xp 200, the ratio is 2/4 = 0.5, which gives 100 xp; sublevel 1 gives 0.
			int maxLevel = 1;
			maxLevel = this.GetMaxSubLevel();
			// When the card has a single sublevel, the ratio stays One and the card gets full xp.
			FixedPointNumber adjustedXP = FixedPointNumber.One;
			if ( maxLevel > 1 )
			{
				var curLvl = FixedPointNumber.Create( sublevel - 1 );
				var maxLvl = FixedPointNumber.Create( maxLevel - 1 );
				adjustedXP = curLvl.DivideCeil( maxLvl );
			}

			//xpRatio could be over 1 if our sublevel is too high.
			adjustedXP = FixedPointNumber.Min( FixedPointNumber.One, adjustedXP );

			// SetXP then derives the sublevel back from the curve, so the result depends on the
			// curve's step sizes and not only on the requested number.
			this.SetXP( FixedPointNumber.CeilToInt( adjustedXP * FixedPointNumber.Create( maxXpLevel ) ) );
		}

		public void SetXP( int xp )
		{
			this.mXp = xp;

			// Keeps the reference's sublevel in step with xp; changing mXp directly skips this.
			this.CardReference.Sublevel = this.GetSublevel();
		}

		public int GetSublevel()
		{
			IProtoAssociatedWithCard ownedProto = this.GetAssociatedProto() as IProtoAssociatedWithCard;
			if ( ownedProto != null && ownedProto.XPCurve != null )
			{
				return GetSublevel( ownedProto.XPCurve, this.Xp );
			}

			// A card without a curve counts as already at its maximum sublevel.
			return GetMaxSubLevel();
		}

		public static int GetSublevel( ProtoCurve curve, int xp )
		{
			int nextLevelXP = 0;
			// Walks cumulative thresholds. For curve [10, 20, 30] and xp 25, the thresholds are 10
			// and then 30, so it returns 2; xp of 60 or more returns 4, one past the step count.
			for ( int i = 0; i < curve.Values.Count; ++i )
			{
				nextLevelXP += curve.GetCurveValueAt( i ).ToInt();
				if ( xp < nextLevelXP )
				{
					return i + 1;
				}
			}
			return curve.Values.Count + 1;
		}

		//this function likely only works for cards at this point
		public int GetMaxSubLevel()
		{
			// Tried in order: unit, then spell, then the global star level; -1 if none of these is
			// found.
			ProtoUnit unit = this.GetAssociatedProtoUnit();
			if ( unit != null )
			{
				return unit.MaxSubLevel;
			}

			ProtoSpell spell = this.GetAssociatedProtoSpell();
			if ( spell != null )
			{
				return spell.MaxSubLevel;
			}

			ProtoStarLevel star = RTSData.ProtoGlobals.GetStarLevel( this.Stars );
			if ( star == null )
			{
				return -1;
			}

			return star.MaxSublevel;
		}

		public void SetStar( int star, RTSBuilderSim builder = null )
		{
			if ( star > this.Stars )
			{
				// Raising stars discards all accumulated xp, because sublevel progress restarts at
				// the new star level.
				this.mXp = 0;
			}

			if ( star > this.Proto.MaxStars && this.Proto.UpgradeToId.IsNotNull )
			{
				ProtoCard nextProto = this.Proto.UpgradeToId.Proto as ProtoCard;
				// Going past MaxStars turns the card into its upgrade card at that card's MinStars
				// and sublevel 1; without an upgrade it is clamped to MaxStars.
				this.CardReference = new RuntimeCardReference( this.Proto.UpgradeToId, nextProto.MinStars, 1 );
				star = nextProto.MinStars;
			}
			else if ( star > this.Proto.MaxStars )
			{
				star = this.Proto.MaxStars;
			}

			this.Stars = star;
			// The sublevel is recomputed from xp, which is 0 here if the stars went up.
			this.CardReference.Sublevel = this.GetSublevel();

			if ( builder != null && mAssociatedInstanceId >= 0 )
			{
				RTSBuilderObject building = builder.InstanceTable.GetBuildingByInstanceID( this.mAssociatedInstanceId );
				// Walls share card data, so every building of the "wall" family in the builder is
				// refreshed, not only the linked one.
				if ( building.IsWall )
				{
					var wallsInSim = builder.GetBuildingsWithFamily( "wall" );
					for ( int i = 0; i < wallsInSim.Count; i++ )
					{
						wallsInSim [ i ].SetRuntimeCardData( this.Proto, this.GetAssociatedProto(), star, GetSublevel() );
					}
				}
				else
				{
					building.SetRuntimeCardData( this.Proto, this.GetAssociatedProto(), star, GetSublevel() );
				}
			}
		}

		public void RepairCard()
		{
			this.Durability = this.Proto.BaseDurability;
		}

		public void AddXp( RTSBuilderSim sim, int xpToAdd )
		{
			int maxXp = this.XPToMaxLevel;

			if ( this.mXp + xpToAdd > maxXp )
			{
				// Clamps the total to XPToMaxLevel: with max 60, current 50 and 20 to add, only 10
				// is added.
				xpToAdd = maxXp - this.mXp;
			}

			int currentSubLevel = GetSublevel();
			this.mXp += xpToAdd;
			int newSubLevel = GetSublevel();
			// The linked building is refreshed only when a sublevel boundary is crossed and the
			// card is socketed.
			if ( newSubLevel > currentSubLevel && this.mAssociatedInstanceId >= 0 )
			{
				RTSBuilderObject building = sim.InstanceTable.GetBuildingByInstanceID( this.mAssociatedInstanceId );
				if ( building != null )
					building.SetRuntimeCardData( this.Proto, this.GetAssociatedProto(), this.Stars, GetSublevel() );
			}

			this.CardReference.Sublevel = newSubLevel;
		}

		public bool IsMaxLevel()
		{
			return this.GetSublevel() >= this.GetMaxSubLevel();
		}

		public bool IsMaxStars()
		{
			return this.Stars >= this.Proto.MaxStars;
		}

		public float GetCurrentXPPercent()
		{
			return (float)GetCurrentXP() / GetNextLevelXP();
		}

		public int GetCurrentXP()
		{
			// Xp earned within the current sublevel, found by subtracting the cumulative
			// requirement of the previous sublevels.
			return this.Xp - ( this.GetSublevel() > 1 ? this.Proto.GetXPRequiredForNextSublevelCumulative( this.Stars, this.GetSublevel() - 1 ) : 0 );
		}

		public int GetNextLevelXP()
		{
			// Width of the current sublevel on its own; it is the divisor for GetCurrentXPPercent.
			return this.Proto.GetXPRequiredForNextSublevelNonCumulative( this.Stars, this.GetSublevel() );
		}

		public ProtoBase GetAssociatedProto()
		{
			return this.Proto.GetProtoForLvl( this.Stars );
		}

		public ProtoBuilding GetAssociatedProtoBuilding()
		{
			if ( !this.Proto.IsBuildingCard )
				return null;

			return this.Proto.TryGetBuildingForLevel( Stars );
		}

		public ProtoEconomicBoost GetAssociatedProtoBoost()
		{
			if ( !this.Proto.IsBoostCard )
				return null;

			return this.Proto.TryGetBoostForLevel( Stars );
		}

		public ProtoUnit GetAssociatedProtoUnit()
		{
			if ( !this.Proto.IsUnitCard && !this.Proto.IsBuildingCard )
				return null;

			return this.Proto.TryGetUnitForLevel( this.Stars );
		}

		public ProtoAbility GetAssociatedProtoAbility()
		{
			return this.Proto.TryGetAbilityForLevel( Stars );
		}

		public ProtoSpell GetAssociatedProtoSpell()
		{
			if ( !this.Proto.IsSpellCard )
				return null;

			return this.Proto.TryGetSpellForLevel( this.Stars );
		}

		public ProtoBase GetAssociatedProtoForPrevLevel()
		{
			return this.Proto.GetProtoForLvl( this.Stars - 1 );
		}

		public bool IsUpgradable( RTSBuilderSim sim )
		{
			var ownedProto = this.Proto.EffectProto as IProtoAssociatedWithCard;
			if ( ownedProto == null ) return false;

			return ownedProto.UpgradeToId.IsNotNull;
		}

		public void Upgrade( RTSBuilderSim sim, int trainingBuilding = -1, bool ignoreBuildReqs = false )
		{
			RTSBuilderEvents.SimEventCodexChanged( sim );

			// A socketed card upgrades through its building: resources are collected, any running
			// task is removed, and an upgrade task due at sim.Now is queued. An unsocketed card
			// just gains a star.
			if ( mAssociatedInstanceId != -1 )
			{
				RTSBuilderObject obj = sim.InstanceTable.GetBuildingByInstanceID( mAssociatedInstanceId );
				if ( obj == null )
				{
					Console.WriteLine( string.Format( "RTSCardInstanceData.Upgrade: building can't be found: {0}", this.mAssociatedInstanceId ) );
				}
				else
				{
					ProtoId upgradeToId = obj.ProtoBuilding.UpgradeToId;
					// When the building proto has no next step, it falls back to the upgrade
					// card's associated proto at that card's MinStars.
					if ( upgradeToId.IsNull && this.Proto.UpgradeToId.IsNotNull )
					{
						ProtoCard nextUpgrade = (ProtoCard)this.Proto.UpgradeToId.Proto;
						upgradeToId = nextUpgrade.GetProtoForLvl( nextUpgrade.MinStars ).Id;
					}

					if ( upgradeToId.IsNotNull )
					{
						if ( obj.CanCollectResource( false ) )
						{
							obj.CollectResource();
						}

						if ( obj.TaskCommand != null )
						{
							sim.RemoveCommand( obj.TaskCommand );
						}

						RTSBuildingTaskCommand cmd = obj.CreateBuildingTaskCommand( RTSBuildingTask.UpgradingBuilding, upgradeToId );
						if ( cmd != null )
						{
							cmd.CompletionTime = sim.Now;
							sim.QueueCommand( cmd );
						}

						// Caps are recomputed right away, and a temple also updates god powers
						// from the target building proto.
						sim.UpdateResourceCaps();
						if ( obj.ProtoBuilding.Family.Contains( "temple" ) )
						{
							sim.UpdateGodPowersFromTemple( (ProtoBuilding)upgradeToId.Proto );
						}
					}
				}

				RTSBuilderEvents.SimEventSocketedCardChanged( sim, this.mInventoryIdx, this.mAssociatedInstanceId );
			}
			else
			{
				SetStar( Stars + 1, sim );
			}

			RTSBuilderEvents.SimEventCardUpgraded( sim, this.mInventoryIdx, trainingBuilding );
		}

		private const UInt16 cVersion = 3;
		public void Save( SerializationTypeRegistry registry, System.IO.BinaryWriter writer )
		{
			// Field order here must match Load exactly; the version is written first so Load can
			// branch on it.
			writer.Write( cVersion );
			writer.Write7BitEncodedInt32( mInventoryIdx );
			writer.Write7BitEncodedInt32( mXp );
			writer.Write7BitEncodedInt32( mAssociatedInstanceId );
			writer.Write7BitEncodedInt32( Durability );
			writer.Write( Favorited );
			writer.Write( Unfusable );
			writer.Write( CardReference );
		}

		public void Load( SerializationTypeRegistry registry, System.IO.BinaryReader reader )
		{
			UInt16 version = reader.ReadVersion( cVersion, null );
			mInventoryIdx = reader.Read7BitEncodedInt32();
			mXp = reader.Read7BitEncodedInt32();
			mAssociatedInstanceId = reader.Read7BitEncodedInt32();
			Durability = reader.Read7BitEncodedInt32();
			Favorited = reader.ReadBoolean();
			this.Unfusable = reader.ReadBoolean();
			this.CardReference = reader.Read<RuntimeCardReference>( default( RuntimeCardReference ) );

			//this was only in version2, new version2s we don't prevent
			if (version == 2)
				reader.ReadPositiveInt32List( null );
		}

		public void PostDeserialize( RTSSimulation sim )
		{
		}
    }
}
