using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LormeVel;

/// <summary>
/// Übersetzungen aus den eingebetteten Tabellen strings.tsv und keys.tsv.
/// Jede Zeile in strings.tsv beginnt mit dem deutschen Text, danach folgen die
/// Übersetzungen in der Reihenfolge von <see cref="Codes"/>. Fehlt eine Übersetzung
/// oder ist die Sprache unbekannt, gilt Englisch.
/// </summary>
internal static class L
{
    internal static readonly string[] Codes = ["system", "de", "en", "fr", "es", "it", "pt", "nl", "pl", "tr", "uk"];
    internal static readonly string[] Names = ["", "Deutsch", "English", "Français", "Español", "Italiano", "Português", "Nederlands", "Polski", "Türkçe", "Українська"];

    private static readonly Dictionary<string, string[]> Rows = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal);

    /// <summary>Die wirksame Sprache</summary>
    internal static string Language { get; private set; } = "de";

    internal static void Initialize(string choice)
    {
        var choosen = choice == "system" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : choice;
        var index = Array.IndexOf(Codes, choosen);
        // Codes index 0 is "system", so a code at index i maps to column i-1, and German is column
        // 0. For example, "fr" at index 3 maps to column 2. An unknown code (-1) or "system" maps
        // to column 1, English.
        _column = index > 0 ? index - 1 : 1;
        // This normalizes an unsupported choice to "en".
        Language = Codes[_column + 1];

        // Auch die übrigen kulturabhängigen Texte folgen der gewählten Sprache.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(Language);

        // The tables load only once. Later calls only switch the column.
        if (Rows.Count > 0) return;
        // This skips the header row. A duplicate German text makes Add throw.
        foreach (var line in Read("strings.tsv").Split('\n').Skip(1))
        {
            var cells = line.TrimEnd('\r').Split('\t');
            // Rows with fewer than two cells are skipped, which guarantees that cells[1] (English)
            // exists in T.
            if (cells.Length < 2) continue;
            Rows.Add(cells[0], cells);
        }
        foreach (var line in Read("keys.tsv").Split('\n'))
        {
            // Splitting into at most two parts keeps any tabs in the value.
            var cells = line.TrimEnd('\r').Split('\t', 2);
            if (cells.Length == 2) Keys.Add(cells[0], cells[1]);
        }
    }

    private static int _column;

    /// <summary>Ein deutscher Text in der gewählten Sprache; ein unbekannter Text bleibt genau so</summary>
    internal static string T(string text)
    {
        if (!Rows.TryGetValue(text, out var cells)) return text;
        // Short rows and empty cells fall back to English.
        var value = _column < cells.Length ? cells[_column] : "";
        return string.IsNullOrEmpty(value) ? cells[1] : value;
    }

    internal static string ByKey(string key)
        => Keys.TryGetValue(key, out var text) ? T(text) : key;

    /// <summary>Für die wenigen Texte, die es nur unter Windows gibt</summary>
    internal static string E(string german, string english) => Language == "de" ? german : english;

    /// <summary>Liest eine eingebettete Übersetzungstabelle aus dem Assembly.</summary>
    private static string Read(string name)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream("LormeVel.Localization." + name)
            ?? throw new InvalidOperationException("Missing localization resource");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
