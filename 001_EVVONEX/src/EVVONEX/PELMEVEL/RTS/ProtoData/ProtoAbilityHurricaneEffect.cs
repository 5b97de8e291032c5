/*
 * Prototype for the hurricane effect. It stores a unit prototype id after the base fields and
 * resolves that id on demand through Unit. GetHurricaneUnitCard builds a card reference for that
 * unit from the spell's card reference.
 */
using System.IO;
using EVVONEX.Core;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityHurricaneEffect : ProtoAbilityEffect
    {
        public ProtoId mUnitId;

        public ProtoAbilityHurricaneEffect() {}

        /// <summary>
        /// Resolves and casts on every access. A prototype that is not a ProtoUnit makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public ProtoUnit Unit { get { return (ProtoUnit)mUnitId.Proto; } }

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
            writer.Write( mUnitId );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
            mUnitId = reader.Read<ProtoId>();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new RTSHurricaneEffect( owner, this ); }

        public static RuntimeCardReference GetHurricaneUnitCard( ProtoUnit hurricaneUnit, RuntimeCardReference spellCardRef )
        {
            // A null spell reference asserts and is returned as is, so the caller gets a null
            // reference back instead of one built from nothing.
            if( spellCardRef.IsNull )
            {
                BFDebug.Assert( "spellCardRef.IsNotNull" );
                return spellCardRef;
            }

            var hurricaneRef = new RuntimeCardReference( hurricaneUnit, spellCardRef );
            return hurricaneRef;
        }
    }
}
