/*
 * Plays a building's destruction on entering its death state. The building, which is the
 * animator's parent transform, is moved and rotated, rubble and a destruction effect are spawned,
 * and its large props tilt the opposite way. Prefabs come first from the BuildingDeath visual
 * component and otherwise from the inspector fields; if either prefab is still null, nothing
 * happens.
 */
using UnityEngine;

public class MFX_Building_Death : BFFXStateMachineBehaviour
{
    public const string PrefabKeyRubbleFx = "RubbleFX";
    public const string PrefabKeyDestructionFx = "DestructionFX";

    public override string UxComponentKey { get { return "BuildingDeath"; } }

    [Header("Transform")]
    public float rotate = 0f;
    public float moveY = 0f;
    [Tooltip("In seconds"), Range(0, 5)]
    public float time = 0f;

    [Header("Rubble")]
    [Tooltip("Select FX prefab")]
    public GameObject rubblePrefab;

    [Header("Destruction FX")]
    public GameObject fx;

    private Vector3 scale;

    override public void  OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        var component = GetVisualUxComponent(animator);

        var rubble = GetPrefab(component, PrefabKeyRubbleFx, true) ?? rubblePrefab;
        if (rubble == null)
        {
            return;
        }

        var destrcution = GetPrefab(component, PrefabKeyDestructionFx, true) ?? fx;
        if (destrcution == null)
        {
            return;
        }

        // The animator's Scale float widens the rubble in X and Z only; Scale 2 gives (2, 1, 2).
        float scale = animator.GetFloat("Scale");
        this.scale = new Vector3(scale, 1f, scale);

        Transform building = animator.transform.parent;

        MFX_Prefab.MoveRotate(building, rotate, moveY, time);
        MFX_Prefab.SpawnRubble(building, rubble, this.scale, time);
        MFX_Prefab.Spawn(destrcution, animator.gameObject, false, true, false);

        Transform props = MFX_Prefab.FindDeepChild(animator.transform.parent, "Props");

        if (props == null)
        {
            return;
        }      
        int max = props.childCount;
        
        for (int i = 0; i < max; i++)
        {
            // Props whose names contain "lrg" rotate by -rotate and finish in three quarters of
            // the time, for example 1.5 s when time is 2.
            if (props.GetChild(i).name.Contains("lrg"))
            {
                MFX_Prefab.MoveRotate(props.GetChild(i), -rotate, moveY, time * 0.75f);
            }
        }    
    }
}
