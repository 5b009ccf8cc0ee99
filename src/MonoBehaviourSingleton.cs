/*
 * Each Awake stores itself in instance, and a duplicate is logged and pauses the editor but still
 * replaces the earlier one. OnDestroy resets instance to null.
 */
using UnityEngine;

public class MonoBehaviourSingleton<T> : MonoBehaviour
        where T : MonoBehaviourSingleton<T>
{
    public static T instance;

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

    protected virtual void OnAwake()
    {
    }

    protected void OnDestroy()
    {
        instance = null;
    }
}
