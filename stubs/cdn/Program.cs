// 대역(stand-in): 패치 CDN. 회사의 CDN 은 구할 수 없으므로, 이 생성기가 sample/<FixDate>/ 의
// 게임 파일로 CDN 과 같은 모양의 폴더를 만들고, python3 -m http.server 가 그 폴더를 서비스한다.
//   Setup/Launcher.ini, Setup/LauncherDataST.ini, Setup/<런처 exe>, Setup/LauncherUpdate.exe
//   Patch/Full/<파일>, fh2.hex, efh.hex        (가장 새 FixDate)
//   Patch/Delta/manifest.json, Delta/<이전 FixDate>/PL 과 패치 파일
// 사용법: mono CdnGenerator.exe <출력 폴더> <포트> [LAUNCHERVERSION]
// LAUNCHERVERSION 을 빌드된 런처와 다르게 주면 런처가 자가 업데이트를 한다.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Patch;

static class Program
{
    const string SetupPath = "Setup";
    const string PatchPath = "Patch";
    // 대역 패치 형식 (stubs/applydll 이 읽는다): 머리줄, 대상 상대 경로 줄, 새 파일 내용
    const string PatchMagic = "FSPATCH1";

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: CdnGenerator.exe <out> <port> [launcherVersion]");
            return 2;
        }
        string outDir = Path.GetFullPath(args[0]);
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        string sampleDir = Path.Combine(exeDir, "..", "..", "..", "sample");
        string[] versions = Directory.GetDirectories(sampleDir).Select(Path.GetFileName).OrderBy(v => v, StringComparer.Ordinal).ToArray();
        string fixDate = versions.Last();
        var game = new GameResourceManager().GetCurrentResource();
        string launcherExe = typeof(LauncherDataStWriter).Assembly.Location;
        string launcherVersion = args.Length > 2 ? args[2] : FileVersionInfo.GetVersionInfo(launcherExe).FileVersion;

        string setup = Path.Combine(outDir, SetupPath);
        Directory.CreateDirectory(setup);
        File.WriteAllText(Path.Combine(setup, "Launcher.ini"), string.Join("\r\n",
            "[PATCH]",
            "HTTPIP=127.0.0.1:" + args[1],
            "HTTPPATH_SETUP=" + SetupPath,
            "HTTPPATH_SETUP_QA=" + SetupPath,
            "FSFIXDATE=" + fixDate,
            "FSREFIXDATE=" + fixDate,
            "LAUNCHERVERSION=" + launcherVersion) + "\r\n");
        // 자가 업데이트: 업데이터 대역과, 그것이 받아 갈 런처
        File.Copy(launcherExe, Path.Combine(setup, Path.GetFileName(launcherExe)), true);
        File.Copy(Path.Combine(exeDir, "LauncherUpdate.exe"), Path.Combine(setup, "LauncherUpdate.exe"), true);
        LauncherDataStWriter.Write(setup, new Dictionary<string, string>
        {
            { "HTTPPATH_PATCH", PatchPath }, { "HTTPPATH_PATCH_QA", PatchPath }, { "FixDate", fixDate }, { "ServerCount", "2" },
            { "ServerName0", "Server 1" }, { "ServerIP0", "127.0.0.1" }, { "ServerDomain0", "localhost" }, { "ServerPort0", "10000" }, { "ServerOpen0", "1" },
            { "ServerName1", "Server 2" }, { "ServerIP1", "127.0.0.1" }, { "ServerDomain1", "localhost" }, { "ServerPort1", "10001" }, { "ServerOpen1", "0" },
        });

        // Full: 가장 새 버전의 파일과 게임 대역(두 이름), 그리고 해시 목록
        string full = Path.Combine(outDir, PatchPath, "Full");
        var files = ReadVersion(Path.Combine(sampleDir, fixDate));
        byte[] gameExe = File.ReadAllBytes(Path.Combine(exeDir, "GameStub.exe"));
        files[game.ClientExeFile] = gameExe;
        files[game.LoaderExeFile] = gameExe;
        foreach (var file in files)
            WriteFile(Path.Combine(full, file.Key), file.Value);
        var hashes = files.ToDictionary(f => f.Key, f => Sha256(f.Value));
        File.WriteAllText(Path.Combine(full, "fh2.hex"), ToHexList(hashes));
        File.WriteAllText(Path.Combine(full, "efh.hex"), ToHexList(hashes
            .Where(h => h.Key == game.ClientExeFile || h.Key == game.LoaderExeFile).ToDictionary(h => h.Key, h => h.Value)));

        // Delta: 이전 버전마다 폴더 하나. manifest 는 로컬 FixDate 로 폴더를 찾는다.
        string delta = Path.Combine(outDir, PatchPath, "Delta");
        Directory.CreateDirectory(delta);
        var patches = new List<string>();
        foreach (string old in versions.Take(versions.Length - 1))
        {
            var oldFiles = ReadVersion(Path.Combine(sampleDir, old));
            var deleted = oldFiles.Keys.Where(k => !files.ContainsKey(k)).ToList();
            var added = files.Keys.Where(k => !oldFiles.ContainsKey(k) && k != game.ClientExeFile && k != game.LoaderExeFile).ToList();
            var patchList = new List<string>();
            foreach (var file in files.Where(f => oldFiles.ContainsKey(f.Key) && !oldFiles[f.Key].SequenceEqual(f.Value)))
            {
                string patchName = file.Key + ".fsp";
                byte[] head = Encoding.UTF8.GetBytes(PatchMagic + "\n" + file.Key + "\n");
                WriteFile(Path.Combine(delta, old, patchName), head.Concat(file.Value).ToArray());
                patchList.Add(patchName);
            }
            File.WriteAllText(Path.Combine(delta, old, "PL"),
                "delete<" + string.Join(">", deleted) + "?new<" + string.Join(">", added) + "?patch<" + string.Join(">", patchList));
            patches.Add("{\"toVersion\": \"" + old + "\", \"patchFolder\": \"" + old + "\"}");
        }
        File.WriteAllText(Path.Combine(delta, "manifest.json"),
            "{\"baseVersion\": \"" + fixDate + "\", \"patches\": [" + string.Join(", ", patches) + "]}");

        Console.WriteLine($"CDN folder {outDir}: FixDate={fixDate} LAUNCHERVERSION={launcherVersion} files={files.Count} delta={patches.Count}");
        return 0;
    }

    // 상대 경로는 런처처럼 역슬래시로 쓴다.
    static Dictionary<string, byte[]> ReadVersion(string dir)
    {
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(
            f => f.Substring(dir.Length + 1).Replace('/', '\\'), File.ReadAllBytes);
    }

    static void WriteFile(string path, byte[] data)
    {
        path = path.Replace('\\', Path.DirectorySeparatorChar);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    static string Sha256(byte[] data)
    {
        using (var sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    // HexFileReader.ReadFile2List 가 읽는 형식: DataContractSerializer 바이너리 XML 의 hex
    static string ToHexList(Dictionary<string, string> list)
    {
        var stream = new MemoryStream();
        using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
            new DataContractSerializer(typeof(Dictionary<string, string>)).WriteObject(writer, list);
        return string.Concat(stream.ToArray().Select(b => b.ToString("x2")));
    }
}
