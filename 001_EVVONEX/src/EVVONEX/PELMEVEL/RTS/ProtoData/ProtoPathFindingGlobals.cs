using System;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Section of ProtoGlobals: budgets and cache lifetimes of the battle path finder.
    /// </summary>
    public sealed class ProtoPathFindingGlobals
    {
        /// <summary>
        /// Initial capacity of the path finder's node heap.
        /// </summary>
        public int InitialNodeHeapSize = 256;

        /// <summary>
        /// Most path searches run in one battle frame.
        /// </summary>
        public int MaxPathFindOperationsPerFrame = 4;

        /// <summary>
        /// Most units that look for new targets in one battle frame.
        /// </summary>
        public int MaxUnitsAllowedToSearchForTargetsPerFrame = 8;

        /// <summary>
        /// Walls destroyed before unit paths are recomputed.
        /// </summary>
        public int WallsRemovedBeforePathRefresh = 1;

        /// <summary>
        /// How long a unit group keeps a computed path.
        /// </summary>
        public TimeSpan CachedPathsLifeTime = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A cached path is dropped once this many buildings have fallen since it was computed.
        /// </summary>
        public int CachedPathsLifeTimeInBuildingsRemainingDiff = 1;

        /// <summary>
        /// Time between updates of the high-water mark of units attacking one building.
        /// </summary>
        public TimeSpan MaxNumberOfAttackUnitsHighWaterMarkLastUpdateCooldown = TimeSpan.FromSeconds(1);

        public ProtoPathFindingGlobals()
        {
        }

        /// <summary>
        /// Reads in declaration order; ints are 7-bit, times are 7-bit tick counts.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            InitialNodeHeapSize = reader.ReadPositiveInt32();
            MaxPathFindOperationsPerFrame = reader.ReadPositiveInt32();
            MaxUnitsAllowedToSearchForTargetsPerFrame = reader.ReadPositiveInt32();
            WallsRemovedBeforePathRefresh = reader.ReadPositiveInt32();
            CachedPathsLifeTime = reader.ReadGameTime();
            CachedPathsLifeTimeInBuildingsRemainingDiff = reader.ReadPositiveInt32();
            MaxNumberOfAttackUnitsHighWaterMarkLastUpdateCooldown = reader.ReadGameTime();
        }
    }
}
