using System;
using UnityEngine;
using Xunit;

// Effects on the test map DinoTest as the start program runs it: created through the game's effect
// system, updated by the client's frames, and returned to its pool once they are over.
public class EffectJobTests : IDisposable
{
	public EffectJobTests()
	{
		MenuJobsTests.StartGame();
		MissionJobsTests.PlayTestMap(MetaGame.instance.currentMission);
	}

	public void Dispose() { EngineLoop.Reset(); }

	[Fact]
	public void AStoppedEffectStaysUntilParticlesOfAMultipliedLifetimeCurveHaveFaded()
	{
		// Particles living the curve's 1 times 4, so 4 seconds.
		GameObject proto = new GameObject("Smoke");
		proto.AddComponent<Effect>();
		ParticleSystem particles = proto.AddComponent<ParticleSystem>();
		proto.AddComponent<ParticleSystemRenderer>();
		ParticleSystem.MainModule main = particles.main;
		main.duration = 1f;
		AnimationCurve curve = new AnimationCurve { keys = new[] { new Keyframe(0f, 1f) } };
		main.startLifetime = new ParticleSystem.MinMaxCurve { mode = ParticleSystemCurveMode.Curve, curve = curve, curveMultiplier = 4f };

		// A unit's feedback effect plays on it; when the unit is gone, the effect is detached and stopped.
		GameObject owner = new GameObject("Owner");
		Effect effect = EffectSystem.instance.CreateEffect(proto, owner.transform, detachOnParentDestroy: true);
		effect.PlayEffect();
		EngineLoop.Frame();
		owner.SetActive(false);
		float stopped = Time.time;
		Assert.True(MenuJobsTests.RunUntil(() => Time.time - stopped >= 3f));
		Assert.Contains(effect, EffectSystem.instance.activeEffects);
		Assert.True(MenuJobsTests.RunUntil(() => !EffectSystem.instance.activeEffects.Contains(effect)));
	}
}
