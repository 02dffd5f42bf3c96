using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MegabonkLevels
{
    /// <summary>
    /// The terminal's persisted content: command history and the scrollback
    /// buffer.
    /// </summary>
    public readonly record struct ConsoleLogSnapshot(IReadOnlyList<string> History, IReadOnlyList<string> Scrollback);

    /// <summary>
    /// Console persistence as an append-only event log: one JSON object per
    /// line (JSONL), each either a command input ({"k":"in","v":...}), an
    /// output scrollback line ({"k":"out","v":...}), or a ctrl+L-style clear
    /// ({"k":"clear"}). Appending never rewrites what another writer
    /// recorded.
    ///
    /// Replay derives the two buffers: an input event feeds command history
    /// and nothing else, while output and clear events drive the scrollback.
    /// The log file is bounded by compaction, which rewrites just the derived
    /// pair.
    ///
    /// Missing or unreadable file = empty log. No game dependency.
    /// </summary>
    public sealed class ConsoleLogStore
    {
        private const string InputKind = "in";
        private const string OutputKind = "out";
        private const string ClearKind = "clear";

        private readonly string _path;

        public ConsoleLogStore(string path)
        {
            _path = path;
        }

        /// <summary>A command input: command history, no scrollback line.</summary>
        public void AppendInput(string line)
        {
            Append(InputKind, line);
        }

        /// <summary>An output scrollback line.</summary>
        public void AppendOutput(string line)
        {
            Append(OutputKind, line);
        }

        /// <summary>A ctrl+L screen clear - resets the scrollback on replay.</summary>
        public void AppendClear()
        {
            Append(ClearKind, null);
        }

        public ConsoleLogSnapshot Load(int maxHistory, int maxScrollback)
        {
            List<string> history = new List<string>();
            List<string> output = new List<string>();
            foreach (string raw in ReadLines())
            {
                // Lines that fail to parse are skipped, so one corrupt line never discards the
                // rest of the log.
                if (!TryParse(raw, out string kind, out string text))
                {
                    continue;
                }
                if (kind == InputKind)
                {
                    history.Add(text);
                }
                else if (kind == OutputKind)
                {
                    output.Add(text);
                }
                else
                {
                    // Clear empties only the scrollback; command history built from input events
                    // survives it.
                    output.Clear();
                }
            }
            // The caps are applied after replay, so a clear late in the log still removes older
            // output before trimming.
            return new ConsoleLogSnapshot(Tail(history, maxHistory), Tail(output, maxScrollback));
        }

        /// <summary>
        /// Rewrite the log as just its currently-retained derived pair,
        /// capping the file. Temp file + move keeps the read side from ever
        /// seeing a half-written log; it does NOT protect against a concurrent
        /// append landing between this load and the rewrite (the derived
        /// snapshot would omit it). Failures are ignored.
        /// </summary>
        public void Compact(int maxHistory, int maxScrollback)
        {
            // No file means nothing to compact, so no empty file is created.
            if (!File.Exists(_path))
            {
                return;
            }
            ConsoleLogSnapshot snapshot = Load(maxHistory, maxScrollback);
            List<string> lines = new List<string>();
            foreach (string line in snapshot.History)
            {
                lines.Add(Serialize(InputKind, line));
            }
            foreach (string line in snapshot.Scrollback)
            {
                lines.Add(Serialize(OutputKind, line));
            }
            try
            {
                string temp = _path + ".tmp";
                File.WriteAllLines(temp, lines);
                // The overwrite flag replaces the old log in a single move, so readers see either
                // the old or the new file.
                File.Move(temp, _path, true);
            }
            catch (Exception)
            {
            }
        }

        private void Append(string kind, string value)
        {
            try
            {
                string directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Appending a whole line at a time leaves earlier events untouched; any failure
                // loses only this event.
                File.AppendAllText(_path, Serialize(kind, value) + "\n");
            }
            catch (Exception)
            {
            }
        }

        private string[] ReadLines()
        {
            try
            {
                return File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        private static string Serialize(string kind, string value)
        {
            Dictionary<string, string> payload = new Dictionary<string, string> { ["k"] = kind };
            if (value != null)
            {
                payload["v"] = value;
            }
            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// Type-strict: only well-formed events are consumed ("in"/"out"
        /// carrying a string "v", or a "clear"). A future-format or corrupt
        /// line is skipped rather than folded into the buffers.
        /// </summary>
        private static bool TryParse(string line, out string kind, out string value)
        {
            kind = null;
            value = null;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }
            try
            {
                using JsonDocument document = JsonDocument.Parse(line);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("k", out JsonElement kindElement)
                    || kindElement.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                kind = kindElement.GetString();
                if (kind == ClearKind)
                {
                    return true;
                }
                if (kind != InputKind && kind != OutputKind)
                {
                    return false;
                }
                // A missing or non-string "v" rejects the line, so in and out events never replay
                // as null text.
                return root.TryGetProperty("v", out JsonElement valueElement)
                    && valueElement.ValueKind == JsonValueKind.String
                    && (value = valueElement.GetString()) != null;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static List<string> Tail(List<string> entries, int max)
        {
            int keep = Math.Max(0, max);
            // Keeping zero or fewer returns an empty range; a list under the cap is returned as is
            // rather than copied.
            return entries.Count > keep ? entries.GetRange(entries.Count - keep, keep) : entries;
        }
    }
}
