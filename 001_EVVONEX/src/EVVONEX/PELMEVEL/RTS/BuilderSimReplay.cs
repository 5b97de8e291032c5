/*
 * Stores a replay as the base class's recorded film plus InitialState, a base64 snapshot of the
 * builder simulation taken when recording starts. Create attaches a fresh film to the sim and
 * stamps its start with sim.Now before serializing the sim, so the snapshot and the film's start
 * time describe the same moment. Save and Load handle the base data first, then this class's
 * version and state, and must keep that order.
 */
using System.IO;

using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;

using EVVONEX.PELMEVEL.RTS.ProtoData;

using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class BuilderSimReplay : SimulationReplay
    {
        const ushort cVersion = 0;

        public BuilderSimReplay() { }

        public BuilderSimReplay(string base64, SimulationFilm film)
            : base(film)
        {
            InitialState = base64;
        }

        /// <summary>
        /// Copy constructor used by Clone. InitialState is an immutable string, so sharing the
        /// reference is enough.
        /// </summary>
        private BuilderSimReplay(BuilderSimReplay src) :
            base(src) { InitialState = src.InitialState; }

        public string InitialState { get; private set; }

        public override SimulationReplay Clone()
        {
            return new BuilderSimReplay(this);
        }

        /// <summary>
        /// Playback needs both the base film checks and a non-empty snapshot to start from.
        /// </summary>
        public override bool IsValidForPlayback
        {
            get
            {
                if (!base.IsValidForPlayback)
                    return false;

                if (string.IsNullOrEmpty(InitialState))
                    return false;

                return true;
            }
        }

        #region IRegisteredSerializable


        public override void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(InitialState);
        }

        public override void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            InitialState = reader.ReadString();
        }

        #endregion

        /// <summary>
        /// Returns null after an assertion when given a null sim.
        /// </summary>
        public static BuilderSimReplay Create(RTSBuilderSim sim)
        {
            if (sim == null)
            {
                BFDebug.Assert("sim != null");
                return null;
            }

            SimulationFilm film = new SimulationFilm();
            sim.SetFilmRecording(film);

            film.StartTime = sim.Now;

            string base64 = sim.SerializeToBase64();
            BuilderSimReplay replay = new BuilderSimReplay(base64, film);
            return replay;
        }

    }


}
