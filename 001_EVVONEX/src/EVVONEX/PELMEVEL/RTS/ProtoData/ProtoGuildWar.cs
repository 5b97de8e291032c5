/*
 * Holds the settings for a guild war and for each of its map nodes, filled from a binary stream.
 * ProtoGuildWar.Load lets the base class read its part first, then reads timings, chest and attack
 * resources, rally flag values, matchmaking bounds, player energy, the map sprite, the node
 * connection graph and the reward ids. Each read is in a fixed order that must match how the data
 * was written. The nested node type loads its own fields the same way. A static helper sums
 * character levels from a JSON team description.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using MiniJSON;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    [ProtoDataCategoryName("guild_wars")]
    public class ProtoGuildWar : ProtoBase {

        /// <summary>
        /// Plain integer settings are stored with the 7-bit variable-length encoding, so small
        /// values take fewer bytes.
        /// </summary>
        public int Min_Preparation_Length;
        public int Max_Preparation_Length;
        public int Preparation_Round_Time;
        public int War_Length;
        public int Cooldown_Length;

        /// <summary>
        /// The resource is stored as an integer and cast directly to RTSResource.
        /// </summary>
        public RTSResource ChestResource;
        public int ChestLimit;

        public RTSResource AttackResource;
        /// <summary>
        /// Fixed-point values are read as whole structs through Read&lt;T&gt;, not as
        /// variable-length integers.
        /// </summary>
        public FixedPointNumber AttackResourceRegenRate;
        public FixedPointNumber AttackResourceMax;
        public int DefaultAttackCost;

        public FixedPointNumber RallyFlagCost;
        public FixedPointNumber RallyFlagPositiveEffect;
        public FixedPointNumber RallyFlagNegativeEffect;

        public int GuildMatchMakingUpperBound;
        public int GuildMatchMakingLowerBound;

        public int PlayerEnergyMax;
        public int PlayerEnergyStarting;
        public int PlayerEnergyRate;

        public ProtoId Reward;
        public ProtoId BonusReward1;
        public ProtoId BonusReward2;
        public ProtoId BonusReward3;

        public string MapSpriteName;
        /// <summary>
        /// Maps each node id to the ids of the nodes it links to.
        /// </summary>
        public Dictionary<ProtoId, List<ProtoId>> Connections;

        public ProtoGuildWar() {
            // Gives an empty graph before Load runs. Load replaces this instance with the
            // dictionary that ReadDictionary returns.
            Connections = new Dictionary<ProtoId, List<ProtoId>>(ProtoId.Comparer);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);

            // Reads run in declaration order up to PlayerEnergyRate. Inserting or reordering one
            // read shifts every field after it.
            Min_Preparation_Length = reader.Read7BitEncodedInt32();
            Max_Preparation_Length = reader.Read7BitEncodedInt32();
            Preparation_Round_Time = reader.Read7BitEncodedInt32();
            War_Length = reader.Read7BitEncodedInt32();
            Cooldown_Length = reader.Read7BitEncodedInt32();

            ChestResource = (RTSResource)reader.Read7BitEncodedInt32();
            ChestLimit = reader.Read7BitEncodedInt32();

            AttackResource = (RTSResource)reader.Read7BitEncodedInt32();
            AttackResourceRegenRate = reader.Read<FixedPointNumber>();
            AttackResourceMax = reader.Read<FixedPointNumber>();
            DefaultAttackCost = reader.Read7BitEncodedInt32();

            RallyFlagCost = reader.Read<FixedPointNumber>();
            RallyFlagPositiveEffect = reader.Read<FixedPointNumber>();
            RallyFlagNegativeEffect = reader.Read<FixedPointNumber>();

            GuildMatchMakingUpperBound = reader.Read7BitEncodedInt32();
            GuildMatchMakingLowerBound = reader.Read7BitEncodedInt32();

            PlayerEnergyMax = reader.Read7BitEncodedInt32();
            PlayerEnergyStarting = reader.Read7BitEncodedInt32();
            PlayerEnergyRate = reader.Read7BitEncodedInt32();

            //map sprite
            MapSpriteName = reader.ReadString();
            //mapnode ids and connected node ids
            Connections = reader.ReadDictionary(
                r => r.Read<ProtoId>(),
                r => r.ReadList<ProtoId>()
            );

            //rewards
            Reward = reader.Read<ProtoId>();
            // The bonus rewards follow the main reward. All four are read after the sprite name
            // and connections, although they are declared before them, so the stream order
            // decides.
            BonusReward1 = reader.Read<ProtoId>();
            BonusReward2 = reader.Read<ProtoId>();
            BonusReward3 = reader.Read<ProtoId>();
        }

        //this helper function takes the json team data and parses it for the total level in the team
        public static int CalculateTeamPower(string jsonData) {
            // Expects a JSON array of objects. A "level" entry is added only when it was parsed as
            // a long, so entries without it or with another value type add nothing. Example:
            // [{"level":3},{"level":5},{"name":"x"}] gives 8.
            var teamInfo = Json.Deserialize(jsonData) as List<object>;
            long totalLevel = 0;

            foreach (var entry in teamInfo) {
                var characterInfo = entry as Dictionary<string, object>;
                object levelData;
                if (characterInfo.TryGetValue("level", out levelData)) {
                    if (levelData is long) {
                        totalLevel += (long)levelData;
                    }
                }
            }

          // The sum is kept in a long while adding and narrowed to int on return.
          return (int)totalLevel;
        }

        [ProtoDataCategoryName("guild_war_nodes")]
        public class ProtoGuildWarNode : ProtoBase {

            public GuildNodeState InitialState;
            /// <summary>
            /// Backing field for MapNodeUXId, assigned only in Load.
            /// </summary>
            ProtoId mUxId;
            public int ConquestValue;
            public int StarsNeededToCapture {
                // Example: ConquestValue 3 gives 4 + 2 * 3 = 10 stars, and ConquestValue 0 gives
                // 4.
                get { return 4 + 2 * ConquestValue; }
            }
            public ProtoId MapNodeUXId {
                get { return mUxId; }
            }

            /// <summary>
            /// Node-level matchmaking settings, read separately from the war-level matchmaking
            /// bounds.
            /// </summary>
            public MatchmakingBasis matchmakingBasis;
            public int matchmakingUpperbound;
            public int matchmakingLowerbound;

            public int EnergyCost;
            public int MaxNodeLockDuration;

            public enum GuildNodeState {
                Neutral,
                Red,
                Blue,
                Defend
            }

            public enum MatchmakingBasis {
                Min,
                Max,
                Average,
                Median
            }

            public ProtoGuildWarNode() {

            }

            public override void Load(BinaryReader reader) {
                base.Load(reader);
                // Enums are stored as variable-length integers and cast back. The reads follow the
                // field declaration order.
                InitialState = (GuildNodeState)reader.Read7BitEncodedInt32();
                mUxId = reader.Read<ProtoId>();
                ConquestValue = reader.Read7BitEncodedInt32();
                matchmakingBasis = (MatchmakingBasis)reader.Read7BitEncodedInt32();
                matchmakingUpperbound = reader.Read7BitEncodedInt32();
                matchmakingLowerbound = reader.Read7BitEncodedInt32();
                EnergyCost = reader.Read7BitEncodedInt32();
                MaxNodeLockDuration = reader.Read7BitEncodedInt32();
            }
        }

    }
}
