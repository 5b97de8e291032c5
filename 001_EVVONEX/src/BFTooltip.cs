using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A UI component that shows a Tooltip while it is pressed.
/// </summary>
public class BFTooltip : MonoBehaviour, IPointerUpHandler, IPointerDownHandler
{
	/// <summary>
	/// The state used to initialize this component.
	/// </summary>
	public class SetupState
	{
		/// <summary>
		/// The Title to be displayed.
		/// </summary>
		public string Title;

		/// <summary>
		/// The Subtitle to be displayed.
		/// </summary>
		public string Subtitle;
	}

	private SetupState _setupState;
	/// <summary>
	/// Guards against showing twice on repeated presses and hiding when nothing is shown.
	/// </summary>
	private bool _showing;

	/// <summary>
	/// Initializes the component with the given state.
	/// </summary>
	/// <param name="state">The state to initialize with.</param>
	public void Setup(SetupState state)
	{
		_setupState = state;
	}

	/// <summary>
	/// Shows the tooltip when the pointer is pressed on the GameObject
	/// </summary>
	public void OnPointerDown(PointerEventData eventData)
	{
		// A second press while shown is ignored, so one release hides the tooltip.
		if (_showing)
		{
			return;
		}

		// Assumes Setup ran first; with no state the press fails before anything is shown.
		UIManager.Instance.Tooltip.Show(_setupState.Title, _setupState.Subtitle, gameObject, false, TMPro.TextAlignmentOptions.Center);
		_showing = true;
	}

	/// <summary>
	/// Hides the tooltip when the pointer is released
	/// </summary>
	public void OnPointerUp(PointerEventData eventData)
	{
		if (!_showing)
		{
			return;
		}

		UIManager.Instance.Tooltip.Hide();
		_showing = false;
	}
}
