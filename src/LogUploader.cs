/*
 * Uploads a copy of the log at Logger.LogPath to an FTP server in the background; only the first
 * StartUpload call in a process starts an upload. StartUpload runs Upload on a thread-pool task,
 * and WaitForCompletion gives that task up to three seconds. Upload decrypts host, user and
 * password through GameResourceManager.DecryptCommandLineParam, copies the log to a temporary
 * file, creates the remote folder chain one level at a time, then stores the copy under a
 * time-and-member-id name. Every failure is swallowed, so callers see only a task that ends.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Patch;

internal static class LogUploader
{
    private const string FtpHostEnc = "0f1c2517e4c5ab57986d75044dee9589";
    private const string FtpUserEnc = "96eb846eee2d05203a7539a3a14e7212";
    private const string FtpPassEnc = "3c5001ed8b0fb1c77450e7493518e9dd";
    private const int FtpPort = 14147;
    private const string FtpRoot = "FS2C_LAUNCHER";

    private const int RequestTimeoutMs = 10000;
    private const int UploadWaitMs = 3000;
    /// <summary>
    /// Set on the first call even if starting the task fails, so later calls never retry.
    /// </summary>
    private static bool _started;

    public static Task StartUpload(string memberId)
    {
        // Later calls return null, which WaitForCompletion accepts.
        if (_started) return null;
        _started = true;

        try
        {
            return Task.Run(() => Upload(memberId));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void WaitForCompletion(Task task)
    {
        if (task == null) return;
        try
        {
            // Waits at most 3 s and returns whether or not the upload finished, leaving the task
            // running; exceptions from Wait are ignored.
            task.Wait(UploadWaitMs);
        }
        catch (Exception)
        {
        }
    }

    private static void Upload(string memberId)
    {
        string tempLog = null;
        try
        {
            string host = GameResourceManager.DecryptCommandLineParam(FtpHostEnc);
            string user = GameResourceManager.DecryptCommandLineParam(FtpUserEnc);
            string pass = GameResourceManager.DecryptCommandLineParam(FtpPassEnc);
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                return;
            }

            string logPath = Logger.LogPath;
            if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath))
            {
                return;
            }

            tempLog = Path.Combine(Path.GetTempPath(), string.Format("fslog_{0:N}.tmp", Guid.NewGuid()));
            // Uploading a copy leaves the live log free for Logger's appends during the transfer.
            File.Copy(logPath, tempLog, true);

            DateTime now = DateTime.Now;
            string gameDirName = "FreeStyle2Classic";
            string dateDir = now.ToString("yyyyMMdd");
            // E.g. at 14:05:09 with member id "ab-12" the name is "<yyyyMMdd>_140509_ab12.log".
            string remoteFile = string.Format("{0}_{1}.log", now.ToString("yyyyMMdd_HHmmss"), SanitizeMemberId(memberId));

            string ftpBase = string.Format("ftp://{0}:{1}/", host, FtpPort);
            NetworkCredential credentials = new NetworkCredential(user, pass);
            string gameDirPath = FtpRoot + "/" + gameDirName;
            string dateDirPath = gameDirPath + "/" + dateDir;

            // FTP MKD creates one level per request, so each parent is made before its child.
            EnsureDirectory(ftpBase + FtpRoot, credentials);
            EnsureDirectory(ftpBase + gameDirPath, credentials);
            EnsureDirectory(ftpBase + dateDirPath, credentials);
            UploadFile(ftpBase + dateDirPath + "/" + remoteFile, credentials, tempLog);
            return;
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            try
            {
                if (tempLog != null && File.Exists(tempLog))
                    File.Delete(tempLog);
            }
            catch (Exception)
            {
            }
        }
    }

    private static void EnsureDirectory(string url, NetworkCredential credential)
    {
        try
        {
            FtpWebRequest request = CreateRequest(url, credential, WebRequestMethods.Ftp.MakeDirectory);
            using (request.GetResponse()) { }
        }
        catch (WebException)
        {
            // Directory may already exist
        }
    }

    private static void UploadFile(string url, NetworkCredential credential, string localPath)
    {
        byte[] bytes = File.ReadAllBytes(localPath);
        FtpWebRequest request = CreateRequest(url, credential, WebRequestMethods.Ftp.UploadFile);
        // The whole file is read into memory and its length sent up front.
        request.ContentLength = bytes.Length;

        using (Stream s = request.GetRequestStream())
        {
            s.Write(bytes, 0, bytes.Length);
        }

        // The response completes the transfer; a failure here throws into Upload's catch.
        using (request.GetResponse()) { }
    }

    private static FtpWebRequest CreateRequest(string url, NetworkCredential credential, string method)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.Credentials = credential;
        // TLS, passive mode, binary transfer and no connection reuse, with 10 s timeouts per request.
        request.EnableSsl = true;
        request.UsePassive = true;
        request.UseBinary = true;
        request.KeepAlive = false;
        request.Timeout = RequestTimeoutMs;
        request.ReadWriteTimeout = RequestTimeoutMs;
        return request;
    }

    private static string SanitizeMemberId(string memberId)
    {
        if (string.IsNullOrEmpty(memberId))
            return "unknown";

        StringBuilder sb = new StringBuilder(memberId.Length);
        foreach (char ch in memberId)
        {
            // Keeps only letters and digits, capped at 32, e.g. "ab-12" becomes "ab12"; an id with
            // none of them becomes "unknown".
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);

            if (sb.Length >= 32)
                break;
        }

        return sb.Length > 0 ? sb.ToString() : "unknown";
    }
}
