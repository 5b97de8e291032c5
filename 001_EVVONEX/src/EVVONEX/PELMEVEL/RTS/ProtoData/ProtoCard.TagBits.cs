namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Bit indices in TagBits used by the card rules and the UI. Bits 0 to 8 are the card kinds of
    /// ProtoCard.Tags; the bits after them mark special cards.
    /// </summary>
    public sealed partial class ProtoCard
    {
        public const int TAG_Spell = (int)Tags.spell;

        /// <summary>
        /// Cards the UI asks the player to confirm before buying; listed after the other cards.
        /// </summary>
        public const int TAG_UIConfirmPurchase = ProtoCardTagBits.Battle_Pos + 1;

        public static class ProtoCardTagBits
        {
            public const int Is_Building = (int)Tags.building;

            /// <summary>
            /// Cards given out by the game rather than collected (NPC cards such as starter
            /// heroes); they don't count as new cards in rewards.
            /// </summary>
            public const int Not_A_Card_Delete_Me = (int)Tags.cMaxCount;

            /// <summary>
            /// Cards that may be put in the battle deck.
            /// </summary>
            public const int Battle_Pos = Not_A_Card_Delete_Me + 1;
        }
    }
}
