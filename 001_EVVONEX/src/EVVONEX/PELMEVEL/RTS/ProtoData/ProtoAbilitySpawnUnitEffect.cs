/*
 * Describes a unit-spawn effect: which unit to spawn, how many, after what delay and by what
 * method. The unit comes from SpawnedUnitId, or from the card socketed in the owning building when
 * SpawnedUnitIsDerivedFromSocketedCard is set. Save and Load leave the id and the delay out of the
 * stream when they don't apply. GetSpawnedUnitCard turns that choice into a card reference for the
 * runtime spawn.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    using System;
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    ///   Spawns units
    /// </summary>
    public sealed class ProtoAbilitySpawnUnitEffect : ProtoAbilityEffect {
        #region Fields

        /// <summary>
        /// Unit to spawn
        /// </summary>
        public ProtoId SpawnedUnitId = ProtoId.Null;
        public ProtoUnit SpawnedUnit {
            get { return (ProtoUnit)SpawnedUnitId.Proto; }
        }
        public bool SpawnedUnitIsDerivedFromSocketedCard;

        /// <summary>
        /// How many to spawn, negative means use the associated units squad size
        /// </summary>
        public int Count = -1;

        /// <summary>
        /// Delay prior to performing the actual spawn
        /// </summary>        
        public TimeSpan SpawnDelay;
        public bool HasSpawnDelay {
            get { return SpawnDelay > TimeSpan.Zero; }
        }

        public SpawnUnitMethod SpawnMethod;
        #endregion Fields

        #region Methods

        public override void Save(BinaryWriter writer) {
            base.Save(writer);

            // The flag is written first so Load knows whether an id follows; a socket-derived unit
            // stores no id.
            writer.Write(SpawnedUnitIsDerivedFromSocketedCard);
            if ( !SpawnedUnitIsDerivedFromSocketedCard ) {
                writer.Write(SpawnedUnitId);
            }
            writer.WriteNoneOrPositiveInt32(Count);
            // A zero or negative delay is written as just a false flag.
            writer.Write(HasSpawnDelay);
            if ( HasSpawnDelay ) {
                writer.Write(SpawnDelay);
            }
            writer.Write7BitEncodedUInt32((uint)SpawnMethod);
        }

        public override void Load( BinaryReader reader ) {
            base.Load(reader);

            SpawnedUnitIsDerivedFromSocketedCard = reader.ReadBoolean();
            if ( !SpawnedUnitIsDerivedFromSocketedCard ) {
                SpawnedUnitId = reader.Read<ProtoId>();
            }
            Count = reader.ReadNoneOrPositiveInt32();
            // Without the flag SpawnDelay is not read and keeps its prior value, zero on a new
            // instance.
            if ( reader.ReadBoolean() ) {
                SpawnDelay = reader.ReadTimeSpan();
            }
            SpawnMethod = (SpawnUnitMethod)reader.Read7BitEncodedUInt32();
        }

        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) {
            return new SpawnUnitEffect(owner, this);
        }

        /// <summary>
        /// Returns the summoner reference itself when it is null, and RuntimeCardReference.Null
        /// when the owner is missing, is not a building, or has no socketed card; each of those
        /// cases also asserts. For a fixed unit it defers to the static overload.
        /// </summary>
        public RuntimeCardReference GetSpawnedUnitCard(RTSAbility parentAbility, RuntimeCardReference summonerCardRef) {
            if ( summonerCardRef.IsNull ) {
                BFDebug.Assert("summonerCardRef.IsNotNull");
                return summonerCardRef;
            }

            RuntimeCardReference spawnedCardRef = RuntimeCardReference.Null;
            if ( !SpawnedUnitIsDerivedFromSocketedCard ) {
                return GetSpawnedUnitCard(SpawnedUnit, summonerCardRef);
            }

            RTSBattleObject battleObject = parentAbility.GetOwnerUnit(parentAbility.Sim);
            if ( battleObject == null ) {
                BFDebug.Assert("{0} parent ability {1} has no assigned owner", this, parentAbility);
                return spawnedCardRef;
            }

            if ( !battleObject.IsBuilding ) {
                BFDebug.Assert("{0} owned by {1}, which is not a building", this, battleObject);
                return spawnedCardRef;
            }

            // In the socketed path summonerCardRef is only checked for null; the result is the
            // building's own socketed reference.
            spawnedCardRef = battleObject.SocketedUnitCardReference;
            if ( spawnedCardRef.IsNull ) {
                BFDebug.Assert("{0} owned by {1}, doesn't have a valid", this, battleObject);
                return spawnedCardRef;
            }

            return spawnedCardRef;
        }

        /// <summary>
        /// Builds a reference to the spawned unit's associated card, linked to the summoner's
        /// reference.
        /// </summary>
        public static RuntimeCardReference GetSpawnedUnitCard(ProtoUnit spawnedUnit, RuntimeCardReference summonerCardRef) {
            if ( summonerCardRef.IsNull ) {
                BFDebug.Assert("summonerCardRef.IsNotNull");
                return summonerCardRef;
            }

            RuntimeCardReference spawnedCardRef = new RuntimeCardReference(spawnedUnit.AssociatedProtoCard, summonerCardRef);
            return spawnedCardRef;
        }

        #endregion Methods
    }
}
