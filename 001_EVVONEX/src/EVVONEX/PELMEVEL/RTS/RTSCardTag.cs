using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Bit indices of ProtoCard.TagBits that tell unit and spell cards apart; they are the
    /// ProtoCard.Tags of the same names.
    /// </summary>
    public enum RTSCardTag
    {
        Unit = (int)ProtoCard.Tags.unit,
        Spell = (int)ProtoCard.Tags.spell
    }
}
