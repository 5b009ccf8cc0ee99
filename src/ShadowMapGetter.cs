using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Sits on the sun and hands its shadow map to the shaders as _SunShadowMap after the shadows are
/// drawn. Turning it off and on again takes up changed shadow settings.
/// </summary>
[RequireComponent(typeof(Light))]
public class ShadowMapGetter : MonoBehaviour
{
	CommandBuffer commandBuffer;

	void OnEnable()
	{
		commandBuffer = new CommandBuffer();
		commandBuffer.name = "ShadowMapGetter";
		commandBuffer.SetGlobalTexture("_SunShadowMap", new RenderTargetIdentifier(BuiltinRenderTextureType.CurrentActive));
		GetComponent<Light>().AddCommandBuffer(LightEvent.AfterShadowMap, commandBuffer);
	}

	void OnDisable()
	{
		GetComponent<Light>().RemoveCommandBuffer(LightEvent.AfterShadowMap, commandBuffer);
		commandBuffer.Release();
		commandBuffer = null;
	}
}
