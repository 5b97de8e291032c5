using System;
using System.IO;
using System.Collections.Generic;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Abilities can optionally use an object implementing this interface (called 'card' for legacy reasons) to track limited use
    /// (ie. spell cooldowns) and for persistance between multiple battles. For simplicity a single instance represents both
    /// the DB card data and any temporary data specific to the battle.
    /// 
    /// BattleCardData are serializable to bitstreams so they can be synced across clients.
    /// </summary>
    public sealed class BattleCardData : IRegisteredSerializable
    {
        public RuntimeCardReference Card = RuntimeCardReference.Null;
        // RTS inventory defender cards are of a fixed size, this allows the UI to properly place spell cards in slots
        public int CardInventoryIndex = -1;
        
        public int TimesCast;
        public int StartOfBattleDurability;
        public int DurabilityLost;

        private RTSAbility mAbility;
        public List<RTSAbility> PassiveAbilities;

        /// <summary>
        /// Written first by Save; Load rejects version 1, so any layout change needs a new number.
        /// </summary>
        const ushort cVersion = 2;

        public BattleCardData() { }

        public BattleCardData(RTSCardInstanceData cardData)
        {
            Card                     = new RuntimeCardReference(cardData);
            CardInventoryIndex       = cardData.mInventoryIdx;
            StartOfBattleDurability  = cardData.Durability;
            mAbility                 = new RTSAbility(Card);
        }
        public BattleCardData(RuntimeCardReference card)
        {
            Card = card;
            mAbility = new RTSAbility(Card);
        }

        private BattleCardData(BattleCardData other)
        {
            Card                     = other.Card;
            // The ability is cloned through the Ability getter, so a source with no ability yet
            // gets one built from the card before cloning.
            mAbility                 = other.Ability.Clone();
            CardInventoryIndex       = other.CardInventoryIndex;

            TimesCast                = other.TimesCast;
            StartOfBattleDurability  = other.StartOfBattleDurability;
            DurabilityLost           = other.DurabilityLost;
            PassiveAbilities         = other.PassiveAbilities == null ? null : other.PassiveAbilities.ConvertAll(a => a.Clone());
        }

        public RTSAbility Ability
        {
            // Built lazily, because the parameterless constructor and Load set Card without
            // creating an ability.
            get { if (mAbility == null) mAbility = new RTSAbility(Card); return mAbility; }
        }

        public BattleCardData Clone()
        {
            return new BattleCardData(this);
        }

        public AbilityCanInvokeResult CanInvoke(RTSBattleSim sim, RTSEffectArgs args)
        {
            AbilityCanInvokeResult result = Ability.CanInvoke(sim, args);
            if ( result != AbilityCanInvokeResult.Failure )
            {
                // Only disposable cards run out of durability. Example: durability 3 with 3 lost
                // leaves 0, so the cast fails.
                if ( Ability.ProtoCard.IsDisposable )
                {
                    if (StartOfBattleDurability - DurabilityLost <= 0)
                    {
                        result = AbilityCanInvokeResult.Failure;
                    }
                }
            }

            return result;
        }

        public RTSAbility AddPassiveAbility(RTSBattleSim sim, ProtoAbility protoAbility)
        {
            if (PassiveAbilities == null)
                PassiveAbilities = new List<RTSAbility>();

            // the abilityhandle gets serialized with the actor, so it needs to be set before RTSBattleObject.PlaceUnitWithCommand gets a hold of it
            var instance = RTSAbility.ForSpellPassiveAbility(sim, Card, protoAbility);
            // The handle index is the list count before Add, so passive abilities are numbered
            // 0,1,2 in the order they are added.
            instance.Handle = RTSAbilityHandle.FromSpell(sim, Ability.Handle.Team, Ability.Handle.Index, PassiveAbilities.Count);

            PassiveAbilities.Add(instance);
            return instance;
        }

        public RTSAbility GetPassiveAbility(int index)
        {
            if (PassiveAbilities == null || index < 0 || index >= PassiveAbilities.Count)
            {
                BFDebug.Assert("Tried requesting invalid passive ability index #{0} on {1}", index, Card);
                return null;
            }

            return PassiveAbilities[index];
        }

        /// <summary>
        /// Passive abilities and the ability instance are not part of the hash, matching the fields
        /// written by Save.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = Card.GetHashCode();
            hashCode = hashCode * 19 + CardInventoryIndex;
            hashCode = hashCode * 19 + TimesCast;
            hashCode = hashCode * 19 + StartOfBattleDurability;
            hashCode = hashCode * 19 + DurabilityLost;

            return hashCode;
        }

        
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write(Card);
            // CardInventoryIndex may be -1, so it uses the none-or-positive encoding; the other
            // counters must not be negative.
            writer.WriteNoneOrPositiveInt32(CardInventoryIndex);
            writer.WritePositiveInt32(TimesCast);
            writer.WritePositiveInt32(StartOfBattleDurability);
            writer.WritePositiveInt32(DurabilityLost);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            var version = reader.ReadVersion(cVersion, null);
            // Version 1 data can't be read. Version 0 is not rejected but leaves every field
            // unchanged.
            if (version == 1) throw new InvalidDataException("version 1 not supported");
            if (version >= 2)
            {
                Card = reader.Read(default(RuntimeCardReference));
                CardInventoryIndex = reader.ReadNoneOrPositiveInt32();
                TimesCast = reader.ReadPositiveInt32();
                StartOfBattleDurability = reader.ReadPositiveInt32();
                DurabilityLost = reader.ReadPositiveInt32();
            }
        }
    }
}
