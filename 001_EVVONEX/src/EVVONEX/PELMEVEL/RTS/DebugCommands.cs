/*
 * Debug user commands for the builder simulation: one raises a card, found by its instance id, to
 * its maximum level; one carries a snapshot of sim state through the command stream; one records
 * that a cheat was used. Each command checks for an RTSBuilderSim in RequirementsMet. All three
 * serialize the base data, a version stamp and their own fields in one fixed order that Load must
 * mirror.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;


namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class DebugAddXPCommand : UserCommand
  {
    const ushort cVersion = 1;

    /// <summary>
    /// Card instance id, -1 until it is set by the constructor, the CardId property or Load.
    /// </summary>
    private int mCardId = -1;

    public DebugAddXPCommand() { }
    public DebugAddXPCommand(int cardId)
    {
      mCardId = cardId;
    }

    public int CardId
    {
      get { return mCardId; }
      set { mCardId = value; }
    }

    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        errors.ConditionallyAdd("Incorrect simulation type.");
        return false;
      }

      return true;
    }

    /// <summary>
    /// No Cost array is supplied, so this command declares nothing to pay.
    /// </summary>
    public override Cost[] GetCosts(RTSSimulation sim)
    {
      return null;
    }

    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }

      RTSCardInstanceData card;
      // A missing instance asserts and returns without touching any card.
      if ((card = builderSim.CardManager.GetInstance(mCardId)) == null)
      {
        BFDebug.Assert("Failed to get card");
        return;
      }

      // Granting exactly XPToMaxLevel gives the card the XP it still lacks for its top level, as
      // the card reports it.
      card.AddXp(builderSim, card.XPToMaxLevel);
    }

    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      // Written as a fixed 4-byte int to match ReadInt32 in Load, unlike the 7-bit encoding other
      // commands use for ids.
      writer.Write(mCardId);
    }
    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        mCardId = reader.ReadInt32();
      }
    }
  }

  
  public sealed class DebugSyncCheckCommand : UserCommand
  {
    private FixedPointNumber[] mResources = null;
    private Dictionary<int, RTSSimObject> mBuildingsPlaced = null;
    private Int64 mRandSeed;
    const ushort cVersion = 1;

    public DebugSyncCheckCommand() { }

    /// <summary>
    /// The seed and resources are taken from the sim. mBuildingsPlaced holds a reference to the
    /// sim's live mIDTable dictionary, so Save writes the table's contents as they are at save
    /// time, not at construction.
    /// </summary>
    public DebugSyncCheckCommand(RTSBuilderSim sim)
    {
      mResources = sim.GetCopyOfResources();
      mRandSeed = sim.Rand.CurrentSeed;
      mBuildingsPlaced = sim.InstanceTable.mIDTable;
    }

    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return false;
      }

      return true;
    }
    /// <summary>
    /// Execute changes nothing beyond the type check; the snapshot travels only in the serialized
    /// command data.
    /// </summary>
    protected override void Execute(RTSSimulation sim)
    {
      // intentionally blank
      RTSBuilderSim builderSim = (RTSBuilderSim)sim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }                  

    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      // The order is seed, resource count, each resource, then the building dictionary, and Load
      // reads them back in that order.
      writer.Write7BitEncodedInt64(mRandSeed);    
      // mResources must be non-null here, so only a command built from a sim or already loaded can
      // be saved.
      writer.Write7BitEncodedInt32(mResources.Length);
      for(int loop = 0; loop < mResources.Length; loop++)
      {
        writer.Write(mResources[loop]);        
      }
      registry.WriteDictionary(writer,mBuildingsPlaced);
    }
    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        mRandSeed = reader.Read7BitEncodedInt64();        
        int size = reader.Read7BitEncodedInt32();
        // The array is sized from the stored count before it is filled; a count of 0 gives an
        // empty array.
        mResources = new FixedPointNumber[size];
        for(int loop = 0; loop < mResources.Length; loop++)
        {
          mResources[loop] = reader.Read<FixedPointNumber>(default(FixedPointNumber));
        }
        mBuildingsPlaced = registry.ReadDictionary<int,RTSSimObject>(reader);
      }
    }
  }

  public sealed class DebugCheatUsedCommand : UserCommand
  {
    private CheatStat mCheat;
    const ushort cVersion = 1;

    public DebugCheatUsedCommand() { }

    public DebugCheatUsedCommand(CheatStat cheat)
    {
      mCheat = cheat;
    }

    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return false;
      }

      return true;
    }
    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = (RTSBuilderSim)sim;

      // The cheat logs itself against the sim; Execute makes no other state change.
      mCheat.Log(builderSim);
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      writer.Write(mCheat);
    }
    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        // Loads into the existing mCheat field instead of assigning a new value.
        mCheat.Load(reader);
      }
    }
  }
}
