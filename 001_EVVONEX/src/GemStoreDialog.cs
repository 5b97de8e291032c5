using System;
using System.Collections.Generic;
using anvil = EVVONEX.Anvil.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;

//Dialog to buy gems with real money
public class GemStoreDialog : DialogBaseWithListener
{
	public UnityEngine.Transform GemStoreButtonPanel;
	public UnityEngine.GameObject GemStoreButtonPrefab;

	//Setup the gem store ie load the prodata and the list of items for purchase
	public override void Setup( object setupData, Action callback )
	{
		ProtoPropertyBag gemPack = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_store_items");
		Dictionary<string, string> strings = gemPack.GetStrings();
		
		//while there are gems available
		for(int i = 0; i < strings.Count; i++)
		{
		    //make a new game object for the button and set the button params for the current item
			UnityEngine.GameObject gemStoreButton = UnityEngine.Object.Instantiate( GemStoreButtonPrefab );
			var gemStoreButtonData = gemStoreButton.GetComponent<GemStoreButton>();
			gemStoreButtonData.transform.SetParent( GemStoreButtonPanel, false );

			gemStoreButtonData.Setup( new GemStoreButton.SetupData {
			    FriendlyName =  strings[ i.ToString() ],
			    NumberGems = gemPack.GetInt( i.ToString() + "_Gems" , 50),
			    Cost = gemPack.GetReal( i.ToString() + "_Cost", FixedPointNumber.Zero )
			});
		}

		if( callback != null )
		{
			callback();
		}

	}
	//hide the overlay dialog while the store is focused
	public override void OnFocused()
	{
		base.OnFocused();
		anvil.ActiveUX.OverlayDialog.gameObject.SetActive( false );
	}
}
