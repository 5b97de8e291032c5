/*
 * Tracks stat changes applied to one unit on top of its card's base stats. Each added modifier
 * gets an integer token. mTokenToModifier keeps the modifiers by token, mStackedModifierLookup
 * keeps the resulting value per stat, and mModifiedStats marks which stats have an entry there.
 * Adding folds one modifier into the current value, while removing or changing one rebuilds that
 * stat from its base by reapplying its remaining modifiers. Reads return the base value for
 * untouched stats and otherwise the stacked value clamped to the card's limits.
 */
namespace EVVONEX.PELMEVEL.RTS
{
	using System.Collections.Generic;
	using EVVONEX;
	using Core.Collections;
	using Core.Math;
	using Core.Time;
	using ProtoData;

	
	/// <summary>
	/// A modifier for a unit's stats.
	/// Used in <see cref="UnitStatModifiers"/>.
	/// </summary>
	public struct UnitStatModifier
	{
		public UnitStatType StatType;
		public EffectRelativityType Relativity;
		public FixedPointNumber Value;

		public UnitStatModifier(UnitStatType type, FixedPointNumber value,
			EffectRelativityType relativity = EffectRelativityType.Absolute)
		{
			this.StatType = type;
			this.Relativity = relativity;
			this.Value = value;
		}

		public static TypeComparerImpl TypeComparer { get { return TypeComparerImpl.sInstance; } }

		public sealed class TypeComparerImpl : IComparer<UnitStatType>, IEqualityComparer<UnitStatType>
		{
			public static readonly TypeComparerImpl sInstance = new TypeComparerImpl();
			public TypeComparerImpl() { }
			/// <summary>
			/// Orders stat types by their byte value. The difference fits in an int, ranging from
			/// -255 to 255.
			/// </summary>
			public int Compare(UnitStatType x, UnitStatType y)
			{
				return (byte)x - (byte)y;
			}
			public bool Equals(UnitStatType x, UnitStatType y)
			{
				return x == y;
			}
			/// <summary>
			/// Hashes the byte value, consistent with Equals.
			/// </summary>
			public int GetHashCode(UnitStatType obj)
			{
				return ((byte)obj).GetHashCode();
			}
		}
	}

	/// <summary>
	/// An object that modifies the stats of a unit.
	/// </summary>
	public sealed class UnitStatModifiers
	{
		/// <summary>
		/// An reference to the unit card this modifier is bound to.
		/// Used in getting unit level-scaled stats.
		/// </summary>
		public readonly TeamCardCachedValues UnitCardCachedValues;

		int mNextTokenId;
		BitVector32 mModifiedStats;
		Dictionary<int, UnitStatModifier> mTokenToModifier;
		/// <summary>
		/// Holds one raw, unclamped entry per stat whose bit is set in mModifiedStats.
		/// LookupStackedModifier clamps on read.
		/// </summary>
		Dictionary<UnitStatType, FixedPointNumber> mStackedModifierLookup;

		public UnitStatModifiers(TeamCardCachedValues unitCardCachedValues)
		{
			UnitCardCachedValues = unitCardCachedValues;
			this.mNextTokenId = 0;
			this.mTokenToModifier = new Dictionary<int, UnitStatModifier>();
			// The initial capacity of 6 matches the six stat types GetBaseValue handles.
			this.mStackedModifierLookup = new Dictionary<UnitStatType, FixedPointNumber>(
				6, UnitStatModifier.TypeComparer);
			
			CopyOnWrite = false;
		}

		/// <summary>
		/// Builds its own dictionaries from the other's contents and carries over the token
		/// counter, so tokens issued by the source also work on the copy.
		/// </summary>
		public UnitStatModifiers(UnitStatModifiers other)
		{
			UnitCardCachedValues = other.UnitCardCachedValues;
			this.mNextTokenId = other.mNextTokenId;
			CopyOnWrite = other.CopyOnWrite;
			CopyModData(other);
		}
		
		public bool CopyOnWrite { get; set; }
		internal bool IsCopy { get; private set; }
		
		public BitVector32 ModifiedStats { get { return mModifiedStats; } }
		public Dictionary<UnitStatType, FixedPointNumber>.Enumerator ActiveModifiers { get { return mStackedModifierLookup.GetEnumerator(); } }


		void CopyModData(UnitStatModifiers other)
		{
			mModifiedStats = other.mModifiedStats;
			mTokenToModifier = new Dictionary<int, UnitStatModifier>(other.mTokenToModifier);
			mStackedModifierLookup = new Dictionary<UnitStatType, FixedPointNumber>(other.mStackedModifierLookup, UnitStatModifier.TypeComparer);
		}
		public UnitStatModifiers Clone()
		{
			return new UnitStatModifiers(this);
		}
		
		/// <summary>
		/// Every mutator calls this before changing anything. With CopyOnWrite set, it first
		/// replaces all the data with fresh copies of itself, then clears the flag and marks the
		/// instance as a copy.
		/// </summary>
		void PrepareForChange() {
			if (CopyOnWrite)
			{
				CopyModData(this);
				CopyOnWrite = false;
				IsCopy = true;
			}
		}

