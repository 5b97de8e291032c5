using System.Collections.Generic;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
  /// <summary>
  /// Extension methods for the RTSBattleSim class.
  /// </summary>
  public static class RTSBattleSimExtensions
  {
    #region Internal Sim Exts

    // These are internal functions, which the external low-level commands call back to.

    /// <summary>
    /// A low level action to just move an existing squad to a specific location.
    /// </summary>
    public static void InternalSimCommandMoveSquadToLocation(this RTSBattleSim sim, Vec2i16 location, int squadIdx = -1)
    {
      // This is a move command.  The location will be a parameter in this
      // structure, and is passed to squad move command.
      ArmyAttackCommand attackCommand = new ArmyAttackCommand()
      {
        Type = (int)RTSNetCommandType.eMove,
        SquadIndex = squadIdx,
        Location = location
      };

      // do the thing
      sim.QueueCommand( attackCommand );
    }

    /// <summary>
    /// A low-level action to command a focus attack on a unit.  
    /// </summary>
    public static void InternalSimCommandAttack(this RTSBattleSim sim, int instanceID, int squadID, int targetInstanceID, FixedPointNumber duration, Vec2i16 location)
    {
      // Create a new command
      ArmyAttackCommand attackCommand = new ArmyAttackCommand()
      {
        Type = (int)RTSNetCommandType.eAttack,
        TargetId = targetInstanceID,
        Location = location,
        UnitId = instanceID,
        SquadIndex = squadID,
        Duration = duration,
      };

      // do the thing
      sim.QueueCommand( attackCommand );
    }

    /// <summary>
    /// Queues an ability cast built from the effect arguments. It is queued as a system command,
    /// not as a user action.
    /// </summary>
    public static void SimCommandCastAbility( this RTSBattleSim sim, RTSEffectArgs args )
    {
      // Create a new command
      CastAbilityCommand abilityCommand = new CastAbilityCommand()
      {
        Type = (int)RTSNetCommandType.eCastAbility,
        Trigger = args.Trigger,
        SourceAbilityHandle = args.SourceAbilityHandle,
        SourceInstanceId = args.SourceId,
        TargetInstanceId = args.TargetId,
        TargetPosition = args.TargetPosition,
      };
      // Queue the command.  This is not a user action.

      sim.QueueCommand( abilityCommand, internalToSim: true );
    }

    public static void SimCommandBattleAutoStartCommand( this RTSBattleSim sim )
    {
      BattleAutoStartCommand autoStartCmd = new BattleAutoStartCommand()
      {
        Type = (int)RTSNetCommandType.eAutoStart,
      };

      // Auto-start is raised by the simulation itself, so it is not recorded as a user action.
      sim.QueueCommand( autoStartCmd, internalToSim: true );
    }

    public static void SimCommandInvokeUserActivatedAbility( this RTSBattleSim sim, RTSEffectArgs args )
    {
      InvokeUserActivatedAbilityCommand command = new InvokeUserActivatedAbilityCommand()
      {
        Type = (int)RTSNetCommandType.eInvokeUserActivatedAbility,
        SourceAbilityHandle = args.SourceAbilityHandle,
        SourceInstanceId = args.SourceId,
      };

      // Forwards only the ability handle and the source unit. Target data in args is not used by
      // this command.
      sim.QueueCommand( command, internalToSim: true );
    }

    public static void SimCommandExitBattle(this RTSBattleSim sim)
    {
      // The false here is the queueAsUserAction flag, as in the calls above.
      sim.QueueCommand(new ExitBattleCommand()
      {
        Type = (int)RTSNetCommandType.eBattleExitCmd
      }, false);
    }
    #endregion Internal Sim Exts

    #region Ux Support Functions

    /// <summary>
    /// UxEvent to raise the summon event for an object.
    /// </summary>
    public static void UxEventSummon( this RTSBattleSim sim, int instanceID, ProtoId protoId )
    {
      // early out
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      SummonUnitEvent newEvent = new SummonUnitEvent()
      {
        Type = (int)RTSEventType.eSummon,
        InstanceId = instanceID,
        ProtoUnitId = protoId
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// Ux Event to raise a monster is about to die.
    /// </summary>
    public static void UxEventDie( this RTSBattleSim sim, int instanceID, int attackerId, RTSAbility ability = null, bool killedByStone = false )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitDiedEvent newEvent = new UnitDiedEvent()
      {
        Type = (int)RTSEventType.eDied,
        TargetId = instanceID,
      };
      // The instigator is built with no effect. The optional ability below then overrides the
      // ability it resolved.
      newEvent.Instigator.SetFromUnitAndEffect( sim, attackerId, null );
      newEvent.Stoned = killedByStone;

      if ( ability != null )
      {
        // Set the specific ability if it exists.
        newEvent.Instigator.Ability = ability;
      }

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// Plays a visual effect.
    /// </summary>
    public static void UxEventPlayEffectInWorld( this RTSBattleSim sim, FVector2 targetPos, RTSAbility ability, ProtoAbilityUx ux = null )
    {
      // Early out for no UI.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      if ( ux == null )
      {
        // With no explicit ux, it falls back to the ux configured on the ability's proto. In that
        // case ability must be non-null.
        ux = (ProtoAbilityUx)(object)ability.Proto.UxId.Proto;
      }

      PlayEffectInWorldEvent newEvent = new PlayEffectInWorldEvent()
      {
        Type = (int)RTSEventType.ePlayEffectInWorld,
        TargetPos = targetPos,
        Ability = ability,
        AbilityUx = ux,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising an attack.  This will provide the start and end point for an attack.
    /// </summary>
    public static void UxEventAttack( this RTSBattleSim sim, RTSBattleObject attacker, RTSBattleObject target, System.TimeSpan bulletTime, System.TimeSpan bulletHitTime, int abilityIndex )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new AttackEvent()
      {
        Type = (int)RTSEventType.eAttack,
        TargetId = target.InstanceID,
        StartPoint = attacker.CenterPoint,
        EndPoint = target.CenterPoint,
        BulletLaunchTime = bulletTime,
        BulletHitTime = bulletHitTime,
      };

      // -1 is passed as the third argument, as in the passive-ability event below.
      newEvent.Attacker.Set( attacker, abilityIndex, -1 );

      // Damage is only estimated for a real ability slot against another, non-null unit.
      // Self-targeted or ability-less attacks leave the estimate at its default.
      if ( abilityIndex >= 0 && attacker != target && target != null )
      {
        RTSAbility ability = attacker.Abilities[abilityIndex];
        // Passing one hundred as the base makes the result read as a percentage. For example, an
        // ability that deals 40% of the base yields 40.
        newEvent.EstimatedDamagePercentage = ability.GetDamage( FixedPointNumber.OneHundred, sim, target, null );
      }

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a chain lightning projectile.
    /// </summary>
    public static void UxEventChainLightning( this RTSBattleSim sim, RTSBattleObject source, RTSBattleObject target, FixedPointNumber projectileSpeed, RTSBaseEffect effectInstigator )
    {
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      // A chain hop with a missing end has nothing to draw, so no event is raised.
      if ( source == null || target == null )
      {
        return;
      }

      var newEvent = new ChainLightningEvent()
      {
        Type = (int)RTSEventType.eChainLightning,
        SourceID = source.InstanceID,
        TargetID = target.InstanceID,
        ProjectileSpeed = projectileSpeed,
      };

      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );
      // This must come after SetFromRuntimeEffect, so that the hop's source unit replaces whatever
      // unit the effect resolved to.
      newEvent.Instigator.UnitId = source.InstanceID;
      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a taunt stasis for a unit.  This will also set the unit as "taunted".
    /// </summary>
    public static void UxEventUnitTaunt( this RTSBattleSim sim, RTSBattleObject unit, bool taunt, ProtoId abilityUX )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new TauntEvent()
      {
        Type = (int)RTSEventType.eUnitTaunt,
        TargetID = unit.InstanceID,
        ProtoAbilityUX = abilityUX,
        Taunt = taunt,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a unit is charmed.
    /// </summary>
    public static void UxEventUnitCharmed( this RTSBattleSim sim, RTSBattleObject unit, bool charmed, ProtoId abilityUX )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new CharmEvent()
      {
        Type = (int)RTSEventType.eCharm,
        TargetID = unit.InstanceID,
        ProtoAbilityUX = abilityUX,
        Charmed = charmed,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    public static void UxEventHealOverTime( this RTSBattleSim sim, RTSBattleObject unit, bool healing, ProtoId abilityUX )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new HealOverTimeEvent()
      {
        Type = (int)RTSEventType.eHealOverTime,
        TargetID = unit.InstanceID,
        ProtoAbilityUX = abilityUX,
        Healing = healing,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising the unit is affected by a taunt.
    /// </summary>
    public static void UxEventUnitRespondingToTaunt( this RTSBattleSim sim, RTSBattleObject responder )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new TauntUnitResponseEvent()
      {
        Type = (int)RTSEventType.eUnitRespondingToTaunt,
        ResponderInstanceID = responder.InstanceID,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising the unit is affected by a flare.
    /// </summary>
    public static void UxEventUnitRespondingToFlare( this RTSBattleSim sim, RTSBattleObject responder )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new FlaredUnitResponseEvent()
      {
        Type = (int)RTSEventType.eUnitRespondingToFlare,
        ResponderInstanceID = responder.InstanceID,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent fired when resources are stolen from another unit.
    /// </summary>
    public static void UxEventResourcesStolen( this RTSBattleSim sim, int instanceID, int food = 0, int gold = 0, int wood = 0 )
    {
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      ResourcesStolenEvent newEvent = new ResourcesStolenEvent()
      {
        Type = (int)RTSEventType.eResourceStolen,
        InstanceId = instanceID,
        FoodStolen = food,
        GoldStolen = gold,
        WoodStolen = wood,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent to raise the Item dropped event for an object.
    /// </summary>
    public static void UxEventRewardItemsReleased( this RTSBattleSim sim, int targetId, RandomItemResult item )
    {
      // early out
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      RewardItemsReleasedEvent newEvent = new RewardItemsReleasedEvent()
      {
        Type = (int)RTSEventType.eItemReleased,
        TargetId = targetId,
        Item = item,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising the battle has started.
    /// </summary>
    public static void UxEventBattleStarted( this RTSBattleSim sim )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new BattleStartedEvent()
      {
        Type = (int)RTSEventType.eBattleStarted,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    public static void UxEventBattleComplete( this RTSBattleSim sim, BattleSummary summary, bool victorious, bool scouting = false, bool toNewOpponent = false )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new BattleCompletedEvent()
      {
        Type = (int)RTSEventType.eBattleComplete,
        BattleSummary = summary,
        GeneratedBattle = sim.GeneratedBattle,
        Scouting = scouting,
        Victorious = victorious,
        MapId = sim.Map.Id,
        ReturnToBuilder = !toNewOpponent,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising the battle is ending due to idle units.
    /// </summary>
    public static void UxEventBattleEndingDueToIdleUnits( this RTSBattleSim sim, BattleEndingDueToIdleUnitsEvent.Lifecycle state, System.TimeSpan time )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new BattleEndingDueToIdleUnitsEvent()
      {
        Type = (int)RTSEventType.eBattleEndingConflictIdleUnits,
        State = state,
        Time = time,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    public static void UxEventBattleEndingDueToIdleUnits( this RTSBattleSim sim, BattleEndingDueToIdleUnitsEvent.Lifecycle state )
    {
      // With no time known, the invalid-game-time marker is sent so listeners can tell it apart
      // from a real time.
      sim.UxEventBattleEndingDueToIdleUnits( state, RTSSimulation.cInvalidGameTime );
    }

    /// <summary>
    /// UxEvent raising damage has been done to an entity.
    /// </summary>
    public static void UxEventDamageDone( this RTSBattleSim sim, int instigatorId, RTSBaseEffect effectInstigator, int targetId, DamageValue damage, bool died )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new ModifyHealthEvent()
      {
        Type = (int)RTSEventType.eModiyHealth,
        TargetId = targetId,
        Damage = damage
      };
      newEvent.Instigator.SetFromUnitAndEffect( sim, instigatorId, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising health has been regenerated to an entity.
    /// </summary>
    public static void UxEventHealthRegen( this RTSBattleSim sim, int healerId, RTSBaseEffect effectInstigator, int targetId, DamageValue damage )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new ModifyHealthEvent()
      {
        Type = (int)RTSEventType.eHealthRegen,
        TargetId = targetId,
        Damage = damage
      };
      newEvent.Instigator.SetFromUnitAndEffect( sim, healerId, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising deploy location is invalid.
    /// </summary>
    public static void UxEventDeployLocationInvalid( this RTSBattleSim sim, ProtoId unitId, string tempDetails = null )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new DeployLocationInvalidEvent()
      {
        Type = (int)RTSEventType.eDeployLocationInvalid,
        UnitId = unitId,
        TempDetails = tempDetails
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising the result of the invoke use activated ability event.
    /// </summary>
    public static void UxEventInvokeUserActivatedAbilityResponse( this RTSBattleSim sim, InvokeUserActivatedAbilityResult result )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new InvokeUserActivatedAbilityResponseEvent()
      {
        Type = (int)RTSEventType.eInvokeUserActivatedAbilityResponse,
        Result = result,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a flare has been fired.
    /// </summary>
    public static void UxEventSpawnFlare( this RTSBattleSim sim, FVector2 location, int targetID = -1 )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new SpawnFlareEvent()
      {
        Type = (int)RTSEventType.eFlare,
        TargetId = targetID,
        Location = location,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising the battle stars have been gained.
    /// </summary>
    public static void UxEventGetStar( this RTSBattleSim sim, bool[] starList )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new BattleStarGainedEvent()
      {
        Type = (int)RTSEventType.eGetStar,
        StarList = new List<bool>( starList ),
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising an invalid ability invocation
    /// </summary>
    public static void UxEventCastAbilityInvalid( this RTSBattleSim sim, AbilityCanInvokeResult result, ProtoAbility ability )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new CastAbilityInvalidEvent()
      {
        Type = (int)RTSEventType.eCastAbilityInvalid,
        CanInvokeResult = result,
        Ability = ability
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    public static void UxEventAbilityCast( this RTSBattleSim sim, int powerCast )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new AbilityCastEvent()
      {
        Type = (int)RTSEventType.eAbilityCast,
        PowerCast = powerCast,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a player's army has changed--due unit creation/destruction, format change, or anything that should force the UI to update the army array.
    /// </summary>
    public static void UxEventArmyChanged( this RTSBattleSim sim, bool squadDeployed = false )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new ArmyChangedEvent()
      {
        Type = (int)RTSEventType.eArmyChange,
        SquadDeployed = squadDeployed,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a DoT effect started.  This event will include information to draw UI around the target unit, such as an indicator.
    /// </summary>
    public static void UxEventDotStarted( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator, EffectLifeTimeHandle expirationHandle )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      DamageOverTimeEvent newEvent = new DamageOverTimeEvent()
      {
        Type = (int)RTSEventType.eDotStateChange,
        Kind = DamageOverTimeEvent.EventKind.Started,
        TargetId = target.InstanceID,
        ExpirationHandle = expirationHandle,
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a DoT effect finished.
    /// </summary>
    public static void UxEventDotFinished( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator, EffectLifeTimeHandle expirationHandle, bool finishedDueToClearAll = false )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      DamageOverTimeEvent newEvent = new DamageOverTimeEvent()
      {
        Type = (int)RTSEventType.eDotStateChange,
        Kind = DamageOverTimeEvent.EventKind.Finished,
        TargetId = target.InstanceID,
        ExpirationHandle = expirationHandle,
        FinishedDueToClearAll = finishedDueToClearAll
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a stunned effect started.  This event will include information to draw UI around the target unit, such as an indicator.
    /// </summary>
    public static void UxEventStunStarted( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator, System.TimeSpan finalTick, FVector2 endPos, bool isKnockback, bool isFlinch, bool isThrowUnit, bool isFinisherVictim, bool isCyclone, bool isIndefinite )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      StunnedUnitEvent newEvent = new StunnedUnitEvent()
      {
        Type = (int)RTSEventType.eStunnedUnit,
        Kind = StunnedUnitEvent.EventKind.Started,
        TargetId = target.InstanceID,
        FinalTick = finalTick,
        EndPos = endPos,
        IsKnockback = isKnockback,
        IsFlinch = isFlinch,
        IsThrowUnit = isThrowUnit,
        IsFinisherVictim = isFinisherVictim,
        IsCyclone = isCyclone,
        IsIndefinite = isIndefinite,
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a stunned effect finished.
    /// </summary>
    public static void UxEventStunFinished( this RTSBattleSim sim, RTSBattleObject target, System.TimeSpan finalTick )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      StunnedUnitEvent newEvent = new StunnedUnitEvent()
      {
        Type = (int)RTSEventType.eStunnedUnit,
        Kind = StunnedUnitEvent.EventKind.Finished,
        TargetId = target.InstanceID,
        FinalTick = finalTick
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a stun was extended to the unit.  This could be starting from 0 or stacking to existing.
    /// </summary>
    public static void UxEventStunExtended( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator, System.TimeSpan finalTick )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      StunnedUnitEvent newEvent = new StunnedUnitEvent()
      {
        Type = (int)RTSEventType.eStunnedUnit,
        Kind = StunnedUnitEvent.EventKind.Extended,
        TargetId = target.InstanceID,
        FinalTick = finalTick
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a change in the unit's UX.
    /// </summary>
    public static void UxEventChangeUxStarted( this RTSBattleSim sim, RTSBattleObject target, ProtoId uxId, System.TimeSpan finishTime, ProtoId sourceAbilId )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UxChangedEvent newEvent = new UxChangedEvent()
      {
        Type = (int)RTSEventType.eUxChanged,
        Kind = UxChangedEvent.EventKind.Started,
        NewUxId = uxId,
        TargetId = target.InstanceID,
        FinalTick = finishTime
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent indicating a unit's change in UX that occurred due to another unit's ability, has completed and returned to normal.
    /// </summary>
    public static void UxEventUxChangeFinished( this RTSBattleSim sim, RTSBattleObject target, System.TimeSpan finishTime )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UxChangedEvent newEvent = new UxChangedEvent()
      {
        Type = (int)RTSEventType.eUxChanged,
        Kind = UxChangedEvent.EventKind.Finished,
        TargetId = target.InstanceID,
        FinalTick = finishTime
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    public static void UxEventUnitChangedTeams( this RTSBattleSim sim, int unitId, Team oldTeam, Team newTeam )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitChangeTeamEvent newEvent = new UnitChangeTeamEvent()
      {
        Type = (int)RTSEventType.eUnitChangedTeams,
        UnitId = unitId,
        OldTeam = oldTeam,
        NewTeam = newTeam
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a buff or debuff was activated on a unit.
    /// </summary>
    public static void UxEventTemporaryStatChangeStarted( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator, int tokenId, UnitStatModifier mod, FixedPointNumber newValue, EffectLifeTimeHandle expirationHandle )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      TemporaryUnitStatChangeEvent newEvent = new TemporaryUnitStatChangeEvent()
      {
        Type = (int)RTSEventType.eTemporaryStatChange,
        Kind = TemporaryUnitStatChangeEvent.EventKind.Started,
        TargetId = target.InstanceID,
        ModTokenId = tokenId,
        StartModifier = mod,
        NewValue = newValue,
        ExpirationHandle = expirationHandle,
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a temporary buff or debuff was removed from a unit.
    /// </summary>
    public static void UxEventTemporaryStatChangeFinished( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator, int tokenId )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      TemporaryUnitStatChangeEvent newEvent = new TemporaryUnitStatChangeEvent()
      {
        Type = (int)RTSEventType.eTemporaryStatChange,
        Kind = TemporaryUnitStatChangeEvent.EventKind.Finished,
        TargetId = target.InstanceID,
        ModTokenId = tokenId,
      };
      // The instigator unit is taken from the effect's parent ability, so effectInstigator and its
      // ParentAbility must both be non-null.
      newEvent.Instigator.SetFromUnitAndEffect( sim, effectInstigator.ParentAbility.OwnerUnitId, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a battle mana change occured
    /// </summary>
    public static void UxEventManaChangedEvent( this RTSBattleSim sim, int change )
    {
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new BattleManaChangeEvent()
      {
        Type = (int)RTSEventType.eManaChange,
        Amount = change,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a battle mana rush has started.
    /// </summary>
    public static void UxEventManaRushEvent( this RTSBattleSim sim )
    {
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new BattleManaRushEvent()
      {
        Type = (int)RTSEventType.eBattleManaRush
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a unit's AI state has changed.
    /// </summary>
    public static void UxEventAIStateChange( this RTSBattleSim sim, RTSBattleObject unit, RTSBattleObject.AIStateType oldState, RTSBattleObject.AIStateType newState )
    {
      // An unchanged state raises nothing. This check needs no listener, so it runs first.
      if ( oldState == newState )
      {
        return;
      }

      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new UnitAIStateChangeEvent()
      {
        Type = (int)RTSEventType.eUnitAIStateChange,
        ProtoUnit = unit.ProtoUnit,
        UnitId = unit.InstanceID,
        Team = unit.Team,
        AIType = unit.AIType,
        OldState = oldState,
        NewState = newState,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent to raise unit changed position visually.
    /// </summary>
    public static void UxEventUnitMove( this RTSBattleSim sim, RTSBattleObject unit, ref UnitMovementData movement )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      // Invalid movement data is dropped rather than sent to the UI.
      if ( movement.IsInvalid )
      {
        return;
      }

      UnitMoveEvent newEvent = new UnitMoveEvent()
      {
        Type = (int)RTSEventType.eUnitMove,
        UnitId = unit.InstanceID,
        Movement = movement,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    public static void UxEventAbilityParametersModded( this RTSBattleSim sim, RTSBaseEffect effectInstigator, int targetId, EffectLifeTimeHandle expirationHandle, bool added )
    {
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      BattleAbilityParametersModdedEvent newEvent = new BattleAbilityParametersModdedEvent()
      {
        Type = (int)RTSEventType.eAbilityParamsModded,
        TargetId = targetId,
        Added = added,
        ExpirationHandle = expirationHandle,
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a passive ability was triggered on a unit.
    /// </summary>
    public static void UxEventPassiveAbilityTriggered( this RTSBattleSim sim, RTSBattleObject attacker, ProtoAbility.AbilityTrigger trigger, System.TimeSpan castTime, int abilityIndex )
    {
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new PassiveAbilityTriggeredEvent()
      {
        Type = (int)RTSEventType.ePassiveAbilityTriggered,
        CastTime = castTime,
      };

      // The idea here isnt a direct unit to unit relationship, we are grabbing the ability since
      // that will be easily accessible for Ux data retriveal.
      newEvent.Attacker.Set( attacker, abilityIndex, -1 );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a passive ability was triggered from an ability.
    /// </summary>
    public static void UxEventPassiveAbilityTriggered( this RTSBattleSim sim, RTSAbility attacker, ProtoAbility.AbilityTrigger trigger, System.TimeSpan castTime, RTSEffectArgs args )
    {
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      var newEvent = new PassiveAbilityTriggeredEvent()
      {
        Type = (int)RTSEventType.ePassiveAbilityTriggered,
        CastTime = castTime,
      };

      // The idea here isnt a direct unit to unit relationship, we are grabbing the ability since
      // that will be easily accessible for Ux data retriveal.
      newEvent.Attacker.SetFromAbility( sim, attacker, args );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising the distraction has started.
    /// </summary>
    public static void UxEventUnitPerformingDistraction( this RTSBattleSim sim, RTSBaseEffect effectInstigator, RTSBattleObject distractorgUnit )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitPerformingDistractionEvent newEvent = new UnitPerformingDistractionEvent()
      {
        Type = (int)RTSEventType.eUnitPerformingDistraction,
        Kind = UnitPerformingDistractionEvent.EventKind.Started,
        DistractorUnitId = distractorgUnit.InstanceID,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a distraction has completed.
    /// </summary>
    public static void UxEventUnitFinishedDistraction( this RTSBattleSim sim, RTSBattleObject distractorgUnit )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitPerformingDistractionEvent newEvent = new UnitPerformingDistractionEvent()
      {
        Type = (int)RTSEventType.eUnitPerformingDistraction,
        Kind = UnitPerformingDistractionEvent.EventKind.Finished,
        DistractorUnitId = distractorgUnit.InstanceID,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }
    /// <summary>
    /// UxEvent raising a unit is distracted.  This will also set the unit as "distracted".
    /// </summary>
    public static void UxEventUnitDistracted( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator, EffectLifeTimeHandle expirationHandle )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitDistractedEvent newEvent = new UnitDistractedEvent()
      {
        Type = (int)RTSEventType.eUnitDistractionChanged,
        Kind = UnitDistractedEvent.EventKind.Started,
        TargetId = target.InstanceID,
        ExpirationHandle = expirationHandle
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a unit is no longer distracted.
    /// </summary>
    public static void UxEventUnitNoLongerDistracted( this RTSBattleSim sim, RTSBattleObject target )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitDistractedEvent newEvent = new UnitDistractedEvent()
      {
        Type = (int)RTSEventType.eUnitDistractionChanged,
        Kind = UnitDistractedEvent.EventKind.Finished,
        TargetId = target.InstanceID,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a unit is performing a self-destruct animation
    /// </summary>
    public static void UxEventUnitSelfDestruct( this RTSBattleSim sim, RTSBattleObject target, RTSBaseEffect effectInstigator )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitSelfDestructEvent newEvent = new UnitSelfDestructEvent()
      {
        Type = (int)RTSEventType.eUnitSelfDestructChanged,
        Kind = UnitSelfDestructEvent.EventKind.Started,
        TargetId = target.InstanceID
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a unit has Self-destructed.
    /// </summary>
    public static void UxEventUnitSelfDestructed( this RTSBattleSim sim, RTSBattleObject target )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitSelfDestructEvent newEvent = new UnitSelfDestructEvent()
      {
        Type = (int)RTSEventType.eUnitSelfDestructChanged,
        Kind = UnitSelfDestructEvent.EventKind.Finished,
        TargetId = target.InstanceID,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a unit has Self-aborted self-destruction.
    /// </summary>
    public static void UxEventUnitSelfAborted( this RTSBattleSim sim, RTSBattleObject target )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitSelfDestructEvent newEvent = new UnitSelfDestructEvent()
      {
        Type = (int)RTSEventType.eUnitSelfDestructChanged,
        Kind = UnitSelfDestructEvent.EventKind.Aborted,
        TargetId = target.InstanceID,
      };

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }

    /// <summary>
    /// UxEvent raising a unit had a property set on it.
    /// </summary>
    public static void UxEventUnitPropertyChanged( this RTSBattleSim sim, RTSBaseEffect effectInstigator, int unitId, UnitSetPropertyType property, FixedPointNumber propertyValue )
    {
      // early out when there is no ui to listen.
      if ( !sim.HasUxEventListener )
      {
        return;
      }

      UnitPropertyChangedEvent newEvent = new UnitPropertyChangedEvent()
      {
        Type = (int)RTSEventType.eUnitPropertyChanged,
        UnitId = unitId,
        Property = property,
        PropertyValue = propertyValue
      };
      newEvent.Instigator.SetFromRuntimeEffect( sim, effectInstigator );

      // fire the event
      sim.RaiseSimEvent( newEvent );
    }
    #endregion Ux Support Functions
  }
}
