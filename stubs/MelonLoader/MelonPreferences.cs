// Stand-in for MelonLoader: preferences (categories and typed entries) kept in <UserData>/MelonPreferences.cfg,
// a TOML-like file: [Category] sections, a comment line with each entry's display name, then `Key = value`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        private static List<PrefsSection> _file; // what the file held when first read; null until first use

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException("A category needs an identifier.", nameof(identifier));
            EnsureLoaded();
            var existing = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (existing != null) return existing;
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        /// <summary>The value text the file had for a key, or null.</summary>
        internal static string SavedText(string category, string key)
        {
            EnsureLoaded();
            return _file.FirstOrDefault(s => s.Name == category)?.Entries.FirstOrDefault(e => e.Key == key)?.Raw;
        }

        /// <summary>Writes the whole file: every created category's entries plus every key read from the file that
        /// no entry has claimed (so one category's save never drops another's values).</summary>
        internal static void Save(bool printmsg)
        {
            EnsureLoaded();
            var names = _file.Select(s => s.Name).Concat(Categories.Select(c => c.Identifier)).Distinct().ToList();
            var sb = new StringBuilder();
            foreach (var name in names)
            {
                var category = Categories.FirstOrDefault(c => c.Identifier == name);
                var section = _file.FirstOrDefault(s => s.Name == name);
                if (sb.Length > 0) sb.Append('\n');
                sb.Append('[').Append(PrefsText.Key(name)).Append("]\n");
                var written = new HashSet<string>();
                if (category != null)
                {
                    foreach (var entry in category.Entries)
                    {
                        WriteEntry(sb, entry.Identifier, entry.DisplayName, entry.Text());
                        written.Add(entry.Identifier);
                    }
                }
                if (section != null)
                {
                    foreach (var kept in section.Entries.Where(e => !written.Contains(e.Key)))
                        WriteEntry(sb, kept.Key, kept.Comment, kept.Raw);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
            if (printmsg) new MelonLogger.Instance("MelonLoader").Msg("Preferences saved to " + FilePath);
        }

        /// <summary>Forgets all categories and the file's contents; the file is read again at next use.</summary>
        internal static void Reset()
        {
            Categories.Clear();
            _file = null;
        }

        private static void WriteEntry(StringBuilder sb, string key, string comment, string raw)
        {
            if (!string.IsNullOrEmpty(comment))
                sb.Append("# ").Append(comment.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
            sb.Append(PrefsText.Key(key)).Append(" = ").Append(raw).Append('\n');
        }

        private static void EnsureLoaded()
        {
            if (_file != null) return;
            _file = new List<PrefsSection>();
            if (!File.Exists(FilePath)) return;
            PrefsSection section = null;
            string comment = null;
            foreach (var rawLine in File.ReadAllLines(FilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0) { comment = null; continue; }
                if (line[0] == '#') { comment = line.Substring(1).Trim(); continue; }
                if (line[0] == '[')
                {
                    var end = line.LastIndexOf(']');
                    var name = PrefsText.ParseKey(line.Substring(1, end > 0 ? end - 1 : line.Length - 1).Trim());
                    section = _file.FirstOrDefault(s => s.Name == name);
                    if (section == null) _file.Add(section = new PrefsSection { Name = name });
                    comment = null;
                    continue;
                }
                var eq = PrefsText.KeyEnd(line);
                if (section == null || eq < 0) { comment = null; continue; }
                var key = PrefsText.ParseKey(line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                section.Entries.RemoveAll(e => e.Key == key);
                section.Entries.Add(new PrefsLine { Key = key, Raw = value, Comment = comment });
                comment = null;
            }
        }

        private sealed class PrefsSection
        {
            public string Name;
            public readonly List<PrefsLine> Entries = new();
        }

        private sealed class PrefsLine
        {
            public string Key, Raw, Comment;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<IPrefsEntry> Entries = new();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        /// <summary>Creates an entry (bool, float, int or string), or returns the one made earlier under that identifier.
        /// Its value starts from the saved file when the file has it, else from the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException("An entry needs an identifier.", nameof(identifier));
            // Only bool, float, int and string entries are accepted in this stub, and any other
            // type throws NotSupportedException; MelonLoader's own entries map further types
            // through its TOML library.
            if (!PrefsText.Supports(typeof(T))) throw new NotSupportedException($"Preferences of type {typeof(T).Name} aren't supported.");
            var existing = Entries.FirstOrDefault(e => e.Identifier == identifier);
            if (existing != null)
                return existing as MelonPreferences_Entry<T>
                       ?? throw new InvalidOperationException($"Entry {Identifier}.{identifier} already exists with another type.");
            var entry = new MelonPreferences_Entry<T>(identifier, display_name, default_value);
            var saved = MelonPreferences.SavedText(Identifier, identifier);
            if (saved != null && PrefsText.TryParse(saved, typeof(T), out var value)) entry.Value = (T)value;
            Entries.Add(entry);
            return entry;
        }

        /// <summary>Saves the preferences file (the whole file, every category).</summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save(printmsg);
    }

    internal interface IPrefsEntry
    {
        string Identifier { get; }
        string DisplayName { get; }
        string Text();
    }

    public class MelonPreferences_Entry<T> : IPrefsEntry
    {
        internal MelonPreferences_Entry(string identifier, string displayName, T defaultValue)
        {
            Identifier = identifier;
            DisplayName = displayName;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        public T DefaultValue { get; }
        /// <summary>
        /// In this stub, setting Value only stores it and raises no event, unlike MelonLoader's
        /// entry, whose setter also notifies the entry's value-changed subscribers.
        /// </summary>
        public T Value { get; set; }

        string IPrefsEntry.Text() => PrefsText.Format(Value, typeof(T));
    }

    /// <summary>Value and key text of the preferences file.</summary>
    internal static class PrefsText
    {
        public static bool Supports(Type t) => t == typeof(bool) || t == typeof(float) || t == typeof(int) || t == typeof(string);

        public static string Format(object value, Type t)
        {
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(float))
            {
                var f = (float)value;
                if (float.IsNaN(f)) return "nan";
                if (float.IsPositiveInfinity(f)) return "inf";
                if (float.IsNegativeInfinity(f)) return "-inf";
                var s = f.ToString("R", CultureInfo.InvariantCulture);
                return s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? s + ".0" : s;
            }
            return Quote((string)value ?? "");
        }

        public static bool TryParse(string text, Type t, out object value)
        {
            value = null;
            text = text.Trim();
            if (t == typeof(bool))
            {
                if (text == "true") value = true;
                else if (text == "false") value = false;
                return value != null;
            }
            if (t == typeof(int))
            {
                if (!int.TryParse(text.Replace("_", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return false;
                value = i;
                return true;
            }
            if (t == typeof(float))
            {
                var n = text.Replace("_", "");
                float f;
                if (n == "nan" || n == "+nan" || n == "-nan") f = float.NaN;
                else if (n == "inf" || n == "+inf") f = float.PositiveInfinity;
                else if (n == "-inf") f = float.NegativeInfinity;
                else if (!float.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return false;
                value = f;
                return true;
            }
            if (t == typeof(string))
            {
                if (!TryUnquote(text, out var s, out var used) || used != text.Length) return false;
                value = s;
                return true;
            }
            return false;
        }

        /// <summary>A key as written: bare when it is only letters, digits, '_' and '-', else quoted.</summary>
        public static string Key(string key) =>
            key.Length > 0 && key.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-')) ? key : Quote(key);

        public static string ParseKey(string text) =>
            text.StartsWith("\"") && TryUnquote(text, out var s, out _) ? s : text;

        /// <summary>Index of the '=' that ends the key (skipping a quoted key), or -1.</summary>
        public static int KeyEnd(string line)
        {
            var from = 0;
            if (line.StartsWith("\"") && TryUnquote(line, out _, out var used)) from = used;
            return line.IndexOf('=', from);
        }

        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20 || c == 0x7f) sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>Reads a "basic" (escaped) or 'literal' string at the start of text; used = characters consumed.</summary>
        public static bool TryUnquote(string text, out string value, out int used)
        {
            value = null;
            used = 0;
            if (text.Length < 2) return false;
            if (text[0] == '\'')
            {
                var end = text.IndexOf('\'', 1);
                if (end < 0) return false;
                value = text.Substring(1, end - 1);
                used = end + 1;
                return true;
            }
            if (text[0] != '"') return false;
            var sb = new StringBuilder();
            for (var i = 1; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"') { value = sb.ToString(); used = i + 1; return true; }
                if (c != '\\') { sb.Append(c); continue; }
                if (++i >= text.Length) return false;
                switch (text[i])
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                    case 'U':
                        var len = text[i] == 'u' ? 4 : 8;
                        if (i + len >= text.Length
                            || !int.TryParse(text.AsSpan(i + 1, len), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                            return false;
                        if (code > 0x10FFFF || (code >= 0xD800 && code <= 0xDFFF)) return false;
                        sb.Append(char.ConvertFromUtf32(code));
                        i += len;
                        break;
                    default: return false;
                }
            }
            return false;
        }
    }
}
