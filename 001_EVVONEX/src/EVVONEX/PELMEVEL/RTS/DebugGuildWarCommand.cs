/*
 * A debug guild-war command charges Ore equal to Amount and adds one point to the score of the
 * player's guild team in the active transient guild war. RequiresGuildWar is true. RequirementsMet
 * demands a builder sim, guild membership and a positive Amount, GetCosts builds the Ore cost, and
 * Execute finds the team by guild id. Only Amount is serialized.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
  /// <summary>
  /// Debug Guild War: See TransientGuildWar
  /// </summary>
  public sealed class DebugGuildWarCommand : UserCommand
  {
    public int Amount;
    
    /// <summary>
    /// Built on the first GetCosts call and reused after that, so Amount must be final by then; a
    /// later change to Amount leaves the cached cost as it was.
    /// </summary>
    Cost[] mCosts;

    const ushort cVersion = 1;
    public override bool RequiresGuildWar
    {
      get
      {
        return true;
      }
    }

    public DebugGuildWarCommand() { }
    public DebugGuildWarCommand(int amount)
    {
      this.Amount = amount;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: wrong sim type, then a GuildID of -1
    /// (treated as no guild), then Amount below 1. For example, an Amount of 0 or -5 is refused
    /// with the donation message.
    /// </summary>
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      bool requirementsMet = true;

      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        errors.ConditionallyAdd("Incorrect simulation type.");
        requirementsMet = false;
      }
      else if (builderSim.Player.GuildID == -1)
      {
        requirementsMet = false;
        errors.ConditionallyAdd("Not in a guild");
      }
      else if (Amount < 1)
      {
        requirementsMet = false;
        errors.ConditionallyAdd("Must donate a positive value");
      }

      return requirementsMet;
    }

    public override Cost[] GetCosts(RTSSimulation sim)
    {
      if (mCosts == null)
      {
        mCosts = new Cost[1]
        {
          new BuilderResourceCost(RTSResource.Ore, FixedPointNumber.Create(Amount))
        };
      }
      return mCosts;
    }

    protected override void Execute(RTSSimulation sim)
    {
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
        return;
      }

      if (builderSim.TransientGuildWarObject == null)
      {
        //We're allowed to get here, the war could end after client UI commands are issued and before they are executed
        return;
      }

      // GetTeamIndex maps the player's guild to a slot in Teams; a negative index asserts and
      // returns.
      int teamIdx = builderSim.TransientGuildWarObject.GetTeamIndex(builderSim.Player.GuildID);
      if (teamIdx < 0)
      {
        BFDebug.Assert("teamIdx < 0");
        return;
      }

      GuildWarTeam team = builderSim.TransientGuildWarObject.Teams[teamIdx];
      // The score rises by one for each executed command, whatever Amount was charged.
      team.TotalScore += 1;
    }

    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(cVersion);
      writer.Write7BitEncodedInt32(Amount);
    }
    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      ushort version = reader.ReadVersion(cVersion);
      if (version >= 1)
      {
        Amount = reader.Read7BitEncodedInt32();
      }
    }
  }
}
