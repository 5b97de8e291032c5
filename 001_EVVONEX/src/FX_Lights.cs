/*
 * Makes a light flicker and drift. Each frame, Perlin noise adds to the light's starting range and
 * intensity, and it can also offset the light's position from its parent's and its rotation from
 * the starting rotation.
 */
using UnityEngine;

[RequireComponent(typeof(Light))]

public class FX_Lights : MonoBehaviour
{
	Light thisLight;
	/// <summary>
	/// Noise time. Start seeds it randomly in 0–30, so lights with this component don't flicker in
	/// step.
	/// </summary>
	float time = 0;
    float intensity = 0;
    float range = 0;

    private Vector3 pos;
	public bool translate = false;
	public Vector3 translateAmplitude;
	public Vector3 translateSpeed;

	Vector3 rotation;
	public bool rotate = false;
	public Vector3 rotationAmplitude;
	public Vector3 rotationSpeed;

    [Range(0, 8)]
    public float intensityAmplitude = 5;
    [Range(0, 10)]
    public float intensitySpeed = 10;
    [Range(0, 100)]
    public float rangeAmplitude = 5;
    [Range(0, 10)]
    public float rangeSpeed = 10;

    // Use this for initialization
    void Start()
    {
        thisLight = GetComponent(typeof(Light)) as Light;
        if (thisLight)
        {
            range = thisLight.range;
            intensity = thisLight.intensity;
            rotation = new Vector3(transform.eulerAngles.x, transform.eulerAngles.y, transform.eulerAngles.z);
        }
        time = Random.value * 30;
    }

    // Update is called once per frame
    void Update()
    {
        if (!thisLight)
            return;

        time += Time.deltaTime;
        // Wraps back to 0 after 60 s, so the noise pattern repeats every 60 s.
        time = Mathf.Repeat(time, 60);

        // The light must have a parent, because the parent's position is read every frame even
        // when translate is off.
        pos = transform.parent.position;
        // Perlin output lies near 0..1, so noise only adds to the base. For example, base
        // intensity 2, amplitude 5 and a sample of 0.4 give 4; results are clamped to 1..1000.
        float rangeNoise = Mathf.PerlinNoise(100, time * rangeSpeed) * rangeAmplitude;
        thisLight.range = Mathf.Clamp((range + rangeNoise),1,1000);
        float intensityNoise = Mathf.PerlinNoise(100, time * intensitySpeed) * intensityAmplitude;
        thisLight.intensity = Mathf.Clamp((intensity + intensityNoise),1,1000);

        if (translate)
        {
            // Each axis samples its own noise row (5, 100, 200), so the axes move independently; Y
            // shares row 100 with range and intensity.
            float X = Mathf.PerlinNoise(5, time * translateSpeed.x) * translateAmplitude.x;
            float Y = Mathf.PerlinNoise(100, time * translateSpeed.y) * translateAmplitude.y;
            float Z = Mathf.PerlinNoise(200, time * translateSpeed.z) * translateAmplitude.z;
            transform.position = new Vector3(pos.x + X, pos.y + Y, pos.z + Z);
        }
        if (rotate)
        {
            float X = Mathf.PerlinNoise(5, time * rotationSpeed.x) * rotationAmplitude.x;
            float Y = Mathf.PerlinNoise(100, time * rotationSpeed.y) * rotationAmplitude.y;
            float Z = Mathf.PerlinNoise(200, time * rotationSpeed.z) * rotationAmplitude.z;
            transform.rotation = Quaternion.Euler(rotation.x + X, rotation.y + Y, rotation.z + Z);
        }
    }

}
