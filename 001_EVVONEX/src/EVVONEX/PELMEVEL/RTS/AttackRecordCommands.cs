/*
 * Two user commands carry one attack record id into the builder simulation: one marks the record
 * viewed and the other claims its reward, both through the sim's AttackRecordManager.
 * RequirementsMet reports a wrong simulation type or a missing manager into the optional errors
 * list. Execute repeats the same checks with debug asserts before it acts. Save and Load handle
 * the base command data, a version stamp and the id in the same order, so the two must change
 * together.
 */
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class MarkAttackRecordViewedCommand : UserCommand
  {
    /// <summary>
    /// Holds -1 until the id constructor or Load sets it; MarkViewed receives the value with no
    /// range check here.
    /// </summary>
    public long mRecordId = -1;
    const ushort cVersion = 1;	
    public MarkAttackRecordViewedCommand() { }
		public MarkAttackRecordViewedCommand(long recordId) 
    {
      this.mRecordId = recordId;
    }
    /// <summary>
    /// The else-if means at most one error is added: a wrong sim type stops the checks before the
    /// manager is looked at.
    /// </summary>
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      bool returnVal = true;
      
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        errors.ConditionallyAdd("Incorrect simulation type.");
        returnVal = false;
      }
      else if (builderSim.AttackRecordManager == null )
      {
        errors.ConditionallyAdd("Missing Attack Record Manager.");
        returnVal = false;
      }

      return returnVal;
    }
    /// <summary>
    /// Execute repeats the RequirementsMet checks, so a command run without that gate asserts and
    /// returns instead of dereferencing null.
    /// </summary>
    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("sim == null");      
        return;
      }

      if (builderSim.AttackRecordManager == null)
      {
        BFDebug.Assert("builderSim.AttackRecordManager == null");      
        return;        
      }

      builderSim.AttackRecordManager.MarkViewed(mRecordId);
    }
    public override void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      // The id is written 7-bit encoded, so Load must read it with Read7BitEncodedInt64 and not
      // with a fixed-width read.
      writer.Write7BitEncodedInt64(mRecordId);
    }
    public override void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
    {
      base.Load(registry, reader);
      // The id is read only inside the version-1 block; a stream stamped below 1 leaves mRecordId
      // at its default of -1.
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        mRecordId = reader.Read7BitEncodedInt64();
      }
    }
  }
  
  /// <summary>
  /// Same layout, checks and serialization as the viewed command; only the manager call in Execute
  /// differs.
  /// </summary>
  public sealed class MarkAttackRecordClaimedCommand : UserCommand
  {
    public long mRecordId = -1;
    const ushort cVersion = 1;	
    public MarkAttackRecordClaimedCommand() { }
		public MarkAttackRecordClaimedCommand(long recordId) 
    {
      this.mRecordId = recordId;
    }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      bool returnVal = true;
      
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        errors.ConditionallyAdd("Incorrect simulation type.");
        returnVal = false;
      }
      else if (builderSim.AttackRecordManager == null )
      {
        errors.ConditionallyAdd("Missing Attack Record Manager.");
        returnVal = false;
      }

      return returnVal;
    }
    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("sim == null");      
        return;
      }

      if (builderSim.AttackRecordManager == null)
      {
        BFDebug.Assert("builderSim.AttackRecordManager == null");      
        return;        
      }

      // The id is passed on as is; nothing here checks that the record exists or is still
      // unclaimed.
      builderSim.AttackRecordManager.ClaimReward(mRecordId);
    }
    public override void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      writer.Write7BitEncodedInt64(mRecordId);
    }
    public override void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        mRecordId = reader.Read7BitEncodedInt64();
      }
    }
  }
}
