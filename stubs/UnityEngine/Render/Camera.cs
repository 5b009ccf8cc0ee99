// Stand-in for the Unity engine: Camera. Keeps its settings and computes the projection between
// world, viewport and screen for real from its transform, field of view and the screen size;
// renders nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Nothing = 4 }
	public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
	public enum DepthTextureMode { None = 0 }

	public class Camera : Behaviour
	{
		static readonly List<Camera> cameras = new List<Camera>();
		float customAspect = -1f;

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public RenderTexture targetTexture { get; set; }
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public int cullingMask { get; set; } = -1;
		public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
		public DepthTextureMode depthTextureMode { get; set; }

		public Camera() { cameras.Add(this); }

		// The first enabled, active camera tagged MainCamera.
		public static Camera main
		{
			get
			{
				cameras.RemoveAll(c => c == null);
				foreach (Camera c in cameras) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
				return null;
			}
		}

		// The camera that is rendering: none, as nothing renders here.
		public static Camera current => null;

		// The whole target: the render texture, or else the screen.
		public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
		public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

		public float aspect
		{
			get => customAspect > 0f ? customAspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
			set => customAspect = value;
		}

		// Nothing is drawn, so rendering leaves the target as it was.
		public void Render() { }

		// Nothing renders, so the camera runs no command buffers and need not keep them.
		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }

		// Camera space here looks down +z (the transform's forward), scale ignored.
		Vector3 ToCameraSpace(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
		Vector3 FromCameraSpace(Vector3 local) => transform.position + transform.rotation * local;
		float HalfHeightAt(float z) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = ToCameraSpace(position);
			float halfHeight = HalfHeightAt(local.z);
			if (halfHeight == 0f) halfHeight = 1e-6f;
			return new Vector3(local.x / (halfHeight * aspect) * 0.5f + 0.5f, local.y / halfHeight * 0.5f + 0.5f, local.z);
		}

		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float halfHeight = HalfHeightAt(position.z);
			return FromCameraSpace(new Vector3((position.x * 2f - 1f) * halfHeight * aspect, (position.y * 2f - 1f) * halfHeight, position.z));
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = WorldToViewportPoint(position);
			return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
		}

		Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

		public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

		// From the near plane through the point, as the engine gives it.
		Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 direction = orthographic ? transform.forward : (origin - transform.position).normalized;
			return new Ray(origin, direction);
		}

		public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
	}
}
