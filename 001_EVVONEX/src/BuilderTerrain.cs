/*
 * Sets up the terrain scene for a game mode and converts between grid cells and world space. Setup
 * finds the terrain and water children and assigns their layers, ties the active camera rig to a
 * movable copy of the ground plane, instantiates the map grid prefab, and creates the parent
 * objects for content under it. GridTransform is only assigned inside the delegate passed to
 * Grid.Setup, so the conversion methods that use it work only after that delegate has run.
 * Initialize later static-batches the listed objects once, reapplies camera settings from the
 * builder or battle camera prefab, and sets a flat ambient light. Grid coordinates are scaled by
 * the sim-to-world scale into grid-local space, then moved through GridTransform's matrices into
 * world space, and the reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Util;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX;
using EVVONEX.UX.RTS;

public class BuilderTerrain : MonoBehaviour
{
    [HideInInspector]
    public CameraControl ActiveCameraControl { get; private set; }
    [HideInInspector]
    public Camera ActiveCamera { get; private set; }

	public string LightSetName;

    [HideInInspector]
    public GameObject CameraGroundTransform { get; private set; }
    public GameObject GroundPlane;

	[HideInInspector]
	public GameObject TerrainParent;

	[HideInInspector]
	public GameObject WaterParent;

	public GameObject[] ObjectsToMakeStatic;
    public GameObject GridObject { get; private set; }
    [HideInInspector]
    public MapGridUX Grid { get; private set; }
    public RoadPatchManagerUX RoadPatchManager { get; private set; }

	[HideInInspector]
    public Transform GridTransform { get; private set; }

	[HideInInspector]
    public GameObject DecorationsParent { get; private set; }
    [HideInInspector]
    public GameObject BuildingsParent { get; private set; }
    [HideInInspector]
    public GameObject UnitsParent { get; private set; }
    [HideInInspector]
    public GameObject CitizensParent { get; private set; }
    [HideInInspector]
    public GameObject EffectsParent { get; private set; }
    [HideInInspector]
    public GameObject CellsParent { get; private set; }

    public Light ActiveLight;
    public Color ambientLightColor;
    public GameObject FillLight;
    public GameObject RimLight;

    public DeploymentUXManager DeploymentUX = new DeploymentUXManager();

    public GameObject DeploymentRectPrefab;
    public GameObject DeploymentRectOutlineCornerPrefab;
    public GameObject DeploymentRectOutlineUpPrefab;
    public GameObject DeploymentRectOutlineRightPrefab;
    public GameObject DeploymentRectOutlineDownPrefab;
    public GameObject DeploymentRectOutlineLeftPrefab;
    public GameObject DeploymentPolystripPrefab;
    public GameObject DeploymentBlockedRegionPrefab;
    public GameObject DeploymentSlotsGO;

    public GameObject RoadPolystripPrefab;

    public GameObject BuildingGroundSplotchPrefab;

    public GameObject Roads;
    public GameObject MainRoad;
    public GameObject WaterfallPoint;

    public List<GameObject> ObjectsToDestroyOnUXChange = new List<GameObject>();

    public GameObject BattleCamPrefab;
    public GameObject BuilderCamPrefab;

    public GameObject ExteriorDecorationsParent;

    public GameObject skybox;

    private string currentGod;
    private Light[] lights;

    /// <summary>
    /// Set before any batching happens, so StaticBatchObjects does its work at most once per
    /// component, even when ObjectsToMakeStatic is empty.
    /// </summary>
    private bool mStaticBatchingInitialized = false;

    /// <summary>
    /// These scale properties forward to Grid, which is null until Setup has instantiated the grid
    /// prefab, so reading them earlier throws.
    /// </summary>
    public float SimUnitsToWorldUnitsScale1D
    {
        get { return Grid.SimUnitsToWorldUnitsScale1D; }
    }

    public Vector2 SimUnitsToWorldUnitsScale2D
    {
        get { return Grid.SimUnitsToWorldUnitsScale2D; }
    }

    public Vector3 SimUnitsToWorldUnitsScale3D
    {
        get { return Grid.SimUnitsToWorldUnitsScale3D; }
    }

    /// <summary>
    /// Example: a sim object at (10, 4) with footprint (3, 2) gives grid point (11.5, 5).
    /// GridToLocalPosition then scales that point into grid-local space.
    /// </summary>
    public Vector3 GetLocalPositionFromSimObject(RTSBaseObjectUX obj)
    {
        // offset position by footprint to pivot from object's bottom left point
        float xOffset =
		    obj.SimObject.Position.x.ToFloat() +
		    (obj.Footprint.x / 2.0f);

        float yOffset =
		    obj.SimObject.Position.y.ToFloat() +
		    (obj.Footprint.y / 2.0f);

        return GridToLocalPosition(xOffset, yOffset);
    }

    public Vector3 GridToLocalPosition(float x, float y)
    {
        Vector2 pos = new Vector2(x, y);
        return GridToLocalPosition(pos);
    }

    public Vector3 GridToLocalPosition(Vector2 gridPos2d)
    {
        Vector3 gridPos3d = gridPos2d.ToVector3_XZ();
        // The grid's y value becomes the z axis here, which is the axis LocalToGridPosition reads
        // back. Vector3.Scale multiplies per component. The result is still local to
        // GridTransform, not a world position.
        return Vector3.Scale(gridPos3d, SimUnitsToWorldUnitsScale3D);
    }

    /// <summary>
    /// Two steps: scale into grid-local space, then transform by GridTransform into world space.
    /// </summary>
    public Vector3 GridToWorldPosition(float x, float y)
    {
        Vector3 local = GridToLocalPosition(x, y);
        return GridToWorldPosition(local);
    }

    public Vector3 GridToWorldPosition(FVector2 gridPos)
    {
        return GridToWorldPosition(gridPos.x.ToFloat(), gridPos.y.ToFloat());
    }

    /// <summary>
    /// Needs GridTransform, which is assigned only in the Grid.Setup callback.
    /// </summary>
    public Vector3 GridToWorldPosition(Vector3 local)
    {
        Vector3 world = GridTransform.localToWorldMatrix.MultiplyPoint(local);
        return world;
    }

    /// <summary>
    /// Divides both axes by the single 1D scale. It is the inverse of GridToLocalPosition when the
    /// 3D scale's x and z both equal that value. Example: with scale 2, local (7, 0, 3) gives grid
    /// (3.5, 1.5).
    /// </summary>
    public Vector2 LocalToGridPosition(Vector3 pos)
    {
        float gridUnitsPerWorldUnit = SimUnitsToWorldUnitsScale1D;
        return new Vector2(pos.x / gridUnitsPerWorldUnit, pos.z / gridUnitsPerWorldUnit);
    }

    /// <summary>
    /// The name notwithstanding, this returns a grid-local position in world units, not cells. The
    /// overloads below pass it through LocalToGridPosition to get cells.
    /// </summary>
    public Vector3 WorldToGridPosition(Vector3 worldPosition)
    {
        Vector3 local = GridTransform.worldToLocalMatrix.MultiplyPoint(worldPosition);
        return local;
    }

    public bool WorldToGridPosition(Vector3 worldPosition, out Vec2i16 gridPos)
    {
        Vector3 local = WorldToGridPosition(worldPosition);
        Vector2 gridPt = LocalToGridPosition(local);
        // The int cast truncates toward zero. So 3.9 becomes cell 3, and -0.5 also becomes cell 0
        // rather than going negative.
        gridPos = new Vec2i16((int)(gridPt.x), (int)(gridPt.y));

        return Grid.IsValidGridPosition(gridPos);
    }

    public bool WorldToGridPosition(Vector3 worldPosition, out FVector2 gridPos)
    {
        Vector3 local = WorldToGridPosition(worldPosition);
        Vector2 gridPt = LocalToGridPosition(local);
        // gridPos keeps the fractional value, but validity is judged on the truncated cell.
        // gridPos is assigned even when false is returned.
        gridPos = new FVector2(FixedPointNumber.Create(gridPt.x), FixedPointNumber.Create(gridPt.y));

        return Grid.IsValidGridPosition(new Vec2i16((int)(gridPt.x), (int)(gridPt.y)));
    }

    /// <summary>
    /// Converts to a cell, then shifts back by half the footprint and rounds. Example: cell (10, 6)
    /// with footprint (3, 2) gives x = (int)(10 - 1.5 + 0.5) = 9 and y = (int)(6 - 1 + 0.5) = 5. If
    /// the first check fails, gridPos stays the unshifted cell.
    /// </summary>
    public bool WorldToGridPosition(Vector3 worldPosition, FVector2 footprint, out Vec2i16 gridPos)
    {
        bool valid = WorldToGridPosition(worldPosition, out gridPos);
        if (valid)
        {
            // Apply footprint offset
            int x = (int)(gridPos.x - footprint.x.ToFloat() / 2.0f + 0.5f);
            int y = (int)(gridPos.y - footprint.y.ToFloat() / 2.0f + 0.5f);

            gridPos = new Vec2i16(x, y);
            valid = Grid.IsValidGridPosition(gridPos);
        }
        return valid;
    }

    /// <summary>
    /// BFRenderMode.Setup runs before InitializeActiveCamera, which reads
    /// BFRenderMode.mCameraPrefabObj.
    /// </summary>
    public void Awake()
    {
        BFRenderMode.Setup();
        InitializeActiveCamera();
    }

    /// <summary>
    /// The null check skips entries that were already destroyed. The list is emptied so the same
    /// objects are not destroyed again on the next UX change.
    /// </summary>
    public void CleanupOnUxChange()
    {
        foreach (GameObject gameObject in ObjectsToDestroyOnUXChange)
        {
            if (gameObject != null)
            {
                Destroy(gameObject);
            }
        }

        ObjectsToDestroyOnUXChange.Clear();
    }

    /// <summary>
    /// If the shared camera prefab object is missing, both references are cleared. Callers such as
    /// SetCamera then see null and skip camera work.
    /// </summary>
    private void InitializeActiveCamera()
    {
        // These are normally active, but we instantiate by prefab so we don't need to deal with a ton of deactivating and reactivating
        if (!BFRenderMode.mCameraPrefabObj) { ActiveCamera = null; ActiveCameraControl = null; return; }
        // Activated before the lookup, because GetComponentInChildren without includeInactive
        // skips inactive objects.
        BFRenderMode.mCameraPrefabObj.SetActive(true);

        ActiveCamera = BFRenderMode.mCameraPrefabObj.GetComponentInChildren<Camera>();
        ActiveCameraControl = ActiveCamera.GetComponent<CameraControl>();
    }

    /// <summary>
    /// CameraControl is read from the new camera's own object and may be null. SetCamera calls
    /// InitializeActiveCamera, which replaces any camera switched in here with the prefab camera.
    /// </summary>
    public void SwitchActiveCamera(Camera newActiveCamera)
    {
        ActiveCamera = newActiveCamera;
        ActiveCameraControl = ActiveCamera.GetComponent<CameraControl>();
    }

    /// <summary>
    /// setupData must be an RTSBaseModeUX, or the cast throws. The callback runs only through
    /// Grid.Setup, so each early return below leaves it uncalled.
    /// </summary>
    public void Setup(object setupData, System.Action callback)
    {
        RTSBaseModeUX ux = (RTSBaseModeUX)setupData;

        // Only direct children are scanned. The first child whose name contains "_Terrain_" or
        // "_Water_" wins, and parents already set in the inspector are kept. A name containing
        // both markers is taken as terrain only, because of the continue.
        foreach (Transform child in gameObject.transform)
        {
            if (TerrainParent != null && WaterParent != null)
            {
                break;
            }

            if (TerrainParent == null && child.name.Contains("_Terrain_"))
            {
                TerrainParent = child.gameObject;
                continue;
            }

            if (WaterParent == null && child.name.Contains("_Water_"))
            {
                WaterParent = child.gameObject;
                continue;
            }
        }

        if (TerrainParent != null)
        {
            // Set the layer to be terrain
            // We're doing this by code so that we don't have to rebuilt all scene assets to make this work.
            int layerId = LayerMask.NameToLayer("Terrain");
            TerrainParent.layer = layerId;
        }

        if (WaterParent != null)
        {
            // Set the layer to be terrain
            // We're doing this by code so that we don't have to rebuilt all scene assets to make this work.
            int waterTerrainLayerId = LayerMask.NameToLayer("WaterTerrain");
            WaterParent.layer = waterTerrainLayerId;
        }

        // Set up the camera if needed
        if (ActiveCamera == null)
        {
            InitializeActiveCamera();
        }

        // Reuses an existing ground transform so the rig is not reparented twice. The camera's
        // grandparent is moved under the plane copy, so moving the plane carries the whole rig.
        if (ActiveCameraControl != null && ActiveCameraControl.CameraGroundTransform == null)
        {
            CameraGroundTransform = Instantiate(GroundPlane);
            CameraGroundTransform.isStatic = false; // the instantiate on the previous line is copying the isStatic from the GroundPlane prefab asset, we want this one to be able to move so set it back to false.
            ActiveCamera.transform.parent.parent = CameraGroundTransform.transform;
            ActiveCameraControl.CameraGroundTransform = CameraGroundTransform.transform;
        }

        RoadPatchManager = GetComponent<RoadPatchManagerUX>();

        string gridPath = ux.ProtoMap.TerrainGridPrefab;

        // A set GridObject means Setup already ran. The grid is not rebuilt.
        if (GridObject != null)
        {
            BFDebug.Assert("Ignoring grid asset {0}. GridObject already set: {1}", gridPath, GridObject.name);
            return;
        }

        // The prefab must already be in the asset cache. Setup does not load it.
        GameObject gridPrefab = UxManager.AssetCaches.GetAsset<GameObject>(gridPath);

        if (gridPrefab == null)
        {
            BFDebug.Assert("TerrainGridPrefab {0} is not loaded yet. Make sure it is preloaded before calling Setup", ux.ProtoMap.TerrainGridPrefab);
            return;
        }

        GridObject = Instantiate(gridPrefab);
        GridObject.transform.parent = gameObject.transform;

        Grid = GridObject.GetComponent<MapGridUX>();

        // General purpose parent GameObject for each unit type.
        BuildingsParent = new GameObject("Buildings");
        // worldPositionStays false gives each parent an identity local transform under the grid
        // object.
        BuildingsParent.transform.SetParent(GridObject.transform, false);

        DecorationsParent = new GameObject("Decorations");
        DecorationsParent.transform.SetParent(GridObject.transform, false);

        UnitsParent = new GameObject("Units");
        UnitsParent.transform.SetParent(GridObject.transform, false);

        CitizensParent = new GameObject("Citizens");
        CitizensParent.transform.SetParent(GridObject.transform, false);

        EffectsParent = new GameObject("FX");
        EffectsParent.transform.SetParent(GridObject.transform, false);

        CellsParent = new GameObject("Cells");
        CellsParent.transform.SetParent(GridObject.transform, false);
        // Assigned before Grid.Setup. The callback reads Grid.CellsGO.transform as GridTransform,
        // so every grid conversion is relative to this Cells object.
        Grid.CellsGO = CellsParent;

        Grid.Setup(ux, delegate ()
        {
            GridTransform = Grid.CellsGO.transform;

            // Only BuildingsParent is aligned with the cells transform's local position and
            // rotation (not scale). The other parents stay at the grid object's origin.
            Transform trans = BuildingsParent.transform;
            trans.localPosition = GridTransform.localPosition;
            trans.localRotation = GridTransform.localRotation;

            if (callback != null)
            {
                callback();
            }
        });
    }

    public void CleanUp()
    {
        if (RoadPatchManager != null)
        {
            RoadPatchManager.CleanUp();
        }

        DeploymentUX.ClearDeployment();
    }

    /// <summary>
    /// Re-fetches the prefab camera, ensures the ground plane link, applies optional bounds, then
    /// copies control values from the mode's camera prefab.
    /// </summary>
    private void SetCamera()
    {
        InitializeActiveCamera();       // builder may have switched it

        if (ActiveCamera == null || ActiveCameraControl == null || GroundPlane == null)
        {
            return;
        }

		// move the camera control node into the scene hierarchy so the look-at
		// height and zoom/pitch tilt are relative to the ground plane (which can be moved with the camera)
		if (ActiveCameraControl.CameraGroundTransform == null)
		{
			CameraGroundTransform = Instantiate(GroundPlane);
            CameraGroundTransform.isStatic = false; // the instantiate on the previous line is copying the isStatic from the GroundPlane prefab asset, we want this one to be able to move so set it back to false.
			ActiveCamera.transform.parent.parent = CameraGroundTransform.transform;
			ActiveCameraControl.CameraGroundTransform = CameraGroundTransform.transform;
		}
		else
		{
            // The ground plane already exists, so the property is pointed at it to keep both in
            // sync.
            CameraGroundTransform = ActiveCameraControl.CameraGroundTransform.gameObject;
		}

        // assign the bounds sphere to the camera control
        var cameraBounds = transform.Find("CameraBounds")?.GetComponent<SphereCollider>();
        if (cameraBounds != null)
            ActiveCameraControl.cameraBounds = cameraBounds;

        GameObject cameraPrefab = (Anvil.BuilderMode == true ? BuilderCamPrefab : BattleCamPrefab);

        // copy settings from prefab camera
		if (cameraPrefab != null)
		{
			// includeInactive is true, so controls on disabled children of the prefab are found.
			// Only the first one found is used.
			CameraControl[] cameraControl = cameraPrefab.GetComponentsInChildren<CameraControl>(true);
			if (cameraControl.Length > 0)
			{
				ActiveCameraControl.TakeValuesFrom(cameraControl[0], true);
			}
		}
    }

    /// <summary>
    /// RenderSettings applies to the whole active scene, not just this terrain.
    /// </summary>
    private void SetLight()
    {
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight = ambientLightColor;
    }

    /// <summary>
    /// Batching comes first and is skipped on later calls. Camera and light are reapplied on every
    /// call.
    /// </summary>
    public void Initialize()
    {
        if (!mStaticBatchingInitialized)
        {
            StaticBatchObjects();
        }

        SetCamera();
        SetLight();
    }

    /// <summary>
    /// Returns false only on a repeat call. The first call returns true even when there is nothing
    /// to batch.
    /// </summary>
    public bool StaticBatchObjects()
    {
        //Make sure it's ok to do.
        if (mStaticBatchingInitialized)
        {
            return false;
        }

        mStaticBatchingInitialized = true;

        if (null == ObjectsToMakeStatic || ObjectsToMakeStatic.Length == 0)
        {
            return true;
        }

        StaticBatchObjectsToMarkStatic();

        return true;
    }

    private void StaticBatchObjectsToMarkStatic()
    {
        // Repeats the empty check so the method returns quietly when called on its own.
        if (null == ObjectsToMakeStatic || ObjectsToMakeStatic.Length == 0)
        {
            return;
        }

        foreach (GameObject go in ObjectsToMakeStatic)
        {
            if(null == go)
            {
                continue;
            }

            // Unity combines the static-eligible renderers under go into batches. After that,
            // those objects cannot be moved individually.
            StaticBatchingUtility.Combine(go);
        }
    }
}
