/*
 * Drives one on-screen citizen through a small state machine that Update runs each frame. Start
 * snaps it to a random wander spot, and Ready idles it with fidgets and occasional wandering.
 * Moving walks a grid path and then closes in on the final target transform, MoveDelay waits, and
 * FadedOut is where a fled citizen stops. StartWork assigns a harvestable spawn or a builder
 * object and calls StartPathfind, which asks the simulation's grid pather for a route; on arrival
 * a work animation is chosen from the target's family and name. GetTargetTransform is the single
 * source of every destination. Setup's asynchronous asset load must finish first, because Visual
 * and mSim are only set in its callback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;

namespace EVVONEX.UX.RTS
{
/// <summary>
/// Just a giant NPC deformable mesh that wanders around the play space.
/// 
/// Do not attempt to build a generic character system like this, it is much easier to just
/// have one serialized script with tons of rules hard coded...just kidding... Please build good systems
/// 
/// EDIT 10/14/14: Added a state machine
/// </summary>
public class RTSCitizenUX : RTSBaseObjectUX
{
	/// <summary>
	/// Seconds between idle fidget rolls, redrawn each time the Ready-state countdown expires;
	/// FIDGET_CHANCE is the probability that a roll actually fires one of the two fidget triggers.
	/// </summary>
	private const float FIDGET_DELAY_MIN = 3.0f;
	private const float FIDGET_DELAY_MAX = 9.0f;
	private const float FIDGET_CHANCE = 0.15f;
	
	/// <summary>
	/// How long should he start in his role before moving randomly?
	/// </summary>
	private const float WANDER_DELAY_MIN = 2f;
	/// <summary>
	/// With WANDER_DELAY_MIN this bounds the Ready countdown before a wander roll; WANDER_CHANCE is
	/// the odds that the roll calls Wander, and GetFleePosition also uses it as the fraction of
	/// grid height where side-edge flee rows begin.
	/// </summary>
	private const float WANDER_DELAY_MAX = 7f;
	private const float WANDER_CHANCE = 0.4f;
	
	/// <summary>
	/// Current cell in grid coordinates; copied from the path follower while walking and recomputed
	/// from the visual's world position on arrival and in every StartPathfind.
	/// </summary>
	private EVVONEX.Core.Math.FVector2 mGridPosition;
	
	/// <summary>
	/// Do you have to move to your next position?
	/// </summary>
	private bool mIsInterpolating;
	
	/// <summary>
	/// Field initializers draw a random starting countdown per instance, so citizens spawned
	/// together do not fidget or wander in lockstep.
	/// </summary>
	private float mWanderDelay = UnityEngine.Random.Range(WANDER_DELAY_MIN, WANDER_DELAY_MAX);
	
	/// <summary>
	/// Building to build on
	/// </summary>
	public RTSBuilderObjectUX mAssignedBuilderObj;
	/// <summary>
	/// When set, takes precedence over mAssignedBuilderObj in GetTargetTransform and in the arrival
	/// animation choice; AssignHarvestable clears the builder object when it sets this.
	/// </summary>
	public RoadPatchManagerUX.AmbientSpawn mAssignedHarvestable;
	private float mFidgetDelay = UnityEngine.Random.Range(FIDGET_DELAY_MIN, FIDGET_DELAY_MAX);
	/// <summary>
	/// Defaults to Start (0), so a new citizen runs the Start placement on its first Update after
	/// the visual exists.
	/// </summary>
	private CitizenState mState;
	
	/// <summary>
	/// Target cell and facing in radians; GetTargetTransform uses them only when neither a builder
	/// object nor a harvestable is assigned, and Wander and Flee write them before pathing.
	/// </summary>
	public EVVONEX.Core.Math.FVector2	mTargetPos;
	public float	mTargetAngle;
	
	/// <summary>
	/// Slot around the assigned target: selects the child "worker_N" or "citizen_N" with N = index
	/// + 1, or an angle on the fallback ring in GetTargetTransform.
	/// </summary>
	private int mBuildingCitizenIndex;
	
	/// <summary>
	/// Animator parameter hashes computed once. Speed is a float, Victory and the fidgets are
	/// triggers, and the rest are bools set on arrival and cleared in StopWork.
	/// </summary>
	public static readonly int cAnimIdBuild = BFAnimatorUtils.StringToHash("Build");
	public static readonly int cAnimIdFarm = BFAnimatorUtils.StringToHash("Farm");
	public static readonly int cAnimIdMining = BFAnimatorUtils.StringToHash("Mining");
	public static readonly int cAnimIdHunt = BFAnimatorUtils.StringToHash("Hunt");
	public static readonly int cAnimIdWorship = BFAnimatorUtils.StringToHash("Worship");
	public static readonly int cAnimIdGatherLow = BFAnimatorUtils.StringToHash("GatherLow");
	public static readonly int cAnimIdClearDebris = BFAnimatorUtils.StringToHash("ClearDebris");
	public static readonly int cAnimIdSpeed = BFAnimatorUtils.StringToHash("Speed");
	public static readonly int cAnimIdVictory = BFAnimatorUtils.StringToHash("Victory");
	public static readonly int cAnimIdFidget_01 = BFAnimatorUtils.StringToHash("Fidget_01");
	public static readonly int cAnimIdFidget_02 = BFAnimatorUtils.StringToHash("Fidget_02");

	public int mHQCitizenIndex;
	
	public static string[] CitizenProtoNames = new string[]{
		"civilian_m_01", 
		"civilian_f_01"
	};
	
	/// <summary>
	/// Walks the path built by StartPathfind, whose Initialize call resets it for each new route;
	/// its DonePathing flag switches Moving into the final approach.
	/// </summary>
	private EVVONEX.PELMEVEL.RTS.GridPathFollower mGridPathFollower =  new PELMEVEL.RTS.GridPathFollower();
	private bool mIsWorking;
	private bool mIsHunting;
	
	private RTSSimulation mSim;
	private bool mIsFleeing;

	private enum CitizenState : int
	{
		Invalid = -1,
		Start = 0,
		Ready = 1,
		MoveDelay = 2,
		Moving = 3,
		FadedOut = 4,
	}

	/// <summary>
	/// True once a fleeing citizen has reached its edge target; Update has no case for this state,
	/// so the citizen does nothing further.
	/// </summary>
	public bool IsFadedOut() { return mState == CitizenState.FadedOut; }
	
	public override void Update() {
		base.Update();
		
		// Nothing runs until Setup's asset callback has created the visual.
		if ( Visual == null )
			return;
		
		switch( mState ) {
		case CitizenState.Start:
			
			// The return value is ignored; if no wander cell is found, mTargetPos keeps its
			// previous value and the citizen is snapped there.
			GetRandomWanderPosition(ProtoUnit, ref mTargetPos);
			mTargetAngle = UnityEngine.Random.value * Mathf.PI * 2;
			
			{
				Vector3 targetPos;
				Quaternion targetRot;
				GetTargetTransform(out targetPos, out targetRot);
				
				// Snapped rather than walked, so a fresh citizen appears already standing in
				// place.
				Visual.transform.position = targetPos;
				Visual.transform.rotation = targetRot;
			}
			
			mState = CitizenState.Ready;
			
			break;
		
		
		case CitizenState.MoveDelay:
			break;
		
		case CitizenState.Moving:
			{
				// Working or fleeing citizens move at four times the proto move speed and
				// wanderers at half; for example, a MoveSpeed of 3 gives 12 per second when
				// working and 1.5 when wandering.
				float speed = 0;
				if (mIsWorking || mIsFleeing) {
					speed = ProtoUnit.MoveSpeed.ToFloat() * 4;
				} else {
					speed = ProtoUnit.MoveSpeed.ToFloat() / 2;
				}
				
				var terrain = BaseModeUX.TerrainVisual;
				// Without terrain there is no grid-to-world conversion; the state stays Moving and
				// the step is retried next frame.
				if(terrain==null) return;
				
				
				// Advances by this frame's distance. The follower's position is copied only while
				// the path is unfinished, so the position after arrival comes from the world
				// transform instead.
				mGridPathFollower.FollowPath(FixedPointNumber.Create(speed * Time.deltaTime), mGridPosition);
				if (!mGridPathFollower.DonePathing) {
					mGridPosition = mGridPathFollower.Position;
				}
				
				
	
				var visual = this.Visual;
				Vector3 startPos = visual.transform.position;
				if (!mGridPathFollower.DonePathing)
				{				
					var newPos = terrain.GridToWorldPosition( mGridPosition.x.ToFloat(), mGridPosition.y.ToFloat() );
					// Keeps the current height, so only the horizontal position follows the path.
					newPos.y = startPos.y;
					{
						visual.transform.position = newPos;
						Quaternion lookRot = Quaternion.LookRotation(visual.transform.position - startPos, Vector3.up);
						// Turns toward the step direction by at most 300 degrees per second
						// instead of snapping.
						visual.transform.rotation = Quaternion.RotateTowards(visual.transform.rotation, lookRot, 300 * Time.deltaTime);
					}
				}
				// The path ends on a grid cell, but the work slot from GetTargetTransform may lie
				// off the grid, so the citizen walks straight to it.
				if (mGridPathFollower.DonePathing) {
					// We have arrived
					Vector3 	targetPos;
					Quaternion	targetRot;
					GetTargetTransform(out targetPos, out targetRot);
					
					targetPos.y = visual.transform.position.y;
					
					Vector3 deltaPosition = targetPos - visual.transform.position;
					float sqrmag = deltaPosition.sqrMagnitude;
					// Compares squared distance with 2*2, so walking continues while more than 2
					// units away; at 1.5 units it counts as arrived and the Ready interpolation
					// covers the rest.
					if (sqrmag > 2*2)  {
						Vector3 nPos = Vector3.MoveTowards(visual.transform.position, targetPos, speed * Time.deltaTime);
						visual.transform.position = nPos;
						visual.transform.rotation = Quaternion.LookRotation(visual.transform.position - startPos, Vector3.up);
						if (AnimatorIsActiveAndEnabled) {
							if (mIsWorking || mIsFleeing) {
								SetAnimFloat(cAnimIdSpeed, 2.0f);
							} else {
								SetAnimFloat(cAnimIdSpeed, 1.0f);
							}
						}
					} else {
						// We are done!
						if (mIsFleeing) {
							mState = CitizenState.FadedOut;
						} else {
							mState = CitizenState.Ready;
							// Hands the remaining distance and the final rotation to the
							// Ready-state interpolation.
							mIsInterpolating = true;
							
							if (AnimatorIsActiveAndEnabled) {
								SetAnimFloat(cAnimIdSpeed, 0.0f);
								if (mAssignedHarvestable != null) {
									ProtoBuilding protoBuilding = mAssignedHarvestable.Proto;
									// Harvest spawns pick an animation by name substring:
									// gold_node mines, animal_ hunts and is remembered so StopWork
									// can play the victory, myth_node worships, and anything else
									// gathers low. The expansion family clears debris, and other
									// families set no work animation.
									switch (protoBuilding.Family) {
									case "harvest":
										if (protoBuilding.Name.Contains("gold_node")) {
											SetAnimBool(cAnimIdMining, true);
										} else if (protoBuilding.Name.Contains("animal_")) {
											SetAnimBool(cAnimIdHunt, true);
											mIsHunting = true;
										} else if (protoBuilding.Name.Contains("myth_node")) {
											SetAnimBool(cAnimIdWorship, true);
										} else {
											SetAnimBool(cAnimIdGatherLow, true);
										}
										break;
									case "expansion":
										SetAnimBool(cAnimIdClearDebris, true);
										break;
									}
								} else if (mAssignedBuilderObj != null) {
									RTSBuilderObject builderObj = mAssignedBuilderObj.SimObject as RTSBuilderObject;
									if (builderObj != null) {
										// Parents the citizen to the building so it follows it,
										// except while the building's task is Clearing.
										if (builderObj.Task != RTSBuildingTask.Clearing && mAssignedBuilderObj != null) {
											SetParent(mAssignedBuilderObj.Visual.gameObject);
										}
										
										ProtoBuilding protoBuilding = mAssignedBuilderObj.ProtoBuilding;
										// Farms use the farm animation, gold mines the mining one,
										// and every other family the build one.
										switch (protoBuilding.Family) {
										case "farm":
											SetAnimBool(cAnimIdFarm, true);
											break;
										case "gold_mine":
											SetAnimBool(cAnimIdMining, true);
											break;
										default:
											SetAnimBool(cAnimIdBuild, true);
											break;
										}
									}
								}
							}
						}
					}
					// Re-syncs the grid cell from the world position, since the follower no longer
					// updates it after the path ends.
					terrain.WorldToGridPosition(visual.transform.position, out mGridPosition);
				} else {
					if (AnimatorIsActiveAndEnabled) {
						if (mIsWorking || mIsFleeing) {
							SetAnimFloat(cAnimIdSpeed, 2.0f);
						} else {
							SetAnimFloat(cAnimIdSpeed, 1.0f);
						}
					}
				}
			}
			break;
		
		case CitizenState.Ready:
			// Moves at 100 units and 300 degrees per second toward the slot until both position
			// and rotation match, then stops interpolating.
			if(mIsInterpolating)
			{
				Vector3 targetPos;
				Quaternion targetRot;
				GetTargetTransform(out targetPos, out targetRot);
				
				targetPos.y = Visual.transform.position.y;
				Visual.transform.position = Vector3.MoveTowards(Visual.transform.position, targetPos, 100 * Time.deltaTime);
				Visual.transform.rotation = Quaternion.RotateTowards(Visual.transform.rotation, targetRot, 300 * Time.deltaTime);
				
				if(Visual.transform.position==targetPos && Visual.transform.rotation==targetRot)
				{
					mIsInterpolating=false;
				}
			}
			// Idle behaviour applies only when the citizen is neither working nor fleeing.
			if (!mIsWorking && !mIsFleeing) {
				// He's just hanging out here
				
				mFidgetDelay -= Time.deltaTime;
				if (mFidgetDelay < 0) {
					mFidgetDelay = UnityEngine.Random.Range(FIDGET_DELAY_MIN, FIDGET_DELAY_MAX);
					// A new delay is drawn whether or not a fidget fires; with chance 0.15 and an
					// average delay of 6 s, that is roughly one fidget every 40 s, split evenly
					// between the two triggers.
					if (AnimatorIsActiveAndEnabled && UnityEngine.Random.value <= FIDGET_CHANCE) {
						if (UnityEngine.Random.value < 0.5F) {
							SetAnimTrigger(cAnimIdFidget_01);
						} else {
							SetAnimTrigger(cAnimIdFidget_02);
						}
					}
				}
				mWanderDelay -= Time.deltaTime;
				if (mWanderDelay < 0) {
					mWanderDelay = UnityEngine.Random.Range(WANDER_DELAY_MIN, WANDER_DELAY_MAX);
					// Same pattern for wandering: an average delay of 4.5 s at chance 0.4 gives
					// about one wander attempt every 11 s.
					if (UnityEngine.Random.value < WANDER_CHANCE) {
						Wander();
					}
				}
			}
			
			break;
		}
	}
	
	/// <summary>
	/// The early return keeps repeat calls from stacking timers. The random 0–2 s delay staggers a
	/// crowd, and the Visual check covers a citizen destroyed while waiting. If no path is found,
	/// mIsFleeing stays set and the state is unchanged.
	/// </summary>
	public void Flee() {
		if (mIsFleeing)
			return;
		mIsFleeing = true;
		BaseModeUX.mTimers.DelayedCall(UnityEngine.Random.Range(0, 2f), (timer3) => {
				if (Visual == null)
					return;
				if (mAssignedBuilderObj != null || mAssignedHarvestable != null) {
					UnassignBuilderObject();
				}

				mTargetAngle = UnityEngine.Random.value * Mathf.PI * 2;
				GetFleePosition(ProtoUnit, ref mTargetPos);
				if( StartPathfind() )
				{
					mState = CitizenState.Moving;
				}
			});
		
	}
	
	/// <summary>
	/// Repaths only a citizen already walking toward this building, because its slot moved with the
	/// building.
	/// </summary>
	public void OnBuildingMoved(RTSBuilderObjectUX building) {
		if (mState == CitizenState.Moving && mAssignedBuilderObj == building) {
			StartPathfind();
		}
	}
	
	/// <summary>
	/// Repaths every moving citizen whose assignment is some other building; the citizen assigned
	/// to the dropped building keeps its route.
	/// </summary>
	public void OnBuildingDropped(RTSBuilderObjectUX building) {
		if (mState == CitizenState.Moving && mAssignedBuilderObj != building) {
			StartPathfind();
		}
	}
	/// <summary>
	/// Checks the harvestable first, then the builder object, then the free target. With an
	/// assignment, the named child slot wins; otherwise a ring is used with radius = half the
	/// footprint width in world units + 2 and angle = 2π·index/CitizenCount. For example, footprint
	/// 4, square size 2, index 1 of 4 gives radius 6, angle π/2 and the local point (0,0,6).
	/// </summary>
	private void GetTargetTransform(out Vector3 position, out Quaternion rotation) {
		if (mAssignedHarvestable != null) {
			GameObject forObj = mAssignedHarvestable.GO;
			GameObject obj;
			if (mIsWorking) {
				obj = forObj.GetNamedChild( "worker_" + (mBuildingCitizenIndex+1) );
			} else {
				obj = forObj.GetNamedChild( "citizen_" + (mBuildingCitizenIndex+1) );
			}
			if (obj != null) {
				position = obj.transform.position;
				rotation = obj.transform.rotation;
			} else {
				ProtoBuilding protoBuilding = mAssignedHarvestable.Proto;
				int maxCitizens = RTSData.ProtoGlobals.CitizenCount;
				float radius = (protoBuilding.Footprint.x * BaseModeUX.TerrainVisual.Grid.SquareSize.x / 2) + 2;
				float angle = Mathf.PI * 2 * ((float)mBuildingCitizenIndex / maxCitizens);
				position = forObj.transform.TransformPoint(new 
				                              Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius));
				
				Vector3 delta = forObj.transform.position - position;
				delta.Normalize();
				// The fallback slot faces back toward the object's centre.
				rotation = Quaternion.LookRotation(delta, Vector3.up);
			}
		} else if (mAssignedBuilderObj != null) {
			RTSBaseObjectVisual forObj = mAssignedBuilderObj.Visual;
			GameObject obj;
			if (mIsWorking) {
				obj = forObj.gameObject.GetNamedChild( "worker_" + (mBuildingCitizenIndex+1) );
			} else {
				obj = forObj.gameObject.GetNamedChild( "citizen_" + (mBuildingCitizenIndex+1) );
			}
			if (obj != null) {
				position = obj.transform.position;
				rotation = obj.transform.rotation;
			} else {
				int maxCitizens = 0;
				if (mAssignedBuilderObj.Building.Task == RTSBuildingTask.UpgradingBuilding) {
					maxCitizens = RTSData.ProtoGlobals.CitizenCount;
				} else {
					maxCitizens = RTSData.ProtoGlobals.CitizenCount;
				}
				
				float radius = (mAssignedBuilderObj.ProtoBuilding.Footprint.x * BaseModeUX.TerrainVisual.Grid.SquareSize.x / 2) + 2;
				float angle = Mathf.PI * 2 * ((float)mBuildingCitizenIndex / maxCitizens);
				position = forObj.transform.TransformPoint(new  
				                              Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius));
				
				Vector3 delta = forObj.transform.position - position;
				delta.Normalize();
				rotation = Quaternion.LookRotation(delta, Vector3.up);
			}
		} else {
			// For an unassigned citizen, the target cell is converted to world space and the yaw
			// comes from mTargetAngle in radians; with no terrain it falls back to the origin and
			// identity rotation.
			BuilderTerrain terrain = BaseModeUX.TerrainVisual;
			if (terrain != null) {
				position = terrain.GridToWorldPosition( mTargetPos.x.ToFloat(), mTargetPos.y.ToFloat());
				rotation = Quaternion.Euler(0, mTargetAngle * Mathf.Rad2Deg, 0);
			} else {
				position = Vector3.zero;
				rotation = Quaternion.Euler(0, 0, 0);
			}
		}
	}
	
	/// <summary>
	/// Returns false without touching the follower if the assigned builder lacks a visual or sim
	/// object, if there is no terrain, or if the pather finds no route; callers then leave the
	/// state as it was.
	/// </summary>
	private bool StartPathfind() {
		if (mAssignedBuilderObj != null) {
			if (mAssignedBuilderObj.Visual == null || mAssignedBuilderObj.SimObject == null)  {
				return false;
			}
		}
		
		var terrain = BaseModeUX.TerrainVisual;
		if (terrain == null)
			return false;
		
		
		EVVONEX.Core.Math.FVector2 targetPos;
		if (mAssignedBuilderObj != null || mAssignedHarvestable != null) {
			Vector3 position;
			Quaternion rotation;
			
			GetTargetTransform(out position, out rotation);
			
			terrain.WorldToGridPosition(position, out targetPos);
		} else {
			targetPos = mTargetPos;
		}
		
		// Starts from where the visual actually stands, so a repath in mid-walk continues from the
		// current spot.
		terrain.WorldToGridPosition( this.Visual.transform.position, out mGridPosition );
		
		var gridReq = new PELMEVEL.RTS.GridPathRequest();
		gridReq.mStartPos = mGridPosition;
		gridReq.mTargetPos = targetPos;
		gridReq.mProtoUnit = ProtoUnit;
		
		var pather = mSim.Grid.Pather;
		// The pather is initialized before every request, and the follower is reset to the new
		// path only when one exists.
		pather.Initialize();
		PELMEVEL.RTS.GridPath gridPath = pather.UxPath(gridReq);
		if (gridPath == null) {
			return false;
		}
		this.mGridPathFollower.Initialize(gridPath, gridReq.mStartPos);
		
		return true;
	}
	
	/// <summary>
	/// Returns true only if every footprint cell is set in placeableCells; an empty cell range
	/// returns false.
	/// </summary>
	private bool IsPositionValidForPlacement(BitSet placeableCells, Vec2i16 gridPos, Vec2i16 footprint)
	{
		bool isValid = false;
		
		foreach( var pair in mSim.Map.Cells(gridPos, footprint, true) )
		{
			int cellIndex = pair.Index;
			
			if( placeableCells[cellIndex] )
			{
				isValid = true;
			}
			else
			{
				isValid = false;
				break;
			}
		}
		
		return isValid;
	}
	
	/// <summary>
	/// Returns true if this unit can accept new orders
	/// </summary>
	/// <value><c>true</c> if this instance is ready; otherwise, <c>false</c>.</value>
	public bool IsReady
	{
		// Also true while the Ready interpolation is still sliding into place.
		get{ return mState==CitizenState.Ready; }
	}
	
	/// <summary>
	/// Get a random WALKABLE position the unit can reach. 
	/// Basically this is he Deployment logic we feed into the Grid Pather on the sim side
	/// </summary>
	/// <returns><c>true</c>, if random deployment located was gotten, <c>false</c> otherwise.</returns>
	/// <param name="pos">Position.</param>
	public bool GetFleePosition(ProtoUnit unit, ref FVector2 pos)
	{
		// About one time in three, picks the first or last column at a row from 40% of the grid
		// height upward; otherwise picks the last row at a random column. For a 40-row grid, side
		// rows are 16 to 38. Cells are chosen only by map bounds; reachability is left to
		// StartPathfind.
		if(unit==null)
		{
			BFDebug.Assert("unit != null");
			return false;
		}
		
		int targetX, targetY;
		if (UnityEngine.Random.value > 0.6666666f) {
			targetX = UnityEngine.Random.value > 0.5F ? 0 : mSim.Map.GridWidth - 1;
			targetY = UnityEngine.Random.Range((int)(mSim.Map.GridHeight * WANDER_CHANCE), mSim.Map.GridHeight - 1);
		} else {
			targetX = UnityEngine.Random.Range(0, mSim.Map.GridWidth - 1);
			targetY = mSim.Map.GridHeight - 1;
		}
		pos = new FVector2(targetX, targetY);
		
		return true;
	}
	
	/// <summary>
	/// Get a random WALKABLE position the unit can reach. 
	/// Basically this is he Deployment logic we feed into the Grid Pather on the sim side
	/// </summary>
	/// <returns><c>true</c>, if random deployment located was gotten, <c>false</c> otherwise.</returns>
	/// <param name="pos">Position.</param>
	public bool GetRandomWanderPosition(ProtoUnit unit, ref FVector2 pos)
	{
		if(unit==null)
		{
			BFDebug.Assert("unit != null");
			return false;
		}
		
		// Builds the candidate cells in this order: HQ placement cells limited to buildable zones,
		// or, with no HQ, deployment cells narrowed to the behaviour's pathable cells; then
		// pathing obstructions are removed, then gutters for myth units, then a wall and
		// foundation box is applied before the random pick.
		ProtoMap 	protoMap = BaseModeUX.mSimulation.Map;
		BitSet		cellsBitSet = null;
		
		// Exclude building placement cells if none have been built as of yet
		RTSBuilderSim builderSim = BaseModeUX.mSimulation as RTSBuilderSim;
		RTSBuilderObject hqObject = (builderSim != null) ? builderSim.GetHeadquarters() : null;
		if (hqObject != null) {
			// reduce the citizens territory (to the HQ)
			protoMap.SetupBuildingPlacementCells(hqObject.ProtoBuilding, ref cellsBitSet);
			protoMap.ConstrainBuildingPlacementCellsToBuildableZones(hqObject.ProtoBuilding, cellsBitSet);
		} else {
			// if no building placement cells exist just use all cells
			protoMap.SetupDeploymentCells( unit, ref cellsBitSet );
		
			ProtoUnitBehavior behavior = unit.BehaviorId.Proto as ProtoUnitBehavior;
			if (behavior != null) {
				behavior.PopulatePathableCells( cellsBitSet, BaseModeUX.mSimulation );
			}
		}
		
		
		cellsBitSet.AndNot( BaseModeUX.mSimulation.Grid.PathingCellObstructions );
		
		if (ProtoUnit.Tags[ProtoUnitTag.Myth]) {
			// Exclude gutters
			cellsBitSet.AndNot( BaseModeUX.mSimulation.Grid.BuildingGutterCells );
		}
		
		// The box starts inverted so the first qualifying building sets it, and both axes use the
		// footprint x. For example, walls at (10,12) with footprint 2 and (20,5) with footprint 4
		// give topLeft (10,5), bottomRight (24,14) and size (14,9).
		var topLeft = new Vec2i16(Int16.MaxValue, Int16.MaxValue);
		var bottomRight = new Vec2i16(Int16.MinValue, Int16.MinValue);
		foreach(var pair in BaseModeUX.mSimulation.InstanceTable)
		{
			RTSBuilderObject builder = pair.Value as RTSBuilderObject;
			if (builder != null) {
				if (builder.IsWall || builder.ProtoBuilding.IsFoundation) {
					if (builder.Position.x > 1) {
						Vec2i16 position = builder.Position.ToVec2i16();
						Int16 buildingFootprint = builder.ProtoBuilding.Footprint.x;
						
						if (topLeft.x > position.x) {
							topLeft.x = position.x;
						} 
						if (topLeft.y > position.y) {
							topLeft.y = position.y;
						}
						if (bottomRight.x < position.x + buildingFootprint) {
							bottomRight.x = (Int16)(position.x + buildingFootprint);
						}
						if (bottomRight.y < position.y + buildingFootprint) {
							bottomRight.y = (Int16)(position.y + buildingFootprint);
						}
					}
				}
			}
		}
		// The box is applied only if at least one building qualified; cells outside it are cleared
		// in a new bitset of the same length.
		if (topLeft.x != Int16.MaxValue) {
			BitSet trimmedBitSet = new BitSet(cellsBitSet.Length, false, true);
			trimmedBitSet.Clear();
			foreach(GridCellPosition cell in protoMap.Cells(topLeft, bottomRight - topLeft, false))
			{
				trimmedBitSet[cell.Index] = cellsBitSet[cell.Index];
			}
			cellsBitSet = trimmedBitSet;
		}
		
		
		// With no candidates, returns false and leaves pos untouched.
		if( cellsBitSet.IsAllClear )
		{
			return false;
		}
		
		
		var footprint = unit.Footprint;
		
		var indicesList = new List<int>(cellsBitSet.SetBitIndices);
		
		// Each failed index is removed, so the loop ends after at most one test per candidate and
		// returns false when all fail.
		while(indicesList.Count > 0)
		{
			int randomIndex = UnityEngine.Random.Range(0, indicesList.Count-1);
			int gridIndex = indicesList[randomIndex];
			Vec2i16 gridCoords;
			protoMap.ConvertGridIndexToGridCoords(gridIndex, out gridCoords);
			
			bool isValid = protoMap.IsPositionValidForPlacement(cellsBitSet, gridCoords, footprint);
			if( isValid)
			{
				pos = gridCoords.ToFVector2();
				
				return true;
			}
			
			indicesList.RemoveAt(randomIndex);
		}
		
		return false;

	}

	/// <summary>
	/// Drops only a builder-object assignment. The state becomes Moving only if both the cell
	/// search and the pathfind succeed, so a failed attempt leaves Ready to try again after the
	/// next delay.
	/// </summary>
	public void Wander() {
		if( mAssignedBuilderObj != null )
		{
			UnassignBuilderObject();
		}
		
		mTargetAngle = UnityEngine.Random.value * Mathf.PI * 2;
		
		if( GetRandomWanderPosition(ProtoUnit, ref mTargetPos) )
		{
			if( StartPathfind() )
			{
				mState = CitizenState.Moving;
			}
		}
	}
	
	/// <summary>
	/// Clearing the builder object makes target resolution use the harvestable; the assignment
	/// stays even if pathfinding fails.
	/// </summary>
	private bool AssignHarvestable(RoadPatchManagerUX.AmbientSpawn obj, int citizenIndex) {
		mAssignedBuilderObj = null;
		mAssignedHarvestable = obj;
		mBuildingCitizenIndex = citizenIndex;
		
		return StartPathfind();
	}
	
	/// <summary>
	/// Assigns the builder object.
	/// </summary>
	/// <returns><c>true</c>, if builder object was assigned, <c>false</c> otherwise.</returns>
	/// <param name="builderObj">Builder object.</param>
	/// <param name="citizenIndex">Citizen index.</param>
	/// <param name="teleport">Won't animate or move the Citizen out, if true</param>
	private bool AssignBuilderObject(RTSBuilderObjectUX builderObj, int citizenIndex, bool teleport = false) {
		mAssignedBuilderObj = null;
		
		mAssignedBuilderObj = builderObj;
		mBuildingCitizenIndex = citizenIndex;
		
		if (teleport) {
			Vector3 targetPos;
			Quaternion targetRot;
			GetTargetTransform(out targetPos, out targetRot);
			
			Visual.gameObject.transform.position = targetPos;
			Visual.gameObject.transform.rotation = targetRot;
			
			SetParent(mAssignedBuilderObj.Visual.gameObject);
			
			return true;
		} else {
			return StartPathfind();
		}
	}
	
	/// <summary>
	/// Clears both targets only; mIsWorking and the animation bools are left to StopWork.
	/// </summary>
	private void UnassignBuilderObject() {
		mAssignedHarvestable = null;
		mAssignedBuilderObj = null;
	}
	
	/// <summary>
	/// Assigns the objects and moves the citizen.
	/// </summary>
	public void StartWork(RoadPatchManagerUX.AmbientSpawn obj, int citizenIndex, bool playSound) {
		// On a failed pathfind, returns with the assignment kept but mIsWorking and the state
		// unchanged.
		if (!AssignHarvestable(obj, citizenIndex)) {
			return;
		}
		
		mIsWorking = true;
		
		mState = CitizenState.Moving;
		
		// Walks under the shared citizens parent; arrival may reparent the citizen to a building.
		SetParent(BaseModeUX.TerrainVisual.CitizensParent);
	}
	
	public void StartWork(RTSBuilderObjectUX obj, int citizenIndex, bool playSound) {
		if (!AssignBuilderObject(obj, citizenIndex)) {
			return;
		}
		
		mIsWorking = true;

		mState = CitizenState.Moving;
		
		SetParent(BaseModeUX.TerrainVisual.CitizensParent);
		
		RTSBuilderObject builderObj = mAssignedBuilderObj.SimObject as RTSBuilderObject;
		if(builderObj!=null && playSound)
		{
			// The build sound plays only when the sim object is an RTSBuilderObject and playSound
			// is set.
			BFAudioManager.PlayCompositeSound( ProtoSoundSet.Build );
		}
	}
	
	public void StopWork() {
		// Exits without changes when the mode or terrain is already gone.
		if (BaseModeUX == null || BaseModeUX.TerrainVisual == null) {
			return;
		}
		
		mIsWorking = false;
		
		mAssignedHarvestable = null;
		// Targets are cleared before Wander so that GetTargetTransform and StartPathfind aim at
		// the random wander cell rather than the old work slot.
		mAssignedBuilderObj = null;
		
		SetParent(BaseModeUX.TerrainVisual.CitizensParent);
		
		if (AnimatorIsActiveAndEnabled) {
			// Reset animation triggers
			SetAnimBool(cAnimIdFarm, false);
			SetAnimBool(cAnimIdBuild, false);
			SetAnimBool(cAnimIdMining, false);
			SetAnimBool(cAnimIdHunt, false);
			SetAnimBool(cAnimIdWorship, false);
			SetAnimBool(cAnimIdGatherLow, false);
			SetAnimBool(cAnimIdClearDebris, false);
		}
		
		Wander();
		
		// After a hunt, the citizen holds in MoveDelay while Victory plays. The gather-low pose is
		// cleared at 5 s and walking resumes at 6 s; mIsHunting is reset right away.
		if (mIsHunting && AnimatorIsActiveAndEnabled) {
			mState = CitizenState.MoveDelay;
			SetAnimTrigger(cAnimIdVictory);
			SetAnimBool(cAnimIdGatherLow, true);
			BaseModeUX.mTimers.DelayedCall(5f, (timer3) => {
				SetAnimBool(cAnimIdGatherLow, false);
			});
			BaseModeUX.mTimers.DelayedCall(6f, (timer3) => {
				mState = CitizenState.Moving;
			});
		} else {
			mState = CitizenState.Moving;
		}
		mIsHunting = false;
	}
	
	/// <summary>
	/// Moves both the parent and the assignment to the replacement building, so citizens stay
	/// attached across the swap.
	/// </summary>
	public void ReplaceBuilding(RTSBuilderObjectUX oldBuilding, RTSBuilderObjectUX newBuilding) {
		if (Visual.transform.parent == oldBuilding.Visual.gameObject.transform) {
			SetParent(newBuilding.Visual.gameObject);
		}
		if (mAssignedBuilderObj == oldBuilding) {
			mAssignedBuilderObj = newBuilding;
		}
	}
	
	public void ChangeUX(string visualName, RTSBaseModeUX baseMode, Action callback) {
		RTSBaseModeUX baseMode2 = baseMode;
		UxManager.UnitAssetCache.LoadAsset<GameObject>(visualName,this, (assetName, asset) => {
			
			if(asset==null)
			{
				BFDebug.Assert(assetName + " failed to load");
				return;
			}
			
			// The old transform is captured before the visual is destroyed, and the new instance
			// is placed at the same pose.
			Vector3		position = Visual.gameObject.transform.position;
			Quaternion	rotation = Visual.gameObject.transform.rotation;
			GameObject.Destroy(Visual.gameObject);
			
			var go = GameObject.Instantiate(asset);
			InitializeVisual(go);
			InitializeAnimator(go);
			
			go.transform.position = position;
			go.transform.rotation = rotation;
			// Set the parent so that it scales with the board
			SetParent(baseMode2.TerrainVisual.CitizensParent);
			
			if (callback != null) {
				callback();
			}
		});
	}
	/// <summary>
	/// The base setup runs first. mSim is assigned only inside the load callback, so pathfinding is
	/// impossible until then; on a load failure it asserts and the callback is never invoked.
	/// </summary>
	public override void Setup(ProtoId protoId, bool isMaxLevel, RTSBaseModeUX baseMode, Action callback) {
		base.Setup(protoId, isMaxLevel, baseMode, callback);
		
		UxManager.UnitAssetCache.LoadAsset<GameObject>(mProtoUX.VisualName,this, (assetName, asset) => {
			if(asset==null)
			{
				BFDebug.Assert(assetName + " failed to load");
				return;
			}
			
			mSim = baseMode.mSimulation;
			var go = GameObject.Instantiate(asset);
			InitializeVisual(go);
			InitializeAnimator(go);
			// Set the parent so that it scales with the board
			SetParent(baseMode.TerrainVisual.CitizensParent);

			if (callback != null) {
				callback();
			}
		});
	}
}
}
