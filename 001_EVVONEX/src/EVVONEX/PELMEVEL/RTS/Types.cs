/*
 * Holds simulation value types and the registry of simulation objects. Circle keeps its radius in
 * both components of the shape's extents. GridCellPosition pairs a linear cell index with its 2-D
 * coordinates and steps through a grid row by row. InstanceTable hands out integer ids to
 * RTSSimObject instances, writes each id back onto its object, and answers lookups by id, proto
 * name or tag. Through its own methods it keeps its id counter above every stored key, and Save
 * and Load write and restore a filtered copy of the table behind a version number.
 */
using System;
using System.Collections.Generic;

using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class Circle : Shape
    {
        /// <summary>
        /// Stores the radius in both components of mExtents; the r property reads it back from the
        /// x component.
        /// </summary>
        internal Circle(FixedPointNumber r)
            : base(ShapeKind.Circle) {
            mExtents = new FVector2(r, r);
        }
        /// <summary>
        /// Copies an existing Shape through the base constructor, so the radius is whatever that
        /// shape's x extent holds.
        /// </summary>
        internal Circle(Shape other)
            : base(other) { }

        public FixedPointNumber x { get { return mCenter.x; } }
        public FixedPointNumber y { get { return mCenter.y; } }
        public FixedPointNumber r { get { return mExtents.x; } }

        public override string ToString() {
            return string.Format("Circle p={0} r={1}", Center, r);
        }
    }

    /// <summary>
    /// Equality, hashing and ordering use only Index and ignore Coords, so callers must keep the
    /// two consistent. Example: with width 4, cell (x=3, y=1) has index 1*4+3 = 7.
    /// </summary>
    public struct GridCellPosition : IComparable<GridCellPosition>, IComparable<Vec2i16>, IEquatable<GridCellPosition> {   // Position in the grid;  (index/width= y, index%width=x)
        public int Index;
        public Vec2i16 Coords;
        public GridCellPosition(int index, Vec2i16 coords){
            Index = index;
            Coords = coords;
        }

        /// <summary>
        /// Sentinel returned when Increment or Decrement would leave the grid; IsNegative detects
        /// it.
        /// </summary>
        public static GridCellPosition NegativeOne { get { return new GridCellPosition(-1, Vec2i16.NegativeOne); } }

        public override string ToString() {
            return string.Format("#{0} - {1}", Index, Coords);
        }

        public override int GetHashCode() {
            return Index.GetHashCode();
        }

        public bool IsNegative { get { return Index < 0 || Coords.IsNegative; } }

        /// <summary>
        /// Steps one cell back row by row: the index drops by one, and x wraps from 0 to the last
        /// column of the previous row. Example with gridSize (4,3): (0,2) at index 8 becomes (3,1)
        /// at index 7, if the bounds check lets it through. That check uses Vec2i16's comparison
        /// operators and returns NegativeOne when it fails.
        /// </summary>
        public GridCellPosition Decrement(Vec2i16 gridSize) {
            if (Coords <= Vec2i16.Zero || Coords >= gridSize) return NegativeOne;
            int index = Index - 1;
            Vec2i16 coords = Coords;
            coords.x--;
            if (coords.x == -1) {
                coords = new Vec2i16(gridSize.x - 1, coords.y - 1);
            }
            return new GridCellPosition(index, coords);
        }
        /// <summary>
        /// Steps one cell forward. x moves to the next column and wraps to column 0 of the next
        /// row, and passing the last row returns NegativeOne. Example with gridSize (4,3): (3,1) at
        /// index 7 becomes (0,2) at 8, while (3,2) at 11 reaches y = 3 and gives NegativeOne.
        /// gridSize only bounds Coords; the index just moves by one.
        /// </summary>
        public GridCellPosition Increment(Vec2i16 gridSize) {
            if (Coords.IsNegative || Coords >= gridSize) return NegativeOne;
            int index = Index + 1;
            Vec2i16 coords = Coords;
            coords.x++;
            if (coords.x == gridSize.x) {
                coords = new Vec2i16(0, coords.y + 1);
            }
            if (coords.y == gridSize.y) return NegativeOne;
            return new GridCellPosition(index, coords);
        }

        #region IComparable

        /// <summary>
        /// Returns the sign of the index difference, e.g. index 3 against 7 gives -4.
        /// </summary>
        public int CompareTo(GridCellPosition other) {
            return Index - other.Index;
        }
        /// <summary>
        /// Compares only Coords, through Vec2i16's own ordering, with Index ignored.
        /// </summary>
        public int CompareTo(Vec2i16 other) {
            return this.Coords.CompareTo(other);
        }
        #endregion

        #region IEquatable

        public bool Equals(GridCellPosition other) {
            return this.Index == other.Index;
        }
        public override bool Equals(object obj) {
            if (!(obj is GridCellPosition)) {
                return false;
            }
            GridCellPosition v = (GridCellPosition)obj;
            return Equals(v);
        }

        #endregion

        #region Operators

        public static bool operator ==(GridCellPosition p1, GridCellPosition p2) {
            return p1.Index == p2.Index;
        }
        public static bool operator !=(GridCellPosition p1, GridCellPosition p2) {
            return p1.Index != p2.Index;
        }

        public static bool operator <(GridCellPosition p1, GridCellPosition p2) {
            return p1.Index < p2.Index;
        }
        public static bool operator <=(GridCellPosition p1, GridCellPosition p2) {
            return p1.Index <= p2.Index;
        }

        public static bool operator >(GridCellPosition p1, GridCellPosition p2) {
            return p1.Index > p2.Index;
        }
        public static bool operator >=(GridCellPosition p1, GridCellPosition p2) {
            return p1.Index >= p2.Index;
        }

        /// <summary>
        /// The explicit conversions keep only Coords and drop Index.
        /// </summary>
        public static explicit operator Vec2i16(GridCellPosition p) {
            return p.Coords;
        }
        public static explicit operator FVector2(GridCellPosition p) {
            return p.Coords.ToFVector2();
        }

        #endregion

        #region Comparer

        /// <summary>
        /// Shared instance for sorted or hashed collections, matching the Index-only equality and
        /// ordering.
        /// </summary>
        public static ComparerImpl Comparer { get { return ComparerImpl.sInstance; } }

        public sealed class ComparerImpl : IComparer<GridCellPosition>, IEqualityComparer<GridCellPosition> {
            public ComparerImpl() { }
            public static readonly GridCellPosition.ComparerImpl sInstance = new GridCellPosition.ComparerImpl();
            public int Compare(GridCellPosition x, GridCellPosition y) {
                return x.CompareTo(y);
            }
            public bool Equals(GridCellPosition x, GridCellPosition y) {
                return x.Equals(y);
            }
            public int GetHashCode(GridCellPosition obj) {
                return obj.GetHashCode();
            }
        }
        #endregion
    }

    /// <summary>
    /// An object's InstanceID of -1 means it is not registered; registering stores the object under
    /// an id and writes that id into InstanceID.
    /// </summary>
    public sealed class InstanceTable : IRegisteredSerializable{
		/// <summary>
		/// Next id for Register. RegisterForBuilder, Set and Load raise it whenever they store a
		/// key at or above it, and nothing lowers it, so Register never picks a key already stored
		/// by these methods.
		/// </summary>
		private int mNextID=0;

        private const ushort cVersion = 1;

		/// <summary>
		/// Changes made directly to this public dictionary do not update mNextID.
		/// </summary>
		public Dictionary<int, RTSSimObject> mIDTable = new Dictionary<int, RTSSimObject>();

		public InstanceTable() {
		}
        /// <summary>
        /// Register an object.
        /// </summary>
        /// <param name="obj">Object to register</param>
        /// <returns>Unique id.</returns>
		public int Register(RTSSimObject obj) {
			// An object cannot be registered twice.
			if (obj.InstanceID != -1) return obj.InstanceID;
			// Register does not look for gaps. After ids 0, 1 and 2 are registered and 1 is
			// removed, the next Register call gives 3.
			mIDTable[mNextID] = obj;
			int result = obj.InstanceID = mNextID;
			mNextID++;
			return result;
		}

        /// <summary>
        /// Takes the lowest unused key, scanning up from 0, and moves mNextID past it if needed. Example:
        /// with keys {0,1,3}, this assigns 2.
        /// </summary>
        public int RegisterForBuilder(RTSSimObject obj)
        {
            // An object cannot be registered twice.
            if (obj.InstanceID != -1) return obj.InstanceID;
            
            int nKey;
            // Scans up from 0 to the first free key, so its cost grows with the run of used keys
            // at the start.
            for (nKey = 0; mIDTable.ContainsKey(nKey); ++nKey) { }
            mIDTable[nKey] = obj;
            int result = obj.InstanceID = nKey;
            // Keeps mNextID ahead of the key just used, so a later Register call can't overwrite
            // it.
            if (nKey >= mNextID) mNextID = nKey + 1;
            return result;
        }

        /// <summary>
        /// Overwrites any object already stored at id and leaves obj.InstanceID as it was, so the
        /// caller keeps the two in step.
        /// </summary>
        public void Set(int id, RTSSimObject obj) {
			mIDTable[id] = obj;
			if (id >= mNextID) mNextID = id + 1;
		}

        /// <summary>
        /// Return a sim object by the instance ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
		public RTSSimObject GetSimObjectByInstanceID(int id) {
			// A missing id leaves result at its default, so the method returns null.
			RTSSimObject result;
			mIDTable.TryGetValue(id, out result);
			return result;
		}
        /// <summary>
        /// Return a Builder Object by InstanceID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public RTSBuilderObject GetBuildingByInstanceID(int id) {
            // Returns null when the id is missing or the object is not an RTSBuilderObject.
            RTSSimObject obj = GetSimObjectByInstanceID(id);
            return obj as RTSBuilderObject;
        }

        /// <summary>
        /// Return a battle object by instance ID.
        /// </summary>  
        public RTSBattleObject GetUnitByInstanceID(int id) {
            RTSSimObject obj = GetSimObjectByInstanceID(id);
            return obj as RTSBattleObject;
        }

        /// <summary>
        /// Return the unit iff it's alvie.
        /// </summary>
        public RTSBattleObject GetUnitIfAlive(int id) {
            RTSBattleObject unit = GetUnitByInstanceID(id);
            // Returns null for a missing id, an object that is not a battle object, or a dead
            // unit.
            return unit != null && !unit.IsDead ? unit : null;
        }

        /// <summary>
        /// Return the first building found with the given proto.
        /// </summary>
        public RTSBuilderObject GetFirstBuildingByProtoID(string protoName) {
            // Dictionary enumeration order is not defined by the collection, so "first" means the
            // first match reached. Names are compared with ordinal string equality, and matches
            // that are not RTSBuilderObject are passed over.
            foreach (var kvp in mIDTable) {
                if (kvp.Value.Proto != null && kvp.Value.Proto.Name == protoName) {
                    RTSBuilderObject building = kvp.Value as RTSBuilderObject;
                    if (building != null) {
                        return building;
                    }
                }
            }
            return null;
        }

        public RTSSimObject GetFirstBuildingByTag(int tag)
        {
            foreach (var kvp in mIDTable)
            {
                // Returns any object whose ProtoUnit has the tag bit set, whatever its type; tag
                // is used as an index into Tags.
                if (kvp.Value.ProtoUnit != null)
                {
                    if (kvp.Value.ProtoUnit.Tags[tag])
                    {
                        return kvp.Value;
                    }
                }
            }
            return null;
        }
        public string DebugGetName(int id)
        {
            // -1 is the id of an unregistered object.
            if (id == -1) return string.Format("<null-object>");
            RTSSimObject unit = GetSimObjectByInstanceID(id);
            if (unit == null) return string.Format("ID {0} <unregistered-object>", id);
            return unit.ToString();
        }

        /// <summary>
        /// Removes only the table entry. The object's InstanceID keeps its value, so Register
        /// returns that value for it without adding it again.
        /// </summary>
        public void Remove(int id) {
            RTSSimObject unit = GetSimObjectByInstanceID(id);
            // Making the unregistration idempotent.
            if (unit != null) {
                mIDTable.Remove(id);
            }
        }

        public bool Contains(int id) {
            // A negative id returns false without a lookup.
            if (id <= -1) return false;
            return mIDTable.ContainsKey(id);
        }

        /// <summary>
        /// Returns the dictionary's struct enumerator, so foreach over the table walks its id and
        /// object pairs directly.
        /// </summary>
        public Dictionary<int, RTSSimObject>.Enumerator GetEnumerator() {
            return mIDTable.GetEnumerator();
        }

        /// <summary>
        /// Remove buildings the client doesn't need.
        /// </summary>
        public Dictionary<int, RTSSimObject> RemoveUnneeded(Dictionary<int, RTSSimObject> dictionary) {
            // Builds a new dictionary from this table's own entries and leaves the table
            // unchanged. Entries whose ProtoBuilding is a foundation, an expansion blocker or a
            // wall are left out.
            Dictionary<int, RTSSimObject> result = new Dictionary<int, RTSSimObject>();
            Dictionary<int, RTSSimObject>.Enumerator dict = GetEnumerator();
            while (dict.MoveNext()) {
                // ProtoBuilding is read for every entry, so each stored object needs a non-null
                // one here.
                ProtoBuilding bldgProto = dict.Current.Value.ProtoBuilding;
                
                // Skip buildings/civilian bunkers that are real foundations, skip gates that block exapnesion, skip walls.
                if (bldgProto.IsFoundation || bldgProto.IsExpansionBlocker || bldgProto.IsWall) continue;
                result.Add(dict.Current.Key, dict.Current.Value);
            }
            return result;
        }

        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer) {
            // Only the filtered subset is written, so the objects left out are missing from the
            // table after Load.
            var unneeded = RemoveUnneeded(mIDTable);
            writer.Write(cVersion);
            registry.WriteDictionary(writer,unneeded);
        }

        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader) {
            // Format for version 1: a ushort version followed by the dictionary.
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1) {
                // Replaces the whole table. mNextID is only raised past the loaded keys, never
                // reset. Example: loaded keys {0, 5} leave mNextID at 6 or more.
                mIDTable = registry.ReadDictionary<int, RTSSimObject>(reader);
                foreach (int id in mIDTable.Keys) {
                    if (id >= mNextID) mNextID = id + 1;
                }

            }
        }
    }
}
