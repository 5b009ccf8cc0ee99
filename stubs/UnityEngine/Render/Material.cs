// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock. They keep the names,
// properties and keywords the game sets and reads back; nothing is compiled or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
	// Property values by id, shared by materials, property blocks and the global shader state.
	internal sealed class ShaderProperties
	{
		internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
		internal readonly HashSet<string> keywords = new HashSet<string>();

		internal T Get<T>(int id, T fallback) => values.TryGetValue(id, out object v) && v is T t ? t : fallback;
		internal void Set(int id, object value) => values[id] = value;
		internal void CopyFrom(ShaderProperties other)
		{
			foreach (KeyValuePair<int, object> pair in other.values) values[pair.Key] = pair.Value is Vector4[] a ? a.Clone() : pair.Value;
			keywords.UnionWith(other.keywords);
		}
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		internal static readonly ShaderProperties globals = new ShaderProperties();

		public int renderQueue { get; set; } = 2000;

		public Shader() { }
		Shader(string shaderName) { name = shaderName; }

		public static Shader Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			if (!shaders.TryGetValue(name, out Shader shader) || shader == null) shaders[name] = shader = new Shader(name);
			return shader;
		}

		public static int PropertyToID(string name)
		{
			if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
			return id;
		}

		public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
		public static void SetGlobalFloat(int nameID, float value) => globals.Set(nameID, value);
		public static void SetGlobalVector(string name, Vector4 value) => globals.Set(PropertyToID(name), value);
		public static void SetGlobalVector(int nameID, Vector4 value) => globals.Set(nameID, value);
		public static void SetGlobalColor(string name, Color value) => globals.Set(PropertyToID(name), value);
		public static void SetGlobalColor(int nameID, Color value) => globals.Set(nameID, value);
		public static void SetGlobalTexture(string name, Texture value) => globals.Set(PropertyToID(name), value);
		public static void SetGlobalTexture(int nameID, Texture value) => globals.Set(nameID, value);
		public static void EnableKeyword(string keyword) => globals.keywords.Add(keyword);
		public static void DisableKeyword(string keyword) => globals.keywords.Remove(keyword);
	}

	public class Material : Object
	{
		internal readonly ShaderProperties properties = new ShaderProperties();
		int queue = -1;

		public Shader shader { get; set; }

		public Material(Shader shader)
		{
			this.shader = shader;
			name = shader != null ? shader.name : "";
		}

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			queue = source.queue;
			properties.CopyFrom(source.properties);
		}

		// -1 means the shader's queue, as in the engine.
		public int renderQueue
		{
			get => queue >= 0 ? queue : (shader != null ? shader.renderQueue : 2000);
			set => queue = value;
		}

		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

		public bool HasProperty(string name) => properties.values.ContainsKey(Shader.PropertyToID(name));
		public bool HasProperty(int nameID) => properties.values.ContainsKey(nameID);

		public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
		public float GetFloat(string name) => properties.Get(Shader.PropertyToID(name), 0f);
		public float GetFloat(int nameID) => properties.Get(nameID, 0f);
		public void SetInt(string name, int value) => SetFloat(name, value);
		public void SetInt(int nameID, int value) => SetFloat(nameID, value);
		public int GetInt(string name) => (int)GetFloat(name);
		public int GetInt(int nameID) => (int)GetFloat(nameID);
		public void SetColor(string name, Color value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetColor(int nameID, Color value) => properties.Set(nameID, value);
		public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
		public Color GetColor(int nameID) => properties.values.TryGetValue(nameID, out object v) && v is Vector4 vec ? new Color(vec.x, vec.y, vec.z, vec.w) : properties.Get(nameID, new Color(0f, 0f, 0f, 0f));
		public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetVector(int nameID, Vector4 value) => properties.Set(nameID, value);
		public void SetMatrix(string name, Matrix4x4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetMatrix(int nameID, Matrix4x4 value) => properties.Set(nameID, value);
		public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetTexture(int nameID, Texture value) => properties.Set(nameID, value);
		public Texture GetTexture(string name) => properties.Get<Texture>(Shader.PropertyToID(name), null);
		public Texture GetTexture(int nameID) => properties.Get<Texture>(nameID, null);
		public void SetTextureOffset(string name, Vector2 value) => properties.Set(Shader.PropertyToID(name + "_ST.offset"), value);
		public void SetTextureScale(string name, Vector2 value) => properties.Set(Shader.PropertyToID(name + "_ST.scale"), value);
		public void SetVectorArray(string name, Vector4[] values) => properties.Set(Shader.PropertyToID(name), values.Clone());
		public void SetVectorArray(string name, List<Vector4> values) => properties.Set(Shader.PropertyToID(name), values.ToArray());

		public void EnableKeyword(string keyword) => properties.keywords.Add(keyword);
		public void DisableKeyword(string keyword) => properties.keywords.Remove(keyword);
	}

	public sealed class MaterialPropertyBlock
	{
		internal readonly ShaderProperties properties = new ShaderProperties();

		public void Clear() => properties.values.Clear();

		public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
		public float GetFloat(string name) => properties.Get(Shader.PropertyToID(name), 0f);
		public float GetFloat(int nameID) => properties.Get(nameID, 0f);
		public void SetInt(string name, int value) => SetFloat(name, value);
		public void SetInt(int nameID, int value) => SetFloat(nameID, value);
		public int GetInt(string name) => (int)GetFloat(name);
		public void SetColor(string name, Color value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetColor(int nameID, Color value) => properties.Set(nameID, value);
		public Color GetColor(string name) => properties.Get(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f));
		public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetVector(int nameID, Vector4 value) => properties.Set(nameID, value);
		public void SetMatrix(string name, Matrix4x4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetMatrix(int nameID, Matrix4x4 value) => properties.Set(nameID, value);
		public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetTexture(int nameID, Texture value) => properties.Set(nameID, value);
		public Texture GetTexture(string name) => properties.Get<Texture>(Shader.PropertyToID(name), null);
		public void SetVectorArray(string name, Vector4[] values) => properties.Set(Shader.PropertyToID(name), values.Clone());
		public void SetVectorArray(int nameID, Vector4[] values) => properties.Set(nameID, values.Clone());
		public void SetVectorArray(string name, List<Vector4> values) => properties.Set(Shader.PropertyToID(name), values.ToArray());
		public void SetVectorArray(int nameID, List<Vector4> values) => properties.Set(nameID, values.ToArray());

		internal void CopyFrom(MaterialPropertyBlock other)
		{
			properties.values.Clear();
			properties.CopyFrom(other.properties);
		}
	}
}