		private FixedPointNumber LookupStackedModifier(UnitStatType stat)
		{
			FixedPointNumber minThreshold;
			FixedPointNumber maxThreshold;
			bool hasThresholds = this.UnitCardCachedValues.UnitValues.GetUnitStatModLimits(
				stat, out minThreshold, out maxThreshold);
			// The dictionary indexer throws for a stat with no entry, so callers check
			// mModifiedStats first. For example, a raw value of 2.5 with limits 0 and 2 reads as
			// 2.
			FixedPointNumber rawModifier = mStackedModifierLookup[stat];
			if (hasThresholds)
			{
				return FixedPointNumber.Clamp(rawModifier, minThreshold, maxThreshold);
			}
			else
			{
				return rawModifier;
			}
		}

		private bool AddModifierToStack(UnitStatModifier mod)
		{
			FixedPointNumber baseVal = GetBaseValue(UnitCardCachedValues, mod.StatType);
			FixedPointNumber curVal = baseVal;
			if (this.mModifiedStats[(int)mod.StatType])
			{
				// The current value is read clamped, so an added modifier builds on what GetValue
				// would report, not on the raw stored figure.
				curVal = this.GetCurrentValue(mod.StatType);
			}
			FixedPointNumber newVal = mod.Relativity.CalculateAmount(mod.Value, baseVal, curVal);
			// A negative result is rejected for stats that disallow it. Nothing is then stored,
			// and AddModifier returns -1 without issuing a token.
			if (newVal < FixedPointNumber.Zero && !mod.StatType.AllowsNegativeAmounts())
			{
				// Disallowed negative value
				return false;
			}
			this.mModifiedStats[(int)mod.StatType] = true;
			this.mStackedModifierLookup[mod.StatType] = newVal;
			return true;
		}

		private int RecalculateStackedModifiers(UnitStatType modifiedStat, FixedPointNumber baseVal, FixedPointNumber currentVal)
		{
			int appliedModifierCount = 0;
			// Modifiers of this stat are reapplied in the dictionary's enumeration order, starting
			// from the given current value.
			foreach (var modifierKeyValue in this.mTokenToModifier)
			{
				UnitStatModifier modifier = modifierKeyValue.Value;
				if (modifier.StatType != modifiedStat)
				{
					continue;
				}
				currentVal = modifier.Relativity.CalculateAmount(modifier.Value, baseVal, currentVal);
				++appliedModifierCount;
			}
			// With no modifier left for the stat, its bit and entry are removed, so reads fall
			// back to the base value.
			if (appliedModifierCount == 0)
			{
				if (!this.mModifiedStats[(int)modifiedStat])
				{
					// No modifier applied anyways..
					return appliedModifierCount;
				}
				// No modifier of this type is applied, use base value
				this.mModifiedStats[(int)modifiedStat] = false;
				this.mStackedModifierLookup.Remove(modifiedStat);
			}
			else
			{
				this.mModifiedStats[(int)modifiedStat] = true;
				this.mStackedModifierLookup[modifiedStat] = currentVal;
			}
			return appliedModifierCount;
		}

		private int RecalculateStackedModifiers(UnitStatType modifiedStat)
		{
			FixedPointNumber baseVal = GetBaseValue(UnitCardCachedValues, modifiedStat);
			return RecalculateStackedModifiers(modifiedStat, baseVal, baseVal);
		}

		/// <summary>
		/// Apply a unit stat modifier.
		/// </summary>
		/// <param name="modifier"></param>
		/// <returns>
		/// <b>-1</b> on failure; otherwise, a positive identifier token can be used with <see cref="RemoveModifier"/>
		/// to undo this modification.
		/// </returns>
		public int AddModifier(UnitStatModifier modifier)
		{
			PrepareForChange();
			
			bool didAdd = this.AddModifierToStack(modifier);
			if (!didAdd)
			{
				return -1;
			}
			int newId = this.mNextTokenId++; // Note postfix, starts at zero.
			this.mTokenToModifier.Add(newId, modifier);
			return newId;
		}
		
		/// <summary>
		/// Reverses the effect of the given modifier token.
		/// </summary>
		/// <param name="modifierToken">
		/// The modifier to remove.
		/// </param>
		/// <returns>
		/// <b>True</b> on successfully finding the modifier applied; otherwise, <b>false</b>.
		/// </returns>
		public bool RemoveModifier(int modifierToken)
		{
			UnitStatModifier curMod;
			// The lookup happens before PrepareForChange, so an unknown token asserts and returns
			// false without triggering a copy.
			bool settingFound = this.mTokenToModifier.TryGetValue(modifierToken, out curMod);
			if (!settingFound)
			{
				BFDebug.Assert("Tried to remove mod #{0} on a {1} when the mod wasn't defined", modifierToken, UnitCardCachedValues.Card.CardProto.Name);
				return false;
			}

			PrepareForChange();
			
			this.mTokenToModifier.Remove(modifierToken);
			this.RecalculateStackedModifiers(curMod.StatType);
			
			return true;
		}

