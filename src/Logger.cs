/*
 * Writes Info-level lines to launcher.log beside the executable and drops DevLog lines. The static
 * constructor deletes any previous log, so each run starts a fresh file, then writes a session
 * header with the launcher version and Windows details. Each LogFile call opens, appends and
 * closes the file under a lock, and any write error is ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

public static class Logger
{
    private static readonly string _logPath;
    private static readonly object _sync;

    /// <summary>
    /// Full path of the active log file (for user-facing report text).
    /// </summary>
    public static string LogPath
    {
        get { return _logPath; }
    }

    static Logger()
    {
        _logPath = InitLogPath("launcher.log");
        // Must be set before WriteSessionHeader, whose LogFile call locks on _sync; a null lock
        // object would throw and lose the header.
        _sync    = new object();
        WriteSessionHeader();
    }

    /// <summary>
    /// No-op (static constructor already ran). Retained for call-site compatibility.
    /// Logger has no null handle — open-per-write.
    /// </summary>
    public static void EnsureInitialized()
    {
        if (string.IsNullOrEmpty(_logPath))
            LogFile("[Session] log path unavailable", LogLevel.Info);
    }

    private static void WriteSessionHeader()
    {
        try
        {
            string launcherVer = FileVersionInfo.GetVersionInfo(
                Assembly.GetExecutingAssembly().Location).FileVersion;

            string productName = null, buildNumber = null, displayVersion = null;
            object ubr = null;
            using (RegistryKey nt = Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                if (nt != null)
                {
                    productName    = nt.GetValue("ProductName")      as string;
                    buildNumber    = nt.GetValue("CurrentBuildNumber") as string;
                    // DisplayVersion is read first, and ReleaseId is used when it is absent.
                    displayVersion = (nt.GetValue("DisplayVersion") as string)
                                  ?? (nt.GetValue("ReleaseId")      as string);
                    // UBR is kept as an object and appended to the build, e.g. build 22631 with
                    // UBR 3007 gives "22631.3007".
                    ubr            = nt.GetValue("UBR");
                }
            }

            // Win11 detection — ProductName registry retains "Windows 10" literal on
            // some Win11 builds; authoritative source is CurrentBuildNumber >= 22000.
            int buildInt;
            if (productName != null && int.TryParse(buildNumber, out buildInt) && buildInt >= 22000)
                productName = productName.Replace("Windows 10", "Windows 11");

            string fullBuild = ubr != null
                ? string.Format("{0}.{1}", buildNumber, ubr)
                : (buildNumber ?? "?");

            LogFile(string.Format(
                "[Session] launcher={0} os={1} build={2} display={3} os64={4}",
                launcherVer ?? "?",
                productName ?? "?",
                fullBuild,
                displayVersion ?? "?",
                Environment.Is64BitOperatingSystem),
                LogLevel.Info);
        }
        catch (Exception) { }
    }

    private static string InitLogPath(string fileName)
    {
        string exeDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                        ?? ".";
        string path = System.IO.Path.Combine(exeDir, fileName);

        try
        {
            // Deleting the previous run's log keeps the file to one session; a file that cannot be
            // deleted is kept and appended to.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception) { }

        return path;
    }

    public enum LogLevel
    {
        DevLog = 0,
        Info   = 1,
    }

    public static void LogFile(string text, LogLevel level = LogLevel.DevLog)
    {
        // DevLog messages are discarded without any IO; only Info reaches the file.
        if (level == LogLevel.DevLog) return;

        try
        {
            string line = string.Format("[{0}] {1}\r\n",
                DateTime.Now.ToString("yy-MM-dd HH:mm:ss"), text);

            // The lock keeps appends from this process's threads from overlapping on the same
            // file.
            lock (_sync)
            {
                File.AppendAllText(_logPath, line);
            }
        }
        catch (Exception) { }
    }
}
