using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A scheduled event that is a tournament. Tournaments are left out of the scheduled event
    /// table sent to the server (ScheduledEventManager).
    /// </summary>
    public sealed class TournamentEvent : ProtoScheduledEvent
    {
        public TournamentEvent()
        {
            Type = EventType.Tournament;
        }
    }
}
