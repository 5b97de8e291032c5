using UnityEngine;

/// <summary>
/// Hides the object's own renderer while enabled and hands its mesh and material to ShadowManager,
/// which draws it batched at the ground point below.
/// </summary>
public class BasicShadow : MonoBehaviour
{
    public LayerMask IgnoreLayers;
    private ShadowInstance _shadowInstance; // purely optimization - reuse memory for material and mesh to avoid new allocations
    private bool _wasRendererEnabled;

    //Surface offset is how far away from the surface the shadow will draw.
    public float SurfaceOffset = 0.1f;

    // Raycast distance, by default being infinity to make sure it projects down to the boundaries of the level. (Used to if it can hit the ground or not.)
    public float RaycastMaxDistance = float.PositiveInfinity;

    /// <summary>
    /// OnEnable runs before Start, so on first enable the instance is created and registered here,
    /// and Setup then finds it already set.
    /// </summary>
    private void OnEnable()
    {
        RegisterShadow();
    }

    private void Start()
    {
        Setup();
    }
    private void OnDisable()
    {
        UnregisterShadow();
    }

    // This is a hack (instead of using Awake) because for some reason the instance data isn't set if the object is not active when the scene
    // wakes. When you subsequently set the object to active, since we're registering the shadow shadow in OnEnable we dunno where we are.
    private void Setup()
    {
        if (_shadowInstance == null)
        {
            _shadowInstance = new ShadowInstance();
            // Only reached if OnEnable ran without creating the instance.
            RegisterShadow();
        }
    }

    private void RegisterShadow()
    {
        if (_shadowInstance == null)
        {
            _shadowInstance = new ShadowInstance();
        }

        Renderer renderer = GetComponent<Renderer>();
        if (renderer == null) { return; }
        // Remembered so UnregisterShadow can restore the renderer to the state it had before the
        // shadow took over.
        _wasRendererEnabled = renderer.enabled;
        renderer.enabled = false;
        
        MeshFilter filter = GetComponent<MeshFilter>();
        // With no mesh the renderer stays hidden and nothing is registered, yet LateUpdate still
        // updates the unregistered instance.
        if (filter == null || filter.sharedMesh == null) { return; }

        _shadowInstance.position = transform.position;
        _shadowInstance.rotation = transform.rotation;
        _shadowInstance.scale    = transform.lossyScale;

        _shadowInstance.mesh     = filter.sharedMesh;
        _shadowInstance.material = renderer.sharedMaterial;
        _shadowInstance.visible  = true;
        _shadowInstance.layer    = gameObject.layer;

        // Registering replaces any earlier entry for this instance, so repeated OnEnable calls do
        // not add duplicates.
        ShadowManager.RegisterShadow(_shadowInstance);
    }

    private void UnregisterShadow()
    {
        if (_shadowInstance != null)
        {
            ShadowManager.UnregisterShadow(_shadowInstance);
            GetComponent<Renderer>().enabled = _wasRendererEnabled;
        }
    }

    // Casts a ray arbitrarily down, and shows the shadow under the object when colliding a type of a flooring element
    private void LateUpdate ()
    {
        if (_shadowInstance != null) 
        {
            // Make the ray cast down
            Vector3 raycastDirection = Vector3.down;

            // Set a starting point of the ray, if the object is too close, make it 10 times as far to make sure it can always project to a floor.
            Vector3 raycastStartPoint = transform.position - raycastDirection * SurfaceOffset * 10;

            // Raycast with the options
            RaycastHit hit = new RaycastHit();

            // When nothing is hit, hit stays default, so the position below is the origin offset;
            // visible is false then and the manager skips it.
            _shadowInstance.visible = Physics.Raycast(raycastStartPoint, raycastDirection, out hit, RaycastMaxDistance, ~(int)IgnoreLayers);

            // If there's a hit, apply the surface offset, changes in level design can immediately affect all shadows
            _shadowInstance.position = hit.point - raycastDirection * SurfaceOffset;
            // World rotation and scale feed a world-space matrix, so they match the object
            // under any parent.
            _shadowInstance.rotation = transform.rotation;
            _shadowInstance.scale    = transform.lossyScale;
        }
    }
}
