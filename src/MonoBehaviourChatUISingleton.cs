/*
 * Stores the latest instance of a ChatUI subclass in instance. Another Awake logs an error and
 * pauses the editor but still replaces the stored instance, and OnDestroy clears it.
 */
using UnityEngine;

public class MonoBehaviourChatUISingleton<T> : ChatUI
        where T : MonoBehaviourChatUISingleton<T>
{
    internal static T instance;

    protected void Awake()
    {
        if (instance != null)
        {
            Debug.LogError("Multiple instances of singleton class: " + this.GetType() + "\n");
            Debug.Break();
        }

        instance = (T)this;

        OnAwake();
    }

    protected override void OnAwake()
    {
        base.OnAwake();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        instance = null;
    }

}
