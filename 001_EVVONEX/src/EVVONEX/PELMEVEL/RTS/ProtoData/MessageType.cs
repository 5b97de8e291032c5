namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// How a quest's activation dialog (ShowDialogDefinition.QuestType) is presented: a QuestMessage
    /// dialog, a quest toaster, or the account dialog asking for the player's name. Stored in the
    /// proto data as an int.
    /// </summary>
    /// <remarks>
    /// Not ToasterMessage.MessageType, which says what a toaster holds (text, image, sound).
    /// </remarks>
    public enum MessageType
    {
        Dialog,
        Toaster,
        NameInput,
    }
}
