/*
 * Plays a random sound at random intervals, and unless onSpot is set, first moves the emitter to a
 * random spot near the audio listener. Start draws the first delay. Update counts it down by frame
 * time, and when it runs out it plays and draws the next delay.
 */
using UnityEngine;

public class AmbientSoundContainer : SoundContainer
{
    public float minDistance = 50;
    public float minSoundDelay = 5;
    public float maxSoundDelay = 30;
    public bool onSpot;

    AudioSource audioSource;
    /// <summary>
    /// The starting value of -1 keeps Update idle until Start draws the first delay.
    /// </summary>
    float nextSound = -1;

    void Start()
    {
        audioSource = GetComponent<AudioSource>();
        SetupAsAddon(audioSource);
        PrepareNextTime();
    }

    void Update()
    {
        if (nextSound > 0)
        {
            nextSound -= Time.deltaTime;
            if (nextSound <= 0)
            {
                PlayRandomSound();
                PrepareNextTime();
            }
        }
    }

    void PrepareNextTime()
    {
        nextSound = UnityEngine.Random.Range(minSoundDelay, maxSoundDelay);
    }

    void PlayRandomSound()
    {
        if (!audioSource)
            return;

        if (!onSpot)
        {
            Kite.Angle dir = Kite.Angle.FromDegrees(UnityEngine.Random.Range(-180f, 180f));
            // Squaring a draw in [0, 0.1] gives at most 0.01, so with minDistance 50 and
            // maxDistance 500 the distance stays between 50 and 54.5.
            float dist = minDistance + Utils.Sqr(UnityEngine.Random.Range(0f, 0.1f)) * (audioSource.maxDistance - minDistance);

            Kite.Vec2 pos = (Kite.Vec2)MonoBehaviourSingleton<CameraControl>.instance.audioListener.position;
            pos += dir.ToDir() * dist;
            this.transform.position = TerrainManager.AlignToGround(pos);
        }

        Stop();
        Play();
    }
}
