// Stand-in for the UnityEngine engine's rendering and immediate-mode GUI (no renderer here): each type
// keeps what it is given, so that a run can read back the line points, mesh vertices, colours and
// labels that the mod drew.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft }

    public class Shader : Object
    {
        // Every built-in shader is there in the engine.
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>
        /// Here every name gets a shader, where Unity's Find gives null for one it cannot find; ids
        /// come from the string's hash, so two names may share one, unlike Unity, which gives each
        /// name its own.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode() | 1;
    }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply() { }
    }

    public class Material : Object
    {
        public Shader shader { get; }
        public Texture2D mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        /// <summary>
        /// Here only _Color counts as present, whatever the shader, where Unity answers from the
        /// shader's own properties.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color";
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color c) { colors[id] = c; }
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default(Color);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public int[] triangles { get; private set; } = new int[0];
        public void MarkDynamic() { }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }
        public void RecalculateBounds() { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public MaterialPropertyBlock PropertyBlock { get; private set; }
        public void SetPropertyBlock(MaterialPropertyBlock b) { PropertyBlock = b; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, value);
        }
        public void SetPosition(int i, Vector3 p) { points[i] = p; }
        public Vector3 GetPosition(int i) => points[i];
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
            fontStyle = other.fontStyle; alignment = other.alignment; normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        // The text of every box and label drawn in this frame's OnGUI.
        public static readonly List<string> Drawn = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Here Box and Label only record the text: the rectangle and style are ignored and nothing
        /// is drawn on screen.
        /// </summary>
        public static void Box(Rect r, string text) { Drawn.Add(text); }
        public static void Label(Rect r, string text, GUIStyle style) { Drawn.Add(text); }
    }
}
