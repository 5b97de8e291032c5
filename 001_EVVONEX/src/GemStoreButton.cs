using Anvil = EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;

//Gem store button purchase gems and adds them to the resources
public class GemStoreButton : MonoBehaviour
{
	//data for the button
	public struct SetupData
	{
		public string FriendlyName;
		public int NumberGems;
		public FixedPointNumber Cost;
	}
	
	//text etc for the button display
	public UnityEngine.UI.Image ItemImage;
	public TextMeshProUGUI Name;
	public TextMeshProUGUI Cost;
	public TextMeshProUGUI NumberGems;
	
	private int gems;
	
	void Start()
    {
    }
	
	//set the display up and reset any data needed
	public void Setup( SetupData data )
	{
		Name.text = data.FriendlyName;
		Cost.text = "$" + data.Cost.ToString();
		gems = data.NumberGems;
		NumberGems.text = "+" + data.NumberGems.ToString();
	}
	
	void Update()
	{
	}
	
	//When clicked the button make the change to the resources etc.
	public void OnClick()
	{
		BFAudioManager.PlaySound( "ui_deduct_gold" );
		Anvil.Anvil.UxManager.ProcessBuilderCommand(  new DebugModifyResourcesCommand( RTSResource.premium, (FixedPointNumber)gems, ModifyOperation.Add, true), null, null );
		UIManager.Instance.PopDialog<GemStoreDialog>();
	}
}
