/*
 * Places a friend's card in the army's friend card slot, or empties the slot when the id is -1,
 * and keeps per-friend reuse records in the builder sim's SharedCardUsageList. RequirementsMet
 * checks the card against the battle deck, god exclusivity and per-category build limits. GetCosts
 * prices a reuse in mana from that friend's record. Execute fills the slot and creates or updates
 * the record that SendThankYouCommand later requires. Save and Load handle the version, the id and
 * the card reference, in that order.
 */
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class SetFriendCardCommand : UserCommand
  {
    public long FriendBFID;
    public RuntimeCardReference FriendCardRef;
    public const string cCardAlreadyInDeck = "Cannot use a card of the same type as one in your deck";
    public const string cCardWrongGod = "Cannot use this card as your current god";

    public SetFriendCardCommand()
    {
    }

    public SetFriendCardCommand(long friendBFID, RuntimeCardReference r)
    {
      this.FriendBFID = friendBFID;
      this.FriendCardRef = r;
    }

    /// <summary>
    /// Unlike the god check, duplicate and limit failures only clear the flag, so one call can
    /// report several errors.
    /// </summary>
    public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
    {
      var flag = true;
      RTSBuilderSim builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        errors.ConditionallyAdd("Incorrect simulation type.", true);
        return false;
      }
      // An id of -1 is a request to empty the slot and is valid only when paired with a null card.
      if (this.FriendBFID == -1L)
      {
        if (!this.FriendCardRef.IsNull)
        {
          errors.ConditionallyAdd("BFID Invalid but card is not", true);
          return false;
        }
        return true;
      }
      if (this.FriendCardRef.IsNull)
      {
        errors.ConditionallyAdd("Invalid card to use", true);
        return false;
      }
      // Counts deck cards per build-limit category, then adds the friend card, so the limit check
      // below sees the deck as it would be after the change.
      var cardCategoryByCount = new Dictionary<ProtoBuildLimits, int>();
      for (var i = 0; i < builderSim.Army.BattleDeck.Count; ++i)
      {
        // Deck entries of -1 are empty slots and are skipped.
        if (builderSim.Army.BattleDeck[i] != -1)
        {
          var cardReference = builderSim.CardManager.GetInstance(builderSim.Army.BattleDeck[i]).CardReference;
          var friendCardRef = this.FriendCardRef;
          // Matches cards of the same family: same id, the deck card being the friend card's base,
          // both sharing a non-null base, or the friend card being the deck card's base.
          if (cardReference.CardProto.Id.Equals(friendCardRef.CardProto.Id)
            || (cardReference.CardProto.Id.Equals(friendCardRef.CardProto.BaseCardId)
            || (cardReference.CardProto.BaseCardId.IsNotNull
            && cardReference.CardProto.BaseCardId.Equals(friendCardRef.CardProto.BaseCardId)
            || friendCardRef.CardProto.Id.Equals(cardReference.CardProto.BaseCardId))))
          {
            errors.ConditionallyAdd("Can't put card in deck more than once", true);
            flag = false;
          }
          if (cardReference.CardProto.Category.IsNotNull)
          {
            if (cardCategoryByCount.ContainsKey(cardReference.CardProto.Category.Proto as ProtoBuildLimits))
              cardCategoryByCount.Increment(cardReference.CardProto.Category.Proto as ProtoBuildLimits, 1);
            else
              cardCategoryByCount.Add(cardReference.CardProto.Category.Proto as ProtoBuildLimits, 1);
          }
        }
      }
      // The friend card is rejected when it is exclusive to a god other than the current one.
      if (this.FriendCardRef.CardProto.IsGodExclusive && !this.FriendCardRef.CardProto.GodExclusiveTo.Equals(builderSim.GetCurrentGod().Name))
      {
        errors.ConditionallyAdd(SetFriendCardCommand.cCardWrongGod, true);
        return false;
      }
      if (this.FriendCardRef.CardProto.Category.IsNotNull)
      {
        if (cardCategoryByCount.ContainsKey(this.FriendCardRef.CardProto.Category.Proto as ProtoBuildLimits))
          cardCategoryByCount.Increment(this.FriendCardRef.CardProto.Category.Proto as ProtoBuildLimits, 1);
        else
          cardCategoryByCount.Add(this.FriendCardRef.CardProto.Category.Proto as ProtoBuildLimits, 1);
      }
      // Example: with a limit of 2 at the player's rank and two deck cards of that category, the
      // friend card makes the count 3, and 2 < 3 fails.
      foreach (var keyValuePair in cardCategoryByCount)
      {
        if (keyValuePair.Key.BuildingLimitForLevel(builderSim.PlayerRank.Level) < keyValuePair.Value)
        {
          var level = keyValuePair.Key.BuildingLimitForLevel(builderSim.PlayerRank.Level);
          string friendlyName = keyValuePair.Key.FriendlyName;
          errors.ConditionallyAdd(string.Format("Can't put more than {0} {1} cards in your deck at once", level, friendlyName), true);
          flag = false;
        }
      }
      return flag;
    }

    /// <summary>
    /// No cost is charged when the friend has no record, when the record is Ready, or when more
    /// than 24 hours have passed since its first use. Otherwise the mana cost is
    /// ReuseFriendCardCost times NumUses, e.g. 10 × 2 = 20.
    /// </summary>
    public override Cost[] GetCosts(RTSSimulation sim)
    {
      var builderSim = sim as RTSBuilderSim;
      if (builderSim != null)
      {
        RTSBuilderSim.SharedCardUsageData sharedCardUsageData;
        if (builderSim.SharedCardUsageList.TryGetValue(this.FriendBFID, out sharedCardUsageData))
        {
          if (sharedCardUsageData.Ready || (builderSim.Now - sharedCardUsageData.FirstUseTimestamp).TotalHours > 24.0)
            return null;
          return new Cost[]
          {
            new BuilderResourceCost(RTSResource.Mana,
              RTSData.ProtoGlobals.ReuseFriendCardCost * sharedCardUsageData.NumUses)
          };
        }
        return null;
      }
      return null;
    }

    protected override void Execute(RTSSimulation sim)
    {
      var builderSim = sim as RTSBuilderSim;
      if (builderSim == null)
      {
        BFDebug.Assert("builderSim == null");
      }
      else
      {
        builderSim.Army.FriendCardRef = this.FriendCardRef;
        builderSim.Army.FriendCardBFID = this.FriendBFID;
        // Expired ids are collected first because removing entries while enumerating a Dictionary
        // throws.
        var longList = new List<long>();
        foreach (var keyValuePair in builderSim.SharedCardUsageList)
        {
          // Only non-Ready records older than 24 hours are purged, matching the window in which
          // GetCosts still charges.
          if (!keyValuePair.Value.Ready && (builderSim.Now - keyValuePair.Value.FirstUseTimestamp).TotalHours > 24.0)
            longList.Add(keyValuePair.Key);
        }
        foreach (var expiredBFID in longList)
          builderSim.SharedCardUsageList.Remove(expiredBFID);
        // Emptying the slot still runs the purge above but creates no record.
        if (this.FriendBFID == -1L)
          return;
        RTSBuilderSim.SharedCardUsageData sharedCardUsageData;
        if (builderSim.SharedCardUsageList.ContainsKey(this.FriendBFID))
        {
          sharedCardUsageData = builderSim.SharedCardUsageList[this.FriendBFID];
          // A record that is already Ready is left unchanged, so NumUses rises only once per
          // reuse.
          if (!sharedCardUsageData.Ready)
          {
            sharedCardUsageData.Ready = true;
            sharedCardUsageData.NumUses++;
          }
        }
        else
        {
          sharedCardUsageData = new RTSBuilderSim.SharedCardUsageData();
          sharedCardUsageData.NumUses = 1;
          sharedCardUsageData.Ready = true;
          builderSim.SharedCardUsageList.Add(this.FriendBFID, sharedCardUsageData);
        }
      }
    }

    public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
    {
      base.Save(registry, writer);
      writer.Write(SetFriendCardCommand.cVersion);
      writer.Write7BitEncodedInt64(this.FriendBFID);
      writer.Write(this.FriendCardRef);
    }

    public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
    {
      base.Load(registry, reader);
      // This must match cVersion (2), which Save writes first.
      reader.ReadVersion(2, null);
      this.FriendBFID = reader.Read7BitEncodedInt64();
      this.FriendCardRef = reader.Read(this.FriendCardRef);
    }

    private const ushort cVersion = 2;
  }
}
