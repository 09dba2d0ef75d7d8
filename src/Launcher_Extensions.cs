/*
 * Reads a patch manifest from a file or from JSON text by searching for quoted keys with plain
 * string scans rather than a JSON parser. ParseFromFile reads the text and passes it to
 * ParseFromJson. ParseFromJson fills a PatchManifest with the baseVersion string and, for each
 * object in the patches array, adds a toVersion-to-patchFolder entry read through
 * ExtractJsonValue. Key matching ignores case, and a null path, a missing file, empty text or any
 * exception yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class PatchManifest
{
    public string BaseVersion;
    /// <summary>
    /// Keys are toVersion strings compared case-sensitively by the default comparer; a patch
    /// without a patchFolder maps to an empty string.
    /// </summary>
    public Dictionary<string, string> ToVersionFolderMap = new Dictionary<string, string>();
}

public static class PatchManifestParser
{
    public static PatchManifest ParseFromFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            string json = File.ReadAllText(path);
            return ParseFromJson(json);
        }
        catch
        {
            return null;
        }
    }

    public static PatchManifest ParseFromJson(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            var manifest = new PatchManifest();

            int baseVersionIndex = json.IndexOf("\"baseVersion\"", StringComparison.OrdinalIgnoreCase);
            if (baseVersionIndex >= 0)
            {
                // 13 is the length of the quoted key "baseVersion", so the search starts just past
                // it, and the next quote pair is taken as the value: "baseVersion": " 1.2" gives
                // 1.2.
                int firstQuote = json.IndexOf('"', baseVersionIndex + 13);
                if (firstQuote >= 0)
                {
                    int secondQuote = json.IndexOf('"', firstQuote + 1);
                    if (secondQuote > firstQuote)
                        manifest.BaseVersion = json.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Trim();
                }
            }

            int patchesIndex = json.IndexOf("\"patches\"", StringComparison.OrdinalIgnoreCase);
            if (patchesIndex >= 0)
            {
                int arrayStart = json.IndexOf('[', patchesIndex);
                // The array is taken to end at the first ']' after '[', and only the text between
                // them is scanned for patch objects.
                int arrayEnd = arrayStart >= 0 ? json.IndexOf(']', arrayStart + 1) : -1;
                if (arrayStart >= 0 && arrayEnd > arrayStart)
                {
                    string patchesSection = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                    int searchPos = 0;
                    while (searchPos < patchesSection.Length)
                    {
                        int objStart = patchesSection.IndexOf('{', searchPos);
                        if (objStart < 0)
                            break;
                        // Each object runs from '{' to the next '}', and its keys are looked up
                        // only inside that slice.
                        int objEnd = patchesSection.IndexOf('}', objStart + 1);
                        if (objEnd < 0)
                            break;
                        string objSection = patchesSection.Substring(objStart + 1, objEnd - objStart - 1);
                        string toVer = ExtractJsonValue(objSection, "toVersion");
                        string folder = ExtractJsonValue(objSection, "patchFolder");
                        // When a toVersion repeats, the first object's folder is kept; objects
                        // without a toVersion are skipped.
                        if (!string.IsNullOrEmpty(toVer) && !manifest.ToVersionFolderMap.ContainsKey(toVer))
                            manifest.ToVersionFolderMap.Add(toVer, folder ?? string.Empty);
                        searchPos = objEnd + 1;
                    }
                }
            }

            return manifest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the quoted key ignoring case, then the first colon after it, then the first quoted
    /// string after that colon, and returns that string trimmed. It returns null when the key, the
    /// colon or either quote is absent; "toVersion": "2.0" with key toVersion gives 2.0.
    /// </summary>
    public static string ExtractJsonValue(string source, string key)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(key))
            return null;

        int keyIndex = source.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
        if (keyIndex < 0)
            return null;

        int colonIndex = source.IndexOf(':', keyIndex);
        if (colonIndex < 0)
            return null;

        int startQuote = source.IndexOf('"', colonIndex + 1);
        if (startQuote < 0)
            return null;

        int endQuote = source.IndexOf('"', startQuote + 1);
        if (endQuote < 0)
            return null;

        return source.Substring(startQuote + 1, endQuote - startQuote - 1).Trim();
    }
}
