/*
 * Plays unit voice reports and mission chatter through a shared radio slot and five live-voice
 * slots. ClientStart must run first: it finds the named audio sources under the camera's audio
 * listener and allocates the live slots. ClientUpdate then advances every slot each frame and ages
 * the restriction events that PlayVoice records to stop a voice repeating near or away from where
 * it last played. PlayVoice picks a report, a slot by priority, and a random asset by unit
 * category, nation and language. PlayMissionVoice loads a clip by id and plays it on the radio
 * slot at top priority.
 */
using System.Collections.Generic;
using UnityEngine;

class VoiceSystem : MonoBehaviour
{
    AudioSource voiceAudioSource;
    AudioSource radioAudioSource;
    AudioSource missionAudioSource;
    AudioSource missionRadioAudioSource;
    /// <summary>
    /// Shared radio slot: report radio voices and mission chatter both play here and can replace
    /// each other.
    /// </summary>
    VoiceInProgress currentTransmission = new VoiceInProgress();
    VoiceInProgress[] currentLiveVoices;

    static int CONCURRENT_LIVE_VOICE_COUNT = 5;

    /// <summary>
    /// Active restriction events; each blocks its voice until both of its durations have counted
    /// down to zero.
    /// </summary>
    List<RestrictionEvent> restrictions = new List<RestrictionEvent>();

    internal void ClientStart()
    {
        var audioListenerTransform = CameraControl.instance.audioListener;
        // Sources are matched by exact child name; a missing child leaves its field null, which
        // later makes the related play calls return early.
        for(int i = 0, c = audioListenerTransform.childCount; i < c; i++)
        {
            var child = audioListenerTransform.GetChild(i).gameObject;
            if (child)
            {
                if (child.name == "VoiceTransmission")
                {
                    voiceAudioSource = child.GetComponent<AudioSource>();
                    // The report voice and radio sources keep playing while the audio listener is
                    // paused; the mission sources do not set this.
                    voiceAudioSource.ignoreListenerPause = true;
                }
                else if (child.name == "RadioTransmission")
                {
                    radioAudioSource = child.GetComponent<AudioSource>();
                    radioAudioSource.ignoreListenerPause = true;
                }
                else if (child.name == "MissionTransmission")
                    missionAudioSource = child.GetComponent<AudioSource>();
                else if (child.name == "RadioMissionTransmission")
                    missionRadioAudioSource = child.GetComponent<AudioSource>();
            }
        }

        currentLiveVoices = new VoiceInProgress[CONCURRENT_LIVE_VOICE_COUNT];
        for(int i=0; i< CONCURRENT_LIVE_VOICE_COUNT; i++)
        {
            currentLiveVoices[i] = new VoiceInProgress();
        }
    }

    internal void ClientUpdate()
    {
        currentTransmission.UpdatePlaying();
        for (int i = 0; i < CONCURRENT_LIVE_VOICE_COUNT; ++i)
        {
            var currentVoice = currentLiveVoices[i];
            currentVoice.UpdatePlaying();
        }

        // Iterates backward so RemoveAt does not skip the next entry, and writes the copy back
        // because RestrictionEvent is a value type.
        for (int i = restrictions.Count - 1; i >= 0; --i)
        {
            var restriction = restrictions[i];
            if (restriction.inRangeDuration > 0)
                restriction.inRangeDuration -= Time.deltaTime;
            if (restriction.outOfRangeDuration > 0)
                restriction.outOfRangeDuration -= Time.deltaTime;

            // For example, an in-range time of 0.5 and an out-of-range time of 2 keep the event
            // for 2 seconds, since each counts down on its own.
            if(restriction.inRangeDuration <= 0 && restriction.outOfRangeDuration <= 0)
                restrictions.RemoveAt(i);
            else
                restrictions[i] = restriction;
        }
    }

    struct RestrictionEvent
    {
        internal Kite.Vec2 position;
        internal float radiusSqr;
        internal float inRangeDuration;
        internal float outOfRangeDuration;
        internal VoiceLibrary.Voice restrictedVoice;
    }

    /// <summary>
    /// One playback slot: Play binds a source and an asset, and UpdatePlaying, called every frame,
    /// starts the clip once its audio data is loaded and resets the source when the clip ends.
    /// </summary>
    internal class VoiceInProgress
    {
        internal VoiceLibrary.VoiceAsset asset;
        internal AudioSource source;
        internal int priority;
        /// <summary>
        /// Source volume captured at Play and restored by Reset after a fade.
        /// </summary>
        float volume = 1;
        bool started = false;
        float fadeOutAcceleration;

        internal bool IsPlaying()
        {
            // Double negation turns Unity's object null check into a bool.
            return !!source && source.isPlaying;
        }
    
