namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// A proto that playing its card in battle brings in through an ability (a unit summoned, a
    /// spell cast).
    /// </summary>
    public interface IPlayableProtoObject
    {
        /// <summary>
        /// The ability run when the card is played.
        /// </summary>
        ProtoAbility PlayCardAbility { get; }
    }
}
