/*
 * Describes one card definition read from binary data, and finds the building, unit, spell,
 * ability or boost it stands for at a given level. The card's kind comes from TagBits, where each
 * Tags value is a bit index tested by the Is... properties. Every per-level lookup starts from the
 * first entry of mEffects and walks the UpgradeToId chain in GetProtoForLvl, then casts the result
 * to the type the tags imply. Load fills the fields in a fixed binary order, so a card must be
 * loaded before any lookup is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {

	[ProtoDataCategoryName("cards")]
	public sealed partial class ProtoCard : ProtoBase {
		
		public const int cMaxCardLevel = 25; // This is just out of convenience	
		/// <summary>
		/// EffectProto reads only the first entry of mEffects.
		/// </summary>
		public const int	cMaxEffects		= 1;
	
		public ProtoId							UxId;
		public int									PlayerLevelUnlockedAt	= -1;
		public int									PromotionLevel				= 1;
		public int									MaxStars;
		public int									MinStars;
		public bool								CanSell		= true;
		public List<ProtoId>			mScenariosFoundIn	= new List<ProtoId>();
		public ProtoId							BaseCardId;
		public ProtoId							UpgradeToId;
		public ProtoId							PromoteResource;
		public int									PromoteCost;
		public int									mXPValue;
        public BitVector32 TagBits;
		public bool								IsPinnedGodCard;
		public ProtoId							Category;
		public ProtoId							Rarity;
		public ProtoId							UseLimit;
		public List<ProtoId>			Skills					= new List<ProtoId>();
		public List<ProtoCardEffect>	mEffects				= new List<ProtoCardEffect>();
		/// <summary>
		/// An empty value means the card is tied to no god, which is exactly what IsGodExclusive
		/// tests.
		/// </summary>
		private string							mGodExclusiveTo			= String.Empty;
		public int									BaseDurability;
		public bool								IsDisposable;
		public int									DeployLimit				= -1;
		public bool								InvokeOnClick;
		public bool 							IsStarUpMaterial;
		public ProtoCard						CardWhichUnlocksThisCard=null;

		public static TagsComparerImpl TagsComparer { get { return TagsComparerImpl.sInstance; } }

		/// <summary>
		/// Each member's value is also a bit index into TagBits, so inserting or reordering members
		/// changes which bit every Is... property tests. Invalid and cMaxCount are not real tags,
		/// and GetProtoCardDefiningTag returns cMaxCount to mean "none".
		/// </summary>
		public enum Tags {
			Invalid = -1,
			building,
			unit,
			spell,
			material,
			myth,
			boost,
			xp,
			flare,
			fake,
			collectible,
			god,
			skin,
			fill,
			cMaxCount
		}

		/// <summary>
		/// Looks up the global entry for this star count and returns its upgrade cost, or 0 when no
		/// entry exists.
		/// </summary>
		public static int StarUpCost(int star) { 
			ProtoStarLevel level = RTSData.ProtoGlobals.GetStarLevel(star);
			return level != null ? level.UpgradeCost : 0;
		}

		/// <summary>
		/// Compares tags by their underlying integer value, and one shared instance is handed out
		/// through TagsComparer.
		/// </summary>
		public sealed class TagsComparerImpl : IComparer<Tags>,IEqualityComparer<Tags> {
			public TagsComparerImpl() { }
			public int Compare(Tags x,Tags y) { return (int) x - (int) y; }
			public bool Equals(Tags x,Tags y) { return x == y; }
			public int GetHashCode(Tags obj) { return ((uint) obj).GetHashCode(); }
			public static readonly TagsComparerImpl sInstance = new TagsComparerImpl();
		}
		// =====================================================================
		// Helpers ===============================================================
		// =====================================================================
		public bool IsGodExclusive { get { return !String.IsNullOrEmpty(mGodExclusiveTo); } }
		public string GodExclusiveTo { get { return mGodExclusiveTo; } }
		public bool IsMaterial { get { return TagBits[(byte)Tags.material]; } }
		public bool IsBuildingCard { get { return TagBits[(byte)Tags.building]; } }
		/// <summary>
		/// The unit and spell tags combine into three kinds: unit alone is an old unit card, unit
		/// plus spell is a unit card, and spell alone is a spell card, so a card with both tags
		/// never counts as a spell card.
		/// </summary>
		public bool IsOldUnitCard { get { return TagBits[(byte)Tags.unit] && !TagBits[(byte)Tags.spell]; } }
		public bool IsUnitCard { get { return TagBits[(byte)Tags.unit] && TagBits[(byte)Tags.spell]; } }
		public bool IsSpellCard { get { return TagBits[(byte)Tags.spell] && !TagBits[(byte)Tags.unit]; } }
		public bool IsBoostCard { get { return TagBits[(byte)Tags.boost]; } }
		public bool IsFakeCard { get { return TagBits[(byte)Tags.fake]; } }
		public bool IsFlareCard { get { return TagBits[(byte)Tags.flare]; } }

		/// <summary>
		/// Returns 0 when the index is past the end of Skills or the referenced proto is not a
		/// ProtoSkill; otherwise the skill maps the star count to a level.
		/// </summary>
		public int GetSkillLevel(int skill, int stars)
		{
			if (Skills.Count <= skill)
			{
				return 0;
			}

			ProtoSkill protoSkill = Skills[skill].Proto as ProtoSkill;
			if (protoSkill == null)
			{
				return 0;
			}
			
			return protoSkill.GetSkillLevel(stars);
		}
		public bool IsXpCard { get { return TagBits[(byte)Tags.xp]; } }
		/// <summary>
		/// Checks run in priority order: a disposable card is "consumable" whatever its tags, and
		/// unit and spell cards are "attack". A building card is judged by its level-1 building: a
		/// wall or a unit tagged Defense gives "defense", any other unit gives "econ". A building
		/// whose proto or unit can't be resolved falls through to "other".
		/// </summary>
		public string GetCardType() 
		{
			if (IsDisposable)
			{
				return "consumable";
			}
			if (IsUnitCard || IsSpellCard)
			{
				return "attack";
			}
			if (IsBuildingCard)
			{
				ProtoBuilding building = TryGetBuildingForLevel(1);
				if (building != null)
				{
					if (building.IsWall)
					{
						return "defense";
					}

					var unit = building.UnitProtoId.Proto as ProtoUnit;
					if (unit != null)
					{
						if (unit.Tags[ProtoUnitTag.Defense])
							return "defense";
						return "econ";
					}
				}
			}

			return "other";
		}


		public ProtoBase EffectProto
		{
			get
			{
				if (mEffects != null && mEffects.Count > 0)
				{
					ProtoCardEffect cardEffect = mEffects[0];
					ProtoBase proto = cardEffect.ProtoId.Proto;
					return proto;
				}
				return null;
			}
		}

		/// <summary>
		/// Level 1 returns the effect proto itself, and each further level follows one UpgradeToId
		/// link, stopping at the first null link. With chain A to B and B's link null, level 3
		/// steps once to B, breaks and returns B; level 0 or below returns A. Returns null when
		/// there is no effect or the effect proto does not implement IProtoAssociatedWithCard.
		/// </summary>
		public ProtoBase GetProtoForLvl(int level)
		{
			ProtoBase proto = EffectProto;
			if (proto == null) return null;

			IProtoAssociatedWithCard p = proto as IProtoAssociatedWithCard;
			if (p == null) return null;

			for (int i = 1; i < level; i++)
			{
				if (p.UpgradeToId.IsNull) { break; }
				p = (IProtoAssociatedWithCard)p.UpgradeToId.Proto;
			}
			return (ProtoBase)p;
		}

		public ProtoBuilding TryGetBuildingForLevel(int level)
		{
			if (IsBuildingCard)
			{
				return (ProtoBuilding)GetProtoForLvl(level);
			}
			return null;
		}

		/// <summary>
		/// With isMaxLevel set and a max-level UX defined on the building, that UX wins; otherwise
		/// the regular UxId applies.
		/// </summary>
		public ProtoBuildingUx TryGetBuildingUxForLevel(int level, bool isMaxLevel)
		{
			var building = TryGetBuildingForLevel(level);
			if (building == null) { return null; }

			if (isMaxLevel)
			{
				if (building.UxIdForMaxLevel.IsNotNull)
				{
					return (ProtoBuildingUx)building.UxIdForMaxLevel.Proto;
				}
			}
			return (ProtoBuildingUx)building.UxId.Proto;
		}

		/// <summary>
		/// Old unit cards and unit cards return the level proto itself. A building card returns the
		/// unit its building refers to, or null if that reference is not a ProtoUnit.
		/// </summary>
		public ProtoUnit TryGetUnitForLevel(int level)
		{
			if (IsOldUnitCard)
			{
				return (ProtoUnit)GetProtoForLvl(level);
			}
			else if (IsUnitCard)
			{
				ProtoBase proto = GetProtoForLvl(level);
				ProtoUnit unit = (ProtoUnit)proto;
				return unit;
			}
			else if (IsBuildingCard)
			{
				ProtoBase proto = GetProtoForLvl(level);
				ProtoBuilding building = (ProtoBuilding)proto;
				ProtoUnit unit = building.UnitProtoId.Proto as ProtoUnit;
				return unit;
			}

			return null;
		}

		public ProtoUnitUx TryGetUnitUxForLevel(int level, bool isMaxLevel)
		{
			var unit = TryGetUnitForLevel(level);
			if (unit == null) { return null; }

			if (isMaxLevel)
			{
				if (unit.UxIdForMaxLevel.IsNotNull)
				{
					return (ProtoUnitUx)unit.UxIdForMaxLevel.Proto;
				}
			}
			return (ProtoUnitUx)unit.UxId.Proto;
		}

		/// <summary>
		/// Checks no tags: a unit proto gives its summon ability, a spell proto its ability, and
		/// anything else gives null.
		/// </summary>
		public ProtoAbility TryGetAbilityForLevel(int level)
		{
			ProtoBase proto = GetProtoForLvl(level);

			ProtoUnit unit = proto as ProtoUnit;
			if (unit != null)
			{
				return unit.SummonAbility;
			}

			ProtoSpell spell = proto as ProtoSpell;
			if (spell == null || spell.Ability == null)
			{
				return null;
			}

			return spell.Ability;

		}

		public ProtoAbilityUx TryGetAbilityUxForLevel(int level)
		{
			ProtoAbility ability = TryGetAbilityForLevel(level);
			if (ability == null) { return null; }

			return (ProtoAbilityUx)ability.UxId.Proto;
		}

		public ProtoSpell TryGetSpellForLevel(int level)
		{
			if (IsSpellCard)
			{
				ProtoBase proto = GetProtoForLvl(level);
				return (ProtoSpell)proto;
			}

			return null;
		}

		/// <summary>
		/// A spell card's level proto may be a unit with a summon ability, and then that ability's
		/// UX is returned; otherwise the proto is treated as a spell and its ability UX is used.
		/// </summary>
		public ProtoAbilityUx TryGetSpellUxForLevel(int level)
		{
			if (IsSpellCard)
			{
				ProtoBase proto = GetProtoForLvl(level);
				ProtoUnit unit = proto as ProtoUnit;
				if (unit != null && unit.SummonAbility != null)
				{
					return (ProtoAbilityUx)unit.SummonAbility.UxId.Proto;
				}
				else
				{
					ProtoSpell spell = (ProtoSpell)proto;
					if (spell != null)
					{
						return spell.AbilityUx;
					}

				}
			}
		
			return null;
		}

		public ProtoEconomicBoost TryGetBoostForLevel(int level)
		{
			// Needs the boost tag and a TagBits cardinality of exactly 1, so a boost card that
			// also carries another tag returns null.
			if (IsBoostCard && TagBits.Cardinality == 1)
			{
				ProtoBase proto = GetProtoForLvl(level);
				return (ProtoEconomicBoost)proto;
			}
			return null;
        }
        
		/// <summary>
		/// Tags are checked in the order building, unit, spell, xp, so a card with several of them
		/// returns the first one set.
		/// </summary>
		public ProtoCard.Tags GetProtoCardDefiningTag()
		{
			if (TagBits[(byte)Tags.building])
			{
				return Tags.building;
			}
			if (TagBits[(byte)Tags.unit])
			{
				return Tags.unit;
			}
			if (TagBits[(byte)Tags.spell])
			{
				return Tags.spell;
			}
			if (TagBits[(byte)Tags.xp])
			{
				return Tags.xp;
			}
			return ProtoCard.Tags.cMaxCount;
		}

	    /// <summary>
        /// Returns the amount of xp needed to get to the next level.  Max level should return 0.
        /// </summary>
        /// <param name="stars"></param>
        /// <param name="currentLevel"></param>
        /// <returns></returns>
		public int GetXPRequiredForNextSublevelNonCumulative(int stars, int currentLevel)
		{
			// The star count picks the proto in the upgrade chain whose XP curve applies, and the
			// entry at currentLevel - 1 is the cost of the next step. For a four-value curve,
			// currentLevel 2 reads entry 1, and currentLevel 4 or more returns 0.
			ProtoCurve xpCurve = (GetProtoForLvl(stars) as IProtoAssociatedWithCard).XPCurve;
			if (currentLevel >= xpCurve.Values.Count) { return 0; }
			return xpCurve.GetCurveValueAt(currentLevel - 1).ToInt();
		}

		/// <summary>
		/// Adds the curve entries at indices 0 through curLevel - 1, skipping indices past the
		/// curve's end. With values 10, 20 and 30, curLevel 2 gives 30 and curLevel 5 gives 60.
		/// </summary>
		public int GetXPRequiredForNextSublevelCumulative(int stars, int curLevel)
		{
			IProtoAssociatedWithCard protoProvider = (IProtoAssociatedWithCard)GetProtoForLvl(stars);

			// Get current xp
			FixedPointNumber curXP = FixedPointNumber.Zero;
			for (int levelIndex = 0; levelIndex < curLevel; levelIndex++)
			{
				if (protoProvider.XPCurve.Values.Count > levelIndex)
				{
					curXP += protoProvider.XPCurve.GetCurveValueAt(levelIndex);
				}
			}
			return curXP.ToInt();
		}

		/// <summary>
		/// Reads must follow the exact order the binary was written in, which differs from
		/// declaration order; adding, removing or moving one read shifts every field after it.
		/// </summary>
		public override void Load(BinaryReader reader) {

			base.Load(reader);
			UxId = reader.Read<ProtoId>();
			MaxStars = reader.ReadPositiveInt32();
			MinStars = reader.ReadPositiveInt32();
			CanSell = reader.ReadBoolean();   
			mXPValue = reader.Read7BitEncodedInt32();
			
            TagBits = reader.Read<BitVector32>();

			mEffects = reader.ReadList<ProtoCardEffect>();
			mScenariosFoundIn = reader.ReadList<ProtoId>();
			mGodExclusiveTo = reader.ReadString ();
            IsPinnedGodCard = reader.ReadBoolean();

			PlayerLevelUnlockedAt = reader.Read7BitEncodedInt32();

			BaseDurability = reader.Read7BitEncodedInt32();

			IsDisposable = reader.ReadBoolean();

			InvokeOnClick = reader.ReadBoolean();
            
			Category = reader.Read<ProtoId>();
			UseLimit = reader.Read<ProtoId>();
			DeployLimit = reader.Read7BitEncodedInt32();
            Skills = reader.ReadList<ProtoId>();
            Rarity = reader.Read<ProtoId>();
        
            // The unlocking card is read through ReadProtoRef straight into a ProtoCard field,
            // unlike the other references, which are kept as ProtoIds.
            reader.ReadProtoRef<ProtoCard>(out CardWhichUnlocksThisCard);

			IsStarUpMaterial = reader.ReadBoolean();

			BaseCardId = reader.Read<ProtoId>();
			UpgradeToId = reader.Read<ProtoId>();
			PromoteCost = reader.Read7BitEncodedInt32();
			PromoteResource = reader.Read<ProtoId>();
		}

		public ProtoCardUX ProtoUx
		{
			get { return (ProtoCardUX)UxId.Proto; }
		}
	}
}
