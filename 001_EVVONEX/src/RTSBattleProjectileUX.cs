/*
 * Moves a projectile visual from StartPos to EndPos over Duration seconds along a vertical arc,
 * optionally following TargetGO plus an offset. Each Update lerps by the elapsed fraction and
 * raises y by ArcHeight times sin(pi times the fraction), which is zero at both ends and full at
 * the midpoint. It then turns the visual toward its step and counts TimeLeft down. Complete is set
 * when TimeLeft reaches zero or Duration is zero.
 */
using EVVONEX.PELMEVEL.RTS;
using System;
using EVVONEX.Util;
using EVVONEX.UX.RTS;
using EVVONEX.Core.Math;
using UnityEngine;

public class RTSBattleProjectileUx : RTSBaseObjectUX
{
    private const float cImpactThreshold = 0.1f;

    public GameObject TargetGO;

    public Vector3 EndPos;
    public Vector3 StartPos;
    public Vector3 TargetOffset;

    public float Duration = 0;
    public float TimeLeft = 0;
    public float ArcHeight = 0;

    public bool Complete = false;
    public bool TrackTarget = false;

    public RTSSimulation mSimulation;

    public override void CleanUp()
    {
        TargetGO = null;

        base.CleanUp();
    }

    public override void Update()
    {
        base.Update();

        if (Visual == null)
        {
           return;
        }

        if (TargetGO != null && TrackTarget)
        {
            EndPos = TargetGO.transform.position + TargetOffset;
        }

        // A zero duration finishes at once and avoids dividing by zero below.
        if (Duration == 0)
        {
            Complete = true;
            return;
        }

        if (TimeLeft <= 0)
        {
            Complete = true;
        }

        // For example, Duration 2 and TimeLeft 0.5 give 0.75, and an arc of about 0.71 of
        // ArcHeight.
        float perc = 1 - (TimeLeft / Duration);

        Vector3 p = Vector3.Lerp(StartPos, EndPos, perc);

        if (Complete)
        {
            perc = Mathf.Max(perc, -0.5f);
            return;
        }

        // Arc calc
        float cosPerc = (float)System.Math.Sin(System.Math.PI * perc);

        p.y += ArcHeight * cosPerc;

        Transform t = Visual.transform;

        Transform visTran = Visual.transform;
        // Set visual position.
        if (visTran.position != p)
        {
            Vector3 fwd = (p - visTran.position).normalized;
            
            // Rotate to face target only if applicable
            if(fwd.magnitude > 0.00001f) //This check is necessary because fwd may be [0,0,0]
            {
                Quaternion q = Quaternion.LookRotation(fwd);
                Visual.transform.rotation = q;
            }
        }

        if (!p.IsNaN())
        {
            t.position = p;
        }

        TimeLeft -= Time.deltaTime;
    }
}
