/*
 * Turns a file of hexadecimal text into a string dictionary. ReadHex reads the whole file as UTF-8
 * text, HexToBytes turns each two-character pair into one byte, and Deserialize reads those bytes
 * as a binary-XML DataContract stream. ReadFile2List invokes its callback only when every step
 * yields data, so a missing file, empty text or unreadable bytes end without calling it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// HEX 文件读取器 - 读取并解析 .patch HEX 文件
/// </summary>
public static partial class HexFileReader
{
    /// <summary>
    /// 从 HEX 文件读取补丁字典
    /// </summary>
    public static void ReadFile2List(string path, Action<Dictionary<string, string>> action)
    {
        // With no callback the file is not read at all.
        if (action == null) return;

        string hex = ReadHex(path);
        if (string.IsNullOrEmpty(hex)) return;

        var data = Deserialize<Dictionary<string, string>>(HexToBytes(hex));
        if (data == null) return;

        action(data);
    }

    /// <summary>
    /// 读取文件并转为 hex 字符串
    /// </summary>
    private static string ReadHex(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var buffer = new byte[stream.Length];
            // A single Read may return fewer bytes than the stream length; only the returned count
            // is decoded.
            var length = stream.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, length);
        }
    }

    /// <summary>
    /// 十六进制转 BYTE[]
    /// </summary>
    private static byte[] HexToBytes(string hex)
    {
        if (string.IsNullOrEmpty(hex)) return new byte[0];
        // An odd trailing character is ignored, e.g. "0A1" yields the single byte 0x0A; a non-hex
        // pair makes Convert.ToByte throw FormatException, which ReadFile2List does not catch.
        int len = hex.Length / 2;
        byte[] bytes = new byte[len];
        for (int i = 0; i < len; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// 通用反序列化
    /// </summary>
    private static T Deserialize<T>(byte[] data) where T : class
    {
        if (data == null || data.Length == 0) return default(T);
        try
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                var serializer = new DataContractSerializer(typeof(T));
                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
                {
                    // as T gives null if the stream holds another type, and any read error becomes
                    // null through the catch.
                    return serializer.ReadObject(reader) as T;
                }
            }
        }
        catch { return default(T); }
    }
}
