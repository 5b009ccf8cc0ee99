/*
 * ScriptableObject asset that drives the post-processing material. SetMaterialProperties uploads
 * the camera frustum corners, position and forward vector, then calls each of the five modules in
 * a fixed order. Each module switches its keyword and sets its values, either on the material or
 * as global shader values. The modules are Serializable nested classes, edited inline in the
 * asset.
 */
using System;
using Kite;
using UnityEngine;


[CreateAssetMenu(fileName = "KitePostProcessingProfile.asset", menuName = "Kite/Kite Post Processing Profile", order = 0)]
public class KitePostProcessingProfile : ScriptableObject
{
    [Header("Modules")]
    public FogOfWarModule fogOfWarModule;
    public GlobalFogModule globalFogModule;
    public SandstormModule sandstormModule;
    public LevelEdgeFadeModule levelEdgeFadeModule;

    [Header("Global settings")]
    public OceanHeightFix oceanHeightFix;


    public void SetMaterialProperties(Camera camera, Material material)
    {
        // Gives the shader the direction from the camera to each corner of the view frustum, see
        // GetCameraFrustumCorners.
        material.SetMatrix("_FrustumCornersWS", GetCameraFrustumCorners(camera));
        material.SetVector("_CameraWS", camera.transform.position);
        material.SetVector("_CameraForward", camera.transform.forward);

        fogOfWarModule.SetMaterialProperties(material);
        globalFogModule.SetMaterialProperties(material);
        sandstormModule.SetMaterialProperties(material);
        levelEdgeFadeModule.SetMaterialProperties(material);
        oceanHeightFix.SetMaterialProperties(material);
    }

    /// <summary>
    /// Each row is forward ± right * tan(fov / 2) * aspect ± up * tan(fov / 2), which points at a
    /// corner of the plane one unit in front of the camera. The rows are, in order, top-left,
    /// top-right, bottom-left and bottom-right. Example: fov 60 gives tan 30° ≈ 0.577, and with
    /// aspect 16/9 the horizontal offset is ≈ 1.026.
    /// </summary>
    internal static Matrix4x4 GetCameraFrustumCorners(Camera cam)
    {
        Transform camtr = cam.transform;
        float camFov = cam.fieldOfView;
        float camAspect = cam.aspect;

        Matrix4x4 frustumCorners = Matrix4x4.identity;

        // Half of Camera.fieldOfView, which is the vertical angle, so aspect widens only the right
        // offset.
        float fovWHalf = camFov * 0.5f;

        Vector3 toRight = camtr.right * Mathf.Tan(fovWHalf * Mathf.Deg2Rad) * camAspect;
        Vector3 toTop = camtr.up * Mathf.Tan(fovWHalf * Mathf.Deg2Rad);

        Vector3 topLeft = (camtr.forward - toRight + toTop);
        Vector3 topRight = (camtr.forward + toRight + toTop);
        Vector3 bottomLeft = (camtr.forward - toRight - toTop);
        Vector3 bottomRight = (camtr.forward + toRight - toTop);

        frustumCorners.SetRow(0, topLeft);
        frustumCorners.SetRow(1, topRight);
        frustumCorners.SetRow(2, bottomLeft);
        frustumCorners.SetRow(3, bottomRight);

        return frustumCorners;
    }


    [Serializable]
    public abstract class KitePostProcessingModule
    {
        /// <summary>
        /// Each override decides how this flag is applied. Some pass it to a keyword, and some also
        /// zero their values.
        /// </summary>
        public bool enabled;

        public virtual void SetMaterialProperties(Material material)
        {
        }
    }

    [Serializable]
    public class FogOfWarModule : KitePostProcessingModule
    {
        [Range(0, 1)]
        public float darkening  = 0.75f;
        [Range(0, 1)]
        public float desaturation  = 0.75f;

        /// <summary>
        /// NonSerialized, so these runtime scales are not saved into the asset and start at 1 when
        /// it loads.
        /// </summary>
        [NonSerialized]
        public float darkeningMultiplier = 1.0f;
        [NonSerialized]
        public float desaturationMultiplier = 1.0f;

        public override void SetMaterialProperties(Material material)
        {
            base.SetMaterialProperties(material);
            // The play-time path never forces values in edit mode.
            SetMaterialProperties(material, false);
        }


        // This is a helper method designed to be used for preview in editor. Don't use, unless you know what you are doing
        public void SetMaterialProperties(Material material, bool alsoInEditMode)
        {
            Utils.SetMaterialKeyword(material, "FOG_OF_WAR", enabled);

            if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance)
            {
                Shader.SetGlobalTexture("_FOWTex", MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.Texture);
            }

            // && binds tighter than ||, so alsoInEditMode alone makes setValues true and skips the
            // play-mode, enabled, hidden-UI and naval checks.
            bool setValues = alsoInEditMode || Application.isPlaying && // used in editor preview, in runtime first condition does nothing
                                enabled && // part of the profile enabled
                                MetaGameSingleton<InGameUI>.instance.hideUIState != HideUIState.HideUIAndFow &&
                                !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel;

