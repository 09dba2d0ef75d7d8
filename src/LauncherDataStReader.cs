using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// LauncherDataST.ini 解密 reader
///
/// 与 LauncherDataStWriter 配套，可以把文件解密回 INI 键值对。
///
/// 格式 (从外到内)：
///   header: "FSVER1.0" (UTF-16LE = 16 bytes)
///   payload: Blowfish 加密的 body, key="D", 末尾 NUL 填充到 8 字节倍数
///
/// body: UTF-16 plain INI text:
///   [LAUNCHER]
///   HTTPPATH_PATCH=...
///   HTTPPATH_PATCH_QA=...
///   FixDate=
///   ServerCount=N
///   ServerName0=...
///   ServerIP0=...
///   ServerDomain0=...
///   ServerPort0=...
///   ServerOpen0=...
///   ... × N
/// </summary>
public static class LauncherDataStReader
{
    private const string HeaderMagic = "FSVER1.0";
    private const string DecryptKey = "D";

    /// <summary>
    /// 把 LauncherDataST.ini 字节数组解密成 key=value 字典。
    /// </summary>
    public static bool TryRead(byte[] fileBytes, out Dictionary<string, string> result)
    {
        result = null;

        // UTF-16LE "FSVER1.0" = 8 chars × 2 = 16 bytes
        byte[] expectedHeader = System.Text.Encoding.Unicode.GetBytes(HeaderMagic);
        // At least one byte must follow the 16-byte header, so a header-only file is rejected.
        if (fileBytes == null || fileBytes.Length <= expectedHeader.Length)
            return false;

        for (int i = 0; i < expectedHeader.Length; i++)
        {
            if (fileBytes[i] != expectedHeader[i]) return false;
        }

        // e.g. a 64-byte file leaves 48 cipher bytes, which is six 8-byte blocks.
        int cipherLen = fileBytes.Length - expectedHeader.Length;
        // Blowfish ciphertext must be block-aligned (8 bytes)
        if (cipherLen % 8 != 0) return false;

        byte[] cipher = new byte[cipherLen];
        System.Array.Copy(fileBytes, expectedHeader.Length, cipher, 0, cipherLen);

        // 复用 Blowfish.Decrypt
        Blowfish bf = new Blowfish();
        bf.SetPassword(System.Text.Encoding.ASCII.GetBytes(DecryptKey));
        // Decrypts in place. The key must match the one LauncherDataStWriter encrypts with.
        bf.Decrypt(cipher, 0, cipher.Length);

        // Blowfish 输出是 raw 字节；按 UTF-16 解码。
        string body = System.Text.Encoding.Unicode.GetString(cipher);

        // 截掉末尾的 \0 padding (Writer 端补齐到 8-byte 倍数)
        int firstNul = body.IndexOf('\0');
        // Everything from the first NUL char on is padding, so values cannot contain NUL.
        if (firstNul >= 0) body = body.Substring(0, firstNul);

        // 解析键值对
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] lines = body.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq).Trim();
            // Keys from every section land in one flat, case-insensitive dictionary, and a later
            // duplicate key wins.
            if (key.Length == 0 || key[0] == '[') continue;     // 跳过 [LAUNCHER]
            string value = line.Substring(eq + 1).Trim();
            dict[key] = value;
        }

        result = dict;
        return true;
    }
}
