/*
 * Opens the inspect dialog when a pointer is held on this object for at least 0.33 seconds. Update
 * accumulates hold time between the pointer down and up events.
 */
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.PELMEVEL.RTS;
using UnityEngine.EventSystems;
using UnityEngine;

public class InspectCardHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
	public PlayableCard PlayableCard;
	bool _pointerDown = false;
	float _timePointerDown = 0;

	public void OnPointerDown(PointerEventData eventData)
	{
		_pointerDown = true;
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		_pointerDown = false;
		_timePointerDown = 0;
	}

	void Update()
	{
		if (_pointerDown)
		{
			_timePointerDown += Time.deltaTime;

			if (_timePointerDown >= 0.33f && !UIManager.Instance.IsDialogOnStack<InspectCardDialog>())
			{
				// Clearing both fields means each press opens at most one dialog; the pointer must
				// be lifted and pressed again.
				_timePointerDown = 0;
				_pointerDown = false;

				// Don't inspect until FTUE is done
				if (EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete)
				{
					// No SourceCamera is set, so the dialog uses this object's position directly
					// as its start and end point.
					UIManager.Instance.PushDialog<InspectCardDialog>(new InspectCardDialog.SetupState()
					{
						CardInstance = PlayableCard.CardData,
						CardProto = PlayableCard.CardProto,
						CardReference = PlayableCard.CardReference,
						SourceObj = gameObject
					}, null);
				}
			}
		}
	}
}
