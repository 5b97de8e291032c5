namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Kinds of stun, bit indices of a unit's stun immunities (CachedUnitValues). Generic (0) is
    /// the plain stun that no immunity blocks; cMaxCount stands for none.
    /// </summary>
    public enum StunEffectType
    {
        Generic,
        cMaxCount
    }
}
