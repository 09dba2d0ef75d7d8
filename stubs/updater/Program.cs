// 대역(stand-in): 런처 업데이터 LauncherUpdate.exe. 진짜 업데이터는 구할 수 없다.
// 런처는 자기 자신을 .old 로 바꾼 뒤 자기 명령줄 그대로 이 프로그램을 띄운다.
// 첫 인자(런처 경로) 옆 Launcher.ini 의 HTTPIP / HTTPPATH_SETUP 에서 런처 exe 를 받아
// 그 경로에 놓고, 나머지 인자로 실행한다.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: LauncherUpdate.exe <launcher path> [launcher arguments]");
            return 2;
        }
        string launcherPath = Path.GetFullPath(args[0]);
        var ini = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(launcherPath), "Launcher.ini"))
            .Select(line => line.Split(new[] { '=' }, 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        string url = $"http://{ini["HTTPIP"]}/{ini["HTTPPATH_SETUP"]}/{Path.GetFileName(launcherPath)}";

        // 받는 동안 런처가 반쯤 쓰인 파일의 버전을 읽지 않도록, 다 받은 뒤 제 이름으로 옮긴다.
        string download = launcherPath + ".download";
        using (var client = new WebClient())
            client.DownloadFile(url, download);
        if (File.Exists(launcherPath)) File.Delete(launcherPath);
        File.Move(download, launcherPath);

        Process.Start(new ProcessStartInfo(launcherPath, string.Join(" ", args.Skip(1).Select(Quote))) { UseShellExecute = false });
        return 0;
    }

    static string Quote(string arg)
    {
        return arg.Contains(" ") ? "\"" + arg + "\"" : arg;
    }
}
