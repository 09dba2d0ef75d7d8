using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

public static class HexFileReader
{
    /// <summary>
    /// hex 인코딩을 다시 복원시킨다.
    /// </summary>
    public static void ReadFileList(string path, Action<string[], Dictionary<string, List<string>>> action)
    {
        if (action == null)
            return;

        string hex = ReadHex(path);
        if (string.IsNullOrEmpty(hex))
            return;

        // version 분리
        string[] versions = hex.Split('_');
        if (versions.Length == 0 || string.IsNullOrEmpty(versions[0]))
            return;

        // 역직렬화
        Dictionary<string, List<string>> fileList = Deserialize<Dictionary<string, List<string>>>(HexToBytes(versions[0]));
        if (fileList == null)
            return;

        action(versions, fileList);
    }

    public static void ReadAssetBundleList(string path, Action<Dictionary<string, string>> action)
    {
        if (action == null)
            return;

        string hex = ReadHex(path);
        if (string.IsNullOrEmpty(hex))
            return;

        Dictionary<string, string> abFileList = Deserialize<Dictionary<string, string>>(HexToBytes(hex));
        if (abFileList == null)
            return;

        action(abFileList);
    }

    public static void ReadFile2List(string path, Action<Dictionary<string, string>> action)
    {
        if (action == null)
            return;

        string hex = ReadHex(path);
        if (string.IsNullOrEmpty(hex))
            return;

        Dictionary<string, string> fileList = Deserialize<Dictionary<string, string>>(HexToBytes(hex));
        if (fileList == null)
            return;

        action(fileList);
    }

    // =========================
    // 내부 유틸
    // =========================

    private static string ReadHex(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] bytes = new byte[fs.Length];
            int read = fs.Read(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes, 0, read);
        }
    }

    private static byte[] HexToBytes(string hex)
    {
        if (string.IsNullOrEmpty(hex))
            return new byte[0];

        int length = hex.Length / 2;
        byte[] bytes = new byte[length];

        for (int i = 0; i < length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }

        return bytes;
    }

    private static T Deserialize<T>(byte[] data) where T : class
    {
        if (data == null || data.Length == 0)
            return null;

        try
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                DataContractSerializer dcs = new DataContractSerializer(typeof(T));
                using (XmlDictionaryReader reader =
                    XmlDictionaryReader.CreateBinaryReader(ms, XmlDictionaryReaderQuotas.Max))
                {
                    return dcs.ReadObject(reader) as T;
                }
            }
        }
        catch
        {
            return null;
        }
    }
}
