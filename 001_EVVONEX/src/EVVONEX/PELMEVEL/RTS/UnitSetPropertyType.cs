namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Properties an ability effect can set on a unit (UnitSetPropertyEffect); each maps to the
    /// RTSBattleObject flag of the same name. cMaxCount stands for none.
    /// </summary>
    public enum UnitSetPropertyType
    {
        CannotTakeDamage,
        CannotTakeDamageFtueHack,
        CannotBeHealed,
        IsProtectedFromSpellsByAbilityCaster,
        cMaxCount
    }
}