        internal void Stop()
        {
            if (source)
                source.Stop();
            Reset();
        }

        void Reset()
        {
            if (source)
            {
                source.volume = volume;
            }
            fadeOutAcceleration = 0f;
        }

        internal void FadeOut(float time)
        {
            if(source)
            {
                // Linear fade rate that brings the volume to zero after the given seconds: volume
                // 0.8 over 2 seconds drops 0.4 per second. The fade only runs once the clip has
                // started.
                fadeOutAcceleration = volume / time;
            }
        }

        internal void Play(AudioSource source, VoiceLibrary.VoiceAsset asset, int priority)
        {
            this.source = source;
            this.asset = asset;
            this.priority = priority;
            // The baseline volume is read from the source as it is now, which is why both play
            // methods stop a playing slot before calling this.
            this.volume = !source ? 1f : source.volume;
            this.fadeOutAcceleration = 0f;
            started = false;

            // The clip may not start now; if its audio data is still loading, later UpdatePlaying
            // calls retry.
            UpdatePlaying();
        }

        internal void UpdatePlaying()
        {
            if (!source)
                return;

            if(started)
            {
                // The pause check stops a source halted by AudioListener.pause from being treated
                // as finished and disabled.
                if (!source.isPlaying && !AudioListener.pause)
                {
                    Reset();
                    // Disable one frame late to allow OpenAL's async stopping to occur (otherwise we get lock contention)...
                    // This also serves as a way to disconnect all the audio effects of the previous sound, which is important if we re-use this source to play a non-voice sound - we don't want the pitch shifting or low-pass filtering of voice

                    source.enabled = false;
                }
                else if(fadeOutAcceleration > 0)
                {
                    source.volume -= fadeOutAcceleration * Time.deltaTime;
                    if (source.volume <= 0)
                        Stop();
                }
                return;
            }

            // Until the clip starts, each call polls the asset; a missing or unloaded asset
            // returns and tries again next frame.
            var unityAudioAsset = asset.GetAudio();
            if (unityAudioAsset == null || !unityAudioAsset.Loaded || !unityAudioAsset.Asset)
                return;

            switch (unityAudioAsset.Asset.loadState)
            {
                case AudioDataLoadState.Loaded:
                    break;
                case AudioDataLoadState.Unloaded:
                    // Unloaded data starts loading and waits; a failed load, or the Failed state,
                    // clears the source so this slot stops polling.
                    if (!unityAudioAsset.Asset.LoadAudioData())
                    {
                        source = null;
                        Debug.LogError("Failed to load voice file" + unityAudioAsset.Asset.name);
                    }
                    return;
                case AudioDataLoadState.Failed:
                    source = null;
                    Debug.LogError("Failed to load voice file" + unityAudioAsset.Asset.name);
                    return;
                default:
                    return;
            }

            source.enabled = true;
            source.clip = unityAudioAsset.Asset;
            source.Play();
            source.loop = false;
            started = true;
        }
    }

