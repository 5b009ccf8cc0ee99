// Stand-in for the Unity engine: Graphics, CommandBuffer, lights, QualitySettings, RenderSettings
// and Gizmos. Settings keep their values; drawing calls draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum CameraEvent { BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeDepthNormalsTexture = 2, AfterDepthNormalsTexture = 3, BeforeGBuffer = 4, AfterGBuffer = 5, BeforeLighting = 6, AfterLighting = 7, BeforeFinalPass = 8, AfterFinalPass = 9, BeforeForwardOpaque = 10, AfterForwardOpaque = 11, BeforeImageEffectsOpaque = 12, AfterImageEffectsOpaque = 13, BeforeSkybox = 14, AfterSkybox = 15, BeforeForwardAlpha = 16, AfterForwardAlpha = 17, BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20, BeforeReflections = 21, AfterReflections = 22 }
	public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4, PrepassNormalsSpec = 7, PrepassLight = 8, PrepassLightSpec = 9, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14 }
	public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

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
		public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(Shader.PropertyToID(name));
		public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
	}

	// Records nothing: a buffer only keeps its name, as nothing executes it.
	public class CommandBuffer : IDisposable
	{
		public string name { get; set; } = "";

		public void Clear() { }
		public void Dispose() { }
		public void GetTemporaryRT(int nameID, int width, int height) { }
		public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
		public void ReleaseTemporaryRT(int nameID) { }
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
		public void SetRenderTarget(RenderTargetIdentifier rt) { }
		public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
		public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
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
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
	}

	public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
	public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
	public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

	public static class QualitySettings
	{
		public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
		public static float shadowDistance { get; set; } = 150f;
		public static int vSyncCount { get; set; } = 1;
		public static int masterTextureLimit { get; set; }
		public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
	}

	public static class RenderSettings
	{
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
		public int cullingMask { get; set; } = -1;
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ImageEffectOpaqueAttribute : Attribute { }

	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static void DrawCube(Vector3 center, Vector3 size) { }
	}
}
