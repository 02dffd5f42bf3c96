// Stand-in for UnityEngine's Shader and Material: shaders are named and declare properties (the
// engine's and the game's shaders are known by name; Shader.Find also sees shaders created since);
// materials keep their shader, keywords, render queue and every property set on them by name.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        // Name -> declared properties ("name:Type"), and the default render queue.
        private static readonly Dictionary<string, (string[] Properties, int Queue)> Known = new Dictionary<string, (string[], int)>
        {
            ["Standard"] = (new[] { "_Color:Color", "_MainTex:Texture", "_Cutoff:Range", "_Glossiness:Range", "_Metallic:Range", "_BumpMap:Texture", "_EmissionColor:Color", "_EmissionMap:Texture" }, 2000),
            ["Standard (Specular setup)"] = (new[] { "_Color:Color", "_MainTex:Texture", "_Cutoff:Range", "_Glossiness:Range", "_SpecColor:Color", "_BumpMap:Texture", "_EmissionColor:Color", "_EmissionMap:Texture" }, 2000),
            ["Legacy Shaders/Diffuse"] = (new[] { "_Color:Color", "_MainTex:Texture" }, 2000),
            ["Legacy Shaders/VertexLit"] = (new[] { "_Color:Color", "_SpecColor:Color", "_Emission:Color", "_Shininess:Range", "_MainTex:Texture" }, 2000),
            ["Unlit/Texture"] = (new[] { "_MainTex:Texture" }, 2000),
            ["Unlit/Color"] = (new[] { "_Color:Color" }, 2000),
            ["UnlitVertexColor"] = (new[] { "_Color:Color", "_MainTex:Texture" }, 2000),
            ["Sprites/Default"] = (new[] { "_MainTex:Texture", "_Color:Color", "PixelSnap:Float", "_RendererColor:Color", "_Flip:Vector", "_AlphaTex:Texture", "_EnableExternalAlpha:Float" }, 3000),
            ["UI/Default"] = (new[] { "_MainTex:Texture", "_Color:Color", "_StencilComp:Float", "_Stencil:Float", "_StencilOp:Float", "_StencilWriteMask:Float", "_StencilReadMask:Float", "_ColorMask:Float", "_UseUIAlphaClip:Float" }, 3000),
            ["Hidden/Internal-Colored"] = (new[] { "_Color:Color", "_SrcBlend:Int", "_DstBlend:Int", "_ZWrite:Int", "_ZTest:Int", "_Cull:Int", "_ZBias:Float" }, 2000),
            ["TextMeshPro/Distance Field"] = (new[] { "_FaceColor:Color", "_FaceDilate:Range", "_OutlineColor:Color", "_OutlineWidth:Range", "_OutlineSoftness:Range", "_UnderlayColor:Color", "_UnderlayOffsetX:Range", "_UnderlayOffsetY:Range", "_UnderlayDilate:Range", "_UnderlaySoftness:Range", "_MainTex:Texture", "_GradientScale:Float", "_Sharpness:Range" }, 3000),
            ["MK/Toon/Built-in/Standard/Simple"] = (new[] { "_AlbedoColor:Color", "_AlbedoMap:Texture", "_NormalMap:Texture", "_EmissionColor:Color", "_EmissionMap:Texture", "_Smoothness:Range" }, 2000),
            ["MK/Toon/Built-in/Standard/Simple + Outline"] = (new[] { "_AlbedoColor:Color", "_AlbedoMap:Texture", "_NormalMap:Texture", "_EmissionColor:Color", "_EmissionMap:Texture", "_Smoothness:Range", "_OutlineColor:Color", "_OutlineSize:Range" }, 2000),
            ["MK/Toon/Built-in/Standard/Physically Based + Outline"] = (new[] { "_AlbedoColor:Color", "_AlbedoMap:Texture", "_NormalMap:Texture", "_EmissionColor:Color", "_EmissionMap:Texture", "_Metallic:Range", "_Smoothness:Range", "_OutlineColor:Color", "_OutlineSize:Range" }, 2000),
            ["MK/Toon/Built-in/Particles/Simple"] = (new[] { "_AlbedoColor:Color", "_AlbedoMap:Texture" }, 3000),
            ["Toon/Lit Tri Planar Normal"] = (new[] { "_Color:Color", "_MainTex:Texture", "_Normal:Texture", "_Scale:Float" }, 2000),
            ["Toon/Lit Tri Planar Noise Blend"] = (new[] { "_Color:Color", "_MainTex:Texture", "_SecondTex:Texture", "_Noise:Texture", "_Scale:Float" }, 2000),
        };

        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        internal string[] m_properties = Array.Empty<string>();
        internal int m_queue = 2000;

        public Shader() : base() { }

        public Shader(IntPtr ptr) : base(ptr) { }

        // A shader by name: an engine or game shader, or one made since (a bundle's); null if none.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (Loaded.TryGetValue(name, out var shader) && shader != null) return shader;
            foreach (var o in Live)
                if (o is Shader s && s.IsAlive && s.name == name) return Loaded[name] = s;
            if (!Known.TryGetValue(name, out var known)) return null;
            return Loaded[name] = new Shader { name = name, m_properties = known.Properties, m_queue = known.Queue };
        }

        private Shader Me => (Shader)Self;

        internal int Queue => Me.m_queue;

        public int GetPropertyCount() => Me.m_properties.Length;

        public string GetPropertyName(int propertyIndex) => Me.m_properties[propertyIndex].Split(':')[0];

        public ShaderPropertyType GetPropertyType(int propertyIndex)
            => Enum.Parse<ShaderPropertyType>(Me.m_properties[propertyIndex].Split(':')[1]);

        internal bool Declares(string propertyName) => Me.m_properties.Any(p => p.Split(':')[0] == propertyName);
    }

    public class Material : Object
    {
        internal Shader m_shader;
        internal int m_queue = -1;
        internal HashSet<string> m_keywords = new HashSet<string>();
        internal Dictionary<string, float> m_floats = new Dictionary<string, float>();
        internal Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        internal Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        internal Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        internal Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
        // The renderer that made this material as its own copy (Renderer.material).
        internal Renderer m_instanceOwner;

        public Material() : base() { }

        public Material(IntPtr ptr) : base(ptr) { }

        public Material(Shader shader) : base()
        {
            m_shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        // A copy of another material: its shader, keywords, queue and properties.
        public Material(Material source) : base()
        {
            source = (Material)source.Self;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        private Material Me => (Material)Self;

        public Shader shader
        {
            get { return Me.m_shader; }
            set { Me.m_shader = value; }
        }

        // -1 means the shader's own queue.
        public int renderQueue
        {
            get { var me = Me; return me.m_queue >= 0 ? me.m_queue : me.m_shader != null ? me.m_shader.Queue : 2000; }
            set { Me.m_queue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public string[] shaderKeywords
        {
            get { return Me.m_keywords.ToArray(); }
            set { Me.m_keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        }

        public void EnableKeyword(string keyword) => Me.m_keywords.Add(keyword);

        public void DisableKeyword(string keyword) => Me.m_keywords.Remove(keyword);

        // Whether the material's shader declares the property.
        public bool HasProperty(string name) => Me.m_shader != null && Me.m_shader.Declares(name);

        public void SetFloat(string name, float value) => Me.m_floats[name] = value;

        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetColor(string name, Color value) => Me.m_colors[name] = value;

        // Unset colours read as the shader's default: black for emission/outline/underlay
        // colours, white otherwise.
        public Color GetColor(string name)
        {
            if (Me.m_colors.TryGetValue(name, out var c)) return c;
            // This fallback looks only at the name and never at the shader. Unity returns the
            // default that the material's shader declares for the property, and this stub keeps no
            // declared defaults, so an unset colour whose shader default differs from this rule
            // reads differently here.
            bool dark = name.Contains("Emission") || name.Contains("Outline") || name.Contains("Underlay");
            return dark ? Color.black : Color.white;
        }

        public void SetTexture(string name, Texture value) => Me.m_textures[name] = value;

        public Texture GetTexture(string name) => Me.m_textures.TryGetValue(name, out var t) && t != null ? t : null;

        public void SetTextureScale(string name, Vector2 value) => Me.m_scales[name] = value;

        public Vector2 GetTextureScale(string name) => Me.m_scales.TryGetValue(name, out var v) ? v : Vector2.one;

        public void SetTextureOffset(string name, Vector2 value) => Me.m_offsets[name] = value;

        public Vector2 GetTextureOffset(string name) => Me.m_offsets.TryGetValue(name, out var v) ? v : Vector2.zero;

        internal void CopyPropertiesFromMaterial(Material mat)
        {
            var me = Me;
            var src = (Material)mat.Self;
            me.m_shader = src.m_shader;
            me.m_queue = src.m_queue;
            me.m_keywords = new HashSet<string>(src.m_keywords);
            me.m_floats = new Dictionary<string, float>(src.m_floats);
            me.m_colors = new Dictionary<string, Color>(src.m_colors);
            me.m_textures = new Dictionary<string, Texture>(src.m_textures);
            me.m_scales = new Dictionary<string, Vector2>(src.m_scales);
            me.m_offsets = new Dictionary<string, Vector2>(src.m_offsets);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5,
    }

    public enum CompareFunction
    {
        Always = 8,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