		/// <summary>
		/// Change a modifier to a new type or modifier.
		/// </summary>
		/// <param name="modifierToken">
		/// The modifier to change.
		/// </param>
		/// <param name="newModifier"></param>
		/// <returns>
		/// <b>True</b> on successfully finding the modifier applied; otherwise, <b>false</b>.
		/// </returns>
		public bool ChangeModifier(int modifierToken, UnitStatModifier newModifier)
		{
			UnitStatModifier curMod;
			bool settingFound = this.mTokenToModifier.TryGetValue(modifierToken, out curMod);
			if (!settingFound)
			{
				BFDebug.Assert("Tried to change mod #{0} ({1}) on {2} when the mod wasn't defined",
					modifierToken, newModifier.StatType, UnitCardCachedValues.Card.CardProto.Name);
				return false;
			}
			// Only the value or relativity may change. A different stat type asserts and returns
			// false.
			if (curMod.StatType != newModifier.StatType)
			{
				BFDebug.Assert("currentModifier.StatType == newModifier.StatType: {0} != {1}", curMod.StatType, newModifier.StatType);
				return false; // We don't support changing mods to different types yet
			}
			
			PrepareForChange();

			// Replace modifier in-place
			this.mTokenToModifier[modifierToken] = newModifier;
			
			// The stat is rebuilt from its base value over all its remaining modifiers, now
			// including the replacement.
			this.RecalculateStackedModifiers(newModifier.StatType);

			return true;
		}
		
		/// <summary>
		/// ignoreCopyOnWrite skips PrepareForChange, so the current dictionaries are cleared in
		/// place even when CopyOnWrite is set.
		/// </summary>
		public void Clear(bool ignoreCopyOnWrite = false)
		{
			if (!ignoreCopyOnWrite)
			{
				PrepareForChange();
			}
			mModifiedStats.Clear();
			mTokenToModifier.Clear();
			mStackedModifierLookup.Clear();
		}

		/// <summary>
		/// A null obj asserts and returns NegativeOne. Otherwise an unmodified stat gives the base
		/// value and a modified one gives the clamped stacked value.
		/// </summary>
		public FixedPointNumber GetValue(RTSBattleObject obj, UnitStatType stat)
		{
			if (obj == null)
			{
				BFDebug.Assert("obj != null");
				return FixedPointNumber.NegativeOne;
			}
			if (!mModifiedStats[(int)stat])
			{
				return GetBaseValue(UnitCardCachedValues, stat);
			}
			return this.LookupStackedModifier(stat);
		}
		
		public static FixedPointNumber GetBaseValue(TeamCardCachedValues unitCardValues, UnitStatType stat)
		{
			if (unitCardValues == null)
			{
				BFDebug.Assert("unitCardValues != null");
				return FixedPointNumber.NegativeOne;
			}
			// Hitpoints start at the card's MaxHP, defense and speed mods at one, and the rest at
			// zero. An unknown stat asserts and returns NegativeOne.
			switch (stat)
			{
				case UnitStatType.Hitpoints:
					return unitCardValues.UnitValues.MaxHP;
				case UnitStatType.DefenseMod:
					return FixedPointNumber.One;
				case UnitStatType.SpeedMod:
					return FixedPointNumber.One;
				case UnitStatType.AttackMod:
					return FixedPointNumber.Zero;
				case UnitStatType.DamageOverTime:
					return FixedPointNumber.Zero;
				case UnitStatType.PoisonOverTime:
					return FixedPointNumber.Zero;
				default:
					BFDebug.Assert("Unreachable: {0}", stat);
					return FixedPointNumber.NegativeOne;
			}
		}

		/// <summary>
		/// Uses the same table as GetBaseValue, read from this instance's card values and without
		/// the null check. Modified stats return the clamped stacked value.
		/// </summary>
		public FixedPointNumber GetCurrentValue(UnitStatType stat)
		{
			if (this.mModifiedStats[(int)stat])
			{
				return this.LookupStackedModifier(stat);
			}
			switch (stat)
			{
				case UnitStatType.Hitpoints:
					return UnitCardCachedValues.UnitValues.MaxHP;
				case UnitStatType.DefenseMod:
					return FixedPointNumber.One;
				case UnitStatType.SpeedMod:
					return FixedPointNumber.One;
				case UnitStatType.AttackMod:
					return FixedPointNumber.Zero;
				case UnitStatType.DamageOverTime:
					return FixedPointNumber.Zero;
				case UnitStatType.PoisonOverTime:
					return FixedPointNumber.Zero;
				default:
					BFDebug.Assert("Unreachable: {0}", stat);
					return FixedPointNumber.NegativeOne;
			}
		}
	}
}
