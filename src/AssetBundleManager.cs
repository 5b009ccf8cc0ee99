/*
 * Loads Unity asset bundles from the AssetBundles folder, resolved against the working directory,
 * and keeps them in static arrays that every instance and caller shares. Start reads the
 * -forcewebm and -2k flags before loading, because bundle file names and video lookups depend on
 * them. The main set is indexed by the AssetBundleNames value, language bundles by position in the
 * localization config's language lists, and mod bundles are packed in from a chosen folder. The
 * LoadAsset family loads the main or language set on first use and returns null rather than
 * throwing when a bundle or asset is absent. The fonts bundle can be swapped for another script
 * variant at runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

public class AssetBundleManager : MonoBehaviour
{
    /// <summary>
    /// Each member's integer value is its slot in assetBundles, so NumAssetBundles must stay last:
    /// it sizes the array and is skipped when loading.
    /// </summary>
    public enum AssetBundleNames
    {
        // Type 'uivariant' will be used as 'uivariant.' + uiAssetBundleVariant (which can be '2k' or '4k' as of March 2019)

        Decals,
        Effects,
        GameData,
        Materials,
        Prefabs,
        Fonts,
        Ui,
        UiVariant,
        Models,
        UnitModels,
        BuildingModels,
        Props,
        Vegetation,
        Textures,
        ObjectTextures,
        TerrainTiles,
        Shaders,
        Sounds,
        Movies,
        MoviesWebM,
        BaseScenes,

        CampaignAllied,
        CampaignGerman,
        CampaignSoviet,

        Multiplayer,
        Multiplayer3X,
        Multiplayer4X,

        AddonPreorder,

        Addon1Movies,
        Addon1MoviesWebM,
        Addon1Voices,
        Addon1Scenes,

        Addon2Data,
        Addon2Movies,
        Addon2MoviesWebM,
        Addon2Voices,
        Addon2Scenes,

        Addon3Data,
        Addon3Movies,
        Addon3MoviesWebM,
        Addon3Voices,
        Addon3Scenes,

        Addon4Data,
        Addon4Movies,
        Addon4MoviesWebM,
        Addon4Voices,
        Addon4Scenes,

        BonusScenes,
        VoiceLibrary,

        NumAssetBundles,
    };

    /// <summary>
    /// Member names go through ToString into the fonts bundle file name, so renaming one changes
    /// which file is loaded.
    /// </summary>
    public enum FontsAssetBundleVariant
    {
        Latin,
        Cyrillic,
        Japanese,
        Korean,
        SimplifiedChinese,
        TraditionalChinese,
    };

    /// <summary>
    /// A slot is null where its file was missing or failed to load, and the whole array is null
    /// until LoadAssetBundles runs.
    /// </summary>
    private static AssetBundle[] assetBundles;
    /// <summary>
    /// Parallel to uiLanguages followed by additionalLanguages from LocalizationConfig; a
    /// language's index is its position in that joined list.
    /// </summary>
    private static AssetBundle[] languageBundles;
    /// <summary>
    /// Loaded bundles are packed at the front, but the length counts every file in the folder, so
    /// trailing slots can be null.
    /// </summary>
    internal static AssetBundle[] modBundles;
    internal static string uiAssetBundleVariant = "4k";
    internal static FontsAssetBundleVariant fontsAssetBundleVariant = FontsAssetBundleVariant.Latin;
    /// <summary>
    /// Set only from the -forcewebm flag in Start, and read by LoadVideoAsset.
    /// </summary>
    private static bool forceWebM;

    private void Awake()
    {
        PathManager.Initialize();   // needed, to get the path to asset bundles
    }

    private void Start()
    {
        // The flags must be read before LoadAssetBundles, since GetAssetBundleName builds
        // "uivariant.2k" or "uivariant.4k" from uiAssetBundleVariant.
        if (Environment.GetCommandLineArgs().Contains("-forcewebm"))
        {
            forceWebM = true;
        }

        if (Environment.GetCommandLineArgs().Contains("-2k"))
        {
            uiAssetBundleVariant = "2k";
        }

        // The arrays are static, so a later instance's Start finds them filled and loads nothing
        // again.
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }

        if (languageBundles == null)
        {
            LoadLanguageBundles();
        }
    }

    /// <summary>
    /// Reports false until LoadAssetBundles has run. The test is a substring match on each scene
    /// path, so "Level1" also matches a path ending in "Level10.unity".
    /// </summary>
    public static bool IsSceneAvailableInAssetBundles(string sceneName)
    {
        if (assetBundles == null)
        {
            return false;
        }

        foreach (AssetBundle bundle in assetBundles)
        {
            // Unity's bool conversion on AssetBundle skips empty slots.
            if (!bundle)
            {
                continue;
            }

            string[] scenePaths = bundle.GetAllScenePaths();
            foreach (string path in scenePaths)
            {
                if (path.Contains(sceneName))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Example: Fonts with the Cyrillic variant gives "fonts.Cyrillic", UiVariant gives
    /// "uivariant.4k" by default, and any other member gives its own name, such as "Addon1Movies".
    /// </summary>
    public static string GetAssetBundleName(AssetBundleNames assetBundle)
    {
        if (assetBundle == AssetBundleNames.Fonts)
        {
            return "fonts." + fontsAssetBundleVariant;
        }

        if (assetBundle == AssetBundleNames.UiVariant)
        {
            return "uivariant." + uiAssetBundleVariant;
        }

        return assetBundle.ToString();
    }

    private static string GetAssetBundlePath(AssetBundleNames assetBundle)
    {
        // Lowercasing turns "fonts.Cyrillic" into the path "AssetBundles/fonts.cyrillic".
        string name = GetAssetBundleName(assetBundle).ToLowerInvariant();
        return "AssetBundles/" + name;
    }

    /// <summary>
    /// Rebuilds the whole array. A missing file leaves its slot null without logging, while a file
    /// that exists but fails to load is logged and also stored as null.
    /// </summary>
    public static void LoadAssetBundles()
    {
        assetBundles = new AssetBundle[(int) AssetBundleNames.NumAssetBundles];

        Debug.Log("LoadAssetBundles");
        foreach (AssetBundleNames assetBundleName in Enum.GetValues(typeof(AssetBundleNames)))
        {
            if (assetBundleName == AssetBundleNames.NumAssetBundles)
            {
                continue;
            }

            string assetBundlePath = GetAssetBundlePath(assetBundleName);

            if (File.Exists(assetBundlePath))
            {
                AssetBundle assetBundle = AssetBundle.LoadFromFile(assetBundlePath);
                if (assetBundle == null)
                {
                    Debug.LogError("Cannot load asset bundle: " + assetBundlePath);
                }

                assetBundles[(int) assetBundleName] = assetBundle;
            }
        }
    }

    private static void UnloadOneAssetBundle(AssetBundleNames assetBundleName)
    {
        // Unload(true) also destroys objects already loaded from the bundle, and clearing the slot
        // lets LoadOneAssetBundle load it again.
        if (assetBundles != null && (assetBundles[(int)assetBundleName] != null))
        {
            assetBundles[(int)assetBundleName].Unload(true);
            assetBundles[(int)assetBundleName] = null;
        }
    }

    /// <summary>
    /// Needs assetBundles to be allocated, since it indexes the array without a null check. An
    /// occupied slot makes it return at once, so a new variant is only picked up after
    /// UnloadOneAssetBundle. assetBundlePath, when given, replaces the path built from the name.
    /// </summary>
    internal static void LoadOneAssetBundle(AssetBundleNames assetBundleName, string assetBundlePath = null)
    {
        if (assetBundles[(int)assetBundleName] != null)
        {
            return;
        }

        if (assetBundlePath == null)
        {
            assetBundlePath = GetAssetBundlePath(assetBundleName);
        }

        if (File.Exists(assetBundlePath))
        {
            AssetBundle assetBundle = AssetBundle.LoadFromFile(assetBundlePath);
            if (assetBundle == null)
            {
                Debug.LogError("Cannot load asset bundle: " + assetBundlePath);
            }
            assetBundles[(int)assetBundleName] = assetBundle;
        }
    }

    /// <summary>
    /// Any language not listed, including null, falls back to Latin.
    /// </summary>
    internal static FontsAssetBundleVariant GetFontAssetVariantForLanguage(string textLanguage)
    {
        if (textLanguage != null)
        {
            switch (textLanguage)
            {
                case "English":
                case "German":
                case "French":
                case "Italian":
                case "Spanish":
                case "Polish":
                    return FontsAssetBundleVariant.Latin;
                case "Russian":
                    return FontsAssetBundleVariant.Cyrillic;
                case "SimplifiedChinese":
                    return FontsAssetBundleVariant.SimplifiedChinese;
                case "TraditionalChinese":
                    return FontsAssetBundleVariant.TraditionalChinese;
                case "Japanese":
                    return FontsAssetBundleVariant.Japanese;
                case "Korean":
                    return FontsAssetBundleVariant.Korean;
            }
        }

        return FontsAssetBundleVariant.Latin;
    }

    /// <summary>
    /// The variant changes between unloading and loading because LoadOneAssetBundle builds the
    /// fonts path from fontsAssetBundleVariant and would skip a slot that was still filled.
    /// </summary>
    internal static void ChangeFontsAssetBundleVariant(FontsAssetBundleVariant newFontsAssetBundleVariant)
    {
        AssetBundleManager.UnloadOneAssetBundle(AssetBundleNames.Ui); // we unload UI asset bundle because it references some shaders that we want to release
        AssetBundleManager.UnloadOneAssetBundle(AssetBundleNames.Fonts);

        AssetBundleManager.fontsAssetBundleVariant = newFontsAssetBundleVariant;

        AssetBundleManager.LoadOneAssetBundle(AssetBundleNames.Fonts);
        AssetBundleManager.LoadOneAssetBundle(AssetBundleNames.Ui);
    }

    /// <summary>
    /// Example: "Russian" maps to Cyrillic and then swaps the fonts and ui bundles; an unknown name
    /// swaps to Latin.
    /// </summary>
    internal static void ChangeFontsAssetBundleVariant(string newLanguage)
    {
        AssetBundleManager.ChangeFontsAssetBundleVariant(GetFontAssetVariantForLanguage(newLanguage));
    }

    internal static void LoadModAssetBundles(string path)
    {
        // The previous set is fully unloaded, along with its loaded objects, before the folder is
        // scanned; if the folder does not exist, modBundles stays null.
        if (AssetBundleManager.modBundles != null)
        {
            for (int bundleIdx = 0, numBundles = AssetBundleManager.modBundles.Length; bundleIdx < numBundles; ++bundleIdx)
            {
                if (AssetBundleManager.modBundles[bundleIdx])
                {
                    AssetBundleManager.modBundles[bundleIdx].Unload(true);
                }
            }

            AssetBundleManager.modBundles = null;
        }

        if (Directory.Exists(path))
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            FileInfo[] bundleFiles = dirInfo.GetFiles("*.*", SearchOption.TopDirectoryOnly).ToArray();
            // Sized for every file, including those skipped or failed, so bundleIdx packs loaded
            // bundles at the front and leaves the rest null.
            AssetBundleManager.modBundles = new AssetBundle[bundleFiles.Length];

            int bundleIdx = 0;
            for (int bundleFileIdx = 0, numBundleFiles = bundleFiles.Length; bundleFileIdx < numBundleFiles; ++bundleFileIdx)
            {
                // Only extensionless files count as bundles: "units" is loaded, but
                // "units.manifest" is skipped.
                string ext = Path.GetExtension(bundleFiles[bundleFileIdx].Name);
                if (ext.Length > 0)
                {
                    continue;   // let's skip all files that have any extension
                }

                string bundlePath = path + "/" + bundleFiles[bundleFileIdx].Name;
                AssetBundle assetBundle = AssetBundle.LoadFromFile(bundlePath);
                if (assetBundle == null)
                {
                    Debug.LogError("Cannot load asset bundle: " + bundlePath);
                }
                else
                {
                    AssetBundleManager.modBundles[bundleIdx] = assetBundle;
                    ++bundleIdx;
                }
            }
        }
    }

    /// <summary>
    /// Loads the main set on first use. Returns null when the slot is empty or the bundle has no
    /// asset of that name.
    /// </summary>
    public static UnityEngine.Object LoadAsset(AssetBundleNames assetBundleType, string assetName)
    {
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }

        AssetBundle assetBundle = assetBundles[(int) assetBundleType];

        return assetBundle != null ? assetBundle.LoadAsset(assetName) : null;
    }

    /// <summary>
    /// Does nothing once loaded. Each language's file is its lowercased name, so "Russian" becomes
    /// "AssetBundles/russian", and missing files leave null slots. MergeConfigurations runs after
    /// the loop whether or not any file was found.
    /// </summary>
    internal static void LoadLanguageBundles()
    {
        if (languageBundles != null)
        {
            return;
        }

        List<string> languages = new List<string>();
        languages.AddRange(LocalizationConfig.instance.uiLanguages);
        languages.AddRange(LocalizationConfig.instance.additionalLanguages);

        languageBundles = new AssetBundle[languages.Count];

        for (int languageIdx = 0, count = languages.Count; languageIdx < count; ++languageIdx)
        {
            string assetBundlePath = "AssetBundles/" + languages[languageIdx].ToString().ToLowerInvariant();

            if (File.Exists(assetBundlePath))
            {
                AssetBundle assetBundle = AssetBundle.LoadFromFile(assetBundlePath);
                if (assetBundle == null)
                {
                    Debug.LogError("Cannot load asset bundle: " + assetBundlePath);
                }

                languageBundles[languageIdx] = assetBundle;
            }
        }

        LocalizationConfig.instance.MergeConfigurations();
    }

    // aka AssetBundleExists
    internal static bool HaveAssetBundle(AssetBundleNames assetBundle, string assetBundlePath = "")
    {
        // Once the main set is loaded, the answer is whether the slot holds a bundle, so a file
        // that failed to load counts as absent. Before that, only the file's existence is checked,
        // and an omitted path means the standard one.
        if (assetBundles != null)
        {
            return assetBundles[(int) assetBundle] != null;
        }
        else
        {
            if (string.Empty == assetBundlePath)
            {
                assetBundlePath = GetAssetBundlePath(assetBundle);
            }

            return File.Exists(assetBundlePath);
        }
    }

    /// <summary>
    /// Unlike LoadAsset, this never triggers loading and returns null before LoadAssetBundles has
    /// run.
    /// </summary>
    public static AssetBundle GetAssetBundle(AssetBundleNames assetBundle)
    {
        return assetBundles == null ? null : assetBundles[(int) assetBundle];
    }

    public static T LoadAsset<T>(AssetBundleNames assetBundleName, string path) where T : UnityEngine.Object
    {
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }

        return LoadAsset<T>(assetBundles, (int)assetBundleName, path);
    }

    internal static VideoClip LoadVideoAsset(AssetBundleNames assetBundleName, string path)
    {
        // With WebM forced, each Movies bundle is swapped for its WebM counterpart and the path is
        // rewritten, so "Assets/Movies/intro.mp4" becomes "Assets/MoviesWebM/intro.webm". Bundles
        // outside the switch keep their name but still get the rewritten path.
        if (forceWebM)
        {
            switch (assetBundleName)
            {
                case AssetBundleNames.Movies:
                    assetBundleName = AssetBundleNames.MoviesWebM;
                    break;

                case AssetBundleNames.Addon1Movies:
                    assetBundleName = AssetBundleNames.Addon1MoviesWebM;
                    break;

                case AssetBundleNames.Addon2Movies:
                    assetBundleName = AssetBundleNames.Addon2MoviesWebM;
                    break;

                case AssetBundleNames.Addon3Movies:
                    assetBundleName = AssetBundleNames.Addon3MoviesWebM;
                    break;

                case AssetBundleNames.Addon4Movies:
                    assetBundleName = AssetBundleNames.Addon4MoviesWebM;
                    break;
            }

            path = path.Replace("/Movies/", "/MoviesWebM/").Replace(".mp4", ".webm");
        }

        return LoadAsset<VideoClip>(assetBundleName, path);
    }

    /// <summary>
    /// languageIdx is the position in the joined language list that languageBundles follows.
    /// </summary>
    internal static T LoadLanguageAsset<T>(int languageIdx, string path) where T : UnityEngine.Object
    {
        if (languageBundles == null)
        {
            LoadLanguageBundles();
        }

        return LoadAsset<T>(languageBundles, languageIdx, path);
    }

    /// <summary>
    /// Shared by the main and language overloads; an empty slot yields null instead of an
    /// exception.
    /// </summary>
    private static T LoadAsset<T>(AssetBundle[] bundles, int assetBundleIdx, string path) where T : UnityEngine.Object
    {
        AssetBundle assetBundle = bundles[assetBundleIdx];

        return assetBundle != null ? assetBundle.LoadAsset<T>(path) : null;
    }

    internal static AsyncAsset<T> LoadAssetAsync<T>(AssetBundleNames assetBundleName, string path) where T : UnityEngine.Object
    {
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }

        return LoadAssetAsync<T>(assetBundles, (int)assetBundleName, path);
    }

    internal static AsyncAsset<T> LoadLanguageAssetAsync<T>(int languageIdx, string path) where T : UnityEngine.Object
    {
        if (languageBundles == null)
        {
            LoadLanguageBundles();
        }

        return LoadAssetAsync<T>(languageBundles, languageIdx, path);
    }

    /// <summary>
    /// Returns null when the slot is empty or the request has already finished without an asset. A
    /// request still in progress is wrapped even if it later completes empty, so callers must still
    /// check AsyncAsset.Asset for null.
    /// </summary>
    private static AsyncAsset<T> LoadAssetAsync<T>(AssetBundle[] bundles, int assetBundleIdx, string path) where T : UnityEngine.Object
    {
        AssetBundle assetBundle = bundles[assetBundleIdx];

        AssetBundleRequest loadRequest = assetBundle != null ? assetBundle.LoadAssetAsync<T>(path) : null;
        if (loadRequest == null || (loadRequest.isDone && loadRequest.asset == null))
        {
            return null;
        }
        else
        {
            return new AsyncAsset<T>(loadRequest);
        }
    }
}
