namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// How a unit picks its targets in battle (see ProtoAITypeExtensions). Stored in
    /// ProtoUnitBehavior as its number (7-bit).
    /// </summary>
    public enum ProtoAIType
    {
        None,
        Fighter,
        Healer,
        Sapper,
        Tower,
        Spawner,
        Civilian,
    }
}
