/*
 * A singleton that marks itself initialized when its Awake hook runs.
 */
using UnityEngine;


public class Settings : MetaGameSingleton<Settings> {

    public bool initialized { get; private set; }

    protected override void OnAwake() {
        base.OnAwake();
        Init();
    }

    private void Init() {
        initialized = true;
    }
}
