/*
 * Applies the same hide flags to a GameObject and, recursively, to every descendant, children
 * first.
 */
using UnityEngine;


public class HierarchyHider
{
    public static void SetupHideFlags(GameObject root, HideFlags flags)
    {
        foreach (Transform child in root.transform)
        {
            if (child.gameObject)
            {
                SetupHideFlags(child.gameObject, flags);
            }
        }

        root.hideFlags = flags;
    }
}
