/*
 * Static helpers that animation state behaviours call to find bones, look up effect assets, spawn
 * and move effect objects, and animate renderer emission. Asset lookups climb from an animator to
 * an RTSBaseObjectVisual, whose ProtoUx maps a key to an asset name, and then load that name from
 * UxManager.AssetCaches. Most motion, colour and timing work is handed to LeanTween, so these
 * methods return before the effect finishes and the remaining steps run in tween callbacks.
 * Several methods randomise transforms with UnityEngine.Random, so each call gives a different
 * layout.
 */
using UnityEngine;
using System;
using EVVONEX.UX;
using EVVONEX;

public static class MFX_Prefab 
{
    /// <summary>
    /// Scans every parameter and compares its nameHash with paramId, so callers pass the value of
    /// Animator.StringToHash for the name, as MFX_Set_Int does. A disabled animator yields false
    /// even when the parameter exists.
    /// </summary>
    public static bool HasParameter(this Animator animator, int paramId) 
    {
        bool found = false;
        if(!animator.isActiveAndEnabled)//if the animator is disabled there is no reason to try anyway
        {
            return false;
        }

        for (int i = 0; i < animator.parameterCount; i++)
        {
            if(animator.GetParameter(i).nameHash == paramId)
            {
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Function to find a child from given parent name
    /// </summary>
    public static Transform FindDeepChild(this Transform parent, string name)
    {
        // Checks the direct children first at each level, then descends depth first through the
        // children in order. For the name "hand" with matches at both Root/Arm/hand and
        // Root/Leg/Foot/hand, the Arm branch is visited first and its match is returned. Returns
        // null when nothing matches.
        Transform resultOr = parent.Find(name);

        if (resultOr != null)
            return resultOr;

        foreach (Transform child in parent)
        {
            resultOr = FindDeepChild(child, name);

            if (resultOr != null)
                return resultOr;
        }

        return null;
    }

    public static GameObject GetFXPrefab(Animator animator, string key)
    {
        // Returns null at each failed step: no animator or key, no RTSBaseObjectVisual on the
        // animator or above it, or no prefab name for the key from ProtoUx. Otherwise the cached
        // asset of that name is loaded as a GameObject.
        if (animator == null || string.IsNullOrEmpty(key))
            return null;
        RTSBaseObjectVisual baseObject = animator.GetComponentInParent<RTSBaseObjectVisual>();
        if (baseObject == null)
            return null;
        string prefabName = baseObject.UXObject.ProtoUx.GetFXPrefabName(key);
        if (string.IsNullOrEmpty(prefabName))
            return null;
        return UxManager.AssetCaches.GetAsset<GameObject>(prefabName);
    }

    public static Material GetFXMaterial(Animator animator, string key)
    {
        // Follows the same lookup chain as GetFXPrefab, but resolves the key through
        // GetFXMaterialName and loads a Material.
        if (animator == null || string.IsNullOrEmpty(key))
            return null;
        RTSBaseObjectVisual baseObject = animator.GetComponentInParent<RTSBaseObjectVisual>();
        if (baseObject == null)
            return null;
        string materialName = baseObject.UXObject.ProtoUx.GetFXMaterialName(key);
        if (string.IsNullOrEmpty(materialName))
            return null;
        return UxManager.AssetCaches.GetAsset<Material>(materialName);
    }

    /// <summary>
    /// Spawn an fx to a specific spawn point
    /// </summary>
    /// <param name="fxPrefab">prefab to be instantiated</param>
    /// <param name="bone">bone location of the transform</param>
    /// <param name="parent">parent the transform to the bone</param>
    /// <param name="ignoreBoneRotation">combine prefab and bone rotation?</param>
    public static GameObject Spawn(GameObject fxPrefab, GameObject bone, bool parent, bool ignoreBoneRotation, bool constrainToFloor)
    {
        Vector3 boneLocation = bone.transform.position;

        // The bone's rotation is either replaced by identity or copied through its Euler angles,
        // so the prefab spawns either upright or turned to match the bone.
        Quaternion boneRotation = new Quaternion();
        if (ignoreBoneRotation)
        {
            boneRotation = Quaternion.identity;
        }
        else
        {
            boneRotation.eulerAngles = bone.transform.eulerAngles;
        }

        GameObject fxInstance = UnityEngine.Object.Instantiate(fxPrefab, boneLocation, boneRotation);

        // When parented, the instance follows the bone and its local offset is zeroed. Otherwise
        // it hangs under the bone's top-level root, and because setting transform.parent keeps the
        // world position, it stays where the bone was at spawn.
        if (parent)
        {
            fxInstance.transform.parent = bone.transform;
            fxInstance.transform.localPosition = Vector3.zero;
        }
        else
        {
            fxInstance.transform.parent = bone.transform.root;
        }

        // This runs after parenting, so the world height is forced to 0 whichever parent was
        // chosen.
        if (constrainToFloor)
        {
            Vector3 pos = fxInstance.transform.position;
            fxInstance.transform.position = new Vector3(pos.x, 0, pos.z);
        }

        return fxInstance;
    }

    /// <summary>
    /// The callback runs later, so there is no instance to hand back when this returns.
    /// </summary>
    public static void DelayedSpawn(float time, GameObject fxPrefab, GameObject bone, bool parent, bool ignoreBoneRotation, bool constrainToFloor)
    {
        // LeanTween runs the callback after time seconds. The null check uses Unity's overloaded
        // equality, so a bone destroyed in the meantime makes the spawn quietly skip.
        LeanTween.delayedCall(time, delegate (object f)
        {
            if (bone == null)
            {
                return;
            }

            Spawn(fxPrefab, bone, parent, ignoreBoneRotation, constrainToFloor);
        });
    }

    /// <summary>
    /// Generate rubble (Siege Towers)
    /// </summary>
    /// <param name="parent">Original Parent</param>
    /// <param name="rubblePrefab">Rubble Prefab</param>
    public static void SpawnRubble(Transform parent, GameObject rubblePrefab, Vector3 scale, float time)
    {
        // The prefab is instantiated with no position, then made a sibling of parent at parent's
        // world position and scaled. It then drops with a bouncing ease to local height 0 over
        // time seconds.
        GameObject rubble = GameObject.Instantiate(rubblePrefab);
        rubble.transform.parent = parent.transform.parent;
        rubble.transform.position = parent.position;
        rubble.transform.localScale = scale;
        LeanTween.moveLocalY(rubble.gameObject, 0, time).setEase(LeanTweenType.easeInBounce);
    }

    /// <summary>
    /// Generate tiled rubble
    /// </summary>
    /// <param name="parent">Original Parent</param>
    /// <param name="rubblePrefab">Rubble Prefab</param>
    public static void spawnRubble(Transform parent, GameObject rubblePrefab, int num, Vector2 spread, Vector2 sRange, float time)
    {
        // An empty container named after the parent plus "_Rubble" is made a sibling of the
        // parent, and num prefab copies go under it.
        GameObject rubble = new GameObject(parent.name + "_Rubble");
        rubble.transform.parent = parent.transform.parent;
        rubble.transform.position = parent.transform.localPosition;
        for (int i = 0; i < num; i++)
        {
            GameObject rubbleChild = GameObject.Instantiate(rubblePrefab);
            rubbleChild.transform.parent = rubble.transform;
            // Each piece starts 3 units below the container at a random x and z, both drawn from
            // the same spread range, then rises to local height 0. With spread (-2, 2) the pieces
            // fill a 4 by 4 square.
            rubbleChild.transform.localPosition = new Vector3(UnityEngine.Random.Range(spread.x, spread.y), -3f, UnityEngine.Random.Range(spread.x, spread.y));
            float yRot = UnityEngine.Random.Range(0f, 360f);
            float size = UnityEngine.Random.Range(sRange.x, sRange.y);
            rubbleChild.transform.localEulerAngles = new Vector3(0f, yRot, 0f);
            // Only x and z are scaled by the random size while y stays 1, so pieces get wider
            // without getting taller.
            rubbleChild.transform.localScale = new Vector3(size * 1, 1, size * 1);
            LeanTween.moveLocalY(rubbleChild.gameObject, 0f, time).setEase(LeanTweenType.easeInBounce);
        }
    }

    public static void MoveRotate(Transform building, float rot, float pos, float time)
    {
        // Rotation about X and local height tween at the same time over the same duration, with an
        // ease-out for the tilt and an ease-in for the drop.
        LeanTween.rotateX(building.gameObject, rot, time).setEase(LeanTweenType.easeOutQuad);
        LeanTween.moveLocalY(building.gameObject, pos, time).setEase(LeanTweenType.easeInQuad);
    }

    

    /// <summary>
    /// Generate tiled rubble from bone location
    /// </summary>
    /// <param name="rubblePrefab">Rubble Prefab</param>
    public static void spawnRubble(GameObject rubblePrefab, int num, float time, Vector2 pRange, Vector2 sRange, Animator anim)
    {
        // The animator's world position is read once. Each piece is placed in world space around
        // it, offset by pRange on x and z, at world height -3, and then its local height tweens to
        // 0.15.
        Vector3 spawn = anim.transform.position;
        GameObject rubble = new GameObject(anim.gameObject.name + "_Rubble");
        // The container hangs under the animator's top-level root rather than under the animator
        // itself.
        rubble.transform.parent = anim.transform.root;
        for (int i = 0; i < num; i++)
        {
            GameObject rubbleChild = GameObject.Instantiate(rubblePrefab);
            rubbleChild.transform.parent = rubble.transform;
            rubbleChild.transform.position = new Vector3(spawn.x + UnityEngine.Random.Range(pRange.x, pRange.y), -3f, spawn.z + UnityEngine.Random.Range(pRange.x, pRange.y));
            float size = UnityEngine.Random.Range(sRange.x, sRange.y);
            rubbleChild.transform.localScale = new Vector3(size * 1, 1, size * 1);
            LeanTween.moveLocalY(rubbleChild.gameObject, 0.15f, time).setEase(LeanTweenType.easeInBounce);
        }
    }

    public static void MoveRotate(GameObject building, float rot, float rotTime, float pos, float posTime)
    {
        // Works like the Transform overload, but the rotation and the height each take their own
        // duration.
        LeanTween.rotateX(building, rot, rotTime).setEase(LeanTweenType.easeOutQuad);
        LeanTween.moveLocalY(building, pos, posTime).setEase(LeanTweenType.easeInQuad);
    }

    public static void Move(GameObject obj, Vector3 pos, float posTime)
    {
        LeanTween.moveLocal(obj, pos, posTime);
    }

    public static void MoveSine(GameObject obj, float pos, float posTime)
    {
        // A repeat count of -1 makes the spring-eased slide loop without end, and loop-clamp
        // restarts each cycle from the start value instead of reversing.
        LeanTween.moveLocalX(obj, pos, posTime)
        .setEase(LeanTweenType.easeSpring)
        .setLoopClamp()
        .setRepeat(-1);
    }

    public static void RandomSize(GameObject fx, float minSize, float maxSize)
    {
        // One random value drives all three axes, so the scale stays uniform. RandomSizeV below
        // draws each axis separately.
        float scaleRan = UnityEngine.Random.Range(minSize, maxSize);
        fx.gameObject.transform.localScale = new Vector3(scaleRan, scaleRan, scaleRan);
    }

    public static void RandomSizeV(GameObject obj, Vector3 minSize, Vector3 maxSize)
    {
        float x = UnityEngine.Random.Range(minSize.x, maxSize.x);
        float y = UnityEngine.Random.Range(minSize.y, maxSize.y);
        float z = UnityEngine.Random.Range(minSize.z, maxSize.z);
        obj.gameObject.transform.localScale = new Vector3(x, y, z);
    }

    /// <summary>
    /// Each axis is drawn independently between its min and max, and the result is relative to the
    /// object's parent. RandomRotationV below does the same for local Euler angles.
    /// </summary>
    public static void RandomPositionV(GameObject obj, Vector3 minPos, Vector3 maxPos)
    {
        float X = UnityEngine.Random.Range(minPos.x, maxPos.x);
        float Y = UnityEngine.Random.Range(minPos.y, maxPos.y);
        float Z = UnityEngine.Random.Range(minPos.z, maxPos.z);
        obj.gameObject.transform.localPosition = new Vector3(X, Y, Z);
    }

    public static void RandomRotationV(GameObject obj, Vector3 minRot, Vector3 maxRot)
    {
        float X = UnityEngine.Random.Range(minRot.x, maxRot.x);
        float Y = UnityEngine.Random.Range(minRot.y, maxRot.y);
        float Z = UnityEngine.Random.Range(minRot.z, maxRot.z);
        obj.gameObject.transform.localEulerAngles = new Vector3(X, Y, Z);
    }

    /// <summary>
    /// Shake Catapult:: on death
    /// </summary>
    public static void CatapultDeath(GameObject catapult, float height, float time, float oPos)
    {
        // The second tween starts only from the first one's completion callback. The object rises
        // to height, then falls back to oPos over twice the time with a bounce.
        LeanTween.moveLocalY(catapult, height, time).setEase(LeanTweenType.easeOutCirc).setOnComplete(delegate ()
        {
            LeanTween.moveLocalY(catapult, oPos, time * 2f).setEase(LeanTweenType.easeOutBounce);
        });
    }

    public static void Emission(Renderer renderer, Color colorA, Color colorB, float time, int option = 0)
    {
        // The property block carries the tweened colour, so the material's own emission colour is
        // not rewritten. The _EMISSION keyword is turned on for the tween and off again when it
        // ends, so the glow does not stay once colorB is reached.
        MaterialPropertyBlock matBlock = new MaterialPropertyBlock();
        int emissionId = Shader.PropertyToID("_EmissionColor");
        renderer.material.EnableKeyword("_EMISSION");

        LeanTween.value(renderer.gameObject, colorA, colorB, time).setOnUpdate((Color emission) => {
            matBlock.SetColor(emissionId, emission);
            renderer.SetPropertyBlock(matBlock);
        }).setOnComplete(delegate () {
            renderer.material.DisableKeyword("_EMISSION");
        });
    }

    /// <summary>
    /// Animate emission between values (supporting multiple materials)
    /// </summary>
    public static void MultiEmission(Renderer[] renderers, Color colorA, Color colorB, float time, bool fadeOut, float fadeTime, bool deactivate)
    {
        // One property block is shared by every renderer's tweens. Each update writes its current
        // values into it just before applying it to its own renderer.
        MaterialPropertyBlock matBlock = new MaterialPropertyBlock();
        int emissionColorId = Shader.PropertyToID("_EmissionColor");
        int metallicId = Shader.PropertyToID("_Metallic");
        int colorId = Shader.PropertyToID("_Color");
        Color clear = Color.clear;

        foreach (var render in renderers)
        {
            render.material.EnableKeyword("_EMISSION");

            LeanTween.value(render.gameObject, colorA, colorB, time).setOnUpdate((Color emission) => {
                matBlock.SetColor(emissionColorId, emission);
                render.SetPropertyBlock(matBlock);
            }).setOnComplete(delegate () {
                // With fadeOut, the material's blend settings switch to source-alpha blending with
                // depth writes off and a later render queue. The second tween, from colorB to
                // clear over fadeTime, then fades colour, emission and metallic together through
                // alpha, and deactivate hides the object at the end.
                if (fadeOut)
                {
                    render.material.SetFloat("_Mode", 2);
                    render.material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    render.material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    render.material.SetInt("_ZWrite", 0);
                    render.material.DisableKeyword("_ALPHATEST_ON");
                    render.material.EnableKeyword("_ALPHABLEND_ON");
                    render.material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    render.material.renderQueue = 3000;

                    LeanTween.value(render.gameObject, colorB, clear, fadeTime).setOnUpdate((Color fade) => {
                        matBlock.SetFloat(metallicId, fade.a);
                        matBlock.SetColor(emissionColorId, fade);
                        matBlock.SetColor(colorId, fade);
                        render.SetPropertyBlock(matBlock);
                    }).setOnComplete(delegate () {
                        if (deactivate)
                        {
                            render.gameObject.SetActive(false);
                        }
                    });
                }
                else
                {
                    // Without fadeOut, the emission keyword is simply switched off after the first
                    // tween.
                    render.material.DisableKeyword("_EMISSION");
                }
            });
        }
    }

    /// <summary>
    /// function to easily disable (or enable) multiple renderers with one click
    /// </summary>
    public static void SetRenderer(Renderer[] renderers, bool status, float delay)
    {
        // The flags are applied only after delay seconds, and an empty array does nothing.
        LeanTween.delayedCall(delay, delegate ()
        {
            if (renderers.Length > 0)
            {
                foreach (Renderer renderer in renderers)
                {
                    renderer.enabled = status;
                }
            }
        });
    }

    public static void Destroy(GameObject obj, float delay)
    {
        // Passes the delay to Unity's Object.Destroy, which removes obj after that many seconds.
        UnityEngine.Object.Destroy(obj, delay);
    }
}
