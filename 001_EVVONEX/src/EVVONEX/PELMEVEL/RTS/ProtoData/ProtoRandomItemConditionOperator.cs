namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// How a ProtoRandomItemCondition joins the result of the conditions before it. Stored as its
    /// number (7-bit).
    /// </summary>
    public enum ProtoRandomItemConditionOperator
    {
        And,
        Or,
    }
}
