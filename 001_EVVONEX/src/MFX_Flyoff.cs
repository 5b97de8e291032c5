using UnityEngine;
using EVVONEX.Anvil;

/// <summary>
/// Popup flyoff text [Should be replaced in live-game]
/// </summary>
public class MFX_Flyoff : StateMachineBehaviour
{
	public string message;																			// Flyoff text
	public enum Bone
	{																								// What bone/object is the flyoff spawned on/above
		origin,
		chest,
		launch,
		weapon_trail,
		Health_Offset,
		left_weapon,
		right_weapon,
		squad
	}
	[Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
	public Bone attachBone;																			// Flyoff spawn positions
	public enum Type
	{																								// Type of creation  
		character,																					// This is a character
		building																					// This is a building
	}
	public Type type;																				// Is this a character or building creation
	private Transform thisBone;
	
	public Color  textColor;																		// Color of Flyoff Text
	public float textSize;																			// Size of Flyoff Text
	public float distanceY;																			// Distance it will travel
	public FlyOff.FontType font = FlyOff.FontType.header;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// An empty message spawns nothing; a null message is not equal to string.Empty and still
		// spawns.
		if( message != string.Empty ) {																// Skip spawning flyoff if no message
			switch(attachBone) {																		// Get attach bone
				case Bone.origin:
					thisBone = animator.transform;
				break;

				case Bone.Health_Offset:
					Transform bone;
					
					// Buildings keep Health_Offset under the animator's parent, characters under
					// the animator itself.
					if (type == Type.building)
						bone = MFX_Prefab.FindDeepChild(animator.transform.parent, attachBone.ToString());
					else
						bone = MFX_Prefab.FindDeepChild(animator.transform, attachBone.ToString());	// Find bone reference
					
					if( bone != null ) {
						thisBone = bone;
					}
					else 	{																			// Use trasnform if bone doesn't exist
						thisBone = animator.transform;
					}
				break;
				
				// Other bones are searched from the animator; a missing bone falls back to the
				// animator's position.
				default:
					Transform bone2 = MFX_Prefab.FindDeepChild(animator.gameObject.transform, attachBone.ToString());	// Find bone reference
					
					if( bone2 != null ) {
						thisBone = bone2;
					}
					else 	{																			// Use trasnform if bone doesn't exist
						thisBone = animator.transform;
					}
				break;
			}

			// Spawned at a fixed world position with no parent object, so the text stays put even
			// if the unit moves or is destroyed.
			UIManager.FlyOffInstance.PushFlyOff(UIManager.Instance.GetTopDialog<BattleOverlay>().gameObject, new FlyOff.FlyOffObject()
			{
				text = message,
				distanceToFly = distanceY,
				sizeOfFlyOff = textSize,
				color = textColor,
				type = FlyOff.FlyOffType.textonly,
				worldLocation = thisBone.position, 
				worldObject = null,
				DontDestroyWithParent = true, 
				overlayItem = false,
				fontType = font,
			});
		}
	}
}
