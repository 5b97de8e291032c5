namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The unit is showing a distraction effect.
    /// </summary>
    public sealed class UnitPerformingDistractionEvent : RTSBattleSimUxEvent
    {
        /// <summary>
        /// None is the default value of Kind, so an event whose Kind was never set reports neither
        /// IsStart nor IsEnd.
        /// </summary>
        public enum EventKind
        {
            /// <summary>
            /// Kept first so a freshly constructed event is neither a start nor an end until Kind
            /// is assigned.
            /// </summary>
            None,

            Started,
            Finished
        }

        /// <summary>
        /// Determine whether or not this is the beginning of a distraction effect.
        /// </summary>
        public bool IsStart { get { return Kind == EventKind.Started; } }

        /// <summary>
        /// Determine whether or not this is the end of a distraction effect.
        /// </summary>
        public bool IsEnd { get { return Kind == EventKind.Finished; } }

        /// <summary>
        /// The specific kind of event being raised (e.g. starting, finishing).
        /// </summary>
        public EventKind Kind;

        /// <summary>
        /// The unit causing the distraction. This is the unit that should be showing the effect.
        /// </summary>
        public int DistractorUnitId = -1;
    }

    /// <summary>
    /// The unit has been distracted.
    /// </summary>
    public sealed class UnitDistractedEvent : RTSBattleSimUxEvent
    {
        /// <summary>
        /// Same shape as the distraction effect enum, but this one describes the unit being
        /// distracted rather than the unit causing it.
        /// </summary>
        public enum EventKind
        {
            None,

            Started,
            Finished
        }

        /// <summary>
        /// Determine whether or not this is the beginning of a distracted state.
        /// </summary>
        public bool IsStart { get { return Kind == EventKind.Started; } }

        /// <summary>
        /// Determine whether or not this is the end of a distracted state.
        /// </summary>
        public bool IsEnd { get { return Kind == EventKind.Finished; } }

        /// <summary>
        /// The specific kind of event being raised (e.g. starting, finishing).
        /// </summary>
        public EventKind Kind;

        /// <summary>
        /// The cause of the distraction.
        /// </summary>
        public BattleEventInstigatorData Instigator = BattleEventInstigatorData.Null;

        /// <summary>
        /// The unit which is distracted. This is the unit that should be showing the effect.
        /// </summary>
        public int TargetId = -1;

        /// <summary>
        /// Life time handle representing the distracted status to disambiguate multiple stacked 
        /// instances of the effect.
        /// </summary>
        public EffectLifeTimeHandle ExpirationHandle = EffectLifeTimeHandle.Null;
    }

    /// <summary>
    /// The unit has self destructed.
    /// </summary>
    public sealed class UnitSelfDestructEvent : RTSBattleSimUxEvent
    {
        /// <summary>
        /// Aborted is a third outcome: an aborted self destruct reports neither IsStart nor IsEnd,
        /// so listeners must check Kind to see it.
        /// </summary>
        public enum EventKind
        {
            None,

            Started,
            /// <summary>
            /// A self destruct ends either here or at Finished, and only Finished makes IsEnd true.
            /// </summary>
            Aborted,
            Finished
        }

        /// <summary>
        /// Determine whether or not this is the beginning of a self destruct.
        /// </summary>
        public bool IsStart { get { return Kind == EventKind.Started; } }

        /// <summary>
        /// Determine whether or not this is the end of self destruct.
        /// </summary>
        public bool IsEnd { get { return Kind == EventKind.Finished; } }

        /// <summary>
        /// The specific kind of event being raised (e.g. starting, finishing).
        /// </summary>
        public EventKind Kind;

        /// <summary>
        /// The cause of the self destruct.
        /// </summary>
        public BattleEventInstigatorData Instigator = BattleEventInstigatorData.Null;

        /// <summary>
        /// The unit which is self destructing. 
        /// </summary>
        public int TargetId = -1;
    }

    /// <summary>
    /// A property of the unit has changed.
    /// </summary>
    public sealed class UnitPropertyChangedEvent : RTSBattleSimUxEvent
    {
        /// <summary>
        /// The cause of the event that triggered this.
        /// </summary>
        public BattleEventInstigatorData Instigator = BattleEventInstigatorData.Null;

        /// <summary>
        /// The unit which is affected.
        /// </summary>
        public int UnitId = -1;

        /// <summary>
        /// The property being changed.
        /// </summary>
        public UnitSetPropertyType Property = UnitSetPropertyType.cMaxCount;

        /// <summary>
        /// If the property is false. 
        /// </summary>
        public bool PropertyIsFalse { get { return PropertyValue.IsZero; } }

        /// <summary>
        /// If the property is true.
        /// </summary>
        public bool PropertyIsTrue { get { return PropertyValue.IsGreaterThanZero; } }

        /// <summary>
        /// The new value of the property.
        /// </summary>
        public EVVONEX.Core.Math.FixedPointNumber PropertyValue = EVVONEX.Core.Math.FixedPointNumber.NegativeOne;
    }
}
