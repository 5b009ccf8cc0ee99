/*
 * Disables every MeshRenderer on this object and its active children at Awake, hiding them while
 * the objects stay active.
 */
using UnityEngine;

public class AutoHide : MonoBehaviour
{
    private void Awake()
    {
        MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
        foreach (MeshRenderer r in renderers)
        {
            r.enabled = false;
        }
    }
}
