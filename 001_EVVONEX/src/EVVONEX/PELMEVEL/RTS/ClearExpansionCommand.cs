/*
 * Clears an expansion or other clearable building in a builder simulation, charging wood and gold
 * from the expansion's price tier. RequirementsMet checks the target instance and reports errors.
 * GetCosts builds the cost array once and caches it. Execute clears the target and refreshes
 * resource caps. Setting InstanceId or UseGems drops the cached costs so the next GetCosts call
 * rebuilds them. Each of the three methods loads expansions and foundations into the instance
 * table before it looks up the target, and Save and Load move the instance id and gem flag behind
 * a version number.
 */
using System.Collections.Generic;
using System.IO;

using EVVONEX;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
   public sealed class ClearExpansionCommand : UserCommand
   {
      /// <summary>
      /// Starts at -1 until a target is given. While it stays -1 and the debug flag is off,
      /// GetCosts returns null and caches nothing.
      /// </summary>
      private int       mInstanceId = -1;
      private bool      mUseGems;

      /// <summary>
      /// Lazily built by GetCosts and null until then. The InstanceId and UseGems setters reset it
      /// because the costs depend on both values.
      /// </summary>
      private Cost[]    mCosts;

      public const  string cError_IncorrectSimType       = "Incorrect simulation type.";

      public const string cError_InstanceIdNotFound = "Building Instance Id not found";
      public const string cError_NotHarvestable = "Building family doesn't include harvest";
      public const string cError_NotFringe = "You must clear adjacent expansions first";
      public const string cPlayerRankNotSufficient = "Upgrade your headquarters to clear";
      public const string cExpansionLimitReached = "Max Expansions cleared.";

      /// <summary>
      /// Save writes this after the base data. Load reads each field only when the stored version
      /// is at least the version that added it.
      /// </summary>
      private const ushort cVersion = 2;


      public ClearExpansionCommand(){}


      public ClearExpansionCommand( int instanceId)
      {
         mInstanceId = instanceId;
         UseGems = false;
      }

      public int InstanceId
      {
         get { return mInstanceId; }
         set
         {
            mInstanceId = value;
            mCosts = null;
         }
      }

      public bool UseGems
      {
         get { return mUseGems; }
         set
         {
            mUseGems = value;
            mCosts = null;
         }
      }

      public override bool RequirementsMet( RTSSimulation sim, List<string> errors = null )
      {
         bool retVal = true;

         RTSBuilderSim builderSim = sim as RTSBuilderSim;

            // This debug flag skips the fringe, rank and expansion-limit checks. It does not skip
            // the instance-found, clearable or already-cleared checks.
            bool ignoreReq = builderSim != null && builderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements);

            if (builderSim == null)
         {
            errors.ConditionallyAdd( cError_IncorrectSimType );
            return false;
         }

            // Expansions and foundations must be in the instance table first, or the lookup by
            // instance id cannot find them.
            builderSim.FillBuilderWithExpansionsAndFoundations();
            RTSBuilderObject builderObj = builderSim.InstanceTable.GetBuildingByInstanceID(mInstanceId);

            // These checks form one else-if chain, so a call reports at most one of these errors.
            // The expansion-limit check below still runs afterwards, even when no building was
            // found.
            if (builderObj == null)
         {
            errors.ConditionallyAdd( cError_InstanceIdNotFound );
            retVal = false;
         }
            else if (!builderObj.IsClearable )
         {
            errors.ConditionallyAdd( string.Format("Trying to harvest {0} : ID: {1}, But should be harvesting an expansion.", builderObj.Proto.Name, mInstanceId ));

            retVal = false;
         }
            else if (builderObj.IsExpansionBlocker && !builderObj.ExpansionData.IsFringeExpansion && !ignoreReq )
         {
            errors.ConditionallyAdd(cError_NotFringe);
            retVal = false;
         }
         else if( builderObj.IsExpansionBlocker && ((ProtoExpansionPriceTier)builderObj.ExpansionTier.Proto).PlayerRankUnlocked > RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp).Level && !ignoreReq)
         {
            // Compares the rank the tier unlocks at with the level for the player's current XP.
            // For example, a tier unlocked at rank 5 fails for a player at level 4.
            errors.ConditionallyAdd( cPlayerRankNotSufficient );
            retVal = false;
         }
         else if (builderSim.IsExpansionCleared(builderObj.Position) )
         {
            errors.ConditionallyAdd("Expansion already cleared, cannot clear again");
            retVal = false;
         }

         ProtoPlayerRank rank = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp);
         // With an ExpansionLimit of 3 and 3 expansions already cleared, 3 >= 3 holds, so the
         // limit error is added.
         if (!ignoreReq && builderSim.ClearedExpansionIds.Count >= rank.ExpansionLimit)
         {
            errors.ConditionallyAdd(cExpansionLimitReached);
            retVal = false;
         }

         return retVal;
      }


      public override Cost[] GetCosts(RTSSimulation sim)
      {
         RTSBuilderSim builderSim = sim as RTSBuilderSim;

            bool ignoreReq = builderSim.GetDebugPlayerFlag( RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements );

            // Returns an empty array without caching it, so costs are rebuilt once the flag is
            // off.
            if( ignoreReq )
         {
            return new Cost[0];
         }

         if( mCosts == null )
         {
            List<Cost> costList = new List<Cost>();

            // Returns the still-null cache when there is no target, and nothing is stored.
            if( mInstanceId == -1 )
            {
               return mCosts;
            }

            builderSim.FillBuilderWithExpansionsAndFoundations();
            RTSBuilderObject builderObj = builderSim.InstanceTable.GetBuildingByInstanceID(mInstanceId);

            Dictionary<RTSResource, int> resource = new Dictionary<RTSResource, int>();
            var protoBuilding = builderObj.ProtoBuilding;

            // Only buildings whose family includes "expansion" are priced. Any other target ends
            // with an empty cost array.
            if (protoBuilding.Family.Contains("expansion"))
            {
               resource = new Dictionary<RTSResource, int>( resource );
               resource[RTSResource.Wood] = ((ProtoExpansionPriceTier)builderObj.ExpansionTier.Proto).WoodCost;
               resource[RTSResource.Gold] = ((ProtoExpansionPriceTier)builderObj.ExpansionTier.Proto).GoldCost;
            }

            foreach(KeyValuePair<RTSResource, int> kvp in resource)
            {
               // Zero entries are dropped. A tier with WoodCost 0 and GoldCost 500 yields a single
               // gold cost.
               if (kvp.Value > 0)
               {
                  costList.Add(new BuilderResourceCost(kvp.Key, kvp.Value.ToFixedPointNumber(), UseGems));
               }
            }

            // Cached until InstanceId or UseGems is set again.
            mCosts = costList.ToArray();
         }

         return mCosts;
      }


      protected override void Execute( RTSSimulation sim )
      {
         RTSBuilderSim builderSim = sim as RTSBuilderSim;
         if (builderSim == null)
         {
            BFDebug.Assert( "builderSim == null" );
            return;
         }

         builderSim.FillBuilderWithExpansionsAndFoundations();
         RTSBuilderObject builderObj = builderSim.InstanceTable.GetBuildingByInstanceID(mInstanceId);

         // The target is not looked up again or checked for null here, so RequirementsMet is
         // expected to have passed first.
         builderSim.ClearExpansion( builderObj );

         // Caps are recomputed after the clear, since clearing changes what the player owns.
         builderSim.UpdateResourceCaps();

            // Prevent duplicate actions by changing the event ID
            StatsTracking.BumpEventID();

            foreach (Cost cost in GetCosts(sim))
            {
                BuilderResourceCost builderCost = cost as BuilderResourceCost;
                if (builderCost != null)
                {
                }
            }
      }


      public override void Save( SerializationTypeRegistry registry, BinaryWriter writer )
      {
         base.Save( registry, writer );
         writer.Write(cVersion);

         // The field order here must match Load: instance id as a 7-bit encoded int, then the gem
         // flag.
         writer.Write7BitEncodedInt32(mInstanceId);
         writer.Write(mUseGems);
      }


      public override void Load( SerializationTypeRegistry registry, BinaryReader reader )
      {
         base.Load( registry, reader );
         ushort version = reader.ReadVersion( cVersion );

            // For version 0 data the instance id keeps its default of -1.
            if (version >= 1)
         {
            mInstanceId = reader.Read7BitEncodedInt32();
         }
            if (version >= 2)
            {
                // Goes through the property, so the cached costs are also cleared.
                UseGems = reader.ReadBoolean();
            }
         }
   }
}
