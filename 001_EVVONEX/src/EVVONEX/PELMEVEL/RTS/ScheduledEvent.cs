/*
 * Runtime instance of a scheduled event, built from its ProtoScheduledEvent by
 * ProtoScheduledEvent.Instantiate and kept in ScheduledEventManager's saved list. The constructor
 * stores only the proto, and serialization writes and reads just a version number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    public class ScheduledEvent : IRegisteredSerializable
    {
        private ProtoScheduledEvent mProto;

        public ScheduledEvent()
        {
        }

        public ScheduledEvent(RTSBuilderSim sim_, ProtoScheduledEvent proto_, DateTime? start_, DateTime? end_, Dictionary<string, object> params_ = null)
        {
            // init members
            mProto = proto_;
        }

        private ProtoScheduledEvent ScheduledEventProto { get { return mProto; } }
        public DateTime StartTime { get; private set; }
        
        /// <summary>
        /// Returns a negative span when now is earlier than StartTime.
        /// </summary>
        public TimeSpan Elapsed(DateTime now) { return (now - StartTime); }

        /// <summary>
        /// Called when an event session starts, and delegates to UpdateUniqueLoginDays.
        /// </summary>
        public void EventSessionStart()
        {
            UpdateUniqueLoginDays();
        }

        private void UpdateUniqueLoginDays()
        {
        }

        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            // The version must be read even though no field depends on it, so that the stream
            // position stays in step with what Save wrote.
            var version = SerializationExtensions.ReadVersion(reader, cVersion);
        }

        const ushort cVersion = 1;
    }
}
