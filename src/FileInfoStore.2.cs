using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// ini 파일 로드/저장.
/// </summary>
public class FileInfoStore
{
    private readonly string _filePath;
    private System.Text.Encoding _encoding = new UTF8Encoding(true); // BOM 우선

    // 섹션명 → (키 → 값).
    private readonly Dictionary<string, Dictionary<string, string>> _sections =
        new Dictionary<string, Dictionary<string, string>>();

    public FileInfoStore(string filePath)
    {
        _filePath = filePath;
    }

    public string FilePath { get { return _filePath; } }

    /// <summary>저장 시 사용할 인코딩(기본 UTF-8 + BOM).</summary>
    public System.Text.Encoding Encoding
    {
        get { return _encoding; }
        set { if (value != null) _encoding = value; }
    }

    /// <summary>섹션명 → (키 → 값) 뷰.</summary>
    public Dictionary<string, Dictionary<string, string>> Sections { get { return _sections; } }

    /// <summary>파일을 읽어 섹션·키·값으로 파싱. 호출 시 기존 내용을 지움.</summary>
    public bool Load(Action<Exception> onError = null)
    {
        _sections.Clear();
        if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
        {
            return false;
        }

        _encoding = TextFileReader.DetectEncoding(_filePath);
        string text = TextFileReader.ReadAllText(_filePath, onError);
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        Dictionary<string, string> section = null;
        foreach (string raw in lines)
        {
            string[] parsed = raw.Split('=');
            if (parsed.Length < 2)
            {
                if (!string.IsNullOrEmpty(parsed[0]))
                {
                    section = new Dictionary<string, string>();
                    _sections[parsed[0].Trim('[', ']')] = section;
                }
            }
            else
            {
                section?.Add(parsed[0], parsed[1]);
            }
        }
        return true;
    }

    /// <summary>현재 섹션·키·값을 지정된 인코딩으로 ini 저장.</summary>
    public void Save()
    {
        var builder = new StringBuilder();
        foreach (var section in _sections)
        {
            builder.AppendFormat("[{0}]\r\n", section.Key);
            foreach (var kv in section.Value)
            {
                builder.AppendFormat("{0}={1}\r\n", kv.Key, kv.Value);
            }
        }
        if (builder.Length >= 2)
        {
            builder.Remove(builder.Length - 2, 2);
        }

        string dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        using (var writer = new StreamWriter(_filePath, false, _encoding))
        {
            writer.Write(builder.ToString());
        }
    }

    /// <summary>섹션 존재 여부.</summary>
    public bool HasSection(string section)
    {
        return !string.IsNullOrEmpty(section) && _sections.ContainsKey(section);
    }

    /// <summary>섹션 조회. 없으면 null.</summary>
    public Dictionary<string, string> GetSection(string section)
    {
        Dictionary<string, string> dict;
        return _sections.TryGetValue(section, out dict) ? dict : null;
    }

    /// <summary>섹션-키 위치의 값. 없으면 null.</summary>
    public string GetValue(string section, string key)
    {
        Dictionary<string, string> dict = GetSection(section);
        if (dict == null) return null;
        string value;
        return dict.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>섹션-키에 값 설정(섹션이 없으면 추가).</summary>
    public void SetValue(string section, string key, string value)
    {
        Dictionary<string, string> dict;
        if (!_sections.TryGetValue(section, out dict))
        {
            dict = new Dictionary<string, string>();
            _sections[section] = dict;
        }
        dict[key] = value;
    }

    /// <summary>섹션에 ProgramFolder/FixDate 항목이 없으면 추가.</summary>
    public void EnsureEntry(string section, string programFolder)
    {
        Dictionary<string, string> dict;
        if (!_sections.TryGetValue(section, out dict))
        {
            dict = new Dictionary<string, string>();
            _sections[section] = dict;
        }
        if (!dict.ContainsKey("ProgramFolder"))
        {
            dict["ProgramFolder"] = programFolder;
        }
        if (!dict.ContainsKey("FixDate"))
        {
            dict["FixDate"] = string.Empty;
        }
    }
}
