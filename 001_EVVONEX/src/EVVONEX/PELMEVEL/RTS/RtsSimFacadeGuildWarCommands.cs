/*
 * Models one two-team guild war as a graph of nodes that teams capture by winning battles, plus a
 * four-field event descriptor with pattern matching. GuildWarObject owns the teams, the nodes
 * keyed by ProtoId and the war events, and resolves a player's guild to team index 0 or 1; each
 * GuildWarNode keeps its per-team state in two-slot arrays indexed the same way. A battle runs
 * against a node locked by one player; EndBattle then scores a claimed win, may transfer
 * ownership, clears the lock and calls UpdateNodeAttackability to recompute, from the war proto's
 * Connections, which nodes each team may attack next. Every type saves a version number followed
 * by fields, and Load reads only the fields that version carried, so Save and Load must change
 * together. EventDescription.Matches compares descriptions field by field, treating empty fields
 * as wildcards and reading comparison operators from the other description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using NetProtoData = EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGuildWar;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Per-node war state; each two-element array is indexed by the team index from
    /// GuildWarObject.GetTeamIndex, so only teams 0 and 1 are represented.
    /// </summary>
    public sealed class GuildWarNode : IRegisteredSerializable
	{
		/// <summary>
		/// Save always writes every field up to this version; a new field needs a higher number
		/// plus matching version gates in both Save and Load.
		/// </summary>
		private const ushort cVersion = 6;

		public ProtoId ProtoID;

		public bool[] FlagPlaced = new bool[ 2 ];

        public int[] TeamPoints = new int[ 2 ];

		/// <summary>
		/// -1 means no player has captured the node yet, as set by Init.
		/// </summary>
		public long LastConquerorBFID;
		
		/// <summary>
		/// Owning guild; UpdateNodeAttackability compares it against Teams[i].GID to decide which
		/// team the node belongs to.
		/// </summary>
		public long LastConquerorGID;

		public bool[] Attackable = new bool[ 2 ];

		public long DefenderGID;

		/// <summary>
		/// -1 means unlocked; IsLocked and IsLockedBy both treat any negative value as no lock.
		/// </summary>
		public long LockedByBFID;

		/// <summary>
		/// Milliseconds since the Unix epoch, stamped by Lock and compared against the proto's lock
		/// duration.
		/// </summary>
		public long LockedTimestamp;

		public OpponentBuilderData BuilderData;
		
		public GuildWarNode()
		{
		}


		/// <summary>
		/// The owning guild starts as conqueror while lock, defender and player conqueror are
		/// cleared; flags, points and builder data are left as they are.
		/// </summary>
		public void Init(ProtoId id, long ownerGID)
		{
			ProtoID = id;
            LastConquerorBFID = -1;
			LastConquerorGID = ownerGID;
            DefenderGID = -1;
            LockedByBFID = -1;
            LockedTimestamp = 0;
		}

		/// <summary>
		/// Field order here is the wire format and must mirror Load exactly.
		/// </summary>
		public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			writer.Write( cVersion );
			if( cVersion > 0 )
			{
				writer.Write7BitEncodedInt64( LastConquerorBFID );
                writer.Write7BitEncodedInt64( LastConquerorGID );
				writer.Write7BitEncodedInt64( LockedByBFID );
				writer.Write( FlagPlaced[0] );
				writer.Write( FlagPlaced[1] );
				writer.Write7BitEncodedInt32( TeamPoints[0] );
				writer.Write7BitEncodedInt32( TeamPoints[1] );
                writer.Write( Attackable[0] );
				writer.Write( Attackable[1] );
			}
			if( cVersion > 1 )
			{
				writer.Write7BitEncodedInt64( LockedTimestamp );
			}

			if( cVersion > 2 )
			{
				registry.Write( writer, BuilderData );
			}
			if( cVersion > 4 )
			{
				writer.Write( ProtoID );
			}
			if( cVersion > 5 )
			{
				writer.Write7BitEncodedInt64( DefenderGID );
			}
		}

		/// <summary>
		/// Payloads older than version 4 carry an extra int ahead of the conqueror fields, which is
		/// read and dropped to keep the stream aligned; fields newer than the payload keep their
		/// current values, so a version-2 payload leaves BuilderData, ProtoID and DefenderGID
		/// untouched.
		/// </summary>
		public void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			var version = reader.ReadVersion( cVersion, null );
			if( version >= 1 )
			{
				if (version < 4)
				{
					reader.Read7BitEncodedInt32();	
				}
				LastConquerorBFID = reader.Read7BitEncodedInt64();
                LastConquerorGID = reader.Read7BitEncodedInt64();
				LockedByBFID = reader.Read7BitEncodedInt64();
				FlagPlaced[0] = reader.ReadBoolean();
				FlagPlaced[1] = reader.ReadBoolean();
				TeamPoints[0] = reader.Read7BitEncodedInt32();
				TeamPoints[1] = reader.Read7BitEncodedInt32();
                Attackable[0] = reader.ReadBoolean();
				Attackable[1] = reader.ReadBoolean();
			}
			if( version >= 2 )
			{
				LockedTimestamp = reader.Read7BitEncodedInt64();
			}
			if( version >= 3 )
			{
				BuilderData = registry.Read< OpponentBuilderData >( reader );
			}
			if (version >= 5)
			{
				ProtoID = reader.Read< ProtoId >();
			}
			if (version >= 6)
			{
				DefenderGID = reader.Read7BitEncodedInt64();
			}
		}

		/// <summary>
		/// A lock expires MaxNodeLockDuration seconds after LockedTimestamp; for example, locked at
		/// 1,000,000 ms with a duration of 60, the node counts as locked until now passes 1,060,000
		/// ms, and the exact boundary still counts as locked because the comparison is strict.
		/// </summary>
		public bool IsLocked(System.DateTime now)
		{
			if (LockedByBFID < 0)
			{
				return false;
			}
			NetProtoData.ProtoGuildWarNode protoData = (NetProtoData.ProtoGuildWarNode) ProtoID.Proto;
			int maxNodeLockDuration = protoData.MaxNodeLockDuration;
          
            long milliElapsedSinceLockTime = TimeUtils.ToMillisecondsSinceUnixEpoch( now );
            if (LockedTimestamp + maxNodeLockDuration * 1000 < milliElapsedSinceLockTime)
            {
            	return false;
            }

			return true;
		}

		/// <summary>
		/// Same expiry rule as IsLocked, but the live lock must also belong to bfid.
		/// </summary>
		public bool IsLockedBy(long bfid, System.DateTime now)
		{
			if (LockedByBFID < 0)
			{
				return false;
			}
			NetProtoData.ProtoGuildWarNode protoData = (NetProtoData.ProtoGuildWarNode) ProtoID.Proto;
			int maxNodeLockDuration = protoData.MaxNodeLockDuration;
          
            long milliElapsedSinceLockTime = TimeUtils.ToMillisecondsSinceUnixEpoch( now );
            if (LockedByBFID != bfid || LockedTimestamp + maxNodeLockDuration * 1000 < milliElapsedSinceLockTime)
            {
            	return false;
            }

			return true;
		}

		/// <summary>
		/// Overwrites any existing lock without checking it and restarts the expiry clock.
		/// </summary>
		public void Lock(long bfid, System.DateTime now)
		{
			LockedByBFID = bfid;
			LockedTimestamp = TimeUtils.ToMillisecondsSinceUnixEpoch (now);
		}

		/// <summary>
		/// True only when guild gid owns the node and is not already recorded as its defender.
		/// </summary>
		public bool CanDefend(long bfid, long gid)
        {
        	if (LastConquerorGID != gid)
        	{
        		return false;
        	}
			if (DefenderGID == gid)
			{
				return false;
			}
        	return true;
        }
    }

    /// <summary>
    /// One recorded war action, tagged with the acting player, its kind, the points gained and the
    /// team index.
    /// </summary>
    public sealed class GuildWarEvent : IRegisteredSerializable
    {
    	public enum GWEventType
    	{
    		attack,
    		flag
    	}

		private const ushort cVersion = 1;

		public long EventId;
		public long AttackerBFID;
		public GWEventType Type;
		public int PointsWon;
		public int TeamIndex;

		public GuildWarEvent()
    	{
    	}

		public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			writer.Write( cVersion );
			if( cVersion > 0 )
			{
				writer.Write7BitEncodedInt64( EventId );
				writer.Write7BitEncodedInt64( AttackerBFID );
				// The enum is stored as its int value, so existing members must keep their order.
				writer.Write7BitEncodedInt32( (int) Type );
				writer.Write7BitEncodedInt32( PointsWon );
				writer.Write7BitEncodedInt32( TeamIndex );
			}
		}

		public void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			var version = reader.ReadVersion( cVersion, null );
			if( version >= 1 )
			{
				EventId = reader.Read7BitEncodedInt64();
				AttackerBFID = reader.Read7BitEncodedInt64();
				Type = ( GWEventType )reader.Read7BitEncodedInt32();
				PointsWon = reader.Read7BitEncodedInt32();
				TeamIndex = reader.Read7BitEncodedInt32();
			}
		}
    }

    /// <summary>
    /// Root of a guild war's state; it is persisted whole through the registry or as a base64
    /// string.
    /// </summary>
    public sealed class GuildWarObject : IRegisteredSerializable
    {
    	public enum GWStates
    	{
    		Matching,
			Preparations,
			Active,
			Cooldown,
			Complete,
			Transition
    	}

		/// <summary>
		/// Version 2 added the Nodes dictionary; version-1 payloads kept nodes as a list between
		/// Teams and Events.
		/// </summary>
		private const ushort cVersion = 2;
		
		public long GWID;
		public GWStates Status;
		public ProtoId GuildWarProtoId;
		public List< GuildWarTeam > Teams = new List< GuildWarTeam >();
		/// <summary>
		/// ProtoId.Comparer defines key equality, so lookups depend on it rather than on default
		/// equality.
		/// </summary>
		public Dictionary< ProtoId, GuildWarNode > Nodes = new Dictionary< ProtoId, GuildWarNode >( ProtoId.Comparer );
		public List< GuildWarEvent > Events = new List< GuildWarEvent >();
		public DateTime StartTime;
		public DateTime RequestedTime;
		// Time at which the search for the current round was initiated.
		public DateTime SearchInitiatedTime;

		public GuildWarObject()
		{
		}

    	/// <summary>
    	/// A war built this way starts in Preparations with the given id.
    	/// </summary>
    	private GuildWarObject(int Id)
    	{
    		GWID = Id;
    		Status = GWStates.Preparations;
    	}

		/// <summary>
		/// Linear search over Teams; -1 when the guild is not in this war.
		/// </summary>
		public int GetTeamIndex(long gid)
		{
			for (int i=0; i<Teams.Count; i++)
			{
				if (Teams[i].GID == gid)
				{
					return i;
				}
			}
			return -1;
		}

    	public int GetEnergyForPlayer(long bfid, long gid, DateTime now)
    	{
    		int teamIdx = GetTeamIndex(gid);
			// Only indices 0 and 1 are accepted, matching the two team slots on each node.
			if ((0<=teamIdx) && (teamIdx<=1))
			{
			    var energy = Teams[teamIdx].GetEnergyForPlayer(bfid, now);
			    return energy;
			}
			return 0;
    	}

    	public bool CanBattle(long bfid, long gid)
    	{
    		int teamIdx = GetTeamIndex(gid);
			if ((0<=teamIdx) && (teamIdx<=1))
			{
				return Teams[teamIdx].QualifiedMemberBFIDs.Contains(bfid);
			}
			return false;
    	}

    	// Determines if this user can defend this node in the current guildwar
    	public bool CanDefend(ProtoId nodeId, long bfid, long gid)
    	{
    		// blow up if any node has no builder data or is occupied by this defender already
    		foreach(var kvp in Nodes)
    		{
    			// A single node without builder data, or one already holding this player's builder
    			// data, rejects the request for every node.
    			var otherNode = kvp.Value;
    			if (otherNode.BuilderData == null || otherNode.BuilderData.User.BFID == bfid)
    			{
    				return false;
    			}
    		}

    		// blow up if the given node cannot be attacked by someone
    		var nodeProto = (NetProtoData.ProtoGuildWarNode)nodeId.Proto;
    		// Only nodes whose proto starts in the Defend state can take defenders.
    		if (nodeProto.InitialState != NetProtoData.ProtoGuildWarNode.GuildNodeState.Defend)
        	{
        		return false;
        	}

        	// blow up if the node belongs to another team or if this team is already defending that node
        	GuildWarNode node = GetGuildWarNode(nodeId);
        	// Final check delegates to the node: it must be owned by gid and not already defended
        	// by it.
        	return node.CanDefend(bfid, gid);
    	}

    	public GuildWarTeam GetTeam(long gid)
    	{
    		int teamIdx = GetTeamIndex(gid);
			if ((0<=teamIdx) && (teamIdx<=1))
			{
				return Teams[ teamIdx ];
			}
			return null;
    	}

    	/// <summary>
    	/// Reads Teams[0] and Teams[1] directly; equal scores return -1 as no winner.
    	/// </summary>
    	public long GetWinningTeam()
    	{
    		if (Teams[0].TotalScore > Teams[1].TotalScore)
		   	{
		  		return Teams[0].GID;
		   	}
		   	if (Teams[1].TotalScore > Teams[0].TotalScore)
		   	{
		  		return Teams[1].GID;
		   	}
		   	return -1;
    	}

    	/// <summary>
    	/// Returns null for an id that is not among this war's nodes.
    	/// </summary>
    	public GuildWarNode GetGuildWarNode(ProtoId protoId)
    	{
    		GuildWarNode guildWarNode = null;
    		Nodes.TryGetValue(protoId, out guildWarNode);
			return guildWarNode;
    	}

        /// <summary>
        /// A battle counts as active only while this player holds an unexpired lock on the node.
        /// </summary>
        public bool IsBattleActive(ProtoId nodeId, long bfid, DateTime now)
        {
        	GuildWarNode node = GetGuildWarNode(nodeId);
        	if (node == null)
        	{
        		return false;
        	}
        	return node.IsLockedBy(bfid, now);
        }

        public void EndBattle(ProtoId nodeId,
					RTSBuilderSim sim,
					List< int> claimedLootIds,
					List< FixedPointNumber > claimedGoldPercentages,
					BattleSummary battleSummaryInfo,
					bool scouting,
					BattleSimReplay replay)
        {
        	long gid = sim.Player.GuildID;
    		int teamIdx = GetTeamIndex(gid);
		   	// A player whose guild is not in this war only triggers an assert; nothing changes and
		   	// the node stays locked.
		   	if (teamIdx < 0)
		   	{
		   		BFDebug.Assert("teamIdx < 0");
		   		return;
		   	}
		   	var team = Teams[ teamIdx ];

        	GuildWarNode node = GetGuildWarNode(nodeId);
        	if (node == null)
        	{
        		BFDebug.Assert("GuildWar EndBattle Invalid node: {0}", nodeId);
				return;
        	}

			bool freshVictory = false;
			// A win is fresh only when the claimed loot ids include this battle's WinId; otherwise
			// no points are added, but the node is still unlocked.
			if (claimedLootIds != null && sim.GeneratedBattle.LootMap != null)
			{
				freshVictory = claimedLootIds.Contains(sim.GeneratedBattle.WinId);
			}

			if (freshVictory)
			{
				{
					NetProtoData.ProtoGuildWarNode netProtoNode = (NetProtoData.ProtoGuildWarNode)nodeId.Proto;

					// accumulate points
					FixedPointNumber bonus = FixedPointNumber.Create( battleSummaryInfo.Stars );
					NetProtoData netGWProto = (NetProtoData)GuildWarProtoId.Proto;
					// Index of the other team, used to compare rally flags on both sides.
					int opponentTeam = teamIdx==0 ? 1 : 0;
					// Only this team's flag placed multiplies the stars by the positive effect,
					// and only the opponent's flag placed multiplies them by the negative effect;
					// both or neither leave the stars unscaled.
					if (node.FlagPlaced[ teamIdx ] && !node.FlagPlaced[ opponentTeam ] )
					{
						bonus *= netGWProto.RallyFlagPositiveEffect;
					}
					else if (!node.FlagPlaced[ teamIdx ] && node.FlagPlaced[ opponentTeam ] )
					{
						bonus *= netGWProto.RallyFlagNegativeEffect;
					}
					
					// bonus points = stars * rallyflag modifier
					// node points = node points + bonus points
   					node.TeamPoints[ teamIdx ] += (bonus + FixedPointNumber.OneHalf).ToInt();

					// how many stars does a node require to capture
					if (node.TeamPoints[ teamIdx ] >= netProtoNode.StarsNeededToCapture)
					{
	   					// Capture example: StarsNeededToCapture 5, team points 3, a 3-star win
	   					// with no flags gives 6, so this player and guild become conqueror, this
	   					// team's points reset to 0 and the opponent's 5 drop to 3.
	   					node.LastConquerorBFID = sim.Player.BFID;
						node.LastConquerorGID = gid;

	   					// reset points on capture
	   					node.TeamPoints[ teamIdx ] = 0;
	   					
						// halve the opposing team's points, rounding up
						int otherTeam;
						if (teamIdx == 0)
						{
							otherTeam = 1;
						}
						else
						{
							otherTeam = 0;
						}
						// Adding 1 before integer division rounds up for non-negative points: 5
						// becomes 3 and 4 becomes 2.
						node.TeamPoints[ otherTeam ] = (node.TeamPoints[ otherTeam ] + 1) / 2;	
						
						// modify scores
						team.TotalScore += netProtoNode.ConquestValue;
					}
				}
			}

			// Unlock the node
        	node.LockedByBFID = -1;
        	// Runs after every battle, won or not, so attack rights follow any change of
        	// ownership.
        	UpdateNodeAttackability();
        }

        /// <summary>
        /// Clears every flag first so stale rights do not survive, then for each node owned by a
        /// team marks each connected node that the team does not own and whose proto starts in
        /// Defend as attackable by that team. For example, if team 0 owns A and A connects to B
        /// owned by team 1, B becomes attackable by team 0.
        /// </summary>
        public void UpdateNodeAttackability()
        {
        	var nodeProtoData = (NetProtoData)GuildWarProtoId.Proto;
			// reset node's attackability values
			foreach (var kvp in Nodes)
			{
				kvp.Value.Attackable[0] = false;
				kvp.Value.Attackable[1] = false;
			}
			// determine each node's attackability values
			foreach(var kvp in Nodes)
			{
				for (int teamIdx = 0; teamIdx<2; teamIdx++)
				{
					if (kvp.Value.LastConquerorGID == Teams[teamIdx].GID)
					{
						// Each node's ProtoID must be a key in the proto's Connections, and each
						// connected id must exist in Nodes, or the dictionary indexers throw.
						var connections = nodeProtoData.Connections[kvp.Value.ProtoID];
						foreach(var conn in connections)
						{
							var nodeProtoData1 = (NetProtoData.ProtoGuildWarNode)conn.Proto;
							if (Nodes[conn].LastConquerorGID != Teams[teamIdx].GID &&
								nodeProtoData1.InitialState == NetProtoData.ProtoGuildWarNode.GuildNodeState.Defend)
							{
								Nodes[conn].Attackable[teamIdx] = true;
							}
						}
					}
				}
			}
        }

		/// <summary>
		/// Inverse of SerializeToBase64; both go through the shared sim registry.
		/// </summary>
		public static GuildWarObject DeserializeFromBase64(string base64)
		{
			var guildWarObj = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize(
				base64,
				(reg, reader) =>
				{
					var roomDetails = reg.Read<GuildWarObject>(reader);
					return roomDetails;
				});

			return guildWarObj;
		}

		public string SerializeToBase64()
		{
			return SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode((reg, writer) => reg.Write(writer, this));
		}


		public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			writer.Write( cVersion );
			if( cVersion > 0 )
			{
				writer.Write7BitEncodedInt64( GWID );
				writer.Write7BitEncodedInt32( (int)Status );
				writer.Write( GuildWarProtoId );
				writer.Write( StartTime );
				writer.Write( RequestedTime );
				writer.Write( SearchInitiatedTime );
				registry.WriteList( writer, Teams );
				registry.WriteList( writer, Events );
			}
			if( cVersion > 1 )
			{
				registry.WriteDictionary( writer, Nodes );
			}
		}

		public void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			var version = reader.ReadVersion( cVersion, null );
			if( version >= 1 )
			{
				GWID = reader.Read7BitEncodedInt64();
				Status = (GWStates)reader.Read7BitEncodedInt32();
				GuildWarProtoId = reader.Read< ProtoId>();
				StartTime = reader.ReadDateTime();
				RequestedTime = reader.ReadDateTime();
				SearchInitiatedTime = reader.ReadDateTime();

				Teams = registry.ReadList< GuildWarTeam >( reader );
				// A version-1 node list is read and discarded only to reach Events, so Nodes stays
				// as it was before the call for such payloads.
				if (version == 1)
				{
					registry.ReadList<GuildWarNode>(reader);	
				}
				Events = registry.ReadList< GuildWarEvent >( reader );
			}
			if( version >= 2 )
			{
				Nodes = registry.ReadDictionary<ProtoId, GuildWarNode>(reader);
			}
        }

		public void PostDeserialize()
		{

		}
    }

    /// <summary>
    /// An ordered four-field descriptor used for matching events against patterns.
    /// </summary>
    public sealed class EventDescription : IRegisteredSerializable
    {
    	private const ushort cVersion = 1;

    	public List<string> Fields = new List<string>( 4 );

    	public EventDescription()
    	{
    	}

    	/// <summary>
    	/// Always fills exactly four fields; Matches indexes fields 0 to 3 on both descriptions.
    	/// </summary>
    	public EventDescription( string domain, string kingdom = "", string phylum = "", string family = "" )
    	{
    		Fields.Add( domain );
    		Fields.Add( kingdom );
    		Fields.Add( phylum );
    		Fields.Add( family );
    	}

    	/// <summary>
    	/// Copies the field list into a new list, so later edits to either description do not
    	/// affect the other.
    	/// </summary>
    	public EventDescription( EventDescription desc )
    	{
    		Fields = new List<string>( desc.Fields );
    	}

		// Return how strongly the fields of this description match the other
		// description's fields, or 0 if they don't match at all
    	public int Matches( EventDescription desc )
    	{
    		// Result when every field passes; a '#' field on either side replaces it, and a result
    		// of 0 means no match.
    		int matchLevel = 1;

    		for (int i = 0; i < 4; i++)
    		{
    			bool doNotTest = false;
			    bool invertTest = false;
    			// An empty field on either side acts as a wildcard for that position.
    			if (string.IsNullOrEmpty(Fields[i]))
    			{
    				doNotTest = true;
    			}
    			else if (Fields[i].Contains('#'))
    			{
    				// A '#' field skips the comparison and takes the other side's field as the
    				// match level; this side "#" against "3" yields 3, and unparseable text yields
    				// 0.
    				doNotTest = true;
    				int.TryParse(desc.Fields[i], out matchLevel);
    			}

    			if (string.IsNullOrEmpty(desc.Fields[i]))
    			{
    				doNotTest = true;
    			}
    			else if (desc.Fields[i].Contains('#'))
    			{
    				doNotTest = true;
    				int.TryParse(Fields[i], out matchLevel);
    			}
    			
				if (!doNotTest && !invertTest)
				{
					// Operators are read from desc's field; ">=" and "<=" are tested before ">"
					// and "<" because the shorter strings also appear inside them. Example: this
					// "7" against ">=5" passes, but against ">=9" it falls through to the string
					// comparison, which fails and returns 0.
					if (desc.Fields[i].Contains(">="))
					{
						int thisField, otherField;
						int.TryParse(Fields[i], out thisField);
						int.TryParse(desc.Fields[i].Substring(2), out otherField);
						if (thisField >= otherField)
							continue;
					}
					else if (desc.Fields[i].Contains(">"))
					{
						int thisField, otherField;
						int.TryParse(Fields[i], out thisField);
						int.TryParse(desc.Fields[i].Substring(1), out otherField);
						if (thisField > otherField)
							continue;
					}
					else if (desc.Fields[i].Contains("<="))
					{
						int thisField, otherField;
						int.TryParse(Fields[i], out thisField);
						int.TryParse(desc.Fields[i].Substring(2), out otherField);
						if (thisField <= otherField)
							continue;
					}
					else if (desc.Fields[i].Contains("<"))
					{
						int thisField, otherField;
						int.TryParse(Fields[i], out thisField);
						int.TryParse(desc.Fields[i].Substring(1), out otherField);
						if (thisField < otherField)
							continue;
					}
					else if (desc.Fields[i].Contains("=="))
					{
						int thisField, otherField;
						int.TryParse(Fields[i], out thisField);
						int.TryParse(desc.Fields[i].Substring(2), out otherField);
						if (thisField == otherField)
							continue;
					}
					else if (desc.Fields[i].Contains("!="))
					{
						int thisField, otherField;
						int.TryParse(Fields[i], out thisField);
						int.TryParse(desc.Fields[i].Substring(2), out otherField);
						if (thisField != otherField)
							continue;
					}
				}

				// check for equality if we have not tested any other logic test the user requested
				if (!doNotTest && !invertTest && string.Compare(Fields[ i ], desc.Fields[ i ], true) != 0)
				{
					// Any field that no operator accepted is compared as text, ignoring case; one
					// mismatch rejects the whole description.
					return 0;
				}
    		}

    		return matchLevel;
    	}
    	
    	#region Serialization
		/// <summary>
		/// Field order and count are written as the list stands, so Load restores the same four
		/// positions Matches expects.
		/// </summary>
		public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			writer.Write( cVersion );
			if( cVersion > 0 )
			{
				writer.WriteList( Fields );
			}
		}

		public void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			var version = reader.ReadVersion( cVersion, null );
			if( version >= 1 )
			{
				reader.ReadList( Fields );
			}
		}
		#endregion //Serialization
    }
}
