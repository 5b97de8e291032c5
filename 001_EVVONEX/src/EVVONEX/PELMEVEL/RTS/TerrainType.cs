namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Terrain kinds, bit indices of MapGridTerrain.TerrainTypes; cMaxCount is their number.
    /// </summary>
    public enum TerrainType
    {
        Land,
        Water,
        Air,
        cMaxCount
    }
}
