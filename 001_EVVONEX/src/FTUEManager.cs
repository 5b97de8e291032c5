using System;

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

    public void Trigger(RequestType request)
    {
        Action<RequestType> handler = Triggered;
        if (handler != null)
        {
            handler(request);
        }
    }
}
