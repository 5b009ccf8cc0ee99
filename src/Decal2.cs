/*
 * Holds the state of one lightweight decal managed by DecalManager and recomputes its shader
 * inputs each frame. ClientUpdate advances any fade or scale animation started by FadeTo or
 * ScaleTo, handles lifetime expiry, and culls against the main camera frustum. It rebuilds the UV
 * transform and draw matrix only when position, rotation or scale has changed. UI decals are drawn
 * immediately with Graphics.DrawMesh; DecalManager draws the others later, using the
 * culledThisFrame flag, draw matrix and property block set here.
 */
using UnityEngine;
using Kite;

public class Decal2
{
    /// <summary>
    /// Seconds before expiry over which an auto-destroyed decal fades linearly to zero.
    /// </summary>
    private const float fadeOutTime = 3f;

    internal bool enabled;
    internal Vec2 position;
    internal Angle rotation;
    internal Vector2 scale;
    internal float opacity;
    internal Color color;
    internal float desaturation;

    internal readonly int meshWidth;
    internal Material material;
    internal MaterialPropertyBlock materialProperties;

    internal Bounds bounds;
    internal Matrix4x4 drawTransformMatrix;

    internal bool culledThisFrame;

    internal readonly bool UI;
    internal readonly bool needTerrainTessellation;

    internal Mesh mesh
    {
        get
        {
            // Shared grid from DecalManager, keyed by meshWidth when terrain tessellation is
            // needed and by 1 otherwise; the manager adds the entry in CreateDecal.
            return DecalManager.Instance.meshStore[needTerrainTessellation ? meshWidth : 1];
        }
    }

    private readonly Angle baseRotation;

    private readonly float lifeTime;
    private readonly float creationTime;
    private readonly bool autoDestroy;

    private Vec2 lastPosition;
    private Angle lastRotation;
    private Vector2 lastScale;

    private float targetOpacity;
    private float deltaOpacity;

    private Vector2 targetScale;
    private Vector2 deltaScale;

    internal Decal2(Vec2 position, Angle baseRotation, float baseScale, Material material, bool ignoreTextureSize, float lifeTime, bool autoDestroy, bool UI, bool needTerrainTessellation)
    {
        enabled = true;
        this.position = position;
        this.baseRotation = baseRotation;
        this.material = material;
        this.lifeTime = lifeTime;
        this.autoDestroy = autoDestroy;
        this.UI = UI;
        this.needTerrainTessellation = needTerrainTessellation;

        rotation = Angle.FromDegrees(0);
        scale = new Vector2(1, 1);

        if(ignoreTextureSize)
        {
            this.meshWidth = Mathf.Max(1, Mathf.FloorToInt(baseScale));
        }
        else
        {
            // Width in grid cells is one unit per 64 scaled texture pixels plus two, using integer
            // division: a 256-pixel texture at baseScale 1 gives 256 / 64 + 2 = 6, and 100 pixels
            // at 1.5 gives 150 / 64 + 2 = 4.
            this.meshWidth = Mathf.FloorToInt(material.mainTexture.width * baseScale) / 64 + 1 + 1;
        }

        opacity = 1;
        color = Color.white;
        desaturation = 1;
        creationTime = Time.time;

        materialProperties = new MaterialPropertyBlock();
        bounds = new Bounds(TerrainManager.AlignToGround(position, 0), Vector3.one * meshWidth);

        // An impossible previous position makes the first ClientUpdate see a change and build the
        // UV and draw matrices.
        lastPosition = new Vec2(float.MaxValue, float.MaxValue);
        lastRotation = rotation;
        lastScale = scale;

        targetOpacity = 1;
        deltaOpacity = 0;
        targetScale = Vector2.one;
        deltaScale = Vector2.zero;
    }

