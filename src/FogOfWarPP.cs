/*
 * Applies the fog-of-war post effect to its camera in play mode. It creates the material from
 * shader once. Each frame it passes the shader the camera position and four view-ray corners,
 * publishes the visibility texture and the three darkening settings as global shader values, and
 * blits through the material. Without a material, or outside play mode, the image is copied
 * unchanged. Enabling in edit mode and disabling both reset those globals to 0, because globals
 * stay set for every shader after this component stops writing them.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class FogOfWarPP : MonoBehaviour {
    public Shader	shader;
    private Material material;
    [Range(0, 1)]
    public float 	darkening = 0.5f;
	[Range(0, 1)]
    public float 	desaturation = 0.5f;
	[Range(0, 1)]
    public float 	edgeDarkening = 1.0f;
		
	void OnEnable() {
		if (!Application.isPlaying) {
			Shader.SetGlobalFloat("_FOWDarkening", 0);
			Shader.SetGlobalFloat("_FOWDesaturation", 0);  
			Shader.SetGlobalFloat("_LevelEdgeDarkening", 0);
		}
	}

	void OnDisable() {
		Shader.SetGlobalFloat("_FOWDarkening", 0);
		Shader.SetGlobalFloat("_FOWDesaturation", 0);
		Shader.SetGlobalFloat("_LevelEdgeDarkening", 0);
	}

    [ImageEffectOpaque]
	void OnRenderImage(RenderTexture source, RenderTexture destination) {
          
        if (shader && material == null) {
            material = new Material(shader);
        }
        
        if (material && Application.isPlaying) {
            if (VisibilitySystem.Instance)
                Shader.SetGlobalTexture("_FOWTex", VisibilitySystem.Instance.Texture);

            Camera camera = GetComponent<Camera>();
            Transform camtr = camera.transform;
            float camFov = camera.fieldOfView;
            float camAspect = camera.aspect;
            
            Matrix4x4 frustumCorners = Matrix4x4.identity;
        
            float fovWHalf = camFov*0.5f;
        
            // Unity's fieldOfView is vertical, so the vertical half-extent at distance 1 is
            // tan(fov/2) and the horizontal one is that value times aspect. With 60 degrees and an
            // aspect of 16/9 they are about 0.577 and 1.03.
            Vector3 toRight = camtr.right*Mathf.Tan(fovWHalf*Mathf.Deg2Rad)*camAspect;
            Vector3 toTop = camtr.up*Mathf.Tan(fovWHalf*Mathf.Deg2Rad);
                    
            // Each corner is a world-space direction from the camera to a frustum corner at unit
            // forward distance, and it is not normalized.
            Vector3 topLeft = (camtr.forward - toRight + toTop);
            Vector3 topRight = (camtr.forward + toRight + toTop);
            Vector3 bottomRight = (camtr.forward + toRight - toTop);
            Vector3 bottomLeft = (camtr.forward - toRight - toTop);
        
            frustumCorners.SetRow(0, topLeft);
            frustumCorners.SetRow(1, topRight);
            frustumCorners.SetRow(2, bottomLeft);
            frustumCorners.SetRow(3, bottomRight);
            
            material.SetMatrix("_FrustumCornersWS", frustumCorners);
            material.SetVector("_CameraWS", camtr.position);

            Shader.SetGlobalFloat("_FOWDarkening", darkening);
    		Shader.SetGlobalFloat("_FOWDesaturation", desaturation);
            Shader.SetGlobalFloat("_LevelEdgeDarkening", edgeDarkening);

            Graphics.Blit(source, destination, material);
        } else {
            Graphics.Blit(source, destination);
        }
	}
}
