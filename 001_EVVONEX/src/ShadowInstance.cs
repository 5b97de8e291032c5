using UnityEngine;

/// <summary>
/// Plain data one shadow hands to ShadowManager: visibility, world transform, mesh, material,
/// render layer.
/// </summary>
public sealed class ShadowInstance
{
    public bool visible;

    public Vector3    position;
    public Quaternion rotation;
    public Vector3    scale;

    public Mesh     mesh;
    public Material material;

    public int layer;
}
