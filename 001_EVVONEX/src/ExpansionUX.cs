using UnityEngine;

/// <summary>
/// Holds the two markers for a piece of land: one shown when it can be bought, one when it cannot.
/// </summary>
public class ExpansionUX : MonoBehaviour 
{
    public GameObject BuyableGO;
    public GameObject NotBuyableGO;

	// Use this for initialization
	void Start () 
    {
		
    }
	
    // Update is called once per frame
	void Update () 
    {
		
    }
}
