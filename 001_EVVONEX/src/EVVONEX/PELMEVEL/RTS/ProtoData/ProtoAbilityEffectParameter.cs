namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// The tunable values of an ability effect that skills and parameter-mod effects can change.
    /// Stored in the data file as its number (7-bit), so values are only ever added before
    /// cMaxCount. UtilityExtensions.GetParameterType gives the value type of each.
    /// </summary>
    public enum ProtoAbilityEffectParameter
    {
        Amount,
        Duration,
        Radius,
        Chance,
        CritChance,
        CritModifier,
        Count,
        cMaxCount
    }
}
