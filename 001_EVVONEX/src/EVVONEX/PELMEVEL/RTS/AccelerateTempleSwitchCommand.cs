/*
 * Prices and applies a gem purchase that skips the temple switch cooldown, and also the remaining
 * task time when the chosen building is busy. GetCosts converts each remaining duration into a
 * premium gem price through RTSBuilderSim and adds the two prices together. Execute then advances
 * that building's task command to real time and clears the cooldown. Save and Load carry the
 * building id behind a version number.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Serialization;
using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;

#endregion

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// BuildingId is -1 until it is set, and GetCosts and Execute treat a failed lookup of it as
    /// "no building task to pay for".
    /// </summary>
    public sealed class AccelerateTempleSwitchCommand : UserCommand
    {
        public const string cTempleCurrentlyBusy = "Citizens are working here, can't switch Gods";
        public const string cBuilderSimNotSet = "Builder Sim Not Set";

        private const ushort cVersion = 2;

        public int BuildingId = -1;
        
        public AccelerateTempleSwitchCommand()
        {
        }
        /// <summary>
        /// Always returns one gem cost, which is zero when the building is idle and the cooldown
        /// has passed.
        /// </summary>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            Cost[] result = null;
            List<Cost> costs = new List<Cost>();
            var builderSim = sim as RTSBuilderSim;
            var building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);

            FixedPointNumber templeSwitchCost = FixedPointNumber.Zero;

            // The busy building's remaining task time is priced here, so a switch during a job
            // also pays to finish that job.
            if( building != null && building.IsBusy == true )
            {
                templeSwitchCost += builderSim.GetPremiumCostForTime(TimeUtils.ToFixedPointNumber(building.TaskTimeRemaining));
            }

            // Only a cooldown still in the future adds cost; the result is clamped at zero before
            // it is priced.
            if( builderSim.NextAllowedTempleSwitch > sim.Now )
            {
                var remainingSwitchTime	= FixedPointNumber.Max(TimeUtils.ToFixedPointNumber(builderSim.NextAllowedTempleSwitch - builderSim.Now), FixedPointNumber.Zero);
                templeSwitchCost += builderSim.GetPremiumCostForTime(remainingSwitchTime);
			}

            costs.Add(new BuilderResourceCost(RTSResource.gems, templeSwitchCost));


			result = costs.ToArray();

            return result;
        }
        /// <summary>
        /// Only checks that the simulation is a builder simulation; affordability is not checked
        /// here.
        /// </summary>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            bool result = true;

            if (builderSim == null)
            {
                errors.ConditionallyAdd(cBuilderSimNotSet);

                return false;
            }

			return result;
        }

        /// <summary>
        /// The remaining task time is settled before the cooldown is cleared, matching the two
        /// parts that GetCosts charged for.
        /// </summary>
        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            var building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);

            if (building != null)
            {
                var command = building.TaskCommand;
                if (command != null)
                {
                    builderSim.UpdateCommandToCurrentRealTime(command);
                }
            }

            // DateTime.MinValue is earlier than any Now, so the cooldown check in GetCosts stays
            // false until the sim sets a new time.
            builderSim.NextAllowedTempleSwitch = DateTime.MinValue;
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            // BuildingId is written as a fixed four-byte Int32, and Load reads it back with
            // ReadInt32, so the two must stay the same width.
            writer.Write(cVersion);
            writer.Write(BuildingId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            // Data older than version 2 has no building id, and BuildingId then keeps its default
            // of -1.
            ushort dataVersion = reader.ReadVersion(cVersion);

            if (dataVersion >= 2)
            {
                BuildingId = reader.ReadInt32();
            }

        }
    }
}
