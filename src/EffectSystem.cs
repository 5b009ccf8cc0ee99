/*
 * Creates, updates and recycles Effect instances. Creation first tries to pop an idle instance of
 * the same prefab from effectInstancePool and restart it; otherwise it instantiates the prefab and
 * runs Init. Either way the instance is added to activeEffects. ClientUpdate drives every active
 * effect and applies its detach option. An autoDestroy effect that has finished calls
 * PushEffectInstanceToPool, which detaches and deactivates it and moves it from activeEffects back
 * onto its prefab's stack.
 */
using UnityEngine;
using System.Collections.Generic;

public class EffectSystem : MonoBehaviourSingleton<EffectSystem>
{
	public GameObject dummyEffectPrefab;
	public Texture2D particleShadowDitherTexture;
	[HideInInspector]
	public List<Effect> activeEffects = new List<Effect>();
	[HideInInspector]
	public Dictionary<GameObject, Stack<Effect>> effectInstancePool = new Dictionary<GameObject, Stack<Effect>>();
	[HideInInspector]
	public int popCount = 0, instantiateCount = 0;
	/// <summary>
	/// Set by Shutdown so Effect.OnDestroy leaves activeEffects alone; OnAwake resets it.
	/// </summary>
	internal static bool isShuttingDown = false;
	private static Profiler.Section profileCreateEffect = new Profiler.Section("CreateEffect", Profiler.Frame.Client);
	private static Profiler.Section profileCreateEffectInstantiate = new Profiler.Section("CreateEffect/Instantiate", Profiler.Frame.Client);
	private static Profiler.Section profileCreateEffectPop = new Profiler.Section("CreateEffect/Pop", Profiler.Frame.Client);

	protected override void OnAwake()
	{
		base.OnAwake();
		isShuttingDown = false;
		// Exposes the dither texture to every shader under the name _DitherTexture.
		Shader.SetGlobalTexture("_DitherTexture", particleShadowDitherTexture);
	}

	/// <summary>
	/// Registers effects placed in the scene as auto-started environment effects. Only roots are
	/// taken, since Init removes nested Effect components from their children.
	/// </summary>
	void Start()
	{
		if(Application.isPlaying)
		{
			Effect[] effects = GameObject.FindObjectsOfType<Effect>();
			foreach(Effect effect in effects)
			{
				if(effect.transform.parent == null || !effect.transform.parent.GetComponent<Effect>())
				{
					effect.Init(null, true, true);
					activeEffects.Add(effect);
				}
			}
		}
	}

	/// <summary>
	/// Returns null when the prefab has no stack or the stack is empty. Only autoDestroy is reset;
	/// other flags keep their previous values until the caller sets them.
	/// </summary>
	Effect PopEffectInstanceFromPool(GameObject proto)
	{
		Stack<Effect> effectStack;
		if(effectInstancePool.TryGetValue(proto, out effectStack) && effectStack.Count > 0)
		{
			Effect effect = effectStack.Pop();
			effect.autoDestroy = false;
			return effect;
		}
		return null;
	}

	/// <summary>
	/// Detach runs first so the instance leaves its parent; with destroyOnDetach it is also
	/// stopped. A prefab's stack is created the first time one of its instances is returned.
	/// </summary>
	internal void PushEffectInstanceToPool(Effect effect)
	{
		Effect.Detach(effect);
		Stack<Effect> effectStack;
		if(!effectInstancePool.TryGetValue(effect.prototype, out effectStack))
		{
			effectStack = new Stack<Effect>();
			effectInstancePool.Add(effect.prototype, effectStack);
		}
		effectStack.Push(effect);
		effect.gameObject.SetActive(false);
		// Matches by reference, so only this instance is removed.
		int index = activeEffects.FindIndex((Effect e) => { return e == effect; });
		if(index >= 0)
		{
			activeEffects.RemoveAt(index);
		}
	}

	internal Effect CreateEffect(GameObject proto, Transform transform, bool autoStart = true, bool autoDestroy = false, bool attach = false, bool reverseDirection = false, bool startIfOffScreen = true)
	{
		if(attach)
		{
			return CreateAttachedEffect(proto, transform, autoStart, autoDestroy, reverseDirection, startIfOffScreen);
		}
		else
		{
			return CreateEffect(proto, transform.position, transform.rotation, autoStart, autoDestroy, reverseDirection, startIfOffScreen);
		}
	}

	internal Effect CreateEffect(GameObject proto, Vector3 position, Quaternion rotation, bool autoStart = true, bool autoDestroy = false, bool reverseDirection = false, bool startIfOffScreen = true)
	{
		if(!proto)
		{
			return null;
		}

		// With startIfOffScreen false, nothing is created and null is returned when a sphere of
		// radius 5 at the position lies wholly outside the frustum.
		if(startIfOffScreen == false && MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(position, 5.0f) == FrustumIntersection.Outside)
		{
			return null;
		}

		profileCreateEffect.Begin();

		Effect effect;
		CreateEffectInstance(proto, position, rotation, autoStart, autoDestroy, reverseDirection, out effect);
		// Unattached effects are kept under the temporary store.
		effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;

		profileCreateEffect.End();
		return effect;
	}

