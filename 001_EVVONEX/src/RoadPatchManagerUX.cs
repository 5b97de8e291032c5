/*
 * Builds the road, ground and decoration visuals for a base from its simulation objects, and keeps
 * ambient harvestable spawns in step with the simulation. Setup stores the base mode and allocates
 * the blocker grids, and must run before Generate. Generate filters the buildings, seeds the road
 * network from the headquarters, marks blocked cells, then starts the GenerateFinish coroutine.
 * GenerateFinish paths each building to the nearest known road point, meshes each path as a
 * polystrip, and places ground splats, decorations and spawn locations. A Generate call that
 * arrives while a run is in progress is queued and replayed when that run ends; CleanUp stops any
 * run and drops the shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;
using Debug = UnityEngine.Debug;
using Random = EVVONEX.Core.Random;

/// <summary>
/// A MonoBehaviour, because it starts and stops GenerateFinish as a coroutine by name and destroys
/// the GameObjects it creates.
/// </summary>
public class RoadPatchManagerUX : MonoBehaviour
{
    /// <summary>
    /// One ambient harvestable instance, keyed by the simulation handle. It is registered only once
    /// its art asset has loaded and been instantiated.
    /// </summary>
    public sealed class AmbientSpawn
    {
        public GameObject GO;
        public ProtoBuilding Proto;
        /// <summary>
        /// Stays -1 until AddAmbientSpawn assigns the simulation handle.
        /// </summary>
        public int Handle = -1;
        /// <summary>
        /// AssignCitizensAsNeeded skips any spawn whose count is above zero, so each spawn gets one
        /// round of assignment.
        /// </summary>
        public int NumCitizensAssigned = 0;
        public HarvestableIndicator Indicator = null;
    }

    Vec2i16 mMapSize = new Vec2i16();
    List<Vector3> mAmbientLocations;
    List<Vector3> mTrainingLocations;
    /// <summary>
    /// Cells covered by expansion blockers, walls and buildings with a "road" child, indexed y *
    /// width + x. Generate writes them.
    /// </summary>
    BitSet mBlockers;
    BitSet mDecoBlockers;
    /// <summary>
    /// This map and mAmbientSpawnGOLookup are filled and emptied together, so they must stay in
    /// step: an entry in one has a matching entry in the other.
    /// </summary>
    Dictionary<int, AmbientSpawn> mAmbientSpawns = new Dictionary<int, AmbientSpawn>();
    Dictionary<GameObject, AmbientSpawn> mAmbientSpawnGOLookup = new Dictionary<GameObject, AmbientSpawn>();
    /// <summary>
    /// Set by Generate just before the coroutine starts. When true, GenerateFinish never yields, so
    /// the whole run finishes inside the StartCoroutine call.
    /// </summary>
    bool mBlockingCall;

    public List<GameObject> Decorations;
    public List<GameObject> ExteriorDecorations;
    public List<GameObject> TrainingTargets;
    public MeshRenderer RoadMeshRenderer;

    public int MaxRoadLength = 130;
    public float BuildingScaleMin            = 0.20f;
    public float BuildingScaleDelta          = 0.10f;
    public float RoadWidth                   = 5.0f;

    /// <summary>
    /// Hashed once so RemoveAmbientSpawn can fire the Death trigger without hashing the string on
    /// every call.
    /// </summary>
    public static readonly int cAnimIdDeath = BFAnimatorUtils.StringToHash("Death");

    /// <summary>
    /// The getter returns false and the setter discards its value, so the early returns that test
    /// it do not fire.
    /// </summary>
    public static bool DisableTerrain { get { return false; } set { } }

    RTSBaseModeUX mBaseModeUX;
    /// <summary>
    /// Null whenever the base mode is not a build mode. Callers that need it then do nothing.
    /// </summary>
    private RTSBuildModeUX BuildModeUX
    {
        get { return mBaseModeUX as RTSBuildModeUX; }
    }

    /// <summary>
    /// Recreated with a fixed seed on every GenerateStart, so the same buildings give the same
    /// main-road choices and decoration shuffle on each run.
    /// </summary>
    private Random mRandom;

    /// <summary>
    /// Time budget for GenerateFinish. Once ElapsedTicks passes TicksPerYield, a non-blocking run
    /// yields a frame.
    /// </summary>
    private Stopwatch mStopwatch = new Stopwatch();
    private long TicksPerYield = 80000;

    public ProtoMap ProtoMap
    {
        get { return mBaseModeUX.ProtoMap; }
    }

    /// <summary>
    /// Must be called before Generate, because GenerateStart clears both bit sets without a null
    /// check.
    /// </summary>
    public void Setup(RTSBaseModeUX baseModeUX)
    {
        if (DisableTerrain) { return; }
        mBaseModeUX = baseModeUX;

        mBlockers = new BitSet(mMapSize.x * mMapSize.y, false, true);
        mDecoBlockers = new BitSet(mMapSize.x * mMapSize.y, false, true);
    }

    /// <summary>
    /// Stops the coroutine by name, which matches how Generate started it. It also clears the
    /// pending flags so a finished run cannot replay a queued Generate.
    /// </summary>
    public void CleanUp()
    {
        StopCoroutine("GenerateFinish");
        mGenerateInProgress = false;
        mPendingGenerate = false;
        if ( mAmbientLocations != null ) { mAmbientLocations.Clear(); }
        if ( mTrainingLocations != null ) { mTrainingLocations.Clear(); }
        mAmbientSpawns.Clear();
        mAmbientSpawnGOLookup.Clear();
        // With the bit sets null, Setup must run again before the next Generate.
        mBlockers = null;
        mDecoBlockers = null;
        mBuildings.Clear();
        mBuildingRandoms.Clear();
        mLastRoadConnectionDict.Clear();
        if ( mPendingGenerateBuildings != null ) { mPendingGenerateBuildings.Clear(); }
    }

    /// <summary>
    /// Resets the per-run state at the start of every Generate. mRoadPoints must be emptied here,
    /// because DrawRoad connects each building to whatever points are in it.
    /// </summary>
    void GenerateStart()
    {
        mBlockers.SetAll(false);
        mDecoBlockers.SetAll(false);
        mBuildings.Clear();
        if ( mAmbientLocations == null ) { mAmbientLocations = new List<Vector3>(); } else { mAmbientLocations.Clear(); }
        if ( mTrainingLocations == null ) { mTrainingLocations = new List<Vector3>(); } else { mTrainingLocations.Clear(); }
        mRandom = new Random(123456789L);
        mBuildingRandoms.Clear();
        // The headquarters re-adds the first road point later in Generate, so the road network
        // begins empty apart from that seed.
        mRoadPoints.Clear();
    }

    /// <summary>
    /// The per-building Random is seeded with SimID. A building's decoration offsets therefore stay
    /// the same whatever order the buildings arrive in.
    /// </summary>
    void GenerateAdd(RTSBaseObjectUX obj)
    {
        mBuildings.Add(obj);
        mBuildingRandoms[obj] = new Random(obj.SimID);
    }

    /// <summary>
    /// Registration is asynchronous. The spawn only enters the lookups inside the load callback, so
    /// GetAmbientSpawnFromHandle returns null until the asset arrives.
    /// </summary>
    public void AddAmbientSpawn(int handle, ProtoBuilding proto)
    {
        if (DisableTerrain) { return; }

        AmbientSpawn newSpawn = new AmbientSpawn();
        newSpawn.Proto = proto;
        newSpawn.Handle = handle;

        // Fetch the art prefab from the bundle
        ProtoBuildingUx protoUx = proto.UxId.Proto as ProtoBuildingUx;
        if (protoUx != null)
        {
            // The callback instantiates the asset inactive under the terrain's buildings parent,
            // then records the spawn in both lookups.
            UxManager.BuildingAssetCache.LoadAsset<GameObject>(protoUx.VisualName, this, delegate(GameObject asset)
            {
                // A failed load leaves the spawn unregistered. The next Generate diff will see the
                // handle as new and request it again.
                if (asset == null)
                    return;
                newSpawn.GO = GameObject.Instantiate(asset);
                newSpawn.GO.SetActive(false);
                newSpawn.GO.transform.parent = mBaseModeUX.TerrainVisual.BuildingsParent.transform;
                mAmbientSpawns[handle] = newSpawn;
                mAmbientSpawnGOLookup[newSpawn.GO] = newSpawn;

                RTSBuildModeUX buildModeUX = BuildModeUX;
                if (buildModeUX != null)
                {
                    // Flags the build mode so the road patch is rebuilt and includes this spawn.
                    buildModeUX.RoadPatchDirty = true;
                }

            });
        }


    }

    /// <summary>
    /// Returns null for any GameObject that is not a registered ambient spawn.
    /// </summary>
    public AmbientSpawn GetAmbientSpawnFromGO(GameObject go)
    {
        AmbientSpawn spawn = null;
        mAmbientSpawnGOLookup.TryGetValue(go, out spawn);
        return spawn;
    }

    public AmbientSpawn GetAmbientSpawnFromHandle(int handle)
    {
        AmbientSpawn spawn = null;
        mAmbientSpawns.TryGetValue(handle, out spawn);
        return spawn;
    }

    /// <summary>
    /// Does nothing outside build mode or for an unknown handle. Otherwise it unregisters the
    /// spawn, releases its workers and destroys its object.
    /// </summary>
    public void RemoveAmbientSpawn(int handle, bool harvested)
    {
        if (DisableTerrain) { return; }
        RTSBuildModeUX buildModeUX = BuildModeUX;
        // Both maps lose the entry before the destroy, so no lookup can return a spawn whose
        // object is being destroyed.
        if (buildModeUX != null && mAmbientSpawns.ContainsKey(handle))
        {
            GameObject ambientGO = mAmbientSpawns[handle].GO;
            mAmbientSpawnGOLookup.Remove(ambientGO);
            mAmbientSpawns.Remove(handle);

            // Check for any citizens working on this
            foreach ( RTSCitizenUX citizen in mBaseModeUX.mCitizens )
            {
                // Each citizen working this handle goes back to the available pool before StopWork
                // is called.
                if ( citizen.mAssignedHarvestable != null && citizen.mAssignedHarvestable.Handle == handle )
                {
                    buildModeUX.mAvailableCitizens.Add( citizen );
                    citizen.StopWork();
                }
            }

            // A harvested spawn with an Animator plays Death and is destroyed after a 5 second
            // timer. All other removals destroy the object at once.
            if ( harvested )
            {
                Animator harvestAnimator = ambientGO.GetComponentInChildren<Animator>();
                if ( harvestAnimator != null )
                {
                    harvestAnimator.SetTrigger(cAnimIdDeath);
                    buildModeUX.mTimers.DelayedCall(5.0f, delegate(UXTimer timer)
                    {
                        // The object may already have been destroyed elsewhere during the delay,
                        // and Unity's overloaded null check catches that.
                        if ( ambientGO != null )
                        {
                            Destroy( ambientGO );
                        }
                    });
                }
                else
                {
                    Destroy(ambientGO);
                }
            }
            else
            {
                Destroy(ambientGO);
            }
        }
    }

    bool TestLOS(Vector2 startPos, Vector2 endPos)
    {
        return true;
    }

    bool TestDecoBlocked(Vec2i16 pos, int radius)
    {
        return false;
    }

    /// <summary>
    /// World-space position of the visual's "entrance" child, or null when there is no visual or no
    /// such child.
    /// </summary>
    private Vector3? GetBuildingEntrancePoint3d(RTSBaseObjectUX building)
    {
        if (building.Visual == null || building.Visual.gameObject == null) { return null; }

        GameObject entranceGO = Utility.GetNamedChild(building.Visual.gameObject, "entrance");
        if ( entranceGO != null )
        {
            return entranceGO.gameObject.transform.position;
        }
        return null;
    }

    /// <summary>
    /// Uses the RoadNode position when there is one, otherwise the visual's origin. Unlike the
    /// entrance helper, it expects Visual to be non-null.
    /// </summary>
    private Vector3 GetBuildingRoadPoint3d(RTSBaseObjectUX building)
    {
        if ( building.RoadNode != null )
        {
            return building.RoadNode.gameObject.transform.position;
        }
        else
        {
            return building.Visual.gameObject.transform.position;
        }
    }

    /// <summary>
    /// Grid-space entrance point. It starts from the footprint centre and adds the entrance's world
    /// offset, divided first by the visual's X/Z scale and then by the grid square size.
    /// </summary>
    private Vector2? GetBuildingEntrancePoint(RTSBaseObjectUX building)
    {
        if ( building.Visual == null || building.Visual.gameObject == null ) { return null; }

        Vec2i16 buildingWorldPos;
        building.GetGridPosition(out buildingWorldPos);
        Vec2i16 footprint = building.Footprint;
        // Approximation of the central position
        Vector2 buildingPos = new Vector2(buildingWorldPos.x + footprint.x * 0.5f,
                                          buildingWorldPos.y + footprint.y * 0.5f);

        GameObject entranceGO = Utility.GetNamedChild(building.Visual.gameObject, "entrance");
        if ( entranceGO != null )
        {
            // Example: footprint (4,4) at (10,10) gives a centre of (12,12). An entrance 3 units
            // along X with scale 1.5 and square size 2 adds 3/1.5/2 = 1, giving (13,12).
            Vector2 offset = new Vector2(entranceGO.transform.position.x - building.Visual.transform.position.x,
                                         entranceGO.transform.position.z - building.Visual.transform.position.z);
            offset.x /= building.Visual.transform.localScale.x;
            offset.y /= building.Visual.transform.localScale.z;
            // Assumption is X and Z are equal in world space
            buildingPos += new Vector2(offset.x / mBaseModeUX.TerrainVisual.Grid.SquareSize.x,
                                       offset.y / mBaseModeUX.TerrainVisual.Grid.SquareSize.y);
            return buildingPos;
        }
        return null;
    }

    /// <summary>
    /// Same conversion as GetBuildingEntrancePoint, but offset from the RoadNode. It always returns
    /// at least the footprint centre, never null.
    /// </summary>
    private Vector2 GetBuildingRoadPoint(RTSBaseObjectUX building)
    {
        Vec2i16 buildingWorldPos;
        building.GetGridPosition(out buildingWorldPos);
        Vec2i16 footprint = building.Footprint;
        // Approximation of the central position
        Vector2 buildingPos = new Vector2(buildingWorldPos.x + footprint.x * 0.5f,
                                          buildingWorldPos.y + footprint.y * 0.5f);

        GameObject roadNode = building.RoadNode;
        if ( roadNode != null )
        {
            Vector2 offset = new Vector2(roadNode.transform.position.x - building.Visual.transform.position.x,
                                         roadNode.transform.position.z - building.Visual.transform.position.z);
            offset.x /= building.Visual.transform.localScale.x;
            offset.y /= building.Visual.transform.localScale.z;
            // Assumption is X and Z are equal in world space
            buildingPos += new Vector2(offset.x / mBaseModeUX.TerrainVisual.Grid.SquareSize.x,
                                       offset.y / mBaseModeUX.TerrainVisual.Grid.SquareSize.y);
        }

        return buildingPos;
    }

    List<GameObject> mBuildingGroundSplats = new List<GameObject>();
    public float BuildingGroundSplatScalar = 1.3f;

    /// <summary>
    /// Destroys every splat created by the previous GenerateFinish so splats do not build up across
    /// runs.
    /// </summary>
    void RemoveGroundSplats()
    {
        for (int index = mBuildingGroundSplats.Count-1; index >= 0; index--)
        {
            GameObject.Destroy(mBuildingGroundSplats[index]);
        }
        mBuildingGroundSplats.Clear();
    }

    /// <summary>
    /// The buildings to connect and decorate in the current run. GenerateAdd fills it and
    /// GenerateFinish empties it at the end.
    /// </summary>
    List<RTSBaseObjectUX> mBuildings = new List<RTSBaseObjectUX>();
    /// <summary>
    /// One deterministic Random per building, filled by GenerateAdd and used for decoration
    /// offsets, picks and yaw.
    /// </summary>
    Dictionary<RTSBaseObjectUX, Random> mBuildingRandoms = new Dictionary<RTSBaseObjectUX, Random>();
    public int TrainingTargetDistance = 10;
    public float ExteriorDecoDistScale = 2.0f;
    public float RoadConnectionMinXDist = 5.0f;
    Dictionary<RTSBaseObjectUX, RoadConnectionData> mLastRoadConnectionDict = new Dictionary<RTSBaseObjectUX, RoadConnectionData>();
    private struct PlacedBuildingBB
    {
        public Vec2i16 Min;
        public Vec2i16 Max;
    }
    private struct RoadConnectionData
    {
        public RTSBaseObjectUX TargetBuilding;
        public PlacedBuildingBB BB;
    }
    public int RoadDistOffset = 5;
    public float RoadDirtScalar = 2.2f;

    /// <summary>
    /// Runs in phases: the main road mesh, one path per building to the road network, the splats
    /// under buildings, and then the decoration, training and ambient locations. Each phase checks
    /// the time budget and may yield between them, so the fields it reads must not change while it
    /// is suspended. Generate guards this by queuing.
    /// </summary>
    IEnumerator GenerateFinish()
    {
        // This is the main routine where we distribute buildings, paths, and decorations after the ProceduralLayout is complete.
       // The different phases are fairly well labeled, but please make sure to be aware of the coroutine calls that will yield this function

        BuilderTerrain terrain = mBaseModeUX.TerrainVisual;

        // Clears last run's road meshes and splats before any new ones are built.
        RemoveRoadSplines();
        RemoveGroundSplats();

        {
            if ( terrain.MainRoad != null )
            {
                List<Vector3> mainRoadPoints = new List<Vector3>();
                float mainRoadLength = 0.0f;
                Vector3 mainRoadLastPoint = Vector3.zero;
                // Walks the MainRoad children in order and sums segment lengths. A point at
                // exactly world origin is treated as "no previous point" and adds no length.
                foreach( Transform point in terrain.MainRoad.transform )
                {
                    mainRoadPoints.Add(point.position);
                    if (mainRoadLastPoint != Vector3.zero)
                    {
                        mainRoadLength += (point.position - mainRoadLastPoint).magnitude;
                    }
                    mainRoadLastPoint = point.position;
                }

                // The spline uses its first and last points as tangent controls, as the
                // AddRoadSpline comments note. Wrapping the opposite ends onto the list shapes the
                // ends of the curve as if the road were a loop.
                Vector3 first = mainRoadPoints[0];
                Vector3 last = mainRoadPoints[mainRoadPoints.Count-1];
                mainRoadPoints.Insert(0, last);
                mainRoadPoints.Add(first);

                LTSpline superLongSpline = new LTSpline(mainRoadPoints.ToArray());

                mainRoadPoints.Clear();

                // Samples the spline at steps of RoadVertexSpacing / mainRoadLength. For example,
                // length 200 with spacing 1 gives a step of 0.005, or about 200 vertices one world
                // unit apart.
                float time = 0.0f;
                while (time < 1.0f)
                {
                    Vector3 newPoint = superLongSpline.interp(time);
                    mainRoadPoints.Add(newPoint);
                    time += 1.0f / mainRoadLength * RoadVertexSpacing;
                }

                // The main road gets no footprint bulb and a footprint size of 1.
                AddRoadSplineInternal(mainRoadPoints, false, 1.0f);
            }

            // In a non-blocking run this yields a frame once the budget is spent. The stopwatch is
            // only restarted after the per-building road pass.
            if (!mBlockingCall && mStopwatch.ElapsedTicks > TicksPerYield)
            {
                yield return null;
            }
          
            // Order matters. DrawRoad adds each new path's waypoints to mRoadPoints, so later
            // buildings can connect to paths built for earlier ones.
            foreach (RTSBaseObjectUX bld in mBuildings)
            {
                if (bld == null || bld.Visual == null)
                {
                    continue;
                }
                // Directly path from this building to the Road
                // Find the closest point between the building's Road point or its Entrance Point
                Vector3 startPos;
                // The path starts at the road node, or the visual origin. The mesh start is the
                // entrance when one exists, as chosen inside DrawRoad.
                startPos = GetBuildingRoadPoint3d(bld);
                Vector3? entrancePos = GetBuildingEntrancePoint3d(bld);
                
                // This call does all of the requests and Spline building for the main roads
                DrawRoad(startPos, entrancePos, false, 
                         mRandom, bld.ProtoBuilding.Footprint.x, 
                         bld.Visual.transform.position);

                if (!mBlockingCall && mStopwatch.ElapsedTicks > TicksPerYield)
                {
                    yield return null;
                }
            }

            // Restarts the budget so the remaining phases measure from here.
            mStopwatch.Reset(); mStopwatch.Start();

            // This pass performs only the time-budget check for each building that has a visual
            // and a UX proto.
            for (int objectIndex = 0; objectIndex < mBuildings.Count; ++objectIndex)
            {
                RTSBaseObjectUX obj = mBuildings[objectIndex];
                if (obj == null || obj.Visual == null || obj.ProtoBuildingUx == null)
                {
                    continue;
                }

                if (!mBlockingCall && mStopwatch.ElapsedTicks > TicksPerYield)
                {
                    yield return null;
                    mStopwatch.Reset(); mStopwatch.Start();
                }
            }
            
        }

        //Begin decoration logic
        List<GameObject> interiorDecorations = new List<GameObject>(Decorations);
        // Randomize list
        for (int index = 0; index < interiorDecorations.Count - 1; ++index)
        {
            // A swap shuffle driven by the seeded mRandom. Each slot is exchanged with one drawn
            // from the range index to Count-1, so the order repeats between runs with the same
            // inputs.
            int randIndex = mRandom.Range(index, interiorDecorations.Count - 1);
            GameObject tmp = interiorDecorations[index];
            interiorDecorations[index] = interiorDecorations[randIndex];
            interiorDecorations[randIndex] = tmp;
        }

        // The splotch underneath the building
        foreach ( RTSBaseObjectUX bld in mBuildings )
        {
            if ( bld == null || bld.Visual == null ) { continue; }

            // Splats are parented under the roads object with their local transform kept, then
            // moved to the building's world position.
            GameObject splot = GameObject.Instantiate(terrain.BuildingGroundSplotchPrefab);
            splot.transform.SetParent(terrain.Roads.transform, false);
            splot.transform.position = bld.Visual.transform.position;

            // Example: footprint 4 and gutter 1 with the 1.3 scalar gives a uniform scale of 6.5.
            float scale = BuildingGroundSplatScalar * (bld.ProtoBuilding.Footprint.x + bld.ProtoBuilding.GutterSize);
            splot.transform.localScale = new Vector3(scale, scale, scale);
            // Lifted 0.01 so the splat draws above the ground at the building's base.
            splot.transform.position = new Vector3(splot.transform.position.x, splot.transform.position.y + 0.01f, splot.transform.position.z);
            
            mBuildingGroundSplats.Add(splot);
        }

        // How many interior decos per building
        int numDecosPerBuilding = mBuildings.Count == 0 ? 0 : (interiorDecorations.Count) / (mBuildings.Count);
        // numDecosPerBuilding uses integer division. For example, 25 decorations over 4 buildings
        // gives 6 each, and the 25th is never assigned and is hidden later.
        int decoIndex = 0;

        List<Vector3> interiorDecoLocations = new List<Vector3>();
        Dictionary<GameObject, Vector3> interiorDecoToPos = new Dictionary<GameObject, Vector3>();

        foreach (RTSBaseObjectUX bld in mBuildings)
        {
            if (bld == null || bld.Visual == null) { continue; }

            // Candidate rings are rebuilt for each building. The angle steps by 36 degrees around
            // the building.
            interiorDecoLocations.Clear();
            for (float angle = 0.0f; angle < Mathf.PI * 2.0f; angle += Mathf.PI * 2.0f / 10.0f)
            {
                // First is the visual decoration :
                float offsetDist = bld.Footprint.x + mBuildingRandoms[bld].Range(2.0f, 7.0f);
                // Interior offset = footprint.x + a per-building draw from 2 to 7. With footprint
                // 4 and a draw of 5 that is 9; training then sits at 9 + TrainingTargetDistance
                // (19 by default) and ambient at 9 * ExteriorDecoDistScale (18).
                Vector3 localPos = bld.Visual.transform.position;
                localPos.x += Mathf.Cos(angle) * offsetDist;
                localPos.z += Mathf.Sin(angle) * offsetDist;
                Vec2i16 localGridPos;
                terrain.WorldToGridPosition(localPos, out localGridPos);
                // Training and ambient locations for an angle are tried only if its interior spot
                // passes TestDecoBlocked with radius 3.
                if ( TestDecoBlocked( localGridPos, 3 ) == false )
                {
                    interiorDecoLocations.Add(localPos);

                    // Next is training targets
                    float trainingOffsetDist = offsetDist + TrainingTargetDistance;
                    localPos = bld.Visual.transform.position;
                    localPos.x += Mathf.Cos(angle) * trainingOffsetDist;
                    localPos.z += Mathf.Sin(angle) * trainingOffsetDist;
                    terrain.WorldToGridPosition(localPos, out localGridPos);
                    if ( TestDecoBlocked(localGridPos, 3) == false )
                    {
                        mTrainingLocations.Add( localPos );
                    }

                    // Finally, ambient plants and such
                    float ambientOffsetDist = offsetDist * ExteriorDecoDistScale;
                    localPos = bld.Visual.transform.position;
                    localPos.x += Mathf.Cos(angle) * ambientOffsetDist;
                    localPos.z += Mathf.Sin(angle) * ambientOffsetDist;
                    terrain.WorldToGridPosition(localPos, out localGridPos);
                    if ( TestDecoBlocked(localGridPos, 3) == false )
                    {
                        mAmbientLocations.Add( localPos );
                    }
                }
            }

            //Assign interior decorations to the building
            if ( interiorDecorations.Count > 0 )
            {
                int decoCount = 0;
                // Gives out shuffled decorations in order until this building's share, the global
                // list or its candidate spots run out. decoIndex carries on across buildings, so
                // each decoration goes to at most one building.
                while ( decoIndex < interiorDecorations.Count && decoCount < numDecosPerBuilding && interiorDecoLocations.Count > 0 )
                {
                    Random bldRandom = mBuildingRandoms[bld];
                    int rand = bldRandom.Range(0, interiorDecoLocations.Count - 1);
                    // If we are in range, try to place this deco
                    if ( interiorDecoLocations[rand] != Vector3.zero )
                    {
                        // A spot at exactly Vector3.zero is skipped but still counts against the
                        // share. The chosen decoration gets a random yaw and keeps its X and Z
                        // tilt.
                        interiorDecoToPos[interiorDecorations[decoIndex]] = interiorDecoLocations[rand];
                        Vector3 rot = interiorDecorations[decoIndex].transform.rotation.eulerAngles;
                        interiorDecorations[decoIndex].transform.rotation = Quaternion.Euler(rot.x, bldRandom.Range(0.0f, 360.0f), rot.z);
                    }
                    // Removing the used spot keeps two decorations of one building off the same
                    // location.
                    interiorDecoLocations.RemoveAt(rand);
                    decoCount++;
                    decoIndex++;
                }
            }
        }

        // One more budget check before the decorations are shown or hidden.
        if (!mBlockingCall && mStopwatch.ElapsedTicks > TicksPerYield)
        {
            yield return null;
            mStopwatch.Reset(); mStopwatch.Start();
        }

        // Decorations with no assigned spot are hidden so earlier placements don't linger.
        foreach (GameObject obj in Decorations)
        {
            if (interiorDecoToPos.ContainsKey(obj) == false)
            {
                obj.SetActive(false);
            }
        }

        // Moves and shows each assigned decoration. Objects are activated only after positioning,
        // so none appears at its old spot first.
        foreach (var kvp in interiorDecoToPos)
        {
            kvp.Key.transform.position = kvp.Value;
            kvp.Key.SetActive(true);
        }

        // Finish decos logic
        mAmbientLocations.Clear();
        mTrainingLocations.Clear();
        mBuildings.Clear();

        // Clearing the flag before the replay lets the queued Generate run at once instead of
        // being queued again.
        mGenerateInProgress = false;

        // Replays only the most recently queued building list, and does so non-blocking.
        if ( mPendingGenerate )
        {
            List<RTSSimObject> list = mPendingGenerateBuildings;
            // NOTE: This has to be set this way to avoided recursive calls
            mPendingGenerateBuildings = null;
            mPendingGenerate = false;
            Generate(list);
        }
    }

    /// <summary>
    /// The list copied by a Generate call that arrived during a run. It is used only while
    /// mPendingGenerate is true.
    /// </summary>
    List<RTSSimObject> mPendingGenerateBuildings;
    bool mPendingGenerate = false;
    bool mGenerateInProgress = false;

    /// <summary>
    /// Linear scan by squared distance over every known road point. It returns FVector2.Zero when
    /// the set is empty, which DrawRoad treats as "nothing to connect to".
    /// </summary>
    FVector2 GetClosestRoadPoint( FVector2 startPos )
    {
        // Find the closest point
        FixedPointNumber smallestDist = FixedPointNumber.MaxValue;
        FVector2 closestPoint = FVector2.Zero; 

        foreach ( FVector2 point in mRoadPoints )
        {
            FixedPointNumber dist = (point - startPos).SqrMagnitude();
            if ( dist < smallestDist )
            {
                smallestDist = dist;
                closestPoint = point;
            }
        }

        return closestPoint;
    }

    // This function does all requests to the underlying pathing sim to get the path between a building and our road network
    GridPathRequest mGridPathRequest = new GridPathRequest();
    /// <summary>
    /// The unit proto used as the pathing agent, loaded lazily on first DrawRoad and reused
    /// afterwards.
    /// </summary>
    ProtoUnit       mPatherUnitProto;

    /// <summary>
    /// The grid points the road network has reached so far. The headquarters entrance seeds it, and
    /// each successful DrawRoad path adds its raw waypoints.
    /// </summary>
    HashSet<FVector2> mRoadPoints = new HashSet<FVector2>();

    /// <summary>
    /// Paths from a building's grid position to the nearest road point with the simulation's grid
    /// pather, then records the path and meshes it. dirtOnly and random are not read here.
    /// </summary>
    private void DrawRoad(Vector3 startPos3d, Vector3? startEntrancePos, bool dirtOnly, Random random, float footprintSize, Vector3 buildingPos)
    {
        if (mPatherUnitProto == null)
        {
            mPatherUnitProto = RTSData.LoadedData.GetProtoObject<ProtoUnit>("civilian_m_01");
        }

        RTSSimulation sim = mBaseModeUX.mSimulation;

        FVector2 startPos;
        mBaseModeUX.TerrainVisual.WorldToGridPosition(startPos3d, out startPos);

        mGridPathRequest.mStartPos = startPos;
        // The target is the nearest point already in the network, so roads branch off each other
        // rather than all running back to the headquarters.
        mGridPathRequest.mTargetPos = GetClosestRoadPoint(startPos);

        // In rare cases, there are buildings already conncted to the road network
        if (mGridPathRequest.mTargetPos.IsZero)
            return;

        mGridPathRequest.mProtoUnit = mPatherUnitProto;
        RTSGridPather pather = sim.Grid.Pather;
        pather.Initialize();
        // Pather.Initialize runs before every request. The shared mGridPathRequest is overwritten
        // on each call.
        GridPath path = pather.UxPath(mGridPathRequest);

        if (path == null)
        {
            return;
        }

        // Raw waypoints join the network so that buildings handled later can path to any cell of
        // this road.
        foreach (GridPath.Waypoint wp in path.RawPathWaypoints)
        {
            mRoadPoints.Add(wp.Position);
        }

        // Determine end point for the spline
        Vector3 targetPos = mBaseModeUX.TerrainVisual.GridToWorldPosition(mGridPathRequest.mTargetPos.x.ToFloat(), mGridPathRequest.mTargetPos.y.ToFloat());

        // The mesh starts at the entrance when the building has one, otherwise at the road point;
        // it ends at the world position of the target cell.
        AddRoadSpline( path, startEntrancePos.HasValue ? startEntrancePos.Value : startPos3d, targetPos, footprintSize, buildingPos);
    }

    public float RoadTextureScalar = 4.0f;
    public float RoadEndCapDist = 1.0f;
    public float RoadWidthVariance = 0.5f;
    public float RoadWidthSpeed = 1.0f;
    public float RoadYOffset = 0.02f;
    public float RoadWanderVariance = 1.0f;
    public float RoadWanderSpeed = 0.5f;
    public float RoadWanderEndCapDist = 8.0f;
    public float FootprintSizeScalar = 2.0f;
    public float FootpringVertexSpacing = 0.4f;
    public float RoadVertexSpacing = 1.0f;
    public float RoadEdgePct = 0.7f;
    List<GameObject> RoadSplineGOs = new List<GameObject>();
    public float RoadVertexSpacingAngleThreshhold = 3.0f;

    public void RemoveRoadSplines()
    {
        for(int i=RoadSplineGOs.Count-1; i>=0; i--)
        {
            GameObject.Destroy(RoadSplineGOs[i]);
        }
        RoadSplineGOs.Clear();
    }


    /// <summary>
    /// Builds a Catmull-style control list from the path, adds straight "pre-spline" points leading
    /// from the start toward the building, then samples the curve adaptively and hands the points
    /// to AddRoadSplineInternal.
    /// </summary>
    public void AddRoadSpline(GridPath path, Vector3 startPos, Vector3 endPos, float footprintSize, Vector3 buildingPos)
    {
        // Compute the footprint size using the distance between this spline points (real-world) and the building center distance
        footprintSize = (startPos - buildingPos).magnitude * FootprintSizeScalar;

        // The footprintSize argument is replaced by twice the start-to-building distance, scaled
        // by FootprintSizeScalar. A start 2.5 units from the building gives 5.
        BuilderTerrain terrain = Anvil.ActiveUX.TerrainVisual;

        List<Vector3> points = new List<Vector3>();

        {
            // add an extra point to get a tangent
            startPos.y = RoadYOffset;
            // Every control point is flattened to RoadYOffset so the strip lies at one height.
            points.Add(startPos);
            points.Add(startPos);

            foreach (GridPath.Waypoint wp in path.Waypoints)
            {
                Vector3 worldPos = terrain.GridToWorldPosition(wp.Position.x.ToFloat(), wp.Position.y.ToFloat());

                worldPos.y = RoadYOffset;
                points.Add(worldPos);
            }

            // add another point to get a tangent
            points.Add(endPos);
            // The start and end are each added twice so the spline's tangent controls equal the
            // real endpoints and the curve passes through them.
            points.Add(endPos);
        }


        if (points.Count > 0)
        {
            LTSpline spline = new LTSpline(points.ToArray());

            // Generate initial spline points
            List<Vector3> splinePoints = new List<Vector3>();

            // Generate hidden pre-spline points for the dropoff point connection
            Vector3 splineDir = buildingPos - startPos;
            // The approach direction is horizontal only, pointing from the road start toward the
            // building centre.
            splineDir.y = 0;
            splineDir.Normalize();

            Vector3 walker = startPos;
            // Truncated count. Footprint size 5 with spacing 0.4 gives 12 points spaced 5/12
            // apart; a size under the spacing adds no points.
            int numPoints = (int)(footprintSize / FootpringVertexSpacing);
            Vector3 pathOffset = splineDir * (footprintSize / numPoints);
            for (int i=0; i<numPoints; i++)
            {
                walker.y = RoadYOffset;
                splinePoints.Add(walker);
                walker += pathOffset;
            }


            // Length over the control points. The doubled endpoints add zero.
            float totalSplineLength = 0.0f;
            for ( int i=1; i<points.Count; ++i )
            {
                totalSplineLength += (points[i] - points[i-1]).magnitude;
            }

            // Parameter step that moves about RoadVertexSpacing world units per sample along the
            // control polyline.
            float pathPixelWidth = 1.0f / totalSplineLength * RoadVertexSpacing;

            Vector3 lastP  = spline.interp(0.0f);
            Vector3 lastSplineDir = Vector3.one;
            // Starts at infinity so the first sample is always kept.
            float angleFromLast = Mathf.Infinity;
            float traversed = 0.0f;
            // Keeps a sample only once the direction change since the last kept point exceeds
            // RoadVertexSpacingAngleThreshhold degrees. Straight runs get few vertices and bends
            // get many.
            while (traversed < 1.0f)
            {               
                Vector3 p = spline.interp(traversed);
                Vector3 splineDirAtP = p - lastP;
                splineDirAtP.Normalize();
                float angleFromLastDir = Vector3.Angle(splineDirAtP, lastSplineDir);

                angleFromLast += angleFromLastDir;
                if (angleFromLast > RoadVertexSpacingAngleThreshhold)
                {
                    splinePoints.Add(p);
                    angleFromLast = 0.0f;
                }
                lastP = p;
                lastSplineDir = splineDirAtP;

                traversed += pathPixelWidth;
            }

            // footprintBulb is on, so the first footprintSize units of the strip widen into a
            // rounded patch at the building.
            AddRoadSplineInternal(splinePoints, true, footprintSize);
        }
    }

    /// <summary>
    /// Cubic ease-in from start to end: start + (end - start) * val^3. For 0 to 1 at 0.5 it gives
    /// 0.125.
    /// </summary>
    private static float easeInCubic(float start, float end, float val)
    {
        end -= start;
        return end * val * val * val + start;
    }
    /// <summary>
    /// Cubic ease-out: start + (end - start) * ((val - 1)^3 + 1). For 0 to 1 at 0.5 it gives 0.875.
    /// </summary>
    private static float easeOutCubic(float start, float end, float val)
    {
        val--;
        end -= start;
        return end * (val * val * val + 1.0f) + start;
    }

    /// <summary>
    /// Turns a point list into a four-vertex-wide strip mesh with noisy edges, tapered ends and an
    /// optional bulb, and adds it to RoadSplineGOs. The list must hold at least one point.
    /// </summary>
    private void AddRoadSplineInternal(List<Vector3> points, bool footprintBulb = false, float footprintSize = 1.0f)
    {
        BuilderTerrain terrain = Anvil.ActiveUX.TerrainVisual;

        int splineIndex = 0;

        {
            // Per point: outer edge, inner edge, inner edge, outer edge, from one side to the
            // other.
            int vertsPerPoints = 4;
            int totalVerts = points.Count * vertsPerPoints;

            // Each segment between neighbouring points has three quads, which is six triangles or
            // 18 indices. For example, 3 points give 12 vertices and 36 indices.
            int numTriPoints = (points.Count - 1) * 6;

            Vector3[] newVertices = new Vector3[totalVerts];
            Color[] newColors = new Color[totalVerts];
            Vector2[] newUVs = new Vector2[totalVerts];
            int[] newTris = new int[numTriPoints * 3];
            Vector3 dir = Vector3.zero;
            float distulative = 0.0f;

            Vector3 lastPoint = points[0];
            float splineLength = 0.0f; 
            // First pass sums the full polyline length, which the end-cap fades need to know the
            // distance remaining.
            for (int index = 0; index<points.Count; ++index)
            {
                Vector3 newPos = points[index];
                splineLength += (newPos - lastPoint).magnitude;
                lastPoint = newPos;
            }

            // Fixed phase offsets. Side one uses midPct and side two uses midWaveLength, so the
            // two edges vary independently; the wander uses pctOffset.
            float midPct = 1.0f;
            float midWaveLength = 7.0f;
            float pctOffset = 2.3f;

            bool isLocked = false;

            // Reset so the second pass measures cumulative distance from the first point again.
            lastPoint = points[0];

            for (int index = 0; index < points.Count; ++index)
            {               
                Vector3 newPos = points[index];
                distulative += (newPos - lastPoint).magnitude;
                lastPoint = points[index];

                float wavelength = distulative * RoadWidthSpeed;
                float wanderWavelength = distulative * RoadWanderSpeed;

                int vertIndex = index * vertsPerPoints;

                // The side vector is the segment direction crossed with up. It keeps its last
                // value when the next point coincides with this one, and it is frozen while
                // isLocked is set inside the bulb.
                if (!isLocked && index < points.Count - 1)
                {
                    Vector3 nextPoint = points[index + 1];
                    if (nextPoint != newPos)
                    {
                        dir = Vector3.Cross((nextPoint - newPos).normalized, Vector3.up);
                    }
                }

                // End cap logic
                //   This actually is enough to clamp the end points to the target tiles / buildings
                float widthScale = RoadWidth * 0.5f;
                // Half-width eases from 0 to full over RoadEndCapDist at both ends. With width 5
                // and cap 1, at 0.5 units in it is 2.5 * 0.875 = 2.1875.
                if (distulative < RoadEndCapDist)
                {
                    widthScale *= easeOutCubic(0.0f, 1.0f, distulative / RoadEndCapDist);
                }
                else if (splineLength - distulative < RoadEndCapDist)
                {
                    widthScale *= easeOutCubic(0.0f, 1.0f, (splineLength - distulative) / RoadEndCapDist);
                }

                // Three sines at 0.7, 1.0 and 1.3 times the frequency are averaged to a value in
                // -1..1 and scaled by RoadWidthVariance to vary side one's width.
                float wavelengthT1 = (wavelength + midPct) * RoadWidthSpeed * 0.7f;
                float wavelengthT2 = (wavelength + midPct) * RoadWidthSpeed;
                float wavelengthT3 = (wavelength + midPct) * RoadWidthSpeed * 1.3f;
                float sinOffsetL2T1 = (Mathf.Sin(wavelengthT1) + Mathf.Sin(wavelengthT2) + Mathf.Sin(wavelengthT3)) / 3.0f * RoadWidthVariance;

                // Same three-sine average at the wander frequency. It shifts both edges sideways
                // together.
                float wanderWavelengthT1 = (wanderWavelength + pctOffset) * RoadWanderSpeed * 0.7f;
                float wanderWavelengthT2 = (wanderWavelength + pctOffset) * RoadWanderSpeed;
                float wanderWavelengthT3 = (wanderWavelength + pctOffset) * RoadWanderSpeed * 1.3f;
                float sinOffsetL3 = (Mathf.Sin(wanderWavelengthT1) + Mathf.Sin(wanderWavelengthT2) + Mathf.Sin(wanderWavelengthT3)) / 3.0f * RoadWanderVariance;
                // The wander ramps linearly to full over RoadWanderEndCapDist from each end so the
                // road meets its endpoints centred.
                if (distulative < RoadWanderEndCapDist)
                {
                    sinOffsetL3 *= distulative / (RoadWanderEndCapDist);
                }
                else if (splineLength - distulative < RoadWanderEndCapDist )
                {
                    sinOffsetL3 *= (splineLength - distulative) / (RoadWanderEndCapDist);
                }

                // Profile-like operation when approaching the perimeter of the tile
                float rampupVal = 0.0f;
                // Within the first footprintSize units, both sides grow by sin(pi * d / size) *
                // size / 2. For size 4 at d = 2 that adds 2 each side, and it falls back to 0 at d
                // = 4.
                if ( footprintBulb == true )
                {
                    if (distulative < footprintSize)
                    {
                        float rampupT = distulative / footprintSize * Mathf.PI;
                        rampupVal = Mathf.Sin(rampupT) * footprintSize * 0.5f;
                        isLocked = true;
                    }
                    else
                    {
                        isLocked = false;
                    }
                }
                 
                // Side 1
                float sideOff1 = widthScale * (1.0f + sinOffsetL2T1);
                // Recomputes the width noise at the second phase for side two.
                wavelengthT1 = (wavelength + midWaveLength) * RoadWidthSpeed * 0.7f;
                wavelengthT2 = (wavelength + midWaveLength) * RoadWidthSpeed;
                wavelengthT3 = (wavelength + midWaveLength) * RoadWidthSpeed * 1.3f;
                sinOffsetL2T1 = (Mathf.Sin(wavelengthT1) + Mathf.Sin(wavelengthT2) + Mathf.Sin(wavelengthT3)) / 3.0f * RoadWidthVariance;

                // Side 2
                float sideOff2 = widthScale * (1.0f + sinOffsetL2T1);

                // Side one is placed along -dir and side two along +dir, so adding to one and
                // subtracting from the other moves the whole strip without changing its width.
                sideOff1 += sinOffsetL3;
                sideOff2 -= sinOffsetL3;

                // The bulb widens both sides equally.
                sideOff1 += rampupVal;
                sideOff2 += rampupVal;
          
                // Inner vertices sit at RoadEdgePct of each side's offset, giving a centre band
                // between two edge bands.
                newVertices[vertIndex + 0] = newPos - dir * sideOff1;
                newVertices[vertIndex + 1] = newPos - dir * sideOff1 * RoadEdgePct;
                newVertices[vertIndex + 2] = newPos + dir * sideOff2 * RoadEdgePct;
                newVertices[vertIndex + 3] = newPos + dir * sideOff2;
 
                // Alpha 0 on the outer vertices and 1 on the inner ones lets the material fade the
                // edges.
                newColors[vertIndex + 0] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
                newColors[vertIndex + 1] = new Color(1.0f, 1.0f, 1.0f, 1.0f);
                newColors[vertIndex + 2] = new Color(1.0f, 1.0f, 1.0f, 1.0f);
                newColors[vertIndex + 3] = new Color(0.0f, 0.0f, 0.0f, 0.0f);

                // UVs are world X/Z times RoadTextureScalar, so the texture lines up across
                // separate strips.
                for (int off = 0; off < vertsPerPoints; ++off)
                {
                    newUVs[vertIndex + off].x = newVertices[vertIndex + off].x * RoadTextureScalar;
                    newUVs[vertIndex + off].y = newVertices[vertIndex + off].z * RoadTextureScalar;
                }

                // The last point has no following segment. The index array is sized for Count-1
                // segments, so it writes no triangles.
                int triIndex = index * 6 * 3;
                if (index != points.Count - 1)
                {
                    // Each quad joins this point's vertex pair (k, k+1) to the next point's pair
                    // (k+4, k+5).
                    newTris[triIndex] = vertIndex + 0;
                    newTris[triIndex + 1] = vertIndex + 1;
                    newTris[triIndex + 2] = vertIndex + 4;

                    newTris[triIndex + 3] = vertIndex + 4;
                    newTris[triIndex + 4] = vertIndex + 1;
                    newTris[triIndex + 5] = vertIndex + 5;

                    newTris[triIndex + 6] = vertIndex + 1;
                    newTris[triIndex + 7] = vertIndex + 2;
                    newTris[triIndex + 8] = vertIndex + 5;

                    newTris[triIndex + 9] = vertIndex + 5;
                    newTris[triIndex + 10] = vertIndex + 2;
                    newTris[triIndex + 11] = vertIndex + 6;

                    newTris[triIndex + 12] = vertIndex + 2;
                    newTris[triIndex + 13] = vertIndex + 3;
                    newTris[triIndex + 14] = vertIndex + 6;

                    newTris[triIndex + 15] = vertIndex + 6;
                    newTris[triIndex + 16] = vertIndex + 3;
                    newTris[triIndex + 17] = vertIndex + 7;
                }
            }

            // Mesh is placed at world origin because its vertices are already in world space.
            GameObject rs = GameObject.Instantiate(terrain.RoadPolystripPrefab);
            rs.transform.SetParent(terrain.Roads.transform, false);
            if (rs != null)
            {
                rs.transform.position = Vector3.zero;
                Mesh m = new Mesh();
                rs.GetComponent<MeshFilter>().mesh = m;
                m.vertices = newVertices;
                m.uv = newUVs;
                m.colors = newColors;
                m.triangles = newTris;
                RoadSplineGOs.Add(rs);

                MeshRenderer mr = rs.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.receiveShadows = true;
                }
            }

            splineIndex++;

        }
    }

    public void ForceFullRepaint()
    {
    }

    /// <summary>
    /// The entry point for rebuilding roads and decorations. A blocking call cancels any run or
    /// queued request and finishes before returning. A non-blocking call is dropped if a request is
    /// already queued, and queued if a run is in progress.
    /// </summary>
    public void Generate(List<RTSSimObject> buildings, bool blocking = false)
    {
        Stopwatch sw = Stopwatch.StartNew();
        if (DisableTerrain) { return; }

        // Cancelling here means a blocking rebuild always works from the list it was given.
        if ( blocking )
        {
            StopCoroutine("GenerateFinish");
            mGenerateInProgress = false;
            mPendingGenerate = false;
            mPendingGenerateBuildings = null;
        }
        else
        {
            // Only one request is queued: later calls made while one waits are ignored until the
            // queued one replays.
            if (mPendingGenerate)
            {
                return;
            }
            // Copies the list so the caller can change its own list afterwards.
            if (mGenerateInProgress )
            {
                mPendingGenerateBuildings = new List<RTSSimObject>(buildings);
                mPendingGenerate = true;
                return;
            }
        }

        // From here the run owns the shared lists until GenerateFinish clears the flag.
        mGenerateInProgress = true;
        GenerateStart();

        // Add the ambient spawns to the road generation system
        RTSBuildModeUX buildModeUX = BuildModeUX;
        if (buildModeUX != null)
        {
           
            RTSBuilderSim simulation = buildModeUX.mBuilderSim;
            if ( simulation != null )
            {
                // Diff our ambient instances and the ones in the simulation
                HashSet<int> unseenHandles = new HashSet<int>(mAmbientSpawns.Keys);
                // Syncs ambient spawns with the simulation. Handles missing locally are requested,
                // and local handles the simulation no longer has are removed without the harvest
                // animation.
                foreach(var kvp in simulation.AmbientManager.AmbientObjects)
                {
                    if ( mAmbientSpawns.ContainsKey(kvp.Key) )
                    {
                        // Seen this ambient instance
                        unseenHandles.Remove(kvp.Key);
                    }
                    else
                    {
                        // New ambient instance
                        AddAmbientSpawn(kvp.Key, kvp.Value.ProtoBuilding);
                    }
                }

                // Remove unseen instances
                if ( unseenHandles.Count > 0 )
                {
                    foreach ( int removeHandle in unseenHandles )
                    {
                        RemoveAmbientSpawn( removeHandle, false );
                    }
                }
            }
        }

        // Filters the simulation objects. Only ones with a UX object, that are not foundations,
        // chest slots, sandbox spawners, or non-blocking decorations and clearables, take part.
        foreach (RTSSimObject obj in buildings)
        {
            RTSBaseObjectUX buildObj = null;

            // Decorations and clearables are skipped unless they are also expansion blockers.
            if (obj.IsExpansionBlocker == false && (obj.IsDecoration || obj.IsClearable))
            {
                // Only dynamic expansion blockers or non-decorative / removeable objects are blockers
                continue;
            }

            if (obj.ProtoUnit.Tags[ProtoUnitTag.SandboxSpawner])
            {
                continue;
            }

            if ( mBaseModeUX.SimIDToUnityMap.TryGetValue(obj.InstanceID, out buildObj) == false )
            {
                continue;
            }

            if (obj.ProtoBuilding.IsFoundation)
            {
                // foundations are not physical objects
                continue;
            }

            if (obj.ProtoBuilding.Family == "chest_slot")
            {
                continue;
            }

            // The HQ seeds the road network
            if (obj.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
            {
                // The headquarters is not added to mBuildings. It only seeds mRoadPoints with its
                // entrance's grid cell, or its sim centre point when it has no entrance.
                RTSBaseObjectUX hqObj = mBaseModeUX.GetUxObjectByInstanceID(obj.InstanceID);
                Vector3? hqEntrancePos = GetBuildingEntrancePoint3d(hqObj);
                FVector2 hqRoadPoint;
                if (hqEntrancePos.HasValue)
                {
                    mBaseModeUX.TerrainVisual.WorldToGridPosition(hqEntrancePos.Value, out hqRoadPoint);
                }
                else
                {
                    hqRoadPoint = hqObj.SimObject.CenterPoint;
                }
                mRoadPoints.Add(hqRoadPoint);
                continue;
            }
            
            // Default paths around everything
            if ( buildObj != null )
            {
                // Walls are handled as expansion blockers. They mark blocker cells and get no road
                // or decoration.
                bool isObjectExpansionBlocker = obj.IsExpansionBlocker || obj.IsWall;

                Vec2i16 buildingPos;
                buildObj.GetGridPosition(out buildingPos);
                // adjacency is the far corner. The loops include both ends, so a footprint of 3 at
                // (10,20) marks x 10..13 and y 20..23, 16 cells.
                Vec2i16 adjacency = buildingPos;
                adjacency += buildObj.Footprint;

                if ( isObjectExpansionBlocker || (Utility.GetNamedChild(buildObj.Visual.gameObject, "road") != null) )
                {
                    // Only the flat indices of the two corners are bounds-checked before the
                    // rectangle is filled.
                    int startIndex = buildingPos.y * mMapSize.x + buildingPos.x;
                    int endIndex = adjacency.y * mMapSize.x + adjacency.x;

                    if (startIndex >= 0 && endIndex < mMapSize.x * mMapSize.y)
                    {
                        for (int y = buildingPos.y; y <= adjacency.y; ++y)
                        {
                            int offset = y * mMapSize.x;
                            for (int x = buildingPos.x; x <= adjacency.x; ++x)
                            {
                                mBlockers.Set(x + offset, true);
                            }
                        }
                    }
                }

                // Every non-blocking building with a visual is connected and decorated, and its
                // cells are marked in the decoration grid.
                if ( isObjectExpansionBlocker == false && buildObj.Visual != null)
                {
                    GenerateAdd(buildObj);

                    // Generate Deco Blockers
                    int startIndex = buildingPos.y * mMapSize.x + buildingPos.x;
                    int endIndex = adjacency.y * mMapSize.x + adjacency.x;

                    if (startIndex >= 0 && endIndex < mMapSize.x * mMapSize.y)
                    {
                        for (int y = buildingPos.y; y <= adjacency.y; ++y)
                        {
                            int offset = y * mMapSize.x;
                            for (int x = buildingPos.x; x <= adjacency.x; ++x)
                            {
                                mDecoBlockers.Set(x + offset, true);
                            }
                        }
                    }
                }

            }
        }

        // Assign our member variable so we know how to handle the Generate() call
        mBlockingCall = blocking;

        // Unity runs a coroutine up to its first yield inside StartCoroutine, so a blocking run,
        // which never yields, completes here. Starting it by name is what allows
        // StopCoroutine("GenerateFinish").
        StartCoroutine("GenerateFinish");
        if (blocking)
        {
            Anvil.Session.ClientMetrics.LogMetric( EVVONEX.Core.TimedMetricTracker.LogLevels.Minimal, "RoadPatchManagerUX.Generate (blocking)", sw.ElapsedMilliseconds );
        }
    }

    /// <summary>
    /// Looks for ambient objects that the simulation reports as being harvested and that have no
    /// workers yet. For each, it creates a harvest indicator once and hands out citizens from the
    /// build mode's pool.
    /// </summary>
    public void AssignCitizensAsNeeded( RTSBuildModeUX buildModeUX )
    {
        if (DisableTerrain) { return; }

        RTSBuilderSim simulation = buildModeUX.mBuilderSim;
        if ( simulation != null )
        {
            // Iterate our map looking for any zing crystal
            foreach ( AmbientSpawn spawn in mAmbientSpawns.Values )
            {
                // Spawns that already have workers are skipped.
                if ( spawn != null && spawn.NumCitizensAssigned > 0 ) { continue; }

                AmbientObjectInstance ambientObject = null;
                if ( simulation.AmbientManager.AmbientObjects.TryGetValue( spawn.Handle, out ambientObject ) )
                {
                    // The indicator is created once per spawn and kept on it.
                    if ( ambientObject.BeingHarvested )
                    {
                        // Indicator
                        if ( spawn.Indicator == null )
                        {
                            GameObject indicator = GameObject.Instantiate(buildModeUX.HarvestableIndicatorPrefab);
                            spawn.Indicator = indicator.GetComponent<HarvestableIndicator>();
                            spawn.Indicator.SetHarvestable( spawn, buildModeUX.TerrainVisual, simulation );
                            mBaseModeUX.AddHarvestableIndicator(spawn.Indicator);
                        }

                        // Harvest sim doesn't know the physical representations of citizens,
                        // so pull from the Unity layer and assign accordingly to the simulation
                        int numCitizenToAssign = 0;

                        // Takes up to numCitizenToAssign citizens from the front of the available
                        // list and stops early if the list empties.
                        for (int index = 0; index < numCitizenToAssign; ++index)
                        {
                            if (buildModeUX.mAvailableCitizens.Count <= 0)
                            {
                                BFDebug.Assert("Unable to assign citizens, all citizens busy");
                            }

                            if (buildModeUX.mAvailableCitizens.Count > 0)
                            {
                                RTSCitizenUX citizen = buildModeUX.mAvailableCitizens[0];
                                buildModeUX.mAvailableCitizens.RemoveAt(0);


                                BFDebug.Assert( !(citizen == null) );

                                if (citizen != null)
                                {
                                    // Only the first citizen assigned, and only more than 2.5
                                    // seconds after build mode started, gets the last StartWork
                                    // argument set to true.
                                    double secondsIntoBuildModeEntry = (System.DateTime.Now - buildModeUX.BuildModeStartTime).TotalSeconds;
                                    citizen.StartWork(spawn, index, index == 0 && secondsIntoBuildModeEntry > 2.5);
                                    spawn.NumCitizensAssigned++;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
