namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// What a team-wide bonus changes. The values index UnitTeamGlobalBonusTypesState's two slots.
    /// </summary>
    public enum UnitTeamGlobalBonusType
    {
        ManaCost,
        WorkOutput
    }
}
