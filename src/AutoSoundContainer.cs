/*
 * Plays the attached AudioSource once in Start; if there is none, it does nothing.
 */
using UnityEngine;

public class AutoSoundContainer : SoundContainer
{
    void Start()
    {
        AudioSource audioSource = GetComponent<AudioSource>();
        if (audioSource)
        {
          SetupAsAddon(audioSource);
          Play();
        }
    }
}
