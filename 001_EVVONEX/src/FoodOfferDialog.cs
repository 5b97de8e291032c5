/*
 * Offers to fill the storage of one resource, chosen by Setup's setupData, to 15%, 50% or 100% of
 * its cap in exchange for premium currency. Setup works out the amounts and the displayed premium
 * costs from the cap and from loaded property bags, then fills the texts, icons and CostText
 * widgets. Each click handler sends a BuyResourcesCommand for its amount and closes the dialog
 * when the command can execute. Otherwise it pushes the GemUseDialog in need-gems mode.
 */
using System;
using Anvil = EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

//Dialog to offer purchase items
public class FoodOfferDialog : DialogBase
{
	//Text gameobjects
    public TextMeshProUGUI OfferFifteen;
    public CostText OfferFifteenCost;
	public TextMeshProUGUI OfferFifty;
    public CostText OfferFiftyCost;
    public TextMeshProUGUI OfferOneHundred;
    public CostText OfferOneHundredCost;

	//number of food proved from the resources calucations
	FixedPointNumber FifteenAmount;
	FixedPointNumber FifteenCost;
	FixedPointNumber FiftyAmount;
	FixedPointNumber FiftyCost;
	FixedPointNumber OneHundredAmount;
	FixedPointNumber OneHundredCost;

	public Image FifteenImage;
	public Image FiftyImage;
	public Image OneHundredImage;

	public TextMeshProUGUI BuyResourcesText1;
	public TextMeshProUGUI BuyResourcesText2;
	public TextMeshProUGUI BuyResourcesText3;

	//Resource to purchase
	private RTSResource resource = RTSResource.food;
	
	//Override all the things and setup the resources to offer
	public override void Setup( object setupData, Action callback )
	{
		resource = (RTSResource)setupData;

		BuyResourcesText1.text = "Fill Storages by 15% ";
		BuyResourcesText2.text = "Fill Storages by 50% ";
		BuyResourcesText3.text = "Fill Storages by 100%";
		OneHundredImage.sprite = FiftyImage.sprite = FifteenImage.sprite = UIManager.GetHackSpriteByName( UIManager.GetResourceIconName( resource ) );

		FixedPointNumber maxAmount = Anvil.Anvil.BuilderSim.GetResourceCap( resource );
		// With a cap of 1000, these give roughly 150, 500 and 1000.
		FifteenAmount = FixedPointNumber.Create(0.15f) * maxAmount;
		FiftyAmount = FixedPointNumber.Create(0.5f) * maxAmount;
		OneHundredAmount = maxAmount;

		ProtoPropertyBag conversionRates = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_conversion_rates");
		// Division binds before +1: with an amount of 150 and food_per_gem at 10, the cost is
		// 150/10+1 = 16. If the rate is missing it defaults to 1, giving 151.
		FifteenCost = FifteenAmount / conversionRates.GetInt( "food_per_gem" , 1)+1;
		FiftyCost = FiftyAmount / conversionRates.GetInt( "food_per_gem" , 1)+1;

		ProtoPropertyBag offerCosts = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("food_refill_cost");
		// The full refill has a flat cost read from the food_refill_cost bag, with a default of 1,
		// and does not depend on the amount.
		OneHundredCost = FixedPointNumber.Create( offerCosts.GetInt("cost",1) );
		OfferFifteen.text = "+" + FifteenAmount.ToInt().ToString();
		OfferFifty.text = "+" + FiftyAmount.ToInt().ToString();
		OfferOneHundred.text = "+" + OneHundredAmount.ToInt().ToString();

		OfferFifteenCost.Setup( RTSResource.premium, FifteenCost );
		OfferFiftyCost.Setup( RTSResource.premium, FiftyCost );
		OfferOneHundredCost.Setup( RTSResource.premium, OneHundredCost );

		if( callback != null )
		{
			callback();
		}
	}
	
	public override void OnExitButtonClicked()
	{
		base.OnExitButtonClicked();
	}

	public override void Cleanup()
	{
		base.Cleanup();
	}

	public override void Show()
	{
		base.Show();
	}

	protected override void Update()
	{
		base.Update();
	}

	public override void Hide()
	{
		base.Hide();
	}

	public override void OnFocused()
	{
		base.OnFocused();
	}

	//when they want to buy a certain amount of resource clear etc.
	public void ClickFifteen()
	{
		// The command receives only the resource and the amount; CanExecute decides between buying
		// and sending the player to the gem dialog.
		BuyResourcesCommand resourcesAcc = new BuyResourcesCommand( resource, FifteenAmount );
		
		if( resourcesAcc.CanExecute( Anvil.Anvil.BuilderSim, null ) )
		{
			Anvil.Anvil.UxManager.ProcessBuilderCommand( resourcesAcc, null, null );
			// The dialog closes only after a purchase that can execute; on failure it stays open
			// while the gem dialog is pushed.
			this.OnExitButtonClicked();
		}
		else
		{
			UIManager.Instance.PushDialog< GemUseDialog >( new GemUseDialog.SetupData(){ type = GemUseDialog.GemUseCases.NeedGems } );
		}
	}

	public void ClickFifty()
	{
		// Same flow as ClickFifteen, using the 50% amount.
		BuyResourcesCommand resourcesAcc = new BuyResourcesCommand( resource, FiftyAmount);

		if( resourcesAcc.CanExecute( Anvil.Anvil.BuilderSim, null))
		{
			Anvil.Anvil.UxManager.ProcessBuilderCommand( resourcesAcc, null, null);
			this.OnExitButtonClicked();
		}
		else
		{
			UIManager.Instance.PushDialog<GemUseDialog>( new GemUseDialog.SetupData(){ type = GemUseDialog.GemUseCases.NeedGems } );
		}
	}
	
	public void ClickOneHundred()
	{
		// Same flow as ClickFifteen, using the full cap.
		BuyResourcesCommand resourcesAcc = new BuyResourcesCommand( resource, OneHundredAmount);

		if( resourcesAcc.CanExecute( Anvil.Anvil.BuilderSim, null))
		{
			Anvil.Anvil.UxManager.ProcessBuilderCommand( resourcesAcc, null, null);
			this.OnExitButtonClicked();
		}
		else
		{
			UIManager.Instance.PushDialog<GemUseDialog>( new GemUseDialog.SetupData(){ type = GemUseDialog.GemUseCases.NeedGems } );
		}
	}
}
