/*
 * Plays a named sound after an optional delay that LeanTween schedules in Start. Play.sound calls
 * BFAudioManager.PlaySound, and Play.soundBattle calls PlayCompositeSound at a stored position. A
 * null or empty name schedules nothing.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

public class FX_PlaySound : MonoBehaviour
{
    public enum Play
    {
        sound,
        soundBattle
    }
    
    public Play play;

    [Tooltip("Name of sound")]
    public string sound;
    [Range(0, 5)] 
    public float delay;

    private float time;

    private Vector3 position;

    void Start()
    {
        if (string.IsNullOrEmpty(sound)) return;
        switch (play)
        {
            case Play.sound:
                LeanTween.delayedCall(delay, PlaySound);
                break;
            case Play.soundBattle:
                if (transform == null) position = Vector3.zero;
                // The position is taken now, so the battle sound plays where the object stood at
                // Start even if it moved during the delay.
                position = transform.position;
                LeanTween.delayedCall(delay, PlaySoundBattle);
                break;
        }
    }

    void PlaySound()
    {
        BFAudioManager.PlaySound(sound);
    }

    void PlaySoundBattle()
    {
        BFAudioManager.PlayCompositeSound(sound, position);
    }
}
