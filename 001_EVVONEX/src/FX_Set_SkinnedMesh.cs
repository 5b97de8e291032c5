/*
 * Once at Start, makes each listed particle system emit from the first SkinnedMeshRenderer found
 * under this object's parent.
 */
using UnityEngine;

public class FX_Set_SkinnedMesh : MonoBehaviour
{
    public ParticleSystem[] fx;

    void Start()
    {
        if (fx.Length < 1) return;
        var skinnedmesh = this.transform.parent.GetComponentInChildren<SkinnedMeshRenderer>();
        if (skinnedmesh != null)
        {
            for (var i = 0; i < fx.Length; i++)
            {
                // The loop stops at the first null entry, so systems listed after it are left
                // unchanged.
                if (fx[i] == null) break;
                var shape = fx[i].shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                shape.skinnedMeshRenderer = skinnedmesh;
            }
        }
    }
}
