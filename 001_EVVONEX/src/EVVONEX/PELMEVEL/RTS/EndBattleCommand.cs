/*
 * Carries the outcome of a finished battle (claimed loot ids, a summary, scouting and sandbox
 * flags and an optional replay) into the builder simulation, which applies it through EndBattle.
 * RequirementsMet asks for a builder simulation that has a generated battle and for a non-null
 * summary, and Execute then forwards the fields unchanged. Save writes the fields in a fixed order
 * after the version, and Load reads them back, skipping or converting data written by older
 * versions. Two factories build the command: one from a completed battle sim, and one that claims
 * all loot for an instant win through CalculateInstaWinData.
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
	/// Ends the battle in progress and applies its results.
	/// </summary>
	public sealed class EndBattleCommand : UserCommand
	{
        /// <summary>
        /// Keys into the generated battle's LootMap; CalculateInstaWinData fills this with every
        /// key in that map.
        /// </summary>
        public List<int> ClaimedLootIds;
		public BattleSummary BattleSummaryInfo;
		public bool Scouting;
		public bool Sandbox;
		/// <summary>
		/// True only when Replay is set, which happens through ForBattleComplete or through Load of
		/// version 6 or later.
		/// </summary>
		public bool HasReplay { get { return Replay != null; } }
		public SimulationReplay Replay;

		//bump up the cVersion when you change the serializer
		private const ushort cVersion = 8;

		public EndBattleCommand()
		{
		}

		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			bool res = true;
			
			//first we have to check that we have the correct types
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			
			// The checks form an else-if chain, so only the first failing condition adds its
			// message to errors.
			if (builderSim == null)
			{
				errors.ConditionallyAdd("EndBattleCommand. Incorrect simulation type.");
				
				res = false;
			}
			else if (builderSim.GeneratedBattle == null)
			{
				errors.ConditionallyAdd("EndBattleCommand. No in progress battle.");
				
				res = false;
			}
			else if (BattleSummaryInfo == null)
			{
                errors.ConditionallyAdd("EndBattleCommand. No Battle Summary info.");
				
				res = false;
			}

			return res;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("sim == null");
				return;
			}
			
			// The `as` cast turns any replay that is not a BattleSimReplay into null before it
			// reaches EndBattle.
			builderSim.EndBattle(ClaimedLootIds, BattleSummaryInfo, Scouting, Replay as BattleSimReplay, Sandbox);
		}

        public override void Save( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryWriter writer )
        {
            base.Save( registry, writer );

			writer.Write( cVersion );
			
			// This order (loot ids, summary, scouting, replay, sandbox) must match the reads in
			// Load.
			registry.WriteList<int>( writer, ClaimedLootIds );
			registry.Write( writer, BattleSummaryInfo );
            writer.Write(Scouting);
            registry.Write(writer, Replay);
            writer.Write(Sandbox);
		}

		public override void Load( EVVONEX.Core.Serialization.SerializationTypeRegistry registry, BinaryReader reader )
		{
			base.Load( registry, reader );
			
			ushort ver = reader.ReadVersion( cVersion );
			
			if ( ver >= 1 )
			{
                ClaimedLootIds = registry.ReadList<int>( reader );

				// No longer used.
                if ( ver < 5 )
					registry.ReadList<UserCommand>( reader );
			}

			if ( ver >= 3 )
			{
				BattleSummaryInfo = registry.Read<BattleSummary>( reader );
			}
			else
			{
				// Versions below 3 stored only the end army, so it is wrapped in a new summary
				// whose other fields keep their defaults.
				RTSArmy endArmy = registry.Read<RTSArmy>( reader );
				BattleSummaryInfo = new BattleSummary();
				BattleSummaryInfo.EndArmy = endArmy;
			}

			if ( ver >= 2 )
			{
				Scouting = reader.ReadBoolean();
			}

			// Versions 4 to 7 stored a list of fixed-point numbers here, which is read and
			// discarded.
			if ( ver >= 4 && ver < 8 )
			{
				reader.ReadList<FixedPointNumber>();
			}

            // For older data Replay stays null and Sandbox stays false.
            if (ver >= 6)
            {
                Replay = registry.Read<SimulationReplay>(reader);
            }
            if (ver >= 7)
            {
                Sandbox = reader.ReadBoolean();
            }
		}

        public static EndBattleCommand ForBattleComplete( BattleCompletedEvent e, RTSBattleSim sim, BattleSimReplay replay, bool sandbox )
        {
            // Unmoved variables are meant to be outgoing anyway so we can keep them default here.
            var ret = new EndBattleCommand()
            {
                ClaimedLootIds = sim.ClaimedLootIds,
                BattleSummaryInfo = sim.Summary,
                Scouting = e.Scouting,
                Replay = replay,
                Sandbox = sandbox
            };

            return ret;
        }

		/// <summary>
		/// Leaves Replay null and Sandbox false, and fills the summary and loot ids from the
		/// generated battle.
		/// </summary>
		public static EndBattleCommand ForInstaWin( RTSBattleSim sim )
		{
			// We basically want to claim all the loot.
			var ret = new EndBattleCommand()
			{
				Scouting = false,
			};

			// Won't do replays for instawin since they don't have to press okay.
			EndBattleCommand.CalculateInstaWinData( sim.GeneratedBattle, out ret.BattleSummaryInfo, out ret.ClaimedLootIds );

			return ret;
		}

		/// <summary>
		/// Builds a full attacker victory: every LootMap key is claimed, and each key's items are
		/// appended in key order, so keys 3 and 7 holding 2 and 1 items give claimedLootIds [3, 7]
		/// and 3 reward items. The attacker army becomes the end army, and each opponent building
		/// is recorded at zero health.
		/// </summary>
		public static void CalculateInstaWinData( GeneratedBattle generated, out BattleSummary summary, out List<int> claimedLootIds, ProtoMap map = null )
		{
			summary = new BattleSummary();
			claimedLootIds = new List<int>( generated.LootMap.Keys );

			summary.RewardItems = new List<RandomItemResult>();
			for ( int i = 0; i < claimedLootIds.Count; ++i )
			{
				var key = claimedLootIds[ i ];
				List<RandomItemResult> items;
				if ( generated.LootMap.TryGetValue( key, out items ) )
				{
					summary.RewardItems.AddRange( items );
				}
			}

			summary.AttackerWins = true;
			summary.EndArmy = generated.AttackerArmy;
			summary.BuildingHealthPercents = new Dictionary<int, FixedPointNumber>();

			foreach ( RTSBuilderObject building in generated.OpponentData.Buildings )
			{
				summary.BuildingHealthPercents.Add( building.InstanceID, FixedPointNumber.Zero );
			}
		}
	}
}
