/*
 * Records the outcome of one battle (the two sides, the winner, experience, starting resources,
 * buildings and units lost or surviving, rewards, and the cards and mana played) and writes it to
 * and reads it from a binary stream. Derived properties turn the raw counts into a damage
 * fraction, a victory fraction and a headquarters-destroyed flag. Save writes every field in a
 * fixed order under version 5. Load reads them back in that same order and gates each group added
 * later on the stored version, so older data still loads.
 */
using System;
using System.Collections.Generic;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{

	public sealed class BattleSummary : IRegisteredSerializable
	{
		#region Player Information
        /// <summary>
        /// Placeholder participants with BFIDs 1 and 2; Load replaces both with the stored values.
        /// </summary>
        public UserInfo Attacker = new UserInfo
        {
            BFID = 1,
            Name = "A"
        };
        public UserInfo Defender = new UserInfo
        {
            BFID = 2,
            Name = "B"
        };

        /// <summary>
        /// Compared with Attacker.BFID to decide the winner outside single-player campaigns.
        /// </summary>
        public long WinningBFID;

        public bool IsAttackerVictorious 
        { 
            get 
            {
                // Single-player battles use the stored AttackerWins flag. Every other campaign
                // type compares the winning BFID with the attacker's, so a WinningBFID of 2 with
                // the default participants means the defender won.
                if (Campaign == CampaignType.SinglePlayer)
                    return AttackerWins;
                else
                    return Attacker.BFID == WinningBFID;
            }
        }
		#endregion
		
		#region Experience
		public FixedPointNumber InitialXp;
		public FixedPointNumber XpEarned;
		public FixedPointNumber GodXpEarned;
		#endregion
		
		public int Duration;

        #region Resources
		public FixedPointNumber InitialFood;
		public FixedPointNumber InitialGold;
        public List<RuntimeCardReference> PlayedCards = new List<RuntimeCardReference>();
		public List<FixedPointNumber> PlayedMana = new List<FixedPointNumber>();
        public int PreviousBestStar = 0;
        #endregion
		
		#region Buildings and Rewards
		public int InitialBuildingCount;
		public int BuildingsDestroyed;

		/// <summary>
		/// The part of the base destroyed, 0 to 1: destroyed buildings over the buildings that
		/// counted at the start. Zero when none counted.
		/// </summary>
		public FixedPointNumber DamagePercent
		{
			get
			{
				if (InitialBuildingCount <= 0)
					return FixedPointNumber.Zero;
				// The ratio is clamped: 3 destroyed of 10 counted gives 0.3, while 12 of 10 gives
				// 1.
				return FixedPointNumber.Min(FixedPointNumber.One, FixedPointNumber.Create(BuildingsDestroyed) / FixedPointNumber.Create(InitialBuildingCount));
			}
		}
		
		public Dictionary<ProtoId, int> DestroyedBuildings = new Dictionary<ProtoId, int>();
		
		public int TotalVictoryPoints;
		public int EarnedVictoryPoints;

		public bool IsHeadquartersDestroyed
		{
			get
			{
                // The result is cached once true, so later changes to DestroyedBuildings cannot
                // turn it back to false.
                if(mIsHeadquartersDestroyed) return mIsHeadquartersDestroyed;

                foreach(var pair in DestroyedBuildings)
                {
					// Each destroyed-building key is resolved to its building proto and then to
					// that building's unit proto. An entry counts only if its count is positive
					// and the unit carries the Headquarters tag.
					if(pair.Value > 0 && ((ProtoUnit)((ProtoBuilding)pair.Key.Proto).UnitProtoId.Proto).Tags[ProtoUnitTag.Headquarters])
					{
                        mIsHeadquartersDestroyed = true;
                        break;
					}
                }
                return mIsHeadquartersDestroyed;
			}
		}
        private bool mIsHeadquartersDestroyed = false;

		public FixedPointNumber VictoryPercent
		{
			get
			{
				// Example: 2 earned of 3 total gives about 0.67, and earning more than the total
				// is clamped to 1.
				return FixedPointNumber.Min(FixedPointNumber.One, (FixedPointNumber)EarnedVictoryPoints / (FixedPointNumber)TotalVictoryPoints);
			}
		}
		
		public int Stars
		{
			get
			{
				return EarnedVictoryPoints; // this is deprecated because we can have more than three stars
			}

			set
			{
				EarnedVictoryPoints = value;
			}
		}
		
		public Dictionary<ProtoId, int> KilledEnemyUnits = new Dictionary<ProtoId, int>();
		public List<RandomItemResult> RewardItems = new List<RandomItemResult>();
		public Dictionary<ProtoId, int> RewardItemsEarned = new Dictionary<ProtoId, int>();
		#endregion

		public CampaignType Campaign = CampaignType.SinglePlayer;
		
		public Dictionary<ProtoId, int> AttackerSurvivors = new Dictionary<ProtoId, int>(ProtoId.Comparer);
		public Dictionary<ProtoId, int> DefenderSurvivors = new Dictionary<ProtoId, int>(ProtoId.Comparer);
		public Dictionary<ProtoId, int> StartingUnits = new Dictionary<ProtoId, int>(ProtoId.Comparer);
		public Dictionary<ProtoId, int> DeployedUnits = new Dictionary<ProtoId, int>(ProtoId.Comparer);

		/// <summary>
		/// Keys are written as unsigned 7-bit integers and cast back to int on load, so any int key
		/// round-trips.
		/// </summary>
		public Dictionary<int, FixedPointNumber> BuildingHealthPercents = new Dictionary<int, FixedPointNumber>();
        public RTSArmy EndArmy;

		public bool AttackerWins;
		
		public bool abandonBattle = false;
		
        public DateTime StartTime;
		#region Serialization
		/// <summary>
		/// Raise this when appending fields to Save, and read the new fields in Load only under a
		/// matching version check.
		/// </summary>
		const ushort cVersion = 5;
		
		public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			// The version goes first so Load can tell which later groups are present.
			writer.Write(cVersion);

			registry.Write(writer, Attacker);
			registry.Write(writer, Defender);
			writer.Write7BitEncodedInt32(Duration);
			writer.Write(InitialXp);
			writer.Write(XpEarned);
			writer.Write(GodXpEarned);

			writer.Write(InitialFood);
			writer.Write(InitialGold);
			
			writer.Write7BitEncodedInt32(InitialBuildingCount);
			writer.Write7BitEncodedInt32(BuildingsDestroyed);
			writer.Write7BitEncodedInt64(WinningBFID);
			writer.Write7BitEncodedInt32((int)Campaign);
			
			// These six dictionaries must be read back in exactly this order.
			writer.WriteDictionary(AttackerSurvivors);
			writer.WriteDictionary(DefenderSurvivors);
			writer.WriteDictionary(StartingUnits);
			writer.WriteDictionary(DeployedUnits);
			writer.WriteDictionary(DestroyedBuildings);
			writer.WriteDictionary(KilledEnemyUnits);
			
			writer.Write7BitEncodedInt32(TotalVictoryPoints);
			writer.Write7BitEncodedInt32(EarnedVictoryPoints);
			registry.Write(writer, EndArmy);
			registry.WriteList(writer, RewardItems);
			writer.Write(StartTime);
			
			// Custom writers are passed because the keys here are plain ints rather than proto
			// ids.
			writer.WriteDictionary(BuildingHealthPercents,(w,k)=>w.Write7BitEncodedUInt32((uint)k),(w,v)=>w.Write(v));

			writer.Write(AttackerWins);
			
			writer.Write7BitEncodedInt32(PreviousBestStar);
            writer.WriteList(PlayedCards);
			writer.WriteList(PlayedMana);

			writer.Write(abandonBattle);
		}
		
		public void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			// Everything below depends on the stored version. A field absent from older data keeps
			// its initializer value, such as an empty PlayedCards list or a false abandonBattle.
			var version = reader.ReadVersion(cVersion);
			
			if(version >= 1)
			{
				Attacker = registry.Read<UserInfo>(reader);

				Defender = registry.Read<UserInfo>(reader);
				Duration = reader.Read7BitEncodedInt32();
				InitialXp = reader.Read<FixedPointNumber>();
				XpEarned = reader.Read<FixedPointNumber>();
				GodXpEarned = reader.Read<FixedPointNumber>();

				InitialFood = reader.Read<FixedPointNumber>();
				InitialGold = reader.Read<FixedPointNumber>();
				
				InitialBuildingCount = reader.Read7BitEncodedInt32();
				BuildingsDestroyed = reader.Read7BitEncodedInt32();
				WinningBFID = reader.Read7BitEncodedInt64();

				Campaign = (CampaignType) reader.Read7BitEncodedInt32();
				
				reader.ReadDictionary(out AttackerSurvivors);
				reader.ReadDictionary(out DefenderSurvivors);
				reader.ReadDictionary(out StartingUnits);
				reader.ReadDictionary(out DeployedUnits);
				reader.ReadDictionary(out DestroyedBuildings);
				reader.ReadDictionary(out KilledEnemyUnits);
				
				TotalVictoryPoints = reader.Read7BitEncodedInt32();
				EarnedVictoryPoints = reader.Read7BitEncodedInt32();
				EndArmy = registry.Read<RTSArmy>(reader);
				RewardItems = registry.ReadList<RandomItemResult>(reader);
                StartTime = reader.ReadDateTime();
				
				// Unlike the dictionaries above, the existing BuildingHealthPercents instance is
				// passed in as the target rather than replaced through an out parameter.
				reader.ReadDictionary(r => (int)r.Read7BitEncodedUInt32(), r => r.Read<FixedPointNumber>(), BuildingHealthPercents);

				if (version<3) reader.ReadBoolean(); // used to be AttackerWins, but we didn't have v2
			}
			// Each block from here reads only fields appended in that version or later, matching
			// the tail of Save.
			if(version >= 2)
			{
				AttackerWins = reader.ReadBoolean();
			}
			if (version >= 3)
			{
				PreviousBestStar = reader.Read7BitEncodedInt32();
			}
			if (version >= 4)
			{
          		PlayedCards = reader.ReadList<RuntimeCardReference>();
				PlayedMana = reader.ReadList<FixedPointNumber>();
			}
			if(version >= 5)
			{
				abandonBattle = reader.ReadBoolean();
			}
		}
		#endregion
	}
}