    /// <summary>
    /// Returns the slot now playing, or null when the unit, channel, restrictions, free slots or
    /// available assets rule the report out.
    /// </summary>
    internal VoiceInProgress PlayVoice(Unit requester, VoiceLibrary.ReportType reportType, VoiceLibrary.ReportChannel channel, VoiceLibrary.ReportCause cause, int modifier)
    {
        var country = requester.GetUnitCountry();
        if (!CountryHelper.IsValid(country))
        {
            return null;
        }

        var alignment = requester.GetUnitAlignment(GameLogic.instance.localPlayer);
        var voicePack = requester.prototype.feedback.voicePack;
        var category = requester.prototype.feedback.voiceCategory;

        // Categories from RawNoise to Sailor count as military: they play only for the local
        // player's own units and skip variations that have no category.
        var useMilitaryCategory = category >= VoiceCategory.RawNoise
            && category <= VoiceCategory.Sailor;

        if (useMilitaryCategory && alignment != Unit.UnitAlignment.Own)
        {
            return null;
        }

        var source = requester.audioSource;

        VoiceLibrary.Voice targetVoice = null;
        // Takes the first voice of this report type whose channel and cause both match.
        for (int i = 0, l = VoiceLibrary.instance.reports[(int)reportType].voices.Length; i < l; ++i)
        {
            var voice = VoiceLibrary.instance.reports[(int)reportType].voices[i];
            if (voice.channel == channel && voice.cause == cause)
            {
                targetVoice = voice;
                break;
            }
        }

        if (targetVoice == null)
        {
            return null;
        }

        if (targetVoice.restrictor)
        {
            // Inside the radius the in-range timer applies, otherwise the out-of-range timer; any
            // matching restriction with time left blocks the report.
            for (int i = 0, cnt = restrictions.Count; i < cnt; ++i)
            {
                var restriction = restrictions[i];
                if (restriction.restrictedVoice == targetVoice)
                {
                    var sqrMag = (requester.ServerPosition - restrictions[i].position).sqrMagnitude;
                    if(sqrMag < restrictions[i].radiusSqr)
                    {
                        if (restrictions[i].inRangeDuration > 0)
                            return null;
                    }
                    else
                    {
                        if (restrictions[i].outOfRangeDuration > 0)
                            return null;
                    }
                }
            }
        }

        VoiceInProgress chosenTransmission = null;

        if(channel == VoiceLibrary.ReportChannel.Radio)
        {
            if (alignment != Unit.UnitAlignment.Own)
            {
                // Don't allow enemies to overwrite (but do allow them to eavesdrop)
                return null;
            }

            // An idle radio slot is taken outright, and a busy one only by a strictly higher
            // priority; otherwise chosenTransmission stays null and the call returns null.
            if (!currentTransmission.IsPlaying() || targetVoice.priority > currentTransmission.priority)
            {
                chosenTransmission = currentTransmission;

                // Vehicle, aircraft and military categories use the radio source and other
                // categories the voice source, replacing the unit's own source.
                if ((category & VoiceCategory.Vehicle) != 0 || (category & VoiceCategory.Aircraft) != 0 || useMilitaryCategory)
                {
                    source = radioAudioSource;
                }
                else
                {
                    source = voiceAudioSource;
                }
            }
        }
        else
        {
            for(int i=0; i < CONCURRENT_LIVE_VOICE_COUNT; ++i)
            {
                if(!currentLiveVoices[i].IsPlaying())
                {
                    chosenTransmission = currentLiveVoices[i];
                    break;
                }
            }

            // With no idle slot, the lowest priority strictly below the new voice's is taken: slot
            // priorities 3,1,2,1,4 with voice priority 2 pick slot 1, since the later 1 is not
            // lower.
            if(chosenTransmission == null)
            {
                int lowestPriority = targetVoice.priority;
                for(int i=0; i < CONCURRENT_LIVE_VOICE_COUNT; ++i)
                {
                    if (currentLiveVoices[i].priority < lowestPriority)
                    {
                        lowestPriority = currentLiveVoices[i].priority;
                        chosenTransmission = currentLiveVoices[i];
                    }
                }
            }
        }
        
        if(chosenTransmission == null || source == null)
        {
            return null;
        }

        VoiceLibrary.VoiceAsset voiceAsset = null;
        if (targetVoice.packs.Length == 0)
        {
            return null;
        }

        // Clamps to the last pack: voicePack 5 with 3 packs uses index 2.
        int usableVoicePack = Mathf.Min(voicePack, targetVoice.packs.Length - 1);
        var pack = targetVoice.packs[usableVoicePack];

        // Two passes with the same filter: the first counts eligible variations, the second walks
        // to the randomly chosen one. A variation is eligible if its category shares a flag with
        // the unit's, or if it has no category and the unit is not military.
        int variationCount = 0;
        for (int i = 0; i < pack.variations.Length; ++i)
        {
            if (pack.variations[i].category != VoiceCategory.None
              && (pack.variations[i].category & category) == 0)
            {
                continue;
            }
            if (pack.variations[i].category == VoiceCategory.None
              && useMilitaryCategory)
            {
                continue;
            }
            variationCount++;
        }

        if (variationCount > 0)
        {
            // Integer Range excludes the upper bound, so 3 eligible variations give 0, 1 or 2,
            // which the second pass counts down.
            var selectedVariation = UnityEngine.Random.Range(0, variationCount);
            VoiceLibrary.VoiceVariation variation = null;
            for (int i = 0; i < pack.variations.Length; ++i)
            {
                if (pack.variations[i].category != VoiceCategory.None
                  && (pack.variations[i].category & category) == 0)
                {
                    continue;
                }
                if (pack.variations[i].category == VoiceCategory.None
                  && useMilitaryCategory)
                {
                    continue;
                }
                if (selectedVariation == 0)
                {
                    variation = pack.variations[i];
                    break;
                }
                selectedVariation--;
            }

            if (variation != null)
            {
                // The modifier is clamped to the last voice mod, like the pack index.
                var modifierLookupValue = Mathf.Min(modifier, variation.voiceMods.Length - 1);
                var lookupLanguage = alignment == Unit.UnitAlignment.Enemy
                    ? LanguageSettings.enemyVoiceType
                    : LanguageSettings.allyVoiceType;


                var nativeCountry = country;
                // The nation comes from the original country, before the banzai override below,
                // which changes only the native language.
                var countryLookupNation = VoiceLibrary.instance.voiceNationalities[(int)nativeCountry];

                if (reportType == VoiceLibrary.ReportType.BanzaiCharge)
                {
                    lookupLanguage = -1; // always native language
                    nativeCountry = Country.Japan;
                }

                List<VoiceLibrary.VoiceAsset> selectedVoiceList = null;
                // A negative language index means the native language. Otherwise it maps through
                // voiceLanguageIndices, and an index with no mapping or no language entry leaves
                // the list null, so nothing plays.
                if (lookupLanguage < 0)
                {
                    var nativeLanguage = VoiceLibrary.instance.voiceNativeLanguages[(int)nativeCountry];
                    selectedVoiceList = variation.voiceMods[modifierLookupValue].nations[(int)countryLookupNation].languages[(int)nativeLanguage].voices;
                }
                else
                {
                    var lookup = lookupLanguage < VoiceLibrary.instance.voiceLanguageIndices.Length
                        ? VoiceLibrary.instance.voiceLanguageIndices[lookupLanguage]
                        : -1;

                    if (lookup >= 0 && lookup < variation.voiceMods[modifierLookupValue].nations[(int)countryLookupNation].languages.Count)
                    {
                        selectedVoiceList = variation.voiceMods[modifierLookupValue].nations[(int)countryLookupNation].languages[lookup].voices;
                    }
                }

                if (selectedVoiceList != null && selectedVoiceList.Count > 0)
                {
                    // An empty voice list is skipped, leaving no asset, so no voice plays.
                    var selectedVoice = UnityEngine.Random.Range(0, selectedVoiceList.Count);
                    voiceAsset = selectedVoiceList[selectedVoice];
                }
            }
        }

        if (voiceAsset == null || voiceAsset.GetAudio() == null)
        {
            return null;
        }

        // Stopping first restores the slot's earlier volume, so Play reads an unfaded baseline and
        // any earlier clip ends.
        if (chosenTransmission.IsPlaying())
            chosenTransmission.Stop();
        chosenTransmission.Play(source, voiceAsset, targetVoice.priority);

        if(targetVoice.restrictor)
        {
            // Records where this voice played, so later reports of it are blocked near or away
            // from here until the timers lapse.
            RestrictionEvent newRestriction = new RestrictionEvent();
            newRestriction.position = requester.ServerPosition;
            newRestriction.radiusSqr = targetVoice.restriction.restrictionRadius.Sqr();
            newRestriction.inRangeDuration = targetVoice.restriction.inRangeRestrictionDuration.Sqr();
            newRestriction.outOfRangeDuration = targetVoice.restriction.outOfRangeRestrictionDuration.Sqr();
            newRestriction.restrictedVoice = targetVoice;

            restrictions.Add(newRestriction);
        }

        return chosenTransmission;
    }

