namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The stats a card's natural stars boost.
    /// </summary>
    public enum NaturalStarBoosts
    {
        Damage,
        HP,
        Production
    }
}
