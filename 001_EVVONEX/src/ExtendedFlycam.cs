/*
 * Moves the object it sits on each frame from keyboard input and zooms its camera's field of view.
 * Arrow keys move along world X and Z, and W and S move along world Y. Shift raises the base speed
 * from 3 to 20. Keys 1 and 2 narrow or widen the field of view.
 */
using UnityEngine;

public class ExtendedFlycam : MonoBehaviour
{
	/// <summary>
	/// Multiplies the base speed; the inspector slider keeps it within 0 to 10, and 0 stops all
	/// movement.
	/// </summary>
	[Range( 0.0f, 10.0f )]
	public float moveSpeed = 1.0f;

	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
		var mv_x = new Vector3( 1.0f, 0.0f, 0.0f );
		var mv_z = new Vector3( 0.0f, 0.0f, 1.0f );
		var mv_y = new Vector3( 0.0f, 1.0f, 0.0f );

		float fSpeed = 3.0f;
		if( Input.GetKey( KeyCode.LeftShift )
			|| Input.GetKey( KeyCode.RightShift ) )
		{
			fSpeed = 20.0f;
		}
		var moveVector = new Vector3( 0.0f, 0.0f, 0.0f );
		// When opposite keys are both held, the later check wins, so Right beats Left, S beats W
		// and Down beats Up.
		if( Input.GetKey( KeyCode.LeftArrow ) )
		{
			moveVector.x = -1.0f;
		}
		if( Input.GetKey( KeyCode.RightArrow ) )
		{
			moveVector.x = 1.0f;
		}
		if( Input.GetKey( KeyCode.W ) )
		{
			moveVector.y = 1.0f;
		}
		if( Input.GetKey( KeyCode.S ) )
		{
			moveVector.y = -1.0f;
		}
		if( Input.GetKey( KeyCode.UpArrow ) )
		{
			moveVector.z = 1.0f;
		}
		if( Input.GetKey( KeyCode.DownArrow ) )
		{
			moveVector.z = -1.0f;
		}
		float fTimeDelta = Time.deltaTime;

		// Clamp time delta
		if( fTimeDelta > 0.06f )
		{
			// Capping the step keeps a long frame from jumping the camera; at speed 20 and
			// moveSpeed 1, one frame moves at most 1.2 units per axis.
			fTimeDelta = 0.06f;
		}
		// Move
		this.transform.position += fTimeDelta * fSpeed * mv_x * moveVector.x * moveSpeed;
		this.transform.position += fTimeDelta * fSpeed * mv_y * moveVector.y * moveSpeed;
		this.transform.position += fTimeDelta * fSpeed * mv_z * moveVector.z * moveSpeed;

		// Adjust Field of view with 2 and 1 keys
		float fov = this.GetComponent<Camera>().fieldOfView;

		// Key 1 takes precedence over 2; the change is 3 degrees per second, and the result is
		// held within 0.5 to 90 degrees.
		if( Input.GetKey( KeyCode.Alpha1 ) )
		{
			fov -= ( fTimeDelta * 3.0f );
		}
		else if( Input.GetKey( KeyCode.Alpha2 ) )
		{
			fov += ( fTimeDelta * 3 );
		}
		if( fov < 0.5f )
		{
			fov = 0.5f;
		}
		else if( fov > 90.0f )
		{
			fov = 90.0f;
		}
		this.GetComponent<Camera>().fieldOfView = fov;
	}

	void OnGUI()
	{
	}
}
