namespace EVVONEX.PELMEVEL.ProtoData
{
    /// <summary>
    /// The sources proto data fields are authored in. The value is the bit index in
    /// ProtoAcceptedSourcesAttribute.AcceptedSourcesFlags.
    /// </summary>
    public enum ProtoAcceptedSource
    {
        Crf,
        Json,
    }
}
