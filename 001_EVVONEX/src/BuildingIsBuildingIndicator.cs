/*
 * Shows a countdown above a building that is busy with a timed task. SetBuilding caches the rect,
 * building and terrain and places the label once. Each LateUpdate shows it while the sim task is
 * constructing, clearing, upgrading or repairing, or while the family contains "guild". It writes
 * the formatted remaining time and hides the label once that time is zero or less. Clearable
 * objects sit 50 units above their visual and others 100, scaled by the camera.
 */
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using TMPro;
using UnityEngine;

public class BuildingIsBuildingIndicator : MonoBehaviour
{
    public TextMeshProUGUI TimeLeft;
    public Transform BuilderPanel;
    public GameObject BuilderIcon;
    public GameObject SoldierIcon;

    bool mSetNumberOfIcons = false;

    private RectTransform mRectTransform;
    EVVONEX.UX.RTS.RTSBuilderObjectUX mBuilding;

    BuilderTerrain mTerrain;

    public void UpdatePosition()
    {
        // Returns early until SetBuilding has supplied the terrain and building, and after
        // OnDestroy clears them.
        if (mTerrain == null || mTerrain.ActiveCamera == null || mBuilding == null || mBuilding.Visual == null || mBuilding.Visual.transform == null)
        {
            return;
        }

        RTSBuilderObject sim = mBuilding.SimObject as RTSBuilderObject;

        float scale = mTerrain.ActiveCameraControl.GetCurrentScale();
        Vector3 pos;
        // Clearable objects get the lower offset of 50; every other object is lifted 100.
        if (sim != null && sim.IsClearable)
        {
            pos = UIHelpers.PositionOffsetFromWorldObject(mTerrain.ActiveCamera, mBuilding.Visual, transform, new Vector3(0, 50));
        }
        else
        {
            pos = UIHelpers.PositionOffsetFromWorldObject(mTerrain.ActiveCamera, mBuilding.Visual, transform, new Vector3(0, 100));
        }

        mRectTransform.position = pos;
        gameObject.transform.localScale = new Vector3(scale, scale, scale);
    }

    void OnDestroy()
    {
        mBuilding = null;
        mTerrain = null;
    }

    public void SetBuilding(EVVONEX.UX.RTS.RTSBuilderObjectUX building, BuilderTerrain terrain)
    {
        mRectTransform = GetComponent<RectTransform>();
        mBuilding = building;
        mTerrain = terrain;

        TimeLeft.gameObject.SetActive(true);

        UpdatePosition();

    }

    void LateUpdate()
    {
        // mBuilding is dereferenced without a check, so SetBuilding must run before the first
        // frame.
        RTSBuilderObject sim = mBuilding.SimObject as RTSBuilderObject;

        bool isActive = false;
        if (sim == null)
        {
            gameObject.SetActive(false);
            isActive = false;
            return;
        }

        if (sim != null)
        {
            if (sim.Task == RTSBuildingTask.Constructing || sim.Task == RTSBuildingTask.Clearing || sim.Task == RTSBuildingTask.UpgradingBuilding || sim.Task == RTSBuildingTask.Repairing)
            {
                isActive = true;
            }
            else if (sim.ProtoBuilding.Family.Contains("guild"))
            {
                isActive = true;
            } else
            {
                isActive = false;
            }
        }

        gameObject.SetActive(isActive);
        if (isActive)
        {
            System.TimeSpan taskTime = sim.TaskTimeRemaining;

            // Example: 90 seconds left shows the formatted time, while zero hides the label even
            // for a guild.
            if (taskTime.TotalMilliseconds > 0.0f)
            {
                TimeLeft.text = UIHelpers.ToTimeString(taskTime);
            }
            else
            {
                isActive = false;
                gameObject.SetActive(false);
            }
        }

        if (isActive && !mSetNumberOfIcons)
        {
            mSetNumberOfIcons = true;
        }

        if (isActive)
        {
            UpdatePosition();
        }
    }



}
