namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The resources a player holds. The builder keeps one amount and one cap per resource,
    /// indexed by the value (RTSBuilderSim.cMaxBuilderResources slots, gold up to ichor), and the
    /// binary data stores a resource as one byte.
    /// The lowercase names are the resources' own names (the names of the proto resources, e.g.
    /// "gold"). The other names are aliases the code also writes for the same resource: the
    /// capitalised spellings (Gold, Wood, ...), and the older names minerals/Ore (gold),
    /// GoldShard (wood, bought with gems at the gold price), premium (gems), MedalOfHonor,
    /// Mana and FriendCardReuse (honor, the social currency) and QuestKey (keys).
    /// cActionPoints (also written Energy, ResourceGenerator and All) is no stored resource:
    /// an economic boost listing it affects every producer, whatever it produces.
    /// Each alias follows the name it stands for, so the names stay sorted by value and
    /// ToString gives the lowercase name.
    /// cMaxResources stands for "no resource".
    /// </summary>
    public enum RTSResource : byte
    {
        gold,
        Gold = gold,
        minerals = gold,
        Ore = gold,
        wood,
        Wood = wood,
        GoldShard = wood,
        stone,
        Stone = stone,
        Iron,
        IronCopper,
        Adamantine,
        gems,
        Gems = gems,
        premium = gems,
        food,
        Food = food,
        trophies,
        Trophy = trophies,
        honor,
        Honor = honor,
        MedalOfHonor = honor,
        Mana = honor,
        FriendCardReuse = honor,
        keys,
        QuestKey = keys,
        ichor,
        cActionPoints,
        Energy = cActionPoints,
        ResourceGenerator = cActionPoints,
        All = cActionPoints,
        cMaxResources
    }
}
