namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Bit indices in ProtoCard.TagBits under the names the card rules use for them.
    /// </summary>
    public static class ProtoTag
    {
        /// <summary>
        /// Cards that exist only to be fused into others; they give their own XP value.
        /// </summary>
        public const int FusionMaterial = (int)ProtoCard.Tags.material;
    }
}
