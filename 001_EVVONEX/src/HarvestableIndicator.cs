/*
 * Keeps a floating label over one ambient spawn while it is being harvested, showing the time
 * left. SetHarvestable binds the spawn, terrain and builder sim. Each LateUpdate looks the spawn
 * up by handle in the sim's ambient objects and hides the label when it is unbound, missing, not
 * being harvested or expired; otherwise the text shows the remaining time and the label follows
 * the object.
 */
using System;
using EVVONEX.PELMEVEL.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HarvestableIndicator : MonoBehaviour
{
    public Text TimeLeft;

    public Transform BuilderPanel;

    public GameObject BuilderIcon;

    private bool mSetNumberOfIcons;

    private RectTransform mRectTransform;

    private RoadPatchManagerUX.AmbientSpawn mHarvestable;

    private BuilderTerrain mTerrain;

    private RTSBuilderSim mSimulation;

    /// <summary>
    /// Places the label 100 units above the spawn's GameObject through the active camera and scales
    /// it uniformly by the camera's current scale. It returns without change while anything in that
    /// chain is missing.
    /// </summary>
    public void UpdatePosition()
    {
        if (mTerrain == null || mTerrain.ActiveCamera == null ||
            mHarvestable == null || mHarvestable.GO == null || mHarvestable.GO.transform == null)
        {
            return;
        }
        
        float currentScale = mTerrain.ActiveCameraControl.GetCurrentScale();
        Vector3 position = UIHelpers.PositionOffsetFromGameObject(mTerrain.ActiveCamera, mHarvestable.GO, base.transform, new Vector3(0f, 100f));
        this.mRectTransform.position = position;
        base.gameObject.transform.localScale = new Vector3(currentScale, currentScale, currentScale);
    }

    private void OnDestroy()
    {
        this.mHarvestable = null;
        this.mTerrain = null;
    }

    public void SetHarvestable(RoadPatchManagerUX.AmbientSpawn harvestable, BuilderTerrain terrain, RTSBuilderSim sim)
    {
        this.mRectTransform = base.GetComponent<RectTransform>();
        this.mHarvestable = harvestable;
        this.mTerrain = terrain;
        this.TimeLeft.gameObject.SetActive(true);
        // UpdatePosition reads only the terrain and spawn, so it can run before mSimulation is
        // set. LateUpdate needs all three set.
        this.UpdatePosition();
        this.mSimulation = sim;
    }

    private void LateUpdate()
    {
        if (this.mHarvestable == null)
        {
            base.gameObject.SetActive(false);
            return;
        }
        AmbientObjectInstance ambientObjectInstance;
        if (!this.mSimulation.AmbientManager.AmbientObjects.TryGetValue(this.mHarvestable.Handle, out ambientObjectInstance))
        {
            base.gameObject.SetActive(false);
            return;
        }
        bool beingHarvested = ambientObjectInstance.BeingHarvested;
        base.gameObject.SetActive(beingHarvested);
        if (beingHarvested)
        {
            // Remaining time is the expiry minus the sim clock; at zero or below, the label hides
            // even though the harvest flag is still set.
            TimeSpan timeSpan = ambientObjectInstance.ExpireTime - this.mSimulation.Now;
            if (timeSpan.TotalMilliseconds > 0.0)
            {
                this.TimeLeft.text = UIHelpers.ToTimeString(timeSpan);
            }
            else
            {
                beingHarvested = false;
                base.gameObject.SetActive(false);
            }
        }
        if (beingHarvested && !this.mSetNumberOfIcons)
        {
            this.mSetNumberOfIcons = true;
        }
        if (beingHarvested)
        {
            this.UpdatePosition();
        }
    }
}
