/*
 * Plays the menu theme as two pairs of layered sources, each a base layer at full volume plus an
 * action layer faded by menu state, and fades everything out while MusicLogic reports a game.
 * Pairs 0/1 and 2/3 take turns, the next pair scheduled on the DSP clock to start as the current
 * clip ends.
 */
using UnityEngine;

public class MenuMusicLogic : MetaGameSingleton<MenuMusicLogic>
{

public float fadeInTime = 1; //seconds
public float fadeOutTime = -1; //seconds


	bool initialized = false;
	const float playDelay = 1f;

	/// <summary>
	/// Indexed by channel mode; PlayMusic starts slots start and start+1 together, so each pair
	/// plays as one unit.
	/// </summary>
	AudioSource[] channels = new AudioSource[4];

    float mainThemeLength = 0.0f;

    int currentSegment = 0;
    public float currentTime = 0.0f;
    double scheduledTime = 0.0;
    /// <summary>
    /// Sample position the incoming pair jumps to when PlayMusic is called with cut set.
    /// </summary>
    public int cutLength = 1344000;
    const double scheduleTolerance = 1.0;// Spam protect 

    int readyCountdown = 3;

    float fadeInRatio = 1.0f;
    float fadeOutRatio = -1.0f;

	void Start() 
    {        
        MenuMusicChannel[] musicChannels = GetComponentsInChildren<MenuMusicChannel>();
        for (int i = 0, imax = musicChannels.Length; i < imax; i++)
        {
            // The child's mode picks its slot, so two children with the same mode leave only the
            // last one.
            channels[(int)musicChannels[i].channelMode] = musicChannels[i].gameObject.GetComponent<AudioSource>();
            channels[(int)musicChannels[i].channelMode].volume = 1f;
            channels[(int)musicChannels[i].channelMode].loop = false;
        }

        // Only slot 0's clip sets the segment length used to time pair switches.
        mainThemeLength = channels[0].clip.length;

        currentSegment = 0;

        // With fadeInTime 1 the action layer rises 1 per second; fadeOutTime -1 gives a ratio of
        // -1, so a fade from full also takes one second.
        fadeInRatio = 1.0f / fadeInTime;
        fadeOutRatio = 1.0f / fadeOutTime;
    }

    bool prevInGame = false;
    /// <summary>
    /// Runs once on the first menu frame after a game: re-enables all sources, sets base layers
    /// full and action layers silent, and lets Initialize restart playback.
    /// </summary>
    void ReturnFromGame()
    {
        initialized = false;
        readyCountdown = 3;
        currentSegment = 0;
        for (int i = 0, imax = (int)MusicChannel.ChannelMode.COUNT; i < imax; i++)
        {
            channels[i].enabled = true;
        }
        channels[0].volume = 1;
        channels[2].volume = 1;
        channels[1].volume = 0;
        channels[3].volume = 0;  
    }
    //------------------------------------
    void Initialize()
	{
		if(initialized) return;
		
		// From 3, the music is scheduled on the fourth call, one second ahead.
		if(readyCountdown > 0)
		{
			readyCountdown--;
			return;
		}
        PlayMusic(1, currentSegment, false);
		initialized = true;
	}

	void Update() 
    {
        if (!(MetaGameSingleton<MusicLogic>.instance))
            return;
            
        if (MetaGameSingleton<MusicLogic>.instance.InGame)
        {
            UpdateInGame();
        }
        else
        {
            if (prevInGame)
                ReturnFromGame();
            UpdateMenu();
        }
        prevInGame = MetaGameSingleton<MusicLogic>.instance.InGame;
    }
    //-------------------------------------    
    void UpdateMenu()
    {
        Initialize();
        if (!initialized)
            return;
        currentTime = channels[currentSegment].time;
        // A source still at time zero more than a second after its scheduled start is treated as
        // stalled, and playback restarts from pair 0.
        if (channels[currentSegment].isPlaying && (currentTime == 0))
        {
            double time = AudioSettings.dspTime;
            if ((time - scheduledTime) > scheduleTolerance)
            {
                initialized = false;
                currentSegment = 0;
                return;
            }
        }
        // With a 100 s theme at 50.5 s, the other pair is scheduled 49.5 s ahead, when this clip
        // ends.
        if (currentTime > mainThemeLength * 0.5f)
        {
            currentSegment = (currentSegment + 2) % 4;
            PlayMusic(mainThemeLength - currentTime, currentSegment, true);
        }
        UpdateAction();
    }
    //--------------------------
    void PlayMusic(float startDelay, int start, bool cut)
    {
        double time = AudioSettings.dspTime;
        scheduledTime = time + startDelay;
        for (int c = 0; c < 2; c++)
        {
            channels[start + c].PlayScheduled(scheduledTime);
        }
        if(cut)
        {
            for (int c = 0; c < 2; c++)
            {
                channels[start + c].timeSamples = cutLength;
            }
        }
    }

    //--------------------------
    bool FadeToAmbient()
    {
        return (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.CampaignMenu ||
            MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Briefing ||
            MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.CreateGame || 
            MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.ConnectToServer ||
            MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.GamePlay);
    }

    void UpdateAction()
    {
        // The action layer fades out in the listed pre-game states and during play, and fades in
        // otherwise.
        float currentRatio = !FadeToAmbient() ? fadeInRatio : fadeOutRatio;
        //update action music
        float curVol = channels[1].volume;
        channels[1].volume = Mathf.Clamp(curVol + currentRatio * Time.deltaTime, 0.0f, 1.0f);

        // Slot 3 is computed from slot 1's volume, so both action layers hold the same level.
        channels[3].volume = Mathf.Clamp(curVol + currentRatio * Time.deltaTime, 0.0f, 1.0f);
    }
    //--------------------------
    void UpdateInGame()
    {
        if (!(channels[0].enabled))
            return;
        // Once the base level would reach zero, all sources stop and are disabled, and the enabled
        // check above then skips further work.
        float vol1A = Mathf.Clamp(channels[0].volume + fadeOutRatio * Time.deltaTime, 0.0f, 1.0f);
        float vol1M = Mathf.Clamp(channels[1].volume + fadeOutRatio * Time.deltaTime, 0.0f, 1.0f);

        if (vol1A > 0)
        {
            channels[0].volume = vol1A;
            channels[2].volume = vol1A;
            channels[1].volume = vol1M;
            channels[3].volume = vol1M;           
        }
        else//fadeout complete
        {
            for (int i = 0; i < (int)MusicChannel.ChannelMode.COUNT; i++)
            {
                channels[i].Stop();
                channels[i].enabled = false;
            }
        }
    }
    //--------------------------
}
