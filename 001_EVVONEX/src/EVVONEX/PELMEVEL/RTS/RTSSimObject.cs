using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Serialization;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

using UnityEngine;
using System;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Base for placeable world objects. Proto data drives the runtime flags, footprint cells and
	/// obstruction shapes.
	/// </summary>
	public abstract class RTSSimObject : IRegisteredSerializable
	{
		public const int	cInvalidSimObjectID = -1;

		private int			mInstanceID = cInvalidSimObjectID;
		
		private BitVector32 mRuntimeFlags = new BitVector32();
		/// <summary>
		/// Each value is a bit index into mRuntimeFlags, so inserting or reordering entries changes
		/// what every flag reads.
		/// </summary>
		private enum RuntimeFlags
		{
			IsStaticObstruction = 0,
			IsDynamicObstruction,
			IsDecoration,
			IsWall,
			IsExpansionBlocker,
			IsClearable,
			IsHiddenInBattle,
			IsDisabledWallFoundation,
			IsInteriorWall,
			IsGatehouse,
		}

		private	ProtoPlaceable					mProto;
		private	RuntimeCardReference			mRuntimeCardReference;
		private	BuildingRotation				mRotation;

		private FVector2					mPosition;
		private FVector2					mFacing = FVector2.Up;

		public const byte cGatehouseNE = 1;
		public const byte cGatehouseSE = 2;
		public const byte cGatehouseNW = 4;
		public const byte cGatehouseSW = 8;

		/// <summary>
		/// All four corners are set by default. Load sets it to 0 when the stream has no corner
		/// byte.
		/// </summary>
		public byte GatehouseCorners = cGatehouseNE | cGatehouseSE | cGatehouseNW | cGatehouseSW;

		protected RTSSimObject	()
		{
			// Every unit in the simulation has a known team.  The client
			// should never attempt to predict the team of a unit, and
			// thus we always initialize it to none.
			this.Team = Team.None;
		}
		
		public int InstanceID
		{
			get { return mInstanceID; }
			set { mInstanceID = value; }
		}

		public bool IsStaticObstruction
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsStaticObstruction]; }
			private set { mRuntimeFlags[(int)RuntimeFlags.IsStaticObstruction] = value; }
		}
		public bool IsDynamicObstruction
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsDynamicObstruction]; }
			private set { mRuntimeFlags[(int)RuntimeFlags.IsDynamicObstruction] = value; }
		}
		public bool IsDecoration
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsDecoration]; }
			private set { mRuntimeFlags[(int)RuntimeFlags.IsDecoration] = value; }
		}
		public bool IsWall
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsWall]; }
			private set { mRuntimeFlags[(int)RuntimeFlags.IsWall] = value; }
		}
		public bool IsInteriorWall
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsInteriorWall]; }
			set { mRuntimeFlags[(int)RuntimeFlags.IsInteriorWall] = value; }
		}
		public bool IsGatehouse
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsGatehouse]; }
			set { mRuntimeFlags[(int)RuntimeFlags.IsGatehouse] = value; }
		}
		public bool IsDisabledWallFoundation
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsDisabledWallFoundation]; }
			set { mRuntimeFlags[(int)RuntimeFlags.IsDisabledWallFoundation] = value; }
		}

		public bool IsExpansionBlocker
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsExpansionBlocker]; }
			private set { mRuntimeFlags[(int)RuntimeFlags.IsExpansionBlocker] = value; }
		}
		public bool IsClearable
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsClearable]; }
			private set { mRuntimeFlags[(int)RuntimeFlags.IsClearable] = value; }
		}
		public bool IsHiddenInBattle
		{
			get { return mRuntimeFlags[(int)RuntimeFlags.IsHiddenInBattle]; }
			private set { mRuntimeFlags[(int)RuntimeFlags.IsHiddenInBattle] = value; }
		}


		public ProtoPlaceable Proto { get { return mProto; } }
		public RuntimeCardReference RuntimeCardReference { get { return mRuntimeCardReference; } }
		public void ModifyProto(ProtoBase proto)
		{
			SetRuntimeCardData(null, proto, mRuntimeCardReference.Stars, mRuntimeCardReference.Sublevel);
		}
		public void SetRuntimeCardData(RuntimeCardReference cardRef)
		{
			SetRuntimeCardData(cardRef.CardProto, cardRef.AssociatedProto, cardRef.Stars, cardRef.Sublevel);
		}
		public void SetRuntimeCardData(ProtoBase cardProto, ProtoBase assocProto, int stars, int sublevel)
		{
			// The card proto takes priority over the associated proto when both are given.
			mRuntimeCardReference = new RuntimeCardReference(cardProto ?? assocProto, stars, sublevel);
			mProto = mRuntimeCardReference.AssociatedProto as ProtoPlaceable;
			ProtoBuilding = mRuntimeCardReference.AssociatedProto as ProtoBuilding;
			ProtoUnit = mRuntimeCardReference.AssociatedProto as ProtoUnit;

			// Building and unit protos are linked, so setting either one also resolves the other
			// through its proto id.
			if (ProtoBuilding != null)
				ProtoUnit = (ProtoUnit)ProtoBuilding.UnitProtoId.Proto;
			else if (ProtoUnit != null)
				ProtoBuilding = (ProtoBuilding)ProtoUnit.BuildingProtoId.Proto;

			OnProtoChanged();
		}


		public ProtoBuilding			ProtoBuilding { get; private set; }
		public ProtoUnit				ProtoUnit { get; private set; }
		public ProtoUnitBehavior		UnitBehavior { get; private set; }

		public virtual FixedPointNumber MoveSpeed { get { return ProtoUnit != null ? ProtoUnit.MoveSpeed : FixedPointNumber.Zero; } }

		/// <summary>
		/// Which team this unit is on.
		/// </summary>
		public Team						Team { get; set; }


		public BuildingRotation			Rotation { get { return mRotation; } }
		public int[]					MapCellIndices { get { return mMapCellIndices; } }
		
		/// <summary>
		/// The updated centerpoint of this unit.  At the start of the simulation, and at the end,
		/// or at any time in between, this *always* represents the correct updated centerpoint
		/// of the object.
		/// </summary>
		public FVector2					Position
		{
			get { return mPosition; }
			set
			{
				mPosition = value;
				mObstructionDirty = true;
			}
		}

		private Shape					mObstruction;
		private Shape					mActionObstruction;
		private bool                    mObstructionDirty;
		private int[]					mMapCellIndices;
		public Shape					Obstruction
		{
			// Position changes only mark the shapes dirty. Reading through this getter moves them,
			// so read the property rather than the field.
			get { UpdateObstructions(); return mObstruction; }
			protected set { mObstruction = value; mObstructionDirty = true; }
		}
		public Shape					ActionObstruction
		{
			get { UpdateObstructions(); return mActionObstruction; }
			protected set { mActionObstruction = value; mObstructionDirty = true; }
		}
		private void UpdateObstructions()
		{
			if (!mObstructionDirty)
				return;

			mObstruction.UpdatePosition(Position);
			// ActionObstruction may be the same shape as Obstruction. It is moved only when it is
			// a separate shape, so a shared shape is not updated twice.
			if (mActionObstruction != mObstruction && mActionObstruction != null)
			{
				mActionObstruction.UpdatePosition(Position);
			}
			mObstructionDirty = false;
		}

		/// <summary>
		/// A utility function that returns the centerpoint of this object as taken from the 1x1 origin grid tile.
		/// Should use this to get a generic position that can be used to determine things like distances, etc. - especially
		/// anything that would let other units know they're coming in range.
		/// </summary>
		/// <returns>The highest-level centerpoint concept that can be used, even if the unit center is offset or an arbitrary placement.</returns>
		public FVector2					CenterPoint { get { return Obstruction.Center; } }

		/// <summary>
		/// The direction this object is facing - always a normalized
		/// vector.  Used to jitter push vectors and the rendering rotation.
		/// </summary>
		public FVector2					Facing
		{
			get { return mFacing; }
			// A zero vector keeps the previous facing, so Facing stays normalised.
			set { mFacing = (value != FVector2.Zero) ? value.Normalize() : mFacing; }
		}

		public SimObjectExpansionData				ExpansionData { get; private set; }
		public SimObjectDynamicObstructionData		DynamicObstructionData { get; private set; }
		/// <summary>
		/// Updates the SimObject's positional information
		/// </summary>
		/// <param name="grid">The MapGrid used for quick spatial lookups</param>
		internal void UpdateMapCellPosition(MapGrid grid)
		{
			// Objects with no proto or a zero footprint have no cell array and are not placed in
			// the grid.
			if (mMapCellIndices == null)
				return;

			grid.PopulateCellIndices(Position.ToVec2i16(), Proto.Footprint, mMapCellIndices);
		}

		public void SetRotation(BuildingRotation rotation)
		{
			if (this.ProtoBuilding == null)
			{
				BFDebug.Assert("Trying to set the rotation of {0}, which isn't a building", this);
				return;
			}
			mRotation = rotation;
		}

		public override string ToString()
		{
			string name = Proto != null ? Proto.Name : "<null-proto>";
			return string.Format("ID {0} '{1}'", InstanceID, name);
		}

		protected virtual void OnProtoChanged()
		{
			if(ProtoUnit != null)
			{
				UnitBehavior = (ProtoUnitBehavior)ProtoUnit.BehaviorId.Proto;
				IsHiddenInBattle = ProtoUnit.Tags[ProtoUnitTag.HiddenInBattle];
			}
			if (ProtoBuilding != null)
			{
				IsInteriorWall = ProtoBuilding.IsInteriorWall;
				// Interior walls also count as walls.
				IsWall = ProtoBuilding.IsWall || IsInteriorWall;
				IsDecoration = ProtoBuilding.IsDecoration;
				IsGatehouse = ProtoBuilding.IsGatehouse;
				IsExpansionBlocker = ProtoBuilding.IsExpansionBlocker;
				IsStaticObstruction = ProtoBuilding.IsStaticObstruction;
				// Family is matched by substring, so any family name containing these words counts
				// as clearable.
				IsClearable = ProtoBuilding.Family.Contains("harvest")
					|| ProtoBuilding.Family.Contains("expansion");
			}
			
			if (mProto == null || mProto.Footprint.IsZero)
			{
				mMapCellIndices = null;
			}
			else
			{
				// One cell index per footprint tile. For example, a 3x2 footprint gives 6 entries,
				// all starting at -1.
				int numIndices = mProto.Footprint.x * mProto.Footprint.y;
				// Obstruction shapes are rebuilt only when the cell count changes. A new proto
				// with the same footprint area keeps its old shapes.
				if (mMapCellIndices == null || mMapCellIndices.Length != numIndices)
				{
					mMapCellIndices = new int[numIndices];
					for (int i = 0; i < mMapCellIndices.Length; ++i)
					{
						mMapCellIndices[i] = -1;
					}

					InitailizeObstruction();
				}
			}

			if (IsExpansionBlocker)
				ExpansionData = new SimObjectExpansionData(this);
			else
				ExpansionData = null;

			// Every building that is not static is treated as dynamic. The flag is only ever set
			// here, never cleared.
			if (!IsStaticObstruction && ProtoBuilding != null)
				IsDynamicObstruction = true;
		}

		/// <summary>
		/// Called immediately before Spawn()
		/// </summary>
		public virtual void OnPreSpawn(RTSSimulation sim)
		{
			// No dynamic obstruction data is made when the grid makes all buildings invincible, so
			// OnSpawn skips it.
			if (IsDynamicObstruction && !sim.Grid.AllBuildingsAreInvincible)
				DynamicObstructionData = sim.Grid.NewDynamicObstructionData(this);
		}
		/// <summary>
		/// This class is the final chance for derived classes to hook into the unit
		/// spawn process.  The complete size and stats of the unit are known, and it
		/// is registered with the pathfinder, targeting, and building spatial map grids.
		/// </summary>
		public virtual void OnSpawn(RTSSimulation sim)
		{
			if (DynamicObstructionData != null)
				DynamicObstructionData.OnSpawn(sim);
		}

		protected virtual void InitailizeObstruction()
		{
			FVector2 obstructionSize, actionSize;
			if (ProtoBuilding != null)
			{
				obstructionSize = ProtoBuilding.Footprint.ToFVector2();
				actionSize = ProtoBuilding.Footprint.ToFVector2();
			}
			else if(ProtoUnit != null)
			{
				obstructionSize = ProtoUnit.Footprint.ToFVector2();
				actionSize = ProtoUnit.Footprint.ToFVector2();
			}
			else
			{
				BFDebug.Assert("Unreachable: " + this);
				return;
			}

			this.Obstruction = Shape.FromGridPositionAndFootprint(ShapeKind.Rectangle, Position, obstructionSize);

			// A separate action shape is built only when its size differs. Otherwise both
			// properties share one instance.
			if (actionSize != obstructionSize)
			{
				var footprintDelta = actionSize - obstructionSize;
				ActionObstruction = Shape.FromGridPositionAndFootprint(ShapeKind.Rectangle, Position, actionSize, footprintDelta);
			}
			else
			{
				ActionObstruction = mObstruction;
			}
		}

		private const ushort		cVersion = 7;
		
		#region IRegisteredSerializable
		public virtual void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			writer.Write(cVersion);

			//here can always have a ID
			writer.Write(mProto.Id);
			// Field order must match Load. Add new fields at the end and bump cVersion.
			writer.Write7BitEncodedInt32(InstanceID);
			writer.Write(mPosition);

			writer.Write(mFacing);
			writer.Write7BitEncodedInt32((int)mRotation);
			
			{
				// Team.None is stored as a single false flag with no value. The team goes through
				// sbyte so that negative values round-trip.
				bool	teamExists = (Team != Team.None);
				writer.Write(teamExists);
				if (teamExists)
					writer.Write7BitEncodedUInt32((uint)(sbyte)Team);
			}

			writer.Write(mRuntimeCardReference);
			// The corner byte is written only for gatehouses, so Load has to know IsGatehouse
			// before it reads.
			if (IsGatehouse)
				writer.Write(GatehouseCorners);
		}

		public virtual void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			ushort version = reader.ReadVersion(cVersion);

			if (version >= 1)
			{
				mProto			= (ProtoPlaceable)reader.Read(new ProtoId()).Proto;
				InstanceID	= reader.Read7BitEncodedInt32();
				mPosition		= reader.Read(new FVector2());

				// Versions 1 and 2 stored an extra vector here. It is read and discarded to keep
				// the stream aligned.
				if (version <= 2)
					SerializationExtensions.Read(reader, new FVector2());

				mFacing			= reader.Read(new FVector2());
			}

			if (version >= 2)
			{
				mRotation		= (BuildingRotation)reader.Read7BitEncodedInt32();
			}

			if (version >= 4)
			{
				bool teamExists = reader.ReadBoolean();
				if (teamExists)
					this.Team = (Team)(sbyte)reader.Read7BitEncodedUInt32();
			}

			if (version >= 5)
			{
				mRuntimeCardReference = reader.Read(default(RuntimeCardReference));
				// Reapplies the proto through SetRuntimeCardData, which sets the flags.
				// IsGatehouse is valid only after this, and the check below depends on it.
				ModifyProto(mProto);
			}
			// Version 6 wrote the corner byte for every object. From version 7 it is present only
			// for gatehouses.
			if (version == 6 || (IsGatehouse && version >= 7))
				GatehouseCorners = reader.ReadByte();
			else
				GatehouseCorners = 0;
		}
		
		public virtual void PostDeserialize(RTSSimulation sim)
		{
		}
		#endregion
    }
}
