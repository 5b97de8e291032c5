using System;
using System.Collections.Generic;

/// <summary>
/// Points in the UI flow where first-time-user guidance may start. The UI calls Trigger when the
/// player reaches one; whatever guidance is bound to that point listens to Triggered.
/// </summary>
public class FTUEManager
{
    public enum RequestType
    {
        atBuilderOverlayBackFromPreBattleScreen,
    }

    private static FTUEManager sInstance;

    private readonly HashSet<RequestType> mReached = new HashSet<RequestType>();

    /// <summary>
    /// Raised each time a point is reached.
    /// </summary>
    public event Action<RequestType> Triggered;

    public static FTUEManager Instance
    {
        get
        {
            if (sInstance == null)
            {
                sInstance = new FTUEManager();
            }
            return sInstance;
        }
    }

    /// <summary>
    /// True once the point has been reached in this run.
    /// </summary>
    public bool HasTriggered(RequestType request)
    {
        return mReached.Contains(request);
    }

    public void Trigger(RequestType request)
    {
        mReached.Add(request);

        Action<RequestType> handler = Triggered;
        if (handler != null)
        {
            handler(request);
        }
    }
}
