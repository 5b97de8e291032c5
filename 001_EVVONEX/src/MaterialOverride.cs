/*
 * Shows a textured additive quad that fades in, flickers between textures and fades out once a
 * halo particle emitter stops. Start sets the shader, hides the quad at alpha 0, picks a random
 * texture and calls Override after 0.5 to 1.5 s. Override starts a fade and moves to the next
 * texture. Update checks the emitter every frame. Once emission is off, it queues EndEffect, which
 * fades to zero.
 */
using UnityEngine;
using System.Collections;

public class MaterialOverride : MonoBehaviour 
{
    public Texture [] textures;

    private int index;
    private float delay;
    private int status;
    private Color thisColor;
    private GameObject emitter;
    private Transform root;

    void Start()
    {
        gameObject.GetComponent<Renderer>().material.shader = Shader.Find("Custom/TransparentAdditive");
        Color fadeIn = new Color(1f, 1f, 1f, 0f);

        transform.GetComponent<Renderer>().material.color = fadeIn;
        delay = Random.Range(.5f, 1.5f);
        index = Random.Range (0, textures.Length); 

        gameObject.GetComponent<Renderer>().material.mainTexture = textures[index];

        Invoke("Override", delay);
        // This needs a grandparent with a child named Cylinder_Halo. Otherwise Find returns null
        // and this line throws.
        root = transform.parent.parent;
        emitter = root.Find("Cylinder_Halo").gameObject;
    }

    void Override()
    {
        // The integer Random.Range leaves out its upper bound and returns 0, 1 or 2. So one call
        // in three fades to invisible, and the others fade to 0.7.
        status = Random.Range(0, 3);
        if(status == 0)
            StartCoroutine(Fade(0, 1));
        else
            StartCoroutine(Fade(.7f, 1));

        index++;
        // The index wraps around. With 3 textures, index 2 becomes 3 and then 0.
        index = index % textures.Length;
        gameObject.GetComponent<Renderer>().material.mainTexture = textures[index];
    }

    void Update()
    {
        if(emitter.GetComponent<ParticleSystem>().emission.enabled == false)
        {
            delay = Random.Range(.5f, 1f);
            // While emission stays off, another EndEffect call is queued on every frame.
            Invoke("EndEffect", delay);
        }
    }

    IEnumerator Fade(float alphaInput, float timeInput)
    {
        float alpha = transform.GetComponent<Renderer>().material.color.a;
        // t runs to 1.2 and Lerp clamps at 1, so the target alpha holds for the last frames. With
        // timeInput 1, the loop lasts about 1.2 s.
        for (float t = 0.0f; t < 1.2f; t += (Time.deltaTime/timeInput))
        {
            Color thisColor = new Color(1f, 1f, 1f, Mathf.Lerp(alpha, alphaInput, t));
            transform.GetComponent<Renderer>().material.color = thisColor;
            yield return null;
        }
    }

    void EndEffect()
    {
        // With timeInput 0.5, the fade to zero lasts about 0.6 s.
        StartCoroutine (Fade (0f, .5f));
    }
}
