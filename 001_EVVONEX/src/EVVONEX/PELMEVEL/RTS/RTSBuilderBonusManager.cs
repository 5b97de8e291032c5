using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Bonuses on what the builder's buildings yield.
    /// </summary>
    public static class RTSBuilderBonusManager
    {
        /// <summary>
        /// The extra fraction of a collected resource: the current god's builder rate bonus for
        /// it (ProtoGod.GetBuilderResourceRateBonus). Zero without a god or a proto resource of
        /// that type. For example a bonus of 0.1 adds 10 to a collection of 100.
        /// </summary>
        public static FixedPointNumber GetResourceModifier(RTSBuilderSim sim, RTSResource resource)
        {
            if (sim == null)
            {
                return FixedPointNumber.Zero;
            }

            ProtoGod god = sim.GetCurrentGod();
            if (god == null)
            {
                return FixedPointNumber.Zero;
            }

            foreach (ProtoResource protoResource in RTSData.LoadedData.GetProtoInstances<ProtoResource>())
            {
                if (protoResource.ResourceType == resource)
                {
                    return god.GetBuilderResourceRateBonus(protoResource);
                }
            }
            return FixedPointNumber.Zero;
        }
    }
}
