/*
 * Handles the file side of replacing the running launcher. TryRename moves the current executable
 * aside to a .old name, TryRestore moves that backup back, CleanupBackups later deletes leftover
 * backups, and GetFileVersion reads an executable's FileVersion. Backups share the pattern "<exe
 * name>.old*", which ties the names TryRename picks to the files CleanupBackups deletes. Failures
 * are logged through Logger and reported as false or null rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

/// <summary>
/// 启动器自更新辅助 (不负责下载，只负责改名 / 恢复 / 清理 / 版本判定)。
///
/// 模式：
///   1. 新版本下载到临时文件
///   2. 下载成功后 Rename 自身到 FreeStyle2_Launcher.exe.old
///      (本进程仍持有旧句柄继续运行到 exit)
///   3. 新文件放到原名后启动新版本
///   4. 新版本启动首件事 CleanupBackups 删除 .old*
///
/// 新版本启动失败时调 TryRestore，把 .old 改回原名。
/// </summary>
internal static class LauncherSelfUpdate
{
    private const string BackupExtension = ".old";
    /// <summary>
    /// Caps TryRename at ten names: ".old", then ".old.1" through ".old.9".
    /// </summary>
    private const int MaxBackupCandidates = 10;     // Exe.old ... Exe.old.9
    private const int CleanupRetryCount   = 10;     // 极端锁定时后台重试次数
    private const int CleanupRetryDelayMs = 500;

    /// <summary>
    /// 清理上一次自更新留下的备份文件。
    /// 主线程同步尝试一次，失败则后台异步重试，不阻塞启动。
    /// </summary>
    public static void CleanupBackups()
    {
        // One synchronous attempt first; a background thread retries only if some backup could not
        // be deleted.
        if (TryDeleteBackups(logFailure: true)) return;

        // IsBackground lets the process exit without waiting for the retries.
        new Thread(() =>
        {
            for (int i = 0; i < CleanupRetryCount; i++)
            {
                Thread.Sleep(CleanupRetryDelayMs);
                // Up to 10 retries 500 ms apart, about 5 s in all; only the last attempt logs
                // per-file failures, which keeps the log from repeating.
                if (TryDeleteBackups(logFailure: (i == CleanupRetryCount - 1)))
                    return;
            }
            Logger.LogFile("[LauncherUpdate] backup still locked, will retry on next start",
                Logger.LogLevel.Info);
        }) { IsBackground = true }.Start();
    }

    private static bool TryDeleteBackups(bool logFailure)
    {
        try
        {
            string selfPath = Assembly.GetExecutingAssembly().Location;
            string dir      = Path.GetDirectoryName(selfPath);
            // No directory to search counts as done, so no retry thread starts.
            if (string.IsNullOrEmpty(dir)) return true;

            // The wildcard also matches numbered backups such as ".old.3".
            string pattern = Path.GetFileName(selfPath) + BackupExtension + "*";
            int failCount = 0;
            foreach (string backup in Directory.GetFiles(dir, pattern))
            {
                try
                {
                    File.Delete(backup);
                }
                catch (Exception ex)
                {
                    failCount++;
                    if (logFailure)
                        Logger.LogFile(string.Format("[LauncherUpdate] backup delete failed: {0} ex={1}",
                            Path.GetFileName(backup), ex.Message), Logger.LogLevel.Info);
                }
            }
            // True only when every matching file was deleted; no matches also gives true.
            return failCount == 0;
        }
        catch (Exception ex)
        {
            Logger.LogFile(string.Format("[LauncherUpdate] CleanupBackups failed: {0}", ex.Message),
                Logger.LogLevel.Info);
            // An enumeration failure also returns true, so CleanupBackups starts no retry thread
            // for it.
            return true;
        }
    }

    /// <summary>
    /// 把当前启动器改名为 *.old。备份名已存在且删除失败时自动追加后缀避免 File.Move 冲突。
    /// 调用时刻文件仍被本进程持有，但 Windows 允许持有者重命名自身文件。
    /// </summary>
    public static bool TryRename(string launcherPath, out string backupPath)
    {
        backupPath = null;
        for (int i = 0; i < MaxBackupCandidates; i++)
        {
            // i = 0 gives launcherPath + ".old"; i = 3 gives launcherPath + ".old.3".
            string candidate = (i == 0)
                ? launcherPath + BackupExtension
                : string.Format("{0}{1}.{2}", launcherPath, BackupExtension, i);
            if (File.Exists(candidate))
            {
                try
                {
                    // A stale backup is deleted first because File.Move does not overwrite; if it
                    // is locked, the next numbered name is tried.
                    File.Delete(candidate);
                }
                catch (Exception ex)
                {
                    Logger.LogFile(string.Format("[LauncherUpdate] backup name in use: {0} ex={1}",
                        Path.GetFileName(candidate), ex.Message), Logger.LogLevel.Info);
                    continue;
                }
            }
            try
            {
                File.Move(launcherPath, candidate);
                backupPath = candidate;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogFile(string.Format("[LauncherUpdate] rename failed → {0} ex={1}",
                    Path.GetFileName(candidate), ex.Message), Logger.LogLevel.Info);
            }
        }
        // All ten names failed, and backupPath stays null.
        return false;
    }

    /// <summary>把备份恢复成原名 (启动新版本失败的 recovery 路径)。</summary>
    public static bool TryRestore(string launcherPath, string backupPath)
    {
        if (string.IsNullOrEmpty(backupPath) || !File.Exists(backupPath)) return false;
        try
        {
            // Removes whatever occupies the original name so the move back can succeed.
            if (File.Exists(launcherPath)) File.Delete(launcherPath);
            File.Move(backupPath, launcherPath);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogFile(string.Format("[LauncherUpdate] restore failed: {0} ex={1}",
                    Path.GetFileName(backupPath), ex.Message), Logger.LogLevel.Info);
            return false;
        }
    }

    /// <summary>
    /// 读取 exe 的 FileVersion，用于自更新版本判定。
    /// 先复制到临时目录再读取，读取后删除临时副本；失败返回 null。
    /// </summary>
    public static string GetFileVersion(string filePath)
    {
        string tempCopy = null;
        try
        {
            if (!File.Exists(filePath)) return null;

            // The copy's name includes the process id, so launchers running at once do not share
            // one temporary copy.
            tempCopy = Path.Combine(Path.GetTempPath(),
                string.Format("{0}.{1}.verchk", Path.GetFileName(filePath), Process.GetCurrentProcess().Id));
            File.Copy(filePath, tempCopy, true);
            return FileVersionInfo.GetVersionInfo(tempCopy).FileVersion;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // The finally runs on every path, including the successful return, so the copy is
            // removed whenever its deletion succeeds.
            if (!string.IsNullOrEmpty(tempCopy))
            {
                try
                {
                    if (File.Exists(tempCopy)) File.Delete(tempCopy);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
