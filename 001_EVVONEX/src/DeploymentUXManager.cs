/*
 * Shows where units may be placed by drawing a grid cell mask on the terrain as scaled prefab
 * quads. UpdateDeployment and UpdateInteriorWalls each build a BitSet of cells and hand it to
 * UpdateDeploymentInternal. That method covers the mask with rectangles from a greedy pass, puts
 * each cell edge that borders an unset cell into one of four direction masks drawn as outline
 * strips, and adds corner pieces where only a diagonal neighbour is unset. Every spawned object
 * goes into GOs, and nothing is removed until ClearDeployment runs, so two updates without a clear
 * stack two sets of visuals.
 */
using EVVONEX.Anvil;
using System.Collections.Generic;
using UnityEngine;

using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;

public class DeploymentUXManager
{
	/// <summary>
	/// Every object spawned by the update methods, kept so ClearDeployment can destroy them.
	/// </summary>
	private List<GameObject> GOs = new List<GameObject>();

	public float DeployPolyWidth = 5.0f;

	enum CornerDir
	{
		Invalid = -1,
		CornerDown,
		CornerRight,
		CornerUp,
		CornerLeft,
	};

	struct LinePoint
	{
		public Vector3 point;
		public Vector3 outsideNormal;
		public Vector3 outsidePoint;
		public bool inside;
	}

	/// <summary>
	/// Gives the opposite direction and, in lateral[0] and lateral[1], the two perpendicular ones;
	/// for example, Up gives Down with Left and Right. lateral needs at least two slots; for
	/// Invalid only opposing is set.
	/// </summary>
	private static void GetCornerInfo(CornerDir dir, out CornerDir opposing, ref CornerDir[] lateral)
	{
		switch (dir)
		{
		case CornerDir.CornerUp: opposing = CornerDir.CornerDown; lateral[0] = CornerDir.CornerLeft; lateral[1] = CornerDir.CornerRight; break;
		case CornerDir.CornerRight: opposing = CornerDir.CornerLeft; lateral[0] = CornerDir.CornerDown; lateral[1] = CornerDir.CornerUp; break;
		case CornerDir.CornerDown: opposing = CornerDir.CornerUp; lateral[0] = CornerDir.CornerRight; lateral[1] = CornerDir.CornerLeft; break;
		case CornerDir.CornerLeft: opposing = CornerDir.CornerRight; lateral[0] = CornerDir.CornerUp; lateral[1] = CornerDir.CornerDown; break;
		default: opposing = CornerDir.Invalid; return;
		}
	}

	/// <summary>
	/// Maps a direction to a ground-plane axis, Up to +z and Right to +x; any other value falls
	/// back to forward.
	/// </summary>
	private static Vector3 GetCornerNormal(CornerDir dir)
	{
		switch (dir)
		{
		case CornerDir.CornerUp: return Vector3.forward;
		case CornerDir.CornerRight: return Vector3.right;
		case CornerDir.CornerDown: return Vector3.back;
		case CornerDir.CornerLeft: return Vector3.left;
		default: return Vector3.forward;
		}
	}



	private enum Quad
	{
		INVALID,
		NE,
		NW,
		SE,
		SW
	}
	private class PolyLine
	{
		public List<LinePoint> Points = new List<LinePoint>();
	}

