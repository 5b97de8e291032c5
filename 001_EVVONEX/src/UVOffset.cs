using UnityEngine;
using System.Collections;

/// <summary>
/// Flipbook animation that steps a material's texture offset through a tiles_X by tiles_Y grid, row
/// by row from the bottom left.
/// </summary>
public class UVOffset : MonoBehaviour 
{
	public int tiles_X = 1;  //tiles per side
	public int tiles_Y = 1;
	
	//info, (0,0) is the bottom left corner
	
	[SerializeField]
	private string textureName = "_MainTex"; //texture name for the unity shader
	
	public float wait = 0.2f;  //time inbetween offset changes
	
	[SerializeField]
	private int index_X = 0; //current uv offset

	[SerializeField]
	private int index_Y = 0; //current uv offset

	[SerializeField]
	private float size_X = 0; //current uv offset

	[SerializeField]
	private float size_Y = 0; //current uv offset

	[SerializeField]
	private int materialIndex = 0;

	private Vector2 uvOffset = Vector2.zero; //texture offset, where the magic happens. 
	private ParticleSystem ps;
	void Start () 
	{
		// Tile size is the texture scale divided by the tile count; a scale of 1 with 4 tiles
		// gives 0.25 per step.
		size_X = (GetComponent<Renderer>().materials [materialIndex].GetTextureScale(textureName)[0]) / (tiles_X); //getting the size of a single tiles according to tiling
		size_Y = (GetComponent<Renderer>().materials [materialIndex].GetTextureScale(textureName)[1]) / (tiles_Y);
		ps = GetComponent<ParticleSystem> ();
			
		// One full pass takes every tile times wait; 2x2 tiles at 0.2 s restart every 0.8 s.
		float totalWaitTime = tiles_X * tiles_Y * wait;	

			// The invoke keeps firing; stopping coroutines only ends the pass that is running.
			InvokeRepeating("offsetUV",0,totalWaitTime); //restart the animation once per full cycle
	}

	void Update() {
		// Requires a ParticleSystem on this same object.
		if (!ps.IsAlive ()) {
			StopAllCoroutines ();
		}
	}
	
	// Note: This could be done in update if you don't want to have to use invoke
	
	IEnumerator doOffset() 
	{
		for (int i = 0; i < tiles_Y; i++) {
			for (int j = 0; j < tiles_X; j++) {
				uvOffset = new Vector2 (j * size_X, i * size_Y);

				// While the renderer is hidden, writing is skipped but the wait still runs, which
				// keeps the timing.
				if (GetComponent<Renderer>().enabled) {
					// materials returns per-renderer copies.
					GetComponent<Renderer> ().materials [materialIndex].SetTextureOffset (textureName, uvOffset); //changing offset
				}
				yield return new WaitForSeconds (wait); //wait a bit before going to next frame
			}
		}
	}

	void offsetUV() {
		StartCoroutine ("doOffset");
	}
}
