/*
 * Defines a simulation command that updates world-manager timers, plus a check for whether one of
 * a given kind is already queued. Of its three kinds, only RegenFood does any work when processed.
 * It adds one food recovery step and, while food stays below its cap, queues the next RegenFood
 * one recovery period later, so the chain stops by itself once the cap is reached.
 */
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using Encoding = System.Text.Encoding;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class WorldManagerUpdateCommand : RTSSimCommand
    {
        private const ushort cVersion = 1;
        public enum CommandType
        {
            AccumulateTribute,
            RegenFood,
            RollForInvasion
        }

        public CommandType mCommandType = CommandType.AccumulateTribute;

        public WorldManagerUpdateCommand()
        {
        }
        public WorldManagerUpdateCommand(CommandType type, System.DateTime commandTime)
        {
            mCommandType = type;
            RealTime = commandTime;

        }

        /// <summary>
        /// Returns true at the first queued WorldManagerUpdateCommand of the given kind; commands
        /// of other classes are skipped.
        /// </summary>
        public static bool DoesCommandExist(CommandType type, RTSSimulation simulation)
        {
            bool ret = false;
            foreach (var command in simulation.Commands)
            {
                if (null == command as WorldManagerUpdateCommand)
                    continue;

                WorldManagerUpdateCommand wmCommand = (WorldManagerUpdateCommand)command;
                if (wmCommand.mCommandType == type)
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        public override void OnProcess(RTSSimulation sim)
        {
            // Expects an RTSBuilderSim, because every resource call below goes through this cast.
            RTSBuilderSim simulation = sim as RTSBuilderSim;
            System.Console.WriteLine("Invasion Tribute Test WorldManagerUpdateCommand");
            if (mCommandType == CommandType.RegenFood)
            {
                System.Console.WriteLine("Processing AccumulateTribute:  " + simulation.Now.ToString());
                simulation.AddResource(RTSResource.food, RTSData.ProtoGlobals.FoodRecoveryAmount, false);

                // The check runs after the food is added, so the command that brings food up to
                // the cap queues nothing. With a recovery period of 60, the next command runs at
                // Now plus 60 seconds.
                if ( simulation.GetResourceAmount(RTSResource.food) < simulation.GetResourceCap(RTSResource.food))
                {
                    System.DateTime nextTime = simulation.Now + System.TimeSpan.FromSeconds(RTSData.ProtoGlobals.FoodRecoveryPeriod);
                    simulation.QueueCommand(new WorldManagerUpdateCommand(CommandType.RegenFood, nextTime));
                }
            }
        }

        public override void OnRemove(RTSSimulation sim)
        {
        }

        /// <summary>
        /// Base fields come first, then this class's version and kind; Load reads them in the same
        /// order.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write7BitEncodedInt32((int)mCommandType);
        }

        public override void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            base.Load(registry, reader);

            // Only one version exists, so this value isn't used to choose a branch.
            ushort version = reader.ReadVersion(cVersion);
            mCommandType = (CommandType)reader.Read7BitEncodedInt32();
        }

        public override void PostDeserialize(RTSSimulation sim)
        {
            base.PostDeserialize(sim);
        }
    }
}
