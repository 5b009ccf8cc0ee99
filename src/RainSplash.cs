/*
 * Places rain splashes as a point mesh spread over a flat 150 by 150 square at height 0, with
 * per-particle timing in UV1 for the shader to use. OnEnable builds the mesh once. ClientUpdate,
 * called from outside, moves the square around CameraControl.main by yaw, the same way Rain does.
 * It then sends the time, box size and particle count through a new property block on each call.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[ExecuteInEditMode]
public class RainSplash : MonoBehaviour {
	public int						maxParticleNumber = 10000;
	public int						currentParticleNumber = 10000;
	public float					minLifetime = 0.4f;
	public float					maxLifetime = 0.6f;
	public float					minLoopTime = 4.0f;
	public float					maxLoopTime = 6.0f;

	private Vec2					boxSize = new Vec2(150f, 150f);
	private MeshFilter				meshFilter;
	private MeshRenderer			meshRenderer;
	private Mesh					mesh;
	private Material				material;

	void OnEnable() {
		GenerateMesh();
	}
	
	void OnDisable() {
	}
	
	internal void ClientUpdate() {
		float yaw = MonoBehaviourSingleton<CameraControl>.instance.yaw * Mathf.Deg2Rad;
		float timeSinceLevelLoad = Time.timeSinceLevelLoad;

		float sin = Mathf.Sin(yaw);
		float cos = Mathf.Cos(yaw);

		Vector3 boxCorner;
		boxCorner = new Vector3(CameraControl.main.transform.position.x +  boxSize.x * 0.5f * sin - boxSize.x * 0.5f,
								0,
								CameraControl.main.transform.position.z +  boxSize.z * 0.5f * cos - boxSize.z * 0.5f );
		// A fresh block on each call replaces whatever block the renderer held before, so only
		// these four values are set on it.
		MaterialPropertyBlock materialProperties = new MaterialPropertyBlock();
		materialProperties.SetVector("_BoxCorner", boxCorner);
		materialProperties.SetFloat("_TotalTime", timeSinceLevelLoad);
		materialProperties.SetVector("_BoxSize", (Vector3)boxSize);
		materialProperties.SetFloat("_CurrentParticleNumber", currentParticleNumber);
		meshRenderer.SetPropertyBlock(materialProperties);
	}
	
	private void GenerateMesh() {
		meshFilter = GetComponent<MeshFilter>();
		meshRenderer = GetComponent<MeshRenderer>();

		mesh = new Mesh();
		mesh.name = "Rain splash mesh";
		meshFilter.sharedMesh = mesh;
		material = meshRenderer.sharedMaterial;

		Vector3[] verts = new Vector3[maxParticleNumber];
		Vector2[] uvs = new Vector2[maxParticleNumber];
		Vector4[] velocity = new Vector4[maxParticleNumber];
		int[] indices = new int[maxParticleNumber];

		float tilesX = material.GetFloat("_TilesX");
		float tilesY = material.GetFloat("_TilesY");

		for (int i = 0; i < maxParticleNumber; ++i) {
			verts[i].x = Random.Range(-boxSize.x / 2, boxSize.x / 2);
			// Random.Range(0f, 0f) always returns 0, so every splash lies on the mesh's base
			// plane.
			verts[i].y = Random.Range(0f, 0f);
			verts[i].z = Random.Range(-boxSize.z / 2, boxSize.z / 2);
			uvs[i].x = Random.Range(0, (int)tilesX) / tilesX;
			uvs[i].y = Random.Range(0, (int)tilesY) / tilesY;
			// UV1 holds timing, not velocity. x is a loop period between minLoopTime and
			// maxLoopTime, y a lifetime between minLifetime and maxLifetime, and z a phase offset
			// inside that period; w stays 0.
			velocity[i].x = Random.Range(minLoopTime, maxLoopTime);
			velocity[i].y = Random.Range(minLifetime, maxLifetime);
			velocity[i].z = Random.Range(0, velocity[i].x);
			indices[i] = i;
		}

		mesh.vertices = verts;
		mesh.SetUVs(0, new List<Vector2>(uvs));
		mesh.SetUVs(1, new List<Vector4>(velocity));
		mesh.SetIndices(indices, MeshTopology.Points, 0);
	}
}