	/// <summary>
	/// Destroys everything spawned so far and hides the terrain's deployment slots object, checking
	/// each link from the active UX down for null.
	/// </summary>
	public void ClearDeployment()
	{
		for (int i = GOs.Count - 1; i >= 0; --i)
		{
			GameObject.Destroy(GOs[i]);
		}
		GOs.Clear();

		RTSBaseModeUX ux = EVVONEX.Anvil.Anvil.ActiveUX;
		if (ux != null)
		{
			BuilderTerrain terrain = ux.TerrainVisual;
			if (terrain != null)
			{
				if (terrain.DeploymentSlotsGO != null)
				{
					terrain.DeploymentSlotsGO.SetActive(false);
				}
			}
		}
	}
	/// <summary>
	/// Greedy rectangle cover: it takes the first set cell yielded, grows it along x while cells
	/// stay set, then grows it row by row while the whole x span is set. It clears those cells,
	/// spawns one prefab over the box and repeats until no bit is left, so the set passed in ends
	/// up empty.
	/// </summary>
	private void CreateDeploymentGOInternal(BitSet highlightCells, ProtoMap protoMap, GameObject prefab)
	{

		BuilderTerrain terrain = EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual;

		while (highlightCells.Cardinality != 0)
		{

			Vec2i16 start = Vec2i16.NegativeOne;

			// find first highlight spot
			foreach (int i in highlightCells.SetBitIndices)
			{
				protoMap.ConvertGridIndexToGridCoords(i, out start);
				break;
			}

			if (start != Vec2i16.NegativeOne)
			{

				// end is inclusive, and the start cell is itself set, so both loops move end at
				// least to start.
				Vec2i16 end = start;
				// expand x until hit a none highlight
				for (short j = start.x; j < protoMap.GridWidth; ++j)
				{
					int index = protoMap.ConvertGridCoordsToGridIndex(new Vec2i16(j, start.y));
					if (highlightCells[index] == false)
					{
						break;
					}
					end.x = j;
				}

				// then expand y as long as we've got all highlights of x
				for (short j = start.y; j < protoMap.GridHeight; ++j)
				{
					bool allGood = true;
					for (short i = start.x; i <= end.x; ++i)
					{
						int index = protoMap.ConvertGridCoordsToGridIndex(new Vec2i16(i, j));
						if (highlightCells[index] == false)
						{
							allGood = false;
							break;
						}
					}
					if (allGood)
					{
						end.y = j;
					}
					else
					{
						break;
					}
				}

				foreach (GridCellPosition cellPosition in protoMap.CellsInBox(start, end))
				{
					highlightCells[cellPosition.Index] = false;
				}

				FVector2 boxStart = new FVector2(start.x, start.y);
				// The far edge in grid units is one past the inclusive end cell.
				FVector2 boxEnd = new FVector2(end.x + 1, end.y + 1);

				// Example: start (3,5) and end (6,5) give boxStart (3,5), boxEnd (7,6), middle (5,
				// 5.5), lenx 8 and leny 2; the quad is placed at middle's world position, height
				// 0.1, with x and y scale 8 and 2.
				FVector2 middle = (boxStart + boxEnd) * FixedPointNumber.OneHalf;
				FixedPointNumber lenx = (boxEnd.x - boxStart.x) * FixedPointNumber.Two;
				FixedPointNumber leny = (boxEnd.y - boxStart.y) * FixedPointNumber.Two;

				GameObject go = GameObject.Instantiate(prefab);
				if (go != null)
				{
					Vector3 pos = terrain.GridToWorldPosition(middle);
					pos.y = 0.1f;
					go.transform.position = pos;
					go.transform.localScale = new Vector3(lenx.ToFloat(), leny.ToFloat(), 1f);
					GOs.Add(go);
				}

			}

		}

	}

	/// <summary>
	/// Places one corner prefab at the centre of cellIndex's cell, height 0.1, scale 2 by 2, turned
	/// rotation degrees about its local z axis.
	/// </summary>
	private void CreateDeploymentCorner(int cellIndex, float rotation, ProtoMap protoMap)
	{
		BuilderTerrain terrain = EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual;

		Vec2i16 coord;
		protoMap.ConvertGridIndexToGridCoords(cellIndex, out coord);

		FVector2 middle = new FVector2(
			coord.x + FixedPointNumber.OneHalf,
			coord.y + FixedPointNumber.OneHalf);

		Vector3 pos = terrain.GridToWorldPosition(middle);
		pos.y = 0.1f;

		GameObject go = GameObject.Instantiate(terrain.DeploymentRectOutlineCornerPrefab);
		if (go != null)
		{
			pos.y = 0.1f;
			go.transform.position = pos;
			go.transform.localScale = new Vector3(2f, 2f, 1f);
			go.transform.Rotate(0f, 0f, rotation);
			GOs.Add(go);
		}
	}


