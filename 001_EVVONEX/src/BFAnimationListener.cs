/*
 * Receives named calls from animation events on a unit's model. Most of them look up the
 * RTSBaseObjectVisual in the parents, act on its UX object, and do nothing when that is missing;
 * none keep state here. String arguments are comma-separated lists read by position. The rotation
 * methods take their timing from the StopBlockingRotation event in the playing clips. PickupUnit
 * links a held partner to a child of this model, and ReleasePartner or ThrowUnit unlink both
 * sides. Props are attached and destroyed by child name.
 */
using UnityEngine;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using System;
using System.Collections.Generic;

public class BFAnimationListener : MonoBehaviour
{
    /// <summary>
    /// Returns the time, in seconds from clip start, of the first StopBlockingRotation event in the
    /// current or next clip of any layer, searching layers in order and the current clip before the
    /// next. With no such event it returns the longest of those clips: a 1.2 s current clip and a
    /// 0.8 s next clip give 1.2. With no clips at all it returns float.MinValue.
    /// </summary>
    private float GetTimeToStopBlockingRotationEvent(RTSBaseObjectUX bo)
    {
        float min = float.MaxValue;
        float max = float.MinValue;

        Animator animator = bo.Animator_OnlyUseIfYouKnowWhatYoureDoing;
        for (int i = 0; i < animator.layerCount; ++i)
        {
            // The next clip is included so the event is still found while a transition is blending
            // into the clip that holds it.
            foreach (AnimatorClipInfo[] clipInfos in new List<AnimatorClipInfo[]>() { animator.GetCurrentAnimatorClipInfo(i), animator.GetNextAnimatorClipInfo(i) })
            {
                foreach (AnimatorClipInfo aci in clipInfos)
                {
                    foreach (AnimationEvent ae in aci.clip.events)
                    {
                        if (ae.functionName == "StopBlockingRotation")
                        {
                            return ae.time;
                        }
                    }

                    if (aci.clip.length > max)
                    {
                        max = aci.clip.length;
                    }
                }
            }
        }

        // min is not assigned in the loop, so this always falls back to max.
        if (min == float.MaxValue)
        {
            min = max;
        }

        return min;
    }

