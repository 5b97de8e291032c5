/*
 * Sizes an area effect from one radius in Start. It sets the emitter's scale, the start size and
 * speed of each particle system under meshFX, and a uniform scale on the localScale object. Each
 * target is skipped when null.
 */
using UnityEngine;

public class FX_Radius_Ctrl : MonoBehaviour
{
    public enum Scale
    {
        XYZ,
        XZ,
        Y
    }

    public float radius;
    public GameObject emitterFX;
    public Scale scale;
    public GameObject meshFX;
    [Range(0, 100)]
    public float percentage;
    public GameObject localScale;

    void Start()
    {
        if (emitterFX != null)
        {
            switch (scale)
            {
                case Scale.XZ:
                    // XZ keeps Y at 1, so radius 2 gives (2, 1, 2). Y mode gives (1, 2, 1).
                    emitterFX.transform.localScale = new Vector3(radius, 1, radius);
                    break;
                case Scale.XYZ:
                    emitterFX.transform.localScale = new Vector3(radius, radius, radius);
                    break;
                case Scale.Y:
                    emitterFX.transform.localScale = new Vector3(1, radius, 1);
                    break;
            }
        }

        if (meshFX != null)
        {
            ParticleSystem[] Childs = meshFX.GetComponentsInChildren<ParticleSystem>();
            foreach (ParticleSystem Child in Childs)
            {
                ParticleSystem.MainModule startSettings = Child.main;
                startSettings.startSize = radius * 3;
                // Takes the constant part of the old start speed and multiplies it by radius, so
                // speed 5 with radius 2 becomes 10. startSize becomes radius*3 no matter what it
                // was.
                startSettings.startSpeed = startSettings.startSpeed.constant * radius;
            }
        }

        if (localScale != null)
        {
            // percentage is a share of radius, so 50 with radius 4 gives a uniform scale of 2.
            float scale = percentage * 0.01f * radius;
            localScale.transform.localScale = new Vector3(scale, scale, scale);
        }
    }
}
