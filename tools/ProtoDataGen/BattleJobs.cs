// The protos the battle jobs need (campaign battle, battle play, PvP, replays, avenge): the battle
// units' abilities. A unit card is played by casting its unit's summon ability (ProtoCard.
// TryGetAbilityForLevel -> ProtoUnit.SummonAbility), and a unit fights with the abilities of its
// AbilityIds (RTSBattleObject.InitializeAbilities); without them RTSAbility asserts
// "mProtoAbility != null" and nothing can be deployed. Each body mirrors its class's Load.
using System.Collections.Generic;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace ProtoDataGen
{
	public static partial class Content
	{
		const int cSummonManaCost = 2;

		/// <summary>The units (by ux name) that fight with their "_attack" ability and are played by their "_summon" one, read by WriteUnit.</summary>
		static readonly HashSet<string> sUnitAbilities = new HashSet<string>();

		static partial void DefineBattleJobs(ProtoFile f)
		{
			// The battle units of the file: a melee attack and a summon of a squad of three.
			foreach (string name in new[] { "hoplite", "archer" })
			{
				f.Add("ability_ux", name + "_attack", b => WriteAbilityUx(b, "Strike", "A spear thrust."));
				f.Add("ability_ux", name + "_summon", b => WriteAbilityUx(b, "Deploy", "Sends a squad to battle."));
				f.Add("abilities", name + "_attack", b => WriteAttackAbility(b, name + "_attack", name, 10));
				f.Add("abilities", name + "_summon", b => WriteSummonAbility(b, name + "_summon", name, 3, cSummonManaCost));
				sUnitAbilities.Add(name);
			}

			// The feed entries of a defence the attacker won (AttackRecordManager.ProcessDefense), and of
			// one avenged since (FeedElementViewDialog.ClickAvenge).
			f.Add("feedtypes", "AR_UnAvenged", b => WriteFeedType(b, "attack", "unavenged", "{defender_name} was defeated by {attacker_name}."));
			f.Add("feedtypes", "AR_Avenged", b => WriteFeedType(b, "attack", "avenged", "{defender_name} was avenged."));

			// The PvP loot of a star (WriteBattleChestTables): gold.
			AddGoldTable(f, "pvp_star_1", "gold", 25);
			AddGoldTable(f, "pvp_star_2", "gold", 50);
		}

		/// <summary>
		/// ProtoPlayerRank.Load's battle chest tables: GeneratedBattle.GeneratePvp rolls one per star
		/// condition of the attacked base, so a rank has one for each of the homeworld's two stars.
		/// </summary>
		static void WriteBattleChestTables(Body b)
		{
			b.Refs("random_tables/pvp_star_1", "random_tables/pvp_star_2");
		}

		/// <summary>
		/// ProtoFeedType.Load: shown to everyone, with its priority and type id (both id), local or a
		/// server entry, and the quest it is shown on if any.
		/// </summary>
		static void WriteFeedType(Body b, string category, string subCategory, string text, int id = 0, bool isLocal = false, string quest = null)
		{
			b.Str(category); b.Str(subCategory);
			b.Int(100); b.Int(1); // start score, decay rate
			b.Int(0); b.Int(id); b.Int(id); // visibility, priority, type id
			b.Str(text);
			b.Ref(null); // quest to activate upon click
			b.Bool(isLocal);
			b.Ref(quest); // show on quest
		}

		/// <summary>ProtoUnit.Load's AbilityIds list and SummonAbility reference for the unit of this ux name.</summary>
		static void WriteUnitAbilities(Body b, string ux)
		{
			if (sUnitAbilities.Contains(ux))
			{
				b.Refs("abilities/" + ux + "_attack");
				b.Ref("abilities/" + ux + "_summon");
			}
			else
			{
				b.Int(0); // abilities
				b.Ref(null); // summon ability
			}
		}

		/// <summary>
		/// ProtoMap.Load's star conditions (StarConditionData.Load: type, number, tags): a map gives a
		/// star for half the base destroyed and one for all of it (the attacker wins with a star,
		/// RTSBattleSim.OnGameOver); the homeworld too, as the base other players attack (PvP).
		/// </summary>
		static void WriteStarConditions(Body b)
		{
			int[] percents = new[] { 50, 100 };
			b.Int(percents.Length);
			foreach (int percent in percents)
			{
				b.Int((int)ProtoMap.StarConditionType.Destruction); b.Fixed(percent); b.Bits();
			}
		}

		/// <summary>ProtoUnit.Load's activation cost, the mana its card costs in battle (CachedAbilityValues): its summon's cost.</summary>
		static int UnitActivationCost(string ux)
		{
			return sUnitAbilities.Contains(ux) ? cSummonManaCost : 0;
		}

		/// <summary>ProtoAbilityUx.Load.</summary>
		static void WriteAbilityUx(Body b, string friendlyName, string description)
		{
			b.Id(null); b.Id(null); b.StrOrEmpty(""); // icon, socketed icon, 3D icon
			b.StrOrEmpty(friendlyName); b.StrOrEmpty(description);
			b.StrOrEmpty(""); b.StrOrEmpty(""); b.StrOrEmpty(""); // projectile fx, spell tower cast fx, spell tower projectile fx
			b.Strs(); // ground effects
			b.StrOrEmpty(""); // sound fx
			b.Strs(); b.Strs(); b.Strs(); // anim triggers, anim states, projectile launch points
			b.StrOrEmpty(""); b.StrOrEmpty(""); // buff fx, buff fx attach point
			b.Fixed(0); // projectile arc
			b.Int(0); // slot: none (ReadNoneOrPositiveInt32 reads value + 1)
			b.StrOrEmpty(""); b.StrOrEmpty(""); // damage trigger, DOT trigger
			b.Bool(false); b.Bool(false); b.Bool(false); // no projectile anim, projectile tracks target, ignore cooldown bar
		}

		/// <summary>The unit's attack: on attack, damage to one enemy in reach.</summary>
		static void WriteAttackAbility(Body b, string name, string unit, int damage)
		{
			WriteAbilityHead(b, name, 0, 1, 1, ProtoAbility.AbilityTrigger.OnAttack);
			b.Int(1); // effects
			WriteEffectHead(b, ProtoAbilityEffect.EffectType.Damage, name, 0, damage);
			b.Bool(false); b.Fixed(0); b.Int(1); b.Fixed(0); // damage falloff, cone dot product, hits, hit delay
			WriteAbilityTail(b, unit, damage);
		}

		/// <summary>The unit card's play: for the mana cost, a squad of the unit lands where the card is played.</summary>
		static void WriteSummonAbility(Body b, string name, string unit, int count, int manaCost)
		{
			WriteAbilityHead(b, name, manaCost, 0, -1, ProtoAbility.AbilityTrigger.Activate);
			b.Int(1); // effects
			WriteEffectHead(b, ProtoAbilityEffect.EffectType.Summon, name, 0, -1);
			b.Fixed(0); b.Bool(false); // unit delay, summon in gutter
			b.Bool(false); // no random table: the units by count follow
			b.Int(1); b.Ref("units/" + unit); b.Int(count);
			b.Int(-1); // waves allowed to spawn: all
			WriteAbilityTail(b, unit, 0);
		}

		/// <summary>ProtoAbility.Load up to the effects list.</summary>
		static void WriteAbilityHead(Body b, string name, int activationCost, int cooldown, int maxRange, ProtoAbility.AbilityTrigger trigger)
		{
			b.Bits(); // flags
			b.Int(1); // stars
			b.Int(activationCost);
			b.Int(1); // root effect: effect 0 (stored + 1)
			b.Bool(false); // chance: certain
			b.Fixed(cooldown); b.Fixed(0); b.Fixed(0); // cooldown, cast time, duration (instant)
			b.Fixed(0); b.Fixed(0); // projectile speed (instant hit), click range
			b.Fixed(0); b.Fixed(maxRange); // min and max range
			b.Bits(); b.Bits(); // user target and area restrictions
			b.Ref("ability_ux/" + name); b.Ref(null); b.Ref(null); b.Ref(null); // ux, ux at max level, upgrade to, xp curve
			b.Bits((int)RelationType.Enemy);
			b.Long(0); // used effect types
			b.Bits((int)trigger);
			b.Int(0); // sort order
		}

		/// <summary>ProtoAbilityEffect.Load (after the type) with no radius, duration or crit.</summary>
		static void WriteEffectHead(Body b, ProtoAbilityEffect.EffectType type, string ability, int index, int amount)
		{
			b.Int((int)type);
			b.Bits(); // tags
			b.Ref("abilities/" + ability);
			b.Int(index);
			b.Bits((int)RelationType.Enemy);
			b.Int((int)ProtoAbilityEffectLifeTime.Duration);
			b.Bool(false); // radius
			b.Bool(amount >= 0);
			if (amount >= 0)
				b.Fixed(amount);
			b.Bool(false); // duration
			b.Bool(false); // chance: certain
			b.Bool(false); // crit values
			b.Bool(false); // filter area of effect by target priorities
		}

		/// <summary>ProtoAbility.Load after the effects list.</summary>
		static void WriteAbilityTail(Body b, string unit, int estimatedDamage)
		{
			b.Int(0); // preconditions
			// target priorities (ProtoAbilityTargetingPriority.Load): any enemy
			b.Int(1);
			b.Bits((int)RelationType.Enemy); b.Bits(); b.Bits(); b.Fixed(1); b.Fixed(0); b.Bool(false);
			b.Ref("cards/" + unit); // associated card
			b.Fixed(0); // walls target priority
			b.Fixed(estimatedDamage);
			b.Ref(null); // upgraded from
			b.Bool(true); b.Bool(false); // find new target, target ground
			b.Fixed(FixedPointNumber.NegativeOne); // lock ground target time
			b.Seconds(0); b.Seconds(0); b.Bool(false); b.Int(int.MaxValue); // spell usage: delays, radiate, wave limit
			b.Int(-1); // uses: unlimited
			b.Bool(false); b.Bool(false); // near targets only, centre around source
			b.Int(1); // required god level
		}
	}
}
