namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Names of the quest events (EventDescription's first part) that are written by name.
    /// </summary>
    public static class EventLibrary
    {
        public enum EventType
        {
            /// <summary>
            /// A card pack (chest) was opened.
            /// </summary>
            openCardPack
        }
    }
}
