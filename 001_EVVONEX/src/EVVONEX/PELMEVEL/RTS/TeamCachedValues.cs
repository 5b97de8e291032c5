namespace EVVONEX.PELMEVEL.RTS {
  using System.Collections.Generic;
  using ProtoData;

  /// <summary>
  /// Holds subsimulation-persistent data with which Simulation related operations are accelerated.
  /// </summary>
  /// <remarks>
  /// Populated once per battle upon Simulation Setup. Can reference other cached values, which
  /// must then gets set up prior to the referencer achieving a populated state.
  /// 
  /// A key variable for which there is no readymade implementation, but would lead to a lot of
  /// runtime cost reduction is a removal system. Currently cached values are added whenever new
  /// entities are discovered, but so far we have not come up with a viable way to remove
  /// cached values for entities which may have been added to the cache at runtime but which are
  /// no longer discoverable some time after. 
  /// </remarks>
  public sealed class TeamCachedValues {
    public RTSBattleSim Sim { get; private set; }
    public Team Team { get; private set; }

    /// <summary>
    /// All possible playable cards for each side.
    /// </summary>
    /// <remarks>We do not yet supprot removing values. Therefore as a result of possible runtime
    /// generation, the only accurate way to no application wont need any other cached values is to
    /// isntead cache values from all possible time periods.</remarks>
    public HashSet<RuntimeCardReference> AllPlayableCards =
      new HashSet<RuntimeCardReference>(RuntimeCardReference.Comparer);
    
    /// <summary>
    /// Holds one entry per card; Dictionary.Add throws if a card is added twice, so callers must
    /// check first outside initial setup.
    /// </summary>
    public Dictionary<RuntimeCardReference, TeamCardCachedValues> CardCachedValues =
      new Dictionary<RuntimeCardReference, TeamCardCachedValues>(RuntimeCardReference.Comparer);

    public TeamCachedValues(RTSBattleSim sim, Team team) {
      this.Sim = sim;
      this.Team = team;
    }

    /// <summary>
    /// The playable card set must be complete before cached values are built from it.
    /// </summary>
    public void Initialize() {
      DetermineAllPlayableCards();
      SetupCachedCardValues();
    }

    ApplySkillParameters GetBaseApplySkillParameters() {
      ApplySkillParameters args = new ApplySkillParameters() {
        Sim = this.Sim,
        Team = this.Team,
      };
      return args;
    }

    void SetupCachedCardValues() {
      ApplySkillParameters args = GetBaseApplySkillParameters();
      // Iterates a copy, so a card added to AllPlayableCards while cached values are being created
      // does not break the enumeration.
      HashSet<RuntimeCardReference> playableCardsCopy =
        new HashSet<RuntimeCardReference>(this.AllPlayableCards,
                                          RuntimeCardReference.Comparer);

      //since we dont directly share subsim proto data but derived our own caches, there is no
      //need to worry about accidental modification of the values in the event of those values actually being the
      //same objects as sim values as they live on a diferent sim/playerstates
      foreach (RuntimeCardReference card in playableCardsCopy) {
        CreateCachedCardValues(args, card);
      }
    }

    /// <param name="checkDictionaryFirst">Set to true only when creating card values CardCachedValues.
    /// Else you may apply skills doubly.</param>
    void CreateCachedCardValues(ApplySkillParameters args, RuntimeCardReference cardRef,
                               bool checkDictionaryFirst = false) {
      // Runtime additions pass true; initial setup iterates a distinct set and may skip the
      // lookup.
      if (checkDictionaryFirst && this.CardCachedValues.ContainsKey(cardRef)) {
        return;
      }

      ProtoCard protoCard = cardRef.CardProto;
      TeamCardCachedValues cachedValues = new TeamCardCachedValues(this, cardRef);
      // Added before skills are applied, so lookups made while applying skills find this entry.
      this.CardCachedValues.Add(cardRef, cachedValues);

      cachedValues.Initialize();
      // args is shared across cards; Card, Skill, SkillIndex and SkillLevel are overwritten each
      // iteration.
      args.Card = cardRef;
      for (int i = 0; i < protoCard.Skills.Count; ++i) {

        args.Skill = (ProtoSkill)protoCard.Skills[i].Proto;
        if (args.Skill == null) {
          continue;
        }

        args.SkillIndex = i;

        // Hidden skills always use level 1 regardless of stars.
        if (args.Skill.IsNotShown) {
          args.SkillLevel = 1;
        } else {
          args.SkillLevel = args.Skill.GetSkillLevel(cardRef.Stars);
        }
        // Level 0 is treated as level 1, so only negative levels are skipped below.
        if (args.SkillLevel == 0) {
          args.SkillLevel = 1;
        }

        if (args.SkillLevel <= 0) {
          // we could have null elements in the skill levels array in index 0, in which case we should be setting skill level to 1.
          continue;
        }

        // SkillLevel is 1-based; levels beyond the defined list are skipped, e.g. level 4 with 3
        // levels.
        if (args.SkillLevel > args.Skill.Levels.Count) {
          continue;
        }
        ProtoSkillLevel level = args.Skill.Levels[args.SkillLevel - 1];
        // A level can demand more stars than the card has; such skills are not applied.
        if (args.Card.Stars < level.RequiredStars) {
          continue;
        }

        cachedValues.ApplySkill(args);
      }
    }

    void DetermineAllPlayableCards() {
      // Team.None gets no playable cards, leaving the caches empty.
      switch (this.Team) {
      case Team.Defender:
        DetermineAllPlayableDefenderCards();
        break;
      case Team.Attacker:
        DetermineAllPlayableAttackerCards();
        break;
      case Team.None:
      default:
        break;
      }
    }

    void DetermineAllPlayableDefenderCards() {
      foreach (RTSBuilderObject buildingBo in this.Sim.GeneratedBattle.OpponentData.Buildings) {
        RuntimeCardReference cardRef = buildingBo.RuntimeCardReference;
        // Buildings without a card proto contribute neither themselves nor socketed cards.
        if (cardRef.CardProto == null) {
          continue;
        }
        // Added directly; socketed and wall cards go through AddPlayableCard, which skips null
        // references.
        this.AllPlayableCards.Add(cardRef);

        RuntimeCardReference defenseGemCardRef = RTSBattleSim.GetSocketedDefenseCard(cardRef);
        RuntimeCardReference spellGemCardRef = RTSBattleSim.GetSocketedSpellCard(cardRef);
        AddPlayableCard(defenseGemCardRef);
        AddPlayableCard(spellGemCardRef);
      }

      AddPlayableCard(this.Sim.GeneratedBattle.OpponentData.WallCard);
      AddPlayableCard(this.Sim.GeneratedBattle.OpponentData.InteriorWallCard);
    }


    /// <summary>
    /// Search through all spells for the cards they can place at battle start; effects resolved
    /// only when cast are added later through unit registration.
    /// </summary>
    void DetermineAllPlayableAttackerCards() {
      // Search through all spells to determine all runtime cards.
      // We will not be able to follow certain runtime ability effects (e.g. a warlord ability which spawns other abilities)
      //since this is all determined when an ability is cast, or when some operation occurs which causes a unit registration.
      //These have to be reacted to as they happen, because they prior to activation, we have no idea what can be summoned. 
      RTSAbilityHandle.AllAbilitiesEnumerator enumerator = RTSAbilityHandle.ForAllSpells(this.Sim, Team)
                                                                           .GetAbilities(this.Sim);
      while (enumerator.MoveNext()) {
        RTSAbility ability = enumerator.Current;
        AddPlayableCard(ability.CardReference);

        foreach (RTSBaseEffect effect in ability.Effects) {
          switch (effect.Proto.Type) {
          case ProtoAbilityEffect.EffectType.Summon:
            DetermineAllPlayableCards((RTSSummonEffect)effect);
            break;
          case ProtoAbilityEffect.EffectType.SpawnUnit:
            DetermineAllPlayableCards(ability, (SpawnUnitEffect)effect);
            break;
          case ProtoAbilityEffect.EffectType.Hurricane:
            DetermineAllPlayableCards((RTSHurricaneEffect)effect);
            break;
          default:
            break;
          }
        }
      }
    }

    void DetermineAllPlayableCards(RTSSummonEffect effect) {
      foreach (var kvp in effect.SummonedUnits) {
        RuntimeCardReference card = kvp.Key;
        AddPlayableCard(card);
      }
    }

    void DetermineAllPlayableCards(RTSAbility ability, SpawnUnitEffect effect) {
      // A missing spawned card is reported and skipped so a null reference never enters the set.
      if (effect.SpawnedUnitCard.IsNull) {
        BFDebug.Assert("effect.SpawnedUnitCard.IsNotNull");
        return;
      }

      AddPlayableCard(effect.SpawnedUnitCard);
    }

    void DetermineAllPlayableCards(RTSHurricaneEffect effect) {
      if (effect.HurricaneUnitCard.IsNull) {
        BFDebug.Assert("effect.HurricaneUnitCard.IsNotNull");
        return;
      }

      AddPlayableCard(effect.HurricaneUnitCard);
    }

    /// <summary>
    /// Usage to occur from a unit registration.
    /// </summary>
    internal void DetermineAllPlayableCards(CachedAbilityValues owner, ProtoAbilityEffect effect) {
      // Only SpawnUnit effects add cards at runtime; all other effect types are ignored.
      switch (effect.Type) {
      case ProtoAbilityEffect.EffectType.SpawnUnit:
        DetermineAllPlayableCards(owner, (ProtoAbilitySpawnUnitEffect)effect);
        break;
      default:
        // We dont care about followup implications due to other units existing. 
        return;
      }
    }

    void DetermineAllPlayableCards(CachedAbilityValues owner, ProtoAbilitySpawnUnitEffect effect) {
      // The spawned card would depend on a socketed card, which is not known here, so it is
      // reported and skipped.
      if (effect.SpawnedUnitIsDerivedFromSocketedCard) {
        //we might consider care if this were to turn out to be common and useful (i dont know if there
        //are any proto requirements for such a thing to be used at all at the moment, and since it would be
        //dependent on timing, we may never do it).
        BFDebug.Assert("Adding {0} to {1} dynamically is unsupported with " +
          "SpawnedUnitIsDerivedFromSocketedCard",
          effect, owner.Owner.Card);
        return;
      }

      RuntimeCardReference cardRef = ProtoAbilitySpawnUnitEffect.GetSpawnedUnitCard(effect.SpawnedUnit,
        owner.Owner.Card);

      // Cached values are built only for a newly added card; checkDictionaryFirst guards against
      // applying skills twice.
      if (AddPlayableCard(cardRef)) {
        ApplySkillParameters args = GetBaseApplySkillParameters();
        CreateCachedCardValues(args, cardRef, true);
      }
    }

    /// <summary>
    /// Adds the RuntimeCardReference to AllPlayableCards.
    /// </summary>
    /// <returns>True if the card was added, false if it is already contained within AllPlayableCards.</returns>
    bool AddPlayableCard(RuntimeCardReference cardRef) {
      // Null references are never stored and report false, same as an already-present card.
      if (cardRef.IsNull) {
        return false;
      }

      return this.AllPlayableCards.Add(cardRef);
    }

  }
}
