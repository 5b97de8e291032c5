/*
 * A command pays a configured resource cost and rolls once on the global defense reward chest
 * table, granting every rolled result to the player. GetCosts reads the resource type and amount
 * from RTSData.ProtoGlobals, and RequirementsMet checks only the simulation type. Execute rolls,
 * scans the card results and grants each item in roll order. Only the version stamp is serialized,
 * since the command has no parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
  /// <summary>
  /// Consume a resource to roll once on the Defense Chest Random Table
  /// </summary>
  public sealed class DefenseChestClaimCommand : UserCommand
  {
    private const ushort cVersion = 1;

    public DefenseChestClaimCommand() {}

    /// <summary>
    /// A new cost array is built on each call, so changes to the global cost settings apply at the
    /// next check.
    /// </summary>
    public override Cost[] GetCosts(RTSSimulation sim)
    {
      Cost[] returnValue = null;

      returnValue = new Cost[1]
      {
        new BuilderResourceCost(RTSData.ProtoGlobals.DefenseChestResource.ResourceType, FixedPointNumber.Create(RTSData.ProtoGlobals.DefenseChestCost))
      };

      return returnValue;
    }

    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      bool requirementsMet = true;

      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        errors.ConditionallyAdd("Incorrect simulation type.");
        requirementsMet = false;
      }

      return requirementsMet;
    }
    

    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }

      ProtoRandomTable rewardTable = RTSData.ProtoGlobals.DefenseRewardChest;

      // With no reward table configured, nothing is rolled or granted.
      if (rewardTable != null)
      {
        List<EVVONEX.PELMEVEL.RTS.ProtoData.RandomItemResult> list = builderSim.Roll(rewardTable);

        List<RandomItemResult> repicks = new List<RandomItemResult>();

        List<RandomItemResult> ignored = null;

        for (int i = 0; i < list.Count; i++)
        {

          if (list[i].Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.card)
          {
            // Card results are cast straight to ProtoCard, so a card-type item must reference a
            // card proto.
            ProtoCard card = (ProtoCard)list[i].ProtoId.Proto;

            // Only the first effect is inspected, so every rolled card needs at least one effect.
            if (card.mEffects[0].Type == ProtoCardEffect.EffectType.Card)
            {
              // collect rolled cards whose effect card or the card itself the player does not own yet
              if (builderSim.CardManager.GetFirstInstanceofProtoID(card.mEffects[0].ProtoId) == null || builderSim.CardManager.GetFirstInstanceofProtoID(card.Id) == null)
              {
                repicks.Add(list[i]);
              }
            }
          }

          // Every result is granted, whether or not it went into repicks. ignored starts as null
          // and is passed by reference for GrantItem to use.
          builderSim.GrantItem(list[i], ref ignored);
        }
         
      }
    }
  
    public override void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
    }
    public override void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
      }
    }
  }
}
