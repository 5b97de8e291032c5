/*
 * Moves the XP stored in the builder simulation's XPGained into the player's XP and resets
 * XPGained to zero. If the rank for the new XP allows more deck cards or consumable cards than the
 * army currently holds, battle abilities are reassigned from the card manager. The command carries
 * no data of its own: GetCosts returns null, the only requirement is a builder simulation, and
 * Save and Load handle just the version.
 */
using System.Collections.Generic;
using System.IO;

using EVVONEX;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;


namespace EVVONEX.PELMEVEL.RTS
{
   public sealed class ConsumePlayerXPCommand : UserCommand
   {
      public const  string cError_IncorrectSimType       = "Incorrect simulation type.";
      
      private const ushort cVersion = 1;


      public ConsumePlayerXPCommand(){}
      

      public override bool RequirementsMet( RTSSimulation sim, List<string> errors = null )
      {
         bool retVal = true;

         RTSBuilderSim builderSim = sim as RTSBuilderSim;
         if( builderSim == null )
         {
            errors.ConditionallyAdd( cError_IncorrectSimType );
            return false;
         }

         return retVal;
      }


      public override Cost[] GetCosts(RTSSimulation sim)
      {
         return null;
      }


      protected override void Execute( RTSSimulation sim )
      {
         RTSBuilderSim builderSim = sim as RTSBuilderSim;
         if (builderSim == null)
         {
            BFDebug.Assert( "builderSim == null" );
            return;
         }

         // The fixed-point total is converted to an int, then zeroed, so running the command twice
         // adds nothing the second time.
         builderSim.AddPlayerXp( builderSim.XPGained.ToInt());
         builderSim.XPGained = FixedPointNumber.Zero;

         // The rank is looked up after the XP is added, so a rank reached by this command already
         // counts.
         ProtoPlayerRank rank = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp);
         if(rank.NumberOfCardsInDeck > builderSim.Army.NumberOfCardsInDeck
             || rank.NumberOfConsumableCardsInHand > builderSim.Army.NumberOfConsumableCardsInDeck)
         {
            builderSim.Army.AssignBattleAbilities( builderSim.CardManager );
         }
      }


      public override void Save( SerializationTypeRegistry registry, BinaryWriter writer )
      {
         base.Save( registry, writer );
         writer.Write(cVersion);


      }


      public override void Load( SerializationTypeRegistry registry, BinaryReader reader )
      {
         base.Load( registry, reader );
         reader.ReadVersion( cVersion );
      }
   }
}
