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

		public Shader() { }
		Shader(string shaderName) { name = shaderName; }

		public static Shader Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			// Any non-empty name yields a shader, made on first request and kept by name; Unity
			// returns null when no shader of that name is found.
			if (!shaders.TryGetValue(name, out Shader shader) || shader == null) shaders[name] = shader = new Shader(name);
			return shader;
		}

		public static int PropertyToID(string name)
		{
			if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
			return id;
		}

		public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
		public static void SetGlobalVector(string name, Vector4 value) => globals.Set(PropertyToID(name), value);
		public static void SetGlobalColor(string name, Color value) => globals.Set(PropertyToID(name), value);
		public static void SetGlobalTexture(string name, Texture value) => globals.Set(PropertyToID(name), value);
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

		// Until set, the geometry queue, which most shaders use.
		public int renderQueue
		{
			get => queue >= 0 ? queue : 2000;
			set => queue = value;
		}

		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

		/// <summary>
		/// True only once the property has been set on this material; in Unity it is true for each
		/// property the shader declares, set or not.
		/// </summary>
		public bool HasProperty(string name) => properties.values.ContainsKey(Shader.PropertyToID(name));

		public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
		public float GetFloat(string name) => properties.Get(Shader.PropertyToID(name), 0f);
		public void SetColor(string name, Color value) => properties.Set(Shader.PropertyToID(name), value);
		// A colour set as a vector reads back as that colour, as in the engine.
		public Color GetColor(string name) => properties.values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Vector4 vec ? vec : properties.Get(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f));
		public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetMatrix(string name, Matrix4x4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
		public Texture GetTexture(string name) => properties.Get<Texture>(Shader.PropertyToID(name), null);
		public void SetTextureOffset(string name, Vector2 value) => properties.Set(Shader.PropertyToID(name + "_ST.offset"), value);
		public void SetTextureScale(string name, Vector2 value) => properties.Set(Shader.PropertyToID(name + "_ST.scale"), value);

		public void EnableKeyword(string keyword) => properties.keywords.Add(keyword);
		public void DisableKeyword(string keyword) => properties.keywords.Remove(keyword);
	}

	public sealed class MaterialPropertyBlock
	{
		internal readonly ShaderProperties properties = new ShaderProperties();

		public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetColor(string name, Color value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetMatrix(string name, Matrix4x4 value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
		public void SetVectorArray(string name, Vector4[] values) => properties.Set(Shader.PropertyToID(name), values.Clone());

		internal void CopyFrom(MaterialPropertyBlock other)
		{
			properties.values.Clear();
			properties.CopyFrom(other.properties);
		}
	}
}
