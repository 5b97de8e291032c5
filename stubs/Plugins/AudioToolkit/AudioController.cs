// Stand-in for the audio toolkit's AudioController: the component that holds the sound bank and
// plays sounds from it by name. Nothing is heard. It keeps the state: the live controllers, the
// global and category volumes, and one AudioObject per sound played, which follows its own play
// time, pauses, fades and stops on the engine's frames. The bank (AudioItems) comes from the
// controller's prefab, which is not here: a controller starts with an empty bank, and a name not in
// any live controller's bank plays nothing (null), as in the toolkit.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays sounds by name from the banks of the live controllers.
/// </summary>
public class AudioController : MonoBehaviour
{
    static readonly List<AudioController> sControllers = new List<AudioController>();
    static readonly List<AudioObject> sPlaying = new List<AudioObject>();
    static readonly Dictionary<string, float> sCategoryVolumes = new Dictionary<string, float>();
    static float sGlobalVolume = 1f;
    static AudioObject sMusic;

    /// <summary>This controller's sound bank.</summary>
    public List<AudioItem> AudioItems = new List<AudioItem>();

    /// <summary>When set, sounds are played (and kept) even while the volume is zero.</summary>
    public bool PlayWithZeroVolume;

    /// <summary>The first live controller; null when there is none.</summary>
    public static AudioController Instance
    {
        get
        {
            for (int i = 0; i < sControllers.Count; ++i)
            {
                if (sControllers[i] != null)
                    return sControllers[i];
            }
            return null;
        }
    }

    void Awake()
    {
        if (!sControllers.Contains(this))
            sControllers.Add(this);
    }

    void OnDestroy()
    {
        sControllers.Remove(this);
    }

    /// <summary>True when a controller is live.</summary>
    public static bool DoesInstanceExist()
    {
        return Instance != null;
    }

    /// <summary>The bank entry of that name in any live controller; null when there is none.</summary>
    public static AudioItem GetAudioItem(string audioID)
    {
        if (string.IsNullOrEmpty(audioID))
            return null;
        for (int i = 0; i < sControllers.Count; ++i)
        {
            AudioController controller = sControllers[i];
            if (controller == null || controller.AudioItems == null)
                continue;
            for (int j = 0; j < controller.AudioItems.Count; ++j)
            {
                AudioItem item = controller.AudioItems[j];
                if (item != null && item.Name == audioID)
                    return item;
            }
        }
        return null;
    }

    /// <summary>The scene's audio listener; null when there is none.</summary>
    public static AudioListener GetCurrentAudioListener()
    {
        return FindObjectOfType<AudioListener>();
    }

    /// <summary>The volume all sounds are scaled by (0..1).</summary>
    public static float GetGlobalVolume()
    {
        return sGlobalVolume;
    }

    /// <summary>Sets the volume all sounds are scaled by (clamped to 0..1).</summary>
    public static void SetGlobalVolume(float volume)
    {
        sGlobalVolume = Mathf.Clamp01(volume);
    }

    /// <summary>Sets the volume of one category of sounds (clamped to 0..1).</summary>
    public static void SetCategoryVolume(string name, float volume)
    {
        if (name == null)
            return;
        sCategoryVolumes[name] = Mathf.Clamp01(volume);
    }

    /// <summary>True while a sound of that name plays.</summary>
    public static bool IsPlaying(string audioID)
    {
        for (int i = 0; i < sPlaying.Count; ++i)
        {
            AudioObject audio = sPlaying[i];
            if (audio != null && audio.audioID == audioID && audio.IsPlaying())
                return true;
        }
        return false;
    }

    /// <summary>Plays a sound with no position.</summary>
    public static AudioObject Play(string audioID)
    {
        return Play(audioID, Vector3.zero, null, 1f, 0f, 0f, false);
    }

    /// <summary>Plays a sound at a world position.</summary>
    public static AudioObject Play(string audioID, Vector3 worldPosition)
    {
        return Play(audioID, worldPosition, null, 1f, 0f, 0f, false);
    }

    /// <summary>Plays a sound attached to parentObj.</summary>
    public static AudioObject Play(string audioID, Transform parentObj)
    {
        return Play(audioID, parentObj != null ? parentObj.position : Vector3.zero, parentObj, 1f, 0f, 0f, false);
    }

    /// <summary>Plays a sound at a volume after a delay in seconds.</summary>
    public static AudioObject Play(string audioID, float volume, float delay)
    {
        return Play(audioID, Vector3.zero, null, volume, delay, 0f, false);
    }

    /// <summary>Plays a sound at a world position, attached to parentObj.</summary>
    public static AudioObject Play(string audioID, Vector3 worldPosition, Transform parentObj)
    {
        return Play(audioID, worldPosition, parentObj, 1f, 0f, 0f, false);
    }

    /// <summary>Plays a sound attached to parentObj, at a volume, after a delay, from startTime seconds into the clip.</summary>
    public static AudioObject Play(string audioID, Transform parentObj, float volume, float delay, float startTime)
    {
        return Play(audioID, parentObj != null ? parentObj.position : Vector3.zero, parentObj, volume, delay, startTime, false);
    }

    /// <summary>
    /// Plays a sound from the bank: null when no controller is live, the name is not in a bank,
    /// or (unless allowMultipleRapidSounds) the same sound was played less than its
    /// MinTimeBetweenPlayCalls ago.
    /// </summary>
    public static AudioObject Play(string audioID, Vector3 worldPosition, Transform parentObj, float volume, float delay, float startTime, bool allowMultipleRapidSounds)
    {
        AudioController controller = Instance;
        if (controller == null)
            return null;

        AudioItem item = GetAudioItem(audioID);
        if (item == null)
        {
            Debug.LogWarning("Audio item not found: " + audioID);
            return null;
        }

        float now = Time.time;
        if (!allowMultipleRapidSounds && now - item.LastPlayTime < item.MinTimeBetweenPlayCalls)
            return null;
        item.LastPlayTime = now;

        var go = new GameObject("AudioObject:" + audioID);
        go.transform.position = worldPosition;
        if (parentObj != null)
            go.transform.parent = parentObj;
        AudioObject audio = go.AddComponent<AudioObject>();
        audio.Init(audioID, item, volume, delay, startTime);
        sPlaying.Add(audio);
        return audio;
    }

    /// <summary>Plays a sound as the music, stopping the music played before.</summary>
    public static AudioObject PlayMusic(string audioID)
    {
        if (sMusic != null)
            sMusic.Stop();
        sMusic = Play(audioID);
        return sMusic;
    }

    /// <summary>Stops every playing sound, fading them out over fadeOut seconds.</summary>
    public static void StopAll(float fadeOut)
    {
        AudioObject[] playing = sPlaying.ToArray();
        for (int i = 0; i < playing.Length; ++i)
        {
            if (playing[i] != null)
                playing[i].Stop(fadeOut);
        }
    }

    internal static void OnAudioObjectEnded(AudioObject audio)
    {
        sPlaying.Remove(audio);
        if (ReferenceEquals(sMusic, audio))
            sMusic = null;
    }
}
