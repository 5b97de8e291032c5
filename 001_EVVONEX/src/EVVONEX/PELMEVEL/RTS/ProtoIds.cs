namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Names of the protos the client looks up by name (used with nameof).
    /// </summary>
    public static class ProtoIds
    {
        /// <summary>
        /// The FTUE quest in which the first card pack is opened.
        /// </summary>
        public const string ftue_card_pack = "ftue_card_pack";

        /// <summary>
        /// The property bag holding the texts of the reward screen.
        /// </summary>
        public const string ui_reward_screen_text = "ui_reward_screen_text";
    }
}
