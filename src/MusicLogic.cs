/*
 * Drives in-game music as three layers (ambient, tension, action) started together, plus a stinger
 * source. SetupLevelMusic and DropLevelMusic toggle inGame; Update resets and re-enables channels
 * on entering a game, then updates the layer cycle and fades each frame, or fades everything out
 * after leaving. Outside multiplayer, the layers play once, then rest for whole clip lengths while
 * stingers play at even intervals. Combat or detection of another team sets tension, which drives
 * the tension and action volumes.
 */
using UnityEngine;

public class MusicLogic : MetaGameSingleton<MusicLogic> 
{	
	bool initialized = false;
	const float playDelay = 1f;

	AudioSource[] channels = new AudioSource[4];

	public float stateDuration = 3;	//seconds
	public float fadeInRatio = 1f;	//volume per second
	public float fadeOutRatio = -0.25f;	//volume per second
	public float fadeToMenuRatio = -1f;	//volume per second
	public float pauseMinTime = 300;	//seconds
	public float stingerToMusicRatio = 0.25f;	//tune the actual loop to a stinger time frequency
	
	float pauseDuration;
	float stingerInterval;
	SoundContainer stingerContainer;
	bool isPlaying;
	float clipLength = 1;
	
	int readyCountdown;
	
	float tensionCountdown;
	float actionCountdown;

	public int stingerCount;
	public int stingerCounter;
	public float stingerCountdown;
	
	void Start () 
	{
		MusicChannel[] musicChannels = GetComponentsInChildren<MusicChannel>();
		for(int i=0, imax=musicChannels.Length; i<imax; i++)
		{
			// Sources neither loop nor pause with the listener, so UpdateSegments drives the cycle
			// even while the listener is paused.
			channels[(int)musicChannels[i].channelMode] = musicChannels[i].gameObject.GetComponent<AudioSource>();
			channels[(int)musicChannels[i].channelMode].loop = false;
            channels[(int)musicChannels[i].channelMode].ignoreListenerPause = true;
        }
		// The stinger channel's SoundContainer reuses that AudioSource and supplies the random
		// stinger clips.
		stingerContainer = channels[(int)MusicChannel.ChannelMode.Stinger].gameObject.GetComponent<SoundContainer>();
		stingerContainer.SetupAsAddon(channels[(int)MusicChannel.ChannelMode.Stinger]);
        stingerContainer.soundSource.ignoreListenerPause = true;

        channels[(int)MusicChannel.ChannelMode.Stinger].volume = 1;
	}
	
	void Reset()
	{
		initialized = false;
		readyCountdown = 0;
		isPlaying = false;
		tensionCountdown = 0;
		actionCountdown = 0;
		stingerCounter = 0;
		stingerCountdown = 0;

        channels[0].volume = 1;
        // Only ambient starts audible; tension and action (slots 1 and 2) start silent.
        for (int i = 1; i < (int)MusicChannel.ChannelMode.Stinger; i++)
        {
            channels[i].volume = 0;
        }
    }
	
	void Setup()
	{
		for(int i=0, imax=(int)MusicChannel.ChannelMode.COUNT; i<imax; i++)
		{
			// clipLength never shrinks, since each pass compares against its prior value, which
			// starts at 1.
			clipLength = Mathf.Max(clipLength, channels[i].clip != null ? channels[i].clip.length : 0);
		}
		
		// With pauseMinTime 300 and a 120 s clip, the pause is 3 clips = 360 s; 30 s stinger
		// spacing gives 12, minus one, so 11 play at 30 to 330 s before music resumes.
		float segmentCount = Mathf.Ceil(pauseMinTime / clipLength);
		pauseDuration = segmentCount * clipLength;

		float stingerTime = clipLength * stingerToMusicRatio;
		stingerCount = Mathf.Max(Mathf.RoundToInt(pauseDuration / stingerTime), 1);
		stingerInterval = (pauseDuration / stingerCount);
		stingerCount--;
	}
	
	void Initialize()
	{
		if(initialized) return;
		
		if(readyCountdown > 0)
		{
			readyCountdown--;
			return;
		}
		
		Setup();
		
		PlayMusic(1);
		
		initialized = true;
	}

    /// <summary>
    /// True also while silentInGame is set; MenuMusicLogic reads this, though Update here looks
    /// only at inGame.
    /// </summary>
    internal bool InGame { get { return inGame || silentInGame; } }

    internal bool SilentInGame { set { silentInGame = value; } }

	void Update () 
	{
        // EnterGame runs on the first in-game frame; when not in game, the exit fade runs every
        // frame.
        if (inGame)
		{
			if(!prevInGame)
			    EnterGame();
            UpdateInGame();
		}
		else
		{
            UpdateExitGame();
        }

        prevInGame = inGame;
    }

