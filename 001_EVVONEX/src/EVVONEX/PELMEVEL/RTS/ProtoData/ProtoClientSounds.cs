/*
 * Each constant's string is spelled exactly like its own name, so callers name an interface sound
 * through a constant instead of retyping the string.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Names of the client's interface sounds, as passed to BFAudioManager.PlaySound.
    /// </summary>
    public static class ProtoClientSounds
    {
        public const string ui_error = "ui_error";
        /// <summary>
        /// Victory and defeat banner drops are separate constants with distinct sound names.
        /// </summary>
        public const string ui_rewards_banner_drop_victory = "ui_rewards_banner_drop_victory";
        public const string ui_rewards_banner_drop_defeat = "ui_rewards_banner_drop_defeat";
        public const string ui_rewards_counter_loop_xp = "ui_rewards_counter_loop_xp";
        public const string ui_rewards_stamp_card = "ui_rewards_stamp_card";
        public const string ui_rewards_stamp_star = "ui_rewards_stamp_star";
    }
}
