/*
 * Renders the main camera off-screen into small images. TakeShot saves a 228×128 PNG to a fixed
 * file in the temporary cache. TakeShotToTexture returns a texture of any size and format.
 * MergeShotToIncompatible blends an overlay onto an existing icon and writes it to the same file,
 * so each PNG call overwrites the previous one.
 */
using UnityEngine;
using System.IO;

public class TakeScreenShot : MonoBehaviour {

    /// <summary>
    /// A single fixed path under Application.temporaryCachePath, shared by TakeShot and
    /// MergeShotToIncompatible.
    /// </summary>
    static string GetIconPath()
    {
        return Application.temporaryCachePath + "/ScreenShot.png";
    }

    public static string TakeShot()
    {
        //The Screenshot we need in png 
        //The temp file we need for composing the screenshot
        if (!File.Exists(GetIconPath())) { FileStream file = File.Create(GetIconPath()); file.Close(); }
        string iconPath = GetIconPath();
        
        var width = 228;
        var height = 128;
        
        Camera cam = Camera.main;
        // Uses a 24-bit depth buffer and 4x multisampling for the off-screen render.
        RenderTexture renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
        renderTexture.antiAliasing = 4;
        cam.targetTexture = renderTexture;
        cam.Render();
        // ReadPixels copies from whichever RenderTexture is active, which is why the next line
        // sets it. RGB24 drops alpha.
        Texture2D screenShot = new Texture2D(width, height, TextureFormat.RGB24, false);
        RenderTexture.active = renderTexture;
        screenShot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        var bytes = screenShot.EncodeToPNG();
        File.WriteAllBytes(iconPath, bytes);
        // Resets the active texture and the camera target to null rather than to their earlier
        // values, so the camera goes back to drawing to the screen.
        RenderTexture.active = null;
        cam.targetTexture = null;
        renderTexture.DiscardContents();
        renderTexture.Release();
        // Destroys both temporary textures; only the PNG on disk remains.
        Object.Destroy(renderTexture);
        Object.Destroy(screenShot);
        return iconPath;
    }

    /// <summary>
    /// Unlike TakeShot, saves and restores the camera's previous target and the previously active
    /// RenderTexture. The caller owns the returned texture and must destroy it.
    /// </summary>
    public static Texture2D TakeShotToTexture(int width, int height, TextureFormat format)
    {
        Camera cam = Camera.main;
        RenderTexture oldTargetTexture = cam.targetTexture;
        RenderTexture oldRenderTexture = RenderTexture.active;

        RenderTexture renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
        renderTexture.antiAliasing = 4;
        cam.targetTexture = renderTexture;
        cam.Render();
        Texture2D screenShot = new Texture2D(width, height, format, false);
        RenderTexture.active = renderTexture;
        screenShot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        // Apply uploads the pixels that ReadPixels placed in CPU memory to the GPU copy of the
        // texture.
        screenShot.Apply();
        renderTexture.DiscardContents();

        cam.targetTexture = oldTargetTexture;
        RenderTexture.active = oldRenderTexture;
        renderTexture.Release();
        Object.Destroy(renderTexture);

        return screenShot;
    }

    /// <summary>
    /// For each pixel, the overlay's alpha t sets the mix: t=0 keeps the old icon pixel, t=1 shows
    /// the overlay, and t=0.25 gives 75% old and 25% overlay. GetPixel requires both textures to be
    /// readable.
    /// </summary>
    public static string MergeShotToIncompatible(Texture2D oldSaveIcon)
    {
        //The Screenshot we need in png 
        //The temp file we need for composing the screenshot
        if (!File.Exists(GetIconPath())) { FileStream file = File.Create(GetIconPath()); file.Close(); }

        var width = 228;
        var height = 128;

        Texture2D incompatibilityOverlay = Resources.Load<Texture2D>("UI/SaveGame/incompatible_save_icon");
        var result = new Texture2D(width, height, TextureFormat.RGB24, false);
        for (int i = 0; i < width; ++i)
        {
            for (int j = 0; j < height; ++j)
            {
                float t = incompatibilityOverlay.GetPixel(i, j).a;
                var newColor = Color.Lerp(oldSaveIcon.GetPixel(i, j), incompatibilityOverlay.GetPixel(i, j), t);
                result.SetPixel(i, j, newColor);
            }
        }
        var bytes = result.EncodeToPNG();
        File.WriteAllBytes(GetIconPath(), bytes);
        // Only the result texture is destroyed; the loaded overlay and the caller's icon are left
        // as they are.
        Object.Destroy(result);
        return GetIconPath();
    }
}
