/*
 * Keeps the first instance of each subclass in instance and destroys the whole GameObject of any
 * later one. Setup goes in OnAwake, which runs only for the instance that is kept.
 */
using UnityEngine;

public abstract class MetaGameSingleton<T> : MonoBehaviour
        where T : MetaGameSingleton<T>
{
    internal static T instance = null;

    void Awake()
    {
        if (instance != null)
        {
            Debug.Log("There is already an instance of MetaGameSingleton class: " + GetType() + ", Destroying GameObject: " + gameObject.name);

            Destroy(gameObject);
            return;
        }

        instance = (T)this;

        // ルートのオブジェクトだけDontDestroyOnLoadにする
        if (transform.parent == null)
        {
            DontDestroyOnLoad(gameObject);
        }

        OnAwake();
    }

    protected virtual void OnAwake()
    {
    }

    public virtual void DestroyImmediate()
    {
        GameObject.DestroyImmediate(instance.gameObject);
        instance = null;
    }
}
