/*
 * Turns an object graph into a JSON tree by reflection. The public Describe clamps depth and
 * limits, then hands a single Walk to the recursive private Describe, which shares a node count,
 * nesting level and current path across all calls. Primitives become JSON values and sequences
 * become arrays. Other objects become objects keyed by member, each member read through
 * DescribeMember so that a throwing getter turns into an error string instead of ending the dump.
 */
using System.Reflection;
using System.Text.Json.Nodes;
namespace MegabonkLevels;
public static class AssetDump
{
    public const int MaxDepth = 6;
    public const int DefaultMaxItems = 64;
    public const int DefaultMaxNodes = 20000;
    private const int MaxLevel = 24;
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public;
    public static JsonNode Describe(object value, int depth, int maxItems = DefaultMaxItems, int maxNodes = DefaultMaxNodes)
    {
        // Depth is capped at MaxDepth and the limits are raised to at least 1, so Describe(x, 10,
        // 0) runs with depth 6, one item per sequence and a MaxNodes of 20000.
        return Describe(value, Math.Min(depth, MaxDepth), new Walk(Math.Max(1, maxItems), Math.Max(1, maxNodes)));
    }
    private sealed class Walk
    {
        public Walk(int maxItems, int maxNodes) { MaxItems = maxItems; MaxNodes = maxNodes; }
        public int MaxItems { get; }
        public int MaxNodes { get; }
        public int Nodes { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// Path holds only the chain from the root to the current object. An object shared by two
        /// branches is described twice, while one reachable from itself is marked as a cycle.
        /// </summary>
        public HashSet<object> Path { get; } = new();
    }
    private static JsonNode? Describe(object? value, int depth, Walk walk)
    {
        if (value is null) return null;
        if (IsPrimitive(value, out JsonNode? primitive)) return primitive;
        // Primitives are handled before this check, so leaf values never count toward MaxNodes or
        // get cut off by MaxLevel.
        if (walk.Nodes >= walk.MaxNodes || walk.Level >= MaxLevel)
            return new JsonObject { ["$truncated"] = true };
        walk.Nodes++;
        if (walk.Path.Contains(value))
            return new JsonObject { ["$type"] = value.GetType().Name, ["name"] = ReadName(value), ["$cycle"] = true };
        // Sequences are expanded before the depth test and keep the same depth, so a list reached
        // at depth 0 still lists its items. Strings are caught earlier by IsPrimitive.
        if (value is System.Collections.IEnumerable sequence) return DescribeSequence(sequence, depth, walk);
        if (depth <= 0) return JsonValue.Create(SafeText(value));
        Type type = value.GetType();
        // Inherits looks only at base types. A type deriving from UnityEngine.Object but not
        // ScriptableObject has only its public fields read, plus its name.
        bool fieldsOnly = Inherits(type, "UnityEngine.Object") && !Inherits(type, "UnityEngine.ScriptableObject");
        walk.Path.Add(value);
        walk.Level++;
        JsonObject node = new() { ["$type"] = type.Name };
        if (fieldsOnly) node["name"] = JsonValue.Create(ReadName(value));
        foreach (var member in MembersOf(type, fieldsOnly))
            node[member.Key] = DescribeMember(member, value, depth - 1, walk);
        // Restoring Level and Path here lets sibling members start from the same state this call
        // started from.
        walk.Level--;
        walk.Path.Remove(value);
        if (fieldsOnly) node["$fieldsOnly"] = true;
        return node;
    }
    private static bool Inherits(Type type, string fullName)
    {
        for (Type? current = type.BaseType; current != null; current = current.BaseType)
            if (current.FullName == fullName) return true;
        return false;
    }
    private static JsonNode? DescribeSequence(System.Collections.IEnumerable sequence, int depth, Walk walk)
    {
        walk.Path.Add(sequence);
        walk.Level++;
        JsonArray items = new();
        int count = 0;
        foreach (object? entry in sequence)
        {
            count++;
            if (items.Count < walk.MaxItems) items.Add(Describe(entry, depth, walk));
        }
        walk.Level--;
        walk.Path.Remove(sequence);
        // The whole sequence is still enumerated to count it. For example, 100 entries with
        // MaxItems 64 give an object with count 100, truncated true and the first 64 items.
        return count <= walk.MaxItems
            ? items
            : new JsonObject { ["count"] = count, ["truncated"] = true, ["items"] = items };
    }
    private static JsonNode? DescribeMember(KeyValuePair<string, Func<object, object?>> member, object owner, int depth, Walk walk)
    {
        object? value;
        try { value = member.Value(owner); }
        catch (Exception ex)
        {
            // Reflection wraps a getter's exception in TargetInvocationException, so the inner
            // exception is reported when there is one.
            Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
            return JsonValue.Create($"$error: {inner.GetType().Name}: {inner.Message}");
        }
        return Describe(value, depth, walk);
    }
    private static IEnumerable<KeyValuePair<string, Func<object, object?>>> MembersOf(Type type, bool fieldsOnly)
    {
        foreach (FieldInfo field in type.GetFields(Members))
            yield return new KeyValuePair<string, Func<object, object?>>(field.Name, instance => field.GetValue(instance));
        if (fieldsOnly) yield break;
        foreach (PropertyInfo property in type.GetProperties(Members))
        {
            // Indexers and properties without a getter can't be read without arguments, so they
            // are skipped.
            if (property.GetIndexParameters().Length != 0 || property.GetMethod == null) continue;
            yield return new KeyValuePair<string, Func<object, object?>>(property.Name, instance => property.GetValue(instance));
        }
    }
    private static bool IsPrimitive(object value, out JsonNode? primitive)
    {
        primitive = value switch
        {
            string text => JsonValue.Create(text),
            bool flag => JsonValue.Create(flag),
            Enum enumValue => JsonValue.Create(Convert.ToInt64(enumValue)),
            sbyte or byte or short or ushort or int or uint or long => JsonValue.Create(Convert.ToInt64(value)),
            ulong unsigned => JsonValue.Create(unsigned),
            float floating => JsonValue.Create(floating),
            double or decimal => JsonValue.Create(Convert.ToDouble(value)),
            char character => JsonValue.Create(character.ToString()),
            _ => null,
        };
        return primitive != null || value is string or bool;
    }
    private static string? ReadName(object value)
    {
        try
        {
            // A name property that is not a string falls through to the name field. If neither
            // gives a string, the result is null.
            return value.GetType().GetProperty("name", Members)?.GetValue(value) as string
                   ?? value.GetType().GetField("name", Members)?.GetValue(value) as string;
        }
        catch (Exception ex)
        {
            return $"$error: {ex.GetType().Name}: {ex.Message}";
        }
    }
    private static string SafeText(object value)
    {
        // Reached only when depth has run out. A null ToString gives the type name, and a throwing
        // one gives an error string.
        try { return value.ToString() ?? value.GetType().Name; }
        catch (Exception ex) { return $"$error: {ex.GetType().Name}: {ex.Message}"; }
    }
}
