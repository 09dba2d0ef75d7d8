/*
 * Rebuilds dictionaries from a hex-encoded file: ReadHex loads the text, HexToBytes decodes it,
 * and Deserialize turns the bytes into a dictionary handed to the caller's action. Each method
 * returns without calling the action when the action is null, the text is empty or deserialization
 * yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

public static partial class HexFileReader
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
        // Only the first '_'-separated segment is decoded, yet the action receives every segment,
        // the encoded first one included.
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
}
