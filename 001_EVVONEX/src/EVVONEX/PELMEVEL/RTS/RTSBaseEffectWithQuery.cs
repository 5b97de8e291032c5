using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Adds an area query and a shared target list; the list is reused on every call, so each use
    /// must fetch it again through GetTargetUnitIdsContainer.
    /// </summary>
    public abstract class RTSBaseEffectWithQuery : RTSBaseEffect
    {
        public SimObjectQuery ObjectQuery { get; private set; }
        private List<int> mTargetUnitIds;

        protected RTSBaseEffectWithQuery(RTSAbility parentAbility, ProtoAbilityEffect protoEffect) : base(parentAbility, protoEffect)
        {
            ObjectQuery = new SimObjectQuery();
            var protoAbility = parentAbility.Proto;
            // Restriction flags from the ability narrow the query for the whole life of this
            // effect.
            if (protoAbility.UserAbilityTargetRestrictionFlags.IsNotZero)
            {
                ObjectQuery.PopulateRelationOptions(protoAbility.UserAbilityTargetRestrictionFlags);
            }
        }

        protected void PrepareQueryForInvoke(RTSBattleSim sim, RTSEffectArgs args)
        {
            SimObjectQuery objectQuery = ObjectQuery;
            objectQuery.RelationTypes = RelationTypes;

            // Spells relate to their handle's team, since a spell has no source unit.
            if (args.SourceAbilityHandle.Target == RTSAbilityHandleTarget.Spell)
            {
                objectQuery.TeamToRelate = args.SourceAbilityHandle.Team;
            }
            else
            {
                RTSBattleObject source = args.GetSource(sim);
                // Without a living source the team and self object keep their previous values.
                if (source != null)
                {
                    objectQuery.TeamToRelate = source.Team;
                    objectQuery.SelfObject = source;
                }
            }
        }

        protected bool QueryGetObjectsInCells(RTSBattleSim sim, RTSEffectArgs args, FixedPointNumber radius)
        {
            // Check for things nearby
            FVector2 effectCenter = GetCenterOfEffect(sim, args);
            return QueryGetObjectsInCells(sim, effectCenter, radius);
        }

        protected bool QueryGetObjectsInCells(RTSBattleSim sim, FVector2 centerOfEffect, FixedPointNumber radius)
        {
            ObjectQuery.ChangeTypeToRadius(centerOfEffect, radius, true);
            if (Proto.FilterAreaOfEffectViaAbilityTargetPriorities)
            {
                ObjectQuery.AbilityWithTargetPrioritiesFilter = mParentAbility.Proto;
            }
            // The query fills the shared target list; the result is true only if it found at least
            // one object.
            bool result = sim.Grid.GetObjectsInCells(ObjectQuery, mTargetUnitIds) > 0;
            // Per-call fields are cleared so a later query does not inherit the self object or
            // priority filter.
            CleanupQueryAfterInvoke();
            return result;
        }

        protected void CleanupQueryAfterInvoke()
        {
            SimObjectQuery objectQuery = ObjectQuery;
            objectQuery.SelfObject = null;
            objectQuery.AbilityWithTargetPrioritiesFilter = null;
        }

        /// <summary>
        /// Must be called before the query, since the query fills this same list.
        /// </summary>
        protected List<int> GetTargetUnitIdsContainer()
        {
            if (mTargetUnitIds == null) // Lazy init
            {
                mTargetUnitIds = new List<int>();
            }
            else
            {
                mTargetUnitIds.Clear();
            }
            return mTargetUnitIds;
        }

        /// <summary>
        /// Adds the target unit to the temp list if the provided unit passes all filtering, with the exception of any filtering that was 
        /// accomplished on the query side.
        /// </summary>
        /// <param name="args"></param>
        /// <returns>True if the target exists and passes our filtering, False if the unit is dead, previously added, or failed one or more filters.</returns>
        protected bool AddTargetToTargetUnitIdsContainer(RTSBattleSim sim, RTSEffectArgs args)
        {
            RTSBattleObject targetUnit = args.GetAliveTarget(sim);
            if (targetUnit == null)
                return false;

            // don't add the target unit if it was already in the list (such as from querying nearby enemies)
            if (mTargetUnitIds.Contains(args.TargetId))
                return true;

            // also don't add if it fails our query filter for relation types and/or unit tags
            if (!ObjectQuery.PassesQueryFilter(targetUnit))
                return false;

            mTargetUnitIds.Add(args.TargetId);
            return true;
        }

        /// <summary>
        /// Adds the Source Unit to the temp list if the provided Source Unit passes all filtering, with the exception of any filtering that was 
        /// accomplished on the query side.
        /// </summary>
        /// <param name="sim"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        protected bool AddSourceToTargetUnitIdsContainer(RTSBattleSim sim, RTSEffectArgs args)
        {
            RTSBattleObject sourceUnit = args.GetAliveSource(sim);
            if (sourceUnit == null)
                return false;

            // don't add the source unit if it was already in the list (such as from querying nearby enemies)
            if (mTargetUnitIds.Contains(args.SourceId))
                return true;

            mTargetUnitIds.Add(args.SourceId);
            return true;
        }

    }
}
