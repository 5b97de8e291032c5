namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Names the builder commands share.
    /// </summary>
    public static class Static
    {
        /// <summary>
        /// The family of the god tower buildings (ProtoBuilding.Family).
        /// </summary>
        public const string cGodTowerFamily = "god tower";

        /// <summary>
        /// The quest event fired when the temple has been changed.
        /// </summary>
        public const string cEventToken_TempleChange = "templeChange";
    }
}