    /// <summary>
    /// Sets the block time and the turn start time to the same event time, and records the visual's
    /// current Y rotation as the starting heading. An inactive or disabled animator sets nothing,
    /// since the helper reads its clips.
    /// </summary>
    public void StartAnimatedTurn()
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if (bv != null && bv.UXObject != null)
        {
            RTSBaseObjectUX rboux = bv.UXObject;
            if (rboux != null && rboux.AnimatorIsActiveAndEnabled)
            {
                float blockTime = GetTimeToStopBlockingRotationEvent(rboux);
                rboux.RotationBlockTime = blockTime;
                rboux.RotationTurnBeginTime = blockTime;
                rboux.RotationTurnBeginHeading = rboux.Visual.transform.rotation.eulerAngles.y;
            }
        }
    }

    /// <summary>
    /// Uses the same block time as StartAnimatedTurn, but resets the turn start time to 0 and
    /// leaves the starting heading as it was.
    /// </summary>
    public void StartBlockingRotation()
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if (bv != null && bv.UXObject != null)
        {
            RTSBaseObjectUX rboux = bv.UXObject;
            if (rboux != null && rboux.AnimatorIsActiveAndEnabled)
            {
                float blockTime = GetTimeToStopBlockingRotationEvent(rboux);
                rboux.RotationBlockTime = blockTime;
                rboux.RotationTurnBeginTime = 0;
            }
        }
    }
    /// <summary>
    /// The body is empty: only the time of the event with this name matters, and
    /// GetTimeToStopBlockingRotationEvent reads it from the clip.
    /// </summary>
    public void StopBlockingRotation()
    {
    }

    /// <summary>
    /// Plays only while the active UX is RTSBattleModeUX; in any other mode the call is ignored.
    /// </summary>
    public void PlaySoundBattle(string snd)
    {
        if (EVVONEX.Anvil.Anvil.ActiveUX is RTSBattleModeUX)
        {
            BFAudioManager.PlayCompositeSound(snd, transform);
        }
    }

    public void PlaySound(string snd)
    {
        BFAudioManager.PlayCompositeSound(snd, transform);
    }
    /// <summary>
    /// snd is a key into the sound set reached through the unit's proto and then its UX proto; a
    /// failed type test at any step plays nothing.
    /// </summary>
    public void PlayUnitSound(string snd)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if ((bool)bv)
        {
            if (bv.UXObject.Proto is EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnit pu)
            {
                if (pu.UxId.Proto is EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitUx pux)
                {
                    if (pux.Sounds is EVVONEX.PELMEVEL.RTS.ProtoData.ProtoSoundSet pss)
                    {
                        if (pss.Sounds[snd] is List<string> s)
                        {
                            BFAudioManager.PlayCompositeSound(s, transform, allowMultipleRapidSounds: false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets the hashed trigger on the partner's animator, not on this unit's.
    /// </summary>
    public void SetPartnerTrigger(string trigger)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if ((bool)bv)
        {
            if (bv.UXObject is RTSBattleObjectUX rboux)
            {
                if (rboux.AnimSyncPartner != null)
                {
                    int hash = BFAnimatorUtils.StringToHash(trigger);
                    rboux.AnimSyncPartner.SetAnimTrigger(hash);
                }
            }
        }
    }

    /// <summary>
    /// Clears the partner's back-link and attachment before this unit's own reference, since after
    /// that the partner can no longer be reached from here.
    /// </summary>
    public void ReleasePartner()
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if ((bool)bv)
        {
            if (bv.UXObject is RTSBattleObjectUX rboux)
            {
                if (rboux.AnimSyncPartner != null)
                {
                    rboux.AnimSyncPartner.AnimSyncPartner = null;
                    rboux.AnimSyncPartner.AnimSyncGO = null;
                    rboux.AnimSyncPartner = null;
                }
            }
        }
    }
    /// <summary>
    /// s is "childName[,triggerName]". The partner is attached to the named child of this model, or
    /// to the model's root object when no child has that name. It is marked NotControlledBySim and
    /// given the trigger, which defaults to Flail when only one entry is given.
    /// </summary>
    public void PickupUnit(string s)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if (bv != null && bv.UXObject != null)
        {
            if (bv.UXObject is RTSBattleObjectUX rboux)
            {
                string[] split = s.Split(new char[] { ',' });
                string childGobName = split[0];
                GameObject g = bv.gameObject;

                // You can indicate how to attach to a unit by supplying a gameobject name. ie. m_RightHand_End
                // Refer to the structure of the unit prefabs to indicate what gameObject you want to attach to.
                GameObject namedGO = Utility.GetNamedChild(bv.gameObject, childGobName);

                if(namedGO != null)
                {
                    g = namedGO;
                }

                // If there is an attachToOwner sync partner. Which essentially means that it's being Grabbed by another unit
                if (rboux.AnimSyncPartner != null && rboux.AnimSyncPartner.Visual != null)
                {
                    var targetBattle = rboux.AnimSyncPartner;
                    targetBattle.AnimSyncGO = g;
                    targetBattle.NotControlledBySim = true;

                    var triggerName = "Flail";
                    if (split.Length > 1)
                    {
                        triggerName = split[1];
                    }
                    // Trigger the anim on the attachment victim                        
                    int hash = BFAnimatorUtils.StringToHash(triggerName);

                    // The name is set as a trigger if the partner's animator has one, otherwise as
                    // a bool set to true. With neither, or with the animator off, the partner is
                    // attached but not animated.
                    if (targetBattle.AnimatorIsActiveAndEnabled)
                    {
                        if (targetBattle.HasAnimParameter(hash, AnimatorControllerParameterType.Trigger))
                        {
                            targetBattle.SetAnimTrigger(hash);
                        }
                        else if (targetBattle.HasAnimParameter(hash, AnimatorControllerParameterType.Bool))
                        {
                            targetBattle.SetAnimBool(hash, true);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Clears the partner's links and this unit's reference as ReleasePartner does, and starts the
    /// partner's knockback for the time left until PendingThrowEndTime: an end of 12.5 at game time
    /// 12.0 gives 0.5.
    /// </summary>
    public void ThrowUnit()
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if ((bool)bv)
        {
            if (bv.UXObject is RTSBattleObjectUX rboux)
            {
                if (rboux.AnimSyncPartner != null)
                {
                    var targetBattle = rboux.AnimSyncPartner;
                    targetBattle.AnimSyncPartner = null;
                    targetBattle.AnimSyncGO = null;
                    targetBattle.StartKnockback(targetBattle.PendingThrowEndTime - rboux.BaseModeUX.mSimulation.CurrentGameTime,true);
                    rboux.AnimSyncPartner = null;
                }
            }
        }
    }

    /// <summary>
    /// paramStr is "resource,childName[,parentChild]", and fewer than two entries does nothing. A
    /// child already named childName under the model is destroyed. The resource then loads through
    /// the asset cache, and its instance is parented to parentChild, or to the model's root when
    /// that is absent, keeping its local transform. It is renamed childName so later calls find it.
    /// </summary>
    public void AttachProp(string paramStr)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if ((bool)bv)
        {
            string[] splitStr = paramStr.Split(new char[] { ',' });
            if (splitStr.Length < 2)
                return;

            string resourceName = splitStr[0];
            string gobName = splitStr[1];
            GameObject attachGob = bv.gameObject;
            // There is a custom gobj name specified would be the third entry in the string
            if (splitStr.Length > 2)
            {
                GameObject attachParent = Utility.GetNamedChild(bv.gameObject, splitStr[2]);
                if (attachParent != null)
                {
                    attachGob = attachParent;
                }
            }

            // If there is a existing gob with the same name, destroy it.
            GameObject prop = Utility.GetNamedChild(bv.gameObject, gobName);
            if(prop != null)
            {
                // Destroy the prev attachment
                Destroy(prop.gameObject);
            }

            // Load the new attachment
            UxManager.DefaultAssetCache.LoadAsset<GameObject>(resourceName, bv, (asset) =>
            {
                // A failed load adds nothing, yet the earlier prop has already been destroyed.
                if (asset == null)
                    return;

                GameObject newProp = Instantiate<GameObject>(asset);
                newProp.transform.SetParent(attachGob.transform, false);
                newProp.name = gobName;
            });
        }
    }

    /// <summary>
    /// Only the first comma-separated entry is used, as the name of the child to destroy;
    /// AttachProp's second entry names the same prop.
    /// </summary>
    public void DestroyProp(string paramStr)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if ((bool)bv)
        {
            string[] splitStr = paramStr.Split(new char[] { ',' });
            string gobName = splitStr[0];
            GameObject prop = Utility.GetNamedChild(bv.gameObject, gobName);

            if (prop)
            {
                Destroy(prop);
            }            
        }
    }

    /// <summary>
    /// Forwards projectileNumber to a battle object first, else to a builder troop; any other UX
    /// type is ignored. SpawnGroundFX dispatches the same way.
    /// </summary>
    public void SpawnProjectile(int projectileNumber)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if (bv != null && bv.UXObject != null)
        {
            RTSBattleObjectUX rboux = (bv.UXObject as RTSBattleObjectUX);
            if ( rboux != null )
            {
                rboux.SpawnProjectile(projectileNumber);
            }
            else
            {
                RTSBuilderTroopUX rbtux = (bv.UXObject as RTSBuilderTroopUX);
                if (rbtux != null)
                {
                    rbtux.SpawnProjectile(projectileNumber);
                }
            }
        }
    }

    public void SpawnGroundFX(int projectileNumber)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if (bv != null && bv.UXObject != null)
        {
            RTSBattleObjectUX rboux = (bv.UXObject as RTSBattleObjectUX);
            if (rboux != null)
            {
                rboux.SpawnGroundFX(projectileNumber);
            }
            else
            {
                RTSBuilderTroopUX rbtux = (bv.UXObject as RTSBuilderTroopUX);
                if (rbtux != null)
                {
                    rbtux.SpawnGroundFX(projectileNumber);
                }
            }
        }
    }
    /// <summary>
    /// paramStr is "effect,point1,point2,...". The effect plays once on each attach point with a
    /// zero offset, so an effect name alone plays nothing.
    /// </summary>
    public void PlayEffect(string paramStr)
    {
        RTSBaseObjectVisual bv = GetComponentInParent<RTSBaseObjectVisual>();
        if (bv != null && bv.UXObject != null)
        {
            if (bv.UXObject is RTSBattleObjectUX rboux)
            {                 
                string[] splitStr = paramStr.Split(new char[] { ',' });
                string effectResource = splitStr[0];
                for(int i = 1; i < splitStr.Length; i++)
                {
                    string attachPoint = splitStr[i];                    
                    rboux.ParentBattleUX.PlayEffectOnAttachPoint(effectResource, string.Empty, rboux.Visual.gameObject, attachPoint, Vector3.zero, default(Quaternion));
                }
            }
        }
    }
}
