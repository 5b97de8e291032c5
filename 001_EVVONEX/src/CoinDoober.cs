using EVVONEX.Core.Math;
using UnityEngine;

/// <summary>
/// Does the coins bouncing effect
/// </summary>
public class CoinDoober : MonoBehaviour
{
	//How fast the coin rotates
	public float RotationSpeed = 5f;

	//How fast the coin initially moves to the side
	public float HorizontalSpeed = 0.1f;

	//How fast the coin initially moves upward
	public float VerticalSpeed = 0.5f;

	//Vector representing how the coin moves on a given frame (just 0 + whatever force was most recently applied)
	public Vector3 Velocity;

	//How long the fade lasts
	public float FadeTime = .5f;

	//Friction coefficient applied to the velocity on every frame to slow the coin down over time
	public float FrictionCoeff = .98f;

    //Amount of gravity to apply to the coin on a given frame
    public float Gravity = -.02f;

	//Used internally to tell whether to fade or not
	public bool Fade = false;
	private bool _fading = false;

    //Amount of time to wait before becoming active
    public float Delay = 0;

	//Lifetime of coin before disappearing
	public float Lifetime = 1.5f;

	//Angle with which gold must be shot at
	public float Angle;

	// Use this for initialization
	void Start ()
	{
		//Calculate X and z velocities based on a random angle then merge it with the Y velocity to get the velocity vector
		float angle = UnityEngine.Random.Range(0, 360);
		// Random.Range with integer arguments returns a whole degree from 0 to 359, so the
		// sideways push always has length HorizontalSpeed.
		Velocity = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad) * HorizontalSpeed, VerticalSpeed, Mathf.Sin(angle * Mathf.Deg2Rad) * HorizontalSpeed);
	}
    /// <summary>
    /// Counts down Delay while the coin is inactive and switches it on once Delay runs out. An
    /// already active coin returns at once, because its own Update is then called each frame.
    /// </summary>
    public void PublicUpdate()
    {
        if (gameObject.activeSelf == true) return;

        Delay -= Time.deltaTime;

        if (Delay > 0) return;

        gameObject.SetActive(true);

        // Velocity, friction and gravity are per frame rather than scaled by time, so the motion
        // speed depends on frame rate.
        Update();
    }
	// Update is called once per frame
	void Update ()
	{
		//Rotate the coin
		gameObject.transform.Rotate(Vector3.up, RotationSpeed);

		//Translate the coin by the velocity
		gameObject.transform.position += Velocity;

		//Slow it down with the friction coefficient
		Velocity *= FrictionCoeff;

        //Apply gravity
        Velocity.y += Gravity;

        //If the obj is in the ground (y = 0) make it bounce
        if (gameObject.transform.position.y <= 0)
        {
            Vector3 p = gameObject.transform.position;
            p.y = 0;
            gameObject.transform.position = p;

            // Flipping the vertical speed makes the bounce, and friction shrinks it on each later
            // bounce.
            Velocity.y *= -1;
        }
		//If lifetime isn't used up, decrease it
		if (Lifetime >= 0)
		{
			// Lifetime keeps counting down while it is non-negative, so it can stop a little below
			// zero. The _fading check stops a second fade from starting.
			Lifetime -= Time.deltaTime;

			//If fade is set or the lifetime is up, fade out the coin, but only once
			if (Fade || (Lifetime <= 0 && !_fading))
			{
				//Turn off the fade variable until we fade again
				Fade = false;

				// LeanTween.alpha changes the alpha of the renderer's material, so the coin needs
				// a material with transparency for the fade to show.
				FadeOut();
			}
		}
	}

	//Starts fading the coin out
	public void FadeOut()
	{
		//Set fading to true to tell the coin that the fade has started
		_fading = true;

		//Fade out the alpha
		LeanTween.alpha (gameObject, 0, FadeTime).onComplete += FadeComplete;
	}

	//When the fade action completes, destroy the reward
	private void FadeComplete ()
	{
		//Cancel leantween action
		LeanTween.cancel(gameObject);

		//Destroy game object
		Destroy(gameObject);
	}
}
