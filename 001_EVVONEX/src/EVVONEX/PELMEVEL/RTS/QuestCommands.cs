/*
 * User commands push UI and game-feed events into the builder sim's quest manager. They replace
 * the set of passed UX logic nodes, reset subquest progress for FTUE-type quests, report a closed
 * required dialog, run a periodic update, report a tracked click, complete a feed-linked quest and
 * claim a quest reward. RequirementsMet gates each command; several always pass and leave the
 * checks to the quest manager. Execute casts to RTSBuilderSim, asserting on failure, then makes
 * one or two quest manager calls. Save and Load handle the base data, a version stamp and each
 * command's parameters in matching order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
  /// <summary>
  /// Finish Completing a set of nodes fro the UI dialog 
  /// </summary>
  public sealed class UXLogicNodesCompleteCommand : UserCommand
  {
    /// <summary>
    /// Must be non-null before Execute or Save, since both pass it on without a null check.
    /// </summary>
    HashSet<int> mNodes;
    const ushort cVersion = 1;
    public UXLogicNodesCompleteCommand() { }

    public UXLogicNodesCompleteCommand(HashSet<int> nodes)
    {
      this.mNodes = nodes;
    }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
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

      // Clearing first makes the passed set replace, not add to, the nodes recorded by any earlier
      // command.
      builderSim.QuestManager.mUXLogicNodePassed.Clear();

      builderSim.QuestManager.mUXLogicNodePassed.UnionWith(mNodes);
      
      // Active quests are updated against the new nodes before quests to activate are checked, so
      // activation sees progress made in this same step.
      builderSim.QuestManager.UpdateActiveQuests();
      builderSim.QuestManager.CheckForQuestsToActivate();
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      // The set is written as a list and Load rebuilds a HashSet from it, so the order of elements
      // in the stream does not matter.
      writer.WriteList(new List<int>(mNodes));
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        List<int> list = new List<int>();
        reader.ReadList(list);
        mNodes = new HashSet<int>(list);
      }
    }
  }
  
  /// <summary>
  /// Reset progress every time you hit any chapter checkpoint. 
  /// </summary>
  public sealed class ResetQuestlineCommand : UserCommand
  {
    const ushort cVersion = 1;
    ProtoId mQuestToReset;

    public ResetQuestlineCommand() { }

    public ResetQuestlineCommand(ProtoId questToReset)
    {
      this.mQuestToReset = questToReset;
    }
    /// <summary>
    /// Passes only for a quest proto flagged IsFTUE or IsJitftue; an unresolved id or another proto
    /// type fails without an error message.
    /// </summary>
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      var proto = mQuestToReset.Proto as ProtoQuest;
      if (proto == null)
        return false;
      if (!proto.IsFTUE && !proto.IsJitftue)
        return false;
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
      // mQuestToReset only gates the command; the reset call itself takes no quest argument.
      builderSim.QuestManager.ResetSubQuestProgress();
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      writer.Write(mQuestToReset);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        mQuestToReset = reader.Read<ProtoId>(default(ProtoId));
      }
    }
  }

  /// <summary>
  /// Required Quest dialog has been closed. Notify the builder sim quest manager 
  /// for an update.
  /// </summary>
  public sealed class RequiredQuestDialogClosedCommand : UserCommand
  {
    const ushort cVersion = 1;
    string mDialogName;

    public RequiredQuestDialogClosedCommand() { }

    public RequiredQuestDialogClosedCommand(string dialogName)
    {
      mDialogName = dialogName;
    }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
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
      builderSim.QuestManager.OnRequiredDialogClosed(mDialogName);
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      // BinaryWriter.Write(string) rejects null, so the dialog name must be set before saving.
      writer.Write(mDialogName);
    }
    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        mDialogName = reader.ReadString();
      }
    }
  }

  /// <summary>
  /// Carries no parameters; each execution runs one ApplyPeriodicUpdate on the quest manager.
  /// </summary>
  public sealed class QuestManagerPeriodicUpdateCommand : UserCommand
  {
    const ushort cVersion = 1;
    public QuestManagerPeriodicUpdateCommand() { }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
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

      builderSim.QuestManager.ApplyPeriodicUpdate();
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      // No fields follow the version stamp, so nothing else is read.
      ushort version = reader.ReadVersion(cVersion);
    }
  }
  // UxTrackClick handles quests dependant on tracked ui clicks
  public sealed class UxTrackClickCommand : UserCommand
  {
    const ushort cVersion = 1;
    private EventDescription mEventDescription;
    public UxTrackClickCommand() { }

    public UxTrackClickCommand(EventDescription ed)
    {
      mEventDescription = ed;
    }
    /// <summary>
    /// Builds the event description from the four parts in the order given.
    /// </summary>
    public UxTrackClickCommand(string domain, string kingdom, string phylum, string family)
    {
      mEventDescription = new EventDescription(domain, kingdom, phylum, family);
    }
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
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

      builderSim.QuestManager.OnEventFired(mEventDescription);
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      // The event description is written through the registry, and Load reads it back the same
      // way.
      registry.Write(writer,mEventDescription);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        mEventDescription = registry.Read<EventDescription>(reader);
      }
    }
  }

  public sealed class InitiateGameFeedQuestCommand : UserCommand
  {
    /// <summary>
    /// Only FeedTypeId is serialized. FeedType is the resolved proto, set by the constructor or
    /// rebuilt from the id in Load.
    /// </summary>
    ProtoId FeedTypeId;
    ProtoFeedType FeedType;
    /// <summary>
    /// One message shared by three failures: no quest link, a link that is not a quest, or a quest
    /// that is completed or has no instance.
    /// </summary>
    const string cErrorQuestComplete = "Cannot activate quest on feed type with no quest";
    const ushort cVersion = 1;

    public InitiateGameFeedQuestCommand() { }

    public InitiateGameFeedQuestCommand(ProtoFeedType feedType)
    {
      FeedTypeId = feedType.Id;
      FeedType = feedType;
    }
    /// <summary>
    /// Example: a feed type whose ShowOnQuest names an active, unfinished quest passes. Once that
    /// quest is completed, or if the quest manager holds no instance of it, the command is refused.
    /// </summary>
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return false;
      }
      if (FeedType == null)
      {
        errors.ConditionallyAdd("Feed Type is null");
        return false;
      }
      if (FeedType.ShowOnQuest.IsNull)
      {
        errors.ConditionallyAdd(cErrorQuestComplete);
        return false;
      }
      ProtoQuest proto = FeedType.ShowOnQuest.Proto as ProtoQuest;
      if (proto == null)
      {
        errors.ConditionallyAdd(cErrorQuestComplete);
        return false;
      }

      if (builderSim.QuestManager.IsQuestCompleted(proto.Id) || builderSim.QuestManager.GetInstance(proto.Id) == null)
      {
        errors.ConditionallyAdd(cErrorQuestComplete);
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
      builderSim.QuestManager.CompleteQuestForFeed(FeedType);
    }
    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      writer.Write(FeedTypeId);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      FeedTypeId = reader.Read<ProtoId>(default(ProtoId));
      // If the id does not resolve to a ProtoFeedType, FeedType is null and RequirementsMet
      // refuses the command.
      FeedType = FeedTypeId.Proto as ProtoFeedType;
    }
  }
    public sealed class ClaimQuestRewardCommand : UserCommand
    {
      const ushort cVersion = 1;
      /// <summary>
      /// Stays ProtoId.Null until the constructor or Load sets it; the error messages include this
      /// id.
      /// </summary>
      ProtoId mProtoId = ProtoId.Null;
      public ClaimQuestRewardCommand() { }
      public ClaimQuestRewardCommand(ProtoId id) { mProtoId = id; }
      public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
      {
        RTSBuilderSim builderSim = sim as RTSBuilderSim;
        if (builderSim == null)
        {
          errors.ConditionallyAdd(string.Format("Null builderSim. {0}", mProtoId));
          return false;
        }
        // Readiness comes entirely from the quest manager; on failure the message carries the
        // quest id.
        bool success = builderSim.QuestManager.IsQuestReadyToBeClaimed(mProtoId);
        if (!success)
        {
          errors.ConditionallyAdd(string.Format("Quest not ready to be claimed. {0}", mProtoId));
        }
        return success;
      }
      protected override void Execute(RTSSimulation sim)
      {
        RTSBuilderSim builderSim = sim as RTSBuilderSim;
        if (builderSim == null)
        {
          BFDebug.Assert("builderSim == null");
          return;
        }
        builderSim.QuestManager.ClaimQuestReward(mProtoId);
        // Unlocked battles are recomputed after the reward is claimed, so any unlock tied to the
        // claim takes effect within this same command.
        builderSim.UpdateUnlockedBattles();
      }
      public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
      {
        base.Save(registry, writer);
        writer.Write(cVersion);
        writer.Write(mProtoId);
      }

      public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
      {
        base.Load(registry, reader);
        ushort version = reader.ReadVersion(cVersion);
        if (version >= 1)
        {
          mProtoId = reader.Read<ProtoId>(default(ProtoId));
        }
      }
    }
  
}
