/*
 * Floats a confirm/cancel widget over a building being placed in build mode, keeps it on the
 * building every frame, and on confirm sends BuyBuildingCommand objects through the UX manager.
 * Walls are placed in stages: the first confirm places one piece, and each later confirm fills a
 * straight row from the previous end point to the cursor. Those rows are previewed with a reused
 * pool of placeholder wall objects. SetBuilding must be called first, because LateUpdate does
 * nothing while Building is null. The widget is destroyed by ClickCancel, by a non-wall confirm
 * that places its building, or by CheckClose once the build limit is reached.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Session;
using EVVONEX.UX.RTS;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shared wall state: mWallConstStage counts confirmed stages, and mWallRange holds one end point
/// per stage plus the live cursor. ClickConfirm, SetWallUX and Buildable all read this state
/// through GetLocationsFromLastBuild.
/// </summary>
public class ConfirmCancel : MonoBehaviour
{
	private RTSBuilderObjectUX mBuilding;

	private BuilderTerrain mTerrain;

	/// <summary>
	/// Set only by SetBuilding and never cleared, so once a wall is assigned the widget stays in
	/// wall mode for its whole life.
	/// </summary>
	private bool mIsWall;

	/// <summary>
	/// While this object is active in the hierarchy, ClickConfirm returns at once, so confirming is
	/// blocked.
	/// </summary>
	public GameObject ConfirmFade;

	/// <summary>
	/// Zero means no wall piece has been confirmed yet; each successful wall confirm adds one.
	/// </summary>
	private int mWallConstStage;

	/// <summary>
	/// Indexes below mWallConstStage hold confirmed end points, and index mWallConstStage holds the
	/// snapped cursor written by LateUpdate.
	/// </summary>
	private List<Vec2i16> mWallRange = new List<Vec2i16>();

	/// <summary>
	/// Cursor cell seen by the last SetWallUX refresh, or the single piece placed by a stage-zero
	/// confirm; SetWallUX clears highlights at this cell before redrawing.
	/// </summary>
	private Vec2i16 lastLocation;

	/// <summary>
	/// Pool of preview wall objects; it only grows, and entries beyond the current row are hidden
	/// rather than removed.
	/// </summary>
	private List<RTSBuilderObjectUX> mFakeWalls = new List<RTSBuilderObjectUX>();

	/// <summary>
	/// Copied onto the single-piece command in ClickConfirm and into the non-wall cost check in
	/// LateUpdate.
	/// </summary>
	private bool mUseGems;

	public GameObject WallBuildingPanel;

	public Text Cap;

	public Text Cost;

	public Text InvalidText;

	public Color lastSelectedColor;

	public float OffsetY;

	public RTSBuilderObjectUX Building
	{
		get
		{
			return mBuilding;
		}
	}

	public bool IsExtendingWall()
	{
		return mWallConstStage != 0;
	}

	/// <summary>
	/// Returns the end point of the latest confirmed stage, which is the anchor the next row grows
	/// from. Call it only when IsExtendingWall is true: at stage zero the index is -1 and List
	/// throws ArgumentOutOfRangeException.
	/// </summary>
	public Vec2i16 GetFirstWallLocation()
	{
		return mWallRange[mWallConstStage - 1];
	}

	public void UpdatePosition()
	{
		// Skips the whole update while the terrain, its camera, the building, its visual or that
		// transform is missing.
		if ((bool)mTerrain && (bool)mTerrain.ActiveCamera && !(mBuilding == null) && (bool)mBuilding.Visual && (bool)mBuilding.Visual.transform)
		{
			// Resets the remembered highlight color to valid on every call; SetWallUX may set it
			// back to invalid later in the same frame.
			lastSelectedColor = mTerrain.Grid.SquareIsPlacementValidColor;
			float currentScale = mTerrain.ActiveCameraControl.GetCurrentScale();
			Vector3 position = UIHelpers.PositionOffsetFromWorldObject(mTerrain.ActiveCamera, mBuilding.Visual, base.transform, new Vector3(0f, OffsetY));
			GetComponent<RectTransform>().position = position;
			// Scales the widget uniformly by the camera control's current scale, after placing it
			// at the building's visual raised by OffsetY.
			base.gameObject.transform.localScale = new Vector3(currentScale, currentScale, currentScale);
		}
	}

	public void SetBuilding(RTSBuilderObjectUX building_, BuilderTerrain terrain_, bool useGems = false)
	{
		// The wall panel stays hidden until SetWallUX fills it for a second or later wall stage.
		WallBuildingPanel.SetActive(false);
		mBuilding = building_;
		mTerrain = terrain_;
		mUseGems = useGems;
		UpdatePosition();
		if (building_.ProtoUnit.Tags[ProtoUnitTag.Wall])
		{
			mIsWall = true;
		}
		// Menu buttons stay hidden while the widget is open; ClickCancel, CheckClose and a
		// completed non-wall confirm turn them back on.
		mBuilding.ParentBuilderUX.BuilderOverlay.ToggleMenuButtons(false);
	}

	private void LateUpdate()
	{
		if (!(Building == null) && !(Building.BaseModeUX == null))
		{
			RTSBuildModeUX buildUX = mBuilding.ParentBuilderUX;
			UpdatePosition();
			Vec2i16 finalLocation;
			Building.GetGridPosition(out finalLocation);
			// Snaps the raw grid position to a nearby spot for this building type; only this
			// snapped value is stored in mWallRange.
			buildUX.FindNearPosition(Building.ProtoBuilding, ref finalLocation);
			if (mIsWall)
			{
				// Grows the list by one slot only when a new stage begins. For example, at stage 1
				// with one stored end point the count is 1 < 2, so the cursor is appended; on
				// later frames that slot is overwritten.
				if (mWallRange.Count < mWallConstStage + 1)
				{
					mWallRange.Add(finalLocation);
				}
				else
				{
					mWallRange[mWallConstStage] = finalLocation;
				}
				if (mWallConstStage == 0)
				{
					buildUX.BuilderOverlay.SetBuildingTitleDisplaySubtext("Pick Starting Point");
				}
				else
				{
					buildUX.BuilderOverlay.SetBuildingTitleDisplaySubtext("Drag to Ending Point");
					SetWallUX();
				}
				// Walls return here, so for walls ConfirmFade is driven by SetWallUX and not by
				// the cost check below.
				return;
			}
			BuilderResourceCost cost = Buildable(mUseGems);
			// Confirm is enabled when a cost exists and it is either affordable or the grid
			// reports the moving building as not obstructed.
			if (cost != null && (cost.Evaluate(buildUX.mBuilderSim) || !Building.BaseModeUX.TerrainVisual.Grid.mMovingBuildingIsObstructed))
			{
				ConfirmFade.SetActive(false);
			}
			else
			{
				ConfirmFade.SetActive(true);
			}
		}
	}

	/// <summary>
	/// Lists the cells of a straight row from the last confirmed end point to currentLocation,
	/// stepping by the footprint and starting one step past the anchor. The list is empty at stage
	/// zero, when the cursor is on neither axis of the anchor, or when it sits on the anchor.
	/// Example: anchor (10,5), footprint (1,1), cursor (10,8) gives (10,6), (10,7) and (10,8); with
	/// a footprint height of 2 only (10,7) fits.
	/// </summary>
	private List<Vec2i16> GetLocationsFromLastBuild(Vec2i16 currentLocation)
	{
		List<Vec2i16> locations = new List<Vec2i16>();
		Vec2i16 current = currentLocation;
		if (mWallConstStage == 0)
		{
			return locations;
		}
		// Same column as the anchor, so the row runs along y; if both x and y match, deltaY is 0
		// and the downward loop starts below the cursor and adds nothing.
		if (current.x == mWallRange[mWallConstStage - 1].x)
		{
			int deltaY = current.y - mWallRange[mWallConstStage - 1].y;
			if (deltaY > 0)
			{
				int y = mWallRange[mWallConstStage - 1].y + Building.Footprint.y;
				while (y <= current.y)
				{
					// The loop counter is an int, so it is cast back to short for the cell.
					Vec2i16 location = new Vec2i16(current.x, (short)y);
					locations.Add(location);
					y += Building.Footprint.y;
				}
			}
			else
			{
				int y = mWallRange[mWallConstStage - 1].y - Building.Footprint.y;
				while (y >= current.y)
				{
					Vec2i16 location = new Vec2i16(current.x, (short)y);
					locations.Add(location);
					y -= Building.Footprint.y;
				}
			}
		}
		else if (current.y == mWallRange[mWallConstStage - 1].y)
		{
			int deltaX = current.x - mWallRange[mWallConstStage - 1].x;
			if (deltaX > 0)
			{
				int x = mWallRange[mWallConstStage - 1].x + Building.Footprint.x;
				while (x <= current.x)
				{
					Vec2i16 location = new Vec2i16((short)x, current.y);
					locations.Add(location);
					x += Building.Footprint.x;
				}
			}
			else
			{
				int x = mWallRange[mWallConstStage - 1].x - Building.Footprint.x;
				while (x >= current.x)
				{
					Vec2i16 location = new Vec2i16((short)x, current.y);
					locations.Add(location);
					x -= Building.Footprint.x;
				}
			}
		}
		return locations;
	}

	/// <summary>
	/// Redraws the wall preview for the current cursor: placeholder pieces, their highlights, the
	/// cap text, the cost text and ConfirmFade. Pass ignoreLastLocation to force a redraw when the
	/// cursor has not moved.
	/// </summary>
	public void SetWallUX(bool ignoreLastLocation = false)
	{
		RTSBuildModeUX buildModeUx = mBuilding.ParentBuilderUX;
		// Gem use is not considered here, so the preview color reflects a plain resource purchase.
		BuilderResourceCost cost = Buildable(false);
		bool canAfford = cost != null && cost.Evaluate(buildModeUx.mBuilderSim);
		Vec2i16 pos;
		Building.GetGridPosition(out pos);
		if (lastLocation.Equals(pos) && !ignoreLastLocation)
		{
			return;
		}
		Vec2i16 minPos = lastLocation;
		Vec2i16 maxPos = lastLocation;
		maxPos += Building.Footprint;
		// Wipes the previous cursor's footprint highlight and refreshes those cells before the new
		// row is drawn.
		mTerrain.Grid.ClearCellColors(lastLocation, Building.Footprint);
		mTerrain.Grid.UpdateCellStates(minPos, maxPos);
		List<Vec2i16> locationsFromLastBuild = GetLocationsFromLastBuild(pos);
		for (int i = 0; i < locationsFromLastBuild.Count; i++)
		{
			// Creates a new placeholder only when the pool is shorter than the row; otherwise an
			// existing one is reused.
			if (i + 1 > mFakeWalls.Count)
			{
				mFakeWalls.Add(buildModeUx.PlaceUXObjectBeforeBuildNotSelected(Building.ProtoBuilding.Id, locationsFromLastBuild[i], Building.CardId));
			}
			else if ((bool)mFakeWalls[i].Visual)
			{
				mFakeWalls[i].Visual.gameObject.SetActive(true);
				mFakeWalls[i].SetGridPositionInternal(locationsFromLastBuild[i]);
				// Rotates reused pieces 90° about Y when the cursor's change since lastLocation is
				// larger along y than along x. A newly created piece is not rotated in the
				// iteration that creates it.
				if (Math.Abs(pos.x - lastLocation.x) < Math.Abs(pos.y - lastLocation.y))
				{
					mFakeWalls[i].Visual.transform.rotation = Quaternion.Euler(new Vector3(0f, 90f, 0f));
				}
				else
				{
					mFakeWalls[i].Visual.transform.rotation = Quaternion.identity;
				}
			}
			if (canAfford)
			{
				mTerrain.Grid.HighlightNonMovingBuilding(mFakeWalls[i], mTerrain.Grid.SquareIsPlacementValidColor);
			}
			else
			{
				mTerrain.Grid.HighlightNonMovingBuilding(mFakeWalls[i], mTerrain.Grid.SquareIsPlacementInvalidColor);
			}
		}
		// Hides surplus placeholders and clears their highlights so a shorter row leaves no stale
		// pieces behind.
		if (mFakeWalls.Count > locationsFromLastBuild.Count)
		{
			for (int j = locationsFromLastBuild.Count; j < mFakeWalls.Count; j++)
			{
				if ((bool)mFakeWalls[j].Visual)
				{
					mFakeWalls[j].Visual.gameObject.SetActive(false);
				}
				mTerrain.Grid.HighlightNonMovingBuilding(mFakeWalls[j], Color.clear);
			}
		}
		// An empty row is shown as invalid even when affordable, because Buildable returns a
		// non-null cost for zero cells.
		if (canAfford && locationsFromLastBuild.Count >= 1)
		{
			Cost.color = Color.white;
			lastSelectedColor = mTerrain.Grid.SquareIsPlacementValidColor;
			mTerrain.Grid.HighlightNonMovingBuilding(Building, lastSelectedColor);
		}
		else
		{
			Cost.color = Color.red;
			lastSelectedColor = mTerrain.Grid.SquareIsPlacementInvalidColor;
			mTerrain.Grid.HighlightNonMovingBuilding(Building, lastSelectedColor);
		}
		lastLocation = pos;
		ProtoBuildLimits protoBuildLimits = (ProtoBuildLimits)(object)Building.ProtoBuilding.BuildLimitId.Proto;
		int builtCount = buildModeUx.mBuilderSim.GetBuildingsOfLimitId(protoBuildLimits.Id).Count;
		int limit = protoBuildLimits.BuildingLimitForLevel(buildModeUx.mBuilderSim.GetPlayerLevel());
		// Shows projected over limit, for example 3 new pieces with 20 built and a limit of 25
		// gives "23/25".
		Cap.text = locationsFromLastBuild.Count + builtCount + "/" + limit;
		// Going over the cap overrides the earlier color and shows ConfirmFade, which blocks
		// ClickConfirm.
		if (limit < builtCount + locationsFromLastBuild.Count)
		{
			Cap.color = Color.red;
			lastSelectedColor = mTerrain.Grid.SquareIsPlacementInvalidColor;
			mTerrain.Grid.HighlightNonMovingBuilding(Building, mTerrain.Grid.SquareIsPlacementInvalidColor);
			ConfirmFade.gameObject.SetActive(true);
		}
		else
		{
			Cap.color = Color.white;
			ConfirmFade.gameObject.SetActive(false);
		}
		if (cost != null && locationsFromLastBuild.Count >= 1)
		{
			Cost.gameObject.SetActive(true);
			InvalidText.gameObject.SetActive(false);
			Cost.text = cost.Amount.ToString();
		}
		else
		{
			Cost.gameObject.SetActive(false);
			InvalidText.gameObject.SetActive(true);
		}
		WallBuildingPanel.SetActive(true);
	}

	/// <summary>
	/// Hides every placeholder that still has a visual, then clears all cell colors and refreshes
	/// cell states across the whole grid.
	/// </summary>
	public void HideWallUX()
	{
		for (int i = 0; i < mFakeWalls.Count; i++)
		{
			if ((bool)mFakeWalls[i].Visual)
			{
				mTerrain.Grid.HighlightNonMovingBuilding(mFakeWalls[i], Color.clear);
				mFakeWalls[i].Visual.gameObject.SetActive(false);
			}
		}
		mTerrain.Grid.ClearCellColors();
		mTerrain.Grid.UpdateCellStates();
	}

	/// <summary>
	/// Returns null when the placement fails, otherwise a BuilderResourceCost in wood. A candidate
	/// passes when CanExecute gives no failure reasons, or when RequirementsMet holds, and in both
	/// cases the grid must also report the moving building as placeable. For walls every row cell
	/// is checked and the first failure returns null; useGems only affects the non-wall path.
	/// </summary>
	public BuilderResourceCost Buildable(bool useGems = false)
	{
		RTSBuildModeUX parentBuilderUX = Building.ParentBuilderUX;
		if (mIsWall)
		{
			Vec2i16 position;
			Building.GetGridPosition(out position);
			List<Vec2i16> locationsFromLastBuild = GetLocationsFromLastBuild(position);
			FixedPointNumber totalCost = FixedPointNumber.Zero;
			// An empty row skips this loop, so at stage zero or when the cursor is off-axis the
			// wall path still returns a cost.
			for (int i = 0; i < locationsFromLastBuild.Count; i++)
			{
				BuyBuildingCommand buyBuildingCommand = new BuyBuildingCommand((ProtoCard)(object)Building.CardId.Proto, locationsFromLastBuild[i].ToFVector2());
				if (buyBuildingCommand == null)
				{
					continue;
				}
				List<string> failureReasons = new List<string>();
				buyBuildingCommand.CanExecute(parentBuilderUX.mBuilderSim, failureReasons);
				// The placeable check is on the grid's moving building, not on the row cell being
				// tested.
				if (failureReasons.Count == 0 && mTerrain.Grid.IsMovingBuildingInPlaceableLocation())
				{
					totalCost += 0L;
				}
				else if (buyBuildingCommand.RequirementsMet(parentBuilderUX.mBuilderSim) && mTerrain.Grid.IsMovingBuildingInPlaceableLocation())
				{
					totalCost += 0L;
				}
				else
				{
					return null;
				}
			}
			BuilderResourceCost builderResourceCost_ = new BuilderResourceCost(RTSResource.wood, totalCost);
			return builderResourceCost_;
		}
		Vec2i16 position2;
		Building.GetGridPosition(out position2);
		FixedPointNumber cost = FixedPointNumber.Zero;
		BuyBuildingCommand buyBuildingCommand2 = new BuyBuildingCommand((ProtoCard)(object)Building.CardId.Proto, position2.ToFVector2());
		buyBuildingCommand2.UseGems = useGems;
		if (buyBuildingCommand2 != null)
		{
			List<string> failureReasons2 = new List<string>();
			buyBuildingCommand2.CanExecute(parentBuilderUX.mBuilderSim, failureReasons2);
			if (failureReasons2.Count == 0 && mTerrain.Grid.IsMovingBuildingInPlaceableLocation())
			{
				cost += 0L;
			}
			else if (buyBuildingCommand2.RequirementsMet(parentBuilderUX.mBuilderSim) && mTerrain.Grid.IsMovingBuildingInPlaceableLocation())
			{
				cost += 0L;
			}
			else
			{
				return null;
			}
		}
		BuilderResourceCost builderResourceCost_2 = new BuilderResourceCost(RTSResource.wood, cost, useGems);
		return builderResourceCost_2;
	}

	public void ClickConfirm()
	{
		// Does nothing while confirming is blocked by ConfirmFade or while the session is in
		// sandbox mode.
		if (ConfirmFade.activeInHierarchy || RTSSession.SandboxMode)
		{
			return;
		}
		RTSBuildModeUX buildModeUx = Building.ParentBuilderUX;
		Vec2i16 position;
		Building.GetGridPosition(out position);
		BuyBuildingCommand buyBuildingCommand = new BuyBuildingCommand((ProtoCard)(object)Building.CardId.Proto, position.ToFVector2());
		if (buyBuildingCommand == null)
		{
			return;
		}
		List<string> failureReasons = new List<string>();
		buyBuildingCommand.UseGems = mUseGems;
		buyBuildingCommand.CanExecute(buildModeUx.mBuilderSim, failureReasons);
		// This command is for the cursor cell only; wall rows are rechecked cell by cell below.
		if (failureReasons.Count == 0)
		{
			if (mIsWall && mWallConstStage != 0)
			{
				// A cursor on neither axis of the anchor cannot form a row, so this rejects it
				// before anything is bought.
				if (position.x != mWallRange[mWallConstStage - 1].x && position.y != mWallRange[mWallConstStage - 1].y)
				{
					UIManager.FlyOffInstance.PushFlyOff(base.transform.parent.gameObject, new FlyOff.FlyOffObject
					{
						text = "Invalid location",
						worldObject = Building
					});
					return;
				}
			}
			if (mIsWall)
			{
				if (mWallConstStage != 0)
				{
					BuilderResourceCost buildable = Buildable();
					if (buildable != null && buildable.Evaluate(buildModeUx.mBuilderSim))
					{
						List<Vec2i16> locationsFromLastBuild = GetLocationsFromLastBuild(position);
						// With an empty row nothing is bought and the stage does not advance.
						if (locationsFromLastBuild.Count == 0)
						{
							return;
						}
						ProtoBuildLimits protoBuildLimits = (ProtoBuildLimits)(object)Building.ProtoBuilding.BuildLimitId.Proto;
						int builtCount = buildModeUx.mBuilderSim.GetBuildingsOfLimitId(protoBuildLimits.Id).Count;
						int limit = protoBuildLimits.BuildingLimitForLevel(buildModeUx.mBuilderSim.GetPlayerLevel());
						// The whole row must fit under the level's limit; otherwise nothing is
						// bought and an upgrade message is shown.
						if (limit >= builtCount + locationsFromLastBuild.Count)
						{
							// Each cell is rechecked on its own, and cells that fail are skipped
							// silently, so only part of a row may be bought.
							for (int i = 0; i < locationsFromLastBuild.Count; i++)
							{
								BuyBuildingCommand buyBuildingCommand2 = new BuyBuildingCommand((ProtoCard)(object)Building.CardId.Proto, locationsFromLastBuild[i].ToFVector2());
								if (buyBuildingCommand2 == null)
								{
									continue;
								}
								List<string> failureReasons2 = new List<string>();
								buyBuildingCommand2.CanExecute(buildModeUx.mBuilderSim, failureReasons2);
								if (failureReasons2.Count == 0 && Building.BaseModeUX.TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation())
								{
									EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(buyBuildingCommand2, null, null);
								}
							}
							// The last row cell becomes this stage's end point and the anchor for
							// the next row; mWallRange already has this slot because LateUpdate
							// appended it.
							mWallRange[mWallConstStage] = locationsFromLastBuild[locationsFromLastBuild.Count - 1];
							mWallConstStage++;
							mTerrain.Grid.HighlightBuilding(Building);
							HideWallUX();
							CheckClose();
							buildModeUx.UpdateWallPieces();
						}
						else
						{
							UIManager.FlyOffInstance.PushFlyOff(base.transform.parent.gameObject, new FlyOff.FlyOffObject
							{
								text = "Upgrade your " + buildModeUx.mBuilderSim.GetHeadquartersName() + " to build more walls",
								worldObject = Building,
								flySpeed = 4f
							});
						}
					}
					else if (buildable != null)
					{
						List<Vec2i16> locations = GetLocationsFromLastBuild(position);
						ProtoBuildLimits protoBuildLimits2 = (ProtoBuildLimits)(object)Building.ProtoBuilding.BuildLimitId.Proto;
						int builtCount2 = buildModeUx.mBuilderSim.GetBuildingsOfLimitId(protoBuildLimits2.Id).Count;
						int limit2 = protoBuildLimits2.BuildingLimitForLevel(buildModeUx.mBuilderSim.GetPlayerLevel());
						// The limit is checked before offering gems, so a row that is over the cap
						// never reaches the dialog.
						if (limit2 >= builtCount2 + locations.Count)
						{
							UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData
							{
								type = GemUseDialog.GemUseCases.NeedResources,
								ResourceType = RTSResource.wood,
								ResourcesNeeded = buildable.Amount - buildModeUx.mBuilderSim.GetResourceAmount(RTSResource.wood),
								callback = delegate
								{
									for (int j = 0; j < locations.Count; j++)
									{
										BuyBuildingCommand buyBuildingCommand3 = new BuyBuildingCommand((ProtoCard)(object)Building.CardId.Proto, locations[j].ToFVector2());
										if (buyBuildingCommand3 != null)
										{
											buyBuildingCommand3.UseGems = true;
											List<string> failureReasons3 = new List<string>();
											buyBuildingCommand3.CanExecute(buildModeUx.mBuilderSim, failureReasons3);
											if (failureReasons3.Count == 0 && Building.BaseModeUX.TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation())
											{
												EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(buyBuildingCommand3, null, null);
											}
										}
									}
									mWallRange[mWallConstStage] = locations[locations.Count - 1];
									mWallConstStage++;
									mTerrain.Grid.HighlightBuilding(Building);
									HideWallUX();
									CheckClose();
									buildModeUx.UpdateWallPieces();
								}
							});
						}
						else
						{
							UIManager.FlyOffInstance.PushFlyOff(base.transform.parent.gameObject, new FlyOff.FlyOffObject
							{
								text = "Upgrade your " + buildModeUx.mBuilderSim.GetHeadquartersName() + " to build more walls",
								worldObject = Building,
								flySpeed = 4f
							});
						}
					}
				}
				else
				{
					// Stage zero places a single piece at the cursor and starts the wall;
					// lastLocation becomes that cell so SetWallUX clears it first.
					buyBuildingCommand.UseGems = mUseGems;
					EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(buyBuildingCommand, null, null);
					mWallConstStage++;
					lastLocation = position;
				}
				CheckClose();
			}
			else if (Building.BaseModeUX.TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation())
			{
				// After placing, the widget tears down the building preview and all placeholders,
				// releases the selection, and destroys itself.
				EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(buyBuildingCommand, null, null);
				((BuilderOverlay)Building.BaseModeUX.OverlayDialog).ToggleMenuButtons(true);
				Building.CleanUp();
				Building.SetUX(null);
				buildModeUx.mSelectedObject = null;
				for (int k = 0; k < mFakeWalls.Count; k++)
				{
					mFakeWalls[k].CleanUp();
					mFakeWalls[k].SetUX(null);
				}
				mTerrain.Grid.ClearCellColors();
				buildModeUx.SetSelectedObject(null);
				buildModeUx.BuilderOverlay.ConfirmCancelOpen = false;
				UnityEngine.Object.Destroy(base.gameObject);
				BFAudioManager.PlaySound("ui_building_place");
			}
		}
		else
		{
			// This message does not end the method, so the wall checks below can add a second
			// message.
			if (mIsWall && mWallConstStage != 0 && position.x != mWallRange[mWallConstStage - 1].x && position.y != mWallRange[mWallConstStage - 1].y)
			{
				UIManager.FlyOffInstance.PushFlyOff(base.transform.parent.gameObject, new FlyOff.FlyOffObject
				{
					text = "Invalid location",
					worldObject = Building
				});
			}
			if (mIsWall)
			{
				BuilderResourceCost builderResourceCost = Buildable();
				if (builderResourceCost != null)
				{
					// Marks the cost as payable with gems before evaluating it, so a shortfall can
					// still lead to the gem dialog.
					builderResourceCost.UseGems = true;
					if (builderResourceCost.Evaluate(buildModeUx.mBuilderSim) && Building.BaseModeUX.TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation())
					{
						List<Vec2i16> locations2 = GetLocationsFromLastBuild(position);
						ProtoBuildLimits protoBuildLimits3 = (ProtoBuildLimits)(object)Building.ProtoBuilding.BuildLimitId.Proto;
						int builtCount3 = buildModeUx.mBuilderSim.GetBuildingsOfLimitId(protoBuildLimits3.Id).Count;
						int limit3 = protoBuildLimits3.BuildingLimitForLevel(buildModeUx.mBuilderSim.GetPlayerLevel());
						// At stage zero the row is empty, so a failed first piece always ends in
						// "Cannot Build".
						if (limit3 >= builtCount3 + locations2.Count && locations2.Count > 0)
						{
							UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData
							{
								type = GemUseDialog.GemUseCases.NeedResources,
								ResourceType = RTSResource.wood,
								ResourcesNeeded = builderResourceCost.Amount - buildModeUx.mBuilderSim.GetResourceAmount(RTSResource.wood),
								callback = delegate
								{
									for (int j = 0; j < locations2.Count; j++)
									{
										BuyBuildingCommand buyBuildingCommand2 = new BuyBuildingCommand((ProtoCard)(object)Building.CardId.Proto, locations2[j].ToFVector2());
										if (buyBuildingCommand2 != null)
										{
											buyBuildingCommand2.UseGems = true;
											List<string> failureReasons2 = new List<string>();
											buyBuildingCommand2.CanExecute(buildModeUx.mBuilderSim, failureReasons2);
											if (failureReasons2.Count == 0 && Building.BaseModeUX.TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation())
											{
												EVVONEX.Anvil.Anvil.UxManager.ProcessBuilderCommand(buyBuildingCommand2, null, null);
											}
										}
									}
									mWallRange[mWallConstStage] = locations2[locations2.Count - 1];
									mWallConstStage++;
									mTerrain.Grid.HighlightBuilding(Building);
									HideWallUX();
									CheckClose();
									buildModeUx.UpdateWallPieces();
								}
							});
						}
						else
						{
							UIManager.FlyOffInstance.PushFlyOff(base.transform.parent.gameObject, new FlyOff.FlyOffObject
							{
								text = "Cannot Build",
								worldObject = Building
							});
						}
					}
					else
					{
						UIManager.FlyOffInstance.PushFlyOff(base.transform.parent.gameObject, new FlyOff.FlyOffObject
						{
							text = "Invalid location",
							worldObject = Building
						});
					}
				}
			}
			else
			{
				UIManager.FlyOffInstance.PushFlyOff(base.transform.parent.gameObject, new FlyOff.FlyOffObject
				{
					text = failureReasons[0],
					worldObject = Building
				});
			}
		}
	}

	/// <summary>
	/// Tears down the placement once the level's build limit is reached (built count ≥ limit), so
	/// no further piece can be confirmed. The check is skipped when the building has no build-limit
	/// id.
	/// </summary>
	public void CheckClose()
	{
		if (!(Building == null) && !(Building.BaseModeUX == null))
		{
			RTSBuildModeUX buildModeUx = Building.ParentBuilderUX;
			if (buildModeUx == null)
			{
				// Falls back to the active UX when the building has no parent builder.
				buildModeUx = EVVONEX.Anvil.Anvil.ActiveUX as RTSBuildModeUX;
			}
			ProtoId buildLimitId = Building.ProtoBuilding.BuildLimitId;
			int playerLevel = buildModeUx.mBuilderSim.GetPlayerLevel();
			int builtCount = buildModeUx.mBuilderSim.GetBuildingsOfLimitId(buildLimitId).Count;
			if (buildLimitId.IsNotNull && ((ProtoBuildLimits)(object)buildLimitId.Proto).BuildingLimitForLevel(playerLevel) <= builtCount)
			{
				buildModeUx.BuilderOverlay.ToggleMenuButtons(true);
				Building.CleanUp();
				Building.SetUX(null);
				buildModeUx.mSelectedObject = null;
				for (int i = 0; i < mFakeWalls.Count; i++)
				{
					mFakeWalls[i].CleanUp();
					mFakeWalls[i].SetUX(null);
				}
				mTerrain.Grid.ClearCellColors();
				buildModeUx.SetSelectedObject(null);
				buildModeUx.BuilderOverlay.ConfirmCancelOpen = false;
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}
	}

	/// <summary>
	/// Always tears down the placement and destroys the widget, whatever wall stage was reached.
	/// </summary>
	public void ClickCancel()
	{
		RTSBuildModeUX buildModeUx = mBuilding.ParentBuilderUX;
		if (buildModeUx == null)
		{
			buildModeUx = EVVONEX.Anvil.Anvil.ActiveUX as RTSBuildModeUX;
		}
		buildModeUx.BuilderOverlay.ToggleMenuButtons(true);
		Building.CleanUp();
		Building.SetUX(null);
		buildModeUx.mSelectedObject = null;
		buildModeUx.SetSelectedObject(null);
		if (mIsWall)
		{
			for (int i = 0; i < mFakeWalls.Count; i++)
			{
				mFakeWalls[i].CleanUp();
				mFakeWalls[i].SetUX(null);
				// Cell colors are cleared inside the loop, so they are wiped only when at least
				// one placeholder exists.
				mTerrain.Grid.ClearCellColors();
			}
		}
		buildModeUx.BuilderOverlay.ConfirmCancelOpen = false;
		// Clearing mBuilding makes LateUpdate stop at once, because Destroy only takes effect at
		// the end of the frame.
		mBuilding = null;
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
