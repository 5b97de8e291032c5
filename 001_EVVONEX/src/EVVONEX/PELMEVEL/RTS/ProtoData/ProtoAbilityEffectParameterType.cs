namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// The value type of a ProtoAbilityEffectParameter, which decides how modifications of it are
    /// computed.
    /// </summary>
    public enum ProtoAbilityEffectParameterType
    {
        FixedPointNumber,
        TimeSpan,
        Int,
        Boolean,
    }
}
