/*
 * Applies a shader as a full-screen effect before transparent geometry, creating its material on
 * first use.
 */
using UnityEngine;

[ExecuteInEditMode]
public class DitherFadeBlurPP : MonoBehaviour
{
    public Shader postProcessShader;

    Material postProcessMaterial;

    [ImageEffectOpaque]
    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        if (!postProcessMaterial)
        {
            postProcessMaterial = new Material(postProcessShader);
        }

        Graphics.Blit(src, dest, postProcessMaterial);
    }

}
