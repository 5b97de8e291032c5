/*
 * Drives the look of an expansion plot. PostCreate collects tree children named with 1-based
 * indexes, then calls UpdateExpansion. That method hides the visual and re-shows it only while a
 * builder simulation is in build mode, with either the buyable or the not-buyable marker. A plot
 * shows as buyable when the player's rank meets the tier's unlock rank, it is a fringe expansion,
 * and the cleared expansion count is below the rank's limit. ObjectUX must be assigned before
 * PostCreate; without it, no trees are collected and no update runs.
 */
using UnityEngine;
using System.Collections.Generic;
using EVVONEX;
using EVVONEX.PELMEVEL.RTS;
using System.Linq;
using EVVONEX.PELMEVEL.RTS.ProtoData;

using EVVONEX.Util;

namespace EVVONEX.UX.RTS
{
    public class ExpansionVisualController : MonoBehaviour
    {
        private const int cTreeCount = 4;
        private List<GameObject> mTrees;
        public RTSBaseObjectUX ObjectUX;

        private MaterialPropertyBlock mCellPropertyBlock;

        public static readonly int cAnimIdReady = BFAnimatorUtils.StringToHash("Ready");

        public void PostCreate()
        {
            mTrees = new List<GameObject>();

            if (ObjectUX == null)
            {
                return;
            }

            // Missing trees are skipped, so list indexes can shift. If "tree (2)" is absent, index
            // 1 holds "tree (3)".
            for (int treeIdx = 0; treeIdx < cTreeCount; treeIdx++)
            {
                GameObject tree = FindTree(treeIdx);
                if (tree != null)
                {
                    mTrees.Add(tree);
                }
            }

            if (mCellPropertyBlock == null)
                mCellPropertyBlock = new MaterialPropertyBlock();

            UpdateExpansion(ObjectUX.BaseModeUX.mSimulation);
        }

        private GameObject FindTree(int treeIndex)
        {
            // Example: index 0 looks for "tree (1)".
            string treeName = string.Format("tree ({0})", treeIndex + 1);
            return Utility.GetNamedChild(ObjectUX.Visual.gameObject, treeName);
        }

        /// <summary>
        /// Takes an index into the collected list, not a tree number. Out-of-range indexes are
        /// ignored.
        /// </summary>
        private void SetTreeVisible(int treeIdx, bool visible)
        {
            if (treeIdx >= 0 && treeIdx < mTrees.Count)
            {
                mTrees[treeIdx].SetActive(visible);
            }
        }

        public void UpdateExpansion(RTSSimulation sim)
        {
            SimObjectExpansionData expansionData = ObjectUX.SimObject.ExpansionData;
            if (expansionData == null)
            {
                BFDebug.Assert("expansionData != null");
                return;
            }

            // Hidden first, so outside build mode, or without an ExpansionUX, the plot stays
            // hidden.
            ObjectUX.Visual.gameObject.SetActive(false);   // hide build-able expansions until their data loads

            // hide/show the buy/locked legend graphic
            RTSBuilderSim bSim = sim as RTSBuilderSim;
            if (bSim != null && bSim.InBuildMode)
            {
                // have expansions unlock while still grayed out w/ build hammer, 
                // show buyable icon (or no icon) on player rank

                // make sure we have the right player rank to show the icon
                bool bAbleToBuy = false;
                // The casts require an RTSBuilderObject whose tier proto is a
                // ProtoExpansionPriceTier; anything else throws. Example: unlock rank 5 and player
                // level 5 passes.
                if (((ProtoExpansionPriceTier)((RTSBuilderObject)ObjectUX.SimObject).ExpansionTier.Proto).PlayerRankUnlocked <=
                    RTSData.LoadedData.GetPlayerRankForXp(bSim.PlayerXp).Level)
                {
                    bAbleToBuy = true;
                }

                ExpansionUX visual = ObjectUX.Visual.gameObject.GetComponent<ExpansionUX>();
                if (visual != null)
                {
                    ObjectUX.Visual.gameObject.SetActive(true);

                    ProtoPlayerRank playerRank = RTSData.LoadedData.GetPlayerRankForXp(bSim.PlayerXp);

                    // Example: a rank limit of 3 with 3 expansions already cleared shows the
                    // not-buyable marker.
                    if (bAbleToBuy && expansionData.IsFringeExpansion &&
                        (bSim.ClearedExpansionIds.Count < playerRank.ExpansionLimit))
                    {
                        visual.BuyableGO.SetActive(true);
                        visual.NotBuyableGO.SetActive(false);
                    }
                    else
                    {
                        visual.BuyableGO.SetActive(false);
                        visual.NotBuyableGO.SetActive(true);
                    }
                }
            }
        }
    }
}
