/*
 * Round-trips LauncherDataST.ini through LauncherDataStWriter and LauncherDataStReader. It also
 * checks the Blowfish wrapper against a known block and an encrypt–decrypt round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class LauncherDataStTests
{
    [Fact]
    public void WrittenFileReadsBackAndWrongHeaderIsRefused()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var patchDic = new Dictionary<string, string>
            {
                { "HTTPPATH_PATCH", "live/Patch" },
                { "FixDate", "2026121401" },
                { "ServerCount", "2" },
                { "ServerName0", "첫 서버" },
                { "ServerIP0", "127.0.0.1" },
                { "ServerOpen0", "1" },
                { "ServerName1", "둘째" },
                { "ServerOpen1", "0" },
                { "ServerName2", "범위 밖" },
            };
            Assert.True(LauncherDataStWriter.Write(dir, patchDic));
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "LauncherDataST.ini"));

            // The file opens with a 16-byte UTF-16 LE header of eight characters, and the rest is
            // whole 8-byte Blowfish blocks, so no plain value can be seen in it.
            Assert.Equal("FSVER1.0", Encoding.Unicode.GetString(bytes, 0, 16));
            Assert.Equal(0, (bytes.Length - 16) % 8);
            Assert.DoesNotContain("live/Patch", Encoding.Unicode.GetString(bytes, 16, bytes.Length - 16));

            Dictionary<string, string> data;
            Assert.True(LauncherDataStReader.TryRead(bytes, out data));
            Assert.Equal("live/Patch", data["HTTPPATH_PATCH"]);
            // The written FixDate is read back under the key fixdate.
            Assert.Equal("2026121401", data["fixdate"]);
            Assert.Equal("첫 서버", data["ServerName0"]);
            Assert.Equal("0", data["ServerOpen1"]);
            // With ServerCount 2, ServerName2 falls outside the server range and does not come
            // back. The key HTTPPATH_PATCH_QA is absent as well.
            Assert.False(data.ContainsKey("ServerName2"));
            Assert.False(data.ContainsKey("HTTPPATH_PATCH_QA"));

            // Flipping one header bit makes TryRead refuse the bytes and set its out value to
            // null.
            bytes[0] ^= 1;
            Assert.False(LauncherDataStReader.TryRead(bytes, out data));
            Assert.Null(data);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void BlowfishMatchesPublishedVectorAndRoundTrips()
    {
        // 공개 시험 벡터: 키 00..00, 평문 00..00 → 4EF997456198DD78
        var bf = new Blowfish();
        bf.SetPassword(new byte[8]);
        byte[] block = new byte[8];
        bf.Encrypt(block, 0, block.Length);
        Assert.Equal("4EF997456198DD78", BitConverter.ToString(block).Replace("-", ""));

        // SetPassword repeats the one-byte key to four bytes. The text is 26 bytes long, but only
        // its first 16 bytes (two blocks) are encrypted and then decrypted.
        bf.SetPassword(Encoding.ASCII.GetBytes("D"));
        byte[] data = Encoding.Unicode.GetBytes("HTTPPATH=1234");
        byte[] copy = (byte[])data.Clone();
        bf.Encrypt(data, 0, 16);
        Assert.NotEqual(copy, data);
        bf.Decrypt(data, 0, 16);
        Assert.Equal(copy, data);
    }
}
