/*
 * Defines the scheduled-event prototype stored under the "scheduled_event" proto data category.
 * Load reads its fields from binary data in a fixed order after the base fields. Instantiate turns
 * the prototype into a ScheduledEvent that starts at the simulation's current time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{   
    [ProtoDataCategoryName("scheduled_event")]
    public class ProtoScheduledEvent : ProtoBase
    {
        public enum EventType
        {
            Generic,
            Tournament
        }

        public bool SimScheduled;
        public string DisplayName;
        public string Description;
        public TimeSpan Duration;
        public EventType Type = EventType.Generic;
        

        /// <summary>The proto data category these events are listed under.</summary>
        public string ReferenceCategory { get { return RTSData.GetProtoTypeInfo(GetType()).CategoryName; } }

        public ProtoScheduledEvent()
        {
        }

        public ScheduledEvent Instantiate(RTSBuilderSim sim_, Dictionary<string, object> params_, TimeSpan? maybeLifetime = null, bool callCreate = true)
        {
            // An explicit lifetime takes priority. Otherwise a positive Duration is used, and a
            // zero or negative Duration means no end time. For example, Duration 2h with no
            // argument gives an end of Now + 2h.
            var lifetime = maybeLifetime ?? (Duration > TimeSpan.Zero ? (TimeSpan?)Duration : null);

            var end_ = lifetime.HasValue ? (DateTime?)(sim_.Now + lifetime.Value) : null;

            return new ScheduledEvent(sim_, this, sim_.Now, end_, params_);
        }

        public override void Load(BinaryReader reader)
        {
            // Base fields come first, and the field order here must match the order the data was
            // written in.
            base.Load(reader);
            SimScheduled = reader.ReadBoolean();
            DisplayName = reader.ReadString();
            Description = reader.ReadString();
            Duration = reader.ReadTimeSpan();
            Type = (EventType)reader.ReadPositiveInt32();
        }
    }
}
