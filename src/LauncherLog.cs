/*
 * Appends timestamped lines to LauncherLog.txt beside the executable, but only when devconfig.dat
 * in that folder has a nonzero LauncherLog value under [OPTION]. The check runs once during static
 * initialization, so a changed setting takes effect only after a restart.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// 启动器诊断日志 (LauncherLog.txt)。
/// 仅当 devconfig.dat 的 [OPTION] LauncherLog=1 时输出；未启用时所有方法
/// 仅做一次布尔检查即返回，对正常流程无任何 IO 开销。
/// 日志位置：启动器 exe 所在目录 LauncherLog.txt (追加写入，open-per-write)。
/// </summary>
public static class LauncherLog
{
    /// <summary>直接读取 devconfig.dat 的 [OPTION] LauncherLog，避免依赖加载状态。</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileInt(string lpAppName,
        string lpKeyName, int nDefault, string lpFileName);

    private static readonly string _baseDir =
        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
    private static readonly string _logPath = Path.Combine(_baseDir, "LauncherLog.txt");
    /// <summary>
    /// Declared after _baseDir because static fields initialize in textual order and CheckEnabled
    /// reads _baseDir.
    /// </summary>
    private static readonly bool _enabled = CheckEnabled();
    private static readonly object _sync = new object();

    private static bool CheckEnabled()
    {
        try
        {
            string devCfg = Path.Combine(_baseDir, "devconfig.dat");
            // GetPrivateProfileInt returns the default 0 when the file or key is missing, so
            // logging stays off.
            return GetPrivateProfileInt("OPTION", "LauncherLog", 0, devCfg) != 0;
        }
        catch
        {
            return false;
        }
    }

    public static void Write(string stage, string message)
    {
        if (!_enabled) return;
        // The lock serializes appends from concurrent threads; a failed write is dropped, so Write
        // never throws to callers.
        lock (_sync)
        {
            try
            {
                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}\r\n",
                    DateTime.Now, stage, message);
                File.AppendAllText(_logPath, line);
            }
            catch { }
        }
    }
}