	internal Effect CreateAttachedEffect(GameObject proto, Transform transform, bool autoStart = true, bool autoDestroy = false, bool reverseDirection = false, bool startIfOffScreen = true)
	{
		if(!proto)
		{
			return null;
		}

		if(startIfOffScreen == false && MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(transform.position, 5.0f) == FrustumIntersection.Outside)
		{
			return null;
		}

		profileCreateEffect.Begin();

		Effect effect;
		CreateEffectInstance(proto, transform.position, transform.rotation, autoStart, autoDestroy, reverseDirection, out effect);
		effect.transform.parent = transform;

		profileCreateEffect.End();
		return effect;
	}

	/// <summary>
	/// Unit feedback effects: attached to the transform, started at once. A positional call binds
	/// to the overloads above, since detachOnParentDestroy is nullable here.
	/// </summary>
	internal Effect CreateEffect(GameObject proto, Transform transform, bool? detachOnParentDestroy, bool destroyOnDetach = false, bool destroyWhenCameraIsFarAway = false, bool destroyIfIsOnScreen = true, bool pooled = false)
	{
		return SetOptions(CreateAttachedEffect(proto, transform), detachOnParentDestroy, destroyOnDetach);
	}

	internal Effect CreateEffect(GameObject proto, Vector3 position, Quaternion rotation, bool? detachOnParentDestroy, bool destroyOnDetach = false)
	{
		return SetOptions(CreateEffect(proto, position, rotation), detachOnParentDestroy, destroyOnDetach);
	}

	internal Effect CreateAttachedEffect(GameObject proto, Transform transform, bool? detachOnParentDestroy, bool destroyOnDetach = false, bool destroyWhenCameraIsFarAway = false, bool pooled = false)
	{
		return SetOptions(CreateAttachedEffect(proto, transform), detachOnParentDestroy, destroyOnDetach);
	}

	/// <summary>
	/// Every instance already comes from and returns to the pool, so pooled asks for nothing more.
	/// The game gives no distance at which the camera is far away: the far-away options do nothing.
	/// </summary>
	private static Effect SetOptions(Effect effect, bool? detachOnParentDestroy, bool destroyOnDetach)
	{
		if(effect)
		{
			// A null detachOnParentDestroy counts as false.
			effect.detachOnParentDestroy = detachOnParentDestroy == true;
			effect.destroyOnDetach = destroyOnDetach;
		}
		return effect;
	}

	private void CreateEffectInstance(GameObject proto, Vector3 position, Quaternion rotation, bool autoStart, bool autoDestroy, bool reverseDirection, out Effect effect)
	{
		// The final rotation applies the target rotation, then the optional half turn about Y,
		// then the prefab's own rotation.
		Quaternion reverseQuat = reverseDirection ? Quaternion.AngleAxis(180, Vector3.up) : Quaternion.identity;

		effect = PopEffectInstanceFromPool(proto);
		if(effect != null)
		{
			profileCreateEffectPop.Begin();
			effect.transform.position = position;
			effect.transform.rotation = rotation * reverseQuat * proto.transform.rotation;
			// Pooled instances are restarted whatever autoStart says; a request without autoStart
			// is stopped right after.
			effect.RestartEffect();
			++popCount;
			profileCreateEffectPop.End();
		}
		else
		{
			profileCreateEffectInstantiate.Begin();
			GameObject go = GameObject.Instantiate(proto, position, rotation * reverseQuat * proto.transform.rotation);
			effect = go.GetComponent<Effect>();
			effect.Init(proto, autoStart);
			++instantiateCount;
			profileCreateEffectInstantiate.End();
		}

		// Applied after both paths, overriding the false set when popping.
		effect.autoDestroy = autoDestroy;
		if(!autoStart)
		{
			effect.StopEffect();
		}
		activeEffects.Add(effect);
	}

	internal void ClientUpdate()
	{
		// Walks backwards because an effect returning itself to the pool is removed from
		// activeEffects, which would otherwise shift entries not yet visited.
		for(int i = activeEffects.Count - 1; i >= 0; --i)
		{
			if(activeEffects[i])
			{
				UpdateEffectOptions(activeEffects[i]);
				activeEffects[i].ClientUpdate();
			}
		}
	}

	/// <summary>
	/// An effect with detachOnParentDestroy is detached and stopped once its parent is missing or
	/// inactive in the hierarchy. The flag is cleared first so this happens only once, and
	/// DetachAndStop marks the effect for pool return.
	/// </summary>
	private void UpdateEffectOptions(Effect effect)
	{
		Transform parent = effect.transform.parent;
		if(effect.detachOnParentDestroy && (!parent || !parent.gameObject.activeInHierarchy))
		{
			effect.detachOnParentDestroy = false;
			Effect.DetachAndStop(effect);
		}
	}

	internal void Shutdown()
	{
		isShuttingDown = true;
	}
}
