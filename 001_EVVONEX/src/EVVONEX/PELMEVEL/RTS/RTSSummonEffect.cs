/*
 * Summons units when cast. The constructor builds SummonedUnits, a map from unit card to count,
 * from either the proto's summon table or its plain summoned-unit list. Execute spawns each entry
 * through the sim's shared SpawnUnitsArgs. The team comes from the ability handle for spells and
 * from the source unit otherwise, and a source with a tower spell also becomes the building the
 * units defend. Shared spawn fields are set once per cast, and per-unit fields are overwritten
 * before each SpawnUnitsViaArgs call.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using System.Collections.Generic;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSSummonEffect : RTSBaseEffect
    {
        // -----------------------------------

        public    Dictionary<RuntimeCardReference, Int32>                   SummonedUnits = new Dictionary<RuntimeCardReference, int>(RuntimeCardReference.Comparer);
        public    TimeSpan                 UnitDelay;
        /// <summary>
        /// Default gutter placement; units whose proto sets DeployAnywhere are deployed in the
        /// gutter regardless of this flag.
        /// </summary>
        public    bool                     DeployInGutter;

        // -----------------------------------

        public RTSSummonEffect(RTSAbility parentAbility, ProtoAbilitySummonEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            UnitDelay = TimeUtils.ToTimeSpan(protoEffect.UnitDelay);
            DeployInGutter = protoEffect.SummonInGutter;

            InitializeSummonedUnits(protoEffect);

        } // end of RTSSummonEffect(..)

        // -----------------------------------

        void InitializeSummonedUnits(ProtoAbilitySummonEffect protoEffect)
        {
            var hierarchy   = ParentAbility.CardReference;
            var summonTable = protoEffect.SummonTable;
            if (summonTable != null)
            {
                // Each unit item maps to its maximum quantity. Items of other types are skipped,
                // and a repeated unit overwrites the earlier count.
                foreach (var random in summonTable.mItems)
                {
                    if (random.Type != ProtoRandomItem.ItemType.unit)
                    {
                        continue;
                    }

                    var protoUnit = (ProtoUnit)random.ProtoId.Proto;
                    int count = random.ItemQtyMax;
                    var reference = new RuntimeCardReference(protoUnit.AssociatedProtoCard, hierarchy);
                    SummonedUnits[reference] = count;
                }
            }
            else
            {
                var summonedUnits = protoEffect.SummonedUnits;
                while (summonedUnits.MoveNext())
                {
                    var kvp = summonedUnits.Current;
                    var protoUnit = (ProtoUnit)kvp.Key.Proto;
                    int count = kvp.Value;
                    // -1 means the count is the unit's own Size.
                    if (count == -1)
                    {
                        count = protoUnit.Size;
                    }

                    var reference = new RuntimeCardReference(protoUnit.AssociatedProtoCard, hierarchy);
                    SummonedUnits[reference] = count;
                }
            }

        } // end of InitializeSummonedUnits(..)

        // -----------------------------------

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            RTSBattleObject defendTower = null;

            var addSpellTeam = Team.None;

            // Spells take their team from the handle. Other sources take it from the source unit,
            // and if that unit cannot be found the team stays Team.None.
            if (args.SourceAbilityHandle.Target == RTSAbilityHandleTarget.Spell)
            {
                addSpellTeam = args.SourceAbilityHandle.Team;
            }
            else
            {
                var source = args.GetSource(sim);
                if (source != null)
                {
                    addSpellTeam = source.Team;
                    if (source.TowerDynamicSpell.IsNotNull)
                    {
                        defendTower = source; // Summon onto tower
                    }
                }
            }

            // The spawn point is the current center of the target unit if it still resolves, and
            // otherwise the stored target position.
            var location = args.GetTargetCenterOfEffect(sim).ToVec2i16();

            // The args object comes from the sim and is reused for every entry below; only the
            // per-unit fields change between calls.
            var spawnUnits = sim.SpawnUnitsArgs;
            spawnUnits.EffectInstigator = this;
            spawnUnits.Location = location;
            spawnUnits.Team = addSpellTeam;
            spawnUnits.DelayBetweenSpawns = UnitDelay;
            spawnUnits.DefendBuilding = defendTower;

            foreach (var kvp in SummonedUnits)
            {
                var summonedReference = kvp.Key;
                var count = kvp.Value;

                var deployInGutter = DeployInGutter;
                if (summonedReference.ProtoUnit != null && summonedReference.ProtoUnit.DeployAnywhere)
                {
                    deployInGutter = true;
                }

                spawnUnits.UnitCard = summonedReference;
                spawnUnits.Count = count;
                spawnUnits.DeployInGutter = deployInGutter;
                // Each spawn call is tagged with the cast number from the effect args.
                spawnUnits.CastCounter = args.CastNumber;
                sim.SpawnUnitsViaArgs();
            }

            return true;
        } // end of Execute(..)

    } // end of RTSSummonEffect

} // end of namespace RTS
