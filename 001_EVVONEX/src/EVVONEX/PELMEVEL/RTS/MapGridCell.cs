/*
 * Holds the simulation objects in one map grid cell: one list of every object, separate Attacker
 * and Defender lists, and a bit per team that stays set while that team has objects here. Add and
 * Remove keep the lists and team bits in step, so Remove must be given the same team that Add was.
 * GetObjects and HasObjects use the team bit to skip a cell early and the team list to scan fewer
 * objects before running the filter. Lists are created on first write, and reads of a missing list
 * fall back to one shared empty list.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <remarks>
    /// Do not store any RTS specific data in any of the cells.
    /// </remarks>
    public sealed class MapGridCell
    {
        /// <summary>
        /// Shared by every cell as the result for reads of a list that was never created; reached
        /// only through EmptyObjectList.
        /// </summary>
        static List<RTSSimObject> sEmptyObjectList;

        // immutable
        readonly GridCellPosition mCellPosition;

        // mutable
        BitVector32 mTeamsInCell = new BitVector32();
        List<RTSSimObject> mAttackers;
        List<RTSSimObject> mDefenders;
        /// <summary>
        /// Holds every object in the cell, including Team.None objects, which sit in no team list.
        /// </summary>
        List<RTSSimObject> mObjects;

        public MapGridCell(int cellIndex, int x, int y)
        {
            mCellPosition = new GridCellPosition(cellIndex, new Vec2i16(x, y));
        }

        #region Properties

        static List<RTSSimObject> EmptyObjectList
        {
            get
            {
                // Created on first use, then cleared on each fetch, so anything a caller added to
                // a list it got earlier is gone before it is handed out again.
                if (sEmptyObjectList == null)
                {
                    sEmptyObjectList = new List<RTSSimObject>();
                }
                else if (sEmptyObjectList.Count != 0)
                {
                    sEmptyObjectList.Clear();
                }
                return sEmptyObjectList;
            }
        }

        public GridCellPosition CellPosition { get { return mCellPosition; } }
        public int CellIndex { get { return mCellPosition.Index; } }
        public Vec2i16 GridPosition { get { return mCellPosition.Coords; } }

        /// <summary>
        /// See <see cref="TeamExtensions.ToBitIndex"/> for bit layout,<br/>
        /// set when objects enter this cell and cleared when all objects leave this cell.
        /// </summary>
        public BitVector32 TeamsInCell { get { return mTeamsInCell; } }

        /// <summary>
        /// Zero while mObjects is null, which lets other members test Count and then index mObjects
        /// without a null check.
        /// </summary>
        public int Count { get { return (mObjects != null) ? mObjects.Count : 0; } }

        #endregion Properties

        /// <summary>
        /// Empties the lists but keeps them allocated so later Adds reuse them; every team bit is
        /// cleared as well.
        /// </summary>
        public void ClearObjects()
        {
            mTeamsInCell.Clear();

            if (mAttackers != null)
            {
                mAttackers.Clear();
            }
            if (mDefenders != null)
            {
                mDefenders.Clear();
            }
            if (mObjects != null)
            {
                mObjects.Clear();
            }
        }

        /// <summary>
        /// Returns null for any index outside 0..Count-1 instead of throwing, which also covers a
        /// cell with no list yet.
        /// </summary>
        public RTSSimObject this[int index]
        {
            get { return (index < 0 || index >= Count) ? null : mObjects[index]; }
        }

        /// <summary>
        /// True when any object here has an InstanceID in simObjIds; one pass with one hash lookup
        /// per object.
        /// </summary>
        public bool Contains(HashSet<int> simObjIds)
        {
            if (Count == 0)
                return false;

            for (int i = 0; i < mObjects.Count; i++)
            {
                var obj = mObjects[i];
                if (simObjIds.Contains(obj.InstanceID))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hands out List's struct enumerator so foreach over a cell allocates nothing; an empty
        /// cell enumerates the shared empty list.
        /// </summary>
        public List<RTSSimObject>.Enumerator GetEnumerator()
        {
            if (Count == 0)
                return EmptyObjectList.GetEnumerator();
            return mObjects.GetEnumerator();
        }

        /// <summary>
        /// With forWriting, a missing team list is created and may be filled; without it the shared
        /// empty list comes back, which must not be kept or filled. Any team other than Attacker or
        /// Defender, None included, yields null.
        /// </summary>
        public List<RTSSimObject> GetTeamObjects(Team team, bool forWriting = false)
        {
            List<RTSSimObject> objectList = null;
            if (team == Team.Attacker)
            {
                if (forWriting)
                {
                    if (mAttackers == null)
                        mAttackers = new List<RTSSimObject>();
                    objectList = mAttackers;
                }
                else
                {
                    objectList = mAttackers ?? EmptyObjectList;
                }
            }
            else if (team == Team.Defender)
            {
                if (forWriting)
                {
                    if (mDefenders == null)
                        mDefenders = new List<RTSSimObject>();
                    objectList = mDefenders;
                }
                else
                {
                    objectList = mDefenders ?? EmptyObjectList;
                }
            }
            return objectList;
        }

        /// <summary>
        /// Rejects an object already in the cell. The object always joins the all-objects list, but
        /// only a real team adds it to a team list and sets that team's bit, and only then is true
        /// returned.
        /// </summary>
        public bool Add(RTSSimObject obj, Team team)
        {
            if (Count > 0 && mObjects.Contains(obj))
            {
                BFDebug.Assert("Trying to add {0} which already exists in cell {1}", obj, CellPosition);
                return false;
            }

            if (mObjects == null)
                mObjects = new List<RTSSimObject>();
            mObjects.Add(obj);

            bool wasAdded = false;
            if (team != Team.None)
            {
                var teamObjects = GetTeamObjects(team, true);
                teamObjects.Add(obj);

                wasAdded = true;
                mTeamsInCell[team.ToBitIndex()] = true;
            }
            return wasAdded;
        }

        /// <summary>
        /// Returns false if the object is not here. Otherwise it leaves the all-objects list, and
        /// with a real team also that team's list, whose bit is cleared once the list is empty.
        /// Returns true only when a team was given.
        /// </summary>
        public bool Remove(RTSSimObject obj, Team team)
        {
            bool wasRemoved = false;

            if (Count == 0 || mObjects.Contains(obj) == false)
            {
                BFDebug.Assert("Trying to remove {0} that does not exist in cell {1}", obj, CellPosition);
                return false;
            }

            mObjects.Remove(obj);

            // List.Remove drops only the first match, so this catches an object that was added
            // twice.
            if (mObjects.Contains(obj))
                BFDebug.Assert("{0} exists multiple times in cell {1}", obj, CellPosition);

            if (team != Team.None)
            {
                var teamObjects = GetTeamObjects(team, true);
                teamObjects.Remove(obj);

                wasRemoved = true;
                if (teamObjects.Count == 0)
                {
                    mTeamsInCell[team.ToBitIndex()] = false;
                }
            }
            return wasRemoved;
        }

        /// <summary>
        /// Appends matches without clearing results, so one list can collect objects from several
        /// cells.
        /// </summary>
        public void GetObjects(RTSSimObjectFilter filter, List<RTSSimObject> results)
        {
            if (results == null)
                return;

            var objects = mObjects;
            if (filter.FilterTeam)
            {
                if (mTeamsInCell[filter.Team.ToBitIndex()] == false)
                {
                    return;
                }

                if (filter.Team != Team.None)
                {
                    // if the filter is for a single team, then we use the more specialized list
                    // (otherwise we use the one with all units in this grid)
                    objects = GetTeamObjects(filter.Team);
                }
            }

            if (objects == null)
                return;

            foreach (var obj in objects)
            {
                if (filter.Test(obj))
                {
                    results.Add(obj);
                }
            }
        }

        /// <summary>
        /// Same as the predicate overload, skipping only this object by reference.
        /// </summary>
        public bool HasObjects(RTSSimObjectFilter filter, RTSSimObject ignoreObject)
        {
            return HasObjects(filter, obj => obj == ignoreObject);
        }

        /// <summary>
        /// Stops at the first object that is not ignored and passes the filter.
        /// </summary>
        public bool HasObjects(RTSSimObjectFilter filter, System.Predicate<RTSSimObject> shouldIgnoreProc = null)
        {
            var objects = mObjects;
            if (filter.FilterTeam)
            {
                if (mTeamsInCell[filter.Team.ToBitIndex()] == false)
                {
                    return false;
                }

                if (filter.Team != Team.None)
                {
                    // if the filter is for a single team, then we use the more specialized list
                    // (otherwise we use the one with all units in this grid)
                    objects = GetTeamObjects(filter.Team);
                }
            }

            // With no list to scan there are no objects, as GetObjects returns nothing in the same
            // case.
            if (objects == null)
                return false;

            foreach (var obj in objects)
            {
                if (shouldIgnoreProc != null && shouldIgnoreProc(obj))
                {
                    continue;
                }
                else if (filter.Test(obj))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
