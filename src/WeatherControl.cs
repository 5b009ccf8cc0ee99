/*
 * Holds a list of weather presets, blends between them over time and pushes the blended values
 * into global shader state, render settings, the sun light, particle emitters, audio sources, the
 * wind zone, lightning and a post-processing profile. Start builds a fallback normal texture, sets
 * the snow, mud and skybox globals through Apply, then FinishInit finds the scene components,
 * clones preset 0 into currentWeatherSetup and applies it. ServerUpdate advances the blend in
 * State, pops queued change requests, blends the gameplay modifiers and raises an
 * OnWeatherInterpolateEvent. OnServerInterpolate lerps every visual field into currentWeatherSetup
 * and applies it, and ClientUpdate refreshes the lighting globals and ticks the weather
 * components. Blending writes only into currentWeatherSetup, never into the presets themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Start also runs in the editor, so snow, mud and skybox globals are visible without entering play
/// mode. FinishInit disables the component only when playing.
/// </summary>
[ExecuteInEditMode]
public class WeatherControl : MonoBehaviourSingletonEditMode<WeatherControl>
{
    private const float interpolationInterval = 0;
    /// <summary>
    /// Server time of the last blend step. ServerUpdate steps only when GameLogic.serverTime has
    /// moved past it, so repeated calls within one server tick do nothing.
    /// </summary>
    private float lastInterpolate;

    /// <summary>
    /// One weather preset. The same type also serves as the live blended result, which is the only
    /// instance whose internal fields (factor, the two cubemaps and the interpolated material) get
    /// filled in. Being internal, Unity does not serialize those fields.
    /// </summary>
    [Serializable]
    public class WeatherSetup : ISerializationCallbackReceiver
    {
        /// <summary>
        /// Blend progress from 0 to 1, copied from state. ApplyWeatherSetup sends it to shaders and
        /// turns SKYBOX_INTERPOLATING on only while it is above Mathf.Epsilon.
        /// </summary>
        internal float factor;
        public string name = "Sunshine";
        public Texture skyboxCubemap;
        internal Texture skyboxCubemap0;
        internal Texture skyboxCubemap1;
        /// <summary>
        /// Spherical-harmonics ambient data: 9 L2 coefficients for each of 3 colour channels, which
        /// makes 27 floats. ApplyWeatherSetup turns it into RenderSettings.ambientProbe through
        /// Utils.LoadSHData.
        /// </summary>
        public float[] skyboxSHData = new float[27];
        public Material skyboxMaterial;
        internal Material interpolatedSkyboxMaterial;
        public Color sunlightColor = Color.white;
        public float sunlightIntensity = 1.0f;
        public float sunlightYaw = 330.0f;
        public float sunlightPitch = 45.0f;
        public float ambientLightIntensity = 1.0f;
        public float cameraLinkedLightIntensity;
        public int rainParticleNumber;
        public int rainSplashParticleNumber;
        public float rainAmbientVolume;
        public float rainDetailsVolume;
        public float deferredRainWetness;
        public float deferredRainOriginalNormalDamping;
        public float deferredRainPuddleTreshold;
        public float deferredRainPuddleFadeRange = 0.2f;
        public float deferredRainRippleStrength;
        public float deferredRainSurfaceFlowStrength;
        public float deferredRainSurfaceFlowStrengthVertical;
        public int snowParticleNumber;

        public float sandstormStrength;
        public Color sandstormColor = new Color(0.6f, 0.33f, 0.13f);
        public float sandstormHeight = 30;
        public float sandstormDensity = 0.05f;
        public int sandstormSparkleParticleNumber;
        public int sandstormDebrisParticleNumber;
        public float sandstormCalmSoundVolume;
        public float sandstormStrongSoundVolume;
        public Vector3 windSpeedForRainAndSnow = Vector3.zero;
        public float windAngleForUnityWind;
        public float windStrengthForUnityWind = 0.15f;
        public float lightningMinStrikesPerMinute;
        public float lightningMaxStrikesPerMinute;

        /// <summary>
        /// ApplyWeatherSetup uses the three fog values to place the start and end distances of the
        /// render fog; its fog branch traces an example.
        /// </summary>
        public Color fogColor = Color.gray;
        public float fogStartPercentage = 0.55f;
        public float fogMaxDensity = 1 / 1000.0f;

        /// <summary>
        /// The backing value is stored one lower than the property value, so a field left at its
        /// default of 0 reads back as a neutral multiplier of 1. For example, setting 1.5 stores
        /// 0.5.
        /// </summary>
        [SerializeField]
        private float _fowDarkeningMultiplier;
        [SerializeField]
        private float _fowDesaturationMultiplier;
        public float fowDarkeningMultiplier
        {
            // Offset by one to make the value in the inspector clear
            set { _fowDarkeningMultiplier = value - 1f; }
            get { return _fowDarkeningMultiplier + 1f; }
        }
        public float fowDesaturationMultiplier
        {
            // Offset by one to make the value in the inspector clear
            set { _fowDesaturationMultiplier = value - 1f; }
            get { return _fowDesaturationMultiplier + 1f; }
        }

        /// <summary>
        /// 1 leaves sight range unchanged. OnAfterDeserialize turns any loaded value below
        /// Mathf.Epsilon, including negatives, back into 1.
        /// </summary>
        public float sightRangeMultiplier = 1;
        /// <summary>
        /// While blending, this is the OR of both presets, so air support stays off for the whole
        /// transition if either preset disables it.
        /// </summary>
        public bool airSupportDisabled;

        /// <summary>
        /// MemberwiseClone shares the textures and materials with the source, but the SH array gets
        /// its own copy. Without that copy, lerping into the clone would overwrite the source
        /// preset's ambient data.
        /// </summary>
        public WeatherSetup Clone()
        {
            WeatherSetup newInstance = (WeatherSetup)MemberwiseClone();
            newInstance.skyboxSHData = new float[27];
            skyboxSHData.CopyTo(newInstance.skyboxSHData, 0);
            return newInstance;
        }

        public void OnBeforeSerialize() { }

        public void OnAfterDeserialize()
        {
            if (sightRangeMultiplier < Mathf.Epsilon)
            {
                sightRangeMultiplier = 1;
            }
        }
    }

    /// <summary>
    /// A change asked for while a blend is already running. An index of -1 means the preset after
    /// the current one.
    /// </summary>
    [Serializable]
    public class ChangeRequest
    {
        public float changeDuration;
        public int nextWeatherSetupIndex = -1;
    }

    /// <summary>
    /// Blend progress between two presets. The state field is marked NonSerialized, so Unity's own
    /// serialization leaves it alone.
    /// </summary>
    [Serializable]
    public class State
    {
        /// <summary>
        /// Progress from 0 to 1 between currentSetupIndex and nextSetupIndex, clamped to that range
        /// by UpdateInterpolatedIndex.
        /// </summary>
        public float interpolationFactor;
        public int currentSetupIndex;
        public bool isInterpolating;
        public float changeDuration;
        /// <summary>
        /// ElapsedTime at which the running blend reaches factor 1.
        /// </summary>
        public float nextWeatherTime;
        /// <summary>
        /// Fractional index where the integer part is the current preset and the fraction is the
        /// blend factor. A value of -1 means unset. OnLoadGame unpacks it into the fields below.
        /// </summary>
        [KiteSerializer.Obsolete]
        public float interpolatedWeatherSetupIndex = -1;

        /// <summary>
        /// -1 whenever no blend is running. InterpolateWeatherSetups then uses the current preset
        /// for both ends.
        /// </summary>
        public int nextSetupIndex = -1;
        /// <summary>
        /// Filled by ChangeToWeatherSetup during a blend and drained one request at a time each
        /// time a blend completes.
        /// </summary>
        public Queue<ChangeRequest> changeRequestQueue = new Queue<ChangeRequest>();
    }

    public bool enableSnow;
    public Color snowColor = Color.white;
    public Texture2D snowAlbedo;
    public Texture2D snowNormal;
    public Texture2D snowSpecular;
    public Texture2D snowMask;
    public float snowTextureTiling = 1;
    public float snowMaskTiling = 1;
    /// <summary>
    /// Apply stores the cosine of this angle as _SnowMaxAngleCos and the cosine of angle plus
    /// snowStickRange as _SnowMinAngleCos. With 60 and 7 these come to 0.5 and about 0.391.
    /// </summary>
    [Range(0, 90)]
    public float snowStickAngle = 60;
    [Range(0, 20)]
    public float snowStickRange = 7;
    [Range(0, 1)]
    public float snowOpacity = 1;

    public bool enableMud;
    public Color shallowMudColor = Color.white;
    public Color deepMudColor = Color.white;
    public Texture2D mudAlbedo;
    public Texture2D mudNormal;
    public Texture2D mudMask;
    public float mudTextureTiling = 1;
    public float mudMaskTiling = 1;
    public float mudMaxHeight = 2;
    [Range(0, 1)]
    public float mudFullPercent = 0.5f;
    [Range(0, 1)]
    public float mudMaxStrengthDeep = 1;
    [Range(0, 1)]
    public float mudMaxStrengthShallow = 0.7f;
    public float mudIncreaseSpeed = 0.2f;
    public float mudDecreaseSpeed = 0.01f;
    public float mudWashOffSpeed = 0.2f;
    public float mudDryingSpeed = 0.05f;
    public float mudWetteningSpeedInMud = 0.2f;
    public float mudWetteningSpeedInWater = 1f;
    public float mudColorFactorChangeSpeed = 0.2f;

    public GameObject vehicleHeadLightPrefab;
    public GameObject vehicleTailLightPrefab;
    public Texture2D cameraLinkedLightTexture;

    public Shader interpolatedSkyboxShader;
    /// <summary>
    /// 1x1 linear texture filled with 0.5 grey, created in Start. Apply binds it when no snow or
    /// mud normal map is assigned, so Start must create it before calling Apply.
    /// </summary>
    private Texture2D defaultNormalTexture;

    //state
    [HideInInspector]
    public List<WeatherSetup> weatherSetups = new List<WeatherSetup>();
    /// <summary>
    /// Not saved with the scene. OnLoadGame expects it to have been filled from a save before it
    /// runs.
    /// </summary>
    [NonSerialized, HideInInspector]
    public State state = new State();
    private Rain rain;
    private DeferredRain deferredRain;
    private RainSplash rainSplash;
    private AudioSource rainSoundAmbient;
    private AudioSource[] rainSoundDetails;
    /// <summary>
    /// Authored volumes of the rain detail sources, captured once in FinishInit. rainDetailsVolume
    /// scales these values rather than replacing them.
    /// </summary>
    private float[] rainDetailVolumes;
    private Snowfall snowfall;
    private SandstormParticles sandstormSparkles;
    private SandstormParticles sandstormDebris;
    private AudioSource sandstormCalmSound;
    private AudioSource sandstormStrongSound;
    private WindZone windZone;
    private Lightning lightning;
    private KitePostProcessingProfile kitePostProcessingProfile;

    [HideInInspector]
    public WeatherSetup currentWeatherSetup;
    /// <summary>
    /// Becomes true in Apply during play mode once any preset has a skybox material. The shown code
    /// never sets it back to false. It gates skybox blending and the USE_SKYBOX_FROM_WEATHER
    /// keyword.
    /// </summary>
    private bool skyboxMaterialsSet;

    /// <summary>
    /// True once the blended wetness passes 0.4. It reads currentWeatherSetup without a null check,
    /// so it relies on FinishInit having created the clone whenever presets exist.
    /// </summary>
    internal bool rainyEffectsNeeded
    {
        get { return weatherSetups.Count > 0 && currentWeatherSetup.deferredRainWetness > 0.4f; }
    }

    public bool hasSetups
    {
        get { return weatherSetups != null && weatherSetups.Count > 0; }
    }

    /// <summary>
    /// The order matters: the fallback normal texture, then the preset 0 cubemap, then Apply, then
    /// FinishInit, which applies preset 0 and overrides the ambient intensity of 1 set here.
    /// </summary>
    void Start()
    {
        defaultNormalTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false, true);
        defaultNormalTexture.SetPixel(0, 0, Color.white * 0.5f);
        defaultNormalTexture.Apply();

        // Binds preset 0's cubemap and clears SKYBOX_INTERPOLATING, so shaders have a skybox
        // before any blend has run.
        if (weatherSetups.Count > 0 && weatherSetups[0].skyboxCubemap)
        {
            Shader.SetGlobalTexture("_WeatherSkyboxCubemap0", weatherSetups[0].skyboxCubemap);
            Utils.SetShaderKeyword("SKYBOX_INTERPOLATING", false);
        }

        Apply();
        // Stays at 1 only when there are no presets; otherwise ApplyWeatherSetup in FinishInit
        // replaces it.
        Shader.SetGlobalFloat("_AmbientLightIntensity", 1);
        if (!Sunlight.Instance)
        {
            Debug.LogError("No Sunlight on level!");
        }

        FinishInit();
    }

    /// <summary>
    /// Looks up every weather component by type. Most may be absent and are null-checked wherever
    /// they are used later. The CameraControl lookup and KitePostProcessing on CameraControl.main3D
    /// are read without checks, so both must exist in the scene.
    /// </summary>
    private void FinishInit()
    {
        rain = FindObjectOfType<Rain>();
        if (rain)
        {
            rainSplash = FindObjectOfType<RainSplash>();
            rainSoundAmbient = rain.GetComponent<AudioSource>();
            // In play mode the ambient rain starts playing silently and stays playing.
            // ApplyWeatherSetup then only raises or lowers its volume.
            if (rainSoundAmbient && Application.isPlaying)
            {
                rainSoundAmbient.volume = 0;
                rainSoundAmbient.Play();
            }
            GameObject rainSounds = GameObject.Find("RainSounds");
            if (rainSounds)
            {
                rainSoundDetails = rainSounds.GetComponentsInChildren<AudioSource>();
                if (rainSoundDetails == null || rainSoundDetails.Length == 0)
                {
                    Debug.Log("No rain detail AudioSources found under the RainSounds GameObject.");
                }
                else
                {
                    // Volumes are captured only when the array is missing or its size has changed.
                    // When OnLoadGame re-runs Start, this keeps the zero volumes set below from
                    // being recorded as the authored ones.
                    bool captureVolumes = rainDetailVolumes == null || rainDetailVolumes.Length != rainSoundDetails.Length;
                    if (captureVolumes)
                        rainDetailVolumes = new float[rainSoundDetails.Length];
                    for (int i = 0; i < rainSoundDetails.Length; i++)
                    {
                        if (captureVolumes)
                            rainDetailVolumes[i] = rainSoundDetails[i].volume;
                        if (Application.isPlaying)
                        {
                            rainSoundDetails[i].volume = 0;
                            rainSoundDetails[i].Play();
                        }
                    }
                }
            }
            else
            {
                Debug.Log("There are no RainSounds GameObject on this level.");
            }
        }
        deferredRain = FindObjectOfType<DeferredRain>();
        snowfall = FindObjectOfType<Snowfall>();

        windZone = FindObjectOfType<WindZone>();

        lightning = FindObjectOfType<Lightning>();

        SandstormParticles[] sandstormComps = FindObjectsOfType<SandstormParticles>();
        foreach (var comp in sandstormComps)
        {
            // The two sandstorm emitters are told apart by the suffix of their shader name. If
            // several components match, the last one found wins; a component matching neither
            // suffix is ignored.
            if (comp.material.shader.name.EndsWith("Sparkles"))
            {
                sandstormSparkles = comp;
            }
            else if (comp.material.shader.name.EndsWith("Debris"))
            {
                sandstormDebris = comp;
            }
        }

        AudioSource[] cameraAudioSources = FindObjectOfType<CameraControl>().GetComponentsInChildren<AudioSource>();
        foreach (var src in cameraAudioSources)
        {
            if (src.name == "SandstormCalmSound")
            {
                sandstormCalmSound = src;
            }
            else if (src.name == "SandstormStrongSound")
            {
                sandstormStrongSound = src;
            }
        }
        kitePostProcessingProfile = CameraControl.main3D.GetComponent<KitePostProcessing>().profile;

        if (weatherSetups.Count > 0)
        {
            // Blending writes into this clone, so preset 0 in the list keeps its authored values.
            currentWeatherSetup = weatherSetups[0].Clone();
            ApplyWeatherSetup(currentWeatherSetup);
        }
        // In play mode the component disables itself. The updates shown here are driven by
        // ClientUpdate, ServerUpdate and OnServerInterpolate calls instead.
        if (Application.isPlaying)
            enabled = false;
    }

    /// <summary>
    /// Restores blend state from the obsolete fractional index, then re-initialises through Start.
    /// For example, 2.3 while interpolating gives current 2, next 3 and a factor of about 0.3; when
    /// not interpolating, only the current index is set.
    /// </summary>
    internal void OnLoadGame()
    {
        if (state.interpolatedWeatherSetupIndex != -1)
        {
            state.currentSetupIndex = Mathf.FloorToInt(state.interpolatedWeatherSetupIndex);
            if (state.isInterpolating)
            {
                state.nextSetupIndex = Mathf.CeilToInt(state.interpolatedWeatherSetupIndex);
                state.interpolationFactor = state.interpolatedWeatherSetupIndex % 1;
            }
        }

        Start();
    }

    /// <summary>
    /// Pushes the scene-wide snow and mud settings and decides whether presets drive the skybox.
    /// Missing albedo and specular maps fall back to Unity's white and black textures.
    /// </summary>
    private void Apply()
    {
        Utils.SetShaderKeyword("ENABLE_SNOW", enableSnow);
        if (enableSnow)
        {
            Shader.SetGlobalColor("_SnowColor", snowColor);
            Shader.SetGlobalTexture("_SnowAlbedoTex", snowAlbedo ? snowAlbedo : Texture2D.whiteTexture);
            Shader.SetGlobalTexture("_SnowNormalTex", snowNormal ? snowNormal : defaultNormalTexture);
            Shader.SetGlobalTexture("_SnowSpecularTex", snowSpecular ? snowSpecular : Texture2D.blackTexture);
            Shader.SetGlobalTexture("_SnowMaskTex", snowMask);
            Shader.SetGlobalFloat("_SnowTextureTiling", snowTextureTiling);
            Shader.SetGlobalFloat("_SnowMaskTiling", snowMaskTiling);
            Shader.SetGlobalFloat("_SnowMaxAngleCos", Mathf.Cos(snowStickAngle * Mathf.Deg2Rad));
            Shader.SetGlobalFloat("_SnowMinAngleCos", Mathf.Cos((snowStickAngle + snowStickRange) * Mathf.Deg2Rad));
            Shader.SetGlobalFloat("_SnowOpacity", snowOpacity);
        }

        Utils.SetShaderKeyword("ENABLE_MUD", enableMud);
        if (enableMud)
        {
            Shader.SetGlobalTexture("_MudAlbedoTex", mudAlbedo ? mudAlbedo : Texture2D.whiteTexture);
            Shader.SetGlobalTexture("_MudNormalTex", mudNormal ? mudNormal : defaultNormalTexture);
            Shader.SetGlobalTexture("_MudMaskTex", mudMask);
            Shader.SetGlobalFloat("_MudTextureTiling", mudTextureTiling);
            Shader.SetGlobalFloat("_MudMaskTiling", mudMaskTiling);
            Shader.SetGlobalFloat("_MudMaxHeight", mudMaxHeight);
            Shader.SetGlobalFloat("_MudFullPercent", mudFullPercent);
        }

        // Only in play mode can presets switch skyboxMaterialsSet on. A material without a baked
        // cubemap logs an error but still counts.
        if (Application.isPlaying)
        {
            for (int i = 0; i < weatherSetups.Count; i++)
            {
                if (weatherSetups[i].skyboxMaterial)
                {
                    if (!weatherSetups[i].skyboxCubemap)
                    {
                        Debug.LogError("Material set for " + weatherSetups[i].name + " weather setup, but it is not baked!");
                    }
                    skyboxMaterialsSet = true;
                }
                else
                {
                    Debug.LogError("No skybox material set for " + weatherSetups[i].name + " weather setup!");
                }
            }
        }
        Utils.SetShaderKeyword("USE_SKYBOX_FROM_WEATHER", skyboxMaterialsSet);

        RenderSettings.ambientMode = AmbientMode.Skybox;

        // With no weather skyboxes, the flat ambient colour is derived from whatever probe is
        // already in RenderSettings.
        if (!skyboxMaterialsSet)
        {
            UpdateAmbientColor(RenderSettings.ambientProbe);
        }

        Shader.SetGlobalTexture("_CameraLinkedLightTexture", cameraLinkedLightTexture);
    }

    /// <summary>
    /// Both the target time set in ChangeToWeatherSetup and the progress read in
    /// UpdateInterpolatedIndex come from this same clock.
    /// </summary>
    private static float ElapsedTime
    {
        get { return GameLogic.instance ? GameLogic.instance.elapsedTime : Time.timeSinceLevelLoad; }
    }

    public void ChangeToNextWeatherSetup(float changeDuration)
    {
        ChangeToWeatherSetup(-1, changeDuration);
    }

    /// <summary>
    /// During a blend the request is only queued, and UpdateInterpolatedIndex starts it once the
    /// current blend finishes. A negative index picks the next preset, clamped to the last one:
    /// with current 2 and 3 presets, min(3, 2) gives 2, so the blend runs from preset 2 to itself.
    /// </summary>
    public void ChangeToWeatherSetup(int weatherSetupIndex, float changeDuration)
    {
        if (state.isInterpolating)
        {
            state.changeRequestQueue.Enqueue(new ChangeRequest { changeDuration = changeDuration, nextWeatherSetupIndex = weatherSetupIndex });
        }
        else
        {
            state.isInterpolating = true;
            state.changeDuration = changeDuration;
            state.nextWeatherTime = ElapsedTime + changeDuration;
            state.nextSetupIndex = weatherSetupIndex >= 0 ? weatherSetupIndex : Mathf.Min(state.currentSetupIndex + 1, weatherSetups.Count - 1);
            // Starting at 0.01 instead of 0 keeps the factor above Mathf.Epsilon, so the first
            // apply already turns SKYBOX_INTERPOLATING on even before any time has passed.
            state.interpolationFactor = 0.01f;
        }
    }

    /// <summary>
    /// Ends the blend and drops queued requests. interpolationFactor is left as it was, but with
    /// nextSetupIndex at -1 both blend ends are the current preset.
    /// </summary>
    public void StopInterpolating()
    {
        state.isInterpolating = false;
        state.nextSetupIndex = -1;
        state.changeRequestQueue.Clear();
    }

    /// <summary>
    /// Progress comes from elapsed time, not from the number of calls. With a duration of 10, a
    /// target of 110 and an elapsed time of 104, timeLeft is 6 and the factor is 0.4. A duration of
    /// 0 gives NaN while no time has passed, so neither branch runs, and +Infinity once time has
    /// passed, which completes the change.
    /// </summary>
    private void UpdateInterpolatedIndex()
    {
        if (!state.isInterpolating)
        {
            return;
        }

        float timeLeft = state.nextWeatherTime - ElapsedTime;
        float factorFromTime = (state.changeDuration - timeLeft) / state.changeDuration;

        // The test is strictly greater than 1, so a factor of exactly 1 gets one more step before
        // the target preset becomes current.
        if (factorFromTime > 1)
        {
            state.isInterpolating = false;
            state.interpolationFactor = 0;
            state.currentSetupIndex = state.nextSetupIndex;
            state.nextSetupIndex = -1;

            // The next queued request starts at once, so queued changes play back to back in
            // order.
            if (state.changeRequestQueue.Count > 0)
            {
                ChangeRequest nextRequest = state.changeRequestQueue.Dequeue();
                ChangeToWeatherSetup(nextRequest.nextWeatherSetupIndex, nextRequest.changeDuration);
            }
        }
        else if (factorFromTime > 0)
        {
            state.interpolationFactor = factorFromTime;
        }

        state.interpolationFactor = Mathf.Clamp01(state.interpolationFactor);
    }

    /// <summary>
    /// Lerps every visual field of the current and next presets into currentWeatherSetup. With a
    /// single preset, or no next index, both ends are the current preset and the result equals it.
    /// </summary>
    private void InterpolateWeatherSetups()
    {
        if (weatherSetups.Count <= 0)
        {
            return;
        }

        WeatherSetup setup0 = weatherSetups[state.currentSetupIndex];
        WeatherSetup setup1 = weatherSetups.Count != 1 && state.nextSetupIndex >= 0 ? weatherSetups[state.nextSetupIndex] : setup0;

        float factor = state.interpolationFactor;
        currentWeatherSetup.factor = factor;

        if (skyboxMaterialsSet)
        {
            currentWeatherSetup.skyboxCubemap0 = setup0.skyboxCubemap;
            currentWeatherSetup.skyboxCubemap1 = setup1.skyboxCubemap;
            // Each SH coefficient is lerped separately into the clone's own array.
            for (int i = 0; i < currentWeatherSetup.skyboxSHData.Length; i++)
            {
                currentWeatherSetup.skyboxSHData[i] = Mathf.Lerp(setup0.skyboxSHData[i], setup1.skyboxSHData[i], factor);
            }
            // The live skybox material stays the current preset's own material. Blending happens
            // in the separate interpolated material, which is created once and then reused.
            currentWeatherSetup.skyboxMaterial = setup0.skyboxMaterial;
            if (!currentWeatherSetup.interpolatedSkyboxMaterial)
            {
                currentWeatherSetup.interpolatedSkyboxMaterial = new Material(interpolatedSkyboxShader);
            }
            // Reads _Tex, _Tint, _Exposure and _Rotation from both presets' materials, so whenever
            // skyboxMaterialsSet is true, both presets in a blend need a skybox material.
            currentWeatherSetup.interpolatedSkyboxMaterial.SetTexture("_Tex", setup0.skyboxMaterial.GetTexture("_Tex"));
            currentWeatherSetup.interpolatedSkyboxMaterial.SetTexture("_Tex2", setup1.skyboxMaterial.GetTexture("_Tex"));
            currentWeatherSetup.interpolatedSkyboxMaterial.SetColor("_Tint", Color.Lerp(setup0.skyboxMaterial.GetColor("_Tint"), setup1.skyboxMaterial.GetColor("_Tint"), factor));
            currentWeatherSetup.interpolatedSkyboxMaterial.SetFloat("_Exposure", Mathf.Lerp(setup0.skyboxMaterial.GetFloat("_Exposure"), setup1.skyboxMaterial.GetFloat("_Exposure"), factor));
            currentWeatherSetup.interpolatedSkyboxMaterial.SetFloat("_Rotation", Mathf.Lerp(setup0.skyboxMaterial.GetFloat("_Rotation"), setup1.skyboxMaterial.GetFloat("_Rotation"), factor));
            currentWeatherSetup.interpolatedSkyboxMaterial.SetFloat("_Factor", factor);
        }

        currentWeatherSetup.sunlightColor = Color.Lerp(setup0.sunlightColor, setup1.sunlightColor, factor);
        currentWeatherSetup.sunlightIntensity = Mathf.Lerp(setup0.sunlightIntensity, setup1.sunlightIntensity, factor);
        currentWeatherSetup.sunlightYaw = Mathf.Lerp(setup0.sunlightYaw, setup1.sunlightYaw, factor);
        currentWeatherSetup.sunlightPitch = Mathf.Lerp(setup0.sunlightPitch, setup1.sunlightPitch, factor);
        currentWeatherSetup.ambientLightIntensity = Mathf.Lerp(setup0.ambientLightIntensity, setup1.ambientLightIntensity, factor);
        currentWeatherSetup.cameraLinkedLightIntensity = Mathf.Lerp(setup0.cameraLinkedLightIntensity, setup1.cameraLinkedLightIntensity, factor);

        // Particle counts are truncated toward zero. For example, lerping 0 to 100 at 0.255 gives
        // 25.5, which becomes 25.
        currentWeatherSetup.rainParticleNumber = (int)Mathf.Lerp(setup0.rainParticleNumber, setup1.rainParticleNumber, factor);
        currentWeatherSetup.rainSplashParticleNumber = (int)Mathf.Lerp(setup0.rainSplashParticleNumber, setup1.rainSplashParticleNumber, factor);
        currentWeatherSetup.rainAmbientVolume = Mathf.Lerp(setup0.rainAmbientVolume, setup1.rainAmbientVolume, factor);
        currentWeatherSetup.rainDetailsVolume = Mathf.Lerp(setup0.rainDetailsVolume, setup1.rainDetailsVolume, factor);
        currentWeatherSetup.deferredRainWetness = Mathf.Lerp(setup0.deferredRainWetness, setup1.deferredRainWetness, factor);
        currentWeatherSetup.deferredRainOriginalNormalDamping= Mathf.Lerp(setup0.deferredRainOriginalNormalDamping, setup1.deferredRainOriginalNormalDamping, factor);
        currentWeatherSetup.deferredRainPuddleTreshold = Mathf.Lerp(setup0.deferredRainPuddleTreshold, setup1.deferredRainPuddleTreshold, factor);
        currentWeatherSetup.deferredRainPuddleFadeRange = Mathf.Lerp(setup0.deferredRainPuddleFadeRange, setup1.deferredRainPuddleFadeRange, factor);
        currentWeatherSetup.deferredRainRippleStrength = Mathf.Lerp(setup0.deferredRainRippleStrength, setup1.deferredRainRippleStrength, factor);
        currentWeatherSetup.deferredRainSurfaceFlowStrength = Mathf.Lerp(setup0.deferredRainSurfaceFlowStrength, setup1.deferredRainSurfaceFlowStrength, factor);
        currentWeatherSetup.deferredRainSurfaceFlowStrengthVertical = Mathf.Lerp(setup0.deferredRainSurfaceFlowStrengthVertical, setup1.deferredRainSurfaceFlowStrengthVertical, factor);

        currentWeatherSetup.snowParticleNumber = (int)Mathf.Lerp(setup0.snowParticleNumber, setup1.snowParticleNumber, factor);

        currentWeatherSetup.sandstormStrength = Mathf.Lerp(setup0.sandstormStrength, setup1.sandstormStrength, factor);
        currentWeatherSetup.sandstormColor = Color.Lerp(setup0.sandstormColor, setup1.sandstormColor, factor);
        currentWeatherSetup.sandstormHeight = Mathf.Lerp(setup0.sandstormHeight, setup1.sandstormHeight, factor);
        currentWeatherSetup.sandstormDensity = Mathf.Lerp(setup0.sandstormDensity, setup1.sandstormDensity, factor);
        currentWeatherSetup.sandstormSparkleParticleNumber = (int)Mathf.Lerp(setup0.sandstormSparkleParticleNumber, setup1.sandstormSparkleParticleNumber, factor);
        currentWeatherSetup.sandstormDebrisParticleNumber = (int)Mathf.Lerp(setup0.sandstormDebrisParticleNumber, setup1.sandstormDebrisParticleNumber, factor);
        currentWeatherSetup.sandstormCalmSoundVolume = Mathf.Lerp(setup0.sandstormCalmSoundVolume, setup1.sandstormCalmSoundVolume, factor);
        currentWeatherSetup.sandstormStrongSoundVolume = Mathf.Lerp(setup0.sandstormStrongSoundVolume, setup1.sandstormStrongSoundVolume, factor);

        currentWeatherSetup.windSpeedForRainAndSnow = Vector3.Lerp(setup0.windSpeedForRainAndSnow, setup1.windSpeedForRainAndSnow, factor);
        currentWeatherSetup.windAngleForUnityWind = Mathf.Lerp(setup0.windAngleForUnityWind, setup1.windAngleForUnityWind, factor);
        currentWeatherSetup.windStrengthForUnityWind = Mathf.Lerp(setup0.windStrengthForUnityWind, setup1.windStrengthForUnityWind, factor);

        currentWeatherSetup.lightningMinStrikesPerMinute = Mathf.Lerp(setup0.lightningMinStrikesPerMinute, setup1.lightningMinStrikesPerMinute, factor);
        currentWeatherSetup.lightningMaxStrikesPerMinute = Mathf.Lerp(setup0.lightningMaxStrikesPerMinute, setup1.lightningMaxStrikesPerMinute, factor);

        currentWeatherSetup.fogColor = Color.Lerp(setup0.fogColor, setup1.fogColor, factor);
        currentWeatherSetup.fogStartPercentage = Mathf.Lerp(setup0.fogStartPercentage, setup1.fogStartPercentage, factor);
        currentWeatherSetup.fogMaxDensity = Mathf.Lerp(setup0.fogMaxDensity, setup1.fogMaxDensity, factor);

        // Going through the properties on both sides cancels the stored offset, so the lerp runs
        // on the real multipliers.
        currentWeatherSetup.fowDarkeningMultiplier = Mathf.Lerp(setup0.fowDarkeningMultiplier, setup1.fowDarkeningMultiplier, factor);
        currentWeatherSetup.fowDesaturationMultiplier = Mathf.Lerp(setup0.fowDesaturationMultiplier, setup1.fowDesaturationMultiplier, factor);
    }

    /// <summary>
    /// Runs on the server each blend step with the same endpoints as InterpolateWeatherSetups. It
    /// indexes weatherSetups without a count check, so at least one preset must exist.
    /// </summary>
    private void InterpolateGameplayModifiers()
    {
        WeatherSetup setup0 = weatherSetups[state.currentSetupIndex];
        WeatherSetup setup1 = weatherSetups.Count != 1 && state.nextSetupIndex >= 0 ? weatherSetups[state.nextSetupIndex] : setup0;
        float factor = state.interpolationFactor;

        currentWeatherSetup.sightRangeMultiplier = Mathf.Lerp(setup0.sightRangeMultiplier, setup1.sightRangeMultiplier, factor);
        currentWeatherSetup.airSupportDisabled = setup0.airSupportDisabled || setup1.airSupportDisabled;
    }

    /// <summary>
    /// Pushes one setup, usually currentWeatherSetup, into shaders, render settings and scene
    /// components. A null setup does nothing. Components missing from the scene are skipped.
    /// </summary>
    public void ApplyWeatherSetup(WeatherSetup setup)
    {
        if (setup == null)
            return;

        Shader.SetGlobalFloat("_WeatherInterpolationFactor", setup.factor);
        // A preset's own clone has no per-end cubemaps until the first blend step, so its baked
        // cubemap serves as both ends.
        Shader.SetGlobalTexture("_WeatherSkyboxCubemap0", setup.skyboxCubemap0 ? setup.skyboxCubemap0 : setup.skyboxCubemap);
        Shader.SetGlobalTexture("_WeatherSkyboxCubemap1", setup.skyboxCubemap1 ? setup.skyboxCubemap1 : setup.skyboxCubemap);
        Utils.SetShaderKeyword("SKYBOX_INTERPOLATING", setup.factor > Mathf.Epsilon);

        if (setup.skyboxSHData != null)
        {
            RenderSettings.ambientProbe = Utils.LoadSHData(setup.skyboxSHData);
            Utils.SetAmbientProbeToGlobalShaderConstants();
            // Apply sets the ambient mode to Skybox, so the flat ambient colour normally follows
            // the new probe.
            if (RenderSettings.ambientMode == AmbientMode.Skybox)
            {
                UpdateAmbientColor(RenderSettings.ambientProbe);
            }
        }

        if (Sunlight.Instance)
        {
            Sunlight.Instance.light.color = setup.sunlightColor;
            Sunlight.Instance.light.intensity = setup.sunlightIntensity;
            Sunlight.Instance.transform.rotation = Quaternion.Euler(setup.sunlightPitch, setup.sunlightYaw, 0);
        }

        Shader.SetGlobalFloat("_AmbientLightIntensity", setup.ambientLightIntensity);
        Shader.SetGlobalFloat("_CameraLinkedLightIntensity", setup.cameraLinkedLightIntensity);

        if (rain)
        {
            rain.currentParticleNumber = setup.rainParticleNumber;
            rain.windSpeed = setup.windSpeedForRainAndSnow;
        }
        if (rainSplash)
        {
            rainSplash.currentParticleNumber = setup.rainSplashParticleNumber;
        }
        if (rainSoundAmbient)
        {
            rainSoundAmbient.volume = setup.rainAmbientVolume;
        }
        if (Application.isPlaying && rainSoundDetails != null && rainSoundDetails.Length > 0)
        {
            for (int i = 0; i < rainSoundDetails.Length; i++)
            {
                // Authored volume times the preset scale; for example, 0.8 × 0.5 gives 0.4. This
                // relies on FinishInit having filled rainDetailVolumes with one entry per source.
                rainSoundDetails[i].volume = rainDetailVolumes[i] * setup.rainDetailsVolume;
            }
        }

        if (snowfall)
        {
            snowfall.currentParticleNumber = setup.snowParticleNumber;
            snowfall.windSpeed = setup.windSpeedForRainAndSnow;
        }

        if(sandstormSparkles)
        {
            sandstormSparkles.currentParticleNumber = setup.sandstormSparkleParticleNumber;
        }
        if (sandstormDebris)
        {
            sandstormDebris.currentParticleNumber = setup.sandstormDebrisParticleNumber;
        }
        if(sandstormCalmSound)
        {
            sandstormCalmSound.volume = setup.sandstormCalmSoundVolume;
        }
        if(sandstormStrongSound)
        {
            sandstormStrongSound.volume = setup.sandstormStrongSoundVolume;
        }
        if(windZone)
        {
            // The wind angle is a yaw around world up, and the strength goes into windMain.
            windZone.transform.rotation = Quaternion.AngleAxis(setup.windAngleForUnityWind, Vector3.up);
            windZone.windMain = setup.windStrengthForUnityWind;
        }

        if (lightning)
        {
            lightning.minStrikesPerMinute = setup.lightningMinStrikesPerMinute;
            lightning.maxStrikesPerMinute = setup.lightningMaxStrikesPerMinute;
        }

        if (RenderSettings.fog && CameraControl.main != null && CameraControl.mainUI.transform.parent != null)
        {
            RenderSettings.fogColor = setup.fogColor;

            //compute the range with trigonometry. 
            float angleRadianToCenter = CameraControl.mainUI.transform.parent.localRotation.eulerAngles.x * Mathf.Deg2Rad;
            float fovRadianHalf = CameraControl.main.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float distance = (CameraControl.main.transform.position - CameraControl.mainUI.transform.parent.position).magnitude;
            // Since sin(π − a) equals sin(a), this is distance × sin(a) / sin(a − half FOV). With
            // a pitch of 60°, a 60° field of view and a distance of 20, it gives 20 × 0.866 / 0.5,
            // about 34.64. As a approaches half the FOV, the range grows without bound.
            float rangeToPoint = distance * (Mathf.Sin(Mathf.PI - angleRadianToCenter) / Mathf.Sin(angleRadianToCenter - fovRadianHalf));
            var rangeStart = rangeToPoint * setup.fogStartPercentage;
            // Fog starts at a fraction of that range and spreads the rest over 1 / fogMaxDensity.
            // With 0.55 and 0.001, start is about 19.05 and end is 15.59 / 0.001 + 19.05, about
            // 15607. A density of 1 puts the end exactly at rangeToPoint.
            var rangeEnd = (rangeToPoint - rangeStart) / setup.fogMaxDensity + rangeStart;
            RenderSettings.fogStartDistance = rangeStart;
            RenderSettings.fogEndDistance = rangeEnd;
        }

        // Sandstorm and fog-of-war values go into the camera's post-processing profile found in
        // FinishInit.
        if (kitePostProcessingProfile != null)
        {
            kitePostProcessingProfile.sandstormModule.strength = setup.sandstormStrength;
            kitePostProcessingProfile.sandstormModule.color = setup.sandstormColor;
            kitePostProcessingProfile.sandstormModule.height = setup.sandstormHeight;
            kitePostProcessingProfile.sandstormModule.density = setup.sandstormDensity;

            kitePostProcessingProfile.fogOfWarModule.darkeningMultiplier = setup.fowDarkeningMultiplier;
            kitePostProcessingProfile.fogOfWarModule.desaturationMultiplier = setup.fowDesaturationMultiplier;
        }
    }

    /// <summary>
    /// Light direction always follows the sun transform. Colour and intensity come from the blended
    /// setup when presets exist, otherwise from the light itself. Without lightning, a clear colour
    /// switches its contribution off.
    /// </summary>
    private void UpdateLightingShaderVariables()
    {
        if (Sunlight.Instance)
        {
            Shader.SetGlobalVector("_WorldLightDir", Sunlight.Instance.transform.forward);
        }
        if (weatherSetups != null && weatherSetups.Count > 0 && currentWeatherSetup != null)
        {
            Shader.SetGlobalFloat("_WorldLightIntensity", currentWeatherSetup.sunlightIntensity);
            Shader.SetGlobalColor("_WorldLightColor", currentWeatherSetup.sunlightColor);
        }
        else if (Sunlight.Instance)
        {
            Shader.SetGlobalFloat("_WorldLightIntensity", Sunlight.Instance.light.intensity);
            Shader.SetGlobalColor("_WorldLightColor", Sunlight.Instance.light.color);
        }
        if (lightning)
        {
            Shader.SetGlobalVector("_LightningDir", lightning.lightDirection);
            Shader.SetGlobalColor("_LightningColor", lightning.lightningColor * lightning.intensity);
        }
        else
        {
            Shader.SetGlobalVector("_LightningDir", -Vector3.forward);
            Shader.SetGlobalColor("_LightningColor", Color.clear);
        }
    }

    /// <summary>
    /// sh[channel, 0] is the constant first-band term of each colour channel. .gamma converts that
    /// linear colour to gamma space for RenderSettings.ambientLight.
    /// </summary>
    private void UpdateAmbientColor(SphericalHarmonicsL2 sh)
    {
        //first band
        Color ambientColor = new Color { r = sh[0, 0], g = sh[1, 0], b = sh[2, 0] };
        RenderSettings.ambientLight = ambientColor.gamma;
    }

    /// <summary>
    /// Lighting globals are refreshed before the components tick, so they read this frame's sun and
    /// lightning values.
    /// </summary>
    internal void ClientUpdate()
    {
        UpdateLightingShaderVariables();
        UpdateComponents();
    }

    private void UpdateComponents()
    {
        if (rain)
        {
            rain.ClientUpdate();
        }
        if (deferredRain)
        {
            deferredRain.ClientUpdate();
        }
        if (rainSplash)
        {
            rainSplash.ClientUpdate();
        }
        if (snowfall)
        {
            snowfall.ClientUpdate();
        }
        if (lightning)
        {
            lightning.ClientUpdate();
        }
    }

    /// <summary>
    /// The whole block runs at most once per new server time. It relies on GameLogic.instance to
    /// post the event; the visual blend is left to OnServerInterpolate.
    /// </summary>
    internal void ServerUpdate()
    {
        if (GameLogic.serverTime > lastInterpolate)
        {
            UpdateInterpolatedIndex();
            InterpolateGameplayModifiers();
            lastInterpolate = GameLogic.serverTime;

            GameLogic.instance.AddEvent(new OnWeatherInterpolateEvent());
        }
    }

    /// <summary>
    /// The blend must run before the apply, otherwise the previous step's values would be pushed.
    /// </summary>
    internal void OnServerInterpolate()
    {
        InterpolateWeatherSetups();
        ApplyWeatherSetup(currentWeatherSetup);
    }
}
