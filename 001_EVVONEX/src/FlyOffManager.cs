/*
 * Pools FlyOff instances in three lists: active, free, and a completed staging list. PushFlyOff
 * reuses a free instance or creates one, adds it to the active list and returns a rising integer
 * handle. Each Update sends active fly-offs that have not started once their container is active
 * in the hierarchy, and gathers the finished ones. ProcessCompletedFlyOffs then moves those to the
 * free list after the loop, because removing from the active list inside its foreach would throw.
 */
using EVVONEX;
using EVVONEX.Anvil;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FlyOffManager : MonoBehaviour
{
    private List<FlyOff> mFlyOffListActive;
    private List<FlyOff> mFlyOffListFree;
    private List<FlyOff> mFlyOffsCompleted;
    /// <summary>
    /// Starts at 0 and increases by one per push; Reset starts it again from 0.
    /// </summary>
    private int mFlyOffNextHandle;

    private void Start()
    {
        mFlyOffListActive = new List<FlyOff>();
        mFlyOffListFree = new List<FlyOff>();
        mFlyOffsCompleted = new List<FlyOff>();
        mFlyOffNextHandle = 0;
    }

    private void Update()
    {
        if(mFlyOffListActive.Count > 0)
        {
            foreach(FlyOff flyOff in mFlyOffListActive)
            {
                if(flyOff != null && flyOff.Finished == false && flyOff.Active == false)
                {
                    if(flyOff.Container != null && flyOff.Container.activeInHierarchy)
                    {
                        flyOff.SendFlyOff();
                    }
                }

                if(flyOff.Finished)
                {
                    mFlyOffsCompleted.Add(flyOff);
                }
            }
        }

        ProcessCompletedFlyOffs();
    }

    private void ProcessCompletedFlyOffs()
    {
        foreach(FlyOff flyOff in mFlyOffsCompleted)
        {
            mFlyOffListActive.Remove(flyOff);
            mFlyOffListFree.Add(flyOff);
        }

        mFlyOffsCompleted.Clear();
    }

    /// <summary>
    /// Deactivates every active fly-off, then Start replaces all three lists with empty ones, so
    /// existing instances leave the pool.
    /// </summary>
    public void Reset()
    {
        CancelAllFlyOffs();
        Start();
    }

    public int PushFlyOff(GameObject container, System.Object messageData)
    {
        if(mFlyOffListFree.Count < 1)
        {
            FlyOff flyOff = FlyOff.CreateNewFlyoff(container, messageData);
            mFlyOffListActive.Add(flyOff);
            flyOff.FlyOffHandle = mFlyOffNextHandle;
        }
        else
        {
            bool reset = mFlyOffListFree[0].ResetData(container, messageData, mFlyOffNextHandle);

            if(!reset)
            {
                return -1;
            }

            mFlyOffListActive.Add(mFlyOffListFree[0]);
            mFlyOffListFree.RemoveAt(0);
        }

        // Post-increment returns the handle just assigned: the first push returns 0, the next 1.
        return mFlyOffNextHandle++;
    }

    /// <summary>
    /// The matching fly-off stays in the active list until the next Update sees it as Finished and
    /// moves it to the free list.
    /// </summary>
    public void CancelFlyOff(int index)
    {
        foreach (FlyOff flyOff in mFlyOffListActive)
        {
            if(flyOff.FlyOffHandle == index)
            {
                LeanTween.cancel(flyOff.gameObject);
                flyOff.Deactivate();
            }
        }
        
    }


    public void CancelAllFlyOffs()
    {
        foreach (FlyOff flyOff in mFlyOffListActive)
        {
            if (flyOff != null && flyOff.gameObject != null)
            {
                LeanTween.cancel(flyOff.gameObject);
                flyOff.Deactivate();
            }
        }
    }
}
