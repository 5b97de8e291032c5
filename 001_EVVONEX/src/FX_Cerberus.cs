/*
 * Toggles body fire on a set of bones and manages flame-throw effects on flameBones. Body fire
 * uses a "FX_Cerberus_Fire" child already under each bone. Flame throws look under each bone for a
 * copy of the given prefab by name and spawn one through MFX_Prefab.Spawn only when none exists,
 * so repeated calls replay the effect rather than stack copies.
 */
using UnityEngine;

public class FX_Cerberus : MonoBehaviour
{
    [Header("Body Fire FX")]
    public GameObject[] bones = new GameObject[5];
    string fire = "FX_Cerberus_Fire";

    [Space]
    [Header("Flamethrow FX")]
    public GameObject[] flameBones = new GameObject[3];

    public void ActivateFireFX()
    {
        foreach (var bone in bones)
        {
            if (bone != null)
            {
                var f = bone.transform.Find(fire).gameObject;
                if (f != null)
                    f.SetActive(true);
            }
        }
    }

    public void DeactivateFireFX()
    {
        foreach (var bone in bones)
        {
            if (bone != null)
            {
                var f = bone.transform.Find(fire).gameObject;
                if (f != null)
                {
                    // Stops emission on the whole particle hierarchy before hiding the object.
                    f.GetComponentInChildren<ParticleSystem>().Stop(true);
                    f.SetActive(false);
                }
            }
        }
    }

    public void MultiFlameThrow(GameObject flame)
    {
        foreach (var bone in flameBones)
        {
            if (bone != null)
            {
                // Relies on Unity naming instantiated copies after the prefab plus "(Clone)"; a
                // renamed copy would not be found and another would be spawned.
                var fire = bone.transform.Find(flame.name + "(Clone)");
                if (fire != null)
                {
                    fire.GetComponentInChildren<ParticleSystem>().Play(true);
                }
                else
                {
                    MFX_Prefab.Spawn(flame, bone, true, false, false);
                }
            }
        }
    }

    /// <summary>
    /// Only stops the particles; the copies stay under the bones for the next MultiFlameThrow or
    /// Finisher call.
    /// </summary>
    public void EndMultiFlameThrow(GameObject flame)
    {
        foreach (var bone in flameBones)
        {
            if (bone != null)
            {
                var fire = bone.transform.Find(flame.name + "(Clone)");
                if (fire != null)
                {
                    fire.GetComponentInChildren<ParticleSystem>().Stop(true);
                }
            }
        }
    }

    public void Finisher(GameObject flame)
    {
        foreach (var bone in flameBones)
        {
            // Only the bone named "left_jaw" gets the finisher flame, tilted -50 degrees about its
            // local X axis.
            if (bone != null && bone.name == "left_jaw")
            {
                var fire = bone.transform.Find(flame.name + "(Clone)");
                if (fire != null)
                {
                    fire.Rotate(-50, 0, 0);
                    fire.gameObject.SetActive(true);
                }
                else
                {
                    var f = MFX_Prefab.Spawn(flame, bone, true, false, false);
                    f.transform.Rotate(-50, 0, 0);
                }
            }
        }
    }
}
