/*
 * VoiceLibrary is a ScriptableObject, loaded on demand from the voice asset bundle, that holds
 * spoken unit reports as a nested table: ReportClass, then Voice, then VoicePack, then
 * VoiceVariation. PrepareVoiceLibrary expands each variation into a tree that runs from VoiceMod
 * to VoiceNation to VoiceContainer to VoiceAsset, precomputing one clip path per modifier,
 * nationality, language and numbered take. A VoiceAsset loads nothing until GetAudio is polled; it
 * then loads through LoadAudioClipAsync and retries once with a fallback path. GetLanguageBundleID
 * decides whether a language comes from the built-in bundle or a separate language bundle. Until
 * PrepareVoiceLibrary has run, voiceMods stays null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

public class VoiceLibrary : ScriptableObject
{
    private static VoiceLibrary _instance;

    public enum VoiceNationality
    {
        US,
        German,
        Russian,
        UK,
        COUNT
    }

    /// <summary>
    /// Indexed by VoiceNationality in PrepareVoiceLibrary, and appended to the directory part of a
    /// voice path; an entry of zero length leaves the path unchanged and gives it no fallback.
    /// </summary>
    internal static string[] voiceNationalityPostfixes = { "b", string.Empty, "c", "d" };

    public enum NativeVoiceLanguage
    {
        English,
        German,
        Russian,
        French,
        Polish,
        Hungarian,
        Finnish,
        Italian,
        Japanese,
        Chinese,
        COUNT
    }

    /// <summary>
    /// Order matches NativeVoiceLanguage, so each index here is also the position of that
    /// language's container in VoiceNation.languages.
    /// </summary>
    public static string[] nativeVoiceLanguagePaths = { "English", "German", "Russian", "French", "Polish", "Hungarian", "Finnish", "Italian", "Japanese", "Chinese" };
    /// <summary>
    /// Maps each entry of LocalizationConfig.instance.voiceLanguages to an index into
    /// VoiceNation.languages. PrepareVoiceLibrary fills it, and -1 means it was never set.
    /// </summary>
    internal int[] voiceLanguageIndices;

    internal enum VoiceSubset
    {
        Mission,
        Briefing,
        Diary,
        Extras,
        Unit
    }    

    [Serializable]
    public class VoicePack
    {
        public VoiceVariation[] variations;
    }

    [Serializable]
    public class VoiceVariation
    {
        public VoiceCategory category;
        public string[] modifierTags;
        public string pathBase;
        public int minVariation;
        public int maxVariation;

        internal VoiceMod[] voiceMods;
    }

    internal class VoiceMod
    {
        /// <summary>
        /// Indexed by (int)VoiceNationality; PrepareVoiceLibrary fills every slot.
        /// </summary>
        internal VoiceNation[] nations = new VoiceNation[(int)VoiceNationality.COUNT];
    }

    internal class VoiceNation // contains a only a list of language-specific voices
    {
        internal List<VoiceContainer> languages = new List<VoiceContainer>(); // VoiceContainer for each native language, then web language
    }

    internal class VoiceContainer
    {
        internal List<VoiceAsset> voices = new List<VoiceAsset>();
    }

    internal class VoiceAsset
    {
        internal string file;
        internal string language;
        internal string fallbackPath;

        private AsyncAsset<AudioClip> voice;
        private LoadState loadState;

        internal enum LoadState
        {
            None,
            LoadInitiated,
            FallbackLoadInitiated,
            LoadComplete
        }

        /// <summary>
        /// Builds an asset already in the LoadComplete state, so GetAudio hands back the clip at
        /// once and never goes near the bundles.
        /// </summary>
        internal static VoiceAsset WrapLoadedAudioClip(AudioClip clip)
        {
            VoiceAsset va = new VoiceAsset();
            va.voice = new AsyncAsset<AudioClip>(clip);
            va.loadState = LoadState.LoadComplete;
            return va;
        }

        /// <summary>
        /// Meant to be polled. The first call starts an async load of file; later calls return the
        /// same pending AsyncAsset until it reports Loaded. If no bundle was found (voice null) or
        /// the loaded asset is null, it starts one load from fallbackPath, when one exists. After
        /// that attempt the state becomes LoadComplete whatever the outcome, so the result can stay
        /// null or hold a null Asset.
        /// </summary>
        internal AsyncAsset<AudioClip> GetAudio()
        {
            if (loadState == LoadState.LoadComplete)
            {
                return voice;
            }
            if (loadState == LoadState.None)
            {
                voice = LoadAudioClipAsync(language, file, VoiceSubset.Unit);
                loadState = LoadState.LoadInitiated;
            }

            if (loadState == LoadState.LoadInitiated || loadState == LoadState.FallbackLoadInitiated)
            {
                bool loadFallback = false;
                // A null here means LoadAudioClipAsync found no bundle for the language, so there
                // is nothing to wait for.
                if (voice == null)
                {
                    if (loadState != LoadState.FallbackLoadInitiated && fallbackPath != null)
                    {
                        loadFallback = true;
                    }
                    else
                    {
                        loadState = LoadState.LoadComplete;
                    }
                }
                else if (voice.Loaded)
                {
                    // The FallbackLoadInitiated check makes the fallback a single retry, so a
                    // missing fallback clip cannot restart loading forever.
                    if (voice.Asset == null && loadState != LoadState.FallbackLoadInitiated && fallbackPath != null)
                    {
                        loadFallback = true;
                    }
                    else
                    {
                        loadState = LoadState.LoadComplete;
                    }
                }

                if (loadFallback)
                {
                    voice = LoadAudioClipAsync(language, fallbackPath, VoiceSubset.Unit);
                    if (voice == null)
                    {
                        loadState = LoadState.LoadComplete;
                    }
                    else
                    {
                        loadState = LoadState.FallbackLoadInitiated;
                    }
                }
            }
            return voice;
        }
    }

    [Serializable]
    public class Voice
    {
        public ReportChannel channel;
        public ReportCause cause;
        public int priority;
        public bool restrictor;
        public Restriction restriction;
        public VoicePack[] packs;
    }

    public enum ReportCause
    {
        Acknowledge,
        Success,
        StatusSuffer,
        StatusTracks,
        StatusEngine,
        StatusWeapon,
        StatusDead,
        DefaultDriver,
        DefaultGunner,
        NotifyTarget
    }

    public enum ReportChannel
    {
        Transmission,
        Live,
        Variable,
        /// <summary>
        /// Radio is an alias with the same value as Transmission, so the two are indistinguishable
        /// once stored.
        /// </summary>
        Radio = Transmission,
    }

    public enum ReportType
    {
        Selection,
        Movement,
        Attack,
        Detection,
        Damage,
        BanzaiCharge,
        NavalAttack
    }

    [Serializable]
    public struct Restriction
    {
        public float restrictionRadius;
        public float inRangeRestrictionDuration;
        public float outOfRangeRestrictionDuration;
    }

    [Serializable]
    public class ReportClass
    {
        [ReadOnly]
        public ReportType reportType;
        public Voice[] voices;

        internal ReportClass(ReportType type)
        {
            reportType = type;
        }
    }

    /// <summary>
    /// Indexed by (int)campaignPack in LoadAudioClip, which skips this lookup for
    /// CampaignPack.None.
    /// </summary>
    private static AssetBundleManager.AssetBundleNames[] addonVoiceBundles = {
        AssetBundleManager.AssetBundleNames.VoiceLibrary,
        AssetBundleManager.AssetBundleNames.Addon1Voices,
        AssetBundleManager.AssetBundleNames.Addon2Voices,
        AssetBundleManager.AssetBundleNames.Addon3Voices,
        AssetBundleManager.AssetBundleNames.Addon4Voices,
    };

    public VoiceNationality[] voiceNationalities = {
        VoiceNationality.German,
        VoiceNationality.US,
        VoiceNationality.UK,
        VoiceNationality.US,
        VoiceNationality.Russian,
        VoiceNationality.Russian,
        VoiceNationality.Russian,
        VoiceNationality.German
    };

    public NativeVoiceLanguage[] voiceNativeLanguages = {
        NativeVoiceLanguage.German,
        NativeVoiceLanguage.English,
        NativeVoiceLanguage.English,
        NativeVoiceLanguage.French,
        NativeVoiceLanguage.Russian,
        NativeVoiceLanguage.Polish,
        NativeVoiceLanguage.Hungarian,
        NativeVoiceLanguage.English
    };

    /// <summary>
    /// Default report list, one entry each for the first five ReportType values; the serialized
    /// asset supplies the real voices.
    /// </summary>
    public ReportClass[] reports = {
        new ReportClass(ReportType.Selection),
        new ReportClass(ReportType.Movement),
        new ReportClass(ReportType.Attack),
        new ReportClass(ReportType.Detection),
        new ReportClass(ReportType.Damage)
    };

    /// <summary>
    /// Loads the asset on first use. Unity's null comparison also treats a destroyed instance as
    /// null, so it would be loaded again.
    /// </summary>
    internal static VoiceLibrary instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = AssetBundleManager.LoadAsset<VoiceLibrary>(AssetBundleManager.AssetBundleNames.VoiceLibrary, "Assets/Sounds/VoiceLibrary.asset");
            }
            return _instance;
        }
    }

    /// <summary>
    /// Rebuilds voiceLanguageIndices and every variation's voiceMods from scratch, so calling it
    /// again replaces any loaded or loading VoiceAssets. Per nation it adds the ten native
    /// containers first, then one for each localization voice language missing from the native
    /// list.
    /// </summary>
    internal void PrepareVoiceLibrary()
    {
        voiceLanguageIndices = new int[LocalizationConfig.instance.voiceLanguages.Length];
        Utils.Fill(voiceLanguageIndices, -1);
        for (int i = 0, iCnt = reports.Length; i < iCnt; i++)
        {
            for (int j = 0, jCnt = reports[i].voices.Length; j < jCnt; j++)
            {
                Voice voice = reports[i].voices[j];
                for (int ii = voice.packs.Length, ij = 0; ij < ii; ij++)
                {
                    VoicePack vp = voice.packs[ij];
                    for (int jj = vp.variations.Length, jj2 = 0; jj2 < jj; jj2++)
                    {
                        VoiceVariation vw = vp.variations[jj2];
                        int variationStart = vw.minVariation, variationEnd = vw.maxVariation;
                        // Slot 0 holds the unmodified voice, and slot k holds modifierTags[k - 1].
                        int numModVariations = vw.modifierTags.Length + 1; // +1 for unmodified VA
                        vw.voiceMods = new VoiceMod[numModVariations];
                        for (int k = 0; k < numModVariations; k++)
                        {
                            vw.voiceMods[k] = new VoiceMod();
                            string wTag = k <= 0 ? string.Empty : vw.modifierTags[k - 1];
                            // Example: pathBase "Units/Tank" with tag "hurry" gives
                            // "Units/Tank_hurry"; with no tag the path is just "Units/Tank".
                            string vTag = wTag.Length > 0 ? vw.pathBase + "_" + wTag : vw.pathBase;
                            for (int l = 0; l < (int)VoiceNationality.COUNT; l++)
                            {
                                VoiceNation vNation = new VoiceNation();
                                vw.voiceMods[k].nations[l] = vNation;

                                string path = vTag;
                                string fallbackPath = null;

                                // Example: path "Units/Tank" with postfix "b" becomes
                                // "Unitsb/Tank", and fallbackPath keeps "Units/Tank" for GetAudio
                                // to retry.
                                string lTag = voiceNationalityPostfixes[l];
                                if (lTag.Length > 0)
                                {
                                    fallbackPath = path;
                                    int splitPoint = path.IndexOf('/');
                                    string voiceDir = path.Substring(0, splitPoint) + lTag;
                                    string voiceName = path.Substring(splitPoint);
                                    path = voiceDir + voiceName;
                                }

                                // These containers land at indices 0 to 9 in NativeVoiceLanguage
                                // order, which is what voiceLanguageIndices relies on for native
                                // languages.
                                for (int ii1 = 0, ij1 = (int)NativeVoiceLanguage.COUNT; ii1 < ij1; ii1++)
                                {
                                    LoadLanguage(vNation, variationStart, variationEnd, nativeVoiceLanguagePaths[ii1], path, fallbackPath);
                                }

                                // Each nation starts with an empty container list, so the indices
                                // computed here come out the same for every nation and every
                                // variation, and the repeated writes agree.
                                for (int ii2 = 0, ij2 = LocalizationConfig.instance.voiceLanguages.Length; ii2 < ij2; ii2++)
                                {
                                    int existingIndex = LocalizationConfig.GetLanguageIndex(nativeVoiceLanguagePaths, LocalizationConfig.instance.voiceLanguages[ii2]);
                                    if (existingIndex < 0) // if language doesn't exist in native language pool
                                    {
                                        // Example: the first voice language missing from the
                                        // native list is stored at index 10 and gets its
                                        // containers there; the next missing one goes to 11.
                                        voiceLanguageIndices[ii2] = vNation.languages.Count; // store where in index the language data will lie
                                        LoadLanguage(vNation, variationStart, variationEnd, LocalizationConfig.instance.voiceLanguages[ii2], path, fallbackPath);
                                    }
                                    else
                                    {
                                        voiceLanguageIndices[ii2] = existingIndex; // store where in index the language data lies
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends one container to vnation, with one VoiceAsset per take from min to max inclusive. If
    /// min is greater than max, the container stays empty. Example: min 1 and max 3 give files
    /// nationPath_01, nationPath_02 and nationPath_03, each with a matching fallback name when
    /// fallbackPath is set.
    /// </summary>
    private void LoadLanguage(VoiceNation vnation, int min, int max, string languagePath, string nationPath, string fallbackPath)
    {
        VoiceContainer vc = new VoiceContainer();
        vnation.languages.Add(vc);
        for (int i = min; i <= max; i++)
        {
            // The D2 format pads to two digits: 7 becomes "07", while 100 stays "100".
            string voiceIndex = string.Format("{0:D2}", i);
            VoiceAsset a = new VoiceAsset();
            a.language = languagePath;
            a.file = nationPath + "_" + voiceIndex;
            if (fallbackPath != null)
            {
                a.fallbackPath = fallbackPath + "_" + voiceIndex;
            }
            vc.voices.Add(a);
        }
    }

    /// <summary>
    /// Returns 0 for the built-in bundle. That covers unit voices in a native language and mission
    /// or briefing voices in a campaign language. Anything else gets the language's global index
    /// from LocalizationConfig, and callers read a negative result as unavailable.
    /// </summary>
    internal static int GetLanguageBundleID(string language, VoiceSubset subset)
    {
        if (subset == VoiceSubset.Unit && LocalizationConfig.GetLanguageIndex(nativeVoiceLanguagePaths, language) >= 0)
        {
            return 0; // built-in bundle
        }
        else if (subset == VoiceSubset.Mission || subset == VoiceSubset.Briefing)
        {
            if (LocalizationConfig.GetLanguageIndex(LocalizationConfig.instance.campaignLanguages, language) >= 0)
            {
                return 0; // built-in bundle
            }
        }
        return LocalizationConfig.instance.GetLanguageGlobalIndexEx(language);
    }

    /// <summary>
    /// Synchronous load. When a campaign pack is given, the clip is first looked up under the
    /// pack's folder in its addon bundle. If that yields nothing, the clip comes from the built-in
    /// bundle for bundle ID 0, from the language bundle for a positive ID, or is null for a
    /// negative ID.
    /// </summary>
    internal static AudioClip LoadAudioClip(string language, string file, VoiceSubset subset, CampaignPack campaignPack)
    {
        if (campaignPack != CampaignPack.None)
        {
            AssetBundleManager.AssetBundleNames addonBundle = addonVoiceBundles[(int)campaignPack];
            AudioClip addonClip = AssetBundleManager.LoadAsset<AudioClip>(addonBundle, "Assets/" + campaignPack.ToString() + "/Sounds/Voices/" + language + "/" + file + ".wav");
            if (addonClip != null)
            {
                return addonClip;
            }
        }

        int bundleID = GetLanguageBundleID(language, subset);
        if (bundleID < 0) return null;

        // A negative ID has already returned, so reaching this line means the ID is 0 here.
        if (bundleID <= 0) // built-in language
        {
            return AssetBundleManager.LoadAsset<AudioClip>(AssetBundleManager.AssetBundleNames.VoiceLibrary, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
        }

        return AssetBundleManager.LoadLanguageAsset<AudioClip>(bundleID, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
    }

    /// <summary>
    /// Asynchronous load, used by VoiceAsset.GetAudio, with no campaign pack lookup. It returns
    /// null instead of a pending asset when the language has no bundle, and GetAudio treats that as
    /// a failed load.
    /// </summary>
    internal static AsyncAsset<AudioClip> LoadAudioClipAsync(string language, string file, VoiceSubset subset)
    {
        int bundleID = GetLanguageBundleID(language, subset);
        if (bundleID < 0) return null;
        
        if (bundleID <= 0) // built-in language
        {
            return AssetBundleManager.LoadAssetAsync<AudioClip>(AssetBundleManager.AssetBundleNames.VoiceLibrary, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
        }

        return AssetBundleManager.LoadLanguageAssetAsync<AudioClip>(bundleID, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
    }
}
