/*
 * While its Unit is selected, draws two circles around it on each frame using LineRenderers on
 * child objects. The red circle uses the unit's max ground attack range, or the capture range when
 * that is zero and the unit can be captured. The blue circle has a fixed radius of 100. Both
 * circles are cleared first on each frame and on disable, so deselecting hides them by the next
 * frame.
 */
using UnityEngine;

public class RangeGUI : MonoBehaviour
{
    private Unit unit;
    private LineRenderer lineRenderer1 = null;
    private LineRenderer lineRenderer2 = null;

    /// <summary>
    /// Start reassigns unit from the same GameObject, replacing this value.
    /// </summary>
    public RangeGUI(Unit owner)
    {
        this.unit = owner;
    }


    // Use this for initialization
    public void Start()
    {
        unit = GetComponent<Unit>();
        SetupLineRenderer(ref lineRenderer1);
        SetupLineRenderer(ref lineRenderer2);
    }


    public void OnDisable()
    {
        Reset();
    }

    public void Update()
    {
        Reset();

        if (unit.isSelected == false)
        {
            return;
        }

        float ownRange = unit.GetGroundAttackMaxRange();
        if (ownRange == 0 && unit.IsCaptureableInCurrentGameMode()) ownRange = DamageSystemPrototype.instance.captureRange;
        DrawLineRenderer(lineRenderer1, 60, ownRange, Color.red);
        DrawLineRenderer(lineRenderer2, 60, 100.0f, Color.blue);
    }

    private void Reset()
    {
        if (lineRenderer1) lineRenderer1.positionCount = 0;
        if (lineRenderer2) lineRenderer2.positionCount = 0;
    }

    private void SetupLineRenderer(ref LineRenderer lineRenderer)
    {
        GameObject lineDrawer1 = new GameObject();
        // Parenting to the unit means the helper object is destroyed along with it.
        lineDrawer1.transform.parent = unit.transform;
        lineRenderer = lineDrawer1.gameObject.AddComponent<LineRenderer>();
        lineRenderer.sharedMaterial = MetaGameSingleton<InGameUI>.instance.rangeUiLineMaterial;

        lineRenderer.startWidth = 0.5f;
        lineRenderer.endWidth = 0.5f;
        lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer.positionCount = 0;
    }

    private void DrawLineRenderer(LineRenderer lineRenderer, int segmentCount, float range, Color tintColor)
    {
        // With 60 segments each step is 2π/60, or 6°. Using 61 positions repeats the starting
        // point, which closes the circle.
        var segmentSize = (2 * Mathf.PI) / segmentCount;

        lineRenderer.positionCount = segmentCount + 1;
        // Reading material gives this renderer its own material instance, so the tint does not
        // change the shared rangeUiLineMaterial.
        lineRenderer.material.SetColor("_TintColor", tintColor);
        Vector3 pos = new Vector3();
        int posCount = 0;
        for (int i = 0; i <= segmentCount; i++)
        {
            var rad = i * segmentSize;
            var cos = range * Mathf.Cos(rad);
            var sin = range * Mathf.Sin(rad);
            // Points sit at height 1 relative to the unit's position, on a horizontal circle of
            // the given radius.
            pos = new Vector3(cos, 1.0f, sin);
            pos += unit.transform.position;
            lineRenderer.SetPosition(posCount++, pos);
        }
    }
}
