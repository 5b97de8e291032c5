/*
 * Drives a loading slider and caption from two static callbacks that the most recently awakened
 * LoadingBar polls every frame. Setup only stores the callbacks, so it may run before the bar
 * exists; Awake registers the instance and Start applies them. Hide clears both callbacks, so a
 * later Show displays zero progress and empty text until Setup runs again.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

public class LoadingBar : MonoBehaviour {

    //---- Enums ------
    public enum LoadingStates
    {
        InitialScene,
        LocalProtoData,
        Login,
        PostLogin,
        Preloading,
        GettingGameFeed,
        Finalization,
        LastStep,
        Finished
    }

    private static LoadingBar mInstance;
    private static Func<string> mMessageCallback = null;
    private static Func<float> mProgressCallback = null;
    /// <summary>
    /// Indexed by LoadingStates value, so its nine entries must stay in the enum's order.
    /// </summary>
    private static string[] LoadingStrings = new string[] {"INITIALSCENE", "LOCALPROTODATA", "LOGIN", "POSTLOGIN", "PRELOADING", "GETTING GAME FEED", "RETICULATING SPLINES", "ALMOST THERE", "FINISHED"};

    public GameObject objectToDisableOnFinish;

    public static bool IsFinished
    {
        get
        {
            if (mInstance == null)
            {
                return false;
            }

            // The slider only reaches 1 after a refresh reads progress 1, for example after
            // Setup(LoadingStates.Finished).
            if (mInstance.ProgressBar.value < 1.0f)
            {
                return false;
            }

            return true;
        }
    }

    public Text ProgressText;
    public Slider ProgressBar;

    public static void Setup(Func<float> progressCallback, Func<string> messageCallback)
    {
        mMessageCallback = messageCallback;
        mProgressCallback = progressCallback;
        if (mInstance != null) { mInstance.RefreshData(); }
    }

	public static void Setup(LoadingStates state)
    {
		Setup(() => 
		{
			// Progress is the state's position divided by Finished's: Login is 2 / 8 = 0.25 and
			// Finished is 1. The lambdas capture state, so both values stay fixed until the next
			// Setup.
			return (float)state / (float)LoadingStates.Finished; 
		}, () => 
		{
			return ("LOADING... (" + LoadingStrings[(int)state] + ")");
		}); 
    }

    public static void Hide()
    {
        if (mInstance != null)
        {
            mInstance.gameObject.SetActive(false);
            mInstance.objectToDisableOnFinish.SetActive(false);

            mMessageCallback = null;
            mProgressCallback = null;
        }
    }

    public static void Show()
    {
        if (mInstance != null)
        {
            mInstance.gameObject.SetActive(true);
            mInstance.objectToDisableOnFinish.SetActive(true);
        }
    }

    // Use this for initialization
    void Awake()
    {
        mInstance = this;
    }

    // Use this for initialization
    void Start () 
    {
        RefreshData();
    }
	
	// Update is called once per frame
	void Update () 
    {
        RefreshData();
    }

    private void RefreshData()
    {
        float progress = mProgressCallback == null ? 0 : mProgressCallback();
        string message = mMessageCallback == null ? string.Empty : mMessageCallback();

        // Each value is written only when it differs, so frames with no change leave the slider
        // and text untouched.
        if (progress != ProgressBar.value)
        {
            ProgressBar.value = progress;
        }

        if (message != ProgressText.text)
        {
            ProgressText.text = message;
        }
    }
}
