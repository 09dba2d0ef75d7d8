using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// LauncherDataST.ini 生成器。
/// 
/// 落盘一份名为 "LauncherDataST.ini" 的文件到游戏工作目录：
///   - 编码：UTF-16 (Encoding.Unicode)
///   - 加密：Blowfish, key="D"
///   - 头部：固定 16 字节明文 "FSVER1.0" (UTF-16LE)
///   - NUL 填充到 8 字节倍数
/// 
/// 内容：[LAUNCHER] 字段 + ServerCount + 每个服务器条目。
/// </summary>
public static class LauncherDataStWriter
{
    /// <summary>UTF-16-LE 明文 version header。'FSVER1.0' = 16 bytes。</summary>
    private const string HeaderMagic = "FSVER1.0";

    /// <summary>加密 LauncherDataST.ini 的 Blowfish key (硬编码 "D")。</summary>
    private const string EncryptKey = "D";

    /// <summary>[LAUNCHER] 下固定写入的键。</summary>
    private static readonly string[] StaticKeys = new string[]
    {
        "HTTPPATH_PATCH",
        "HTTPPATH_PATCH_QA",
        "FixDate"
    };

    /// <summary>
    /// 每台服务器一组的键前缀 (ServerName{idx}/ServerIP{idx}/...)
    /// </summary>
    private static readonly string[] PerServerKeys = new string[]
    {
        "ServerName",
        "ServerIP",
        "ServerDomain",
        "ServerPort",
        "ServerOpen"
    };

    /// <summary>
    /// 把补丁字典写入游戏工作目录下的 LauncherDataST.ini，使用
    /// Blowfish + UTF-16 加密 + version header。
    /// </summary>
    /// <param name="gameWorkingDirectory">游戏工作目录，例如 D:\Game</param>
    /// <param name="patchDic">行数据 key/value 字典</param>
    /// <returns>写入成功返回 true；任何失败返回 false 但不抛异常，调用方可决定是否回退。</returns>
    public static bool Write(string gameWorkingDirectory, IDictionary<string, string> patchDic)
    {
        // Any failure, including a null dictionary or directory, is logged and returned as false.
        try
        {
            StringBuilder body = new StringBuilder();
            body.Append("[LAUNCHER]\r\n");

            // Missing static keys are left out, not written with empty values.
            foreach (string k in StaticKeys)
            {
                string v;
                if (patchDic.TryGetValue(k, out v))
                    body.AppendFormat("{0}={1}\r\n", k, v);
            }

            int serverCount = 0;
            string serverCountRaw;
            // A missing or unparsable ServerCount writes ServerCount=0 and no server entries. A
            // negative value is written as is, and no entries follow it.
            if (patchDic.TryGetValue("ServerCount", out serverCountRaw))
                int.TryParse(serverCountRaw, out serverCount);

            body.AppendFormat("ServerCount={0}\r\n", serverCount);

            // Only indexes 0 to ServerCount-1 are copied. Server keys beyond that are dropped, and
            // missing ones are skipped.
            for (int i = 0; i < serverCount; i++)
            {
                foreach (string prefix in PerServerKeys)
                {
                    string k = prefix + i.ToString();
                    string v;
                    if (patchDic.TryGetValue(k, out v))
                        body.AppendFormat("{0}={1}\r\n", k, v);
                }
            }

            byte[] bodyBytes = Encoding.Unicode.GetBytes(body.ToString());
            // UTF-16 → padded to Blowfish 8-byte block size with NUL bytes
            int padLen = bodyBytes.Length;
            // Rounds up to the 8-byte block size, e.g. 100 body bytes become 104, with NUL bytes
            // that the reader strips.
            if (padLen % 8 != 0)
                padLen += (8 - padLen % 8);
            byte[] padded = new byte[padLen];
            System.Array.Copy(bodyBytes, padded, bodyBytes.Length);

            // 复用同一份 Blowfish 实现
            Blowfish bf = new Blowfish();
            bf.SetPassword(Encoding.ASCII.GetBytes(EncryptKey));
            // Encrypts in place. The header stays plaintext so the reader can check it before
            // decrypting.
            bf.Encrypt(padded, 0, padded.Length);

            // 头部 FSVER1.0 (UTF-16LE 16 字节) + 加密 body
            byte[] header = Encoding.Unicode.GetBytes(HeaderMagic);
            byte[] fileBytes = new byte[header.Length + padded.Length];
            System.Array.Copy(header, fileBytes, header.Length);
            System.Array.Copy(padded, 0, fileBytes, header.Length, padded.Length);

            string outPath = Path.Combine(gameWorkingDirectory, "LauncherDataST.ini");
            // Overwrites any existing file.
            File.WriteAllBytes(outPath, fileBytes);

            Logger.LogFile(string.Format("[LauncherDataST] wrote {0} (servers={1})", outPath, serverCount),
                Logger.LogLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            Logger.LogFile(string.Format("[LauncherDataST] write failed reason={0}", ex.GetType().Name),
                Logger.LogLevel.Info);
            return false;
        }
    }
}
