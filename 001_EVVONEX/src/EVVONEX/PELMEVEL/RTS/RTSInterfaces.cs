/*
 * Keeps each god's player progress (an eight-slot battle deck of card instance ids, a
 * building-to-defense card map and cumulative XP) in a dictionary keyed by proto id, and writes it
 * with a leading version number. Granting XP walks the god's level chain from the old level to the
 * new one. Each level crossed rolls its reward, fires a level-up event and notifies quests, and
 * the cards gained are logged afterwards. Level, XP within the level and XP for the next level are
 * all worked out from the single cumulative XP value through the god's level proto. Switching gods
 * assigns the stored deck to the sim's army and then checks the friend card.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class UserGodData : IRegisteredSerializable  
    {
        /// <summary>
        /// Each slot holds a card instance id, and -1 marks an empty slot; SetupLoadoutForGod
        /// counts non -1 entries to decide whether the deck needs filling.
        /// </summary>
        public List<Int32> mBattleDeck = new List<Int32> { -1, -1, -1, -1, -1, -1, -1, -1 };
        public Dictionary<Int32, Int32> mBuildingCardInstanceToDefenseCardInstance = new Dictionary<Int32, Int32>();

        public Int32 XP;  // How much XP you've gotten with the God.

        public UserGodData()
        {

        }

        private const UInt16 cVersion = 1;

        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            // The version goes first so Load can choose which fields to read.
            writer.Write(cVersion);
            writer.WriteList(mBattleDeck);
            writer.WriteDictionary(mBuildingCardInstanceToDefenseCardInstance);
            writer.Write7BitEncodedInt32(XP);
        }

        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            // Fields are read in the same order Save writes them, so any change to Save needs a
            // matching change here and a higher cVersion.
            UInt16 version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                mBattleDeck = reader.ReadList(mBattleDeck);
                reader.ReadDictionary(out mBuildingCardInstanceToDefenseCardInstance);
                XP = reader.Read7BitEncodedInt32();
            }
        }
    }

    public sealed class GodManager : IRegisteredSerializable
    {
        private const UInt16 cVersion = 1;

        /// <summary>
        /// A god counts as unlocked once it has any entry here. GetGodData, AddXP,
        /// SaveCurrentLoadout and InitializeGod all create entries as a side effect.
        /// </summary>
        private Dictionary<ProtoId, UserGodData> GodData = new Dictionary<ProtoId, UserGodData>(ProtoId.Comparer);
        
        public GodManager()
        {

        }

        public bool GodUnlocked(ProtoGod god)
        {
            return GodData.ContainsKey(god.Id);
        }

        public void InitializeGod(ProtoGod god)
        {
            // Initialize God Data so we can display them with 0 Abilities unlocked
            if (!GodData.ContainsKey(god.Id))
                GodData.Add(god.Id, new UserGodData());
        }

        public void Reset()
        {
            GodData.Clear();
        }


        /// <summary>
        /// Never returns null: on a miss it adds a fresh entry, which also makes GodUnlocked true
        /// for that god.
        /// </summary>
        private UserGodData GetGodData(ProtoId godName)
        {
            UserGodData gdata = null;
            GodData.TryGetValue(godName, out gdata);
            if (gdata == null)
            {
                gdata = new UserGodData();
                GodData.Add(godName, gdata);
            }
            return gdata;
        }

        /// <summary>
        /// Adds to the god's cumulative XP, creating its entry if needed. If the new total crosses
        /// two level boundaries, the loop runs twice, granting the reward of each level reached in
        /// turn.
        /// </summary>
        public void AddXP(ProtoId godId, int amount, RTSBuilderSim sim)
        {
            if (!GodData.ContainsKey(godId))
                GodData.Add(godId, new UserGodData());

            ProtoGod god = godId.Proto as ProtoGod;
            ProtoGodLevel levels = god.GodLevels.Proto as ProtoGodLevel;

            // The loop below stops only when stepping along UpgradeTo reaches the same level
            // object that GetLevelForXP returns for the new total.
            ProtoGodLevel oldLevel = levels.GetLevelForXP(GodData[godId].XP);
            // Keeps the starting level so every level-up event reports where this grant began.
            var oldLevelCopy = oldLevel;

            GodData[godId].XP += amount;

            ProtoGodLevel newLevel = levels.GetLevelForXP(GodData[godId].XP);

            List<RandomItemResult> results = null;
            results = new List<RandomItemResult>();
            
            while (oldLevel != newLevel)
            {
                oldLevel = oldLevel.UpgradeTo.Proto as ProtoGodLevel;

                List<RandomItemResult> subresult = new List<RandomItemResult>();
                if (oldLevel.RewardId.IsNotNull)
                    subresult = sim.RollAndGrant(oldLevel.RewardId.Proto as ProtoRandomTable, ref results, 1, false);

                RTSBuilderEvents.SimEventGodLevelUp(sim, oldLevelCopy, oldLevel, subresult, god);
                if (sim.QuestManager != null)
                {
                    // The quest event carries the final level number on every iteration, not the
                    // level just reached.
                    sim.QuestManager.OnEventFired(new EventDescription("godlevelup", godId.Name, newLevel.Level.ToString(), string.Empty));
                }                
            }

            List<RTSCardInstanceData> cardResults = sim.GetCardResult(results);
            if(cardResults.Count>0)
            {
                // Milliseconds divided by 1000 gives a seconds timestamp shared by every card
                // gained in this grant.
                Int64 unixTimeStamp = EVVONEX.Core.Time.TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000; 
                foreach(RTSCardInstanceData crd in cardResults)
                {                    
                    StatsTracking.LogBFECardGain(crd, unixTimeStamp, StatsTracking.transactionType.RankUp);
                }

            }    
        }

        public int GetGodLevel(ProtoId godId)
        {
            // A god without an entry reports level 0, so no ability requirement above 0 is met in
            // GetGodPassiveAbilityLevel.
            if(!GodData.ContainsKey(godId))
                return 0;

            ProtoGod god = godId.Proto as ProtoGod;
            ProtoGodLevel levels = god.GodLevels.Proto as ProtoGodLevel;

            return levels.GetLevelForXP(GodData[godId].XP).Level;
        }

        /// <summary>
        /// The amount added is (level - 1) times XPToIncreaseLevel, for example 2 * 100 = 200 for
        /// level 3. It is added to the existing XP rather than replacing it, and level 1 or lower
        /// adds 0.
        /// </summary>
        public void SetGodLevel(ProtoId godId, int level, RTSBuilderSim sim)
        {
            if (!GodData.ContainsKey(godId))
                return;

            ProtoGod god = godId.Proto as ProtoGod;
            ProtoGodLevel levels = god.GodLevels.Proto as ProtoGodLevel;

            int amount = 0;
            for (int i =0; i < level-1; ++i)
            {
                amount += levels.XPToIncreaseLevel;
            }

            AddXP(godId, amount, sim);
        }

        /// <summary>
        /// Counts the base ability plus each upgrade in its chain whose RequiredGodLevel the god
        /// has reached, stopping at the first one it has not. For example, at god level 5 with
        /// requirements 1, 3 and 6 the result is 2. It is 0 if the ability is not in the god's
        /// defense or offense lists, or if its base requirement is unmet.
        /// </summary>
        public Int32 GetGodPassiveAbilityLevel(ProtoId abilityId, ProtoId godId)
        {
            int level = GetGodLevel(godId);
            int abilitylevel = 0;
            ProtoAbility ability = abilityId.Proto as ProtoAbility;
            ProtoGod god = godId.Proto as ProtoGod;
            if (god != null)
            {
                if (god.DefenseAbilities.Contains(abilityId) || god.OffenseAbilities.Contains(abilityId))
                {
                    
                    if (ability.RequiredGodLevel <= level)
                    {
                        abilitylevel = 1;
                        while (ability.UpgradeToId.Proto != null)
                        {
                            if ((ability.UpgradeToId.Proto as ProtoAbility).RequiredGodLevel <= level)
                            {
                                ability = ability.UpgradeToId.Proto as ProtoAbility;
                                abilitylevel++;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }                    
                }
            }
            return abilitylevel;
           
        }

        // Returns XP for this level
        public int GetGodXP(ProtoId godId)
        {
            if (!GodData.ContainsKey(godId))
                return 0;

            ProtoGod god = godId.Proto as ProtoGod;
            ProtoGodLevel levels = god.GodLevels.Proto as ProtoGodLevel;

            // Uses the level proto to turn the cumulative total into XP earned within the current
            // level.
            return levels.GetXPNonCumulative(GodData[godId].XP);
        }

        // Returns XP for this god, cumulative
        public int GetGodXPCumulative(ProtoId godId)
        {
            if (!GodData.ContainsKey(godId))
                return 0;

            return GodData[godId].XP;
        }


        public int GetNextLevelXP(ProtoId godId)
        {
            if (!GodData.ContainsKey(godId))
                return 0;

            ProtoGod god = godId.Proto as ProtoGod;
            ProtoGodLevel levels = god.GodLevels.Proto as ProtoGodLevel;

            return levels.GetXPNextLevel(GodData[godId].XP);
        }

        /// <summary>
        /// Looks up the god's data, creating an entry if missing, and gives its deck to the army. A
        /// deck with every slot at -1 is filled from the card manager. The friend card is cleared
        /// if it is exclusive to another god or matches a card already in the deck. Battle
        /// abilities are assigned last, once the deck and friend card are final.
        /// </summary>
        public void SetupLoadoutForGod(ProtoId GodName, RTSBuilderSim sim)
        {
            UserGodData gdata = GetGodData(GodName);

            // Copy loadout to our sim
            sim.Army.BattleDeck = gdata.mBattleDeck;

            int cardCount = 0;
            for (int i = 0; i < sim.Army.BattleDeck.Count; ++i)
                if (sim.Army.BattleDeck[i] != -1)
                    cardCount++;
            if(cardCount==0)
            {
                sim.Army.FillEmptyDeckSlots(sim.CardManager);
            }

            // Check to make sure current friend card is okay
            if (sim.Army.FriendCardRef.CardProto != null && sim.Army.FriendCardRef.CardProto.IsGodExclusive
                && !sim.Army.FriendCardRef.CardProto.GodExclusiveTo.Equals(GodName.Name))
            {
                sim.Army.FriendCardBFID = -1;
                sim.Army.FriendCardRef = RuntimeCardReference.Null;
            }

            if(sim.Army.FriendCardRef.IsNotNull)
            {
                for (int i = 0; i < sim.Army.BattleDeck.Count; ++i )
                {
                    // Empty slots are skipped before GetInstance is called on the slot value.
                    if (sim.Army.BattleDeck[i] != -1) //We need to check !-1 because you can pick an event zero card as efiendly card
                    {
                        if (sim.CardManager.GetInstance(sim.Army.BattleDeck[i]).CardId.Equals(sim.Army.FriendCardRef.Id))
                        {
                            sim.Army.FriendCardBFID = -1;
                            sim.Army.FriendCardRef = RuntimeCardReference.Null;
                        }
                    }
                }
                
            }
         
           sim.Army.AssignBattleAbilities(sim.CardManager);
        }

        /// <summary>
        /// Stores the army's current deck under the given god so that a later SetupLoadoutForGod
        /// for that god can restore it.
        /// </summary>
        public void SaveCurrentLoadout(ProtoId OldGod, RTSBuilderSim sim)
        {
            UserGodData gdata = GetGodData(OldGod);
            if (gdata == null)
            {
                gdata = new UserGodData();
                GodData.Add(OldGod, gdata);
            }
            gdata.mBattleDeck = sim.Army.BattleDeck;
        }

        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            writer.Write(cVersion);
            // The registry writes the whole dictionary, including each UserGodData through its own
            // Save.
            registry.WriteDictionary(writer, GodData);
        }

        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            UInt16 version = reader.ReadVersion(cVersion);

            if (version >= 1)
            {
                GodData = registry.ReadDictionary(reader, true, GodData);
            }
        }
    }

}
