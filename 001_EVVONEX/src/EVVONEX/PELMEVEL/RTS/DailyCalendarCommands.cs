/*
 * Four user commands with no payload trigger builder-sim daily and calendar actions: rerunning
 * quest updates, consuming the daily reward, consuming the calendar reward and rolling the
 * calendar into the next month. Each RequirementsMet rejects any simulation that is not an
 * RTSBuilderSim, and the reward and month commands then defer to the sim's own readiness test.
 * Execute rechecks the type and then calls into the sim. Save and Load carry only the base data
 * and a version stamp, leaving an empty version-1 block where later fields would be read.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
  /// <summary>
  /// Runs the quest manager updates again.
  /// </summary>
  public sealed class ResetSubquestProgressCommand : UserCommand
  {
    const ushort cVersion = 1;  
   
    public ResetSubquestProgressCommand() {}


    /// <summary>
    /// Unlike the other commands here, a wrong sim type returns false silently, with no error
    /// message and no assert.
    /// </summary>
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        return false;
      }

      return true;
    }

    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;

      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }
      // QuestManager is used without a null check, so the builder sim must have one whenever this
      // runs.
      builderSim.QuestManager.RunUpdates();

    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      // Only the version stamp is written, so Load has nothing to read after it.
      writer.Write(cVersion);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
      }
    }
  }

  /// <summary>
  /// Get daily Reward
  /// </summary>
  public sealed class ConsumeDailyRewardCommand : UserCommand
  {
    const ushort cVersion = 1;
    public ConsumeDailyRewardCommand() { }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;

      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return false;
      }

      // Readiness is decided wholly by the sim's IsDailyRewardReady; the command carries no state
      // of its own to check.
      return builderSim.IsDailyRewardReady();
    }
    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;

      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }
      builderSim.ConsumeDailyReward();
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
      }
    }
  }
  
  /// <summary>
  /// Get daily Calendar Rewards
  /// </summary>
  public sealed class ConsumeCalendarRewardCommand : UserCommand
  {
    const ushort cVersion = 1;
    public ConsumeCalendarRewardCommand() { }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;

      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return false;
      }

      // The gate tests calendar-reward readiness before any month rollover, while Execute runs the
      // rollover step first.
      return builderSim.IsCalendarRewardReady();
    }
    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;

      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }
      // The possible month rollover runs before consumption, so the reward is consumed against the
      // calendar as it stands after that step.
      builderSim.CalandarRewardMaybeAdvanceToNextMonth();
      builderSim.ConsumeCalendarReward();
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
      }
    }
  }

  
  /// <summary>
  /// Move Calendar to the next month
  /// </summary>
  public sealed class AdvanceCalendarToNextMonthCommand : UserCommand
  {
    const ushort cVersion = 1;
    public AdvanceCalendarToNextMonthCommand() { }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;

      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return false;
      }
      // The rollover is allowed only when IsCalendarReadyToAdvanceToNextMonth agrees. Execute then
      // calls the same method that ConsumeCalendarRewardCommand calls first, so both commands
      // share one rollover path.
      return builderSim.IsCalendarReadyToAdvanceToNextMonth();
    }
    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;

      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }
      builderSim.CalandarRewardMaybeAdvanceToNextMonth();
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
      }
    }
  }
}
