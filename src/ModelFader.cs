using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fades a set of models between two alpha values through their renderers' "_Alpha" property,
/// used to show a ghost of a model (a bridge that can be repaired or deployed).
/// </summary>
[Serializable]
public class ModelFader
{
	internal const float fadeDuration = 0.5f;

	private List<Renderer> renderers = new List<Renderer>();
	private MaterialPropertyBlock properties;
	private float minAlpha;
	private float maxAlpha = 1f;
	internal float alpha = 1f;

	internal void Initialize(List<GameObject> models, float minAlpha, float maxAlpha)
	{
		this.minAlpha = minAlpha;
		this.maxAlpha = maxAlpha;
		renderers.Clear();
		foreach (var model in models)
		{
			if (model) renderers.AddRange(model.GetComponentsInChildren<Renderer>(true));
		}
		properties = new MaterialPropertyBlock();
		alpha = 1f;
	}

	/// <summary>
	/// One frame of the fade: towards minAlpha when fading out, otherwise towards maxAlpha, over
	/// fadeDuration of unscaled time.
	/// </summary>
	internal void UpdateFading(bool fadeOut)
	{
		float target = fadeOut ? minAlpha : maxAlpha;
		float step = Mathf.Abs(maxAlpha - minAlpha) * Time.unscaledDeltaTime / fadeDuration;
		Apply(Mathf.MoveTowards(Mathf.Clamp(alpha, Mathf.Min(minAlpha, maxAlpha), Mathf.Max(minAlpha, maxAlpha)), target, step));
	}

	/// <summary>
	/// Ends the fade and sets the alpha at once (1 gives the plain model back).
	/// </summary>
	internal void UnFade(float alpha)
	{
		Apply(alpha);
	}

	private void Apply(float value)
	{
		alpha = value;
		properties.SetFloat("_Alpha", value);
		for (int i = 0; i < renderers.Count; ++i)
		{
			if (renderers[i]) renderers[i].SetPropertyBlock(properties);
		}
	}
}
