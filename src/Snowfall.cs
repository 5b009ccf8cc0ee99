using UnityEngine;

/// <summary>
/// Snow particles drawn in a box that follows the camera, like Rain: the mesh holds
/// maxParticleNumber flakes and the shader draws currentParticleNumber of them, drifting with the
/// wind.
/// </summary>
[ExecuteInEditMode]
public class Snowfall : MonoBehaviour
{
	public int maxParticleNumber = 10000;
	public int currentParticleNumber = 10000;
	public Vector3 minFallSpeed = new Vector3(0, -2, 0);
	public Vector3 maxFallSpeed = new Vector3(0, -4, 0);
	public Vector3 windSpeed = Vector3.zero;

	private Vector3 boxSize = new Vector3(100, 100, 100);
	private MeshRenderer meshRenderer;
	private MaterialPropertyBlock materialProperties;
	private Vector3 windOffset = Vector3.zero;
	private float lastTime;

	void OnEnable()
	{
		GenerateMesh();
		materialProperties = new MaterialPropertyBlock();
	}

	internal void ClientUpdate()
	{
		float timeSinceLevelLoad = Time.timeSinceLevelLoad;
		float deltaTime = timeSinceLevelLoad - lastTime;
		lastTime = timeSinceLevelLoad;
		Vector3 camera = CameraControl.main.transform.position;
		materialProperties.SetVector("_BoxCorner", new Vector3(camera.x - boxSize.x * 0.5f, 0, camera.z - boxSize.z * 0.5f));
		windOffset += windSpeed * deltaTime;
		materialProperties.SetVector("_WindOffset", windOffset);
		materialProperties.SetVector("_WindSpeed", windSpeed);
		materialProperties.SetFloat("_TotalTime", timeSinceLevelLoad);
		materialProperties.SetVector("_BoxSize", boxSize);
		materialProperties.SetFloat("_CurrentParticleNumber", currentParticleNumber);
		meshRenderer.SetPropertyBlock(materialProperties);
	}

	/// <summary>
	/// One point per flake at a random place in the box, with its fall speed in UV channel 1.
	/// </summary>
	private void GenerateMesh()
	{
		meshRenderer = GetComponent<MeshRenderer>();
		var mesh = new Mesh();
		mesh.name = "Snowfall mesh";
		GetComponent<MeshFilter>().sharedMesh = mesh;
		var verts = new Vector3[maxParticleNumber];
		var velocity = new Vector3[maxParticleNumber];
		var indices = new int[maxParticleNumber];
		for (int i = 0; i < maxParticleNumber; i++)
		{
			verts[i] = new Vector3(Random.Range(0f, boxSize.x), Random.Range(0f, boxSize.y), Random.Range(0f, boxSize.z));
			velocity[i] = Vector3.Lerp(minFallSpeed, maxFallSpeed, Random.value);
			indices[i] = i;
		}
		mesh.vertices = verts;
		mesh.SetUVs(1, new System.Collections.Generic.List<Vector3>(velocity));
		mesh.SetIndices(indices, MeshTopology.Points, 0);
		mesh.bounds = new Bounds(boxSize * 0.5f, boxSize * 2f);
	}
}
