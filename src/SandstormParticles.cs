using UnityEngine;

/// <summary>
/// One sandstorm emitter (sparkles or debris, told apart by its material's shader). The weather
/// sets how many particles show; the count goes to the shader each frame.
/// </summary>
[ExecuteInEditMode]
public class SandstormParticles : MonoBehaviour
{
	public Material material;
	public int currentParticleNumber;

	private MaterialPropertyBlock materialProperties;

	void OnEnable()
	{
		materialProperties = new MaterialPropertyBlock();
	}

	void Update()
	{
		var meshRenderer = GetComponent<MeshRenderer>();
		if (!meshRenderer) return;
		materialProperties.SetFloat("_CurrentParticleNumber", currentParticleNumber);
		meshRenderer.SetPropertyBlock(materialProperties);
	}
}
