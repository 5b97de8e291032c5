namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Resources grouped by how a player can make up a shortfall of them.
    /// </summary>
    public static class ResourceCategory
    {
        /// <summary>
        /// The cost resource whose shortfall can be paid with gems (the gem-use dialog prices it).
        /// </summary>
        public const RTSResource GemPaid = RTSResource.gold;
    }
}
