using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Section of ProtoGlobals: the social reward points a player earns for feed responses and
    /// gifts, and the daily cap on them.
    /// </summary>
    public sealed class ProtoSocialGlobals
    {
        public int PointsForLike = 1;
        public int PointsForComment = 1;
        public int PointsForView = 1;
        public int PointsForReshare = 1;
        public int PointsForThank = 1;
        public int PointsForGiftClaim = 1;

        /// <summary>
        /// Most points a player can be rewarded in one day.
        /// </summary>
        public int PointsDailyCap = 100;

        public ProtoSocialGlobals()
        {
        }

        /// <summary>
        /// Seven 7-bit ints in declaration order: like, comment, view, reshare, thank, gift claim,
        /// daily cap.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            PointsForLike = reader.Read7BitEncodedInt32();
            PointsForComment = reader.Read7BitEncodedInt32();
            PointsForView = reader.Read7BitEncodedInt32();
            PointsForReshare = reader.Read7BitEncodedInt32();
            PointsForThank = reader.Read7BitEncodedInt32();
            PointsForGiftClaim = reader.Read7BitEncodedInt32();
            PointsDailyCap = reader.Read7BitEncodedInt32();
        }
    }
}
