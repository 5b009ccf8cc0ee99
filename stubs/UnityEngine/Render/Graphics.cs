// Stand-in for the Unity engine: Graphics, CommandBuffer, lights, QualitySettings, RenderSettings
// and Gizmos. Settings keep their values; drawing calls draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum CameraEvent { BeforeReflections = 21 }
	public enum LightEvent { AfterShadowMap = 1 }
	public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13 }
	public enum AmbientMode { Skybox = 0 }

	public struct RenderTargetIdentifier
	{
		readonly BuiltinRenderTextureType type;
		readonly int nameID;
		readonly Texture texture;

		public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = -1; texture = null; }
		public RenderTargetIdentifier(int nameID) { type = 0; this.nameID = nameID; texture = null; }
		public RenderTargetIdentifier(Texture texture) { type = 0; nameID = -1; this.texture = texture; }

		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
		public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
		public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
	}

	// Records nothing: a buffer only keeps its name, as nothing executes it.
	public class CommandBuffer
	{
		public string name { get; set; } = "";

		public void Clear() { }
		public void Release() { }
		public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
		public void GetTemporaryRT(int nameID, int width, int height) { }
		public void ReleaseTemporaryRT(int nameID) { }
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
		public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
		public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
		public void DrawRenderer(Renderer renderer, Material material) { }
	}

	// Three colour channels of nine coefficients each, indexed [channel, coefficient].
	public unsafe struct SphericalHarmonicsL2
	{
		fixed float coefficients[27];

		public float this[int rgb, int coefficient]
		{
			get { if ((uint)rgb > 2 || (uint)coefficient > 8) throw new IndexOutOfRangeException("Invalid index!"); return coefficients[rgb * 9 + coefficient]; }
			set { if ((uint)rgb > 2 || (uint)coefficient > 8) throw new IndexOutOfRangeException("Invalid index!"); coefficients[rgb * 9 + coefficient] = value; }
		}
	}
}

namespace UnityEngine
{
	public static class Graphics
	{
		/// <summary>
		/// Copies nothing, so dest keeps its contents; Unity draws source into dest, through the
		/// material's shader when one is given.
		/// </summary>
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
		/// <summary>
		/// Draws nothing, where Unity submits the mesh to be drawn in the current frame.
		/// </summary>
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
	}

	public enum ShadowResolution { Medium = 1, High = 2 }
	public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
	public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

	public static class QualitySettings
	{
		/// <summary>
		/// These start at fixed values here; in Unity they start from the active quality level in
		/// the project's settings.
		/// </summary>
		public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
		public static float shadowDistance { get; set; } = 150f;
		public static int vSyncCount { get; set; } = 1;
		public static int masterTextureLimit { get; set; }
		public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
	}

	public static class RenderSettings
	{
		/// <summary>
		/// Fixed starting values here; in Unity they come from the active scene's lighting
		/// settings.
		/// </summary>
		public static bool fog { get; set; }
		public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
		public static float fogStartDistance { get; set; }
		public static float fogEndDistance { get; set; } = 300f;
		public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
		public static SphericalHarmonicsL2 ambientProbe { get; set; }
	}

	public class Light : Behaviour
	{
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public LightShadows shadows { get; set; }

		// Nothing renders, so the light runs no command buffers and need not keep them.
		public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) { }
		public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ImageEffectOpaqueAttribute : Attribute { }

	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static void DrawCube(Vector3 center, Vector3 size) { }
	}
}
