using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Base of the protos that stand on the map grid (buildings and units): the cells they take
    /// up and the cells others act on them from.
    /// </summary>
    public abstract class ProtoPlaceable : ProtoBase
    {
        private Vec2i16 mFootprint;
        private Vec2i16 mActionFootprint;

        protected ProtoPlaceable()
        {
        }

        /// <summary>
        /// Cells taken up on the grid, counted from the lower-left cell. Zero for units that are
        /// points.
        /// </summary>
        public Vec2i16 Footprint
        {
            get { return mFootprint; }
        }

        /// <summary>
        /// Cells that others attack, heal or spawn around, centred on the footprint.
        /// </summary>
        public Vec2i16 ActionFootprint
        {
            get { return mActionFootprint; }
        }

        /// <summary>
        /// How many cells the action footprint reaches past the footprint on each side. For
        /// example a 2x2 footprint with a 4x4 action footprint grows by 1.
        /// </summary>
        public static int CalculateFootprintGrowth(Vec2i16 footprint, Vec2i16 actionFootprint)
        {
            int growth = (actionFootprint.x - footprint.x) / 2;
            return (growth > 0) ? growth : 0;
        }

        /// <summary>
        /// The box of lower-left cells from which a source of the given (square) footprint and
        /// range reaches a target's action footprint. The box starts at the target's lower-left
        /// corner minus workableOffset and is workableFootprint in size: it spans from the source
        /// standing range cells left of (below) the target to range cells right of (above) it.
        /// </summary>
        public static void CalculateWorkableFootprint(int srcFootprint, Vec2i16 targetActionFootprint, FixedPointNumber srcMaxRange, out Vec2i16 workableOffset, out Vec2i16 workableFootprint)
        {
            int range = srcMaxRange > FixedPointNumber.Zero ? FixedPointNumber.CeilToInt(srcMaxRange) : 0;
            int source = srcFootprint > 0 ? srcFootprint : 0;

            int offset = source + range;
            workableOffset = new Vec2i16(offset, offset);
            workableFootprint = new Vec2i16(targetActionFootprint.x + source + (2 * range) + 1, targetActionFootprint.y + source + (2 * range) + 1);
        }

        /// <summary>
        /// Reads the footprint, then the action footprint (each two Int16: x, y).
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            mFootprint = reader.Read<Vec2i16>();
            mActionFootprint = reader.Read<Vec2i16>();
        }
    }
}
