/*
 * Holds per-unit presentation settings (attack animation count, summon effect, altitude, rotation
 * speed, hot spot, defense material and two flags), read from a binary stream after the base
 * placeable data.
 */
using System;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using UD = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("unit_ux")]
    public sealed class ProtoUnitUx : ProtoPlaceableUx
    {
        public int NumAttackAnims;
        public string SummonFx = string.Empty;
        public string GarrisonIcon = String.Empty;
        /// <summary>
        /// Field defaults matter only for instances that are never loaded, because Load overwrites
        /// every field here.
        /// </summary>
        public FixedPointNumber Altitude = FixedPointNumber.NegativeOne;
        public FixedPointNumber RotationSpeedScalar = FixedPointNumber.One;
        public HotSpotHeight TargetHotSpot;
        public string DefenseMaterial = string.Empty;
        public bool SuppressFadeOut;
        public bool DisableBattleRotation;

        public ProtoUnitUx()
        {
        }

        /// <summary>
        /// Reads the base fields first, then these fields in an order that differs from their
        /// declaration order. The writer must use the same sequence: attack anims, summon effect,
        /// altitude, garrison icon, rotation scalar, hot spot, defense material, fade flag,
        /// rotation flag.
        /// </summary>
        override public void Load(BinaryReader reader)
        {
            base.Load(reader);
            NumAttackAnims = (Int32)reader.Read7BitEncodedUInt32();
            SummonFx = reader.ReadString();
            Altitude = reader.Read(FixedPointNumber.Zero);
            GarrisonIcon = reader.ReadId();
            RotationSpeedScalar = reader.Read(FixedPointNumber.Zero);
            TargetHotSpot = (HotSpotHeight)reader.ReadPositiveInt32();
            DefenseMaterial = reader.ReadString();
            SuppressFadeOut = reader.ReadBoolean();
            DisableBattleRotation = reader.ReadBoolean();
        }
        

    }

    /// <summary>
    /// Marks fields or properties that reference unit UX entries, under the same build symbols as
    /// the other reference attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple=false)]
    [ConditionalAttribute("UNITY_EDITOR"), ConditionalAttribute("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoUnitUxReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoUnitUxReferenceAttribute() : 
            base()
        {
        }
    }
	
}
