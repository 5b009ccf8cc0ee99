/*
 * Animated crack decal. After Init it sets its scale, may play a sound, and registers itself in
 * TerrainManager.iceCracks. Update then scales it along scaleCurve over time since creation. After
 * the curve's last key, and once any sound has stopped, it unregisters and destroys its game
 * object.
 */
using UnityEngine;
using UnityEngine.Audio;

public class IceCrackAlphaDecal : MonoBehaviour
{
    public AnimationCurve scaleCurve;

    public AudioClip[] sounds;
    public AudioMixerGroup mixerGroup;
    public float soundVolume;
    public float soundMinDistance;
    public float soundMaxDistance;

    public MeshRenderer meshRenderer;
    public MeshFilter meshFilter;

    private SoundContainer soundContainer;

    private float timeCreated;
    private Vector3 initialScale;
    /// <summary>
    /// Update does nothing until Init has run, so a decal that is never initialised is never
    /// animated or removed.
    /// </summary>
    private bool initialized = false;

    internal void Init(Vector3 scale, bool forceNoSound = false)
    {
        timeCreated = Time.timeSinceLevelLoad;

        if (!forceNoSound)
        {
            // SoundContainer is optional. Without it, or when forceNoSound is set, soundContainer
            // stays null and removal does not wait for audio.
            soundContainer = GetComponent<SoundContainer>();
            if (soundContainer)
            {
                soundContainer.Setup(sounds, mixerGroup, soundVolume, soundMinDistance, soundMaxDistance);
                soundContainer.Play();
            }
        }

        transform.localScale = scale;
        initialScale = scale;
        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.iceCracks.Add(this);
        initialized = true;
    }

    void Update()
    {
        if (!initialized)
        {
            return;
        }

        float t = Time.timeSinceLevelLoad - timeCreated;
        // The curve must have at least one key, because indexing at length - 1 with no keys
        // throws.
        float maxScaleTime = scaleCurve.keys[scaleCurve.length - 1].time;
        if (0.0f <= t && t <= maxScaleTime)
        {
            // Multiplies the scale passed to Init rather than replacing it.
            transform.localScale = initialScale * scaleCurve.Evaluate(t);
        }
        else if (t > maxScaleTime)
        {
            if (!soundContainer || !soundContainer.IsPlaying())
            {
                MonoBehaviourSingletonEditMode<TerrainManager>.Instance.iceCracks.Remove(this);
                Destroy(gameObject);
            }
        }
    }
}
