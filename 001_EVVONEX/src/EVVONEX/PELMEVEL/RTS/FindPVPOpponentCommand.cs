/*
 * Server-first command that takes PvP match data out of ServerData and hands it to the builder
 * simulation through SetPvpOpponentData. GetCosts decides whether this opponent search is free or
 * costs wood and gold, using the current PvP node and the automatic refresh timer. Execute also
 * records a find-opponent statistic, and Save/Load persist only BFID.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command to look for Pvp Opponents.
    /// </summary>
    public sealed class FindPVPOpponentCommand : ServerFirstCommand
	{
		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 3;

        /// <summary>
        /// Defaults to -1 and is serialized as a 7-bit encoded 64-bit value.
        /// </summary>
        public long BFID = -1;

        public FindPVPOpponentCommand()
        {
        }
        
        /// <summary>
        /// Stores the given bfid in BFID.
        /// </summary>
        public FindPVPOpponentCommand( long bfid = -1 )
        {
            BFID = bfid;
        }
        
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool result = true;
            
			//first we have to check that we have the correct types
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
            
            if(builderSim == null)
            {
				errors.ConditionallyAdd("Incorrect simulation type.");
                
				result = false;                
            }
			
			return result;
        }

		/// <summary>
		/// Assumes sim is an RTSBuilderSim. The search is free (null) when there is no populated
		/// node, when that node has a loss, or when AutomaticPVPRefreshTime plus BattleRefreshTime
		/// is earlier than Now. Otherwise it charges the wood and gold refresh amounts of the rank
		/// that matches the player's XP.
		/// </summary>
		public override Cost[] GetCosts(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			ProtoPlayerRank rank = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp);

			if (builderSim.PopulatedPVPNode == null || builderSim.PopulatedPVPNode.LossCount > 0 || builderSim.AutomaticPVPRefreshTime + RTSData.ProtoGlobals.BattleRefreshTime < builderSim.Now)
				return null;

			return new Cost[] { new BuilderResourceCost(RTSResource.Wood, FixedPointNumber.Create(rank.WoodCostRefreshOpponent)), new BuilderResourceCost(RTSResource.Gold, FixedPointNumber.Create(rank.GoldCostRefreshOpponent)) };
		}

		protected override void Execute(RTSSimulation sim)
		{
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
			{
				BFDebug.Assert("sim == null");
				return;
			}

			int playerLevel = builderSim.GetPlayerLevel();

			var queryParams = new Dictionary<string, object>
			{
				{ "limit", "1" },
				{ "level", playerLevel }
			};

			var excludeList = builderSim.RecentPVPOpponents.ToArray();
			queryParams.Add("exclude", excludeList);
			builderSim.SimStats.StoreFindPVPOpponent();
			
            Dictionary<string, object> dict = ServerData as Dictionary<string, object>;

			object matches;
			// Only a response that holds a "pvp_matches" key updates the opponent data; a value
			// that is not a string-keyed dictionary reaches SetPvpOpponentData as null.
			if ( dict.TryGetValue( "pvp_matches", out matches ) )
			{
				builderSim.SetPvpOpponentData( matches as Dictionary<string, object> );
			}
        }

		public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
			base.Save( registry, writer );

			writer.Write( cVersion );
			writer.Write7BitEncodedInt64( BFID );
		}
		
        public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
        {
            base.Load( registry, reader );
            
			ushort ver = reader.ReadVersion( cVersion );

            // Versions 1 and 2 hold no BFID, so it keeps its value, -1 after the default
            // constructor.
            if (ver >= 3)
            {
				BFID = reader.Read7BitEncodedInt64();
            }
        }
    }
}
