/*
 * Unity component on an RTS object's visual that handles a pulsing selection tint, a
 * bounce-and-slide impulse motion, and an attack range indicator for ranged buildings. The tint
 * uses one static MaterialPropertyBlock. StaticUpdate, called from outside this class, fades and
 * pulses the block's color, while each selected instance's Update raises sAnySelected and applies
 * the block to its cached renderers. StaticUpdate then clears the flag, so the pulse resets once
 * no selected visual has updated since the last call. Impulses set Velocity, which Update
 * integrates per frame until the object rests at y = 0 and the stored callback fires. Range
 * indicators are built from ability ranges found in the simulation and tweened in and out on
 * selection.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;

public class RTSBaseObjectVisual : MonoBehaviour
{
    //Outlets
    [HideInInspector]
    public RTSBaseObjectUX UXObject;

    /// <summary>
    /// Shared material property block used to tint every selected visual
    /// </summary>
    private static MaterialPropertyBlock sSelectedPropertiesBlock = null;

    //Private data
    private bool mIsSelected;
    /// <summary>
    /// Static, so it holds the color of the last renderer gathered by any selection and tints every
    /// selected visual alike; white selects the plain gray pulse.
    /// </summary>
    private static Color mOriginalColor = Color.white;
    /// <summary>
    /// sTime drives the pulse phase, and sSelectionFade ramps the pulse in from 0 to 1.
    /// sAnySelected is raised by selected instances and consumed by StaticUpdate.
    /// </summary>
    private static float sTime = 0;
    private static bool sAnySelected = false;
    private static float sSelectionFade = 0;
    
    private const float SelectPulseSpeed = 1.8f;

    private List<Renderer> mSelectionRenderers = new List<Renderer>();

    //Flying objects data
    public Vector3 Acceleration;
    /// <summary>
    /// Velocity is in local units per frame, not per second; Gravity, Friction and Bounce are
    /// likewise applied once per frame.
    /// </summary>
    public Vector3 Velocity;
    public Vector3 ImpulseDirection;
    public float Mag;
    public float Angle;
    public float Vert;
    public float Gravity = 0.02f;
    public float Friction = 0.94f;
    public float Bounce = 0.2f;
    /// <summary>
    /// One-shot triggers, consumed on the next Update; ApplyImpulse uses Mag, Angle and Vert.
    /// </summary>
    public bool ApplyImpulse;
    public bool ResetPosition;

    /// <summary>
    /// Ground contacts since the last impulse; the first contact plays the impact sound, and each
    /// bounce kick is divided by this count.
    /// </summary>
    private int mBounceCount;
    private Vector3 mOrigScale = Vector3.zero;

    /// <summary>
    /// Invoked once the impulse motion comes to rest; set by ApplyImpulseToObj.
    /// </summary>
    private Action<RTSBaseObjectUX> mCallback;

    //3d shit
    public GameObject Icon3d;

    //Building attack indicator 
    public GameObject BuildingAttackRange = null;
    [HideInInspector]
    public BuildingRangeCtrl RangeCtrl;


    void Start()
    {
        // Ensures the child Animator carries a BFAnimationListener, adding one if it is absent.
        Animator anim = gameObject.GetComponentInChildren<Animator>();
        if (anim != null)
        {
            BFAnimationListener animListener = anim.gameObject.GetComponent<BFAnimationListener>();
            if (animListener == null)
            {
                anim.gameObject.AddComponent<BFAnimationListener>();
            }
        }

        if (sSelectedPropertiesBlock == null)
        {
            sSelectedPropertiesBlock = new MaterialPropertyBlock();
        }
        // Scale that the selection pop returns to.
        mOrigScale = Vector3.one;
    }

    public static void StaticUpdate()
    {
        if (sSelectedPropertiesBlock != null)
        {
            // Fade reaches 1 after about 0.56 s of selection (1 / 1.8). When nothing is selected,
            // both fade and phase snap back to 0.
            if (sAnySelected)
                sSelectionFade += Time.deltaTime * SelectPulseSpeed;
            else
            {
                sSelectionFade = 0;
                sTime = 0;
            }

            if (sSelectionFade > 1)
            {
                sSelectionFade = 1;
            }

            sTime += Time.deltaTime;

            // Pulse period is 2 / 1.8 ≈ 1.11 s, and ratio spans 0 up to the current fade. For
            // white, ratio 0 gives gray 0.9 and ratio 1 gives 1.45.
            float ratio = (float)(Math.Sin(Math.PI * sTime * SelectPulseSpeed) * 0.5f + 0.50f) * sSelectionFade;
            if (mOriginalColor != Color.white)
            {
                // For a tinted original, each channel swings from 0.1 below to 0.5 above its own
                // value.
                float r = Mathf.Lerp(mOriginalColor.r - 0.1f, mOriginalColor.r + 0.5f, ratio);
                float g = Mathf.Lerp(mOriginalColor.g - 0.1f, mOriginalColor.g + 0.5f, ratio);
                float b = Mathf.Lerp(mOriginalColor.b - 0.1f, mOriginalColor.b + 0.5f, ratio);
                sSelectedPropertiesBlock.SetColor("_Color", new Color(r, g, b));
            }
            else
            {
                float c = Mathf.Lerp(0.9f, 1.45f, ratio);
                sSelectedPropertiesBlock.SetColor("_Color", new Color(c, c, c));
            }

            //Reset this
            if (sAnySelected)
                sAnySelected = false;
        }
    }

    void Update()
    {
        if (mIsSelected)
        {
            // Each frame a selected visual re-raises the flag and reapplies the shared block, so
            // all selected renderers show the color StaticUpdate last computed.
            sAnySelected = true;

            //Apply the selected renderer colors
            foreach (Renderer rend in mSelectionRenderers)
            {
                if (rend != null)
                    rend.SetPropertyBlock(sSelectedPropertiesBlock);
            }
        }

        if (ResetPosition)
        {
            ResetPosition = false;
            ResetPositionToSimPosition();
        }

        if (ApplyImpulse)
        {
            ApplyImpulse = false;
            ApplyImpulseToObj(Mag, Angle, Vert);
        }

        // Integration runs only while the object is moving; once Velocity is zeroed at rest, this
        // block is skipped.
        if (Velocity.magnitude > 0)
        {
            Vector3 newPos = transform.localPosition;
            newPos += Velocity;
            bool hitGround = false;
            // Ground is local y = 0. Position is clamped there, and each contact adds an upward
            // kick of Bounce divided by the contact count: 0.2, then 0.1, then about 0.067.
            if (newPos.y <= 0)
            {
                hitGround = true;
                if (mBounceCount == 0)
                    BFAudioManager.PlaySound("impact_bodyfall", gameObject.transform);
                mBounceCount++;
            }
            newPos.y = Math.Max(newPos.y, 0);
            transform.localPosition = newPos;

            // Horizontal speed shrinks 6% per frame, and gravity is subtracted before the bounce
            // is added.
            Velocity.x *= Friction;
            Velocity.z *= Friction;
            Velocity.y -= Gravity;

            if (hitGround && mBounceCount > 0)
            {
                Velocity.y += Bounce / mBounceCount;
            }

            Vector3 velWithoutY = new Vector3(Velocity.x, 0, Velocity.z);

            // Rest requires both horizontal speed at most 0.01 and y exactly 0. Only then is
            // velocity zeroed, which stops further integration, and the callback fires.
            if (velWithoutY.magnitude <= 0.01)
            {
                // Only when we reach the ground and hit 0 for everything call the callback
                if (transform.localPosition.y == 0)
                {
                    Velocity = Vector3.zero;

                    //Fire call back from here
                    if (mCallback != null)
                    {
                        mCallback(UXObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates the indicator at most once, and only for buildings whose unit behavior is a ranged
    /// attacker.
    /// </summary>
    public void TryAndSetBuildingRange()
    {   
        if (UXObject != null && UXObject.ProtoBuilding != null && BuildingAttackRange == null)
        {
            var behaviorProto = UXObject.ProtoUnit.BehaviorId.Proto as ProtoUnitBehavior;

            if (behaviorProto != null && behaviorProto.IsRangedAttacker)
            {
                SetBuildingRangeBuildMode();
            }
        }
    }

    public void OnObjectSelected()
    {   
        // The range attempt runs before the expansion blocker check, so blockers can still get an
        // indicator built, but they are never marked selected.
        TryAndSetBuildingRange();

        // We don't want the expansch blocker to UX as being selectable for now
        if (UXObject != null && UXObject.ProtoBuilding != null && UXObject.ProtoBuilding.IsExpansionBlocker)
        {
            return;
        }

        mIsSelected = true;
        // Renderers are gathered only on the first selection after a deselect, which clears the
        // list. Particle renderers and materials without _Color are skipped because the block only
        // sets _Color.
        if (mSelectionRenderers.Count == 0)
        {
            Renderer[] rends = gameObject.GetComponentsInChildren<Renderer>();

            foreach (Renderer rend in rends)
            {
                // ignore particle systems, or ones that don't have "color" in the shader
                if (rend.GetType() == typeof(ParticleSystemRenderer))
                    continue;
                if (rend.material.HasProperty("_Color") == false)
                    continue;

                mSelectionRenderers.Add(rend);
                mOriginalColor = rend.material.color;
            }
        }

        // Pops to 110% over 0.3 s, then back to the original scale. The delayed callback checks
        // this against null because the object may be destroyed within the delay.
        LeanTween.scale(gameObject, mOrigScale * 1.1f, 0.3f).setEase(LeanTweenType.easeInOutSine);
        Anvil.ActiveUX.mTimers.DelayedCall(0.3f, (timer3) =>
        {
            if(this != null && gameObject != null)
                LeanTween.scale(gameObject, mOrigScale, 0.3f).setEase(LeanTweenType.easeInOutSine);
            return;
        });

        ToggleBuildingRange(true);
    }

    public void OnObjectDeselected()
    {
        //Turn off selection
        if (mIsSelected)
        {
            mIsSelected = false;

            // A null block removes the tint, restoring each renderer's own material values.
            foreach (Renderer rend in mSelectionRenderers)
            {
                if (rend != null)
                    rend.SetPropertyBlock(null);
            }
            mSelectionRenderers.Clear();
        }

        ToggleBuildingRange(false);
    }

    void OnDestroy()
    {
        UXObject = null;
        mCallback = null;
    }

    private void ResetPositionToSimPosition()
    {
        //This will force the object to resync to the 
        //where it is simulated at, this will cancel any ongoing tweens

        UXObject.SetToSimPosition();
    }

    /// <summary>
    /// Showing activates the indicator and scales it up from zero; hiding scales it to zero first
    /// and deactivates it only when the tween completes.
    /// </summary>
    public void ToggleBuildingRange(bool on)
    {
        if (BuildingAttackRange == null)
        {
            return;
        }

        if (on)
        {   
            BuildingAttackRange.transform.localScale = Vector3.zero;

            BuildingAttackRange.SetActive(on);

            LTDescr descr = LeanTween.scale(BuildingAttackRange, Vector3.one, 0.35f);
            descr.setEase(LeanTweenType.easeInBack);
        }
        else
        {
            LTDescr descr = LeanTween.scale(BuildingAttackRange, Vector3.zero, 0.35f);
            descr.setEase(LeanTweenType.easeOutBack);
            descr.setOnComplete(() =>
            {
                BuildingAttackRange.SetActive(on);
            });
        }
    }

    /// <summary>
    /// Build-mode lookup: refreshes the emulated battle simulation and finds the defender unit
    /// built by this object's sim object. No ability, or a max range at or below zero, leaves no
    /// indicator.
    /// </summary>
    public void SetBuildingRangeBuildMode()
    {
        UxManager uxManager = Anvil.UxManager;
        uxManager.RefreshBattleSimEmulation();    
        foreach (var unit in uxManager.EmulatedBattleSim.DefenderUnits)
        {
            if (unit.IsRangedAttacker && unit.BuilderObject.Equals(this.UXObject.SimObject))
            {
                var ability = unit.CurrentAbilityUsageOrFirstNonPassiveAbility;

                if (ability == null)
                {
                    return;
                }

                var maxDist = ability.MaxRange;
                var minDist = ability.MinRange;

                if (maxDist <= FixedPointNumber.Zero)
                {
                    return;
                }

                InstanceBuildingRange(minDist.ToFloat(), maxDist.ToFloat());

                break;
            }
        }
    }

    /// <summary>
    /// Battle-mode lookup matches the defender unit to this object's sim object directly, using the
    /// live battle simulation.
    /// </summary>
    public void SetBuildingRangeBattleMode()
    {
        foreach (var unit in Anvil.BattleSim.DefenderUnits)
        {
            if (unit.IsRangedAttacker && unit.Equals(this.UXObject.SimObject))
            {
                var ability = unit.CurrentAbilityUsageOrFirstNonPassiveAbility;

                if (ability == null)
                {
                    return;
                }

                var maxDist = ability.MaxRange;
                var minDist = ability.MinRange;

                if (maxDist <= FixedPointNumber.Zero)
                {
                    return;
                }

                InstanceBuildingRange(minDist.ToFloat(), maxDist.ToFloat());

                break;
            }
        }
    }

    /// <summary>
    /// Instantiates the prefab under the visual with its local transform values kept, hidden until
    /// ToggleBuildingRange shows it. Ranges convert from sim to world units, so max 5 at scale 2
    /// becomes 10; SetRange takes max first.
    /// </summary>
    public void InstanceBuildingRange(float minRange, float maxRange)
    {
        //Init
        BuildingAttackRange = GameObject.Instantiate(Anvil.ActiveUX.BuildingRangePrefab);
        BuildingAttackRange.transform.SetParent(UXObject.Visual.transform, false);
        BuildingAttackRange.SetActive(false);
        RangeCtrl = BuildingAttackRange.GetComponent<BuildingRangeCtrl>();

        if (RangeCtrl == null)
        {
            return;
        }

        var simScaleVector = Anvil.ActiveUX.TerrainVisual.SimUnitsToWorldUnitsScale1D;

        RangeCtrl.SetRange(maxRange * simScaleVector, minRange * simScaleVector);
    }

    public void ApplyImpulseToObj(float mag, float angleInRads, float vert = 0.2f, Action<RTSBaseObjectUX> cb = null)
    {
        // Angle is in radians in the x-z plane: 0 points along +x and π/2 along +z. The bounce
        // count is reset, and the callback replaces any previous one.
        Velocity = new Vector3((float)(mag * System.Math.Cos(angleInRads)), vert, (float)(mag * System.Math.Sin(angleInRads)));

        mBounceCount = 0;
        mCallback = cb;
    }

    public void SetDiffuseMaterial(Material defenseMat)
    {
        // Replaces the shared material on the first skinned mesh found in the hierarchy only.
        SkinnedMeshRenderer skinMesh = GetComponentInChildren<SkinnedMeshRenderer>();
        if (skinMesh != null)
            skinMesh.sharedMaterial = defenseMat;
    }


    /// <summary>
    /// Strips Unity's (Clone) suffix and prefixes the SimID, so Tower(Clone) with SimID 42 becomes
    /// 42 Tower.
    /// </summary>
    public void ChangeInstanceNameForEditor()
    {
        if (UXObject == null)
            return;

        string tempName = gameObject.name;            

        tempName = tempName.Replace("(Clone)", string.Empty);
        tempName = tempName.Insert(0, string.Format("{0} ", UXObject.SimID));

        gameObject.name = tempName;
    }
}
