/*
 * Tests the readers for CDN patch data: the hex-encoded hash lists, the delta manifest, and the
 * launcher's rename and restore of itself around a self-update. ToHexList builds the hash-list
 * format, which is DataContractSerializer binary XML written as hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Xunit;

public class PatchFilesTests
{
    // CDN 이 주는 fh2.hex / efh.hex 형식: DataContractSerializer 바이너리 XML 의 hex 문자열
    static string ToHexList(Dictionary<string, string> list)
    {
        var stream = new MemoryStream();
        using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
            new DataContractSerializer(typeof(Dictionary<string, string>)).WriteObject(writer, list);
        // BitConverter gives upper-case hex pairs joined by dashes, and dropping the dashes leaves
        // one hex string. This checks reading of upper-case input, while the CDN generator writes
        // lower case.
        return BitConverter.ToString(stream.ToArray()).Replace("-", "");
    }

    [Fact]
    public void HashListIsReadAndDamagedListCallsNothing()
    {
        string path = Path.GetTempFileName();
        try
        {
            var served = new Dictionary<string, string>
            {
                { "Game.exe", "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08" },
                { "data\\pack01.dat", "60303ae22b998861bce3b28f33eec1be758a213c86c93c076dbe9f558c11c752" },
            };
            File.WriteAllText(path, ToHexList(served));
            Dictionary<string, string> read = null;
            HexFileReader.ReadFile2List(path, dic => read = dic);
            Assert.Equal(served, read);

            // Only the first 40 hex characters, or 20 bytes, are kept, which cannot be
            // deserialized. Neither this damaged list nor a missing file may invoke the callback.
            File.WriteAllText(path, ToHexList(served).Substring(0, 40));
            bool called = false;
            HexFileReader.ReadFile2List(path, dic => called = true);
            HexFileReader.ReadFile2List(path + ".missing", dic => called = true);
            Assert.False(called);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ManifestMapsEachToVersionToItsFirstFolder()
    {
        // 2026020101 appears twice. The map keeps the first folder, p1, and ignores the later one,
        // so the count is 2.
        string json = "{\"baseVersion\": \"2026010101\", \"patches\": ["
            + "{\"toVersion\": \"2026020101\", \"patchFolder\": \"p1\"},"
            + "{\"toVersion\": \"2026030101\", \"patchFolder\": \"p2\"},"
            + "{\"toVersion\": \"2026020101\", \"patchFolder\": \"again\"}]}";
        PatchManifest manifest = PatchManifestParser.ParseFromJson(json);
        Assert.Equal("2026010101", manifest.BaseVersion);
        Assert.Equal(2, manifest.ToVersionFolderMap.Count);
        Assert.Equal("p1", manifest.ToVersionFolderMap["2026020101"]);
        Assert.Equal("p2", manifest.ToVersionFolderMap["2026030101"]);
        // A manifest file that does not exist yields null rather than throwing.
        Assert.Null(PatchManifestParser.ParseFromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
    }

    [Fact]
    public void RenamedLauncherIsRestoredOverAFailedUpdate()
    {
        string launcher = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllText(launcher, "old launcher");
        // A leftover .old file exists beforehand, so TryRename has to replace it. The backup's
        // content afterwards shows that it did.
        File.WriteAllText(launcher + ".old", "stale backup");
        try
        {
            // After the reflective call, the second slot holds TryRename's out parameter, which is
            // the backup path.
            var renameArgs = new object[] { launcher, null };
            Assert.True((bool)Internal.Call("LauncherSelfUpdate", null, "TryRename", renameArgs));
            string backup = (string)renameArgs[1];
            Assert.Equal(launcher + ".old", backup);
            Assert.False(File.Exists(launcher));
            Assert.Equal("old launcher", File.ReadAllText(backup));

            File.WriteAllText(launcher, "broken download");
            // TryRestore puts the backup back over the broken launcher and deletes the backup. A
            // second call, with no backup left, returns false.
            Assert.True((bool)Internal.Call("LauncherSelfUpdate", null, "TryRestore", launcher, backup));
            Assert.Equal("old launcher", File.ReadAllText(launcher));
            Assert.False(File.Exists(backup));
            Assert.False((bool)Internal.Call("LauncherSelfUpdate", null, "TryRestore", launcher, backup));
        }
        finally
        {
            File.Delete(launcher);
            File.Delete(launcher + ".old");
        }
    }
}
