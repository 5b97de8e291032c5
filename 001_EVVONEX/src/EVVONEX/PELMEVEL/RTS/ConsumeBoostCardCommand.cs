/*
 * Consumes the simulation's pending boost card. When one is set, it looks up the card instance,
 * reads its economic boost proto, destroys the card and resets the slot to -1. It then gives each
 * producer whose resource the boost covers a production task for its remaining capacity. Save and
 * Load add only a version number on top of the base command data.
 */
using System;
using System.IO;

using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class ConsumeBoostCardCommand : RTSSimCommand
    {

        private const ushort cVersion = 1;            

        public ConsumeBoostCardCommand() { }

        public ConsumeBoostCardCommand(DateTime commandTime)
        {
            RealTime = commandTime;
        }

        public override void OnProcess(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            
            // -1 means no boost card is pending, so once a card is consumed a second run returns
            // here.
            if (builderSim.BoostCard == -1)
                return;

            RTSCardInstanceData instance = builderSim.CardManager.GetInstance(builderSim.BoostCard);
            // The boost proto is read before the card is deleted, so it is still available for the
            // building loop below.
            ProtoEconomicBoost protoEconomicBoost = instance.GetAssociatedProtoBoost();
            builderSim.CardManager.DeleteCardInstance(builderSim.BoostCard, RTSCardManager.DeleteMode.Destroy);
            builderSim.BoostCard = -1;

            foreach(var building in builderSim.InstanceTable)
            {
                if(building.Value.ProtoBuilding.IsProducer)
                {
                    // A boost that lists Energy applies to every producer, whatever that
                    // producer's own resource is.
                    if(protoEconomicBoost.ResourcesToAffect.Contains(building.Value.ProtoBuilding.ProductionResource) 
                       || protoEconomicBoost.ResourcesToAffect.Contains(RTSResource.Energy))
                    {
                        var producer = building.Value as RTSBuilderObject;
                        // The task covers the gap. For example, a capacity of 100 with 30 already
                        // produced gives a task of 70.
                        producer.CreateNewProductionTask(producer.ProductionCapacity - producer.CurrentProduction);
                    }
                }
            }            
        }

        public override void OnRemove(RTSSimulation sim) 
        {

        }


        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            reader.ReadVersion(cVersion);
        }

        public override void PostDeserialize(RTSSimulation sim)
        {
            base.PostDeserialize(sim);
        }
    }
}
