/*
 * A component that, once Update runs with a unitGroup assigned, disables itself and does nothing
 * else.
 */
using Kite;
using Kite.Ai;
using TheBrain.Debuging;
using UnityEngine;

public class AIGroupDebugUI : MonoBehaviour
{
    internal UnitGroup unitGroup = null;
    private void OnAwake()
    {
        enabled = false;
    }

    public void Update()
    {
        if (unitGroup == null) { return; }

        enabled = false;
    }
}
