/*
 * Wets the deferred G-buffer for rain by recording a command buffer for each camera, run before
 * reflections. ClientUpdate is called from outside. It uses the 3D camera when one exists,
 * refreshes the ripple and wetness shader values, and then re-records the buffer. The buffer
 * copies the albedo, specular and normal G-buffers to temporaries and draws a quad into the live
 * ones. OnEnable re-attaches the saved buffers and builds the quad and property block. OnDisable
 * detaches the buffers but keeps them in the dictionary so they can be reused.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class DeferredRain : MonoBehaviour
{
    public Material deferredRainMaterial;
    private MaterialPropertyBlock materialProperties;
    public Texture2D[] rippleNormalTextures;
  
    private Mesh screenQuadMesh;

    /// <summary>
    /// Holds one buffer for each camera that has rendered rain; entries survive disabling so
    /// OnEnable can re-attach them.
    /// </summary>
    private Dictionary<Camera, UnityEngine.Rendering.CommandBuffer> cameras = new Dictionary<Camera, UnityEngine.Rendering.CommandBuffer>();

    public void OnDisable()
    {
        foreach (var cam in cameras)
        {
            // Destroyed cameras fail Unity's null check, so their buffers are skipped.
            if (cam.Key)
            {
                cam.Key.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeReflections, cam.Value);
            }
        }
    }

    public void OnEnable()
    {
        foreach (var cam in cameras)
        {
            if (cam.Key)
            {
                cam.Key.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeReflections, cam.Value);
            }
        }

        // Unit quad spanning 0 to 1 in x and y, built from two triangles; because it is drawn with
        // the identity matrix, the material's shader decides where it lands.
        screenQuadMesh = new Mesh();
        var vertexArray = new Vector3[] {
            new Vector3(0, 0),
            new Vector3(0, 1),
            new Vector3(1, 0),
            new Vector3(1, 1)
        };
        screenQuadMesh.vertices = vertexArray;
        screenQuadMesh.triangles = new int[] { 0, 1, 2, 2, 1, 3 };
        materialProperties = new MaterialPropertyBlock();
    }

    public void ClientUpdate()
    {
        if (!deferredRainMaterial)
            return;

        // Checked here because this method is driven from outside and may run while the component
        // is disabled.
        bool shouldBeRendering = gameObject.activeInHierarchy && enabled;
        if (!shouldBeRendering)
        {
            OnDisable();
            return;
        }

        var cam = CameraControl.main;
        if (!cam)
            return;
        
        if (cam == CameraControl.main && CameraControl.main3D)
            cam = CameraControl.main3D;

        float time = Time.timeSinceLevelLoad;
        // The ripple frame cycles 30 times per second: at 2.5 seconds, (2.5 % 1) * 30 = 15.
        int frame = Mathf.FloorToInt((time % 1f) * 30f);
        if (rippleNormalTextures != null && rippleNormalTextures.Length > 0)
            materialProperties.SetTexture("_RippleNormalTex", rippleNormalTextures[frame]);

        if(MonoBehaviourSingletonEditMode<WeatherControl>.Instance)
        {
            var setup = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup;
            materialProperties.SetFloat("_Wetness", setup.deferredRainWetness);
            materialProperties.SetFloat("_OriginalNormalDamping", setup.deferredRainOriginalNormalDamping);
            materialProperties.SetFloat("_PuddleTreshold", setup.deferredRainPuddleTreshold);
            materialProperties.SetFloat("_PuddleFadeRange", setup.deferredRainPuddleFadeRange);
            materialProperties.SetFloat("_RippleStrength", setup.deferredRainRippleStrength);
            materialProperties.SetFloat("_SurfaceFlowMapStrength", setup.deferredRainSurfaceFlowStrength);
            materialProperties.SetFloat("_SurfaceFlowMapStrengthVertical", setup.deferredRainSurfaceFlowStrengthVertical);
        }

        UnityEngine.Rendering.CommandBuffer buf = null;
        // An existing buffer is cleared and fully re-recorded on each call, since DrawMesh
        // captures the property block's values when it is recorded.
        if (cameras.ContainsKey(cam))
        {
            buf = cameras[cam];
            buf.Clear();
        } else
        {
            buf = new UnityEngine.Rendering.CommandBuffer();
            buf.name = "Deferred rain";
            cameras[cam] = buf;
            cam.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeReflections, buf);
        }

        // A temporary of -1 by -1 takes the camera's pixel size and is bound as a global texture
        // under this name, so the shader can read copies of the G-buffers it is about to
        // overwrite.
        int tempAlbedo = Shader.PropertyToID("_AlbedoCopy");
        buf.GetTemporaryRT(tempAlbedo, -1, -1);
        buf.Blit(UnityEngine.Rendering.BuiltinRenderTextureType.GBuffer0, tempAlbedo);
        int tempSpecular = Shader.PropertyToID("_SpecularCopy");
        buf.GetTemporaryRT(tempSpecular, -1, -1);
        buf.Blit(UnityEngine.Rendering.BuiltinRenderTextureType.GBuffer1, tempSpecular);
        int tempNormals = Shader.PropertyToID("_NormalsCopy");
        buf.GetTemporaryRT(tempNormals, -1, -1);
        buf.Blit(UnityEngine.Rendering.BuiltinRenderTextureType.GBuffer2, tempNormals);

        UnityEngine.Rendering.RenderTargetIdentifier[] rt = { UnityEngine.Rendering.BuiltinRenderTextureType.GBuffer0, UnityEngine.Rendering.BuiltinRenderTextureType.GBuffer1, UnityEngine.Rendering.BuiltinRenderTextureType.GBuffer2 };

        buf.SetRenderTarget(rt, UnityEngine.Rendering.BuiltinRenderTextureType.CameraTarget);
        buf.DrawMesh(screenQuadMesh, Matrix4x4.identity, deferredRainMaterial, 0, -1, materialProperties);
        buf.ReleaseTemporaryRT(tempAlbedo);
        buf.ReleaseTemporaryRT(tempSpecular);
        buf.ReleaseTemporaryRT(tempNormals);
    }
}
