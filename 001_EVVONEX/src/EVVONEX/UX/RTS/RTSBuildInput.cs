/*
 * Turns touch input in the RTS build mode into clicks, selections and grid moves of buildings and
 * groups of walls. OnTouchDown raycasts the touch to find the nearest builder object, a move arrow
 * or the ground, and records the start grid positions. OnTouchMove decides when a press becomes a
 * drag; while the selected object is dragged, it turns the finger's grid delta into a target cell,
 * hands moves to BuildModeUX and refreshes only the grid area the move touched. OnTouchUp snaps
 * the visual and commits a drop, or reports an object or ground click. mWallSegments is the wall
 * selection that selection, rotation and group drags all share.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX.RTS;
using EVVONEX.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace EVVONEX.UX.RTS
{
    public class RTSBuildInput : RTSBaseInput
    {
        #region Public variables
        /// <summary>
        /// Selected walls, each mapped to its grid offset from the reference wall. A group drag
        /// places every wall at the target cell plus its offset, so all offsets must stay relative
        /// to that same reference. SelectSingleWall stores Vec2i16.Zero for the wall it selects.
        /// </summary>
        public Dictionary<RTSBuilderObjectUX, Vec2i16> mWallSegments = new Dictionary<RTSBuilderObjectUX, Vec2i16>();
        public RTSBuildModeUX BuildModeUX;
        /// <summary>
        /// Builder object grabbed by the current touch. OnTouchDown sets it, and it is cleared near
        /// the end of OnTouchUp.
        /// </summary>
        public RTSBuilderObjectUX mCurrentTouchObject;
        /// <summary>
        /// True while the touch may still count as a click. Starting a drag clears it, and
        /// OnTouchUp only calls ObjectClicked or GroundClicked while it is set.
        /// </summary>
        public bool CanClick;
        #endregion

        #region Private variables
        /// <summary>
        /// Reset to null on every touch down. A ground click is only reported while it is null.
        /// </summary>
        private RoadPatchManagerUX.AmbientSpawn mCurrentTouchAmbientObject;
        /// <summary>
        /// Screen position at touch down. OnTouchMove measures the drag threshold from here.
        /// </summary>
        private Vector3 mCurrentTouchStartPos;
        private RaycastHit mCurrentGroundHit;
        /// <summary>
        /// Grid cell under the finger at touch down. OnTouchMove subtracts it from the current cell
        /// to get the finger's cell delta.
        /// </summary>
        private Vec2i16 mStartTouchGridPos;
        /// <summary>
        /// Touched building's grid position plus half its footprint, taken at touch down. After a
        /// rotation it is re-based on the reference wall.
        /// </summary>
        private Vec2i16 mStartBuildingGridPos;
        /// <summary>
        /// Last target cell that was sent to the simulation. Moves are only issued when a new
        /// target differs from it, and OnTouchUp snaps the visual to it.
        /// </summary>
        private Vec2i16 mTargetBuildingGridPos;
        /// <summary>
        /// Set once a drag begins and only cleared by the next OnTouchDown. OnTouchUp reads it to
        /// choose between a drop and a click.
        /// </summary>
        private bool _dragging = false;
        /// <summary>
        /// Only set when a drag actually changes the target cell. Without it, OnTouchUp does not
        /// call ObjectDropped for a single object.
        /// </summary>
        private bool mMoved;

        // drag distance in inches
        private const float _touchDragDistanceInches = 0.2f;
        /// <summary>
        /// Pixel threshold that OnTouchMove recomputes from the screen dpi. For example, at 320 dpi
        /// the 0.2 inch limit gives 64 pixels. It is zero when the touch is on the selected object,
        /// so any movement starts a drag.
        /// </summary>
        private float _touchDragDistance;

        /// <summary>
        /// Axis that an extending-wall drag is locked to. Cell colours are cleared only when this
        /// flips.
        /// </summary>
        private bool mWallHorizontal = false;
        /// <summary>
        /// Set on the first group wall move so that the first grid refresh covers the whole map
        /// range. SelectSingleWall and ClearWallSelection reset it.
        /// </summary>
        private bool mWallMoving = false;
        /// <summary>
        /// Cached result of GetSelectMoreWallDirections. It is only recomputed while exactly one
        /// wall is selected, so later extensions of a larger selection keep the same axis.
        /// </summary>
        private bool mWallSelectHorizontal = false;
        #endregion

        #region Private functions
        /// <summary>
        /// Casts the input position through the active camera against the ground plane collider
        /// only, up to 1000 units, so buildings cannot block it. The hit point is then converted to
        /// a grid cell. On a miss, hit keeps its default value and its zero point is converted.
        /// </summary>
        private Vec2i16 InputToGridPos(Vector3 pos)
        {
            Collider groundCollider = BuildModeUX.TerrainVisual.GroundPlane.GetComponent<Collider>();
            RaycastHit hit;
            Ray ray = BuildModeUX.TerrainVisual.ActiveCamera.ViewportPointToRay(UIHelpers.InputPositionToViewportPoint(pos));
            groundCollider.Raycast(ray, out hit, 1000f);

            Vec2i16 ret;
            BuildModeUX.TerrainVisual.WorldToGridPosition(hit.point, out ret);

            return ret;
        }

        /// <summary>
        /// Returns true if wall rotating is allowed (walls selected and rotation legal)
        /// </summary>
        /// <returns></returns>
        public bool CanRotateWalls()
        {
            // Needs at least two selected walls. It builds their sim IDs and asks a
            // RotateWallCommand whether its requirements hold in the builder sim, without running
            // the command.
            if (mWallSegments != null && mWallSegments.Count > 1)
            {
                List<int> pieces = new List<int>();
                foreach (var kvp in mWallSegments)
                {
                    pieces.Add(kvp.Key.SimID);
                }

                RotateWallCommand command = new RotateWallCommand(pieces, RTSBuilderSim.EditorMode);

                return command.RequirementsMet(BuildModeUX.mBuilderSim);
            }

            return false;
        }

        public List<RTSBuilderObjectUX> GetSelectedWallList()
        {
            /// Empty wall list, empty list means the player doesn't want a wall cost highlight
            if (mWallSegments.Count == 0)
            {
                // Callers get null rather than an empty list when nothing is selected, so they
                // must check for null.
                return null;
            }

            List<RTSBuilderObjectUX> pieces = new List<RTSBuilderObjectUX>();
            foreach (var kvp in mWallSegments)
            {
                pieces.Add(kvp.Key);
            }

            return pieces;
        }

        /// <summary>
        /// Actually rotates the selected wall segments
        /// </summary>
        /// <returns></returns>
        public bool RotateWalls()
        {
            // The same check gates the real rotation. With one wall selected, or with requirements
            // unmet, it returns false and nothing changes.
            if(!CanRotateWalls())
            {
                return false;
            }

            List<int> pieces = new List<int>();
            foreach (var kvp in mWallSegments)
            {
                pieces.Add(kvp.Key.SimID);
            }

            // BuildModeUX performs the rotation in the simulation. Only the visuals and the
            // offsets below need updating on success.
            bool success = BuildModeUX.WallRotate(pieces);

            if (success)
            {
                // Rotation successful. The simulation has rotated the selected walls
                // and rebuilt grid data structures and horizontal wall segments while
                // it does not do the same to selected wall locations in grid space.

                // Change our active collection of selected walls to a temporary new
                // collection
                Dictionary<RTSBuilderObjectUX, Vec2i16> oldWallSegments = new Dictionary<RTSBuilderObjectUX, Vec2i16>(mWallSegments);
                
                // Update visual position of each old wall piece to its new position
                foreach(var kvp in oldWallSegments)
                {
                    // Each wall's visual and UI grid position are pulled from its new simulation
                    // position.
                    RTSBuilderObjectUX wall = kvp.Key;

                    // Updates visual wall pieces
                    wall.SetToSimPosition();

                    // Updates wall's grid position in UI world
                    wall.UpdateGridPosition(true);
                }

                // Update extension pieces
                BuildModeUX.UpdateWallPieces();

                // Update wall visuals
                BuildModeUX.TerrainVisual.Grid.HighlightWalls(mWallSegments, false);
                BuildModeUX.TerrainVisual.Grid.UpdateCellStates();

                // Out starting position is the position of the first wall we lift
                Vec2i16 start = BuildModeUX.mSelectedObject.SimObject.Position.ToVec2i16();
                // The reference becomes the selected object's simulation position, without the
                // half-footprint that OnTouchDown adds.
                mStartBuildingGridPos = start;

                // Reset active wall collection
                foreach (var kvp in oldWallSegments)
                {                    
                    RTSBuilderObjectUX wall = kvp.Key;
                    Vec2i16 wallPos = wall.SimObject.Position.ToVec2i16();
                    // Offsets are re-based on the new reference so a following drag places each
                    // wall at target plus offset. For example, with start (10,4) and a wall at
                    // (12,4), the offset is (2,0). The loop walks the copy while the values in
                    // mWallSegments are replaced.
                    mWallSegments[wall] = wallPos - start;
                }

                // Flags the road patches to be rebuilt after the walls have moved.
                BuildModeUX.RoadPatchDirty = true;
            }

            return success;
        }

        /// <summary>
        /// This helper function returns a horizontal or vertical pair of Vec2i16 directions based on which
        /// directions has more walls in it. If there are two walls and only one of the two valid wall directions
        /// has a wall, it prefers horizontal.
        /// </summary>
        /// <returns></returns>
        Vec2i16[] GetSelectMoreWallDirections()
        {
            // We want to prefer horizontal to vertical
            Vec2i16 foot = BuildModeUX.mSelectedObject.ProtoBuilding.Footprint;
            // Steps of one whole footprint in each direction (n left, p right, d down, u up), so
            // each step lands on the next cell a same-size wall could occupy. For example,
            // footprint (2,1) gives n (-2,0), p (2,0), d (0,-1) and u (0,1).
            Vec2i16 n = new Vec2i16((short)-foot.x, (short)0);
            Vec2i16 p = new Vec2i16(foot.x, (short)0);
            Vec2i16 d = new Vec2i16((short)0, (short)-foot.y);
            Vec2i16 u = new Vec2i16((short)0, foot.y);

            short horiz = 0;
            short vert = 0;

            // With up or down direction, preferring horizontal over vertical
            if(mWallSegments.Count == 1)
            {
                // With one wall selected, each of the four directions is walked step by step from
                // the selected object. The walk counts consecutive walls of the same proto that
                // have a UX object. It stops at a cell that does not hold exactly one object, at a
                // different object, or at a wall with no UX object.
                Vec2i16[] virtDirs = new Vec2i16[]{ n, p, d, u };
                Vec2i16 refPos;
                var selObj = BuildModeUX.mSelectedObject;
                selObj.GetGridPosition(out refPos);

                foreach (Vec2i16 dir in virtDirs)
                {
                    bool done = false;
                    Vec2i16 checkPos;
                    selObj.GetGridPosition(out checkPos);
                    while (!done)
                    {
                        checkPos = checkPos + dir;
                        var objs = BuildModeUX.mBuilderSim.Grid.GetObjectInCellsFromFootprint(checkPos.x, checkPos.y, selObj.ProtoBuilding.Footprint.ToFVector2());

                        if (objs.Count == 1)
                        {
                            RTSSimObject one = objs[0];
                            if (one.IsWall && one.ProtoBuilding == selObj.ProtoBuilding)
                            {
                                // Found a building!
                                RTSBuilderObjectUX take = BuildModeUX.GetBuildingByInstanceID(one.InstanceID);

                                if (take != null)
                                {
                                    if (dir == n || dir == p)
                                    {
                                        ++horiz;
                                    }
                                    else
                                    {
                                        ++vert;
                                    }
                                }
                                else
                                {
                                    done = true;
                                }
                            }
                            else
                            {
                                done = true;
                            }
                        }
                        else
                        {
                            done = true;
                        }
                    }
                }

                // When vertical neighbours outnumber horizontal ones, the flag becomes true and
                // the vertical pair {d, u} is returned below. For example, horiz 1 and vert 3
                // gives true, while a tie such as 0 and 0 keeps the horizontal pair {n, p}.
                mWallSelectHorizontal = vert > horiz;
            }

            // With several walls selected, the flag cached by the last single-wall pass decides
            // the axis.
            if (mWallSelectHorizontal)
            {
                return new Vec2i16[] {d, u};
            }
            else
            {
                return new Vec2i16[] {n, p};
            }
        }

        /// <summary>
        /// Returns true if there are any walls that can be selected via shift-clicking
        /// </summary>
        /// <returns></returns>
        public bool CanSelectMoreWalls()
        {
            // Nothing to select if nothing is selected
            if (BuildModeUX.mSelectedObject == null)
            {
                return false;
            }

            Vec2i16 refPos;
            BuildModeUX.mSelectedObject.GetGridPosition(out refPos);

            // We want to prefer horizontal to vertical
            var virtualDirections = GetSelectMoreWallDirections();

            // Checks one footprint step from each selected wall along the chosen axis. It returns
            // true as soon as one of those cells holds exactly one wall of the same proto that has
            // a UX object and is not yet selected. This is the same test SelectMoreWalls uses to
            // add walls.
            foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in mWallSegments)
            {
                RTSBuilderObjectUX currentWall = kvp.Key;

                foreach (Vec2i16 dir in virtualDirections)
                {
                    Vec2i16 checkPos;
                    currentWall.GetGridPosition(out checkPos);
                    checkPos = checkPos + dir;

                    var objs = BuildModeUX.mBuilderSim.Grid.GetObjectInCellsFromFootprint(checkPos.x, checkPos.y, currentWall.ProtoBuilding.Footprint.ToFVector2());

                    if (objs.Count == 1)
                    {
                        RTSSimObject one = objs[0];
                        if (one.IsWall && one.ProtoBuilding == currentWall.ProtoBuilding)
                        {
                            // Found a building!
                            RTSBuilderObjectUX take = BuildModeUX.GetBuildingByInstanceID(one.InstanceID);
                            if (take != null && !mWallSegments.ContainsKey(take))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Selects all the things in the line between the current building and the next
        /// wall on left, right, up and down.
        /// </summary>
        public void SelectMoreWalls()
        {
            // Nothing to select if nothing is selected
            if (BuildModeUX.mSelectedObject == null)
            {
                return;
            }

            Vec2i16 refPos;
            BuildModeUX.mSelectedObject.GetGridPosition(out refPos);

            // New walls are collected here and merged only after the loop, because mWallSegments
            // is being enumerated.
            Dictionary<RTSBuilderObjectUX, Vec2i16> extension = new Dictionary<RTSBuilderObjectUX, Vec2i16>();

            // We want to prefer horizontal to vertical
            var virtualDirections = GetSelectMoreWallDirections();

            
            // Iterate over currently selected walls
            foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in mWallSegments)
            {
                RTSBuilderObjectUX currentWall = kvp.Key;

                foreach (Vec2i16 dir in virtualDirections)
                {
                    Vec2i16 checkPos;
                    currentWall.GetGridPosition(out checkPos);
                    checkPos = checkPos + dir;

                    var objs = BuildModeUX.mBuilderSim.Grid.GetObjectInCellsFromFootprint(checkPos.x, checkPos.y, currentWall.ProtoBuilding.Footprint.ToFVector2());

                    if (objs.Count == 1)
                    {
                        RTSSimObject one = objs[0];
                        if (one.IsWall && one.ProtoBuilding == currentWall.ProtoBuilding)
                        {
                            // Found a building!
                            RTSBuilderObjectUX take = BuildModeUX.GetBuildingByInstanceID(one.InstanceID);
                            if (take != null && !mWallSegments.ContainsKey(take))
                            {
                                // Offset is relative to the selected object's cell refPos, the
                                // reference every other offset uses. For example, refPos (10,4)
                                // and a wall found at (12,4) store (2,0). Each call reaches only
                                // one step past the current selection, so repeated calls grow the
                                // line.
                                extension.Add(take, checkPos - refPos);
                                take.Moving = true;
                                if (take.Visual != null) take.Visual.OnObjectSelected();
                            }
                        }
                    }
                }
            }

            foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in extension)
            {
                mWallSegments[kvp.Key] = kvp.Value;
            }

            // Highlights the grown selection, notifies the build mode and refreshes every cell
            // state.
            BuildModeUX.TerrainVisual.Grid.HighlightWalls(mWallSegments, true);
            BuildModeUX.OnSelectMoreWalls();
            BuildModeUX.TerrainVisual.Grid.UpdateCellStates();
        }

        /// <summary>
        /// Clears selected walls and sets the provided wall as the single selected wall
        /// </summary>
        /// <param name="wall"></param>
        public void SelectSingleWall(RTSBuilderObjectUX wall)
        {
            // De-select old walls
            foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in mWallSegments)
            {
                RTSBuilderObjectUX curWall = kvp.Key;
                if (curWall.Visual != null) curWall.Visual.OnObjectDeselected();
            }

            // The given wall becomes the reference with a zero offset. Its visual is not marked
            // selected here.
            mWallSegments.Clear();
            mWallSegments.Add(wall, Vec2i16.Zero);
            mWallMoving = false;
        }

        /// <summary>
        /// Clears all highlighted walls and empties the selection
        /// </summary>
        public void ClearWallSelection()
        {
            foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in mWallSegments)
            {
                RTSBuilderObjectUX wall = kvp.Key;
                if (wall.Visual != null) wall.Visual.OnObjectDeselected();
            }

            // Unlike SelectSingleWall, this also removes the grid highlight.
            BuildModeUX.TerrainVisual.Grid.UnhighlightWalls();
            mWallSegments.Clear();
            mWallMoving = false;
        }
        #endregion

        #region Public functions

        public override void OnTouchDown(Vector3 position)
        {
            // Resets all per-touch state before raycasting, so nothing from the previous touch
            // carries over.
            base.OnTouchDown(position);
            UIManager.Instance.HideTooltips();

            mCurrentTouchObject = null;
            mCurrentTouchAmbientObject = null;
            _dragging = false;
            CanClick = true;
            mMoved = false;
            RaycastHit[] hits = Physics.RaycastAll(BuildModeUX.TerrainVisual.ActiveCamera.ViewportPointToRay(UIHelpers.InputPositionToViewportPoint(position)));
            if (hits == null)
                return;

            // Physics.RaycastAll gives hits in no set order, so they are sorted nearest first.
            // This makes the first builder object found the one in front.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            GameObject terrain = BuildModeUX.TerrainVisual.GroundPlane;
            mCurrentGroundHit = new RaycastHit();
            mCurrentTouchStartPos = position;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null)
                    continue;

                RTSBaseObjectVisual visual = hit.collider.gameObject.GetComponent <RTSBaseObjectVisual>();
                // Only the first builder object hit is taken. If it is marked Moving while
                // something is selected, the touch is redirected to the selected object so the
                // group is dragged through its reference.
                if (mCurrentTouchObject == null && visual != null && visual.UXObject is RTSBuilderObjectUX)
                {
                    mCurrentTouchObject = visual.UXObject as RTSBuilderObjectUX;

                    if (BuildModeUX.mSelectedObject != null && mCurrentTouchObject != null)
                    { 
                        if (mCurrentTouchObject.Moving)
                            mCurrentTouchObject = BuildModeUX.mSelectedObject;
                    }
                       
                    mCurrentTouchStartPos = position;
                    mCurrentTouchObject.GetGridPosition(out mStartBuildingGridPos);

                    // Half the footprint, in whole cells, is added so the start refers to the
                    // footprint centre. For example, cell (10,4) with footprint (3,3) gives
                    // (11,5).
                    mStartBuildingGridPos = mStartBuildingGridPos + (mCurrentTouchObject.ProtoBuilding.Footprint / 2);
                    
                    mTargetBuildingGridPos = mStartBuildingGridPos;
                }
                else if (hit.collider.gameObject.name.Equals("BuildingArrow(Clone)"))
                {
                    visual = hit.collider.gameObject.GetComponentInParent<RTSBaseObjectVisual>();
                    mCurrentTouchObject = visual.UXObject as RTSBuilderObjectUX;
                    mCurrentTouchStartPos = position;
                    mCurrentTouchObject.GetGridPosition(out mStartBuildingGridPos);

                    mStartBuildingGridPos = mStartBuildingGridPos + (mCurrentTouchObject.ProtoBuilding.Footprint / 2);

                    mTargetBuildingGridPos = mStartBuildingGridPos;
                    break;
                }
                else if (hit.collider.gameObject == terrain)
                {
                    // The ground hit is kept for a possible ground click in OnTouchUp.
                    mCurrentGroundHit = hit;
                }
            }
            if (BuildModeUX != null && BuildModeUX.TerrainVisual != null && mCurrentTouchObject != null)
                mStartTouchGridPos = InputToGridPos(position);
            if (mCurrentTouchObject != null && BuildModeUX.mSelectedObject != null)
            {
                // When the touch lands on the selected object or on a moving group, the drag
                // starts at once and scrolling is blocked. This does not happen for an object that
                // cannot be moved outside the editor modes. An unselected object has to pass the
                // OnTouchMove threshold first.
                if (mCurrentTouchObject == BuildModeUX.mSelectedObject || mCurrentTouchObject.Moving)
                {
                    if (mCurrentTouchObject != null && mCurrentTouchObject.SimObject != null && !BuildModeUX.EditorMode && !RTSBuilderSim.EditorMode && !((RTSBuilderObject)mCurrentTouchObject.SimObject).IsMovable)
                    {

                    }
                    else
                    {
                        CanClick = false;
                        _dragging = true;
                        BuildModeUX.TerrainVisual.ActiveCameraControl.PreventScroll();
                        UnityEngine.Object.FindObjectOfType<EventSystem>().pixelDragThreshold = 1; //HACK: otherwise neo islands and zodiac dialog can't scroll
                    }
                }
            }
        }

        public override void OnTouchUp(Vector3 position)
        {
            base.OnTouchUp(position);
            UIManager.Instance.HideTooltips();

            // A drop is only committed outside cutscenes, after a drag, for an object that has a
            // visual.
            if (!BuildModeUX.TerrainVisual.ActiveCameraControl.CutsceneHappening && _dragging && mCurrentTouchObject != null && mCurrentTouchObject.Visual != null)
            {
                // While a WorldMapDialog is open, the method returns here, before the touch object
                // and the drag threshold are reset below.
                if (UIManager.Instance.IsDialogOnStack<WorldMapDialog>()) return;

                // Fix position
                Vector3 fixedPos = BuildModeUX.TerrainVisual.GridToWorldPosition(mTargetBuildingGridPos.x, mTargetBuildingGridPos.y);
                // An odd footprint width shifts the snapped position by half a square on both x
                // and z, centring the visual. For example, width 3 gives 3 & 1 = 1.
                if(mCurrentTouchObject.ProtoUnit != null && (mCurrentTouchObject.ProtoUnit.Footprint.x & 1) > 0)
                {
                    fixedPos += new Vector3(0.5f*BuildModeUX.TerrainVisual.Grid.SquareSize.x, 0, 0.5f*BuildModeUX.TerrainVisual.Grid.SquareSize.y);
                }

                mCurrentTouchObject.Visual.transform.position = fixedPos;
                // A single object is only dropped when the target cell really changed during the
                // drag.
                if (mWallSegments.Count == 0)
                {
                    if (mMoved)
                    {
                        BuildModeUX.ObjectDropped(mCurrentTouchObject);
                    }
                }
                else
                {
                    List<int> pieces = new List<int>();
                    foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in mWallSegments)
                    {
                        pieces.Add(kvp.Key.SimID);
                    }

                    Vec2i16 start;
                    // The start is the reference wall's current simulation position plus half its
                    // footprint, the same centre convention as the target. For example, sim (10,4)
                    // with footprint (1,1) gives start (10,4); target (13,4) then sends a delta of
                    // (3,0).
                    if (mCurrentTouchObject.SimObject != null)
                    {
                        start = mCurrentTouchObject.SimObject.Position.ToVec2i16() + (mCurrentTouchObject.ProtoBuilding.Footprint / 2);
                    }
                    else
                    {
                        start = mStartBuildingGridPos;
                    }
                        
                    BuildModeUX.WallDropped(pieces, mTargetBuildingGridPos - start);

                    foreach (RTSCitizenUX citizen in BuildModeUX.mCitizens)
                    {
                        citizen.OnBuildingDropped(null);
                    }

                    BFAudioManager.PlaySound("ui_building_place");
                }
            }
            else if (!BuildModeUX.TerrainVisual.ActiveCameraControl.CutsceneHappening && BuildModeUX.TerrainVisual.ActiveCameraControl.CanClick)
            {
                // The object click is skipped while walls are being edited. A ground click needs
                // that no object was touched and that the touch never became a drag.
                if (mCurrentTouchObject != null && !BuildModeUX.EditWalls &&
                    CanClick)
                {
                    BuildModeUX.ObjectClicked(mCurrentTouchObject);
                }
                else if (mCurrentGroundHit.collider != null && mCurrentTouchAmbientObject == null && CanClick)
                {
                    BuildModeUX.GroundClicked(mCurrentGroundHit.point);
                }
            }

            mCurrentTouchObject = null;
            float fMaxDragDistInches = 0.1f;
            // Restores the EventSystem drag threshold, which touch down set to 1 pixel, to 0.1
            // inch in pixels. For example, 320 dpi gives 32.
            float fMaxDragDistPixels = (int)(Screen.dpi * fMaxDragDistInches);
            UnityEngine.Object.FindObjectOfType<EventSystem>().pixelDragThreshold = (int)fMaxDragDistPixels;
        }

        public override void OnTouchMove(Vector3 position)
        {
            _touchDragDistance = (int)(Screen.dpi * _touchDragDistanceInches);

            if (mCurrentTouchObject == BuildModeUX.mSelectedObject)
            {
                _touchDragDistance = 0;
            }
            
            base.OnTouchMove(position);
            bool panning = BuildModeUX.TerrainVisual.ActiveCameraControl.IsPanning;

            // A drag begins once the finger has moved at least the threshold from the start and
            // the camera is not panning. An object that cannot be moved only loses its click.
            // Below the threshold, the touch stays clickable.
            if (!panning && !_dragging && Math.Abs(Vector3.Distance(position, mCurrentTouchStartPos)) >= _touchDragDistance)
            {
                if (mCurrentTouchObject != null && mCurrentTouchObject.SimObject != null && !BuildModeUX.EditorMode && !RTSBuilderSim.EditorMode && !((RTSBuilderObject)mCurrentTouchObject.SimObject).IsMovable)
                {
                    CanClick = false;
                }
                else
                {
                    CanClick = false;
                    _dragging = true;                  
                }
            }
            else if (!panning && !_dragging)
            {
                CanClick = true;
            }

            if (_dragging)
            {
                // Only the selected object follows the finger. Dragging anything else just
                // suppresses the click.
                if (mCurrentTouchObject != null &&
                    BuildModeUX.mSelectedObject == mCurrentTouchObject)
                {
                    if (!BuildModeUX.TerrainVisual.ActiveCameraControl.CutsceneHappening)
                    {
                        // Target is the building's start plus the finger's cell delta. For
                        // example, start (11,5), with the touch starting at cell (20,8) and now at
                        // (22,8), gives target (13,5).
                        Vec2i16 targetPos = mStartBuildingGridPos + (InputToGridPos(position) - mStartTouchGridPos);

                        // If this is a wall, mutate targetPos to lock the wall into exactly
                        // one direction.
                        if (mCurrentTouchObject.ProtoUnit.Tags[EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitTag.Wall] && BuildModeUX != null)
                        {
                            ConfirmCancel c = BuildModeUX.BuilderOverlay.GetComponentInChildren<ConfirmCancel>();
                            if (c != null && c.IsExtendingWall())
                            {
                                // Half the footprint is added to the first wall's location so the
                                // lock line passes through footprint centres, like targetPos.
                                Vec2i16 offset = (mCurrentTouchObject.ProtoBuilding.Footprint.ToFVector2() * FixedPointNumber.OneHalf).ToVec2i16();

                                Vec2i16 refp = c.GetFirstWallLocation() + offset;
                                
                                // We're dragging a wall! Block us into a line.
                                int diffX = Math.Abs(targetPos.x - refp.x);
                                int diffY = Math.Abs(targetPos.y - refp.y);

                                // Prefer horizontal to vertical for walls
                                if (diffX > diffY)
                                {
                                    targetPos.y = refp.y;

                                    if (!mWallHorizontal)
                                    {
                                        // Colours are cleared and states refreshed only when the
                                        // lock axis flips, not on every move.
                                        BuildModeUX.TerrainVisual.Grid.ClearCellColors();
                                        BuildModeUX.TerrainVisual.Grid.UpdateCellStates();
                                        mWallHorizontal = true;
                                    }
                                }
                                else
                                {
                                    targetPos.x = refp.x;

                                    if(mWallHorizontal)
                                    {
                                        BuildModeUX.TerrainVisual.Grid.ClearCellColors();
                                        BuildModeUX.TerrainVisual.Grid.UpdateCellStates();
                                        mWallHorizontal = false;
                                    }
                                }
                            }
                        }

                        // Reacts only to a new target cell, and only while the quest manager
                        // allows buildings to move.
                        if (targetPos != mTargetBuildingGridPos && !BuildModeUX.mBuilderSim.QuestManager.DisableBuildingMovement)
                        {
                            // Starts as an inverted box at the short range limits so
                            // GetWallExtents can widen it to the current walls.
                            Vec2i16 min = new Vec2i16(32767, 32767);
                            Vec2i16 max = new Vec2i16(-32768, -32768);
                            BuildModeUX.TerrainVisual.Grid.GetWallExtents(ref min, ref max);

                            BuildModeUX.TerrainVisual.ActiveCameraControl.PreventScroll();

                            mMoved = true;
                            if (mWallSegments.Count == 0)
                            {
                                if (mCurrentTouchObject != null)
                                {
                                    mCurrentTouchObject.Moving = true;
                                    BuildModeUX.ObjectMoved(mCurrentTouchObject, targetPos);
                                }
                            }
                            else
                            {
                                // We moved out of the bounding box of the initial position of the walls.
                                // Do a full update by directly modifying takenCellStates and handling
                                // the wall movement at the end explicitly.
                                if (!mWallMoving)
                                {
                                    // On the first group move, the refresh box covers the whole
                                    // map's cell range once.
                                    mWallMoving = true;
                                    min = BuildModeUX.ProtoMap.MinCellCoords;
                                    max = BuildModeUX.ProtoMap.MaxCellCoords;
                                }

                                // Every wall in the group is flagged Moving before any is
                                // repositioned, so each WallSegmentMoved call already sees the
                                // whole group as moving.
                                foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in mWallSegments)
                                {
                                    (kvp.Key).Moving = true;
                                }

                                foreach (KeyValuePair<RTSBuilderObjectUX, Vec2i16> kvp in mWallSegments)
                                {
                                    BuildModeUX.WallSegmentMoved(kvp.Key, targetPos + kvp.Value);
                                }
                            }

                            // Found the necessary area to update for the now-moving
                            // object
                            Vec2i16 diffMin = new Vec2i16(Math.Min(mTargetBuildingGridPos.x, targetPos.x), Math.Min(mTargetBuildingGridPos.y, targetPos.y));
                            Vec2i16 diffMax = new Vec2i16(Math.Max(mTargetBuildingGridPos.x, targetPos.x), Math.Max(mTargetBuildingGridPos.y, targetPos.y));

                            // Updated only after the box above has read the old target.
                            mTargetBuildingGridPos = targetPos;

                            // Padding of the footprint plus one cell on each side, so (3,3) gives
                            // (4,4).
                            Vec2i16 footprint = mCurrentTouchObject.Footprint + Vec2i16.One;
                            diffMin.Sub(footprint);
                            diffMax.Add(footprint);

                            // A group merges the padded box into the wall extents, or the whole
                            // map on its first move, and re-highlights the walls. A single object
                            // refreshes only the padded box.
                            if (mWallSegments.Count != 0)
                            {
                                if (min.x > diffMin.x) min.x = diffMin.x;
                                if (min.y > diffMin.y) min.y = diffMin.y;
                                if (max.x < diffMax.x) max.x = diffMax.x;
                                if (max.y < diffMax.y) max.y = diffMax.y;
                                BuildModeUX.TerrainVisual.Grid.HighlightWalls(mWallSegments, false);
                                BuildModeUX.TerrainVisual.Grid.UpdateCellStates(min, max);
                            }
                            else
                            {
                                BuildModeUX.TerrainVisual.Grid.UpdateCellStates(diffMin, diffMax);
                            }
                        }
                    }
                }
            }
        }

        #endregion

    }
}
