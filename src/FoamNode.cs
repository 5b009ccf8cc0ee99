/*
 * Holds per-node settings for a Foam strip: a sideways offset, where full alpha begins from each
 * edge, and a stretch of the v texture coordinate. Foam blends these settings between nodes.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FoamNode : MonoBehaviour
{
    [System.Serializable]
    public class NodeProperties
    {
        public float offset;
        [Range(0.0f, 1.0f)]
        public float leftAlpha;
        [Range(1.0f, 0.0f)]
        public float rightAlpha;
        public float widthScale;

        public NodeProperties() {
            offset = 0.0f;
            leftAlpha = rightAlpha = 0.0f;
            widthScale = 1.0f;
        }
    }
    
    [HideInInspector]
    public Foam            owner;
    public NodeProperties  nodeProperties = new NodeProperties();
}