    /// <summary>
    /// Returns the clip length in seconds, or 0 when the call is skipped, the slot is occupied or
    /// the clip is missing; the length is returned even when mission chatter is disabled and
    /// nothing plays.
    /// </summary>
    internal float PlayMissionVoice(string voiceId, MissionVoiceMode mode, bool checkOccupied = false)
    {
        var currentTransmissionCopy = this.currentTransmission;
        if (checkOccupied)
        {
            // With checkOccupied set, any playing radio transmission makes the call return 0
            // instead of interrupting it.
            if (currentTransmissionCopy == null || currentTransmissionCopy.IsPlaying())
                return 0f;
        }

        var language = LanguageSettings.missionChatterVoiceLanguage;

        var path = "Mission/" + voiceId;

        // Looks under the Mission path first and falls back to Briefing; the error names only the
        // Briefing path.
        var clip = VoiceLibrary.LoadAudioClip(language, path, VoiceLibrary.VoiceSubset.Mission, MetaGame.instance.campaignPack);
        if(!clip)
        {
            path = "Briefing/" + voiceId;
            clip = VoiceLibrary.LoadAudioClip(language, path, VoiceLibrary.VoiceSubset.Briefing, MetaGame.instance.campaignPack);
            if (clip == null)
            {
               Debug.LogError(">>>> Mission chatter voice " + voiceId + " not found at " + path + " in " + language);
                return 0f;
            }
        }

        var source = mode == MissionVoiceMode.Radio ? missionRadioAudioSource : missionAudioSource;

        if (currentTransmission == null || source == null)
            return 0f;

        if (currentTransmission.IsPlaying())
            currentTransmission.Stop();

        if (GameplaySettings.missionChattersEnabled)
            currentTransmission.Play(source, VoiceLibrary.VoiceAsset.WrapLoadedAudioClip(clip), int.MaxValue);

        return clip.length;
    }
}
