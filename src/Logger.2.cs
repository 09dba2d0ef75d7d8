using System;
using System.IO;
using System.Reflection;

public static class Logger
{
    public enum LogLevel
    {
        DevLog = 0,
        Info = 1,
    }

    private static readonly string _logPath = InitLogPath("launcher.log");
    private static readonly object _sync = new object();

    private static string InitLogPath(string fileName)
    {
        string baseDir = Path.GetDirectoryName(
            Assembly.GetExecutingAssembly().Location) ?? ".";
        string path = Path.Combine(baseDir, fileName);
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
        return path;
    }

    public static void LogFile(string text, LogLevel level = LogLevel.DevLog)
    {
        if (level == LogLevel.DevLog) return;
        try
        {
            string line = string.Format("[{0}] {1}\r\n",
                DateTime.Now.ToString("yy-MM-dd HH:mm:ss"), text);
            lock (_sync)
            {
                File.AppendAllText(_logPath, line);
            }
        }
        catch (Exception) { }
    }

}
