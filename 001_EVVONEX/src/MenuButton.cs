/*
 * Holds scene references to a menu button's highlight, title, icon and cost.
 */
using UnityEngine;
using TMPro;

public class MenuButton : MonoBehaviour 
{
	public GameObject Highlight;
	public UnityEngine.UI.Text Title;
	public UnityEngine.UI.Image Icon;
	public UnityEngine.UI.Text Cost;
}
