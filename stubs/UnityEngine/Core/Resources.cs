// Stand-in for the Unity engine: UnityEngine.Resources, AssetBundle and TextAsset. Text files in
// Application.dataPath + "/Resources" (beside the host program) load as TextAssets; nothing else is there, so other
// loads answer null. A bundle file loads only where the host names scenes for its file name
// (EngineLoop.bundleScenes): a bundle that holds those scenes and no assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] m_Bytes;
		public TextAsset() : this("") { }
		public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
		internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
		public string text => Encoding.UTF8.GetString(m_Bytes);
		public override string ToString() => text;
	}

	public static class Resources
	{
		static readonly string[] s_TextExtensions = { ".txt", ".bytes", ".json", ".xml", ".csv", ".html", ".htm", ".yaml" };
		static string Folder => Path.Combine(Application.dataPath, "Resources");

		public static Object Load(string path) => Load(path, typeof(Object));
		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
		public static Object Load(string path, Type systemTypeInstance)
		{
			if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) return null;
			foreach (string ext in s_TextExtensions)
			{
				string file = Path.Combine(Folder, path + ext);
				if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
			}
			return null;
		}
		public static T[] LoadAll<T>(string path) where T : Object
		{
			List<T> list = new List<T>();
			foreach (Object o in LoadAll(path, typeof(T))) list.Add((T)o);
			return list.ToArray();
		}
		public static Object[] LoadAll(string path, Type systemTypeInstance)
		{
			List<Object> list = new List<Object>();
			string dir = Path.Combine(Folder, path);
			if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset)) || !Directory.Exists(dir)) return list.ToArray();
			foreach (string file in Directory.GetFiles(dir))
				if (Array.IndexOf(s_TextExtensions, Path.GetExtension(file).ToLowerInvariant()) >= 0)
					list.Add(new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) });
			return list.ToArray();
		}
		public static T[] FindObjectsOfTypeAll<T>() where T : Object
		{
			List<T> list = new List<T>();
			foreach (Object o in EngineLoop.FindObjects(typeof(T), true)) list.Add((T)o);
			return list.ToArray();
		}
		public static AsyncOperation UnloadUnusedAssets()
		{
			AsyncOperation op = new AsyncOperation();
			op.Finish();
			return op;
		}
		public static void UnloadAsset(Object assetToUnload) { }
	}

	public class AssetBundleRequest : AsyncOperation
	{
		public Object asset => null;
	}

	// A bundle's file is only looked for: it loads where the host names its scenes, and no asset is in it.
	public class AssetBundle : Object
	{
		AssetBundle() { }

		public static AssetBundle LoadFromFile(string path)
		{
			string name = Path.GetFileName(path);
			return File.Exists(path) && EngineLoop.bundleScenes?.Invoke(name) != null ? new AssetBundle { name = name } : null;
		}

		public bool Contains(string name) => false;
		public string[] GetAllScenePaths() => EngineLoop.bundleScenes?.Invoke(name) ?? new string[0];
		public Object LoadAsset(string name) => null;
		public T LoadAsset<T>(string name) where T : Object => null;
		public AssetBundleRequest LoadAssetAsync<T>(string name) => Done();
		public void Unload(bool unloadAllLoadedObjects) { DestroyImmediate(this); }
		static AssetBundleRequest Done()
		{
			AssetBundleRequest r = new AssetBundleRequest();
			r.Finish();
			return r;
		}
	}
}