    internal void ClientUpdate()
    {
        if (deltaOpacity != 0)
            UpdateFade();

        if (deltaScale.x != 0 || deltaScale.y != 0)
            UpdateScale();

        var a = opacity;

        if (autoDestroy)
        {
            var timeLeft = lifeTime - (Time.time - creationTime);
            // Example: lifeTime 120 with 1.5 seconds left scales alpha by 0.5; once time runs out
            // the decal removes itself before drawing.
            if (timeLeft < fadeOutTime)
                a *= timeLeft / fadeOutTime;
            if (timeLeft < 0)
            {
                DecalManager.Instance.RemoveDecal(this);
                return;
            }
        }

        if (!enabled || !material)
            return;

        bounds.center = TerrainManager.AlignToGround(position, 0);

        // When the bounds check returns 1 the decal is flagged culled and is neither recomputed
        // nor drawn; DecalManager reads the flag to skip it as well.
        if (CameraControl.instance.mainCameraFrustum.CheckBounds(bounds) == 1)
        {
            culledThisFrame = true;
            return;
        }

        culledThisFrame = false;

        var positionDelta = position - lastPosition;

        if (positionDelta.sqrMagnitude > Mathf.Epsilon || !Mathf.Approximately(rotation.degrees, lastRotation.degrees) || (scale - lastScale).sqrMagnitude > Mathf.Epsilon)
        {
            float r = (baseRotation + rotation).degrees;
            {
                Vec2 tangent = new Vec2(0, 1);
                tangent = Vec2.Rotate(tangent, r);
                materialProperties.SetVector("_RotatedTangent", new Vector3(tangent.x, 0, tangent.z));
            }

            // The mesh is placed at the floored position, so the fractional part is moved into UV
            // space instead, divided by meshWidth + 1.
            Vector3 localOffset = new Vector3(-Utils.Frac(position.x) / (meshWidth + 1), -Utils.Frac(position.z) / (meshWidth + 1), 0);

            Matrix4x4 B = Matrix4x4.TRS(localOffset, Quaternion.identity, Vector3.one);
            Quaternion q = Quaternion.Euler(0, 0, r);
            Matrix4x4 C = Matrix4x4.TRS(Vector3.zero, q, Vector3.one);
            Vector3 scaleAsVector3 = new Vector3(1.0f / scale.x, 1.0f / scale.y, 0);
            Matrix4x4 D = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scaleAsVector3);
            // Applied right to left to UVs: first the offset, then the 1/scale stretch (a larger
            // scale shows a larger decal), then rotation about Z by base plus current rotation.
            var matrix = C * D * B;

            materialProperties.SetMatrix("_UVTransform", matrix);

            var transformPosition = new Vector3(Mathf.Floor(position.x), bounds.center.y, Mathf.Floor(position.z));
            // A tessellated grid already spans meshWidth units; the shared non-tessellated mesh is
            // instead stretched by meshWidth / 2 on X and Z.
            var transformScale = needTerrainTessellation ? Vector3.one : new Vector3(meshWidth * 0.5f, 1f, meshWidth * 0.5f);
            drawTransformMatrix = Matrix4x4.TRS(transformPosition, Quaternion.identity, transformScale);

            lastPosition = position;
            lastRotation = rotation;
            lastScale = scale;
        }

        {
            var col = !material ? Color.white : material.color;
            var c = col * color;
            // Alpha combines material color, tint and opacity with the lifetime fade held in a,
            // and is written every visible frame even when the matrices are unchanged.
            materialProperties.SetColor("_Color", new Color(c.r, c.g, c.b, c.a * a));
            materialProperties.SetFloat("_Desaturation", desaturation);

            // UI decals are drawn here only while the in-game canvas is enabled; non-UI decals are
            // left to DecalManager.
            if (UI && MetaGameSingleton<InGameUI>.instance.canvas.enabled)
            {
                Graphics.DrawMesh(mesh, drawTransformMatrix, material, 0, null, 0, materialProperties);
            }
        }
    }

    private void UpdateFade()
    {
        // UI decals advance on unscaled time so they still animate when the game is paused.
        opacity += deltaOpacity * (UI ? Time.unscaledDeltaTime : Time.deltaTime);

        // Crossing the target in either direction snaps opacity to it and stops the fade.
        if (deltaOpacity < 0 && opacity <= targetOpacity || deltaOpacity > 0 && opacity >= targetOpacity)
        {
            opacity = targetOpacity;
            deltaOpacity = 0;
        }
    }

    private void UpdateScale()
    {
        var prev = scale;

        // The magnitude of deltaScale serves as a speed in scale units per second; animation stops
        // once MoveTowards no longer changes the value.
        scale = Vector2.MoveTowards(scale, targetScale, deltaScale.magnitude * (UI ? Time.unscaledDeltaTime : Time.deltaTime));

        if (prev == scale)
            deltaScale = Vector2.zero;
    }

    internal void FadeTo(float targetOpacity, float seconds)
    {
        this.targetOpacity = targetOpacity;
        // Rate per second: fading from 1 to 0 over 2 seconds gives -0.5.
        this.deltaOpacity = (targetOpacity - opacity) / seconds;
    }

    internal void ScaleTo(Vector2 targetScale, float seconds)
    {
        this.targetScale = targetScale;
        this.deltaScale = (targetScale - scale) / seconds;
    }
}
