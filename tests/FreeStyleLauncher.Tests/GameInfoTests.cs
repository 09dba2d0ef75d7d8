/*
 * Tests that FileInfoStore loads and saves a UTF-16 LE ini in its own encoding, and that
 * TextFileReader reports a missing file through its callback and returns null.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class GameInfoTests
{
    [Fact]
    public void Utf16GameInfoKeepsItsEncodingOnSave()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "gameinfo.ini");
        try
        {
            // The ProgramFolder value itself holds an '=', so only the first '=' on a line may
            // split key from value. The reload below checks that C:\Games\FS=1 comes back whole.
            File.WriteAllText(path, "[FS1]\r\nProgramFolder=C:\\Games\\FS=1\r\nFixDate=2026010101\r\n", Encoding.Unicode);

            var store = new FileInfoStore(path);
            Assert.True(store.Load());
            Assert.Equal(Encoding.Unicode, store.Encoding);
            Assert.Equal("C:\\Games\\FS=1", store.GetValue("FS1", "ProgramFolder"));

            store.SetValue("FS1", "FixDate", "2026121401");
            // EnsureEntry adds an FSRE section with the given ProgramFolder. Its FixDate then
            // reads back as an empty string, not null.
            store.EnsureEntry("FSRE", "D:\\FSRE");
            store.Save();

            byte[] bytes = File.ReadAllBytes(path);
            // FF FE is the UTF-16 LE byte order mark, which shows that Save kept the encoding
            // found on Load.
            Assert.Equal(0xFF, bytes[0]);
            Assert.Equal(0xFE, bytes[1]);

            var reloaded = new FileInfoStore(path);
            Assert.True(reloaded.Load());
            Assert.Equal("2026121401", reloaded.GetValue("FS1", "FixDate"));
            Assert.Equal("C:\\Games\\FS=1", reloaded.GetValue("FS1", "ProgramFolder"));
            Assert.Equal("D:\\FSRE", reloaded.GetValue("FSRE", "ProgramFolder"));
            Assert.Equal("", reloaded.GetValue("FSRE", "FixDate"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void UnreadableFileReportsErrorAndReturnsNull()
    {
        Exception seen = null;
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Null(TextFileReader.ReadAllText(missing, ex => seen = ex));
        Assert.IsType<FileNotFoundException>(seen);
    }
}
