// 대역(stand-in): 게임 클라이언트와 로더 (GameResourceInfo 의 ClientExeFile, LoaderExeFile).
// 진짜 게임은 구할 수 없으므로, 두 이름으로 배포되는 이 프로그램은 받은 실행 인자를
// 자기 옆의 <실행 파일 이름>.args.txt 에 한 줄에 하나씩 적고 끝난다.
using System;
using System.IO;
using System.Reflection;

static class Program
{
    static void Main(string[] args)
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        File.WriteAllLines(Path.ChangeExtension(exe, ".args.txt"), args);
    }
}