	/// <summary>
	/// The fill pass gets a BitSet constructed from highlightCells because
	/// CreateDeploymentGOInternal clears what it uses, while the edge scan below still reads
	/// highlightCells itself.
	/// </summary>
	private void UpdateDeploymentInternal(BitSet highlightCells, ProtoMap protoMap)
	{
		BuilderTerrain terrain = EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual;

		BitSet clone = new BitSet(highlightCells);
		BitSet left = new BitSet(highlightCells.Length, false, true);
		BitSet right = new BitSet(highlightCells.Length, false, true);
		BitSet up = new BitSet(highlightCells.Length, false, true);
		BitSet down = new BitSet(highlightCells.Length, false, true);

		CreateDeploymentGOInternal(clone, protoMap, terrain.DeploymentRectPrefab);

		// y is the flat index row * GridWidth + column. It starts at row 1, column 0; the ++y
		// before the inner loop moves it to column 1, and the one after skips the last column.
		// Only cells off the map border are scanned, so every neighbour index, diagonals included,
		// stays in range; border cells are filled but never get edges or corners.
		int y = protoMap.GridWidth;
		for (int j = 1; j < protoMap.GridHeight - 1; ++j)
		{
			++y;
			for (int i = 1; i < protoMap.GridWidth - 1; ++i)
			{
				bool center = highlightCells[y];
				if (center)
				{
					bool leftTile = highlightCells[y - 1];
					bool rightTile = highlightCells[y + 1];
					bool upTile = highlightCells[y + protoMap.GridWidth];
					bool downTile = highlightCells[y - protoMap.GridWidth];

					// Each side whose neighbour is unset becomes a bit in that side's mask; runs
					// of these bits are merged into strips afterwards.
					if (leftTile == false)
						left[y] = true;
					if (rightTile == false)
						right[y] = true;
					if (downTile == false)
						down[y] = true;
					if (upTile == false)
						up[y] = true;

					// A cell set on all four sides but missing a diagonal neighbour is an inner
					// corner of the region; rotations 0, 270, 90 and 180 serve up-left, up-right,
					// down-left and down-right.
					if (upTile && rightTile && downTile && leftTile)
					{
						bool upRightTile = highlightCells[y + protoMap.GridWidth + 1];
						bool upLeftTile = highlightCells[y + protoMap.GridWidth - 1];
						bool downRightTile = highlightCells[y - protoMap.GridWidth + 1];
						bool downLeftTile = highlightCells[y - protoMap.GridWidth - 1];

						if (upLeftTile == false)
							CreateDeploymentCorner(y, 0, protoMap);
						if (upRightTile == false)
							CreateDeploymentCorner(y, 270f, protoMap);
						if (downLeftTile == false)
							CreateDeploymentCorner(y, 90f, protoMap);
						if (downRightTile == false)
							CreateDeploymentCorner(y, 180f, protoMap);
					}
				}
				++y;
			}
			++y;
		}

		// The edge masks are local to this call, so letting the fill pass empty them loses
		// nothing.
		CreateDeploymentGOInternal(left, protoMap, terrain.DeploymentRectOutlineLeftPrefab);
		CreateDeploymentGOInternal(up, protoMap, terrain.DeploymentRectOutlineUpPrefab);
		CreateDeploymentGOInternal(right, protoMap, terrain.DeploymentRectOutlineRightPrefab);
		CreateDeploymentGOInternal(down, protoMap, terrain.DeploymentRectOutlineDownPrefab);
	}

