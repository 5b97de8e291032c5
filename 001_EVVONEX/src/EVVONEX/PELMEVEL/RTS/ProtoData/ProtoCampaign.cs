/*
 * Describes a campaign loaded from a binary stream and measures how far a player has got through
 * it. GetCompletionProgress asks GetMaps for every loaded map whose CampaignId equals this
 * campaign's Id, then counts how many have a positive level in the simulation's MapProgress.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("campaign")]
    public class ProtoCampaign : ProtoBase
    {
        public string god;
        public bool visible;
        public string campaign_modifiers;
        public string requiredGod = string.Empty;


        ProtoId mUxId;
        public ProtoId UxId { get { return mUxId; } }

        ProtoId mRewardId;
        public ProtoId RewardId { get { return mRewardId; } }

        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            mUxId = reader.Read<ProtoId>();
            mRewardId = reader.Read<ProtoId>();
            god = reader.ReadString();
            visible = reader.ReadBoolean();
            requiredGod = reader.ReadString();
        }

        /// <summary>
        /// Returns the fraction of this campaign's maps the player has progressed on, from 0 to 1.
        /// For example, 4 maps with levels 2, 1 and 0 plus one map missing from MapProgress give 2
        /// / 4 = 0.5.
        /// </summary>
        public float GetCompletionProgress(RTSBuilderSim sim)
        {
            //compute campaign completion
            List<ProtoMap> campaignMaps = GetMaps();
            int totalMaps = 0;
            int completeMaps = 0;
            for (int zz = 0; zz < campaignMaps.Count; ++zz)
            {
                ++totalMaps;

                int progressLevel;
                // A map with no MapProgress entry counts toward the total but not as complete.
                if (sim.MapProgress.TryGetValue(campaignMaps[zz].Id, out progressLevel))
                {
                    if (progressLevel > 0)
                        ++completeMaps;
                }
            }

            // With no maps the division would give NaN, so an empty campaign reports 0.
            if (totalMaps == 0)
                return 0f;

            return (float)completeMaps / totalMaps;
        }

        /// <summary>
        /// Builds a new list on each call by scanning every loaded ProtoMap.
        /// </summary>
        public List<ProtoMap> GetMaps()
        {
            List<ProtoMap> maps = new List<ProtoMap>();
            foreach (ProtoBase mapBase in RTSData.LoadedData.GetProtoInstances<ProtoMap>())
            {
                ProtoMap map = mapBase as ProtoMap;

                if (map.CampaignId.Equals(this.Id))
                {
                    maps.Add(map);
                }
            }
            return maps;
        }
    }

    /// <summary>
    /// Reference attribute for ProtoCampaign
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("BF_PROTO_RAWDATA_SERIALIZATION"), AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ProtoCampaignReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoCampaignReferenceAttribute()
        {
        }
    }
}
