/*
 * Applies animator parameters queued on an owning object at the moment an animator state is
 * entered. ParamData collects boolean values and trigger names. OnStateEnter finds the
 * RTSBaseObjectVisual on the animator's parent, takes the ParamData from its UXObject and clears
 * that slot. It then sets only the parameters that pass the MFX_Prefab.HasParameter check on the
 * hash from BFAnimatorUtils.StringToHash.
 */
using System.Collections.Generic;
using UnityEngine;

public class BFAnimStart : StateMachineBehaviour
{
    public sealed class ParamData
    {
        public Dictionary<string, bool> Booleans;
        public List<string> Triggers;

        public bool IsEmpty
        {
            get
            {
                return (Booleans == null || Booleans.Count == 0)
                    && (Triggers == null || Triggers.Count == 0);
            }
        }

        /// <summary>
        /// Returns the same instance so calls can chain; duplicate names are kept, and each copy
        /// fires its trigger again.
        /// </summary>
        public ParamData AddTrigger(string t)
        {
            if (Triggers == null)
            {
                Triggers = new List<string>();
            }

            Triggers.Add(t);
            return this;
        }

        /// <summary>
        /// Setting an existing name again replaces its value rather than adding a second entry.
        /// </summary>
        public ParamData AddBoolean(string t, bool value)
        {
            if (Booleans == null)
            {
                Booleans = new Dictionary<string, bool>();
            }

            Booleans[t] = value;
            return this;
        }
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Requires the animator to sit on a child of the object carrying the visual; a root
        // animator has no parent to read here.
        GameObject go = animator.transform.parent.gameObject;
        RTSBaseObjectVisual visual = go.GetComponent<RTSBaseObjectVisual>();
        if (visual == null)
        {
            Debug.LogWarningFormat(go, "{0} has no Visual component?", go);
            return;
        }
        // if the base object gets destroyed then I guess there won't be a visual?
        if (visual.UXObject == null)
        {
            return;
        }

        ParamData data = visual.UXObject.AnimStartParams;
        visual.UXObject.AnimStartParams = null;
 
        // cleared here, otherwise the owner carries forward the anim start params
        if (data == null)
            return;

        if (data.Booleans != null)
        {
            foreach (var kvp in data.Booleans)
            {
                if (MFX_Prefab.HasParameter(animator, BFAnimatorUtils.StringToHash(kvp.Key)))
                    animator.SetBool(kvp.Key, kvp.Value);
            }
        }

        if (data.Triggers != null)
        {
            foreach (var t in data.Triggers)
            {
                if (MFX_Prefab.HasParameter(animator, BFAnimatorUtils.StringToHash(t)))
                  animator.SetTrigger(t);
            }
        }
    }
}
