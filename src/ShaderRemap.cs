namespace MegabonkLevels;

/// <summary>One property copied from the source material to the target, with the keyword to enable for it.</summary>
public readonly record struct PropertyCopy(string From, string To, PropertyKind Kind, string? Keyword = null);

public sealed class ShaderRemapPlan
{
    public ShaderRemapPlan(string targetShader, IReadOnlyList<PropertyCopy> copies, IReadOnlyList<string> baseKeywords, bool recognized)
    {
        TargetShader = targetShader;
        Copies = copies;
        BaseKeywords = baseKeywords;
        Recognized = recognized;
    }

    public string TargetShader { get; }
    public IReadOnlyList<PropertyCopy> Copies { get; }
    public IReadOnlyList<string> BaseKeywords { get; }
    public bool Recognized { get; }
}

/// <summary>
/// Maps an authoring shader's material properties onto the game's toon shader, with the
/// copies chosen by the authoring shader family.
/// </summary>
public static class ShaderRemap
{
    public const string TargetShader = "MK/Toon/Built-in/Standard/Simple + Outline";

    private static readonly string[] BaseKeywords = ["_MK_LIGHT_CEL", "_MK_WRAPPED_DIFFUSE", "_WRAPPEDLIGHTING_ON", "_MK_RECEIVE_SHADOWS", "_RECEIVESHADOWS_ON", "_MK_ENVIRONMENT_REFLECTIONS_AMBIENT", "_MK_ARTISTIC_ANIMATION_STUTTER"];
    private static readonly string[] GameShaderPrefixes = ["MK/Toon/", "Toon/", "Sprites/", "UI/"];
    private static readonly string[] AuthoringShaderPrefixes = ["Standard", "Legacy Shaders/", "Unlit/", "Universal Render Pipeline/", "HDRP/"];
    private const string AlbedoKeyword = "_MK_ALBEDO_MAP";
    private const string EmissionKeyword = "_MK_EMISSION";

    /// <returns>
    /// Null when the source is a game shader: its own pass must render as authored.
    /// Otherwise the target shader with the copies of the source's family; an empty or
    /// hidden source gets the built-in copies and is marked unrecognized.
    /// </returns>
    public static ShaderRemapPlan? PlanFor(string? authoringShader)
    {
        // An empty or hidden source still gets remapped, using the built-in copies, and is flagged
        // unrecognized.
        if (string.IsNullOrEmpty(authoringShader) || authoringShader!.StartsWith("Hidden/", StringComparison.Ordinal))
        {
            return new ShaderRemapPlan(TargetShader, BuiltInCopies, BaseKeywords, recognized: false);
        }
        // Game shaders are left alone, so imported materials already on them keep their own pass.
        if (StartsWithAny(authoringShader, GameShaderPrefixes))
        {
            return null;
        }

        // Unknown families are remapped anyway with the built-in copies; the flag only records
        // whether the prefix was known.
        var recognized = StartsWithAny(authoringShader, AuthoringShaderPrefixes);
        // Only URP sources read _BaseMap and _BaseColor; every other family uses the built-in
        // names _MainTex and _Color.
        var copies = authoringShader.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal) ? UrpCopies : BuiltInCopies;
        return new ShaderRemapPlan(TargetShader, copies, BaseKeywords, recognized);
    }

    private static bool StartsWithAny(string value, string[] prefixes)
    {
        foreach (var prefix in prefixes)
        {
            if (value.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Both emission entries share the emission keyword, so either a map or a color alone enables
    /// emission.
    /// </summary>
    private static readonly PropertyCopy[] BuiltInCopies =
    [
        new("_MainTex", "_AlbedoMap", PropertyKind.Texture, AlbedoKeyword),
        new("_Color", "_AlbedoColor", PropertyKind.Color),
        new("_BumpMap", "_NormalMap", PropertyKind.Texture),
        new("_EmissionMap", "_EmissionMap", PropertyKind.Texture, EmissionKeyword),
        new("_EmissionColor", "_EmissionColor", PropertyKind.Color, EmissionKeyword),
    ];

    private static readonly PropertyCopy[] UrpCopies =
    [
        new("_BaseMap", "_AlbedoMap", PropertyKind.Texture, AlbedoKeyword),
        new("_BaseColor", "_AlbedoColor", PropertyKind.Color),
        new("_BumpMap", "_NormalMap", PropertyKind.Texture),
        new("_EmissionMap", "_EmissionMap", PropertyKind.Texture, EmissionKeyword),
        new("_EmissionColor", "_EmissionColor", PropertyKind.Color, EmissionKeyword),
    ];
}
