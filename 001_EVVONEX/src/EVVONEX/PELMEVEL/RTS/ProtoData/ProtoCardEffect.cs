/*
 * Describes one effect a card applies: an effect kind and the id of a proto it refers to, read
 * from a binary stream. Invoke checks its inputs and dispatches on the kind; only the building
 * kind does work, in InvokeBuildingEffect, which replaces a target object with the card's building
 * and links the object and the card instance to each other.
 */
using System;
using System.IO;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoCardEffect : IStreamSerializable
    {
        public EffectType Type;
        /// <summary>
        /// Load does not read this field, so it stays at its default, OnSocket, the enum's first
        /// value.
        /// </summary>
        public TriggerType Trigger;
        public ProtoId ProtoId;

        public enum EffectType
        {
            Building,
            Unit,
            Spell,
            Card,
            Boost
        }

        /// <summary>
        /// All trigger-styles act on specific kinds of effects.
        /// </summary>
        public enum TriggerType
        {
            OnSocket
        }

        public void Save( System.IO.BinaryWriter writer )
        {
        }

        public void Load( System.IO.BinaryReader reader )
        {
            Type = (EffectType)reader.Read7BitEncodedInt32();
            ProtoId = reader.Read<ProtoId>();
        }

        #region TriggerOn-ed Effects
        public bool Invoke(RTSSimulation sim, RTSCardInstanceData cid, List<RTSSimObject> targets)
        {
            if (sim == null || cid == null)
            {
                BFDebug.Assert("sim or cid is null, that's bad!");
                return false;
            }
            bool retVal = false;
            // Every kind other than Building falls to default and returns false.
            switch (Type)
            {
                case EffectType.Building:
                    {
                        retVal = InvokeBuildingEffect(sim, cid, targets);
                    }break;
                default: break;
            }
            return retVal;
        }

        private bool InvokeBuildingEffect(RTSSimulation sim, RTSCardInstanceData cid, List<RTSSimObject> targets)
        {
            if (sim == null) { BFDebug.Assert("sim == null - returning!"); return false; }
            if (targets == null) { BFDebug.Assert("targets == null - returning!"); return false; }
            if (cid == null) { BFDebug.Assert("cid == null - returning!"); return false; }
            //get proto id
            ProtoBuilding newProto = (ProtoBuilding)ProtoId.Proto;
            if (newProto == null)
            {
                BFDebug.Assert("newProto == null - SOME BAD ID PASSED PROTO VALIDATION! FIX THIS!");
                return false;
            }

            // The replacement building comes from the card instance's associated proto.
            ProtoBuilding protoBuilding = (ProtoBuilding)cid.GetAssociatedProto();
            ProtoId protoBuildingId = protoBuilding.Id;
            // OnSocket is 0, so the target is the list's first element; an empty list throws here.
            RTSSimObject RTSsimObject = targets[(int)TriggerType.OnSocket];

            ((RTSBuilderObject)RTSsimObject).ReplaceWithNewBuilding(protoBuildingId);
            ((RTSBuilderObject)RTSsimObject).AssociatedCardIdx = cid.mInventoryIdx;
            // Links object and card both ways: the object holds the card's inventory index and the
            // card holds the object's instance id.
            cid.mAssociatedInstanceId = RTSsimObject.InstanceID;
            
            return true;
        }
        #endregion
    }
}
