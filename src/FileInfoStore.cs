/*
 * Keeps an INI-style file in memory as a map from section name to key/value pairs. Load replaces
 * the map with the parsed file and records the file's detected encoding. Callers then read and
 * change entries through GetValue, SetValue, EnsureEntry or the exposed Sections dictionary, and
 * Save writes the whole map back in that encoding. The constructor only stores the path and leaves
 * the map empty, so Load must run before reads if the file's contents are wanted. Save rebuilds
 * the file from the map alone, so lines Load skipped, such as keys before any header, are not
 * written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

public class FileInfoStore
{
    private readonly string _filePath;
    /// <summary>
    /// Defaults to UTF-8 with a byte-order mark when Save runs without a prior Load; Load replaces
    /// it with the encoding TextFileReader detects.
    /// </summary>
    private System.Text.Encoding _encoding = new System.Text.UTF8Encoding(true);
    private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();

    public FileInfoStore(string filePath)
    {
        _filePath = filePath;
    }

    public string FilePath { get { return _filePath; } }
    public System.Text.Encoding Encoding
    {
        get { return _encoding; }
        // A null assignment is ignored, so Save always has an encoding to pass to StreamWriter.
        set { if (value != null) _encoding = value; }
    }
    /// <summary>
    /// The live map, not a copy: changes made through it are what Save writes.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Sections { get { return _sections; } }

    public bool Load(Action<Exception> onError = null)
    {
        // Clearing first means a missing, empty or unreadable file leaves an empty map rather than
        // stale sections, even though false is returned.
        _sections.Clear();
        if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath)) return false;

        _encoding = TextFileReader.DetectEncoding(_filePath);
        string body = TextFileReader.ReadAllText(_filePath, onError);
        // The encoding was already replaced above, so a later Save keeps the detected encoding
        // even when the body was empty.
        if (string.IsNullOrEmpty(body)) return false;

        string[] lines = body.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        Dictionary<string, string> currentSection = null;

        foreach (string line in lines)
        {
            // A line without '=' is a section header, e.g. "[OPTION]" becomes section "OPTION".
            // Blank lines start no section. A value keeps any '=' after the first one.
            string[] pair = line.Split(new[] { '=' }, 2);
            if (pair.Length < 2)
            {
                if (!string.IsNullOrEmpty(pair[0]))
                {
                    currentSection = new Dictionary<string, string>();
                    // Trim strips every leading and trailing bracket, so "[[A]]" also names
                    // section "A"; a repeated header replaces the earlier section with a new empty
                    // one.
                    _sections[pair[0].Trim('[', ']')] = currentSection;
                }
                continue;
            }

            // Key lines before the first header are dropped. Keys and values are not trimmed, and
            // Add throws ArgumentException on a key repeated within one section.
            if (currentSection != null)
                currentSection.Add(pair[0], pair[1]);
        }
        return true;
    }

    public void Save()
    {
        StringBuilder sb = new StringBuilder();
        foreach (var pair in _sections)
        {
            // Sections and keys are written in dictionary enumeration order with CRLF endings,
            // e.g. section OPTION holding LauncherLog=1 becomes "[OPTION]\r\nLauncherLog=1\r\n".
            sb.AppendFormat("[{0}]\r\n", pair.Key);
            foreach (var item in pair.Value)
            {
                sb.AppendFormat("{0}={1}\r\n", item.Key, item.Value);
            }
        }
        // Drops the final CRLF so the file does not end with a line break; an empty map writes an
        // empty file.
        if (sb.Length >= 2) sb.Remove(sb.Length - 2, 2);

        string parent = System.IO.Path.GetDirectoryName(_filePath);
        // Creates a missing parent folder so a first save into a new directory succeeds; a bare
        // file name has no parent and goes to the working directory.
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
        using (StreamWriter writer = new StreamWriter(_filePath, false, _encoding))
        {
            writer.Write(sb.ToString());
        }
    }

    public bool HasSection(string section)
    {
        // Unlike GetSection, a null or empty name returns false instead of reaching TryGetValue,
        // which throws on null.
        return !string.IsNullOrEmpty(section) && _sections.ContainsKey(section);
    }

    public Dictionary<string, string> GetSection(string section)
    {
        Dictionary<string, string> values;
        // Returns the live section dictionary, or null when absent; no section is created.
        return _sections.TryGetValue(section, out values) ? values : null;
    }

    public string GetValue(string section, string key)
    {
        Dictionary<string, string> values = GetSection(section);
        if (values == null) return null;

        string value;
        // null means either the section or the key is missing; callers cannot tell which.
        return values.TryGetValue(key, out value) ? value : null;
    }

    public void SetValue(string section, string key, string value)
    {
        Dictionary<string, string> values;
        // Creates the section on first use, so SetValue works for a new section name.
        if (!_sections.TryGetValue(section, out values))
        {
            values = new Dictionary<string, string>();
            _sections[section] = values;
        }
        values[key] = value;
    }

    /// <summary>
    /// Adds ProgramFolder and an empty FixDate only when absent, so existing values survive
    /// repeated calls; the section is created if needed.
    /// </summary>
    public void EnsureEntry(string section, string programFolder)
    {
        Dictionary<string, string> values;
        if (!_sections.TryGetValue(section, out values))
        {
            values = new Dictionary<string, string>();
            _sections[section] = values;
        }

        if (!values.ContainsKey("ProgramFolder"))
            values["ProgramFolder"] = programFolder;
        if (!values.ContainsKey("FixDate"))
            values["FixDate"] = string.Empty;
    }
}
