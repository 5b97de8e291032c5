namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// What a ProtoRandomItemCondition tests. Stored as its number (7-bit).
    /// </summary>
    public enum ProtoRandomItemConditionType
    {
        /// <summary>The player's level is at least the condition's value.</summary>
        PlayerLevel,
    }
}
