/*
 * Mutes game music while this object exists: SilentInGame is set when the object is enabled and
 * cleared only when it is destroyed, not when it is disabled.
 */
using UnityEngine;

public class EmptyLevelMusicContainer : MonoBehaviour
{
    void OnEnable()
    {
        if (MetaGameSingleton<MusicLogic>.instance)
        {
            MetaGameSingleton<MusicLogic>.instance.SilentInGame = true;
        }
    }

    void OnDestroy()
    {
        if (MetaGameSingleton<MusicLogic>.instance)
        {
            MetaGameSingleton<MusicLogic>.instance.SilentInGame = false;
        }
    }
}
