namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// What a builder building is busy with (RTSBuildingTaskCommand.Task). A building without a
    /// task command is Idle. Some tasks are also written under a second name: None (Idle),
    /// ConstructingBuilding (Constructing, as the UX names the completed construction) and
    /// Collecting (Clearing, whose completion removes the cleared object). Each alias follows
    /// the name it stands for, so ToString gives the first name.
    /// </summary>
    public enum RTSBuildingTask
    {
        Idle,
        None = Idle,
        Producing,
        Constructing,
        ConstructingBuilding = Constructing,
        UpgradingBuilding,
        Clearing,
        Collecting = Clearing,
        Repairing
    }
}
