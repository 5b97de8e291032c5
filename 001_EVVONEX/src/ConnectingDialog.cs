/*
 * A waiting dialog that cycles the dots after "Connecting" every half second and marks the session
 * as needing a restart once a time limit passes. The limit defaults to 120 seconds in Awake and is
 * replaced in Setup by the proto networking timeout when data is loaded. Two clocks are checked:
 * the dialog's own elapsed time, and RequestManager's time spent waiting for an active connection.
 */
using System;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using TMPro;
using UnityEngine;

public class ConnectingDialog : DialogBase
{
    public TextMeshProUGUI ConnectingText;
    private int HowManyDots;
    
    private float TimeUntilChangeText;
    private float SecondsWaiting;
    private float mSecondsToWait;
    private TimeSpan mTimeSpanToWait;

    /// <summary>
    /// The setter keeps the float and the TimeSpan copy in step, because the TimeSpan is compared
    /// with RequestManager's wait time.
    /// </summary>
    public float SecondsToWait
    {
        get
        {
            return this.mSecondsToWait;
        }
        set
        {
            this.mSecondsToWait = value;
            this.mTimeSpanToWait = TimeSpan.FromSeconds((double)value);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        this.SecondsToWait = 120f;
    }

    public override void Setup(object setupData, Action callback)
    {
        if (RTSData.LoadedData != null)
        {
            ProtoNetworkingGlobals networking = RTSData.ProtoGlobals.Networking;
            this.SecondsToWait = networking.NonSynchronousRequestTimeoutDelay;
        }
        ConnectingText.text = "Connecting...";
        // The dots cycle 3 to 1 to 2 to 3. TimeUntilChangeText starts at 0, so the first Update
        // already shows "Connecting.".
        HowManyDots = 3;
        if (callback != null)
        {
            callback();
        }
    }

    protected override void Update()
    {
        base.Update();

        TimeUntilChangeText -= Time.deltaTime;

        SecondsWaiting += Time.deltaTime;

        if (TimeUntilChangeText <= 0f)
        {
            if (HowManyDots == 3)
            {
                ConnectingText.text = "Connecting.";
                HowManyDots = 1;
            }
            else if (HowManyDots == 2)
            {
                ConnectingText.text = "Connecting...";
                HowManyDots = 3;
            }
            else if (HowManyDots == 1)
            {
                ConnectingText.text = "Connecting..";
                HowManyDots = 2;
            }
            // The next change comes half a second later, so a full three-step cycle takes 1.5
            // seconds.
            TimeUntilChangeText = 0.5f;
        }

        // Own elapsed time must strictly exceed the limit, while the connection wait only needs to
        // reach it.
        if (SecondsWaiting > SecondsToWait)
        {
            RequestManager.SetSessionRequiresRestart(SessionRequiresRestartReason.Connection);
        }
        else if (RequestManager.IsWaitingForActiveConnection)
        {
            TimeSpan timeSpentWaitingForActiveConnection = RequestManager.TimeSpentWaitingForActiveConnection;

            if (timeSpentWaitingForActiveConnection >= mTimeSpanToWait)
            {
                RequestManager.SetSessionRequiresRestart(SessionRequiresRestartReason.Connection);
            }
        }
    }

    public void ClickExit()
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();
    }
}
