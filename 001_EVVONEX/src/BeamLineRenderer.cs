/*
 * Keeps a two-point LineRenderer stretched from this object to target every frame, in the editor
 * too. With no target assigned, the first child becomes the target.
 */
using UnityEngine;

[ExecuteInEditMode]
public class BeamLineRenderer : MonoBehaviour
{
	public Transform target;
    LineRenderer line;

	void Awake()
	{
		line = GetComponent<LineRenderer>();
	}

	void Update()
	{
        if (target == null)
        {
            if (transform.childCount > 0)
            {
                target = transform.GetChild(0);
            }
        }

        if (target == null)
            return;

		if (line != null)
		{
            line.SetPosition(0, transform.position);
            line.SetPosition(1, target.position);
		}
		else
		{
			line = GetComponent<LineRenderer>();
		}
	}
}
