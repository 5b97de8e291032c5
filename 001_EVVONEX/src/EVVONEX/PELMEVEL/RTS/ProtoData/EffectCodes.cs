namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Bits of ProtoAbility.UsedEffectTypes past the effect types: the lower bits are indexed by
    /// ProtoAbilityEffect.EffectType (one per effect type the ability uses), these mark what the
    /// ability's effects imply.
    /// </summary>
    public enum EffectCodes
    {
        /// <summary>
        /// The ability can't be cast on cells obstructed for deployment.
        /// </summary>
        CantUseInDeploymentObstructions = (int)ProtoAbilityEffect.EffectType.cMaxCount,
    }
}
