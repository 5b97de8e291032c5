/*
 * Shows a panel with an outage timer once the device has reported no internet reachability for
 * more than ten seconds, and hides it as soon as reachability returns.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class InternetConnectivityWidget : MonoBehaviour 
{
	public GameObject VisiblePanel;
	public Image Icon;
	public TextMeshProUGUI TimeText;
    public bool AutoUpdate = true;
	
	private float mLastInternetConnection;
	
	// Use this for initialization
	void Start () 
	{
		VisiblePanel.SetActive(false);
		mLastInternetConnection = Time.realtimeSinceStartup;
	}
	
	// Update is called once per frame
	void Update () 
	{
        if (AutoUpdate)
        {
            RefreshData();
        }
	}

    public void RefreshData()
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            // Elapsed time counts from Start or from the last refresh that saw a connection; 12.7
            // s displays as "12s". With AutoUpdate off, that timestamp advances only when callers
            // invoke RefreshData.
            float internetNotReachableTime = Time.realtimeSinceStartup - mLastInternetConnection;

            if (internetNotReachableTime > 10.0f)
            {
                VisiblePanel.SetActive(true);
                TimeText.text = string.Format("{0}s", (int)(internetNotReachableTime));
            }
        }
        else
        {
            mLastInternetConnection = Time.realtimeSinceStartup;
            VisiblePanel.SetActive(false);
        }    }
}
