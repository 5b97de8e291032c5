/*
 * In Start, walks every descendant once and adds a CapsuleCollider with the configured Radius,
 * Height and axis to each one whose name contains BoneSubstring.
 */
using UnityEngine;

public class BFColliderAddition : MonoBehaviour
{
	public enum ColliderDirection
	{
		x_axis = 0,
		y_axis = 1,
		z_axis = 2
	};

	public float Radius = 0.0f;
	public float Height = 0.0f;
	public ColliderDirection Direction;
	public string BoneSubstring = null;

	private int mBoneCount = 0;
	private void Start()
	{
		mBoneCount = 0;
		AddCollidersToChildren(this.gameObject.transform);
	}

	private void Update()
	{
	}

	private void AddCollidersToChildren(Transform parentTransform)
	{
		for (int i = 0; i < parentTransform.childCount; i++)
		{
			Transform childTransform = parentTransform.GetChild(i);
			GameObject childGO = childTransform.gameObject;

			// BoneSubstring must be set: string.Contains throws on null, and an empty string
			// matches every descendant.
			if (childGO.name.Contains(BoneSubstring))
			{
				++mBoneCount;
				CapsuleCollider collider = childGO.AddComponent<CapsuleCollider>();
				collider.radius = Radius;
				collider.height = Height;
				// The enum values 0–2 line up with CapsuleCollider.direction's X, Y and Z axes.
				collider.direction = (int)Direction;
			}
			AddCollidersToChildren(childTransform);
		}

	}
}
