/*
 * Searches for targets in two passes: first with sapper-support query options, then, if that finds
 * nothing, again with the unit's ordinary options. The mSapperSupportFailedToFindTargets flag is
 * reset at the start of each search and set between the passes. The query-modifying override reads
 * it to choose which options to apply.
 */
using System.Collections.Generic;

using UnityEngine;

using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class SapperPotentialTargetsFinder : PotentialTargetsFinder
    {
        public SapperPotentialTargetsFinder(RTSBattleSim sim, ProtoUnit protoUnit) : base(sim, protoUnit)
        {}

        /// <summary>
        /// When the flag is set, the sapper pass already came up empty, so the base options apply
        /// instead.
        /// </summary>
        protected override void ModifyQueryWithUnitOptions(SimObjectQuery query)
        {
            if ( mSapperSupportFailedToFindTargets )
            {
                base.ModifyQueryWithUnitOptions(query);
                return;
            }

            query.PopulateOptionsForSapperSupport(Unit, Team);            
            ModifyQueryForPossibleTargets(query);
        }

        /// <summary>
        /// Search for sapper support targets first.  If we can't find one, fall back to the regular search options
        /// </summary>
        public override int QueryPossibleTargets(out List<int> adjacentList, out List<int> nearList, out List<int> farList)
        {
            adjacentList = null;
            nearList = null;
            farList = null;
            
            // Reset on each call so every search starts with the sapper pass.
            mSapperSupportFailedToFindTargets = false;
            int resultCount = 0;

            resultCount = QueryPossibleTargets();            
            if (resultCount == 0)
            {
                mSapperSupportFailedToFindTargets = true;
                resultCount = QueryPossibleTargets();
                if ( resultCount == 0 )
                {
                    // When both passes are empty, all three out lists stay null.
                    return resultCount;
                }
            }

            adjacentList    = mAdjacentTargets;
            nearList        = mNearTargets;
            farList         = mFarTargets;

            // The returned count covers only the near and far lists; adjacent targets are handed
            // back but not counted.
            return nearList.Count + farList.Count;
        }

        private bool mSapperSupportFailedToFindTargets;
    }
}
