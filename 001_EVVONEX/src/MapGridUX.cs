/*
 * Draws a per-cell colored overlay for the map grid, and works out where a building or a set of
 * walls being moved may be placed. Callers change cell state through methods that only queue work:
 * regions to update or clear, a gutter-display flag, and per-cell color flags.
 * UpdatePendingCellChanges drains those queues in a fixed order: clears, then gutter cells, then
 * one bounding-box state update, then color application. Cell states live in mCells, and the
 * visible cell GameObjects in GridCells are created only when a cell needs a non-transparent
 * color. Setup must run before anything that reads ProtoMap, and Start must run before any visible
 * color is applied.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EVVONEX;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using EVVONEX.Util;


public class MapGridUX : MonoBehaviour
{
	/// <summary>
	/// World size of one grid cell along the grid's two axes; it scales both the cell GameObject
	/// positions and the positions stored in mCells.
	/// </summary>
	public Vector2 SquareSize;

    public Vector3 GridOffset;

    /// <summary>
    /// Created in Start and reused for every cell; UpdateCellColor sets its tint, then hands it to
    /// each visible cell's renderer.
    /// </summary>
    private MaterialPropertyBlock mCellPropertyBlock;

	// Various colors the grid squares can show

	[Space(10)]
	public Color SquareDefaultColor = Color.white;

	[Tooltip("Color used to signal that a the square has been disabled by the designer")]
	public Color SquareIsDisabledColor = Color.gray;

	[Tooltip("Color used to signal that something is preventing anything from being placed in the underlying square(s)")]
	public Color SquareIsObstructedColor = Color.clear;
	
	[Tooltip("Color used to signal that a building can be placed in the underlying square(s)")]
	public Color SquareIsPlacementValidColor = Color.green;
	
	[Tooltip("Color used to signal that a building can't be placed in the underlying square(s)")]
	public Color SquareIsPlacementInvalidColor = Color.red;

	[Tooltip("Color used to signal that a unit can be deployed in the underlying square(s)")]
	public Color SquareIsLandingColor = new Color32( 210, 180, 140, 255 );

	[Tooltip("Color used to signal that the underlying square(s) are part of the grid designer's selected area")]
	public Color SquareIsSelectedAreaColor = Color.blue;

	/// <summary>
	/// Holds one slot per map cell, indexed by grid index; Setup reallocates it at the map's cell
	/// count. Slots stay null until a cell first needs a visible color.
	/// </summary>
	public GameObject[] GridCells;

    public GameObject GridCellPrefab;

	public GameObject CellsGO;

	/// <summary>
	/// Off maps to a transparent color, which hides the cell. Custom marks a cell whose color was
	/// overridden, and TryChangeState refuses to leave that state.
	/// </summary>
	private enum GridCellState
	{
		Off,
		Available,
		Disabled,
		Obstructed,
		SelectedArea,
		PlacementValid,
		PlacementInvalid,
		Landing,
		Custom
	}

	/// <summary>
	/// Callbacks receive state preset to Off and overwrite it only when they decide otherwise, so a
	/// callback that leaves it alone turns the cell off.
	/// </summary>
	private delegate void GetCellStateFunc( Vec2i16 cellPos, int cellIndex, ref GridCellState state );


	// Grouping up data for an individual cell
	//
	private struct GridCellData
	{
		public Vector3 Position;
		public GridCellState State;
		public Color CustomColor;

		public GridCellData( Vector3 worldPosition )
		{
			Position = worldPosition;
			State = GridCellState.Off;
			CustomColor = new Color();
		}

		public bool UsesCustomRendering { get { return State == GridCellState.Custom; } }

		public void ClearCustomRendering()
		{
			State = GridCellState.Off;
		}

		/// <summary>
		/// Returns true only when the state really changed, so callers queue a recolor just for
		/// changed cells. A Custom cell keeps its override until ClearCustomRendering is called.
		/// </summary>
		public bool TryChangeState( GridCellState state )
		{
			if ( ( UsesCustomRendering ) || ( State == state ) )
			{
				return false;
			}

			State = state;
			return true;
		}

		/// <summary>
		/// Bypasses TryChangeState, so an override always wins. Later state updates leave this cell
		/// alone until its custom rendering is cleared.
		/// </summary>
		public void OverrideColor( Color overrideColor )
		{
			State = GridCellState.Custom;
			CustomColor = overrideColor;
		}

		public override String ToString()
		{
			return State + " " + Position;
		}
	}

	private RTSBaseModeUX mBaseModeUX;
	private RTSBuildModeUX mBuildModeUX;
	private RTSBattleModeUX mBattleModeUX;

	private struct _BuildingExtentData
	{
		public Vec2i16 pos;
		public Vec2i16 extents;
		public int simID;
	}



	/// <summary>
	/// Logical state of every map cell, indexed like GridCells; SetupCellData rebuilds it.
	/// </summary>
	private GridCellData[] mCells;

    /// <summary>
    /// The building representative that is being shown for placement
    /// </summary>
    public RTSBuilderObjectUX mMovingBuilding;
    /// <summary>
    /// Read only by IsMovingBuildingInPlaceableLocation, where it vetoes placement even when every
    /// footprint cell is placeable.
    /// </summary>
    public bool mMovingBuildingIsObstructed;
    public List<RTSBuilderObjectUX> mMovingWall = new List<RTSBuilderObjectUX>();

    /// <summary>
    /// Bit per cell, set where the moving building may sit. SetupMovingBuildingPlaceableCells
    /// rebuilds it, and IsCellRangeCompatibleWithMovingBuilding tests footprints against it.
    /// </summary>
    private BitSet mMovingBuildingPlaceableCells;
    /// <summary>
    /// Bit per cell marking the ring around placeable runs and movable-building footprints;
    /// ApplyShowGutterCells draws these cells in the landing color.
    /// </summary>
    private BitSet mPlacementBorderCells;

	private MapGridDisplayMode mDisplayMode;
	public MapGridDisplayMode DisplayMode
	{
		get
		{
			return mDisplayMode;
		}
		// Assigning the same mode is a no-op; a real change queues a full-map state update.
		set
		{
			if ( ( value != mDisplayMode ) )
			{
				mDisplayMode = value;
				UpdateCellStates();
			}
		}
	}

	public ProtoMap ProtoMap
	{
		get
		{
			return mBaseModeUX.ProtoMap;
		}
	}

	public bool Active { get; private set; }

	/// <summary>
	/// In Builder mode the plane shows only while a building or a wall is being moved. The battle,
	/// designer and debug modes show it unconditionally, and any other mode hides it.
	/// </summary>
	private bool PlaneIsActiveForDisplayMode
	{
		get
		{
			switch( DisplayMode )
			{
			case MapGridDisplayMode.Builder:
				return ( ( mMovingBuilding != null ) || ( mMovingWall.Count > 0 ) );

			case MapGridDisplayMode.BattleDeploy:
				return true;

			case MapGridDisplayMode.BattleAttack:
				return true;

			case MapGridDisplayMode.GridDesigner:
				return true;

			case MapGridDisplayMode.Debug:
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Returns the ratio of sim grid units to world units
	/// </summary>
	public float SimUnitsToWorldUnitsScale1D { get { return SquareSize.x; } }
	/// <summary>
	/// The 1D scale uses SquareSize.x only, so it agrees with the 2D and 3D scales only when
	/// SquareSize.x equals SquareSize.y.
	/// </summary>
	public Vector2 SimUnitsToWorldUnitsScale2D { get { return SquareSize; } }
	public Vector3 SimUnitsToWorldUnitsScale3D { get { return SquareSize.ToVector3_XZ(); } }

	// Buffers of pending changes, so at the end of the frame we know that we've got all the changes lumped together
	// and we can update visuals and the underlying values all at once
	private BitSet mPendingCellUpdateColors = new BitSet(); //!< Need to flip a cell to this color

	/// <summary>
	/// Inclusive min/max corners of a box of grid coordinates, queued for later processing.
	/// </summary>
	private struct PendingUpdateRegion
	{
		public Vec2i16 min;
		public Vec2i16 max;
	}

	/// <summary>
	/// Cleared regions are applied before the updated regions, so an update in the same batch
	/// overrides a clear.
	/// </summary>
	private List< PendingUpdateRegion > PendingClears = new List< PendingUpdateRegion >();
	private List< PendingUpdateRegion > PendingUpdates = new List< PendingUpdateRegion >();

	/// <summary>
	/// Set by ShowGutterCells and consumed once by UpdatePendingCellChanges.
	/// </summary>
	private bool PendingShowGutterCells;
	
	/// <summary>
	/// Flips a flag so that the planes properly show/hide at the end of the frame
	/// </summary>
	/// <param name="value">True value enables the grid</param>
	public void SetEditing( bool value )
	{
		if ( value )
		{
			// Flush out all of our existing updates immediately
			// If we're editing, then it means that we're toggling on the grid and it needs a full render
			// with no locations "frozen".
			// If we're not editing, it means that we're turning off the grid, so there's no reason to
			// update it at all, so the buffers will be guaranteed to not have anything in it, so we call
			// this to turn off the plane for this frame and disable the update
			UpdateCellStates();
		}

		// Whether the plane is active follows the display mode and moving-object state, not the
		// value argument.
		ActivatePlane( PlaneIsActiveForDisplayMode );
	}

	public bool IsValidGridPosition( Vec2i16 gridPos )
	{
		return ProtoMap.IsCellInGrid( gridPos );
	}

	/// <summary>
	/// Creates the GameObject lazily, so GridCells must already be sized by Setup.
	/// </summary>
	public GameObject GetOrCreateCellGameObject( int cellIndex )
	{
		var gridCell = GridCells[ cellIndex ];
		return gridCell ?? CreateCellGameObject( cellIndex );
	}

	/// <summary>
	/// Example: cell (2,3) with SquareSize (4,4) becomes (2.5,3.5) after the half-cell shift, then
	/// (10,14) after scaling. That 2D value is lifted with ToVector3_XZ and GridOffset is added to
	/// give the local position under CellsGO.
	/// </summary>
	private GameObject CreateCellGameObject( int cellIndex )
	{
		var gridCell = UnityEngine.Object.Instantiate( GridCellPrefab );

        Vec2i16 gridPos;
        ProtoMap.ConvertGridIndexToGridCoords(cellIndex, out gridPos);
        var floatCellPos = gridPos.ToVector2();

        // Push to corner so we're matching squares instead of centers.
        floatCellPos += new Vector2(0.5f, 0.5f);

        floatCellPos.Scale(SimUnitsToWorldUnitsScale2D);
        
		gridCell.transform.parent = CellsGO.transform;
        gridCell.transform.localPosition = floatCellPos.ToVector3_XZ() + GridOffset;

		GridCells[ cellIndex ] = gridCell;
		return gridCell;
	}

	public void CreateCellGameObjects()
	{
		for( var i = 0; i < GridCells.Length; i++ )
		{
            CreateCellGameObject( i );
		}
	}

	/// <summary>
	/// Available and any unlisted state fall through to the default color. In BattleAttack the
	/// default is transparent, so Available cells are hidden and only Disabled cells show there.
	/// </summary>
	private Color GetColorForCell( GridCellState state )
	{
        var color = ( DisplayMode == MapGridDisplayMode.BattleAttack ) ? Color.clear : SquareDefaultColor;

        switch ( state )
        {
        case GridCellState.Off:
            color = Color.clear;
            break;

        case GridCellState.Disabled:
            color = SquareIsDisabledColor;
            break;

        case GridCellState.Obstructed:
            color = SquareIsObstructedColor;
            break;

        case GridCellState.SelectedArea:
            color = SquareIsSelectedAreaColor;
            break;

        case GridCellState.PlacementValid:
            color = SquareIsPlacementValidColor;
            break;

        case GridCellState.PlacementInvalid:
            color = SquareIsPlacementInvalidColor;
            break;

        case GridCellState.Landing:
            color = SquareIsLandingColor;
            break;
        }

		return color;
	}

	/// <summary>
	/// Custom cells use their stored CustomColor; every other state is mapped through the state
	/// overload.
	/// </summary>
	private Color GetColorForCell( GridCellData data )
	{
		var color = data.CustomColor;

        if (data.State != GridCellState.Custom)
            color = GetColorForCell(data.State);

		return color;
	}

	private void ApplyUpdateCellColorFromData( int cellIndex )
	{
		UpdateCellColor( cellIndex, GetColorForCell( mCells[ cellIndex ] ) );
	}

	/// <summary>
	/// Only flags the cell; the color is applied when UpdatePendingCellChanges walks the set bits.
	/// </summary>
	private void UpdateCellColorFromData( int cellIndex )
	{
		mPendingCellUpdateColors[ cellIndex ] = true;
	}

	private void UpdateCellColorFromState( int cellIndex, GridCellState state )
	{
		UpdateCellColor( cellIndex, GetColorForCell( state ) );
	}

	/// <summary>
	/// A transparent color on a cell that has never been created returns early, so hidden cells
	/// never get a GameObject. A transparent color on an existing cell deactivates it instead of
	/// tinting it. A visible tint needs mCellPropertyBlock, which Start creates.
	/// </summary>
	private void UpdateCellColor( int cellIndex, Color color )
	{
		if ( ( GridCells[cellIndex] == null ) && ( color.a == 0.0f ) )
		{
			return;
		}

		var gridCell = GetOrCreateCellGameObject( cellIndex );
		
		if ( color.a == 0.0f )
		{
			gridCell.SetActive( false );
		}
		else
		{
            mCellPropertyBlock.SetColor("_TintColor", color);
            gridCell.SetActive(true);
			gridCell.GetComponent<Renderer>().SetPropertyBlock(mCellPropertyBlock);
		}
	}

	public void BuildLandingCellStates( ProtoId protoUnitIdFilter )
	{
	}

	public void BuildAbilityDeploymentCellStates( ProtoAbility ability )
	{
	}

	/// <summary>
	/// Rebuilds mCells, which resets every cell, custom overrides included, to Off. Each position
	/// is (GridOffset.x + x*SquareSize.x, GridOffset.y, GridOffset.z + y*SquareSize.y). Example:
	/// cell (2,3), SquareSize (4,4) and GridOffset (1,0.5,1) give (9,0.5,13).
	/// </summary>
	private void SetupCellData()
	{
		var map = ProtoMap;

        mCells = new GridCellData[ ProtoMap.CellCountTotal ];



        var orgin = Vector3.up * GridOffset.y;
        for ( Vec2i16 cellPos = new Vec2i16(0,0); cellPos.x < map.GridWidth; cellPos.x++)
            for ( cellPos.y = 0; cellPos.y < map.GridHeight; cellPos.y++ )
            {
                var gridPos = ( Vector3.right * ( GridOffset.x + ( cellPos.x * SquareSize.x ) ) ) + ( Vector3.forward * ( GridOffset.z + ( cellPos.y * SquareSize.y ) ) );
                var worldPos = gridPos + orgin;

                // Often we need the world position offset by half the cell, so store that out
                var worldPosCentered = worldPos;

                // The array index comes from ProtoMap's coordinate conversion, so the x-outer,
                // y-inner loop order has no effect on where the data lands.
                mCells[ map.ConvertGridCoordsToGridIndex( cellPos ) ] = new GridCellData( worldPosCentered );

            }
    }

	/// <summary>
	/// The display mode is chosen from the concrete UX type. A base UX that is neither build nor
	/// battle keeps the current mode. The field is assigned directly, so the property setter's
	/// queued update does not fire; the explicit UpdateCellStates call queues the full-map update
	/// instead.
	/// </summary>
	public void Setup( RTSBaseModeUX baseModeUX, Action callback )
	{
        mBaseModeUX = baseModeUX;

		mBuildModeUX = baseModeUX as RTSBuildModeUX;
		mBattleModeUX = baseModeUX as RTSBattleModeUX;

		if ( mBuildModeUX != null )
		{
			mDisplayMode = MapGridDisplayMode.Builder;
		}
		else if ( mBattleModeUX != null )
		{
			mDisplayMode = MapGridDisplayMode.BattleDeploy;
		}

		GridCells = new GameObject[ ProtoMap.CellCountTotal ];

		SetupCellData();
		UpdateCellStates();

		if ( callback != null )
		{
            callback();
		}
	}

	private void Destroy()
	{
	}

	/// <summary>
	/// Rebuild the cell visuals, this is used to enforce an update from the map editor / debug UI
	/// </summary>
	[Conditional("UNITY_EDITOR")]
	public void RebuildCellVisuals()
	{
		SetupCellData();
		UpdateCellStates();
	}

	/// <summary>
	/// Creating the property block here means any color application before Start has no block to
	/// tint with.
	/// </summary>
	private void Start()
	{
		if ( mCellPropertyBlock == null )
		{
			mCellPropertyBlock = new MaterialPropertyBlock();
		}

		ActivatePlane( PlaneIsActiveForDisplayMode );
	}


	/// <summary>
	/// Builds a list of placeable cells for the given building type
	/// If building is null, all cells will be considered placeable
	/// </summary>
	/// <param name="building">The building to use to generate placement cells. Will use all cells if null.</param>
	private void SetupMovingBuildingPlaceableCells( ProtoBuilding building, HashSet<int> exclusions = null )
	{
        //Place buildings with structure
        ProtoMap.SetupBuildingPlacementCells( building, ref mMovingBuildingPlaceableCells, null );

        if( building != null )
            ProtoMap.ConstrainBuildingPlacementCellsToBuildableZones(building, mMovingBuildingPlaceableCells);

        //Unplaceable buildings, expandable terrain start periphery gets updated everytime Place() is called.
        mMovingBuildingPlaceableCells.AndNot( mBaseModeUX.mSimulation.Grid.PathingCellObstructions );


        // expansionExclusions starts as the placeable cells minus fringe expansion cells. The
        // footprints of movable buildings are added below, and the two border passes scan this
        // set.
        var expansionExclusions = new BitSet(mMovingBuildingPlaceableCells);
        expansionExclusions.AndNot(mBaseModeUX.mSimulation.Grid.FringeExpansionCells);


        mPlacementBorderCells = new BitSet(mMovingBuildingPlaceableCells.Length, false, true);
        mPlacementBorderCells.Clear();

        // Pickup occupied cells to create an exclusion border
        foreach( var i in mBaseModeUX.mSimulation.InstanceTable )
        {
            if (i.Value.ProtoBuilding == null || !i.Value.ProtoBuilding.Movable)
                continue;

            var rtsBuilding = i.Value;

            foreach(var gridRef in ProtoMap.Cells(rtsBuilding.Position.ToVec2i16(), rtsBuilding.ProtoBuilding.Footprint, false)) 
            {
                mPlacementBorderCells[gridRef.Index] = true;
                expansionExclusions[gridRef.Index] = true;
            }
        }

        // The horizontal pass treats the grid index as row * GridWidth + column. The extra
        // increment at the top of each row skips column 0, which serves only as the starting
        // "outside" state.
        var index = 0;

        // Horizontal pass
        for ( var height = 0; height < ProtoMap.GridHeight; height++)
        {
            var havePassed = false;
            index++;
            for ( var width = 1; width < ProtoMap.GridWidth; width++, index++ )
			{
                var curPass = expansionExclusions[ index ];

				// On each in/out transition the outside neighbour becomes a border cell. Example:
				// row bits 0 0 1 1 0 mark column 1 on entering and column 4 on leaving.
				if ( havePassed != curPass )
				{
                    havePassed = curPass;

                    //border approach
					if ( curPass )
					{
                        mPlacementBorderCells[ index - 1 ] = true;
					}
					else
					{
                        mPlacementBorderCells[ index ] = true;
					}
				}
			}
		}

        // Vertical pass
        var heightProgress = 0;

        for (var width = 0; width < ProtoMap.GridWidth; width++)
		{
			var passed = false;

            // spotIndex starts at row 1 of the current column and steps one row at a time by
            // adding GridWidth.
            for (int spot = 1, spotIndex = heightProgress + ProtoMap.GridWidth; spot < ProtoMap.GridHeight; spot++, spotIndex += ProtoMap.GridWidth)
            {
                // Border cells found in the horizontal pass count as "inside" here too. That way
                // the vertical pass also rings the horizontal borders, which fills the corners
                // around each run.
                var curPass = expansionExclusions[spotIndex] || mPlacementBorderCells[spotIndex];

                if (passed != curPass)
                {
                    passed = curPass;

                    //border approach
                    if (curPass)
                    {
                        mPlacementBorderCells[spotIndex - ProtoMap.GridWidth] = true;
                    }
                    else
                    {
                        mPlacementBorderCells[spotIndex] = true;
                    }
                }
            }
            heightProgress++;
		}

        // For walls the gutter set is emptied. For any other building (or null) the gutters are
        // recomputed with the exclusions and then removed from the placeable cells.
        var isWall = building != null && building.IsWall;
        if (isWall)
        {
            mBaseModeUX.mSimulation.Grid.BuildingGutterCells.Clear();
        }
        else
        {
            mBaseModeUX.mSimulation.Grid.UpdateBuildingGutterCells(exclusions);

            //Let non placeable cells be dominant and un-update it
            mMovingBuildingPlaceableCells.AndNot(mBaseModeUX.mSimulation.Grid.BuildingGutterCells);
        }

        // Runs last so that the excluded buildings' own footprints end up placeable and off the
        // border, overriding the gutter and obstruction removals above.
        if (exclusions != null)
        {
            foreach ( var exclusionId in exclusions )
            {
                var buildingToExclude = mBaseModeUX.mSimulation.InstanceTable.GetSimObjectByInstanceID(exclusionId);

                if(buildingToExclude != null )
                {
                    foreach (var gridRef in ProtoMap.Cells(buildingToExclude.Position.ToVec2i16(), buildingToExclude.ProtoBuilding.Footprint, false))
                    {
                        mMovingBuildingPlaceableCells[gridRef.Index] = true;

                        mPlacementBorderCells[gridRef.Index] = false;
                    }
                }
            }
        }
    }

	/// <summary>
	/// Highlight this object as moving and update all the cells to show what is allowed
	/// </summary>
	/// <param name="obj">The building to highlight and base the highlight on</param>
	public void HighlightBuilding( RTSBuilderObjectUX obj )
	{
		UnhighlightWalls();

        Vec2i16 pos;
        obj.GetGridPosition(out pos);

        var footprintUpdate = obj.ProtoBuilding.GetWorldPositionAdjustedForGutters(pos);
        pos = footprintUpdate.Key;

        Vec2i16 updateMax;
        updateMax = footprintUpdate.Key + footprintUpdate.Value;
        updateMax += obj.Footprint;

		mMovingBuilding = obj;

        if ( !mMovingBuilding.mMovingPlacableCellsReady )
        {
            mMovingBuilding.mMovingPlacableCellsReady = true;
            HashSet<int> exclusions = null;

            if(obj.SimObject != null)
            {
                exclusions = new HashSet<int>();
                exclusions.Add(obj.SimObject.InstanceID);
            }

            SetupMovingBuildingPlaceableCells(obj.ProtoBuilding, exclusions);
        }

        mMovingBuilding.Moving = true;

        UpdateCellStates( pos, updateMax );
	}

    /// <summary>
    /// Only widens the bounds passed in, so callers seed them with short.MaxValue and
    /// short.MinValue. Each wall extends the max by half its footprint. Example: a wall at (5,7)
    /// with footprint (2,2) adds (1,1), pushing max to at least (6,8).
    /// </summary>
    public void GetWallExtents( ref Vec2i16 updateMin, ref Vec2i16 updateMax)
    {
		if ( mMovingWall.Count > 0 )
		{
			foreach ( var wall in mMovingWall )
			{
                Vec2i16 pos;

				wall.GetGridPosition(out pos);

				var updateMin2 = pos;
                var footprint = wall.Footprint.ToFVector2() / FixedPointNumber.Two;
                    var footprintPos = footprint.ToVec2i16();
				var updateMax2 = updateMin2 + footprintPos;

				if ( updateMin2.x < updateMin.x)
				{
					updateMin.x = updateMin2.x;
				}
				if ( updateMin2.y < updateMin.y)
				{
					updateMin.y = updateMin2.y;
				}

				if ( updateMax2.x > updateMax.x)
				{
					updateMax.x = updateMax2.x;
				}
				if ( updateMax2.y > updateMax.y)
				{
					updateMax.y = updateMax2.y;
				}
			}
		}
	}

	/// <summary>
	/// Clears the Moving flag on every tracked wall and, when there were walls, queues a clear of
	/// the whole map rather than just the wall extents.
	/// </summary>
	public void UnhighlightWalls()
	{
		foreach ( var wall in mMovingWall )
		{
			wall.Moving = false;
		}

		if ( mMovingWall.Count > 0)
		{
			var minValues = new Vec2i16( short.MaxValue, short.MaxValue );
			var maxValues = new Vec2i16( short.MinValue, short.MinValue );
			GetWallExtents( ref minValues, ref maxValues );
            
			ClearCellStates();
		}

		mMovingWall.Clear();
	}

    /// <summary>
    /// The placeable cells are rebuilt from the ProtoBuilding of the last wall enumerated, with
    /// every wall's SimID excluded. The queued region is the box of wall positions, each extended
    /// by half its footprint as in GetWallExtents.
    /// </summary>
    public void HighlightWalls( Dictionary< RTSBuilderObjectUX, Vec2i16 > walls, bool initialSelection = false )
	{
		// repopulate whenever this function gets called
		mMovingWall.Clear();

		var min = new Vec2i16( short.MaxValue, short.MaxValue );
		var max = new Vec2i16( short.MinValue, short.MinValue );

        var sims = new HashSet<int>();
        ProtoBuilding minBuilding = null;

		foreach ( KeyValuePair< RTSBuilderObjectUX, Vec2i16 > entry in walls )
		{
			var wallUX = entry.Key;
            minBuilding = wallUX.ProtoBuilding;
			mMovingWall.Add( wallUX );
			sims.Add(wallUX.SimID);
		}

        if(minBuilding != null)
            SetupMovingBuildingPlaceableCells(minBuilding, sims);

		foreach ( KeyValuePair< RTSBuilderObjectUX, Vec2i16 > entry in walls )
		{
			var wallUX = entry.Key;
            wallUX.Moving = true;

			Vec2i16 pos;
			wallUX.GetGridPosition(out pos);

			var updateMin2 = pos;
            var footprint = wallUX.Footprint.ToFVector2() / FixedPointNumber.Two;
                var footprintPos = footprint.ToVec2i16();
			var updateMax2 = updateMin2 + footprintPos;

			if ( updateMin2.x < min.x)
			{
				min.x = updateMin2.x;
			}
			if ( updateMin2.y < min.y)
			{
				min.y = updateMin2.y;
			}

			if ( updateMax2.x > max.x)
			{
				max.x = updateMax2.x;
			}
			if ( updateMax2.y > max.y)
			{
				max.y = updateMax2.y;
			}
		}

		UpdateCellStates( min, max );

		// The arrow turns red when any wall's anchor cell is out of range or PlacementInvalid,
		// unless this is the initial selection. These checks read mCells as they stand; the update
		// queued above has not been applied yet.
		var color = Color.green;

		foreach ( KeyValuePair< RTSBuilderObjectUX, Vec2i16 > entry in walls )
		{
			var wallUX = entry.Key;
            wallUX.Moving = true;

			Vec2i16 pos;
			wallUX.GetGridPosition(out pos);

			var cellIndex = ProtoMap.ConvertGridCoordsToGridIndex(pos);
			var hasPlacement = false;
			if ( ( cellIndex >= 0 ) && ( cellIndex < mCells.Length ) )
			{
				hasPlacement = (mCells[cellIndex].State != GridCellState.PlacementInvalid);
			}
			
			if ( ( !hasPlacement ) && ( !initialSelection ) )
			{
				color = Color.red;
			}
		}

		mBuildModeUX.SetMoveArrowColor( color );
	}

	/// <summary>
	/// Recomputes the placeable cells with no exclusions and queues the gutter display. It then
	/// tints the object's footprint with a custom color, which later state updates won't overwrite
	/// until the custom rendering is cleared.
	/// </summary>
	public void HighlightNonMovingBuilding( RTSBuilderObjectUX obj, Color colorToHighlight )
	{
		UnhighlightWalls();
        ShowGutterCells();

		Vec2i16 updateMin;
        obj.GetGridPosition(out updateMin);

		Vec2i16 updateMax;
		updateMax = updateMin + obj.Footprint;

        SetupMovingBuildingPlaceableCells( obj.ProtoBuilding, null );

        SetFootprintCellColors( updateMin, obj.Footprint, colorToHighlight );

		UpdateCellStates( updateMin, updateMax );
	}
	
	/// <summary>
	/// Returns false for a null object or a failed grid-position lookup. With a ProtoBuilding, it
	/// also fails when the gutter-adjusted range is disabled or holds a non-placeable cell; gridPos
	/// keeps the unadjusted position.
	/// </summary>
	private bool TryAndGetBuildingGridPosition( RTSBuilderObjectUX obj, out Vec2i16 gridPos )
	{
		gridPos = new Vec2i16( -1, -1 );
		var result = false;

		if ( obj != null )
		{
			result = obj.GetGridPosition( out gridPos );

			if ( result && ( obj.ProtoBuilding != null ) )
			{
                var footprintUpdate = obj.ProtoBuilding.GetWorldPositionAdjustedForGutters( gridPos );
                var startPos = footprintUpdate.Key;
                var endPos = footprintUpdate.Value;

                result = !ProtoMap.IsCellRangeDisabled(startPos, endPos);

                if (result)
                {
                    result = this.IsCellRangeCompatibleWithMovingBuilding(obj, startPos, endPos);
                }
            }
		}

		return result;
	}

    /// <summary>
    /// Unlike HighlightBuilding, this recomputes the placeable cells on every call, excluding the
    /// building's own sim instance when it has one.
    /// </summary>
    public void StartMovingBuilding( RTSBuilderObjectUX buildingUX )
    {
        mMovingBuilding = buildingUX;
        mMovingBuilding.Moving = true;

        {
            HashSet<int>exclusions = null;

            if (mMovingBuilding.SimObject != null)
            {
                exclusions = new HashSet<int>();
                exclusions.Add(mMovingBuilding.SimObject.InstanceID);
            }

            SetupMovingBuildingPlaceableCells(mMovingBuilding.ProtoBuilding, exclusions);
        }
    }

    /// <summary>
    /// Commits the moved walls or the single moving building back through
    /// SetGridPositionSansCellChecks. It then resets the placeable cells with no building and
    /// queues a full-map clear.
    /// </summary>
    public void StopMovingBuilding( bool snapBack = false )
    {
        if ( mMovingWall.Count > 0)
        {
            // Placement is checked once for the whole wall group; walls without a sim object are
            // skipped entirely.
            var verify = IsMovingBuildingInPlaceableLocation();
            foreach ( var wall in mMovingWall )
            {
                if ( wall.SimObject == null )
                {
                    continue;
                }

                var gridPos = wall.SimObject.Position.ToVec2i16();
                // With walls, snap-back takes the position from the wall's own sim object.
                if ( !verify && snapBack && ( wall.SimObject != null ) )
                {
                    gridPos = wall.SimObject.Position.ToVec2i16();
                    verify = true;
                }

                if(wall.SimObject != null && wall.BaseModeUX != null)
                {
                    mBaseModeUX.SetGridPositionSansCellChecks(wall, gridPos, true);
                }
            }

            mMovingBuilding = null;
            UnhighlightWalls();
        }
        else if ( mMovingBuilding != null )
		{
			Vec2i16 gridPos;
			var verify = false;
			if ( TryAndGetBuildingGridPosition( mMovingBuilding, out gridPos ) )
			{
				verify = mBaseModeUX.TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation();
			}

			// A failed placement with snapBack returns the building to its sim object's position,
			// marks the result verified, and regenerates road patches in build mode.
			if ( !verify && snapBack && mMovingBuilding.SimObject != null)
            {
				gridPos = mMovingBuilding.SimObject.Position.ToVec2i16();
				verify = true;

                if (mBuildModeUX != null)
                {
                    mBuildModeUX.GenerateRoadPatches();
                }
            }

			if(  mMovingBuilding.BaseModeUX != null)
			{
                mBaseModeUX.SetGridPositionSansCellChecks(mMovingBuilding, gridPos, verify);
			}

            mMovingBuilding = null;
        }
       
        SetupMovingBuildingPlaceableCells(null, null);
        ClearCellStates();
    }

	//[buildmode]
	private bool GridDesignerToggleCellValidate( Vec2i16 gridPos )
	{
		return true;
	}

	//[buildmode]
	[Conditional( "UNITY_EDITOR" )]
    public void GridDesignerToggleCells(Vec2i16 gridPos, Vec2i16 footprint, MapGridCursorMode cursorMode)
	{
    }

	//[buildmode]
	[Conditional( "UNITY_EDITOR" )]
	public void GridDesignerToggleCells( Vec2i16 gridPos )
	{
    }

	//[buildmode]
	[Conditional( "UNITY_EDITOR" )]
	private void UpdateCellStatesForGridDesigner()
	{
	}

	[Conditional( "UNITY_EDITOR" )]
	private void UpdateCellStatesForDebug()
	{
	}

	public bool IsCellRangeDisabled( Vec2i16 cellPos, Vec2i16 footprint )
	{
		return ProtoMap.IsCellRangeDisabled( cellPos, footprint );
	}

	/// <summary>
	/// A null object is never compatible. Otherwise every cell that ProtoMap.Cells yields for the
	/// range must have its bit set in mMovingBuildingPlaceableCells.
	/// </summary>
	public bool IsCellRangeCompatibleWithMovingBuilding( RTSBuilderObjectUX obj, Vec2i16 cellPos, Vec2i16 footprint )
	{
		if ( obj == null )
		{
			return false;
		}

		foreach (var gridRef in ProtoMap.Cells(cellPos, footprint, false))
		{
            if ( !mMovingBuildingPlaceableCells[gridRef.Index] )
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Only meaningful in battle mode; other modes assert and report the cell as unused.
	/// </summary>
	private bool IsCellUsedForLanding( int cellIndex )
	{
		if ( mBattleModeUX == null )
		{
			BFDebug.Assert( "UX is not for battle: {0}", mBattleModeUX );
			return false;
		}

		return ( mBattleModeUX.mBattleSim.LandingCellsForDeployment[ cellIndex ] );
	}

	//[buildmode] 
	private void UpdateCellStatesForBuilder( Vec2i16 startPos, Vec2i16 endPos )
	{
	}

	//[debug]
	private void GetCellStateForBattleDeploy( Vec2i16 cellPos, int cellIndex, ref GridCellState state )
	{
		if ( IsCellUsedForLanding( cellIndex ) )
		{
			state = GridCellState.Landing;
		}
	}

	//[debug]
	private void GetCellStateForBattleAttack( Vec2i16 cellPos, int cellIndex, ref GridCellState state )
	{
		state = GridCellState.Available;

		if ( ProtoMap.IsCellDisabled(new GridCellPosition(cellIndex, cellPos) ) )
		{
			state = GridCellState.Disabled;
		}
	}

	//[debug]
	private void UpdateCellStates( Vec2i16 startPos, Vec2i16 endPos, GetCellStateFunc getCellState )
	{
		var map = ProtoMap;

		foreach ( var cell in map.CellsInBox( startPos, endPos ) )
		{
			// Update the cell values
			var state = GridCellState.Off;
			getCellState( cell.Coords, cell.Index, ref state );

			if ( mCells[ cell.Index ].TryChangeState( state ) )
			{
				UpdateCellColorFromData(cell.Index);
			}
		}
	}

	//[debug]
	private void UpdateCellStatesForBattleDeploy( Vec2i16 startPos, Vec2i16 endPos )
	{
		var debug = ProtoMap;

		// Set all cells to clear first 
		foreach ( var cell in debug.CellsInBox( startPos, endPos ) )
		{
			mCells[ cell.Index ].TryChangeState( GridCellState.Off );
			UpdateCellColorFromData( cell.Index );
		}

		// Special case when we're told to update it all
		if ( ( startPos == debug.MinCellCoords ) && ( endPos == debug.MaxCellCoords ) )
		{
			// Utilize bit sets to speed this up
			foreach ( int landingIndex in mBattleModeUX.mBattleSim.LandingCellsForDeployment.SetBitIndices )
			{
				if ( mCells[ landingIndex ].TryChangeState( GridCellState.Landing ) )
				{
					UpdateCellColorFromData( landingIndex );
				}
			}
		}
		else
		{
			// Foreach won't be any faster / easier on cycles if we want to do unions and other bit set operations against other sets
			UpdateCellStates( startPos, endPos, GetCellStateForBattleDeploy);
		}
	}

	/// <summary>
	/// Nothing changes until the pending changes are processed, so mCells still holds the old
	/// states right after this call.
	/// </summary>
	public void UpdateCellStates( Vec2i16 startPos, Vec2i16 endPos )
	{
		// Buffer for the end of the frame so they are all lumped together
		PendingUpdates.Add( new PendingUpdateRegion{ min = startPos, max = endPos } );
	}

	public void UpdateCellStates()
	{
		UpdateCellStates( ProtoMap.MinCellCoords, ProtoMap.MaxCellCoords );
	}

	/// <summary>
	/// Dispatches by the current display mode; GridDesigner and Debug apply nothing here.
	/// </summary>
	private void ApplyCellStateUpdate( Vec2i16 startPos, Vec2i16 endPos )
	{
		switch ( DisplayMode )
		{
		case MapGridDisplayMode.Builder:
			UpdateCellStatesForBuilder( startPos, endPos );
			break;

		case MapGridDisplayMode.BattleDeploy:
			UpdateCellStatesForBattleDeploy( startPos, endPos );
			break;

		case MapGridDisplayMode.BattleAttack:
			UpdateCellStates( startPos, endPos, GetCellStateForBattleAttack);
			break;

		case MapGridDisplayMode.GridDesigner:
			break;

		case MapGridDisplayMode.Debug:
			break;
		}
	}

	public void ClearCellStates( Vec2i16 startPos, Vec2i16 endPos )
	{
		// Buffer for the end of the frame so they are all lumped together
		PendingClears.Add( new PendingUpdateRegion{ min = startPos, max = endPos } );
	}

	public void ClearCellStates()
	{
		ClearCellStates( ProtoMap.MinCellCoords, ProtoMap.MaxCellCoords );
	}

	public void ShowGutterCells()
	{
		// Buffer for the end of the frame so they are all lumped together
		PendingShowGutterCells = true;
	}

	/// <summary>
	/// Gutter cells and placement border cells are both drawn in the Landing state, and cells with
	/// custom colors are left as they are.
	/// </summary>
	private void ApplyShowGutterCells()
	{
        MapGrid grid = mBaseModeUX.mSimulation.Grid;

        // Update the cell values
		foreach ( int cellIndex in grid.BuildingGutterCells.SetBitIndices )
		{
            if ( mCells[ cellIndex ].TryChangeState( GridCellState.Landing ) )
            {
                UpdateCellColorFromData( cellIndex );
            }
		}

        foreach(int cellIndex in mPlacementBorderCells.SetBitIndices)
        {
            if ( mCells[ cellIndex ].TryChangeState( GridCellState.Landing ) )
            {
                UpdateCellColorFromData( cellIndex );
            }
        }
    }

	/// <summary>
	/// Only Custom cells are reset, to Off, and then flagged for recolor; every other cell keeps
	/// its state.
	/// </summary>
	public void ClearCellColors()
	{
		for ( var cellIndex = 0; cellIndex < mCells.Length; cellIndex++ )
		{
			if ( mCells[ cellIndex ].UsesCustomRendering )
			{
				mCells[ cellIndex ].ClearCustomRendering();
				UpdateCellColorFromData( cellIndex );
			}
		}
	}

	/// <summary>
	/// Unlike the parameterless overload, this forces every footprint cell to Off, whether or not
	/// it had a custom color.
	/// </summary>
	public void ClearCellColors( Vec2i16 gridPos, Vec2i16 footprint )
	{

		foreach (var gridRef in ProtoMap.Cells(gridPos, footprint, false))
		{
			mCells[ gridRef.Index ].ClearCustomRendering();
			UpdateCellColorFromData( gridRef.Index );
        }
	}

	public void SetFootprintCellColors( Vec2i16 gridPos, Vec2i16 footprint, Color color )
	{
		foreach (var gridRef in ProtoMap.Cells(gridPos, footprint, false))
		{
			mCells[ gridRef.Index ].OverrideColor( color );
			UpdateCellColorFromData( gridRef.Index );
		}
	}

	/// <summary>
	/// Cells with negative coordinates or an index past the map's cell count are ignored silently.
	/// </summary>
	public void SetCellColor( GridCellPosition cell, Color color )
	{
		if (cell.IsNegative || cell.Index >= ProtoMap.CellCountTotal)
		{
			return;
		}

		SetCellIndexColor( cell.Index, color );
	}

	public void SetCellIndexColor( int cellIndex, Color color )
	{
        if (cellIndex < 0 || cellIndex >= ProtoMap.CellCountTotal)
        {
            return;
		}

		mCells[ cellIndex ].OverrideColor( color );
		UpdateCellColorFromData( cellIndex );
	}

	public void ActivatePlane( bool on )
	{
		Active = on;
	}

	/// <summary>
	/// With walls tracked, every wall's footprint must be placeable. Without walls, the single
	/// moving building's footprint is checked. In both cases the obstruction flag can veto, and
	/// with nothing moving the answer is false.
	/// </summary>
	public bool IsMovingBuildingInPlaceableLocation()
	{
		if ( mMovingWall.Count > 0 )
		{
			foreach ( var wall in mMovingWall )
			{
				Vec2i16 gridPos;
				wall.GetGridPosition(out gridPos);

				if ( !IsCellRangeCompatibleWithMovingBuilding( wall, gridPos, wall.Footprint ) )
				{
					return false;
				}
			}

			return !mMovingBuildingIsObstructed;
		}
		else if ( mMovingBuilding != null )
		{
			Vec2i16 gridPos;
			mMovingBuilding.GetGridPosition(out gridPos);

			return ( IsCellRangeCompatibleWithMovingBuilding( mMovingBuilding, gridPos, mMovingBuilding.Footprint ) && 
				( !mMovingBuildingIsObstructed ) );
		}

		return false;
	}

	public void Update()
	{
        // Has to be called here so the plane doesn't respond to simulation state when the sim changes state
        ActivatePlane( PlaneIsActiveForDisplayMode );
	}

	/// <summary>
	/// The color bitset is reallocated when its length doesn't match the map's cell count, so it
	/// can index every cell.
	/// </summary>
	private void UpdatePendingCellChanges()
	{
		if ( mPendingCellUpdateColors.Length != ProtoMap.CellCountTotal )
		{
			mPendingCellUpdateColors = new BitSet( ProtoMap.CellCountTotal, false, true );
		}

		foreach( var clear in PendingClears )
		{
			foreach( var cell in ProtoMap.CellsInBox( clear.min, clear.max ) )
			{
				mCells[ cell.Index ].TryChangeState( GridCellState.Off );
				UpdateCellColorFromData( cell.Index );
			}
		}

		PendingClears.Clear();

		// Viewing gutter cells is done after the clearing so we don't stomp on them
		if ( PendingShowGutterCells )
		{
			ApplyShowGutterCells();
			PendingShowGutterCells = false;
		}

		// All queued update regions merge into one bounding box. Example: (2,2)-(4,4) and
		// (10,1)-(12,3) give (2,1)-(12,4), so cells between the regions are recomputed as well.
		if ( PendingUpdates.Count > 0 )
		{
			var min = new Vec2i16( short.MaxValue, short.MaxValue );
			var max = new Vec2i16( short.MinValue, short.MinValue );

			foreach( var update in PendingUpdates )
			{
				if ( update.min.x < min.x )
				{
					min.x = update.min.x;
				}

				if ( update.min.y < min.y )
				{
					min.y = update.min.y;
				}

				if ( update.max.x > max.x )
				{
					max.x = update.max.x;
				}

				if ( update.max.y > max.y )
				{
					max.y = update.max.y;
				}
			}

			ApplyCellStateUpdate( min, max );
			PendingUpdates.Clear();
		}

		// Colors are applied last so that one pass covers every cell touched by the clears, the
		// gutters and the state update; the flags are then reset.
		foreach( var index in mPendingCellUpdateColors.SetBitIndices )
		{
			ApplyUpdateCellColorFromData(index);
		}

		mPendingCellUpdateColors.Clear();
	}
}
