namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Proto data names of the gods' settings.
    /// </summary>
    public static class RTSGOD
    {
        /// <summary>
        /// The property bag with the resource and price of a temple switch.
        /// </summary>
        public const string FavorTempleSwitchCost = "favor_temple_switch_cost";
    }
}
