// Stand-in for TextMeshPro (namespace TMPro): TextMeshProUGUI/TMP_Text keep their text and style;
// preferred sizes come from the character count and font size (0.55 x fontSize per character of
// the longest line, 1.2 x fontSize per line). Font assets are named assets with a material.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft = 257,
    Left = 513,
    Center = 514,
    BaselineLeft = 2049,
    MidlineLeft = 4097,
}

public enum TextOverflowModes
{
    Overflow = 0,
    Ellipsis = 1,
}

public class TMP_FontAsset : UnityEngine.Object
{
    private static TMP_FontAsset s_default;

    internal Material m_material;

    public TMP_FontAsset() : base()
    {
        m_material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Font Material" };
    }

    public TMP_FontAsset(IntPtr ptr) : base(ptr) { }

    // TextMeshPro's own default font, made on first use.
    internal static TMP_FontAsset Default
    {
        get
        {
            if (s_default == null) s_default = new TMP_FontAsset { name = "LiberationSans SDF" };
            return s_default;
        }
    }
}

public class TMP_Text : Graphic
{
    public const float CharacterWidth = 0.55f;
    public const float LineHeight = 1.2f;

    internal string m_text = "";
    internal TMP_FontAsset m_fontAsset;
    internal Material m_fontMaterial;
    internal float m_fontSize = 36f;
    internal TextAlignmentOptions m_alignment = TextAlignmentOptions.TopLeft;
    internal bool m_enableWordWrapping = true;
    internal TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
    internal bool m_richText = true;
    internal bool m_parseCtrlCharacters = true;

    public TMP_Text() : base() { }

    public TMP_Text(IntPtr ptr) : base(ptr) { }

    private TMP_Text MeText => (TMP_Text)Self;

    public string text
    {
        get { return MeText.m_text; }
        set { MeText.m_text = value ?? ""; }
    }

    // A text without a font of its own uses TextMeshPro's default font.
    public TMP_FontAsset font
    {
        get
        {
            var me = MeText;
            if (me.m_fontAsset == null) me.m_fontAsset = TMP_FontAsset.Default;
            return me.m_fontAsset;
        }
        set
        {
            var me = MeText;
            if (me.m_fontAsset == value) return;
            me.m_fontAsset = value;
            me.m_fontMaterial = null;
        }
    }

    // Reading it gives this text its own copy of the font's material, as TextMeshPro does.
    public Material fontMaterial
    {
        get
        {
            var me = MeText;
            if (me.m_fontMaterial == null)
            {
                var shared = me.font.m_material;
                me.m_fontMaterial = new Material(shared) { name = shared.name + " (Instance)" };
            }
            return me.m_fontMaterial;
        }
    }

    public float fontSize
    {
        get { return MeText.m_fontSize; }
        set { MeText.m_fontSize = value; }
    }

    public TextAlignmentOptions alignment
    {
        get { return MeText.m_alignment; }
        set { MeText.m_alignment = value; }
    }

    public bool enableWordWrapping
    {
        get { return MeText.m_enableWordWrapping; }
        set { MeText.m_enableWordWrapping = value; }
    }

    public TextOverflowModes overflowMode
    {
        get { return MeText.m_overflowMode; }
        set { MeText.m_overflowMode = value; }
    }

    public bool richText
    {
        get { return MeText.m_richText; }
        set { MeText.m_richText = value; }
    }

    // Whether a written "\n" in the text breaks the line.
    public bool parseCtrlCharacters
    {
        get { return MeText.m_parseCtrlCharacters; }
        set { MeText.m_parseCtrlCharacters = value; }
    }

    public float preferredWidth => Measure(text).x;

    public Vector2 GetPreferredValues(string text) => Measure(text);

    // The layout is computed on demand, so there is no mesh to bring up to date.
    public void ForceMeshUpdate() { }

    // Size of the text as lines of monospaced cells (unwrapped, as the preferred size is).
    internal Vector2 Measure(string source)
    {
        var me = MeText;
        string visible = source ?? "";
        if (me.m_richText) visible = Tag.Replace(visible, "");
        if (me.m_parseCtrlCharacters) visible = visible.Replace("\\n", "\n");
        if (visible.Length == 0) return Vector2.zero;
        string[] lines = visible.Split('\n');
        int longest = lines.Max(line => line.TrimEnd('\r').Length);
        return new Vector2(longest * CharacterWidth * me.m_fontSize, lines.Length * LineHeight * me.m_fontSize);
    }

    private static readonly Regex Tag = new Regex("<[^<>]*>", RegexOptions.Compiled);
}

public class TextMeshProUGUI : TMP_Text
{
    public TextMeshProUGUI() : base() { }

    public TextMeshProUGUI(IntPtr ptr) : base(ptr) { }
}
