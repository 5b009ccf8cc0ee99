/*
 * While its Unit is selected, draws two circles around it on each frame through LineRenderers on
 * child objects. The red circle uses the unit's max ground attack range, falling back to the
 * capture range, and the blue circle has a fixed radius of 100. Start must run before Update,
 * since the renderers are created there. Both lines are cleared at the start of each Update and on
 * disable, so they vanish as soon as the unit is deselected.
 */
using UnityEngine;
using Kite;

public class UnitDebugHighlight : MonoBehaviour
{
    private Unit unit;
    private LineRenderer lineRenderer1 = null;
    private LineRenderer lineRenderer2 = null;


    /// <summary>
    /// Start reassigns unit from the same GameObject, replacing this value.
    /// </summary>
    public UnitDebugHighlight(Unit owner)
    {
        this.unit = owner;
    }

    // Use this for initialization
    public void Start()
    {
        unit = GetComponent<Unit>();

        // Each renderer lives on its own child of the unit, so it follows the unit and is
        // destroyed with it. A position count of 0 keeps it hidden until the first selected frame.
        GameObject lineDrawer1 = new GameObject();
        lineDrawer1.transform.parent = unit.transform;
        lineRenderer1 = lineDrawer1.gameObject.AddComponent<LineRenderer>();
        lineRenderer1.sharedMaterial = MetaGameSingleton<InGameUI>.instance.rangeUiLineMaterial;

        lineRenderer1.startWidth = 0.5f;
        lineRenderer1.endWidth = 0.5f;
        lineRenderer1.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer1.positionCount = 0;

        GameObject lineDrawer2 = new GameObject();
        lineDrawer2.transform.parent = unit.transform;
        lineRenderer2 = lineDrawer2.gameObject.AddComponent<LineRenderer>();
        lineRenderer2.sharedMaterial = MetaGameSingleton<InGameUI>.instance.rangeUiLineMaterial;

        lineRenderer2.startWidth = 0.5f;
        lineRenderer2.endWidth = 0.5f;
        lineRenderer2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer2.positionCount = 0;
    }


    public void OnDisable()
    {
        if (lineRenderer1) lineRenderer1.positionCount = 0;
        if (lineRenderer2) lineRenderer2.positionCount = 0;
    }

    public void Update()
    {
        // Cleared first so that a deselected unit shows nothing this frame.
        lineRenderer1.positionCount = 0;
        lineRenderer2.positionCount = 0;

        if (unit.isSelected == false)
        {
            return;
        }

        int segmentCount = 60;
        // Each step is 2π/60, or 6°. Using 61 points repeats the first point, which closes the
        // circle.
        var segmentSize = (2 * Mathf.PI) / segmentCount;

        lineRenderer1.positionCount = segmentCount + 1;
        // Reading material gives the renderer its own instance, so the tint leaves the shared
        // rangeUiLineMaterial unchanged.
        lineRenderer1.material.SetColor("_TintColor", Color.red);
        float ownRange = unit.GetGroundAttackMaxRange();
        // The capture range is used only when the attack range is exactly zero and the unit can be
        // captured in the current game mode.
        if (ownRange == 0 && unit.IsCaptureableInCurrentGameMode()) ownRange = DamageSystemPrototype.instance.captureRange;
        Vector3 pos = new Vector3();
        int posCount = 0;
        for (int i = 0; i <= segmentCount; i++)
        {
            var rad = i * segmentSize;
            var cos = ownRange * Mathf.Cos(rad);
            var sin = ownRange * Mathf.Sin(rad);
            // Points sit at height 1 relative to the unit's position.
            pos = new Vector3(cos, 1.0f, sin);
            pos += unit.transform.position;
            lineRenderer1.SetPosition(posCount++, pos);
        }

        lineRenderer2.positionCount = segmentCount + 1;
        lineRenderer2.material.SetColor("_TintColor", Color.blue);
        // ownRange is reused here as the fixed blue radius of 100.
        ownRange = 100.0f;
        posCount = 0;
        for (int i = 0; i <= segmentCount; i++)
        {
            var rad = i * segmentSize;
            var cos = ownRange * Mathf.Cos(rad);
            var sin = ownRange * Mathf.Sin(rad);
            pos = new Vector3(cos, 1.0f, sin);
            pos += unit.transform.position;
            lineRenderer2.SetPosition(posCount++, pos);
        }
    }
}
