namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The kinds of campaign.
    /// </summary>
    public enum CampaignType
    {
        SinglePlayer
    }
}
