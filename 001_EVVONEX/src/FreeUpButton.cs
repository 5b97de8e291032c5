/*
 * Shows a row for one builder object with its remaining task time and the premium cost to finish
 * it now, and finishes the task on click. Setup fills the row once; Update refreshes the time and
 * cost every frame and destroys the row when the cost reaches zero.
 */
using anvil = EVVONEX.Anvil.Anvil;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;

//Button for the free up button
public class FreeUpButton : MonoBehaviour
{
	public Image ItemImage;
	public Text Name;
	public Text Time;
	public Text Citizens;
	public Text GemCost;
	
	/// <summary>
	/// Assigned in Setup; Update reads it every frame, so Setup must run before the first Update.
	/// </summary>
	public RTSBuilderObject mObjectForThisButton;
	
	//Set up the object
	public void Setup( RTSBuilderObject obj )
	{
		mObjectForThisButton = obj;

		ProtoBuildingUx buildingUx = mObjectForThisButton.ProtoBuilding.UxId.Proto as ProtoBuildingUx;
		ItemImage.sprite = UIManager.GetHackSpriteByName( buildingUx.IconName );

		Time .text = UIHelpers.SecondsToTimeString( TimeUtils.ToFixedPointNumber( mObjectForThisButton.TaskTimeRemaining ).ToInt() );
		// Citizens text is blanked both while upgrading and while otherwise busy; an idle object
		// keeps whatever text the field already had.
		if( mObjectForThisButton.Task == RTSBuildingTask.UpgradingBuilding )
		{
			Citizens.text = string.Empty;
		}
		else if( mObjectForThisButton.IsBusy )
		{
			Citizens.text = string.Empty;
		}

		int premiumCost = 0;

		premiumCost = anvil.BuilderSim.GetPremiumCostForTime( TimeUtils.ToFixedPointNumber( mObjectForThisButton.TaskTimeRemaining ) ).ToInt();

		GemCost.text = "x " + premiumCost.ToString();
	}
	
	//Update the text and if not busy then destory
	void Update()
	{
		int premiumCost = 0;

		Time.text = UIHelpers.SecondsToTimeString( mObjectForThisButton.RemainingTaskDuration.ToInt() );

		// Cost stays 0 once the object is no longer busy, which triggers the destroy below; a busy
		// task whose cost converts to 0 is removed too.
		if( mObjectForThisButton.IsBusy )
		{
			premiumCost = anvil.BuilderSim.GetPremiumCostForTime( TimeUtils.ToFixedPointNumber( mObjectForThisButton.TaskTimeRemaining ) ).ToInt();
		}

		GemCost.text = "x " + premiumCost.ToString();

		if( premiumCost == 0 )
		{
			Object.Destroy( gameObject );
		}
	}
	
	//Fininsh click if have enough gems then proceed otherwise need to buy more
	public void OnClickFinish()
	{
		AccelerateBuildingCommand buildingCmd = new AccelerateBuildingCommand();
		buildingCmd.BuildingId = mObjectForThisButton.InstanceID;

		// If the accelerate command cannot execute, the player is sent to the gem dialog instead.
		if( buildingCmd.CanExecute( anvil.BuilderSim, null ) )
		{
			anvil.UxManager.ProcessBuilderCommand(  buildingCmd, null, null );
		}
		else
		{
			UIManager.Instance.PushDialog<GemUseDialog>( new GemUseDialog.SetupData(){ type = GemUseDialog.GemUseCases.NeedGems } );
		}
	}
}
