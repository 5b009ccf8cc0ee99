/*
 * Renders rain as a point mesh whose per-particle data is set once and read by the renderer's
 * shader. OnEnable builds maxParticleNumber random points in a box centered on the object, with an
 * atlas tile in UV0 and a fall velocity in UV1, and creates the property block. ClientUpdate,
 * called from outside, needs that state: it places the box around CameraControl.main, advances the
 * wind offset and passes these values through the block. GenerateFallSpeeds rewrites only the UV1
 * velocities, and only once a mesh exists.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class Rain : MonoBehaviour {
	public int							maxParticleNumber = 10000;
	public int							currentParticleNumber = 10000;
	
	public Vector3						minFallSpeed = new Vector3(0, -30, 0);
	public Vector3						maxFallSpeed = new Vector3(0, -40, 0);
	public Vector3						windSpeed = new Vector3(-5, 0, -5);
	
	
	private Vector3						boxSize = new Vector3(100, 100, 100);
	
	private MeshFilter					meshFilter;
	private MeshRenderer				meshRenderer;
	private Mesh						mesh;
	private Material					material;
	private MaterialPropertyBlock		materialProperties;
	private Vector3						windOffset = Vector3.zero;
	private float						lastTime;
	
	void OnEnable() {
		GenerateMesh();
		materialProperties = new MaterialPropertyBlock();
	}
	void OnDisable() {
	}
	
	internal void ClientUpdate() {
		float yaw = MonoBehaviourSingleton<CameraControl>.instance.yaw * Mathf.Deg2Rad;
		float timeSinceLevelLoad = Time.timeSinceLevelLoad;
		// Time since the previous ClientUpdate. lastTime starts at 0, so the first call uses the
		// whole time since level load.
		float deltaTime = (timeSinceLevelLoad - lastTime);
		lastTime = timeSinceLevelLoad;

		float sin = Mathf.Sin(yaw);
		float cos = Mathf.Cos(yaw);

		Vector3 boxCorner;
		// Shifts the box by half its size according to yaw. At yaw 0, sin 0 and cos 1 give x =
		// camX - 50 and z = camZ, so the 100-unit box spans camX - 50 to camX + 50 and camZ to
		// camZ + 100. At yaw 90 it spans camX to camX + 100 and camZ - 50 to camZ + 50.
		boxCorner = new Vector3(CameraControl.main.transform.position.x +  boxSize.x * 0.5f * sin - boxSize.x * 0.5f,
								0,
								CameraControl.main.transform.position.z +  boxSize.z * 0.5f * cos - boxSize.z * 0.5f );
		materialProperties.SetVector("_BoxCorner", boxCorner);
		windOffset += windSpeed * deltaTime;
		materialProperties.SetVector("_WindOffset", windOffset);
		materialProperties.SetVector("_WindSpeed", windSpeed);
		materialProperties.SetFloat("_TotalTime", timeSinceLevelLoad);
		materialProperties.SetVector("_BoxSize", boxSize);
		materialProperties.SetFloat("_CurrentParticleNumber", currentParticleNumber);
		
		meshRenderer.SetPropertyBlock(materialProperties);
	}

	private void GenerateMesh() {
		meshFilter = GetComponent<MeshFilter>();
		meshRenderer = GetComponent<MeshRenderer>();

		mesh = new Mesh();
		mesh.name = "Rain mesh";
		meshFilter.sharedMesh = mesh;
		material = meshRenderer.sharedMaterial;

		Vector3[] verts = new Vector3[maxParticleNumber];
		Vector2[] uvs = new Vector2[maxParticleNumber];
		Vector3[] velocity = new Vector3[maxParticleNumber];
		int[] indices = new int[maxParticleNumber];

		float tilesX = material.GetFloat("_TilesX");
		float tilesY = material.GetFloat("_TilesY");

		for (int i = 0; i < maxParticleNumber; ++i) {
			verts[i].x = Random.Range(-boxSize.x / 2, boxSize.x / 2);
			verts[i].y = Random.Range(-boxSize.y / 2, boxSize.y / 2);
			verts[i].z = Random.Range(-boxSize.z / 2, boxSize.z / 2);
			// The integer Random.Range excludes its maximum, so with _TilesX = 4 this yields 0,
			// 0.25, 0.5 or 0.75, the left edge of one atlas column.
			uvs[i].x = Random.Range(0, (int)tilesX) / tilesX;
			uvs[i].y = Random.Range(0, (int)tilesY) / tilesY;
			velocity[i].x = Random.Range(minFallSpeed.x, maxFallSpeed.x);
			velocity[i].y = Random.Range(minFallSpeed.y, maxFallSpeed.y);
			velocity[i].z = Random.Range(minFallSpeed.z, maxFallSpeed.z);		
			indices[i] = i;
		}

		mesh.vertices = verts;
		mesh.SetUVs(0, new List<Vector2>(uvs));
		mesh.SetUVs(1, new List<Vector3>(velocity));
		// Each index names one vertex, so every particle is drawn as a single point.
		mesh.SetIndices(indices, MeshTopology.Points, 0);
	}

	bool GenerateFallSpeeds() {
		if (mesh) {
			Vector3[] velocity = new Vector3[maxParticleNumber];

			for (int i = 0; i < maxParticleNumber; ++i) {
				velocity[i].x = Random.Range(minFallSpeed.x, maxFallSpeed.x);
				velocity[i].y = Random.Range(minFallSpeed.y, maxFallSpeed.y);
				velocity[i].z = Random.Range(minFallSpeed.z, maxFallSpeed.z);		
			}
		mesh.SetUVs(1, new List<Vector3>(velocity));
			return true;
		}

		return false;
	}
}
