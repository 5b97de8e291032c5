/*
 * Defines the base prototype for ability effects and the factory that maps each EffectType to its
 * concrete class. Save writes the type tag first, but Load starts at the tags field. Reading
 * therefore pairs Create(BinaryReader), which consumes the tag and picks the class, with Load on
 * the returned instance. Optional values use sentinels: negative radius, MinValue amount and
 * duration, and a chance of One. Each is written behind a boolean flag only when set.
 * CreateRuntimeEffect turns the data into a simulation effect. Subclasses override it, and the
 * base version handles the types that have no subclass.
 */
using System;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public class ProtoAbilityEffect : IStreamSerializable
    {
        /// <summary>
        /// Saved as a 7-bit encoded unsigned number at the head of each effect, so inserting or
        /// reordering members changes how stored data is read. cMaxCount has no case in Create.
        /// </summary>
        public enum EffectType
        {
            Flare,
            Damage,                 // Straight damage
            Heal,                   // Straight heal
            HealSelf,               // Straight heal self
            HealFromDamage,
            Summon,
            SpawnUnit,
            Stun,
            DamageOverTime,         // Damage over time
            UnitStatMod,
            Target,
            ChangeUX,
            Knockback,                
            Finisher,
            Panic,                  
            Lifespan,               
            Charm,                  
            ManaRegen,
            MeteorShower,           
            Hurricane,              
            ChainLightning,
            HealOverTime,           
            Taunt,
            AddTime,
            DeckReady,              
            ChangeAbilityEntry,
            ParameterMod,
            AddMana,                
            FillMana,               
            UnitSetProperty,
            KillUnit,
            DistractUnit,                      
            SelfDestruct,
            cMaxCount
        }

        #region Static Helpers
        /// <summary>
        /// MinValue marks "no amount". An Amount equal to MinValue reads as absent through
        /// HasAmount and is not written by Save.
        /// </summary>
        public static FixedPointNumber cUndefinedAmount { get { return FixedPointNumber.MinValue;} }
        /// <summary>
        /// MinValue marks "no duration" in the same way for Duration and HasDuration.
        /// </summary>
        public static TimeSpan cUndefinedDuration { get { return TimeSpan.MinValue; } }
        #endregion
        
        /// <summary>
        /// Builds an empty effect of the class that matches the type. Flare, Target and DeckReady
        /// get the base class, whose CreateRuntimeEffect handles them. Any value not listed, such
        /// as cMaxCount, asserts and returns null.
        /// </summary>
        public static ProtoAbilityEffect Create( EffectType type )
        {
            ProtoAbilityEffect effect = null;
            switch( type )
            {
                case EffectType.Flare: effect = new ProtoAbilityEffect(); break;
                case EffectType.Damage: effect = new ProtoAbilityDamageEffect(); break;
                case EffectType.Heal: effect = new ProtoAbilityHealEffect(); break;
                case EffectType.HealSelf: effect = new ProtoAbilityHealSelfEffect(); break;
                case EffectType.HealFromDamage: effect = new ProtoAbilityHealFromDamageEffect(); break;
                case EffectType.Summon: effect = new ProtoAbilitySummonEffect(); break;
                case EffectType.SpawnUnit: effect = new ProtoAbilitySpawnUnitEffect(); break;
                case EffectType.Stun: effect = new ProtoAbilityStunEffect(); break;
                case EffectType.Panic: effect = new ProtoAbilityPanicEffect(); break;
                case EffectType.Knockback: effect = new ProtoAbilityKnockbackEffect(); break;
                case EffectType.Finisher: effect = new ProtoAbilityFinisherEffect(); break;
                case EffectType.DamageOverTime: effect = new ProtoAbilityDamageOverTimeEffect(); break;
                case EffectType.HealOverTime: effect = new ProtoAbilityHealOverTimeEffect(); break;
                case EffectType.UnitStatMod: effect = new ProtoAbilityStatModEffect(); break;
                case EffectType.ChangeUX: effect = new ProtoAbilityChangeUXEffect(); break;
                case EffectType.Lifespan: effect = new ProtoAbilityLifespanEffect(); break;
                case EffectType.Charm: effect = new ProtoAbilityCharmEffect(); break;
                case EffectType.ManaRegen: effect = new ProtoAbilityManaRegenEffect(); break;
                case EffectType.MeteorShower: effect = new ProtoAbilityMeteorShowerEffect(); break;
                case EffectType.Hurricane: effect = new ProtoAbilityHurricaneEffect(); break;
                case EffectType.ChainLightning: effect = new ProtoAbilityChainLightningEffect(); break;
                case EffectType.Taunt: effect = new ProtoAbilityTauntEffect(); break;
                case EffectType.Target: effect = new ProtoAbilityEffect(); break;                   
                case EffectType.AddTime:          effect = new ProtoAbilityAddTimeEffect(); break;            
                case EffectType.DeckReady:        effect = new ProtoAbilityEffect(); break;   
                case EffectType.ChangeAbilityEntry:effect = new ProtoAbilityChangeAbilityEntryEffect(); break;                                   
                case EffectType.ParameterMod:     effect = new ProtoAbilityParameterModEffect(); break;       
                case EffectType.AddMana:          effect = new ProtoAbilityAddManaEffect(); break;            
                case EffectType.FillMana:         effect = new ProtoAbilityFillManaEffect(); break;           
                case EffectType.UnitSetProperty:  effect = new ProtoAbilityUnitSetPropertyEffect(); break;    
                case EffectType.KillUnit:         effect = new ProtoAbilityKillUnitEffect(); break;    
                case EffectType.DistractUnit:     effect = new ProtoAbilityDistractUnitEffect(); break;    
                case EffectType.SelfDestruct:     effect = new ProtoAbilitySelfDestructEffect(); break;    
                default:
                    BFDebug.Assert("Need to add case for EffectType {0} in Create", type);
                    break;
            }
            // Needed because the default branch leaves effect null. Type has a private setter, so
            // this is where it gets its value.
            if (effect != null)
            {
                effect.Type = type;
            }
            return effect;
        }

        public static ProtoAbilityEffect Create( BinaryReader reader )
        {
            // Consumes only the tag that Save writes first. The remaining fields are read by Load
            // on the returned object.
            var type = (EffectType)reader.Read7BitEncodedUInt32();
            return Create( type );
        }

        public EffectType Type { get; private set; }

        public ProtoId ParentAbilityId = ProtoId.Null;
        /// <summary>
        /// -1 means no index assigned. Save writes it as an unsigned value, so -1 goes out as
        /// uint.MaxValue, and the cast back to int in Load restores -1.
        /// </summary>
        public int EffectIndex = -1;
        BitVector32 mTags;
        public BitVector32 Tags { get { return mTags; } }
        public BitVector32 RelationTypes;
        public ProtoAbilityEffectLifeTime LifeTime;
        /// <summary>
        /// Negative one means no radius. Save writes a radius only when it is positive, so a radius
        /// of zero also loads back as negative one.
        /// </summary>
        protected FixedPointNumber mRadius = FixedPointNumber.NegativeOne;
        public FixedPointNumber Radius { get { return mRadius; } }
        public FixedPointNumber Amount     = cUndefinedAmount;
        public TimeSpan Duration           = cUndefinedDuration;
        /// <summary>
        /// Defaults to certain. Save writes Chance only when it differs from One, and Load restores
        /// One when the flag is false.
        /// </summary>
        public FixedPointNumber Chance     = FixedPointNumber.One;
        public bool HasAmount              { get { return Amount != cUndefinedAmount; } }
        public bool HasDuration            { get { return Duration != cUndefinedDuration; } }
        public bool ChanceIsCertain        { get { return Chance == FixedPointNumber.One; } }
        public AbilityEffectCritValues Crit;
        public bool FilterAreaOfEffectViaAbilityTargetPriorities;
        
        /// <summary>
        /// Protected, so code outside the hierarchy obtains instances through Create, which also
        /// sets Type.
        /// </summary>
        protected ProtoAbilityEffect() {}

        public string DebugNameString { get { return GetDebugNameString( EffectIndex, Type ); } }
        public static string GetDebugNameString( int effectIndex, EffectType type )
        {
            // For index 2 and type Heal this gives "Effects[#2-Heal]".
            return string.Format( "Effects[#{0}-{1}]", effectIndex, type );
        }

        /// <summary>
        /// The field order here is the stored format, and Load reads the same order after the type
        /// tag. Subclasses call this first and append their own fields.
        /// </summary>
        public virtual void Save( BinaryWriter writer )
        {
            writer.Write7BitEncodedUInt32( (uint)Type );
            writer.Write( mTags );
            writer.Write( ParentAbilityId );
            writer.Write7BitEncodedUInt32( (uint)EffectIndex );
            writer.Write( RelationTypes );
            writer.Write7BitEncodedUInt32( (uint)LifeTime );
            // The flag comes from IsPositive rather than a comparison with the sentinel, so any
            // radius that is not positive is dropped.
            writer.Write( mRadius.IsPositive );
            if( mRadius.IsPositive ) { writer.Write( mRadius ); }
            writer.Write( HasAmount );
            if( HasAmount ) { writer.Write( Amount ); }
            writer.Write( HasDuration );
            if( HasDuration ) { writer.Write( Duration ); }
            // The flag is true when a value follows, which happens only for a chance other than
            // One.
            writer.Write( !ChanceIsCertain );
            if( !ChanceIsCertain ) { writer.Write( Chance ); }
            writer.Write( Crit );
            writer.Write( FilterAreaOfEffectViaAbilityTargetPriorities );
        }

        public virtual void Load( BinaryReader reader )
        {
            // Begins at the tags because the type tag was already consumed by
            // Create(BinaryReader).
            mTags = reader.Read<BitVector32>();
            ParentAbilityId = reader.Read<ProtoId>();
            EffectIndex =  (int)reader.Read7BitEncodedUInt32();
            RelationTypes = reader.Read<BitVector32>();
            LifeTime = (ProtoAbilityEffectLifeTime)reader.Read7BitEncodedUInt32();
            // Each false flag restores the matching sentinel, so a reused instance does not keep
            // values from an earlier Load.
            if (reader.ReadBoolean()) { mRadius = reader.Read<FixedPointNumber>(); } else { mRadius = FixedPointNumber.NegativeOne; }
            if (reader.ReadBoolean()) { Amount = reader.Read<FixedPointNumber>(); } else { Amount = cUndefinedAmount; }
            if (reader.ReadBoolean()) { Duration = reader.ReadTimeSpan(); } else { Duration = cUndefinedDuration; }
            if (reader.ReadBoolean()) { Chance = reader.Read<FixedPointNumber>(); } else { Chance = FixedPointNumber.One; }
            Crit = reader.Read<AbilityEffectCritValues>();
            FilterAreaOfEffectViaAbilityTargetPriorities = reader.ReadBoolean();
        }

        public override string ToString()
        {
            // Without a parent this yields, for example, "<null-parent>.Damage".
            var name = ParentAbilityId.IsNotNull ? ParentAbilityId.Name : "<null-parent>";
            return string.Format( "{0}.{1}", name, Type );
        }

        // The default handler for an ability effect when instantiating a runtime effect
        // to be processed by the simulation.
        public virtual RTSBaseEffect CreateRuntimeEffect( RTSAbility owner )
        {
            // Create builds the base class only for Flare, Target and DeckReady, and those are the
            // cases here. Flare yields null, meaning no runtime effect. Anything else asserts and
            // also returns null.
            switch( Type )
            {
                case EffectType.DeckReady:   return new DeckReadyEffect( owner, this );
                case EffectType.Flare: return null;
                case EffectType.Target: return new RTSTargetEffect( owner, this );
                    
                default:
                    BFDebug.Assert("Unhandled case: {0}", Type);
                    return null;
            }
        }
    }

}