    //------------------------
    bool inGame = false;
    bool silentInGame = false;
    bool prevInGame = false;
    void UpdateInGame()
    {
        Initialize();
        if (!initialized) return;
        if (!MonoBehaviourSingleton<GameLogic>.instance)
            return;

        UpdateSegments();

        // Unscaled time keeps timers and fades independent of time scale.
        if (actionCountdown > 0) //prolong combat until action is over
            actionCountdown -= Time.unscaledDeltaTime;

        tension = false;
        if (actionCountdown > 0) //ACTION
        {
            tension = true;
        }
        else //detection check
        {
            // Tension holds if the proximity system's detection matrix is true at [localTeam, t]
            // for any of the other teams.
            int localTeam = (int)MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
            for (int t = 0; t < 4; t++)
            {
                if (t == localTeam) continue;
                    
                if (MonoBehaviourSingleton<GameLogic>.instance.proximitySystem != null && MonoBehaviourSingleton<GameLogic>.instance.proximitySystem.teamDetectionMatrix[localTeam, t])
                {
                    tension = true;
                    break;
                }
            }//for
        }

        // Refilled to stateDuration while tension holds, so the tension layer keeps rising for 3 s
        // after the last tension frame.
        if (tension)
        {
            tensionCountdown = stateDuration;
        }
        else if (tensionCountdown > 0) //prolong music until tension is over
            tensionCountdown -= Time.unscaledDeltaTime;


        // Defaults take a layer from silent to full in 1 s and from full to silent in 4 s.
        float actionRatio = actionCountdown > 0 ? fadeInRatio : fadeOutRatio;
        float actionVolume = channels[(int)MusicChannel.ChannelMode.Action].volume;

        float tensionRatio = tensionCountdown > 0 ? fadeInRatio : fadeOutRatio;
        float tensionVolume = channels[(int)MusicChannel.ChannelMode.Tension].volume;

        //fade between ambient and tension
        channels[(int)MusicChannel.ChannelMode.Action].volume = Mathf.Clamp(actionVolume + actionRatio * Time.unscaledDeltaTime, 0.0f, 1.0f);
        channels[(int)MusicChannel.ChannelMode.Tension].volume = Mathf.Clamp(tensionVolume + tensionRatio * Time.unscaledDeltaTime, 0.0f, 1.0f);
    }
    /// <summary>
    /// UpdateSegments reads this before it is recomputed, so stingers see the previous frame's
    /// value.
    /// </summary>
    bool tension = false;
    /// <summary>
    /// Each call restarts the action timer, keeping action and tension active for stateDuration
    /// after the latest call.
    /// </summary>
    internal void ActivateCombat()
    {
        actionCountdown = stateDuration;
    }
    //--------------------------
    void UpdateSegments()
	{
		if(Multiplayer.instance.IsMultiplayerGame) return;
		
		// When the ambient clip ends, the next run is scheduled after pauseDuration and the
		// stinger timer armed; until ambient starts again, that timer counts down.
		if(isPlaying)
		{
			//check if ambient music ended to restart count
			if(!IsMusicPlaying())
			{
				PlayMusic(pauseDuration);
				stingerCountdown = stingerInterval;
				stingerCounter = stingerCount;
				isPlaying = false;
            }
        }
        else
		{
			if(IsMusicPlaying())
			{
				isPlaying = true;
			}
			else if(stingerCounter > 0)
			{
				stingerCountdown -= Time.unscaledDeltaTime;
				// The counter advances even when tension skips the stinger, so skipped stingers
				// are not made up later.
				if(stingerCountdown <= 0) //should play the stinger
				{
					stingerCountdown = stingerInterval;
					stingerCounter--;

					if(!tension)	//do not play stingers when in combat
						stingerContainer.Play();
				}
			}
		}
    }   
	//--------------------------
	void PlayMusic(float startDelay)
	{
		// Stopping then scheduling all three layers on one DSP time starts them sample-aligned.
		stingerContainer.Stop();
		double time = AudioSettings.dspTime + startDelay;
		for(int i=0; i<(int)MusicChannel.ChannelMode.Stinger; i++)
		{
			channels[i].Stop();
			channels[i].PlayScheduled(time);
		}	
	}
	//--------------------------
	bool IsMusicPlaying()
	{
		// The time check makes a source still at its start position count as not playing.
		return (channels[(int)MusicChannel.ChannelMode.Ambient].isPlaying && (channels[(int)MusicChannel.ChannelMode.Ambient].time > 0));
	}
	//--------------------------
	void EnterGame()
	{
		// Reset clears initialized, so the next UpdateInGame reruns Setup and schedules music one
		// second ahead; re-enabling undoes the exit fade's disable.
		Reset();
		Setup();
		
		for(int i=0, imax=(int)MusicChannel.ChannelMode.COUNT; i<imax; i++)
		{
			channels[i].enabled = true;
		}
	}
	//--------------

	internal void SetupLevelMusic(AudioClip ambient, AudioClip tension, AudioClip action)
	{
		channels[(int)MusicChannel.ChannelMode.Ambient].clip = ambient;
		channels[(int)MusicChannel.ChannelMode.Tension].clip = tension;
		channels[(int)MusicChannel.ChannelMode.Action].clip = action;

        inGame = true;
	}
	//--------------------------
	internal void DropLevelMusic()
	{
        inGame = false;
	}

    //--------------------------
    void UpdateExitGame()
    {
        // With fadeToMenuRatio -1 a layer fades from full in one second; volumes are written only
        // while ambient stays above zero, after which all four sources are disabled.
        float vol3 = Mathf.Clamp(channels[(int)MusicChannel.ChannelMode.Action].volume + fadeToMenuRatio * Time.unscaledDeltaTime, 0.0f, 1.0f);
        float vol2 = Mathf.Clamp(channels[(int)MusicChannel.ChannelMode.Tension].volume + fadeToMenuRatio * Time.unscaledDeltaTime, 0.0f, 1.0f);
        float vol1 = Mathf.Clamp(channels[(int)MusicChannel.ChannelMode.Ambient].volume + fadeToMenuRatio * Time.unscaledDeltaTime, 0.0f, 1.0f);

        if (vol1 > 0)
        {
            channels[(int)MusicChannel.ChannelMode.Action].volume = vol3;
            channels[(int)MusicChannel.ChannelMode.Tension].volume = vol2;
            channels[(int)MusicChannel.ChannelMode.Ambient].volume = vol1;
       }
        else//fadeout complete
        {
            for (int i = 0; i < (int)MusicChannel.ChannelMode.COUNT; i++)
                channels[i].enabled = false;

        }
    }
    //--------------------------
}
