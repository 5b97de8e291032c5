/*
 * Runs a fixed-step real-time strategy simulation, in either game-time or real-time mode, over a
 * time-ordered linked list of commands. UpdateGame turns external frame time into whole steps;
 * each step processes due commands, runs the overridable game logic and advances the tick. Queued
 * commands can be written to a SimulationFilm for recording, or taken only from replay data during
 * playback. Sim events reach OnSimEvent directly or are held in one of two queues until a listener
 * is ready or the caller dequeues them. Save and Load must keep the same field order, and
 * PostDeserialize then rebuilds the map grid and re-binds the commands.
 */
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.ProtoData;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS
{
    public abstract class RTSSimulation : IRegisteredSerializable, IDisposable
    {
        public const int cInvalidTick = Int32.MinValue;
        public delegate void SimEventHandler(RTSSimEvent simEvent);

        // Flags that do not need serialization intentionally for simplicity, and because they cannot be set before the simulation is up and running...
        enum RuntimeFlags
        {
            WillHaveUxListener = 0,
            QueueSimEvents,
            IsFilmReplaying,
            IsFilmRecording,
            IsFilmRecordingUxEvents,
            DevModeOn,
            SimEndReached,
            IsQuittingReplay,
            RecordTelemetry,
            cMaxCount
        };

        enum SerializedFlags
        {
            HasDebugFlags = 0,
        };

        /// <summary>
        /// Bit positions come from RuntimeFlags. Its nine entries before cMaxCount fit easily in
        /// the 32 bits. These flags are never written by Save.
        /// </summary>
        private BitVector32 mRuntimeFlags = new BitVector32();
        /// <summary>
        /// Only this vector is persisted, so HasDebugFlags survives a save and load while the
        /// runtime flags do not.
        /// </summary>
        private BitVector32 mSerializedFlags = new BitVector32();

        // The simulation does not own the delegates
        public SimEventHandler OnSimEvent;

        // Time related values, not serialized
        public static readonly TimeSpan cInvalidGameTime = TimeSpan.MinValue;
        public static readonly TimeSpan cDefaultGameTimeDelta = TimeSpan.FromTicks(1000000); // 100ms by default

        // Debug Flags
        public static bool DebugEnv = false;

        /// <summary>
        /// The getter always returns false and the setter discards its value, so pausing the editor
        /// from the sim has no effect here.
        /// </summary>
        public bool PauseEditorOnNextUpdate 
        {
            get { return false; }
            set { }
        }
        public static bool EnablePauseEditorOnNextUpdate
        {
            get { return false; }
            set { }
        }

        public bool HandlePauseEditor()
		{
			return false;
		}


        public void ClearPauseEditorData()
        {
        }


        // Runtime flags constructed after simulation is initialized
        public bool HasDebugFlags
        {
            // Load uses this bit to decide whether a debug bitset follows in the stream, so it
            // must match what Save wrote.
            get { return mSerializedFlags[(int)SerializedFlags.HasDebugFlags]; }
            private set { mSerializedFlags[(int)SerializedFlags.HasDebugFlags] = value; }
        }
        public bool WillHaveUxListener
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.WillHaveUxListener]; }
            set { mRuntimeFlags[(int)RuntimeFlags.WillHaveUxListener] = value; }
        }
        public bool QueueSimEvents
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.QueueSimEvents]; }
            set { mRuntimeFlags[(int)RuntimeFlags.QueueSimEvents] = value; }
        }
        public bool IsReplay
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.IsFilmReplaying]; }
            private set { mRuntimeFlags[(int)RuntimeFlags.IsFilmReplaying] = value; }
        }
        public bool IsRecording
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.IsFilmRecording]; }
            private set { mRuntimeFlags[(int)RuntimeFlags.IsFilmRecording] = value; }
        }
        public bool IsRecordingUxEvents
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.IsFilmRecordingUxEvents]; }
            private set { mRuntimeFlags[(int)RuntimeFlags.IsFilmRecordingUxEvents] = value; }
        }
        public bool DevModeOn
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.DevModeOn]; }
            set { mRuntimeFlags[(int)RuntimeFlags.DevModeOn] = value; }
        }
        public bool SimEndReached
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.SimEndReached]; }
            protected set { mRuntimeFlags[(int)RuntimeFlags.SimEndReached] = value; }
        }
        public bool IsQuittingReplay
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.IsQuittingReplay]; }
            protected set { mRuntimeFlags[(int)RuntimeFlags.IsQuittingReplay] = value; }
        }

        public bool RecordTelemetry
        {
            get { return mRuntimeFlags[(int)RuntimeFlags.RecordTelemetry]; }
            private set { mRuntimeFlags[(int)RuntimeFlags.RecordTelemetry] = value; }
        }
        /// <summary>
        /// A single film slot serves both recording and playback. The IsReplay and IsRecording
        /// flags tell which role it has.
        /// </summary>
        protected SimulationFilm Film { get { return mFilm; } }
        public string FilmReplayKey { get; set; }

        private SimulationFilm mFilm = null;
        internal Queue<SimulationFilm.FrameData> FilmPlaybackUxFramesQueue;

        /// <summary>
        /// The list stays ordered by due time, so ProcessCommands only ever has to look at the
        /// front node.
        /// </summary>
        public LinkedList<RTSSimCommand> Commands { get; private set; }
        public int DebugCommandsProcessed { get; private set; }

        // The real world time that this simulation was created/started
        public DateTime DebugRealStartTime { get; protected set; }

        public SimulationTelemetry Telemetry { get; private set; }

        public ProtoMap Map { get; private set; }
        public MapGrid Grid { get; private set; }

        protected EVVONEX.Core.Random mRand = null;
        public EVVONEX.Core.Random Rand { get { return mRand; } }

        /// <summary>
        /// This stays null unless InitializeDebugFlags ran, which needs BF_DEBUG at the call site.
        /// </summary>
        private BitSet mDebugFlags = null;

        protected DateTime mCurrentRealTime;

        // Real/current/now are NOT serialized: need to reset this property if sim is serialized (usually should always start at DateTime.Min)
        public DateTime Now { get { return mCurrentRealTime; } }

        public void SetInitialTime(DateTime now)
        {
            mCurrentRealTime = now;
        }

        public TimeSpan CurrentGameTime { get; protected set; }
        public bool GameHasStarted { get; protected set; }
        public TimeSpan GameTimeDelta { get; set; }

        public int UpdateTick { get; private set; }

        public InstanceTable InstanceTable { get; protected set; }

        /// <summary>
        /// The sign of CurrentGameTime picks the mode. cInvalidGameTime is TimeSpan.MinValue, so a
        /// fresh sim is in real-time mode until a subclass sets CurrentGameTime to zero or more.
        /// </summary>
        public bool UsesRealTime { get { return CurrentGameTime < TimeSpan.Zero; } }
        public bool UsesGameTime { get { return CurrentGameTime >= TimeSpan.Zero; } }

        /// <summary>
        /// This is the total external time fed to UpdateGame. CurrentGameTime trails it by less
        /// than one GameTimeDelta, and that remainder carries into the next call.
        /// </summary>
        private TimeSpan mCurrentUpdateGameTime = TimeSpan.Zero;

        private List<RTSSimEvent> mQueuedSimEventsForFutureUxListener = null;
        private List<RTSSimEvent> mQueuedSimEvents = null;

        /// <summary>
        /// This is true while a listener is only promised and no delegate is attached yet. During
        /// that time RaiseSimEvent buffers events instead of dropping them.
        /// </summary>
        public bool HasUxEventListener { get { return WillHaveUxListener || (OnSimEvent != null); } }

        public RTSSimulation()
        {
            DebugRealStartTime = DateTime.MinValue;
            // Starting with an invalid game time puts the sim in real-time mode until game time is
            // set.
            CurrentGameTime = RTSSimulation.cInvalidGameTime;
            GameTimeDelta = RTSSimulation.cDefaultGameTimeDelta;
            Commands = new LinkedList<RTSSimCommand>();
            InstanceTable = new InstanceTable();
        }

        public virtual void Dispose()
        {
            ClearPauseEditorData();
        }

        /// <summary>
        /// This is done because the map cannot be serialized in the sim.
        /// </summary>
        /// <param name="map"></param>
        protected void SetupMap(ProtoMap map)
        {
            // A null map trips the assert and leaves any previous Map and Grid unchanged.
            if (map == null)
            {
                BFDebug.Assert("map != null");
                return;
            }

            Map = map;
            // The grid is always rebuilt from the map, which is why PostDeserialize calls this
            // after Load restores only the Map reference.
            Grid = new MapGrid(Map, this);
        }

        /// <summary>
        /// NOTE: Must setup the map BEFORE the seed! Use SetupMap.
        /// </summary>
        /// <param name="seed"></param>
        public void SetupRandomSeed(long seed)
        {
            // The seed may be set only once. Load assigns mRand directly, so calling this after a
            // load would trip the assert.
            BFDebug.Assert(mRand == null);

            long randSeed = (seed);
            mRand = new EVVONEX.Core.Random(randSeed);
        }

        public virtual void Update(DateTime time)
        {
            // The base class only checks the mode here. It neither advances mCurrentRealTime nor
            // processes commands.
            if (!UsesRealTime)
            {
                BFDebug.Assert("Trying to update the simulation when UsesRealTime==false: {0}", this);
                return;
            }
        }

        public void UpdateGame(TimeSpan deltaTime)
        {
            if (!UsesGameTime)
            {
                BFDebug.Assert("Trying to update the game simulation when it doesn't use GameTime: {0}", this);
                return;
            }

            // Wait until we have commands to process before updating the sim (the sim can be "started" but has no commands until they are recorded for film)
            if (!GameHasStarted && Commands.Count == 0)
            {
                return;
            }

            if (GameHasStarted && DebugRealStartTime == DateTime.MinValue)
            {
                DebugRealStartTime = DateTime.UtcNow;
            }

            // Example with a 100ms delta and CurrentGameTime 0: a 250ms frame gives a timeDelta of
            // 250ms, which is 2 steps. CurrentGameTime ends at 200ms and the extra 50ms is kept in
            // the accumulator. A later 60ms frame makes 310 against 200, which gives 1 more step.
            mCurrentUpdateGameTime += deltaTime;

            var timeDelta = mCurrentUpdateGameTime - CurrentGameTime;

            if (timeDelta < GameTimeDelta)
            {
                return;
            }

            // Integer division drops the partial step, and that part is caught up on a later call.
            var numDeltaUpdates = timeDelta.Ticks / GameTimeDelta.Ticks;

            while (numDeltaUpdates-- > 0)
            {
                // Commands are processed before the logic of each step, so a command due at time T
                // takes effect in the step that starts at T.
                ProcessCommands();

                if (RecordTelemetry)
                    Telemetry.BeginGameUpdate();

                UpdateGameLogic();

                if (RecordTelemetry)
                    Telemetry.EndGameUpdate();

                // UpdateTick and CurrentGameTime advance together once per step, so a tick always
                // equals (CurrentGameTime - starting game time) / GameTimeDelta.
                UpdateTick++;

                CurrentGameTime += GameTimeDelta;
            }
        }

        protected virtual void UpdateGameLogic()
        {
        }

        public static bool IsGameTimeValid(TimeSpan gameTime)
        {
            return gameTime >= TimeSpan.Zero;
        }
        public static bool IsGameTimeInvalid(TimeSpan gameTime)
        {
            return gameTime < TimeSpan.Zero;
        }

        /// <summary>
        /// Returns an absolute deadline, not a duration. For example, with CurrentGameTime at 5s
        /// and a 2s duration, the result is 7s. Failures return cInvalidGameTime, which
        /// IsGameTimeInvalid recognises because it is negative.
        /// </summary>
        public TimeSpan GameTimerCreate(FixedPointNumber duration)
        {
            if (!UsesGameTime)
            {
                BFDebug.Assert("UsesGameTime");
                return RTSSimulation.cInvalidGameTime;
            }

            if (duration < FixedPointNumber.Zero)
            {
                BFDebug.Assert("duration >= 0: {0}", duration);
                return RTSSimulation.cInvalidGameTime;
            }

            // The fixed-point seconds value is converted by TimeUtils.ToTimeSpan before it is
            // added to the current game time.
            var durationTimeSpan = TimeUtils.ToTimeSpan(duration);
            return CurrentGameTime + durationTimeSpan;
        }

        public TimeSpan GameTimerCreate(TimeSpan duration)
        {
            if (!UsesGameTime)
            {
                BFDebug.Assert("UsesGameTime");
                return RTSSimulation.cInvalidGameTime;
            }

            if (duration < TimeSpan.Zero)
            {
                BFDebug.Assert("duration >= 0: {0}", duration);
                return RTSSimulation.cInvalidGameTime;
            }

            return CurrentGameTime + duration;
        }

        public void ClearFilm() 
        {
            // The film is detached from the sim before the reference is dropped, and all three
            // film flags are reset, so recording or playback can be set up again.
            if (mFilm != null)
                mFilm.SetSimulation(null);
            IsReplay = false;
            IsRecording = false;
            IsRecordingUxEvents = false;
            mFilm = null;
        }

        protected void SetFilmStartTime(DateTime startTime)
        {
            if (mFilm == null)
            {
                BFDebug.Assert("mFilm != null");
                return;
            }

            if (!IsRecording)
            {
                BFDebug.Assert("Trying to set film start time but IsRecording is not set");
                return;
            }

            mFilm.StartTime = startTime;
        }

        protected void SetFilmLengthToCurrent()
        {
            if (mFilm == null)
            {
                BFDebug.Assert("mFilm != null");
                return;
            }

            if (!IsRecording)
            {
                BFDebug.Assert("Trying to set film length but IsRecording is not set");
                return;
            }

            // CalculateLength(true) computes the film length from the film's own data. This only
            // updates the length and does not stop recording.
            mFilm.Length = mFilm.CalculateLength(true);
        }

        public bool DebugRecordUxEvents
        {
            get { return IsRecordingUxEvents; }
            set
            {
                // UX event recording needs an attached film and is refused during replay. This
                // keeps IsRecordingUxEvents and IsReplay from both being set at once.
                if (mFilm == null)
                {
                    BFDebug.Assert("mFilm == null");
                    return;
                }

                if (IsReplay)
                {
                    BFDebug.Assert("Trying to set film recording to include UX event info but IsReplay is set");
                    return;
                }

                IsRecordingUxEvents = value;
            }
        }

        /// <summary>
        /// Recording and playback exclude each other, and an attached film is never replaced.
        /// ClearFilm has to run before a different film can be set.
        /// </summary>
        public void SetFilmRecording(SimulationFilm recording)
        {
            if (recording == null)
            {
                BFDebug.Assert("recording != null");
                return;
            }

            // Cannot already have requested to record
            if (mFilm != null)
            {
                BFDebug.Assert("mFilm == null"); // not an intuitive way to say that we don't want to overwrite the existing recording...
                return;
            }

            // Cannot already have started to replay
            if (IsReplay)
            {
                BFDebug.Assert("Trying to set film recording but IsReplay is set");
                return;
            }

            // Set up the new film recording state
            mFilm = recording;
            mFilm.SetSimulation(this);
            IsRecording = true;

            // When we start, the start time is straightforward
            if (UsesRealTime)
            {
                SetFilmStartTime(Now);
            }
        }

        public void SetFilmPlayback(SimulationFilm recording)
        {
            if (recording == null)
            {
                BFDebug.Assert("recording != null");
                return;
            }

            // Cannot already have requested to record
            if (mFilm != null)
            {
                BFDebug.Assert("mFilm == null");
                return;
            }

            // Cannot already have started to record
            if (IsRecording)
            {
                BFDebug.Assert("Trying to set film playback but IsRecording is set");
                return;
            }

            // Set up the new film playback state
            mFilm = recording;
            mFilm.SetSimulation(this);
            IsReplay = true;
        }

        internal void StopFilmRecording()
        {
            if (mFilm == null)
            {
                BFDebug.Assert("mFilm != null");
                return;
            }

            // The start-time check comes before the IsRecording check, so a second stop on a
            // recording that already stopped returns quietly without asserting.
            if (!mFilm.IsStartTimeValid)
            {
                BFDebug.Assert("Trying to stop film recording but Film start time isn't set");
                return;
            }

            // Maybe was already stopped...
            if (!IsRecording)
                return;

            IsRecording = false;
            mFilm.Length = mFilm.CalculateLength(true); 
        }


        /// <summary>
        /// Returns one socket coordinate per registered object that has a ProtoBuilding. The
        /// coordinate is derived from the object's position and the building's foundation. Objects
        /// without a building are skipped, and an empty table gives an empty list.
        /// </summary>
        public static List<Vec2i16> GetListOfFilledCoordinates(RTSSimulation sim)
        {
            List<Vec2i16> outList = new List<Vec2i16>();

            foreach (var simObject in sim.InstanceTable)
            {
                if (simObject.Value.ProtoBuilding != null)
                {
                    Vec2i16 position = simObject.Value.Position.ToVec2i16();
                    Vec2i16 centerSocket = ProtoBuilding.CalculateSocketPosition(position, simObject.Value.ProtoBuilding, simObject.Value.ProtoBuilding.Foundation);
                    outList.Add(centerSocket);
                }
            }

            return outList;
        }

        protected void ProcessCommands()
        {
            if (RecordTelemetry)
                Telemetry.BeginProcessCommands();

            // Only one of these branches runs, because the two mode tests are exact opposites.
            // Each loop stops at the first command that is not yet due.
            if (UsesGameTime)
            {
                while (Commands.Count > 0 && Commands.First.Value.GameTime <= CurrentGameTime)
                {
                    var command = Commands.First.Value;
                    ProcessCommand(command);
                    // Commands removed here after processing do not get OnRemove. Only
                    // RemoveCommandNode calls that.
                    Commands.RemoveFirst();
                }
            }
            else if (UsesRealTime)
            {
                while (Commands.Count > 0 && Commands.First.Value.RealTime <= Now)
                {
                    var command = Commands.First.Value;
                    ProcessCommand(command);
                    Commands.RemoveFirst();
                }
            }

            if (RecordTelemetry)
                Telemetry.EndProcessCommands();
        }

        protected virtual void ProcessCommand(RTSSimCommand command)
        {
            if (RecordTelemetry)
                Telemetry.BeginProcessCommand(command);

            command.OnProcess(this);
            DebugCommandsProcessed++;

            if (RecordTelemetry)
                Telemetry.EndProcessCommand(command);
        }

        internal void QueueCommandDirectly(RTSSimCommand command, bool fromReplay, bool internalToSim = false)
        {
            // Commands generated by the sim itself are already part of the replay data
            if (internalToSim && IsReplay)
            {
                return;
            }

            if (!fromReplay && IsReplay)
            {
                BFDebug.Assert("{0} trying to queue a {1} not from replay data while in a replay", this, command);
                return;
            }

            Commands.SortedInsertFromLast(command, null);
        }

        /// <summary>
        /// Validates the command's timestamp for the current mode, records it to the film if
        /// recording, and then inserts it. A null or invalid command is rejected with an assert and
        /// is never recorded.
        /// </summary>
        public virtual void QueueCommand(RTSSimCommand command, bool internalToSim = false)
        {
            if (command == null)
            {
                BFDebug.Assert("QueueCommand: null command");
                return;
            }

            if (UsesGameTime)
            {
                if (command.GameTimeIsInvalid)
                {
                    BFDebug.Assert("QueueCommand: sim requires GameTime, but command doesn't have it initialized - {0}", command);
                    return;
                }
            }
            else if (UsesRealTime)
            {
                // An unset real time means "now". Otherwise a time in the past is rejected unless
                // the command is server-first. For example, with Now at 12:00:05, a command
                // stamped 12:00:03 is refused.
                if (command.RealTime == DateTime.MinValue)
                {
                    command.RealTime = Now;
                }
                else if (command.RealTime < Now && !command.IsServerFirst)
                {
                    BFDebug.Assert("QueueCommand attempting to add a {0} command in the past. Time: {1} Now: {2}",
                        command.GetType(),
                        command.RealTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    return;
                }
            }

            // Recording happens before QueueCommandDirectly, so internal commands are also written
            // to the film. Since recording and replay exclude each other, the replay drop in
            // QueueCommandDirectly never affects a command being recorded.
            if (IsRecording)
            {
                mFilm.RecordCommand(command);
            }

            QueueCommandDirectly(command, false, internalToSim);
        }

        /// <summary>
        /// Searches the whole list by reference and removes only the first match. It returns false
        /// if the command was already processed or never queued.
        /// </summary>
        public bool RemoveCommand(RTSSimCommand command)
        {
            for (var node = Commands.First; node != null; node = node.Next)
            {
                if (node.Value == command)
                {
                    RemoveCommandNode(node);
                    return true;
                }
            }

            return false;
        }

        void RemoveCommandNode(LinkedListNode<RTSSimCommand> commandNode)
        {
            if (commandNode != null && commandNode.Value != null)
            {
                Commands.Remove(commandNode);
                // OnRemove runs after the node is unlinked, so the command is no longer in
                // Commands when it reacts.
                commandNode.Value.OnRemove(this);
            }
        }

        /// <summary>
        /// Re-stamps a real-time command to Now and queues it again. Because RealTime equals Now,
        /// it passes the past-time check. It returns true even when the command had already been
        /// processed, and even if QueueCommand then rejects it.
        /// </summary>
        public bool UpdateCommandToCurrentRealTime(RTSSimCommand command)
        {
            if (command == null)
            {
                return false;
            }

            if (command.GameTimeIsValid)
            {
                BFDebug.Assert("Tried to update a command to current real time when it uses GameTime: {0}", command);
                return false;
            }

            if (!RemoveCommand(command))
            {
                BFDebug.Log("Tried to update the time of a {0} command after it was processed by the sim.", command.GetType().Name);
            }

            command.RealTime = Now;
            QueueCommand(command);

            return true;
        }

        public void HandleUxListenerIsReady()
        {
            // The flag is cleared before the loop. Otherwise RaiseSimEvent would add each event
            // back into the list being enumerated, which would throw. Events flushed here can
            // still go to mQueuedSimEvents if QueueSimEvents is set.
            WillHaveUxListener = false; // Listener is ready, set to false, since not needed anymore... will cause a full dequeue...

            if (mQueuedSimEventsForFutureUxListener == null)
            {
                return;
            }

            foreach (var simEventData in mQueuedSimEventsForFutureUxListener)
            {
                RaiseSimEvent(simEventData);
            }

            mQueuedSimEventsForFutureUxListener.Clear();
            mQueuedSimEventsForFutureUxListener = null;
        }

        public void DequeueSimEvents()
        {
            // Clearing the flag first makes the raised events go straight to the handlers instead
            // of back into this queue.
            QueueSimEvents = false;

            if (mQueuedSimEvents == null)
            {
                return;
            }

            // Create copy of dequeued items in case client queues more items inside their SimEvent handlers
            var oldEventList = new List<RTSSimEvent>(mQueuedSimEvents);
            mQueuedSimEvents.Clear();

            foreach (var simEventElement in oldEventList)
            {
                RaiseSimEvent(simEventElement);
            }
        }
        
        /// <summary>
        /// Pending events are discarded without being raised. The list is allocated again on the
        /// next queued event.
        /// </summary>
        public void AbortQueuedSimEvents()
        {
            QueueSimEvents = false;
            mQueuedSimEvents = null;
        }
        
        public void RaiseSimEvent(RTSSimEvent simEvent)
        {
            if (simEvent == null)
            {
                // Not all events create UX events
                return;
            }

            // This could occur during a replay when the Ux delegates are installed but the client has not yet started listening to events...
            if (WillHaveUxListener)
            {
                if (mQueuedSimEventsForFutureUxListener == null)
                {
                    mQueuedSimEventsForFutureUxListener = new List<RTSSimEvent>();
                }
                mQueuedSimEventsForFutureUxListener.Add(simEvent);
                return;
            }

            // This happens when the sim has queued events because it wants to decouple them (e.g. spend time creating UX events on another thread, etc.)
            if (QueueSimEvents)
            {
                if (mQueuedSimEvents == null)
                {
                    mQueuedSimEvents = new List<RTSSimEvent>();
                }
                mQueuedSimEvents.Add(simEvent);
                return;
            }

            if (IsRecordingUxEvents)
            {
                mFilm.RecordUxEvent(simEvent);
            }
            else if (IsReplay && FilmPlaybackUxFramesQueue != null && FilmPlaybackUxFramesQueue.Count > 0)
            {
                // Turn off useless data (we could be playing a replay that has UX events recorded, but we do not actually have the need in this replay to use those events (maybe the UX was re-implemented to get data from other source)
                FilmPlaybackUxFramesQueue.Clear();
                FilmPlaybackUxFramesQueue = null;
            }

            if (OnSimEvent != null)
            {
                if (RecordTelemetry)
                    Telemetry.BeginOnSimEvent(simEvent);

                OnSimEvent(simEvent);

                if (RecordTelemetry)
                    Telemetry.EndOnSimEvent(simEvent);
            }

            return;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this are removed unless BF_DEBUG is
        /// defined where they are made. The enum's integer value sets the bit count, and
        /// HasDebugFlags makes Save include the bitset.
        /// </summary>
        [Conditional("BF_DEBUG")]
        protected void InitializeDebugFlags<TEnum>(TEnum maxCount)
            where TEnum : struct, IComparable, IFormattable, IConvertible
        {
            var maxCountValue = maxCount.ToInt32(null);
            HasDebugFlags = true;
            mDebugFlags = new BitSet(maxCountValue, false, true);
        }

        [Conditional("BF_DEBUG")]
        public void ClearDebugFlags()
        {
            // Clearing HasDebugFlags also stops Save from writing the bitset. Load then expects
            // none.
            HasDebugFlags = false;
            mDebugFlags = null; // resetting or clearing will not work if we don't know in future will could receive same flags we already set
        }

        [Conditional("BF_DEBUG")]
        public void ResetDebugFlags()
        {
            if (mDebugFlags == null)
            {
                return;
            }
            // Unlike ClearDebugFlags, this keeps the allocation and HasDebugFlags, so the bitset
            // is still saved, just with every bit cleared.
            mDebugFlags.Clear();
        }

        /// <summary>
        /// Always returns false, whatever was passed to SetDebugFlag, which has an empty body.
        /// </summary>
        public bool TestDebugFlag(int bitIndex)
        {
            return false;
        }

        [Conditional("BF_DEBUG")]
        public void SetDebugFlag(int bitIndex, bool value)
        {
        }

        public bool TestDebugFlag<TEnum>(TEnum bit)
            where TEnum : struct, IComparable, IFormattable, IConvertible
        {
            return false;
        }

        [Conditional("BF_DEBUG")]
        public void SetDebugFlag<TEnum>(TEnum bit, bool value)
            where TEnum : struct, IComparable, IFormattable, IConvertible
        {
        }

        /// <summary>
        /// With assignNewInstanceID false, the object is stored under the InstanceID it already
        /// has, for example when restoring. Either way, the ID returned is whatever the object
        /// holds after the table call.
        /// </summary>
        protected int RegisterSimObject(RTSSimObject simObject, bool assignNewInstanceID = true)
        {
            if (assignNewInstanceID)
                InstanceTable.Register(simObject);
            else
                InstanceTable.Set(simObject.InstanceID, simObject);

            return simObject.InstanceID;
        }

        protected int RegisterBuilderObject(RTSSimObject simObject, bool assignNewInstanceID = true)
        {
            // This works like RegisterSimObject but uses the table's builder registration path
            // when a new ID is assigned.
            if (assignNewInstanceID)
                InstanceTable.RegisterForBuilder(simObject);
            else
                InstanceTable.Set(simObject.InstanceID, simObject);

            return simObject.InstanceID;
        }


        protected void UnRegisterSimObject(RTSSimObject simObject)
        {
            InstanceTable.Remove(simObject.InstanceID);
        }

        /// <summary>
        /// Load compares against this. Flags were added at version 2, and the table, commands, map,
        /// random state and time were added at version 1.
        /// </summary>
        const UInt16 cVersion = 2;

        public virtual void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            // Fields are written in the order Load reads them. Inserting or reordering here needs
            // a version bump and a matching guard in Load.
            writer.Write(mSerializedFlags);
            registry.Write(writer, InstanceTable);
            registry.WriteLinkedList(writer, Commands);
            // Only the map's id is stored. Load resolves it back to the ProtoMap, and
            // PostDeserialize rebuilds the grid from it.
            writer.Write(Map.Id);
            writer.Write(Rand);
            writer.Write(Now); // Not needed/wrong if sim was saved to load/continue a replay/recording
            if (HasDebugFlags)
            {
                writer.WriteBitSet(mDebugFlags, false);
            }
        }
        public virtual void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            var version = reader.ReadVersion(cVersion);
            if (version >= 2)
            {
                // For data older than version 2 the flags keep their current value, which is
                // normally unset. In that case no debug bitset is read.
                mSerializedFlags = reader.Read(mSerializedFlags);
            }
            if (version >= 1)
            {
                InstanceTable = registry.Read<InstanceTable>(reader);
                registry.ReadLinkedList(reader, true, Commands);
                // The proto is looked up from the stored ProtoId, so the same map proto must exist
                // when loading.
                Map = (ProtoMap)reader.Read(new ProtoId()).Proto;
                mRand = reader.Read<EVVONEX.Core.Random>(null);
                mCurrentRealTime = reader.ReadDateTime();
            }
            if (HasDebugFlags)
            {
                // The bits are read into the existing mDebugFlags instance rather than a new one.
                reader.ReadBitSet(mDebugFlags, false);
            }
        }

        public virtual void PostDeserialize()
        {
            // The map proto is set again through SetupMap so the non-serialized Grid is rebuilt
            // before any command re-binds to the sim.
            SetupMap(Map);
            var node = Commands.First;
            while (node != null)
            {
                var cmd = node.Value;
                // The iterator moves ahead before the callback runs, so a command that unlinks
                // itself during PostDeserialize does not break the walk.
                node = node.Next;
                cmd.PostDeserialize(this);
            }
        }

        /// <summary>
        /// Runtime flags, the film, event queues and delegates are not part of the stream, so a
        /// restored sim starts with them reset.
        /// </summary>
        public string SerializeToBase64()
        {
            return SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode((reg, writer) =>
                {
                    BFDebug.Log("PackToData::Serialize - PRE");
                    reg.Write(writer, this);
                    BFDebug.Log("PackToData::Serialize - POST");
                });
        }

        public static RTSSimulation SerializeFromBase64(string base64)
        {
            var sim = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize<RTSSimulation>(base64, (reg, reader) =>
            {
                BFDebug.Log("PackToData::Deserialize - PRE");
                var s = reg.Read<RTSSimulation>(reader);
                BFDebug.Log("PackToData::Deserialize - POST");
                return s;
            });

            // PostDeserialize runs only on a successful decode, which makes the returned sim ready
            // to update. A null result is passed back to the caller unchanged.
            if (sim != null)
            {
                sim.PostDeserialize();
            }
            return sim;
        }
    }

}
