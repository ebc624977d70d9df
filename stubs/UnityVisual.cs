/*
 * Stand-in for Unity's rendering and immediate-mode GUI: textures hold real pixels (ImageConversion
 * decodes 8-bit PNG files), sprites and renderers hold their settings, and Camera.Render draws
 * nothing. GUI calls lay nothing out on screen; GUI.Button reports a click when the current event
 * is a mouse-up inside its rect, as the engine does. Event.current is set by StandInLoop.Gui.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public bool isReadable { get; private set; } = true;
        private static Texture2D white;
        public static Texture2D whiteTexture => white ??= Filled(new Color32(255, 255, 255, 255));

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, so every texture stores 32-bit colours,
        /// unlike Unity, which keeps the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        private static Texture2D Filled(Color32 colour)
        {
            var texture = new Texture2D(1, 1);
            texture.pixels[0] = colour;
            return texture;
        }
        public void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public Color32[] GetPixels32() => isReadable ? (Color32[])pixels.Clone() : throw new InvalidOperationException($"Texture '{name}' is not readable.");
        public Color[] GetPixels() => Array.ConvertAll(GetPixels32(), p => (Color)p);
        /// <summary>
        /// Unity wraps or clamps out-of-range coordinates by the wrap mode; here they index the
        /// array directly, so an x past the width reads into the next row or throws.
        /// </summary>
        public Color GetPixel(int x, int y) => GetPixels32()[y * width + x];
        public void SetPixels32(Color32[] colours) { if (!isReadable) throw new InvalidOperationException("Texture is not readable."); Array.Copy(colours, pixels, pixels.Length); }
        public void SetPixels(Color[] colours) => SetPixels32(Array.ConvertAll(colours, c => (Color32)c));
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { this.width = width; this.height = height; }
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public static class ImageConversion
    {
        /// <summary>Decodes an 8-bit greyscale, RGB, grey-alpha or RGBA PNG into the texture, bottom row first.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored and JPG data returns false, whereas Unity also decodes
            // JPG and can leave the texture unreadable.
            try
            {
                var reader = new BinaryReader(new MemoryStream(data));
                if (reader.ReadUInt64() != 0x0A1A0A0D474E5089UL) return false;
                int width = 0, height = 0, channels = 0;
                var compressed = new MemoryStream();
                while (true)
                {
                    int length = BigEndian(reader.ReadBytes(4));
                    string type = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                    byte[] chunk = reader.ReadBytes(length);
                    reader.ReadBytes(4);
                    if (type == "IHDR")
                    {
                        width = BigEndian(chunk[..4]);
                        height = BigEndian(chunk[4..8]);
                        channels = chunk[9] switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
                        if (chunk[8] != 8 || channels == 0 || chunk[12] != 0) return false;
                    }
                    else if (type == "IDAT") compressed.Write(chunk);
                    else if (type == "IEND") break;
                }
                compressed.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(compressed, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = width * channels;
                var previous = new byte[stride];
                var result = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    int offset = y * (stride + 1);
                    byte filter = bytes[offset];
                    var row = new byte[stride];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? row[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                        int predictor = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                        row[i] = (byte)(bytes[offset + 1 + i] + predictor);
                    }
                    for (int x = 0; x < width; x++)
                    {
                        int p = x * channels;
                        Color32 pixel = channels switch
                        {
                            1 => new Color32(row[p], row[p], row[p], 255),
                            2 => new Color32(row[p], row[p], row[p], row[p + 1]),
                            3 => new Color32(row[p], row[p + 1], row[p + 2], 255),
                            _ => new Color32(row[p], row[p + 1], row[p + 2], row[p + 3])
                        };
                        result[(height - 1 - y) * width + x] = pixel;
                    }
                    previous = row;
                }
                texture.Resize(width, height);
                texture.SetPixels32(result);
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is IndexOutOfRangeException || exception is ArgumentException)
            {
                return false;
            }
        }

        private static int BigEndian(byte[] b) => (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public bool packed => false;
        /// <summary>
        /// Unity offsets sprite bounds by the pivot; here they are always centred on zero.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public int sortingLayerID, sortingOrder;
        public string sortingLayerName = "Default";
        /// <summary>
        /// Unity gives the bounds of what is drawn; here they are a box from the object's position
        /// and lossy scale.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public bool orthographic, useOcclusionCulling = true;
        public float orthographicSize = 5f, nearClipPlane = .3f, farClipPlane = 1000f, aspect = 1f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public int Rendered { get; private set; }
        /// <summary>Nothing is drawn; the count lets a host see that a capture was taken.</summary>
        public void Render() => Rendered++;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable values, unlike Unity, where they read the actual screen.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279 }

    public sealed class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition = new Vector2(-1, -1), delta;
        public int button;
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIContent
    {
        public string text;
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIStyle
    {
        public int fontSize = 13;
        public bool wordWrap, richText;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; fontStyle = other.fontStyle; alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public static GUIStyle none => new GUIStyle();
        /// <summary>Text is measured as half an em per character on one line.</summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * fontSize * 0.5f, fontSize * 1.25f);
        public float CalcHeight(GUIContent content, float width)
        {
            float lineWidth = CalcSize(content).x;
            int lines = wordWrap && width > 0 ? Mathf.Max(1, Mathf.CeilToInt(lineWidth / width)) : 1;
            return lines * fontSize * 1.25f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle();
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        private static Vector2 groupOffset;

        private static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            if (!enabled || e == null || e.type != EventType.MouseUp || !rect.Contains(e.mousePosition - groupOffset)) return false;
            e.Use();
            return true;
        }
        public static bool Button(Rect rect, GUIContent content, GUIStyle style) => Clicked(rect);
        public static bool Button(Rect rect, string text) => Clicked(rect);
        public static void Label(Rect rect, string text) { }
        public static void Label(Rect rect, string text, GUIStyle style) { }
        public static void Label(Rect rect, GUIContent content, GUIStyle style) { }
        public static void Box(Rect rect, string text) { }
        public static void Box(Rect rect, string text, GUIStyle style) { }
        public static void DrawTexture(Rect rect, Texture texture) { }
        public static void DrawTexture(Rect rect, Texture texture, ScaleMode mode) { }
        public static void DrawTextureWithTexCoords(Rect rect, Texture texture, Rect texCoords) { }
        /// <summary>
        /// This only clamps the value; unlike Unity, no input moves it and no bar is drawn.
        /// </summary>
        public static float HorizontalScrollbar(Rect rect, float value, float size, float leftValue, float rightValue) => Mathf.Clamp(value, leftValue, Mathf.Max(leftValue, rightValue - size));
        public static void BeginGroup(Rect rect) => groupOffset += rect.position;
        /// <summary>
        /// Unity restores the enclosing group's offset and clips to each group; here EndGroup
        /// clears the offset, so after an inner group ends, an outer group's offset is lost.
        /// </summary>
        public static void EndGroup() => groupOffset = Vector2.zero;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private System.Action listeners;
        public void AddListener(System.Action call) => listeners += call;
        public void RemoveListener(System.Action call) => listeners -= call;
        public void RemoveAllListeners() => listeners = null;
        public void Invoke() => listeners?.Invoke();
    }
    public class UnityEvent<T>
    {
        private System.Action<T> listeners;
        public void AddListener(System.Action<T> call) => listeners += call;
        public void RemoveListener(System.Action<T> call) => listeners -= call;
        public void Invoke(T value) => listeners?.Invoke(value);
    }
}

// Unity's UI package: the mod's files import its namespace but use none of its types.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }
}
