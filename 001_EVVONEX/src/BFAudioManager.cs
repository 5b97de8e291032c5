/*
 * Wraps the static AudioController API with three things: controller prefabs loaded by name and
 * reference-counted, play calls that check their guards first, and three looping channels that can
 * cross-fade. LoadAudioController requests a prefab through AssetManager once per name. When the
 * load finishes, it instantiates the prefab under RootAudioController and reapplies the cached
 * music and effects volumes. UnloadAudioController tears a controller down when its count reaches
 * zero. Cleanup stops the looping channels, removes every controller whatever its count, destroys
 * the root and clears IsInitialized. The PlaySound and PlayCompositeSound overloads return null
 * without playing while IsInitialized is false.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Unity;
using UnityEngine;

public class BFAudioManager
{
    /// <summary>
    /// Per-channel state keyed by the LoopingChannels value cast to int. GetLoopingChannel creates
    /// entries on first use, and nothing here removes them.
    /// </summary>
    private static Dictionary<int, LoopingChannelData> mLoopingChannelData =
        new Dictionary<int, LoopingChannelData>();

    /// <summary>
    /// Keyed by asset name. An entry lives from the first LoadAudioController call for that name
    /// until its refCount drops to zero or Cleanup runs.
    /// </summary>
    private static Dictionary<string, AudioControllerRef> mControllers =
        new Dictionary<string, AudioControllerRef>();

    /// <summary>
    /// These hold -1 until SetEffectsVolume or SetMusicVolume first stores a value. The load
    /// callback in LoadAudioController pushes whatever is cached here with force set.
    /// </summary>
    private static float mFXVolume = -1;
    private static float mMusicVolume = -1;

    /// <summary>
    /// Parent for every instantiated controller. The load callback dereferences it, so it must be
    /// assigned before any load completes. SetMusicVolume only pushes a value while it is non-null.
    /// </summary>
    public static GameObject RootAudioController = null;

    public static bool IsInitialized { get; private set; }

    /// <summary>
    /// Only sets the flag; RootAudioController has to be assigned separately.
    /// </summary>
    public static void Initialize()
    {
        IsInitialized = true;
    }

    /// <summary>
    /// Returns the pending request, or null when the name is already loaded. The callback is
    /// attached only on the first call for a name, so Load("A", cb1) followed by Load("A", cb2)
    /// gives refCount 2, and only cb1 ever runs.
    /// </summary>
    public static IAssetRequest<GameObject> LoadAudioController(string name, Action<IAssetRequest<GameObject>> callback = null)
    {
        AudioControllerRef controllerRef;
        if (!mControllers.TryGetValue(name, out controllerRef))
        {
            controllerRef = new AudioControllerRef();
            // The lambda captures controllerRef. Clearing assetRequest marks the load as finished,
            // so UnloadControlerRef destroys the instance instead of cancelling a request.
            controllerRef.assetRequest = AssetManager.RequestAsset<GameObject>(name, req =>
            {
                controllerRef.assetRequest = null;
                if (req.asset != null)
                {
                    controllerRef.gameObject = GameObject.Instantiate(req.asset);
                    controllerRef.gameObject.transform.parent = BFAudioManager.RootAudioController.transform;
                    AudioController control = controllerRef.gameObject.GetComponent<AudioController>();
                    control.PlayWithZeroVolume = true;
                    // Forcing the set pushes the cached volumes into the newly loaded controller
                    // even though the cached values did not change.
                    SetMusicVolume(mMusicVolume, true);
                    SetEffectsVolume(mFXVolume, true);
                }
                // The callback runs even when the asset is null, so callers must check req.asset
                // themselves.
                if (callback != null)
                {
                    callback(req);
                }
            });
            mControllers.Add(name, controllerRef);
        }
        // Counted on every call, including the first, so each Load needs exactly one matching
        // Unload.
        controllerRef.refCount++;

        return controllerRef.assetRequest;
    }

    /// <summary>
    /// Unknown names are ignored. At zero the entry is removed before teardown, so the next Load
    /// for that name starts a fresh request.
    /// </summary>
    public static void UnloadAudioController(string name)
    {
        AudioControllerRef controllerRef;
        if (mControllers.TryGetValue(name, out controllerRef))
        {
            controllerRef.refCount--;
            if (controllerRef.refCount == 0)
            {
                mControllers.Remove(name);
                UnloadControlerRef(controllerRef);
            }
        }
    }

    /// <summary>
    /// Does nothing unless initialized. Looping channels are stopped with zero fade first, then
    /// every controller is torn down regardless of its refCount.
    /// </summary>
    public static void Cleanup()
    {
        if (!IsInitialized)
            return;

        Array loopingChannels = Enum.GetValues( typeof(LoopingChannels) );
        // Each stop goes through PlaySoundOnLoopingChannel with a null clip. That empties the
        // channel's current slot and moves the stopped object into its previous slot.
        foreach( LoopingChannels channelID in loopingChannels )
            StopSoundOnLoopingChannel( channelID, 0.0f );

        // The loop only reads the dictionary; it is cleared afterwards in one step, which avoids
        // modifying it during enumeration.
        foreach(KeyValuePair<string, AudioControllerRef> pair in mControllers)
        {
            UnloadControlerRef(pair.Value);
        }
        mControllers.Clear();

        GameObject.DestroyImmediate(RootAudioController);
        RootAudioController = null;
        IsInitialized = false;
    }

    /// <summary>
    /// Handles both phases of a controller: a pending load is cancelled, a loaded instance is
    /// destroyed. Both fields are nulled, so a second call does nothing.
    /// </summary>
    private static void UnloadControlerRef(AudioControllerRef controllerRef)
    {
        if (controllerRef.assetRequest != null)
        {
            AssetManager.CancelAssetRequest(controllerRef.assetRequest);
            controllerRef.assetRequest = null;
        }
        if (controllerRef.gameObject != null)
        {
            GameObject.DestroyImmediate(controllerRef.gameObject);
            controllerRef.gameObject = null;
        }
    }

    public static bool IsPlaying( string name )
    {
	    return IsInitialized && AudioController.IsPlaying( name );
    }

    /// <summary>
    /// All the single-name PlaySound overloads share one guard: when not initialized, when the name
    /// is null or empty, or when there is no AudioController.Instance, they return null and play
    /// nothing.
    /// </summary>
    public static AudioObject PlaySound(String name, Vector3 pos )
    {
        if (IsInitialized && !String.IsNullOrEmpty(name) && (AudioController.Instance != null))
            return AudioController.Play(name, pos);
        return null;
    }

    public static AudioObject PlaySound(String name, Transform parent)
    {
        if (IsInitialized && !String.IsNullOrEmpty(name) && (AudioController.Instance != null))
            return AudioController.Play(name, parent);
        return null;
    }

    /// <summary>
    /// With no parent given, the sound is attached to the current AudioListener's transform. If
    /// there is no listener, null is passed as the parent.
    /// </summary>
    public static AudioObject PlaySound(String name )
    {
        if (IsInitialized && !String.IsNullOrEmpty(name) && (AudioController.Instance != null))
        {
            Transform parent = null;
            AudioListener listener = AudioController.GetCurrentAudioListener();
            if (listener != null)
            {
                parent = listener.transform;
            }
            return AudioController.Play(name, parent);
        }
        return null;
    }

    public static AudioObject PlaySound(String name, float delay)
    {
        if (IsInitialized && !String.IsNullOrEmpty(name) && (AudioController.Instance != null))
            return AudioController.Play(name, 1, delay);
        return null;
    }

    /// <summary>
    /// The name is a comma-separated list; each part is played in order and only the last
    /// AudioObject is returned. Split does not trim, so "a, b" plays "a" and " b". There is no
    /// AudioController.Instance check here, and parent must be non-null because parent.position is
    /// read.
    /// </summary>
    public static AudioObject PlayCompositeSound(string name, Transform parent)
    {
        if (!IsInitialized || String.IsNullOrEmpty(name))
            return null;

        AudioObject audioObj = null;

        string[] soundList = name.Split(',');
        for (int i = 0; i < soundList.Length; ++i)
        {
            audioObj = AudioController.Play(soundList[i], parent.position, parent);
        }

        return audioObj;
    }

    /// <summary>
    /// A null list returns null, and an empty list also returns null because nothing plays. parent
    /// must be non-null.
    /// </summary>
    public static AudioObject PlayCompositeSound(List<string> sounds, Transform parent, bool allowMultipleRapidSounds = false)
    {
        if (sounds == null || !IsInitialized)
            return null;

        AudioObject audioObj = null;

        foreach (string sound in sounds)
        {
            audioObj = AudioController.Play(sound, parent.position, parent, 1, 0, 0, allowMultipleRapidSounds);
        }

        return audioObj;
    }

    /// <summary>
    /// Collects each AudioObject in list order, including any null results from Play. audioObjects
    /// is null only when sounds is null or the manager is not initialized.
    /// </summary>
    public static void PlayCompositeSound(List<string> sounds, Transform parent, bool allowMultipleRapidSounds, out List<AudioObject> audioObjects)
    {
        if (sounds == null || !IsInitialized)
        {
            audioObjects = null;
            return;
        }

        audioObjects = new List<AudioObject>();

        foreach (string sound in sounds)
        {
            AudioObject audioObj = AudioController.Play(sound, parent.position, parent, 1, 0, 0, allowMultipleRapidSounds);
            audioObjects.Add(audioObj);
        }
    }

    /// <summary>
    /// Plays every listed sound with no position or parent and returns the last one.
    /// </summary>
    public static AudioObject PlayCompositeSound(List<string> sounds)
    {
        if (sounds == null || !IsInitialized)
            return null;

        AudioObject audioObj = null;

        foreach (string sound in sounds)
        {
            audioObj = AudioController.Play(sound);
        }

        return audioObj;
    }

    public static AudioObject PlayCompositeSound(List<string> sounds, Vector3 worldPosition )
    {
        if (sounds == null || !IsInitialized)
            return null;

        AudioObject audioObj = null;

        foreach (string sound in sounds )
        {
            audioObj = AudioController.Play( sound, worldPosition );
        }

        return audioObj;
    }

    public static AudioObject PlayCompositeSound(string name)
    {
        if (!IsInitialized || String.IsNullOrEmpty(name))
            return null;

        AudioObject audioObj = null;

        string[] soundList = name.Split(',');
        for (int i = 0; i < soundList.Length; ++i)
        {
            audioObj = AudioController.Play(soundList[i]);
        }

        return audioObj;
    }

    public static AudioObject PlayCompositeSound(string name, Vector3 worldPosition)
    {
        if (!IsInitialized || String.IsNullOrEmpty(name))
            return null;

        AudioObject audioObj = null;

        string[] soundList = name.Split(',');
        for (int i = 0; i < soundList.Length; ++i)
        {
            audioObj = AudioController.Play(soundList[i], worldPosition);
        }

        return audioObj;
    }

    public static void StopAll(float fadeTime = 0f)
    {
        if (IsInitialized)
        {
            AudioController.StopAll(fadeTime);
        }
    }

    /// <summary>
    /// Accepts null and does not check IsInitialized.
    /// </summary>
    public static void StopSound(AudioObject obj)
    {
        if (obj != null)
        {
            obj.Stop();
        }
    }

    //
    // Looping sounds handling
    //
    private class LoopingChannelData
    {
        /// <summary>
        /// The clip currently on the channel; a null name means the channel is silent.
        /// </summary>
        public string mCurrentClipName;
        public PoolableReference<AudioObject> mCurrentAudioObject = new PoolableReference<AudioObject>();

        /// <summary>
        /// Whatever was playing before the last switch, plus its audioTime at that moment, so
        /// SetLoopingChannelToPrevious can resume it from the same point.
        /// </summary>
        public string mPreviousClipName;
        public PoolableReference<AudioObject> mPreviousAudioObject = new PoolableReference<AudioObject>();
        public float mPreviousAudioPos;
    };

    /// <summary>
    /// Cleanup iterates every value of this enum, so any channel added here is stopped there too.
    /// </summary>
    public enum LoopingChannels
    {
        Music,
        Ambient1,
        Ambient2
    };

    /// <summary>
    /// Creates the entry on first use, so this never returns null.
    /// </summary>
    private static LoopingChannelData GetLoopingChannel( LoopingChannels channel )
    {
        LoopingChannelData channelData = null;
        mLoopingChannelData.TryGetValue( (int)channel, out channelData );
        if( channelData == null )
        {
            channelData = new LoopingChannelData();
            mLoopingChannelData.Add( (int)channel, channelData );
        }
        return channelData;
    }

    /// <summary>
    /// Example: the channel is playing "A" and the call asks for "B" with fade 2. Any older
    /// previous object is destroyed, "A" becomes previous with its audioTime saved and fades out
    /// over 2, and "B" starts at startTime and fades in over 2. A null clipName stops the channel
    /// instead.
    /// </summary>
    public static void PlaySoundOnLoopingChannel( LoopingChannels channel, string clipName, float fadeTime = 0.0f, float startTime = 0.0f )
    {
        LoopingChannelData channelData = GetLoopingChannel( channel );

        // The check also matches null to null, so stopping a channel that is already silent
        // returns early and leaves its previous slot untouched.
        if( channelData.mCurrentClipName == clipName )    // We already have this clip playing
            return;

        // Destroy old previous audio object if its still around
        if( channelData.mPreviousAudioObject.Get() != null )
            channelData.mPreviousAudioObject.Get().DestroyAudioObject();

        AudioObject currentAudioObject = channelData.mCurrentAudioObject.Get();
        // With nothing playing, the previous slot is reset, so a later SetLoopingChannelToPrevious
        // has no clip to return to.
        if( currentAudioObject == null )
        {
            channelData.mPreviousAudioObject.Set( null );
            channelData.mPreviousAudioPos = 0.0f;
            channelData.mPreviousClipName = null;
        }
        else
        {
            // Convert current audio object to previous audio object
            channelData.mPreviousAudioObject.Set( currentAudioObject );
            // The time is read before Stop so that a later resume starts where this clip was.
            channelData.mPreviousAudioPos = currentAudioObject.audioTime;
            channelData.mPreviousClipName = channelData.mCurrentClipName;

            currentAudioObject.Stop( fadeTime );
        }

        // Create new current audio object
        AudioObject newAudioObject = null;
        // The new sound is parented to the main camera. Without a main camera the channel ends up
        // silent.
        if( clipName != null && Camera.main != null )
        {
            newAudioObject = AudioController.Play(clipName, Camera.main.transform, 1, 0, startTime);
            // Only reports a missing clip; the null result is still handled by the else branch
            // below.
            DebugUtils.Assert( newAudioObject != null, "Audio clip not found: " + clipName );

        }
        if( newAudioObject != null )
        {
            newAudioObject.FadeIn( fadeTime );
            channelData.mCurrentClipName = clipName;
            channelData.mCurrentAudioObject.Set( newAudioObject );
        }
        else
        {
            channelData.mCurrentClipName = null;
            channelData.mCurrentAudioObject.Set( null );
        }
    }

    /// <summary>
    /// The default fadeTime here is 1.0, unlike the 0.0 default of the other channel calls.
    /// </summary>
    public static void StopSoundOnLoopingChannel( LoopingChannels channel, float fadeTime = 1.0f )
    {
        PlaySoundOnLoopingChannel( channel, null, fadeTime );
    }

    /// <summary>
    /// Replays the saved clip from its saved time, and the clip it replaces becomes the new
    /// previous. Repeated calls therefore toggle between two clips, each resuming where it left
    /// off.
    /// </summary>
    public static void SetLoopingChannelToPrevious( LoopingChannels channel, float fadeTime = 0.0f )
    {
        LoopingChannelData channelData = GetLoopingChannel( channel );

        BFDebug.Assert(channelData != null);
        
        PlaySoundOnLoopingChannel( channel, channelData.mPreviousClipName, fadeTime, channelData.mPreviousAudioPos);
    }

    //
    // Volume handling
    //

    public static void SetMusicVolume(float volume, bool force = false)
    {
        // The volume is pushed only while the root exists and the value changed (or force is set),
        // but it is cached either way so the load callback can apply it later.
        if (BFAudioManager.RootAudioController != null)
        {
            if (volume != mMusicVolume || force)
            {
                AudioController.SetCategoryVolume("Music", volume);
            }
        }

        mMusicVolume = volume;
    }

    public static float GetMusicVolume()
    {
        return mMusicVolume;
    }

    public static void SetEffectsVolume(float volume, bool force = false)
    {
        // Because && groups before ||, a forced call writes the categories even when
        // RootAudioController is null.
        if (BFAudioManager.RootAudioController != null &&
            volume != mFXVolume || force)
        {
            // All eight categories get the same value; the Music category is left to
            // SetMusicVolume.
            AudioController.SetCategoryVolume("Ambience 2D", volume);
            AudioController.SetCategoryVolume("Ambience 3D", volume);
            AudioController.SetCategoryVolume("SFX 2D", volume);
            AudioController.SetCategoryVolume("SFX 3D", volume);
            AudioController.SetCategoryVolume("UI 2D", volume);
            AudioController.SetCategoryVolume("UI 3D", volume);
            AudioController.SetCategoryVolume("VO 2D", volume);
            AudioController.SetCategoryVolume("VO 3D", volume);
        }

        mFXVolume = volume;
    }

    public static float GetEffectsVolume()
    {
        return mFXVolume;
    }

    /// <summary>
    /// assetRequest is non-null while a load is pending. gameObject is set once a non-null asset
    /// has loaded. refCount counts the Load calls not yet matched by an Unload.
    /// </summary>
    private class AudioControllerRef
    {
        public IAssetRequest<GameObject> assetRequest;
        public GameObject gameObject;
        public int refCount;
    }
}
