namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// The music being played; RTSBaseModeUX.StartMusic switches between them and
    /// GetMusicForState maps each one to its audio track.
    /// </summary>
    public enum MusicState
    {
        None,
        GameStart,
        Builder,
        BattleStart,
        ActiveBattle,
        BattleStop,
        PostBattleVictory,
        PostBattleVictoryShort,
        PostBattleLoss,
        PostBattleLossShort,
        Odyssey,
    }
}
