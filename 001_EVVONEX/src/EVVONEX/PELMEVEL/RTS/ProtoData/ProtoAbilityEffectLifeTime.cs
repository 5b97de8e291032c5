namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// How long a lasting ability effect stays on its target. Stored in the data file as its
    /// number (7-bit).
    /// </summary>
    public enum ProtoAbilityEffectLifeTime
    {
        /// <summary>Until the effect's duration has passed.</summary>
        Duration,
        /// <summary>While the unit that applied it is alive.</summary>
        InstigatorIsAlive,
        /// <summary>Until the battle ends.</summary>
        Indefinite,
        /// <summary>For the main effect's duration, as modified by skills.</summary>
        Limited,
    }
}
