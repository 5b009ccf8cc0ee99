/*
 * Camera image effect. It builds a material from shader, lets the profile fill in that material's
 * properties each Update, and blits the frame through it. Without a material or a profile it
 * copies the frame unchanged. Changing the shader in the inspector clears initialized, so the next
 * Update destroys the old material and builds a new one.
 */
using UnityEngine;


[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class KitePostProcessing : MonoBehaviour
{
    public Shader shader;
    public KitePostProcessingProfile profile;

    private bool initialized = false;
    private Shader oldShader;
    private Material material;
    private Camera camera;

    void OnEnable()
    {
        if (shader)
        {
            material = new Material(shader);
        }
        camera = GetComponent<Camera>();
        oldShader = shader;
        initialized = true;
    }


    void OnDisable()
    {
        DestroyImmediate(material);
    }


    void OnValidate()
    {
        if (shader != oldShader)
        {
            initialized = false;
        }
    }

    void Update()
    {
        if (!initialized)
        {
            OnDisable();
            OnEnable();
        }

        if (!material || !profile)
        {
            return;
        }

        profile.SetMaterialProperties(camera, material);
    }


    /// <summary>
    /// ImageEffectOpaque runs this pass after opaque geometry and before transparent objects.
    /// </summary>
    [ImageEffectOpaque]
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (!material || !profile)
        {
            Graphics.Blit(source, destination);
            return;
        }
        Graphics.Blit(source, destination, material);
    }
}
