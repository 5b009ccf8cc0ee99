/*

Renderes full unit silhouettes (outlines)

*/

using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Draws every visible unit (except structures and destroyable objects) into an offscreen mask
/// before the 3D camera culls. A post-process blit then combines the mask with the frame to render
/// silhouettes. Resources are rebuilt whenever the camera's pixel size changes.
/// </summary>
public class SilhouetteRenderer : MonoBehaviour
{
	/// <summary>
	/// Profiler sections for the whole mask pass and for each unit drawn within it.
	/// </summary>
	private static Profiler.Section profileDrawMask = new Profiler.Section("SilhouetteRenderer.DrawMask", Profiler.Frame.Client);
	private static Profiler.Section profileDrawUnit = new Profiler.Section("SilhouetteRenderer.DrawMask/DrawUnit", Profiler.Frame.Client);

	public Shader replacementShader;
	public Material silhouettePostProcessMaterial;

	/// <summary>
	/// Colour and 16-bit depth mask targets, sized to the 3D camera. The post-process material
	/// samples both.
	/// </summary>
	private RenderTexture silhouetteMaskColorTexture;
	private RenderTexture silhouetteMaskDepthTexture;
	private Material silhouetteMaskMaterial;

	private CommandBuffer commandBuffer;

	/// <summary>
	/// Camera size at the last Init. Update compares against it to detect a resize.
	/// </summary>
	private int lastCameraWidth;
	private int lastCameraHeight;

	void OnEnable()
	{
		Init();
	}

	void OnDestroy()
	{
		ReleaseResources();
		if (commandBuffer != null)
		{
			if (CameraControl.main3D)
				CameraControl.main3D.RemoveCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
			commandBuffer.Release();
			commandBuffer = null;
		}
	}

	/// <summary>
	/// Creates only what is missing, so it is safe to call again after ReleaseResources. The
	/// command buffer is created and attached to the 3D camera just once.
	/// </summary>
	private void Init()
	{
		if (!silhouetteMaskColorTexture)
		{
			silhouetteMaskColorTexture = new RenderTexture(CameraControl.main3D.pixelWidth, CameraControl.main3D.pixelHeight, 0, RenderTextureFormat.Default);
			silhouetteMaskColorTexture.name = "SilhouetteMaskColorTexture";
		}

		if (!silhouetteMaskDepthTexture)
		{
			silhouetteMaskDepthTexture = new RenderTexture(CameraControl.main3D.pixelWidth, CameraControl.main3D.pixelHeight, 16, RenderTextureFormat.Depth);
			silhouetteMaskDepthTexture.name = "SilhouetteMaskDepthTexture";
		}

		if (silhouettePostProcessMaterial)
		{
			// Must be re-bound after every rebuild, because the material would otherwise keep
			// references to the released textures.
			silhouettePostProcessMaterial.SetTexture("_SilhouetteMaskColorTex", silhouetteMaskColorTexture);
			silhouettePostProcessMaterial.SetTexture("_SilhouetteMaskDepthTex", silhouetteMaskDepthTexture);
		}

		if (!silhouetteMaskMaterial)
		{
			silhouetteMaskMaterial = new Material(replacementShader);
		}

		if (commandBuffer == null)
		{
			commandBuffer = new CommandBuffer();
			commandBuffer.name = "Silhouettes";
			CameraControl.main3D.AddCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
		}

		lastCameraWidth = CameraControl.main3D.pixelWidth;
		lastCameraHeight = CameraControl.main3D.pixelHeight;
	}

	/// <summary>
	/// Leaves the command buffer attached, so a resize rebuilds only the textures and the mask
	/// material.
	/// </summary>
	private void ReleaseResources()
	{
		if (silhouetteMaskColorTexture)
		{
			silhouetteMaskColorTexture.Release();
			DestroyImmediate(silhouetteMaskColorTexture);
			silhouetteMaskColorTexture = null;
		}

		if (silhouetteMaskDepthTexture)
		{
			silhouetteMaskDepthTexture.Release();
			DestroyImmediate(silhouetteMaskDepthTexture);
			silhouetteMaskDepthTexture = null;
		}
		DestroyImmediate(silhouetteMaskMaterial);
		silhouetteMaskMaterial = null;
	}

	void Update()
	{
		// A resolution change rebuilds the mask textures at the new size.
		if (CameraControl.main3D.pixelWidth != lastCameraWidth || CameraControl.main3D.pixelHeight != lastCameraHeight)
		{
			ReleaseResources();
			Init();
		}
	}

	void OnPreCull()
	{
		DrawMask();
	}

	/// <summary>
	/// Refills the command buffer each frame. The buffer runs at BeforeReflections on the 3D
	/// camera, after this pre-cull call. Naval levels skip the refill.
	/// </summary>
	private void DrawMask()
	{
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
			return;
		
		profileDrawMask.Begin();

		commandBuffer.Clear();
		commandBuffer.SetRenderTarget(silhouetteMaskColorTexture, silhouetteMaskDepthTexture);
		// Clears depth as well as colour, so units are depth-tested only against each other in the
		// mask.
		commandBuffer.ClearRenderTarget(true, true, Color.black);

		for(int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count; i < count; i++)
		{
			Unit unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[i];
			// Units hidden by the camera or the visibility system, structures and destroyable
			// objects leave no silhouette.
			if( !unit.feedback.isVisibleByCamera || 
				!unit.feedback.isVisibleByVisibilitySystem ||
				unit.IsStructure() || 
				unit.IsDestroyableObject() )
			{
				continue;
			}

			profileDrawUnit.Begin ();

			DrawUnitWithMaterial (commandBuffer, unit, silhouetteMaskMaterial);

			profileDrawUnit.End ();
		}

		profileDrawMask.End();
	}

	private static void DrawUnitWithMaterial(CommandBuffer cb, Unit unit, Material material)
	{
		OutlineRenderer.DrawUnitWithMaterial(cb, unit, material);
	}

	void OnRenderImage(RenderTexture src, RenderTexture dest)
	{
		// When silhouettes are turned off the frame is copied unchanged. A pass index of -1 runs
		// every pass of the material.
		if (GameplaySettings.unitSilhouettesEnabled)
		{
			Graphics.Blit(src, dest, silhouettePostProcessMaterial, -1);
		}
		else
		{
			Graphics.Blit(src, dest);
		}
	}
}
