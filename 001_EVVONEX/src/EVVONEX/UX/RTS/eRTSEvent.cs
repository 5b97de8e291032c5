using EVVONEX.PELMEVEL.RTS;

namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// RTSSimEvent.Type values as the build mode UX switches on them (RTSBuildModeUX
    /// .HandleBuilderSimEvent; the type is an int, so these are int constants). Each is the
    /// RTSBuilderEvents.BuilderEvents value the builder sim raises the event with, matched by what
    /// the handler reads from the event (e.g. PlaceFoundation reads mBoolValue, which SimEventPlace
    /// sets as "select after placement"; RemoveAmbientSpawn reads the ambient handle in Value1, as
    /// SimEventAmbientExpired sends it).
    /// </summary>
    public static class eRTSEvent
    {
        public const int AddBuilderObject = (int)RTSBuilderEvents.BuilderEvents.Buy;
        public const int PlaceFoundation = (int)RTSBuilderEvents.BuilderEvents.Place;
        public const int BuildingMoved = (int)RTSBuilderEvents.BuilderEvents.Move;
        public const int BuildingDestroyed = (int)RTSBuilderEvents.BuilderEvents.Delete;
        public const int BuildingTaskCompleted = (int)RTSBuilderEvents.BuilderEvents.BuildingTaskCompleted;
        /// <summary>
        /// Forwarded to the building's UX, which plays the collection effects.
        /// </summary>
        public const int UnitComponentUpdated = (int)RTSBuilderEvents.BuilderEvents.ResourcesCollected;
        public const int BuildingUpgraded = (int)RTSBuilderEvents.BuilderEvents.BuildingUpgradeComplete;
        public const int DebugMessage = (int)RTSBuilderEvents.BuilderEvents.DebugMessage;
        public const int ShowQuickCodex = (int)RTSBuilderEvents.BuilderEvents.CodexChanged;
        /// <summary>
        /// Value1 is the card's inventory index, InstanceID the building it is socketed in
        /// (SimEventCardUpgraded).
        /// </summary>
        public const int CardAddedToDeck = (int)RTSBuilderEvents.BuilderEvents.CardUpgraded;
        /// <summary>
        /// Handled by HandleTempleChanged.
        /// </summary>
        public const int ClearSceneryFromPos = (int)RTSBuilderEvents.BuilderEvents.TempleChanged;
        public const int BuildingRotated = (int)RTSBuilderEvents.BuilderEvents.BuildingRotated;
        public const int WallSocketChanged = (int)RTSBuilderEvents.BuilderEvents.WallSocketChange;
        public const int QuestFireEventFinished = (int)RTSBuilderEvents.BuilderEvents.QuestUpdate;
        /// <summary>
        /// Data is the AI battle's ProtoId.
        /// </summary>
        public const int LaunchAIBattle = (int)RTSBuilderEvents.BuilderEvents.TriggerAIBattle;
        /// <summary>
        /// Data is the PvE battle's name.
        /// </summary>
        public const int LaunchPVEBattle = (int)RTSBuilderEvents.BuilderEvents.TriggerPveBattle;
        public const int PandoraBoxItemsGranted = (int)RTSBuilderEvents.BuilderEvents.PandorasBoxItemsGranted;
        /// <summary>
        /// The army's battle abilities changed, so the troops on show are rebuilt.
        /// </summary>
        public const int UpdateBuilderTroopUX = (int)RTSBuilderEvents.BuilderEvents.BattleAbilitiesChanged;
        /// <summary>
        /// Data is the BattleCompletedEvent of a battle whose outcome was forced (DebugForcedWin).
        /// </summary>
        public const int BattleCompleted = (int)RTSBuilderEvents.BuilderEvents.DebugForcedWin;
        public const int AddAmbientSpawn = (int)RTSBuilderEvents.BuilderEvents.AmbientSpawned;
        public const int RemoveAmbientSpawn = (int)RTSBuilderEvents.BuilderEvents.AmbientExpired;

        /// <summary>
        /// Events the builder sim raises no such event for. Their values are apart from every
        /// BuilderEvents value and from -1 (an unset Type), and differ from each other.
        /// </summary>
        public const int DestroyBuilding = -100;
        public const int EntityRemoved = -101;
        public const int SimObjSetState = -102;
    }
}
