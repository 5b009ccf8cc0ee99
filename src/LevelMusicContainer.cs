/*
 * Hands the level's three music clips to MusicLogic after a short delay and withdraws them when
 * the object is destroyed.
 */
using UnityEngine;

public class LevelMusicContainer : MonoBehaviour
{
    public AudioClip ambient;
    public AudioClip tension;
    public AudioClip action;

    bool initialized = false;
    /// <summary>
    /// Update skips three frames and sets up on the fourth call; initialized is set even when no
    /// MusicLogic exists, so setup is never retried.
    /// </summary>
    int readyCountdown = 3;

    void Update()
    {
        if (initialized)
        {
            return;
        }

        if (readyCountdown > 0)
        {
            --readyCountdown;
            return;
        }
        if (MetaGameSingleton<MusicLogic>.instance)
        {
            MetaGameSingleton<MusicLogic>.instance.SetupLevelMusic(ambient, tension, action);
        }
        initialized = true;
    }

    void OnDestroy()
    {
        if (MetaGameSingleton<MusicLogic>.instance)
        {
            MetaGameSingleton<MusicLogic>.instance.DropLevelMusic();
        }
    }
}
