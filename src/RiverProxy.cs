/*
 * A composite proxy that builds Water and River objects in edit mode, in editor play and in game
 * play. In play mode, and only when soundLink is set, it finds the AudioSource under a sibling
 * named RiverSound and loads its clip from the Sounds bundle. Update waits until the settings UI
 * exposes an audio mixer, then routes the source to the first Environment group and starts it.
 * TransferParameters copies properties into a River's generic properties.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

[ExecuteInEditMode]
public class RiverProxy : CompositeProxy
{
	private AssetBundleLinkObject soundLink;

	public River.RiverProperties properties;

	private AudioSource sound;

	private AudioClip clip;

	private RiverProxy()
	{
		assetType = AssetBundleManager.AssetBundleNames.Materials;
		objectTypes = new Type[2]
		{
			typeof(Water),
			typeof(River)
		};
		objectMode = ObjectMode.EditorMode | ObjectMode.EditorPlay | ObjectMode.InGamePlay;
	}

	/// <summary>
	/// Left empty, so materials are not altered for rivers.
	/// </summary>
	public override void SetupMaterials(Material src, Material dest)
	{
	}

	public override void CreateObjectOnDemand()
	{
		base.CreateObjectOnDemand();
		if (!Application.isPlaying || soundLink == null)
		{
			return;
		}
		// Find searches only the parent's direct children for RiverSound.
		Transform transform = base.transform.parent.Find("RiverSound");
		sound = ((!transform) ? null : transform.gameObject.GetComponentInChildren<AudioSource>());
		if ((bool)sound)
		{
			clip = AssetBundleManager.LoadAsset(AssetBundleManager.AssetBundleNames.Sounds, soundLink.assetPath) as AudioClip;
		}
	}

	private void Update()
	{
		// Assigning the mixer group makes this check fail on later frames, so playback starts
		// once; while the mixer or group is missing it retries every frame.
		if ((bool)sound && (bool)clip && !sound.outputAudioMixerGroup)
		{
			AudioMixer audioMixer = ((!MonoBehaviourSingleton<SettingsUI>.instance) ? null : MonoBehaviourSingleton<SettingsUI>.instance.audioMixer);
			if ((bool)audioMixer)
			{
				AudioMixerGroup[] array = audioMixer.FindMatchingGroups("Environment");
				if (array != null && array.Length > 0)
				{
					sound.outputAudioMixerGroup = array[0];
					sound.clip = clip;
					sound.Play();
				}
			}
		}
	}

	public override void TransferParameters(Component obj)
	{
		River river = obj as River;
		if ((bool)river)
		{
			// Copies properties into river.genericPropeties; anything that is not a River is
			// ignored.
			Utils.DeepCopy(properties, river.genericPropeties);
		}
	}
}
