// Stand-in for the Unity engine: textures (Texture, Texture2D, RenderTexture, Sprite). Keeps sizes,
// formats and pixels; draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9 }
	public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7, RHalf = 15 }
	public enum FilterMode { Point = 0, Bilinear = 1 }

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
	}

	public class Texture2D : Texture
	{
		static Texture2D black, white;
		Color[] pixels;
		readonly TextureFormat format;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
		/// <summary>
		/// The mipChain and linear arguments are ignored, so no mip levels or colour-space setting
		/// are kept, unlike Unity.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			base.width = width;
			base.height = height;
			format = textureFormat;
			pixels = new Color[width * height];
		}

		public static Texture2D blackTexture => black ?? (black = Filled(new Color(0f, 0f, 0f, 0f)));
		public static Texture2D whiteTexture => white ?? (white = Filled(new Color(1f, 1f, 1f, 1f)));
		static Texture2D Filled(Color c)
		{
			Texture2D t = new Texture2D(4, 4);
			for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
			return t;
		}

		public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
		public void SetPixel(int x, int y, Color color)
		{
			if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = Stored(color);
		}
		public Color[] GetPixels() => (Color[])pixels.Clone();
		public void SetPixels(Color[] colors)
		{
			if (colors.Length < pixels.Length) { Debug.LogError("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array."); return; }
			for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
		}
		public void SetPixels32(Color32[] colors)
		{
			if (colors.Length < pixels.Length) { Debug.LogError("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array."); return; }
			for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
		}

		// What the texture's format keeps of a colour: eight-bit formats keep bytes, formats
		// without alpha read back opaque.
		Color Stored(Color c)
		{
			switch (format)
			{
				case TextureFormat.RGB24: { Color32 b = c; b.a = 255; return b; }
				case TextureFormat.RGBA32: case TextureFormat.ARGB32: { Color32 b = c; return b; }
				default: return c;
			}
		}
		/// <summary>
		/// In Unity, Apply uploads the pixel changes to the GPU. Here both overloads do nothing,
		/// since reads come straight from the pixel array.
		/// </summary>
		public void Apply() { }
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

		void Resize(int width, int height)
		{
			base.width = width;
			base.height = height;
			pixels = new Color[width * height];
		}

		// Nothing is rendered, so the active render target reads back as opaque black.
		public void ReadPixels(Rect source, int destX, int destY)
		{
			for (int j = 0; j < (int)source.height; j++)
				for (int i = 0; i < (int)source.width; i++) SetPixel(destX + i, destY + j, new Color(0f, 0f, 0f, 1f));
		}

		int BytesPerPixel => format == TextureFormat.R16 ? 2 : format == TextureFormat.RGB24 ? 3 : 4;

		// Raw data in the format's byte order: R16 little-endian, RGB24, ARGB32, RGBA32.
		public void LoadRawTextureData(byte[] data)
		{
			int bpp = BytesPerPixel;
			if (data.Length < pixels.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
			for (int i = 0, o = 0; i < pixels.Length; i++, o += bpp)
			{
				switch (format)
				{
					case TextureFormat.R16: pixels[i] = new Color((data[o] | data[o + 1] << 8) / 65535f, 0f, 0f, 1f); break;
					case TextureFormat.RGB24: pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
					case TextureFormat.ARGB32: pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
					default: pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
				}
			}
		}

		/// <summary>
		/// Only the top level is written here. In Unity, a texture made with a mip chain also
		/// returns its mip levels in this data.
		/// </summary>
		public byte[] GetRawTextureData()
		{
			int bpp = BytesPerPixel;
			byte[] data = new byte[pixels.Length * bpp];
			for (int i = 0, o = 0; i < pixels.Length; i++, o += bpp)
			{
				Color32 c = pixels[i];
				switch (format)
				{
					case TextureFormat.R16: { int v = Mathf.RoundToInt(Mathf.Clamp01(pixels[i].r) * 65535f); data[o] = (byte)v; data[o + 1] = (byte)(v >> 8); break; }
					case TextureFormat.RGB24: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; break;
					case TextureFormat.ARGB32: data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; break;
					default: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; break;
				}
			}
			return data;
		}

		// A real PNG (8-bit RGBA, rows top first as PNG stores them).
		public byte[] EncodeToPNG()
		{
			// Every format is written as RGBA here, whereas Unity leaves the alpha channel out for
			// RGB24 textures.
			byte[] raw = new byte[height * (width * 4 + 1)];
			int p = 0;
			for (int y = height - 1; y >= 0; y--)
			{
				raw[p++] = 0;
				for (int x = 0; x < width; x++)
				{
					Color32 c = pixels[y * width + x];
					raw[p++] = c.r; raw[p++] = c.g; raw[p++] = c.b; raw[p++] = c.a;
				}
			}
			MemoryStream png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			byte[] header = new byte[13];
			WriteBigEndian(header, 0, (uint)width);
			WriteBigEndian(header, 4, (uint)height);
			header[8] = 8; header[9] = 6;
			WriteChunk(png, "IHDR", header);
			MemoryStream z = new MemoryStream();
			using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
			WriteChunk(png, "IDAT", z.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static int NextPowerOfTwo(int v) { int p = 1; while (p < v) p <<= 1; return p; }
		static void WriteBigEndian(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
		static void WriteChunk(Stream s, string type, byte[] data)
		{
			byte[] len = new byte[4];
			WriteBigEndian(len, 0, (uint)data.Length);
			s.Write(len, 0, 4);
			byte[] body = new byte[4 + data.Length];
			for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
			Array.Copy(data, 0, body, 4, data.Length);
			s.Write(body, 0, body.Length);
			uint crc = 0xffffffff;
			foreach (byte b in body)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
			}
			byte[] c = new byte[4];
			WriteBigEndian(c, 0, ~crc);
			s.Write(c, 0, 4);
		}

		// Packs the textures into rows (tallest first), resizes this texture to hold them and
		// returns each one's rectangle in UV space.
		public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
		{
			int[] order = new int[textures.Length];
			for (int i = 0; i < order.Length; i++) order[i] = i;
			Array.Sort(order, (a, b) => textures[b].height.CompareTo(textures[a].height));
			int[] px = new int[textures.Length], py = new int[textures.Length];
			int x = 0, y = 0, rowHeight = 0, atlasWidth = 0;
			foreach (int i in order)
			{
				Texture2D t = textures[i];
				if (x > 0 && x + t.width > maximumAtlasSize) { x = 0; y += rowHeight + padding; rowHeight = 0; }
				px[i] = x; py[i] = y;
				x += t.width + padding;
				atlasWidth = Math.Max(atlasWidth, x - padding);
				rowHeight = Math.Max(rowHeight, t.height);
			}
			int atlasHeight = NextPowerOfTwo(Math.Max(1, y + rowHeight));
			atlasWidth = NextPowerOfTwo(Math.Max(1, atlasWidth));
			// Unity scales the textures down when they do not fit maximumAtlasSize. This stub
			// keeps their size and crops whatever falls outside the clamped atlas.
			Resize(Math.Min(atlasWidth, maximumAtlasSize), Math.Min(atlasHeight, maximumAtlasSize));
			Rect[] rects = new Rect[textures.Length];
			for (int i = 0; i < textures.Length; i++)
			{
				Texture2D t = textures[i];
				for (int j = 0; j < t.height && py[i] + j < height; j++)
					for (int k = 0; k < t.width && px[i] + k < width; k++) pixels[(py[i] + j) * width + px[i] + k] = t.pixels[j * t.width + k];
				rects[i] = new Rect((float)px[i] / width, (float)py[i] / height, (float)t.width / width, (float)t.height / height);
			}
			return rects;
		}
	}

	public class RenderTexture : Texture
	{
		public static RenderTexture active { get; set; }
		public int antiAliasing { get; set; } = 1;

		/// <summary>
		/// The depth and format arguments are ignored, unlike Unity.
		/// </summary>
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
		{
			base.width = width;
			base.height = height;
		}

		/// <summary>
		/// Release and DiscardContents do nothing here, while Unity frees or discards the texture's
		/// GPU contents.
		/// </summary>
		public void Release() { }
		public void DiscardContents() { }
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }

		/// <summary>
		/// The pivot is dropped, unlike Unity, which keeps it on the sprite.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
	}
}
