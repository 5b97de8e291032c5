/*
 * Records an RTS battle so it can be rerun from its generated setup plus a film of commands, and
 * holds a check that a rerun ends in the same state. Create attaches a new film to a simulation
 * before any command is scheduled, and the simulation records into it. When recording stops,
 * OnStopRecording snapshots the end state into mRecordingResults. Save and Load write and read the
 * base replay data first, then this class's version and InitialState. The snapshot is not
 * serialized, so only the instance that did the recording holds one; Compare matches two snapshots
 * by unit instance ID.
 */
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.IO;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// BattleSimReplays are designed to be versatile and don't require a whole lot of data to work. They depends on 
    /// BattleSims' determinism to be able to replay the timestream just be re-executing the battle. All you need to 
    /// record is how the two seeds were created, the exact ordering and timing of the commands.
    ///
    /// This class saves off enough information to run a BattleSim headlessly (there's no UnityInterface (GameInterface)
    /// used in this headless version) - the equivalent of a dedicated server process for RTS battles.
    /// </summary>
    public sealed class BattleSimReplay : SimulationReplay
    {
        /// <summary>
        /// Version of this class's own section, written after the base class's data.
        /// </summary>
        const ushort cVersion = 0;

        /// <summary>
        /// Snapshot of a battle's end state: the surviving count per team and, for each live unit
        /// keyed by instance ID, its prototype, position and spawn finish time.
        /// </summary>
        private sealed class BattleSimReplayResults
        {
            /// <summary>
            /// Wall-clock start copied from the sim's debug field; it is only printed in the
            /// mismatch report and never compared.
            /// </summary>
            public System.DateTime RealStartTime;
            public int SurvivingAttackerCount;
            public int SurvivingDefenderCount;
            public Dictionary<int, UnitResultData> UnitResults;

            public struct UnitResultData
            {
                public ProtoId ProtoUnitId;
                public FVector2 Position;
                public TimeSpan SpawnTime;
            }

            public BattleSimReplayResults() { }

            private void GenerateUnitResults(RTSBattleSim sim)
            {
                // A fresh dictionary is built on each call. Dictionary.Add throws if two active
                // units share an InstanceID.
                UnitResults = new Dictionary<int, UnitResultData>();

                // The cardinality of each team's unit-index set gives the surviving counts, looked
                // up by the team's bit index.
                SurvivingAttackerCount = sim.UnitIndicesByTeam[Team.Attacker.ToBitIndex()].Cardinality;
                SurvivingDefenderCount = sim.UnitIndicesByTeam[Team.Defender.ToBitIndex()].Cardinality;

                foreach (var unit in sim.ActiveUnits)
                {
                    var data = new UnitResultData
                    {
                        ProtoUnitId = unit.ProtoUnit.Id,
                        Position    = unit.Position,
                        SpawnTime   = unit.SpawnFinishTime
                    };
                    UnitResults.Add(unit.InstanceID, data);
                }
            }

            /// <summary>
            /// Returns true only when both team counts, the unit count and every unit's data match.
            /// Each mismatch is raised through BFDebug.Assert as well as returned.
            /// </summary>
            public static bool Compare(BattleSimReplayResults author, BattleSimReplayResults replay)
            {
                bool result = true;
                if (replay.SurvivingAttackerCount != author.SurvivingAttackerCount)
                {
                    BFDebug.Assert("Replay didn't result with the same attacker count: expected {0}, got {1}", author.SurvivingAttackerCount, replay.SurvivingAttackerCount);
                    result = false;
                }
                if (replay.SurvivingDefenderCount != author.SurvivingDefenderCount)
                {
                    BFDebug.Assert("Replay didn't result with the same defender count: expected {0}, got {1}", author.SurvivingDefenderCount, replay.SurvivingDefenderCount);
                    result = false;
                }

                if (replay.UnitResults.Count != author.UnitResults.Count)
                {
                    BFDebug.Assert("Replay didn't result with the same unit count: expected {0}, got {1}", author.UnitResults.Count, replay.UnitResults.Count);
                    result = false;
                }

                // Don't try to check unit data if already false
                if (!result)
                {
                    BFDebug.Assert("Not checking unit data in replay results due to mentioned underlying count problems");
                    return false;
                }

                // Per-unit mismatches are collected into one log so a single assertion reports
                // them all. NewLine is fixed to "\n" so the report text does not depend on the
                // platform's line ending.
                using (var log = new StringWriter())
                {
                    log.NewLine = "\n";

                    int nConsistent = 0;
                    // Only the replay's keys are walked. The counts are already equal, so any
                    // author unit missing from the replay means some replay unit is missing from
                    // the author, and that case is caught here.
                    foreach (var kvp in replay.UnitResults)
                    {
                        int key = kvp.Key;
                        var resultToTest = kvp.Value;

                        BattleSimReplayResults.UnitResultData unitResultFromAuthor;
                        if (!author.UnitResults.TryGetValue(key, out unitResultFromAuthor))
                        {
                            log.WriteLine("Unit result mismatch: found a {0} in the playback but not in recording", resultToTest.ProtoUnitId);
                            continue;
                        }

                        // A different prototype makes the remaining fields meaningless, so the
                        // unit is skipped.
                        if (resultToTest.ProtoUnitId != unitResultFromAuthor.ProtoUnitId)
                        {
                            log.WriteLine("Unit result mismatch for #{0}/{1}: expected {2}, got {3}", key, "ProtoUnit", unitResultFromAuthor.ProtoUnitId, resultToTest.ProtoUnitId);
                            continue;
                        }

                        // A spawn-time difference is logged but the unit is not skipped. If both
                        // positions match, the unit still counts toward nConsistent, although the
                        // non-empty log makes the result false.
                        if (resultToTest.SpawnTime != unitResultFromAuthor.SpawnTime)
                        {
                            log.WriteLine("Unit result mismatch for #{0}/{1}/{2}: expected {3}, got {4}", key, unitResultFromAuthor.ProtoUnitId, "SpawnTime", unitResultFromAuthor.SpawnTime, resultToTest.SpawnTime);
                            // it should be fine to keep testing below
                        }

                        // Position is checked at cell precision first, so the log shows whether a
                        // unit ended in another cell or only off within the same cell.
                        if (resultToTest.Position.ToVec2i16() != unitResultFromAuthor.Position.ToVec2i16())
                        {
                            log.WriteLine("Unit result mismatch for #{0}/{1}/{2}: expected {3}, got {4}", key, unitResultFromAuthor.ProtoUnitId, "Position (cell)", unitResultFromAuthor.Position.ToVec2i16(), resultToTest.Position.ToVec2i16());
                            continue;
                        }

                        if (resultToTest.Position != unitResultFromAuthor.Position)
                        {
                            log.WriteLine("Unit result mismatch for #{0}/{1}/{2}: expected {3}, got {4}", key, unitResultFromAuthor.ProtoUnitId, "Position (absolute)", unitResultFromAuthor.Position, resultToTest.Position);
                            continue;
                        }

                        nConsistent++;
                    }

                    var wholeLog = log.ToString();
                    // Any logged line, including one for spawn time only, fails the comparison.
                    if (wholeLog.Length > 0)
                    {
                        result = false;

                        // This is the percentage of units that failed a check. With 8 units and 6
                        // consistent, 1 - 6/8 = 0.25, which gives 25. The count is nonzero here
                        // because a log line needs at least one iterated unit.
                        var eval = (float)nConsistent / replay.UnitResults.Count;
                        eval = 1f - eval;
                        eval *= 100f;
                        BFDebug.Assert("Replay resulted with different unit states: {0}% of units are nondeterministic\nRecording Start: {1}\nPlayback Start: {2}\n{3}", eval, author.RealStartTime.ToLongTimeString(), replay.RealStartTime.ToLongTimeString(), wholeLog);
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns null for a null sim, which is also what OnStopRecording passes when the sim
            /// is not an RTSBattleSim.
            /// </summary>
            public static BattleSimReplayResults Generate(RTSBattleSim sim)
            {
                if (sim == null)
                    return null;

                var results = new BattleSimReplayResults();
                results.GenerateUnitResults(sim);
                results.RealStartTime = sim.DebugRealStartTime;

                return results;
            }
        }

        /// <summary>
        /// Stays null until recording stops in this instance. Save does not write it, so a loaded
        /// replay has none.
        /// </summary>
        private BattleSimReplayResults mRecordingResults = null;

        public BattleSimReplay() { }

        public BattleSimReplay(GeneratedBattle generated, SimulationFilm film) : base(film)
        {
            InitialState = generated;
        }

        // copy ctor mainly for cloning
        private BattleSimReplay(BattleSimReplay src) : base(src)
        {
            // mRecordingResults is not carried over, so the copy has no snapshot to compare
            // against.
            InitialState = src.InitialState;
        }

        // includes setup such as level, teams and spawns
        public GeneratedBattle InitialState { get; private set; }

        public override SimulationReplay Clone()
        {
            return new BattleSimReplay(this);
        }

        /// <summary>
        /// Playback needs both the base film checks and the battle setup, because the rerun starts
        /// from InitialState.
        /// </summary>
        public override bool IsValidForPlayback
        {
            get
            {
                if (!base.IsValidForPlayback)
                    return false;

                if (InitialState == null)
                    return false;
                
                return true;
            }
        }

        /// <summary>
        /// Base data goes before this class's version and InitialState. Load reads them in the same
        /// order, so the two methods must change together.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
        
            writer.Write(cVersion);
            registry.Write(writer, InitialState);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
        
            var version = reader.ReadVersion(cVersion, null);
            InitialState = registry.Read<GeneratedBattle>(reader);
        }

        protected override void OnDetachFromPlayback(RTSSimulation sim)
        {
            base.OnDetachFromPlayback(sim);

            // There is nothing to do when no snapshot was taken in this instance or when the
            // replay is being quit.
            if (mRecordingResults == null || sim.IsQuittingReplay)
                return;

            var battleSim = sim as RTSBattleSim;
            if (battleSim == null)
            {
                BFDebug.Assert("sim isn't a BattleSim");
                return;
            }
        }

        /// <summary>
        /// The snapshot is taken after the base handler has run.
        /// </summary>
        protected override void OnStopRecording(RTSSimulation sim)
        {
            base.OnStopRecording(sim);

            // cache the recording battle sim's end state so we can check it against the replay's when the replay ends
            mRecordingResults = BattleSimReplayResults.Generate(sim as RTSBattleSim);
        }

        /// <summary>
        /// Must be called before any command is scheduled, because commands already queued would
        /// not be in the film and a rerun could not reproduce them. It returns null, after an
        /// assertion, for a null sim or a non-empty command list.
        /// </summary>
        public static BattleSimReplay Create(RTSBattleSim sim)
        {
            if (sim == null)
            {
                BFDebug.Assert("sim != null");
                return null;
            }

            if (sim.Commands.Count != 0)
            {
                BFDebug.Assert("sim.Commands.Count == 0: trying to create a replay after commands have been scheduled");
                return null;
            }
            
            var film = new SimulationFilm();
            // The sim records into this film from now on, and the film's start time is copied from
            // the battle summary.
            sim.SetFilmRecording(film);

            film.StartTime = sim.Summary.StartTime;

            var replay = new BattleSimReplay(sim.GeneratedBattle, film);
            return replay;
        }
    }
}
