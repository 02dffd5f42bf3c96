using Assets.Scripts.MapGeneration.ProceduralTiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;

namespace MegabonkLevels;

// Generic reflective querying of Megabonk's runtime: resolve any type the game assembly
// declares and read named members off each object that is alive right now. Members are
// plain public fields and properties only.
public static class ObjectQuery
{
    /// <summary>
    /// This constant is unused; FindReader defaults to the same flags.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;

    // Matches on the simple or the full type name; more than one match is ambiguous.
    public static Type ResolveType(IEnumerable<Type> candidates, string name)
    {
        var matches = candidates.Where(type => type.Name == name || type.FullName == name).ToList();
        return matches.Count switch
        {
            0 => throw new InvalidOperationException($"unknown type '{name}'"),
            1 => matches[0],
            _ => throw new InvalidOperationException(
                $"type name '{name}' is ambiguous; use one of: " + string.Join(", ", matches.Select(type => type.FullName))),
        };
    }

    public static JsonObject Read(Type type, IEnumerable<object> items, IReadOnlyList<string> fields, int depth = 0)
    {
        // "name" is always read first and duplicates are removed. Readers are resolved once,
        // before the loop, so an unknown member throws even when there are no items.
        var readers = fields.Prepend("name").Distinct().Select(name =>
            (Name: name, Read: FindReader(type, name))).ToList();
        var objects = new JsonArray();
        foreach (var item in items)
        {
            var row = new JsonObject();
            foreach (var (name, read) in readers)
            {
                // Every field name becomes a JSON key, and depth limits how far the value is
                // expanded.
                row[name] = AssetDump.Describe(read(item), depth);
            }
            objects.Add(row);
        }

        return new JsonObject { ["type"] = type.Name, ["count"] = objects.Count, ["objects"] = objects };
    }

    public static JsonObject ReadStatics(Type type, IReadOnlyList<string> fields, int depth = 0)
    {
        // Static members are reported as a single object named after the resolved type.
        var singleton = new JsonObject { ["name"] = type.Name };
        // "name" is skipped because the type name already fills it and a static member could not
        // override it.
        foreach (var name in fields.Distinct().Where(name => name != "name"))
        {
            // The static reader is called with a null target.
            singleton[name] = AssetDump.Describe(FindReader(type, name, BindingFlags.Public | BindingFlags.Static)(null), depth);
        }

        return new JsonObject
        {
            ["type"] = type.Name,
            ["count"] = 1,
            ["objects"] = new JsonArray(singleton),
        };
    }

    // Property first, then field; an indexed property (a collection) does not apply to a
    // single object.
    private static Func<object?, object?> FindReader(
        Type type,
        string name,
        BindingFlags members = BindingFlags.Public | BindingFlags.Instance)
    {
        var property = type.GetProperty(name, members);
        // Indexed properties are skipped and fall through to a field of the same name.
        if (property is not null && property.GetIndexParameters().Length == 0)
        {
            return property.GetValue;
        }

        var field = type.GetField(name, members);
        if (field is not null)
        {
            return field.GetValue;
        }

        // The message says "field" even when the missing member was a property.
        throw new InvalidOperationException($"type '{type.Name}' has no public field '{name}'");
    }
}
