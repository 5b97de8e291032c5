namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// A proto that a card plays or places (building, unit, spell, ability, boost): the XP curve
    /// of its sub-levels and the proto its card becomes at the next star.
    /// </summary>
    public interface IProtoAssociatedWithCard
    {
        /// <summary>
        /// XP needed per sub-level, or null when the proto doesn't level.
        /// </summary>
        ProtoCurve XPCurve { get; }

        /// <summary>
        /// The proto of the next star, or ProtoId.Null at the last one.
        /// </summary>
        ProtoId UpgradeToId { get; }
    }
}