	/// <summary>
	/// For each building other than walls, expansion blockers and headquarters, it takes a square
	/// of side ExpansionSpacing centred on the footprint and marks four bands WallSpacing cells
	/// thick just outside its sides; the ring's corner squares stay unmarked.
	/// </summary>
	public void UpdateInteriorWalls(RTSBuilderSim builderSim)
	{
		ProtoMap map = builderSim.Map;
		BitSet highlightCells = new BitSet(map.GridWidth * map.GridHeight, false, true);

		foreach (RTSBuilderObject obj in builderSim.Buildings)
		{
			if (obj == null || obj.IsWall || obj.IsExpansionBlocker || obj.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
				continue; // walls buildings are fixed, leave those rules in place.

			var pos = obj.Position.ToVec2i16();
			// The footprint's x size is used for this centring. For example, ExpansionSpacing 8
			// and footprint.x 4 give an offset of 2, so x 10 becomes pos.x 8 and end.x 16; with
			// WallSpacing 2, the left column then covers x 6..7.
			pos -= (short)((RTSWallBuilder.ExpansionSpacing - obj.ProtoBuilding.Footprint.x) / 2);
			var end = pos + RTSWallBuilder.ExpansionSpacing;

			//left col
			Vec2i16 start = new Vec2i16(pos.x - RTSWallBuilder.WallSpacing, pos.y);
			Vec2i16 finish = new Vec2i16(pos.x, end.y);
			// finish is one past the band, so finish - 1 is its last cell.
			foreach (var cell in map.CellsInBox(start, finish - 1))
				highlightCells[cell.Index] = true;

			//right col
			start.x = end.x;
			finish.x = (short)(end.x + RTSWallBuilder.WallSpacing);
			foreach (var cell in map.CellsInBox(start, finish - 1))
				highlightCells[cell.Index] = true;

			// top row
			start.x = pos.x;
			start.y = (short)(pos.y - RTSWallBuilder.WallSpacing);
			finish.x = end.x;
			finish.y = pos.y;
			foreach (var cell in map.CellsInBox(start, finish - 1))
				highlightCells[cell.Index] = true;

			// bottom row
			start.y = end.y;
			finish.y = (short)(end.y + RTSWallBuilder.WallSpacing);
			foreach (var cell in map.CellsInBox(start, finish - 1))
				highlightCells[cell.Index] = true;
		}

		// Runs after all bands are marked, so wall and gatehouse footprints are cleared even where
		// another building's band covered them.
		foreach (RTSBuilderObject obj in builderSim.Buildings)
		{
			if (obj == null)
				continue;
			if (obj.IsWall || obj.IsGatehouse)
			{
				Vec2i16 start = obj.Position.ToVec2i16();
				Vec2i16 finish = start + obj.ProtoUnit.Footprint;

				foreach (var cell in map.CellsInBox(start, finish - 1))
					highlightCells[cell.Index] = false;
			}
		}

		UpdateDeploymentInternal(highlightCells, map);
	}

	/// <summary>
	/// Highlights the cells usable by ability in the current battle, and does nothing when there is
	/// no battle sim or map.
	/// </summary>
	public void UpdateDeployment(ProtoAbility ability)
	{
		RTSBattleSim battleSim = EVVONEX.Anvil.Anvil.BattleSim;
		ProtoMap protoMap = battleSim != null ? battleSim.Map : null;
		BitVector32 restrictionFlags = ability.UserAbilityAreaRestrictionFlags;

		if (battleSim != null && battleSim.Map != null)
		{
			// The sim's deployment cell states are built for this ability before
			// LandingCellsForDeployment is read.
			battleSim.BuildAbilityDeploymentCellStates(ability, true);

			BitSet highlightCells = new BitSet(battleSim.LandingCellsForDeployment);


			// The land zone is added only when no area restriction flag is set; the castable-area
			// mask then trims the result (a sandbox battle has none).
			if (restrictionFlags.IsAllClear)
			{
				battleSim.Map.DeploymentSetLandZoneCells(highlightCells);
			}
			if (!battleSim.SandboxMode)
				highlightCells.And(battleSim.CastableAreaCells);

			// protoMap equals battleSim.Map here, which the check above has found non-null.
			UpdateDeploymentInternal(highlightCells, protoMap);
		}
	}
}
