namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// The display texts of a UX proto (card or ability UX).
    /// </summary>
    public interface IProtoUx
    {
        string FriendlyName { get; }

        string FriendlyDescription { get; }
    }
}
