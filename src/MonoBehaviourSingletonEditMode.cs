/*
 * A singleton that also runs in edit mode. Awake records the latest instance, and Instance
 * searches the scene when no instance is recorded.
 */
using UnityEngine;


[ExecuteInEditMode]
public class MonoBehaviourSingletonEditMode<T> : MonoBehaviour
        where T : MonoBehaviourSingletonEditMode<T>
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                // Whatever object of the type the search finds is cached, so later reads skip the
                // search.
                instance = (T)FindObjectOfType(typeof(MonoBehaviourSingletonEditMode<T>));
            }

            return instance;
        }
    }

    public static T RuntimeInstance 
    {
        get
        {
            // Unlike Instance, this never searches and can return null.
            return instance;
        }
    }

    protected void Awake()
    {
        // The identity check lets Awake run again on the same object without a false duplicate
        // report.
        if (instance != null && instance != this)
        {
            string firstName = instance.transform.name;
            string secondName = transform.name;

            Debug.LogError("Multiple instances of edit mode singleton class: " + this.GetType() + "\n");
            Debug.LogError("First instance name: " + firstName, instance);
            Debug.LogError("Second instance name: " + secondName, this);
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
