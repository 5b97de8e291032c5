/*
 * Starts a PvP battle against the opponent named by OpponentBfid. The cost comes from the rank
 * that matches the player's XP and is cached on the first GetCosts call. Execute requires a
 * populated PvP node that has opponent data and an opponent id equal to OpponentBfid. It then
 * consumes a ready shared friend card, refreshes god powers from the temple, and calls
 * GeneratePvpBattle. Save/Load persist only the opponent id.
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
    ///--------------------------------------------------------------------
    /// <summary>
    /// Used to signify that we want to start a Pvp battle.
    /// </summary>
    ///--------------------------------------------------------------------
    public sealed class StartPvpBattleCommand : UserCommand
    {
		private Cost[]				mCosts;

        /// <summary>
        /// Must equal PopulatedPVPNode.OpponentBFID when Execute runs; it is serialized as a plain
        /// 64-bit integer.
        /// </summary>
        public long OpponentBfid = -1;

		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 3;

        public StartPvpBattleCommand()
        {
        }
        
        public StartPvpBattleCommand(long bfid)
        {
            OpponentBfid = bfid;
        }

		public BuilderResourceCost Cost { get; private set; }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
			//first we have to check that we have the correct types
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
            
            if(builderSim == null)
            {
				errors.ConditionallyAdd("Incorrect simulation type.");
                
				return false;                
            }
            
			return true;
        }

		/// <summary>
		/// Casts sim directly, so it must be an RTSBuilderSim. The first call fixes the cost: a
		/// rank with AttackResource Wood and AttackCost 300 gives a single cost of 300 Wood for the
		/// life of this command.
		/// </summary>
		public override Cost[] GetCosts(RTSSimulation sim)
		{
			if (mCosts == null)
			{
				ProtoPlayerRank rank = RTSData.LoadedData.GetPlayerRankForXp(((RTSBuilderSim)sim).PlayerXp);
				Cost = new BuilderResourceCost(rank.AttackResource, rank.AttackCost);
				mCosts = new Cost[1] { Cost };
			}
			return mCosts;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("sim == null || Map == null");
				return;
			}

			RTSPvpNodeData pvpData = builderSim.PopulatedPVPNode;
			if (pvpData == null)
			{
				BFDebug.Assert("Node is not active");
				return;
			}

			// An OpponentBFID of -1 means no opponent has been assigned to the node.
			if (pvpData.BuilderData == null || pvpData.OpponentBFID == -1)
			{
				BFDebug.Assert("Opponent data has not been set for this node");
				return;
			}

			// Stops the battle when the node now holds a different opponent from the one this
			// command was created for.
			if (pvpData.OpponentBFID != OpponentBfid)
			{
				BFDebug.Assert("Trying to fight wrong opponent");
				return;
			}

			// Setup this deck to use a shared card.
			if (builderSim.Army.FriendCardBFID != -1)
			{
				if (builderSim.Army.FriendCardRef == RuntimeCardReference.Null )
				{
					builderSim.Army.FriendCardBFID = -1;
				}
				else
				{
					var card = builderSim.SharedCardUsageList[ builderSim.Army.FriendCardBFID ];
					if ( card != null )
					{
						if ( card.Ready == true )
						{
							card.Ready = false;
							if ( card != null && card.NumUses == 1 )
							{
								card.FirstUseTimestamp = builderSim.Now;
							}
						}
						else
						{
							// Follower is not ready.  Deactivate it.
							builderSim.Army.FriendCardRef = RuntimeCardReference.Null;
							builderSim.Army.FriendCardBFID = -1;
						}
					}
				}
			}

			var building = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
			ProtoBuilding protoBuilding = null;
			if (building != null)
				protoBuilding = building.ProtoBuilding;
			builderSim.UpdateGodPowersFromTemple(protoBuilding);

			// The battle is generated for this command's OpponentBfid, which the checks above have
			// matched to the node's opponent.
			builderSim.GeneratePvpBattle(OpponentBfid, false);
		}

        public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
            base.Save( registry, writer );
            
			writer.Write( cVersion );

            writer.Write(OpponentBfid);
        }
        
        public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
        {
            base.Load( registry, reader );
            
			ushort ver = reader.ReadVersion( cVersion );
            
			if (ver >= 1)
            {
                OpponentBfid = reader.ReadInt64();
            }
        }
	}
}