            float cutsceneMultiplier = 1.0f;
            if (MetaGameSingleton<InGameUI>.instance)
            {
                // The canvas group alpha ranges from 0 to 1. With darkening 0.75, a multiplier of
                // 1 and alpha 0.5, _FOWDarkening becomes 0.375.
                cutsceneMultiplier = MetaGameSingleton<InGameUI>.instance.hideInCutsceneCanvasGroup.alpha;
            }

            // When setValues is false the effect is neutralised by writing zeros, even though the
            // keyword was already set from enabled.
            Shader.SetGlobalFloat("_FOWDarkening", setValues ? darkening * darkeningMultiplier * cutsceneMultiplier : 0.0f);
            Shader.SetGlobalFloat("_FOWDesaturation", setValues ? desaturation * desaturationMultiplier * cutsceneMultiplier : 0.0f);
        }
    }

    [Serializable]
    public class GlobalFogModule : KitePostProcessingModule
    {
        public override void SetMaterialProperties(Material material)
        {
            base.SetMaterialProperties(material);
            Utils.SetMaterialKeyword(material, "GLOBAL_FOG", enabled);
            material.SetFloat("_FogStartDistance", RenderSettings.fogStartDistance);
            material.SetFloat("_FogEndDistance", RenderSettings.fogEndDistance);
        }
    }

    [Serializable]
    public class SandstormModule : KitePostProcessingModule
    {
        /// <summary>
        /// These runtime-only values are not stored in the asset, so strength, height and density
        /// start at 0 and color at grey.
        /// </summary>
        [NonSerialized]
        public float strength;
        [NonSerialized]
        public float height;
        [NonSerialized]
        public float density;
        [NonSerialized]
        public Color color = Color.grey;
        public Angle directionAngle = Angle.FromDegrees(-120);
        public Texture2D smokeTexture;
        public Vector2 smokeTilings;
        public float smokeStrength;
        public Angle smokeAngleOffset1 = Angle.FromDegrees(-10);
        public Angle smokeAngleOffset2 = Angle.FromDegrees(10);
        public float smokeSpeed1 = 0.055f;
        public float smokeSpeed2 = 0.041f;

        public override void SetMaterialProperties(Material material)
        {
            base.SetMaterialProperties(material);
            // Unlike the other modules, this sets a global keyword rather than one on the
            // material. When it is disabled, the global sandstorm values keep whatever was last
            // set.
            Utils.SetShaderKeyword("SANDSTORM", enabled);
            if (!enabled)
            {
                return;
            }

            Shader.SetGlobalFloat("_SandstormStrength", strength);
            Shader.SetGlobalColor("_SandstormFogColor", color);
            Shader.SetGlobalFloat("_SandstormFogHeight", height);
            Shader.SetGlobalFloat("_SandstormFogDensity", density);
            Shader.SetGlobalVector("_SandstormDirection", (Vector3)directionAngle.ToDir());
            Shader.SetGlobalTexture("_SandstormSmokeTex", smokeTexture);
            Shader.SetGlobalVector("_SandstormSmokeTilings", smokeTilings);
            Shader.SetGlobalFloat("_SandstormSmokeStrength", smokeStrength);
            // The two smoke layers scroll in directions offset by their angle offsets from the
            // wind, at their own speeds. The x and z parts of both are packed into one Vector4.
            Vec2 s1 = (directionAngle + smokeAngleOffset1).ToDir() * smokeSpeed1;
            Vec2 s2 = (directionAngle + smokeAngleOffset2).ToDir() * smokeSpeed2;
            Shader.SetGlobalVector("_SandstormSmokeScrollSpeeds", new Vector4(s1.x, s1.z, s2.x, s2.z));
        }
    }

    [Serializable]
    public class LevelEdgeFadeModule : KitePostProcessingModule
    {
        [Range(0, 1)]
        public float darkening  = 1.0f;
        public float distance  = 20.0f;

        public override void SetMaterialProperties(Material material)
        {
            base.SetMaterialProperties(material);
            Utils.SetMaterialKeyword(material, "LEVEL_EDGE_FADE", enabled);
            // Outside play mode the edge darkening is always 0. The fade width is written
            // regardless of enabled.
            bool setValues = Application.isPlaying && enabled; // Used to be difficult to set color gradient in editor
            Shader.SetGlobalFloat("_LevelEdgeDarkening", setValues ? darkening : 0.0f);
            Shader.SetGlobalFloat("_LevelLimitsFadeWidth", distance);
        }
    }

    [Serializable]
    public class OceanHeightFix : KitePostProcessingModule
    {
        public float waterHeight;

        public override void SetMaterialProperties(Material material)
        {
            base.SetMaterialProperties(material);
            Utils.SetMaterialKeyword(material, "OCEAN_HEIGHT_FIX", enabled);
            // The water height is set globally even when the module is disabled. Only the keyword
            // follows enabled.
            Shader.SetGlobalFloat("_WaterHeight", waterHeight);
        }
    }
}
