using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ImageRecompiler;

/// <summary>
/// The game's graphics settings, and the key=value files the launcher keeps them and its own
/// preferences in. Each file is UTF-8 text with one Key=Value a line; booleans are 1 or 0.
/// </summary>
internal sealed class GameSettings {
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    public int Scale { get; set; } = 1;
    public int Fsr { get; set; }
    public bool Fxaa { get; set; }
    public bool Vsync { get; set; }
    public bool Monitor { get; set; }

    /// <summary>
    /// A missing file gives the defaults. So does a value that is missing, not a number or out of
    /// range, one setting at a time, because MainForm uses Scale and Fsr as list indexes.
    /// </summary>
    public static GameSettings Load(string file) {
        var values = Read(file);
        int Number(string key, int minimum, int maximum, int fallback) =>
            values.TryGetValue(key, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                && value >= minimum && value <= maximum ? value : fallback;
        return new GameSettings {
            Scale = Number("Scale", 1, 3, 1), Fsr = Number("Fsr", 0, 3, 0),
            Fxaa = Number("Fxaa", 0, 1, 0) == 1, Vsync = Number("Vsync", 0, 1, 0) == 1, Monitor = Number("Monitor", 0, 1, 0) == 1
        };
    }

    /// <summary>
    /// Writes the five values and keeps every other line, such as LastExecutable.
    /// </summary>
    public void Save(string file) => Write(file, new Dictionary<string, string> {
        ["Scale"] = Scale.ToString(CultureInfo.InvariantCulture), ["Fsr"] = Fsr.ToString(CultureInfo.InvariantCulture),
        ["Fxaa"] = Fxaa ? "1" : "0", ["Vsync"] = Vsync ? "1" : "0", ["Monitor"] = Monitor ? "1" : "0"
    });

    public static string? ReadPreference(string file, string key) => Read(file).TryGetValue(key, out var value) ? value : null;

    public static void WritePreference(string file, string key, string value) => Write(file, new Dictionary<string, string> { [key] = value });

    private static Dictionary<string, string> Read(string file) {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(file)) return values;
        foreach (var line in File.ReadAllLines(file, Utf8)) {
            var key = Key(line);
            if (key.Length > 0) values[key] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
        return values;
    }

    /// <summary>
    /// The text before the first '=', trimmed; "" for a line without one or with nothing before it.
    /// </summary>
    private static string Key(string line) {
        int separator = line.IndexOf('=');
        return separator > 0 ? line.Substring(0, separator).Trim() : "";
    }

    /// <summary>
    /// Each given key replaces every line that holds it, so a repeated key keeps no old value for
    /// Read; a key the file lacks is appended. The folder is created when it is missing.
    /// </summary>
    private static void Write(string file, Dictionary<string, string> changes) {
        var lines = File.Exists(file) ? File.ReadAllLines(file, Utf8).ToList() : new List<string>();
        var values = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
        var pending = new HashSet<string>(values.Keys, StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < lines.Count; index++) {
            var key = Key(lines[index]);
            if (!values.TryGetValue(key, out var value)) continue;
            lines[index] = key + "=" + value;
            pending.Remove(key);
        }
        lines.AddRange(pending.Select(key => key + "=" + values[key]));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllLines(file, lines, Utf8);
    }
}
