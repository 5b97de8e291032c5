// Stand-in for the audio toolkit's AudioItem: one entry of a controller's sound bank. The bank is
// set up in the controller's prefab, which is not here; a controller starts with an empty bank.

/// <summary>
/// A sound the controller can play, by name.
/// </summary>
public class AudioItem
{
    /// <summary>The id the game plays the sound by.</summary>
    public string Name;

    /// <summary>True for a sound that loops until stopped.</summary>
    public bool Loop;

    /// <summary>Length of the sound's clip in seconds (no clip is loaded: nothing is heard).</summary>
    public float ClipLength;

    /// <summary>Least time between two plays of this sound unless a play allows rapid repeats.</summary>
    public float MinTimeBetweenPlayCalls = 0.1f;

    internal float LastPlayTime = float.NegativeInfinity;
}
