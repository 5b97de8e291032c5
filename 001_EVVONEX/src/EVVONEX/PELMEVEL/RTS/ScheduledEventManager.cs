/*
 * Owns the simulation's list of ScheduledEvent objects and its serialization, and provides helpers
 * for scheduled-event data exchanged as string-keyed dictionaries. GetScheduledValueData lists
 * every loaded ProtoScheduledEvent that is not sim-scheduled, keyed by name.
 * StoreScheduledEventData walks an "events" list and a "valid" block, reading each field into
 * locals, and reports whether the events list was present with the expected type. After Load,
 * PostDeserialize must be called, because the simulation reference is not part of the saved data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class ScheduledEventManager : IRegisteredSerializable
    {
        /// <summary>
        /// Not saved. It is set either by the constructor or by PostDeserialize after loading.
        /// </summary>
        public RTSBuilderSim mSimulation;

        public ScheduledEventManager()
        {
        }

        public ScheduledEventManager(RTSBuilderSim sim)
        {
            mSimulation = sim;
            mScheduledEvents = new List<ScheduledEvent>();
        }

        /// <summary>
        /// Each row holds the name, category, description and enum name of Type. Because
        /// Dictionary.Add is used, two protos with the same Name would throw an ArgumentException.
        /// </summary>
        public static Dictionary<string, object> GetScheduledValueData()
        {
            Dictionary<string, object> entry = new Dictionary<string, object>();
            var protos = RTSData.LoadedData.GetProtoInstances<ProtoScheduledEvent>();
            foreach (ProtoScheduledEvent pse in protos)
            {
                // Events the simulation schedules itself are left out, and so are TournamentEvent
                // instances.
                if (pse.SimScheduled) continue;

                if (pse is TournamentEvent) continue; // Added in BFBOSS-2464 to hide a tournament we will never event.

                Dictionary<string, object> row = new Dictionary<string, object>();
                row["name"] = pse.Name;
                row["cat"] = pse.ReferenceCategory;
                row["desc"] = pse.Description;
                row["type"] = pse.Type.ToString();
                entry.Add(pse.Name, row);
            }
            return entry;
        }

        #region Data Handling

        /// <summary>
        /// Returns false when "events" is missing or is not a List&lt;object&gt;. Malformed items
        /// inside the list, or an absent "valid" block, do not change the result.
        /// </summary>
        public bool StoreScheduledEventData(Dictionary<string, object> data)
        {
            bool result = true;
            object obj;
            if (data.TryGetValue("events", out obj))
            {
                var eventsList = obj as List<object>;
                if (eventsList != null)
                {
                    foreach (object item in eventsList)
                    {
                        // Items that are not dictionaries are skipped silently.
                        var liveEvent = item as Dictionary<string, object>;
                        if (liveEvent != null)
                        {
                            string evtName = null;
                            string evtGuid = null;

                            if (liveEvent.TryGetValue("id", out obj))
                            {
                                // Using "as string" leaves the id or name null when the value has
                                // another type.
                                evtGuid = obj as string;
                            }

                            if (liveEvent.TryGetValue("event", out obj))
                            {
                                evtName = obj as string;
                            }

                            if (liveEvent.TryGetValue("times", out obj))
                            {
                                var times = obj as Dictionary<string, object>;
                                if (times != null)
                                {
                                    string tId = null;
                                    long sTime = 0;
                                    long eTime = 0;
                                    long aSTime = 0;
                                    long aETime = 0;
                                    if (times.TryGetValue("id", out obj))
                                    {
                                        tId = obj as string;
                                    }

                                    // These direct (long) casts throw InvalidCastException if a
                                    // value is present but boxed as another type, such as int or
                                    // double.
                                    if (times.TryGetValue("start", out obj))
                                    {
                                        sTime = (long)obj;
                                    }

                                    if (times.TryGetValue("end", out obj))
                                    {
                                        eTime = (long)obj;
                                    }

                                    if (times.TryGetValue("absStart", out obj))
                                    {
                                        aSTime = (long)obj;
                                    }

                                    if (times.TryGetValue("absEnd", out obj))
                                    {
                                        aETime = (long)obj;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }


            // The "valid" block is read whether or not "events" was found.
            if (data.TryGetValue("valid", out obj))
            {
                Dictionary<string, object> valid = obj as Dictionary<string, object>;
                if (valid != null)
                {
                    long ts = 0;
                    long from = 0;
                    long until = 0;
                    
                    // Unknown keys are ignored, and the same unboxing rule as for the times
                    // applies here.
                    foreach(var v in valid)
                    {
                        if(v.Key == "ts")
                        {
                            ts = (long)v.Value;
                        }
                        else if(v.Key == "from")
                        {
                            from = (long)v.Value;
                        }
                        else if(v.Key == "until")
                        {
                            until = (long)v.Value;
                        }
                    }
                }
            }
            
            return result;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the version first and then the event list through the registry; Load reads them
        /// back in the same order.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            registry.WriteList(writer, mScheduledEvents);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            // Reading the version advances the stream. The list layout does not vary by version.
            var version = SerializationExtensions.ReadVersion(reader, cVersion);
            mScheduledEvents = registry.ReadList<ScheduledEvent>(reader);
        }

        /// <summary>
        /// Must follow Load. Passing null leaves mSimulation null and only raises a debug assert.
        /// </summary>
        public void PostDeserialize(RTSBuilderSim sim)
        {
            mSimulation = sim;

            if (mSimulation == null)
            {
                BFDebug.Assert("mSimulation == null");
            }
        }
        #endregion

        // Save and Load Data.
        private List<ScheduledEvent> mScheduledEvents = new List<ScheduledEvent>();

        const ushort cVersion = 1;
    }
}
