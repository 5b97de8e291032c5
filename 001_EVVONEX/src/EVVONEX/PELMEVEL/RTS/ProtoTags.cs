using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Bit indices in ProtoCard.TagBits used outside the card protos. The first ones are the card
    /// kinds of ProtoCard.Tags; the tags after them mark special cards.
    /// </summary>
    public static class ProtoTags
    {
        /// <summary>
        /// Tags that mark cards given out by the game rather than earned by the player.
        /// </summary>
        public enum TagIndex
        {
            /// <summary>
            /// Cards of non-player characters (starter heroes and the like); players don't collect
            /// them. The same bit as ProtoCard.ProtoCardTagBits.Not_A_Card_Delete_Me.
            /// </summary>
            Card_NPC = ProtoCard.ProtoCardTagBits.Not_A_Card_Delete_Me,
        }

        /// <summary>
        /// The card kinds, as in ProtoCard.Tags.
        /// </summary>
        public enum SpecialTags
        {
            Unit = (int)ProtoCard.Tags.unit,
        }
    }
}
