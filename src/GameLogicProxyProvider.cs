/*
 * Finds the scene's GameLogicProxy object by its assembly-qualified type name and reads members
 * from it through reflection, with no compiled reference to that type. The gameLogic property
 * calls the proxy's public GetGameLogicObject method, and surfaceMapAsset reads a public instance
 * field by name. Each read repeats the type lookup and scene search, so nothing is cached between
 * calls. Failures return null, usually after a Debug.LogError, so callers must handle null.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using System;

public static class GameLogicProxyProvider
{
    public static GameLogic gameLogic
    {
        get
        {
            return RetrieveGameLogicObject();
        }
    }

    public static SurfaceMap surfaceMapAsset
    {
        get
        {
            return RetrieveProperty<SurfaceMap>("surfaceMapAsset");
        }
    }


    /// <summary>
    /// Returns null in three cases: the type is not loaded, no active instance of it is found, or
    /// the found object is not a MonoBehaviour.
    /// </summary>
    private static MonoBehaviour RetrieveProxy()
    {
        // Workround due to client having moved the reference to GameLogicProxy class
        var type = Type.GetType("GameLogicProxy, Assembly-CSharp, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null");
        if (type == null)
        {
            Debug.LogError("Failed to retrieve GameLogicProxy type");
            return null;
        }

        // FindObjectOfType returns one active loaded object of the type, so if the scene holds
        // several proxies, which one comes back is not specified.
        var gameLogicProxy = UnityEngine.Object.FindObjectOfType(type);

        // An absent proxy returns null here without a log; RetrieveProperty logs its own error for
        // this case, while RetrieveGameLogicObject does not.
        if (gameLogicProxy == null)
            return null;
            
        var monoBehaviorProxy = gameLogicProxy as MonoBehaviour;
        if(monoBehaviorProxy == null)
        {
            Debug.LogError("GameLogicProxy is not a MonoBehavior Object");
            return null;
        }
        return monoBehaviorProxy;
    }

    private static GameLogic RetrieveGameLogicObject()
    {
        var monoBehaviorProxy = RetrieveProxy();
        if (monoBehaviorProxy == null)
            return null;
            
        // Direct access to the property won't work due to it immediately returning if the proxy reference is lost -> Accessing the Method directly
        var method = monoBehaviorProxy.GetType().GetMethod("GetGameLogicObject", BindingFlags.Instance | BindingFlags.Public);
        if (method == null)
        {
            Debug.LogError("Failed to find GameLogicProxy.GetGameLogicObject");
            return null;
        }

        // The as cast gives null both when the method returns null and when it returns something
        // that is not a GameLogic, so both cases produce the same error message.
        var gameLogic = method.Invoke(monoBehaviorProxy, null) as GameLogic;
        if (gameLogic == null)
        {
            Debug.LogError("Failed to retrieve GameLogic from GameLogicProxy");
            return null;
        }
            
        return gameLogic;
    }

    /// <summary>
    /// Reads a public instance field, not a C# property, since GetField does not see properties. A
    /// field of the wrong type yields null through the as cast, without a log.
    /// </summary>
    private static T RetrieveProperty<T>(string name) where T : UnityEngine.Object
    {
        var monoBehaviorProxy = RetrieveProxy();
        if (monoBehaviorProxy == null)
        {
            Debug.LogError("Failed to retrieve GameLogicProxy");
            return null;
        }
            
        var field = monoBehaviorProxy.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public);
        if (field == null)
        {
            Debug.LogError("Failed to find GameLogicProxy." + name);
            return null;
        }

        return field.GetValue(monoBehaviorProxy) as T;
    }

    private static void SetProperty<T>(string name, T value) where T : UnityEngine.Object
    {
        var monoBehaviorProxy = RetrieveProxy();
        if (monoBehaviorProxy == null)
        {
            Debug.LogError("Failed to retrieve GameLogicProxy");
            return;
        }
            
        var field = monoBehaviorProxy.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public);
        if (field == null)
        {
            Debug.LogError("Failed to find GameLogicProxy." + name);
            return;
        }

        field.SetValue(monoBehaviorProxy, value);
    }
}
