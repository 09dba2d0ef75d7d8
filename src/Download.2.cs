/*
 * Downloads patch files, patch lists and version replies for the patch flow over one shared
 * HttpClient, whose User-Agent, TLS flag and connection limit the static constructor sets up.
 * DownloadAsyncFile and RequestGetAsyncPacket each hold a slot of a per-instance five-slot
 * semaphore while a request runs. They rewrite http to https while the session allows it and retry
 * with a growing delay. A failed https attempt turns https off for all instances for the rest of
 * the process, and the same attempt is repeated over http without using a retry. Failures become
 * short reason strings that are mapped to ErrorCode values for StepManager.Instance.ExitProcess.
 * TryDownloadOptional is the exception: it returns false instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Patch.Models;

internal class Download
{
    /// <summary>
    /// Limit on counted attempts. In the https-aware loops, an https failure does not count, so one
    /// call can make up to 8 plain-http attempts plus one https attempt.
    /// </summary>
    private const int maxRetries = 8;
    private const int MaxRetryDelayMs = 10000;
    private const int ConnectionLimit = 5;
    private const int StreamBufferSize = 81920;
    /// <summary>
    /// Shared by every instance and only incremented when a response carries an Age header. After
    /// MaxRespLog such responses, those headers stop being logged until FinalCheckCycle reaches
    /// RespLogFromCycle.
    /// </summary>
    private static int _respLogCount = 0;
    private const int MaxRespLog = 20;
    private const int RespLogFromCycle = 3;

    // HTTPS (TLS 1.2) 사용 OS 임계값 — Windows 7 이상
    private static readonly Version MinHttpsOSVersion = new Version(6, 1);

    // 세션 단위 HTTPS 폐기 — https 실패 시 http 로 fallback.
    private static volatile bool _httpsDisabled = false;
    /// <summary>
    /// True only while no https failure has been seen in this process and the OS version is at
    /// least 6.1. Once _httpsDisabled is set, every later ResolveScheme call leaves URLs on http.
    /// </summary>
    private static bool UseHttps
    {
        get { return !_httpsDisabled && System.Environment.OSVersion.Version >= MinHttpsOSVersion; }
    }

    // mkdir/delete 디버그 로그 카운터 (사용자 PC 디버깅용 throttle)
    private static int _mkdirFailLogCount = 0;
    /// <summary>
    /// Only the first five mkdir and pre-delete failures are logged. The counters keep rising after
    /// that, so the limit holds for the whole process, not per file.
    /// </summary>
    private const int MaxMkdirFailLog = 5;
    private static int _deleteFailLogCount = 0;
    private const int MaxDeleteFailLog = 5;

    /// <summary>
    /// Static, so one connection pool and one set of default headers serve every Download instance.
    /// Its 15-minute Timeout surfaces as TaskCanceledException, which the callers classify as
    /// "timeout".
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    // HTTP 요청 헤더에 사용할 Launcher 버전 (캐시된 1회 계산).
    // 서버 측에서 어떤 Launcher 버전이 패치 요청을 보내는지 식별하기 위함.
    // 값은 실행 중인 이진의 FileVersion.
    // 취득 실패 시 "0.0.0.0".
    static Download()
    {
        // Fallback sent in the User-Agent when the assembly has no FileVersion or the lookup
        // throws.
        string versionForUa = "0.0.0.0";
        try
        {
            string fileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            if (!string.IsNullOrEmpty(fileVer)) versionForUa = fileVer;
        }
        catch { /* 기본값 유지 */ }
        // TryAddWithoutValidation lets the product/version string be set without the header parser
        // rejecting unusual version text.
        SharedHttpClient.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", "UniLauncher/" + versionForUa);

        // 구형 .NET / Windows 7 에서 TLS 1.2 가 기본 비활성화 가능 — HTTPS 업그레이드 안전판
        try
        {
            // The flag is OR-ed in, so protocols already enabled stay enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        catch { /* TLS 설정 실패해도 HTTP 기본으로 fallback */ }

        // Raises the per-endpoint limit to the semaphore size only if it is lower, so the five
        // concurrent requests are not queued by ServicePointManager. A larger existing value is
        // kept.
        if (ServicePointManager.DefaultConnectionLimit < ConnectionLimit)
            ServicePointManager.DefaultConnectionLimit = ConnectionLimit;
    }

    // 호출부가 http:// 로 넘겨도 UseHttps 조건에서 https:// 로 변환 (실패 시 http 로 retry).
    // query string, port, path 는 그대로 유지. URL 상수(Web/CDN)는 건드리지 않음.
    private static string ResolveScheme(string url)
    {
        if (UseHttps && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return "https://" + url.Substring("http://".Length);
        return url;
    }

    private static void DisableHttpsForSession(string localPath, int statusCode, string reason)
    {
        // Only the first failure is logged. Later https failures from concurrent downloads return
        // here without logging again.
        if (_httpsDisabled) return;
        _httpsDisabled = true;
        Logger.LogFile($"[Download] https failed → http for session file={System.IO.Path.GetFileName(localPath)} status={statusCode} reason={reason}", Logger.LogLevel.Info);
    }

    /// <summary>
    /// Format templates with a {0} slot for the relative path. SendVersion uses Web, and the file
    /// and list requests use CDN.
    /// </summary>
    public string Web = "http://127.0.0.1:8000/{0}";
    public string CDN = "http://127.0.0.1:8000/{0}";

    /// <summary>
    /// Per instance, so the five-request cap applies only to calls made through the same Download
    /// object.
    /// </summary>
    private SemaphoreSlim Semaphore = new SemaphoreSlim(ConnectionLimit);

    public Download(string path)
    {
        CDN = $"http://{path}/" + "{0}";
    }

    // 로컬 다운로드 대상 경로의 부모 폴더가 없으면 생성. 실패 시 false + reason 반환.
    // reason 은 ClassifyDownloadFailure 와 동일 분류(IO/Permission/Disk 구분).
    // 폴더 생성 실패는 영구 환경 장애일 가능성이 있으므로 retry 무의미.
    private static bool TryEnsureDirectory(string localPath, out string reason)
    {
        // A null or empty path and a bare file name with no directory part both count as success,
        // because there is nothing to create.
        reason = null;
        if (string.IsNullOrEmpty(localPath)) return true;
        string dir = Path.GetDirectoryName(localPath);
        if (string.IsNullOrEmpty(dir)) return true;
        if (Directory.Exists(dir)) return true;

        try
        {
            Directory.CreateDirectory(dir);
            return true;
        }
        catch (Exception ex)
        {
            // Status 0 is passed so the reason comes from the exception type alone, giving
            // "io-denied", "io-locked", "io-diskfull", "io" or "other".
            reason = ClassifyDownloadFailure(ex, 0);
            if (Interlocked.Increment(ref _mkdirFailLogCount) <= MaxMkdirFailLog)
                Logger.LogFile($"[Download] mkdir fail file={Path.GetFileName(localPath)} reason={reason} ex={ex.GetType().Name} hr=0x{unchecked((uint)ex.HResult):X8}", Logger.LogLevel.Info);
            return false;
        }
    }

    // 호출부 합류용: 폴더 생성 실패 시 즉시 ExitProcess 하고 false 반환.
    // 호출 즉시 return/break 해야 함.
    private static bool EnsureDirectoryExists(string localPath)
    {
        // Any reason without its own mapping, such as plain "io" or "other", ends up as
        // ERR_LOCAL_ACCESS_DENIED.
        if (TryEnsureDirectory(localPath, out string reason)) return true;
        StepManager.Instance.ExitProcess(
            ResolveExitCode(reason, ErrorCode.ERR_LOCAL_ACCESS_DENIED),
            FormatExitDetail(Path.GetFileName(localPath), reason));
        return false;
    }

    public async void TestDownloadAsyncFile(Action completeAction)
    {
        if (!EnsureDirectoryExists("C:\\WPF\\Patch\\Patch\\bin\\x64\\Debug\\plist\\itemshop.xlsx")) return;

        // Sends a GET with a C_Length header and writes the whole body to a fixed local file. The
        // callback runs inside the using block, after the copy finishes and before the file stream
        // is closed.
        var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8000/vlist");
        request.Headers.Add("C_Length", "0");

        using (HttpResponseMessage response = await SharedHttpClient.SendAsync(request))
        {
            response.EnsureSuccessStatusCode();

            using (Stream contentStream = await response.Content.ReadAsStreamAsync(), filestream = new FileStream("C:\\WPF\\Patch\\Patch\\bin\\x64\\Debug\\plist\\itemshop.xlsx", FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await contentStream.CopyToAsync(filestream);

                if (completeAction != null) completeAction.Invoke();
            }
        }
    }

    public void SendVersion(string version, Action<PatchListData> completeAction)
    {
        // Posts the text "version: " + version to the Web "VersionCheck" URL. The reply starts
        // with a marshalled BaseNetworkData header.
        var url = string.Format(Web, "VersionCheck");
        RequestPostAsyncPacket(url, "version: " + version, (BaseNetworkData returnData, byte[] buffer) =>
        {
            PatchListData pData = null;

            switch ((ResMsg)returnData.ResCode)
            {
                case ResMsg.MSG_ROWPATCH:
                    pData = new PatchListData();

                    // The header size is the offset of the text payload. With a header of N bytes,
                    // the rest of the buffer from byte N onward is decoded as ASCII patch-list
                    // text.
                    int index = Marshal.SizeOf(returnData);
                    pData.SetContentsString(Encoding.ASCII.GetString(buffer, index, buffer.Length - index));
                    break;
                // MSG_RESOURCE_DIFF, MSG_ROWPATCH_ERROR and any unlisted code leave pData null,
                // and the callback still runs with that null.
                case ResMsg.MSG_RESOURCE_DIFF:
                    break;
                case ResMsg.MSG_ROWPATCH_ERROR:
                    break;
            }

            if (completeAction != null)
                completeAction.Invoke(pData);
        });
    }

    public void RequestPLPacketAsync(string pathURL, Action<PatchListData> completeAction)
    {
        // The list is fetched through RequestGetAsyncPacket, which always adds no-cache headers.
        // The whole body is decoded as ASCII, so bytes above 127 turn into '?'.
        RequestGetAsyncPacket(string.Format(CDN, pathURL), (byte[] buffer) =>
        {
            PatchListData pData = new PatchListData();
            pData.SetContentsString(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
            if (completeAction != null)
                completeAction.Invoke(pData);
        });
    }

    public void DownloadAsyncResource(string pathURL, string localPath, Action<string, float, float> completeAction)
    {
        // If the folder cannot be created, ExitProcess has already been requested, so no download
        // starts.
        if (!EnsureDirectoryExists(localPath)) return;
        DownloadAsyncFile(string.Format(CDN, pathURL), localPath, completeAction);
    }

    // ─────────────────────────────────────────────────────────
    // 다운로드 결과 검증 헬퍼
    // ─────────────────────────────────────────────────────────

    private const int HrAccessDenied   = unchecked((int)0x80070005);
    /// <summary>
    /// HResult values that ClassifyDownloadFailure matches against IOException.HResult to tell
    /// denied, locked and disk-full cases apart from other I/O errors.
    /// </summary>
    private const int HrSharingViolation = unchecked((int)0x80070020);
    private const int HrLockViolation  = unchecked((int)0x80070021);
    private const int HrHandleDiskFull = unchecked((int)0x80070027);
    private const int HrDiskFull       = unchecked((int)0x80070070);

    private static string HeaderOrNa(HttpResponseMessage response, string name)
    {
        IEnumerable<string> values;
        // Response headers are checked first, then content headers, because HttpClient keeps
        // entity headers such as Last-Modified on Content. Multiple values are joined with commas.
        if (response.Headers.TryGetValues(name, out values))
            return string.Join(",", values);
        if (response.Content != null && response.Content.Headers.TryGetValues(name, out values))
            return string.Join(",", values);
        return "n/a";
    }

    private static bool IsNoCacheTarget(string localPath)
    {
        // Selects files matched by extension, exact name or name prefix. Names are compared
        // case-insensitively, so "Catalog_1.bin" and "SETTINGS.JSON" both match.
        string fileName = Path.GetFileName(localPath);
        if (string.IsNullOrEmpty(fileName)) return false;
        return fileName.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".hex", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("settings.json", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("catalog", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("LauncherUpdate.exe", StringComparison.OrdinalIgnoreCase);
    }

    private static HttpRequestMessage BuildRequest(string url, bool noCache)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Without noCache the request is a plain GET with only the client's default headers.
        if (!noCache) return request;

        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        request.Headers.Pragma.ParseAdd("no-cache");
        return request;
    }

    // 재시도 전 로컬 잔재 정리 — FileMode.Create 직전에 호출해 racing/read-only 문제 완화
    // 실패해도 throw 하지 않음 (FileStream 다음 단계에서 다시 시도됨)
    private static void TryDeleteBeforeWrite(string localPath)
    {
        try
        {
            // The read-only bit is cleared first, because File.Delete throws on a read-only file.
            if (!File.Exists(localPath)) return;
            FileAttributes attrs = File.GetAttributes(localPath);
            if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                File.SetAttributes(localPath, attrs & ~FileAttributes.ReadOnly);
            File.Delete(localPath);
        }
        catch (Exception ex)
        {
            if (Interlocked.Increment(ref _deleteFailLogCount) <= MaxDeleteFailLog)
                Logger.LogFile($"[Download] pre-delete fail file={Path.GetFileName(localPath)} ex={ex.Message}", Logger.LogLevel.Info);
        }
    }

    // 옵셔널 다운로드 — 실패 시 ExitProcess 없이 false 반환. 로컬 잔재도 best-effort 삭제.
    public async Task<bool> TryDownloadOptional(string pathURL, string localPath)
    {
        // A folder failure returns false without ExitProcess. The out reason is discarded.
        if (!TryEnsureDirectory(localPath, out _)) return false;

        string baseUrl = string.Format(CDN, pathURL);
        int retryCount = 0;
        int statusCode = 0;
        Exception lastEx = null;

        while (true)
        {
            // Reset on every attempt. A network failure with no response then reads as 0, and the
            // retry test treats it as not a 4xx.
            statusCode = 0;
            string requestUrl = ResolveScheme(baseUrl);
            bool useHttps = requestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            try
            {
                using (var request = BuildRequest(requestUrl, IsNoCacheTarget(localPath)))
                using (HttpResponseMessage response = await SharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    // The status is captured before EnsureSuccessStatusCode throws, so the catch
                    // below can tell a 404 (not retried) from a 503 (retried).
                    statusCode = (int)response.StatusCode;
                    response.EnsureSuccessStatusCode();
                    TryDeleteBeforeWrite(localPath);
                    using (Stream contentStream = await response.Content.ReadAsStreamAsync(),
                                  filestream = new FileStream(localPath, FileMode.Create, FileAccess.Write,
                                                              FileShare.None, StreamBufferSize, true))
                    {
                        await contentStream.CopyToAsync(filestream, StreamBufferSize);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                // Retried: HttpRequestException outside 4xx, and any IOException, which includes a
                // write or read failure mid-copy. Over http a timeout (TaskCanceledException) is
                // not retried and ends the loop on the first occurrence.
                bool retryable =
                    (ex is HttpRequestException && !(statusCode >= 400 && statusCode < 500)) ||
                    ex is IOException;
                // Any https failure is forced retryable and does not count. Because https is now
                // off, the next pass uses http after a 0 ms delay, since GetRetryDelayMs(0) is 0.
                if (useHttps) { DisableHttpsForSession(localPath, statusCode, ex.Message); retryable = true; }
                else retryCount++;
                // Over http the loop ends after the 8th counted failure. For example, failures at
                // retryCount 1 to 7 wait 2, 4, 6, 8, 10, 10 and 10 seconds.
                if (!retryable || retryCount >= maxRetries) break;
                Logger.LogFile($"[Retry] TryDownload {retryCount}/{maxRetries} url={requestUrl} status={statusCode} msg={ex.Message} inner={ex.InnerException?.Message}", Logger.LogLevel.DevLog);
                await Task.Delay(GetRetryDelayMs(retryCount));
            }
        }

        Logger.LogFile($"[TryDownload] fail file={Path.GetFileName(localPath)} reason={ClassifyDownloadFailure(lastEx, statusCode)} tries={retryCount}", Logger.LogLevel.Info);
        try
        {
            // Removes a partly written file, so a failed optional download leaves nothing behind.
            // A failed delete is only logged.
            if (File.Exists(localPath)) File.Delete(localPath);
        }
        catch (Exception delEx)
        {
            Logger.LogFile($"[TryDownload] cleanup fail local={localPath} ex={delEx.Message}", Logger.LogLevel.DevLog);
        }
        return false;
    }

    private static string ClassifyDownloadFailure(Exception ex, int statusCode)
    {
        // An HTTP status of 400 or more wins over the exception type. A 404 HttpRequestException
        // gives "http-404", not "network".
        if (statusCode >= 400)                                  return $"http-{statusCode}";
        if (ex is TaskCanceledException)                        return "timeout";
        if (ex is HttpRequestException)                         return "network";
        if (ex is UnauthorizedAccessException)                  return "io-denied";
        // For IOException the HResult picks the subtype, and any other HResult gives plain "io".
        if (ex is IOException)
        {
            int hr = ex.HResult;
            switch (hr)
            {
                case HrAccessDenied:                            return "io-denied";
                case HrSharingViolation:
                case HrLockViolation:                           return "io-locked";
                case HrHandleDiskFull:
                case HrDiskFull:                                return "io-diskfull";
                default:                                        return "io";
            }
        }
        return "other";
    }

    /// <summary>
    /// Only the three local I/O reasons have their own codes. "network", "timeout", "http-NNN",
    /// "io" and "other" all return the caller's fallback.
    /// </summary>
    private static ErrorCode ResolveExitCode(string reason, ErrorCode fallback)
    {
        switch (reason)
        {
            case "io-locked":   return ErrorCode.ERR_LOCAL_FILE_LOCKED;
            case "io-diskfull": return ErrorCode.ERR_LOCAL_DISK_FULL;
            case "io-denied":   return ErrorCode.ERR_LOCAL_ACCESS_DENIED;
            default:            return fallback;
        }
    }

    private static string FormatExitDetail(string fileName, string reason)
    {
        // For example, ("a.bin", "io-diskfull") gives "a.bin, io-diskfull".
        return $"{fileName}, {reason}";
    }

    private async void DownloadAsyncFile(string pathURL, string localPath, Action<string, float, float> completeAction)
    {
        int retryCount = 0;
        // 마지막 시도의 received 정보 — 완료 콜백 스코프 밖으로 흘려보내기 위해 루프 바깥 선언.
        bool received = false;
        float receivedMb = 0f;

        while (retryCount < maxRetries)
        {
            bool semaphoreAcquired = false;
            int statusCode = 0;
            // Resolved on each pass, so after an https failure elsewhere in the process the next
            // attempt here goes out over http.
            string requestUrl = ResolveScheme(pathURL);
            bool useHttps = requestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            try
            {
                // The slot is held for the whole request and file write. It is released in finally
                // before the retry delay, so waiting to retry does not block the other downloads.
                await Semaphore.WaitAsync();
                semaphoreAcquired = true;

                // no-cache 대상 파일이거나 최종 검사 재시도 중이면 캐시 우회 헤더를 붙여 요청한다.
                bool noCache = IsNoCacheTarget(localPath) || StepManager.Instance.FinalCheckCycle > 0;

                using (var request = BuildRequest(requestUrl, noCache))
                using (HttpResponseMessage response = await SharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    statusCode = (int)response.StatusCode;
                    response.EnsureSuccessStatusCode();
                    long totalLength = response.Content.Headers.ContentLength ?? -1L;

                    // From cycle RespLogFromCycle on, every response is logged. Before that, only
                    // responses carrying an Age header are logged, and only up to MaxRespLog of
                    // them process-wide. The && keeps the counter from moving for responses
                    // without Age.
                    if (StepManager.Instance.FinalCheckCycle >= RespLogFromCycle
                        || (response.Headers.Contains("Age") && Interlocked.Increment(ref _respLogCount) <= MaxRespLog))
                    {
                        string age = response.Headers.Contains("Age")
                            ? string.Join(",", response.Headers.GetValues("Age"))
                            : "n/a";
                        string xcache = response.Headers.Contains("X-Cache")
                            ? string.Join(",", response.Headers.GetValues("X-Cache"))
                            : "n/a";
                        Logger.LogFile($"[Download] resp file={Path.GetFileName(localPath)} len={totalLength} age={age} xcache={xcache} cycle={StepManager.Instance.FinalCheckCycle} etag={HeaderOrNa(response, "ETag")} lastmod={HeaderOrNa(response, "Last-Modified")} pop={HeaderOrNa(response, "X-Amz-Cf-Pop")} cfid={HeaderOrNa(response, "X-Amz-Cf-Id")} url={requestUrl}", Logger.LogLevel.Info);
                    }

                    // Declared size in MiB, floored at 0.1. For example, 5,242,880 bytes gives
                    // 5.0, and a missing Content-Length (-1) gives 0.1.
                    float mbLength = (totalLength / 1048576f);
                    if (mbLength < 0.1f) mbLength = 0.1f;

                    float downMb = 0f;

                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        // The old file is removed only after the response headers arrived with a
                        // success status. An HTTP error therefore leaves the previous local file
                        // untouched.
                        TryDeleteBeforeWrite(localPath);
                        using (var filestream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, StreamBufferSize, true))
                        {
                            byte[] buffer = new byte[StreamBufferSize];
                            long download = 0;
                            int lastPercentage = -1;
                            int read;

                            while ((read = await contentStream.ReadAsync(buffer, 0, StreamBufferSize)) > 0)
                            {
                                await filestream.WriteAsync(buffer, 0, read);
                                download += read;

                                downMb = (download / 1048576f) - 1f;
                                if (downMb < 0.1f) downMb = 0.01f;

                                int percentage = (int)(download * 100L / totalLength);
                                // lastPercentage starts at -1, so the first report comes at 5% or
                                // more. Later reports need a jump of more than 5 points over the
                                // last reported value, for example 5, then 11 or more.
                                if (percentage - lastPercentage > 5)
                                {
                                    lastPercentage = percentage;
                                    if (completeAction != null)
                                        completeAction(localPath, downMb, mbLength);
                                }
                            }

                            // Only checked when the server declared a length. The thrown
                            // IOException goes to the IOException catch and so takes the normal
                            // retry path.
                            if (totalLength >= 0L && download != totalLength)
                            {
                                // 서버 FIN 도달 전 연결 종료 (chunked 를 받다 중단되거나 Content-Length truncation).
                                // read==0 만으로는 정상 종료와 구분되지 않으므로 명시 검증 필요.
                                Logger.LogFile($"[Download] incomplete file={Path.GetFileName(localPath)} recv={download} declared={totalLength}", Logger.LogLevel.Info);
                                throw new IOException($"incomplete recv={download} declared={totalLength}");
                            }
                        }
                    }

                    // The final size reported to the callback is the declared size in MiB, the
                    // same value used for progress.
                    receivedMb = mbLength;
                    received = true;
                }

                // Leaves the retry loop only on success. Every failure path either continues to
                // the delay below or returns after ExitProcess.
                break;
            }
            catch (HttpRequestException httpEx)
            {
                // https TLS/네트워크 실패 → 세션 https 폐기, 동일 시도 http 재진입 (시도 횟수 증가 안 함)
                bool retryable = statusCode < 400 || !(statusCode >= 400 && statusCode < 500);
                if (useHttps) { DisableHttpsForSession(localPath, statusCode, httpEx.Message); retryable = true; }
                else retryCount++;
                // A 4xx over http exits with reason "http-4xx". Because ResolveExitCode has no
                // mapping for it, the code becomes ERR_NET_RESOURCE_FAIL.
                if (retryable && retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] HttpRequestException {retryCount}/{maxRetries} url={requestUrl} local={localPath} status={statusCode} msg={httpEx.Message} inner={httpEx.InnerException?.Message}", Logger.LogLevel.Info);
                    // 계속해서 DownloadAsyncFile 을 다시 호출한다. (while 루프 실행)
                }
                else
                {
                    Logger.LogFile("HttpRequestException ----local----- " + localPath + " __URL__ " + pathURL + " __status__ " + statusCode + " __ex__ " + httpEx.Message + " __inner__ " + httpEx.InnerException?.Message, Logger.LogLevel.DevLog);

                    string reason = ClassifyDownloadFailure(httpEx, statusCode);
                    Logger.LogFile($"[Download] fail file={Path.GetFileName(localPath)} reason={reason} hr=0x{httpEx.HResult:X8} tries={retryCount} inner={httpEx.InnerException?.Message ?? "n/a"}", Logger.LogLevel.Info);
                    StepManager.Instance.ExitProcess(ResolveExitCode(reason, ErrorCode.ERR_NET_RESOURCE_FAIL), FormatExitDetail(Path.GetFileName(localPath), reason));
                    return;
                }
            }
            catch (TaskCanceledException taskEx)
            {
                // A timeout over https also turns https off and is retried over http without being
                // counted.
                if (useHttps) DisableHttpsForSession(localPath, statusCode, taskEx.Message);
                else retryCount++;
                if (retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={requestUrl} local={localPath} hr=0x{taskEx.HResult:X8} msg={taskEx.Message}", Logger.LogLevel.Info);
                    // 계속해서 DownloadAsyncFile 을 다시 호출한다. (while 루프 실행)
                }
                else
                {
                    Logger.LogFile("TaskCanceledException ----local----- " + localPath + " __URL__ " + pathURL + " __ex__ " + taskEx.HResult.ToString() + "," + taskEx.Message, Logger.LogLevel.DevLog);

                    string reason = ClassifyDownloadFailure(taskEx, statusCode);
                    Logger.LogFile($"[Download] fail file={Path.GetFileName(localPath)} reason={reason} hr=0x{taskEx.HResult:X8} tries={retryCount} inner={taskEx.InnerException?.Message ?? "n/a"}", Logger.LogLevel.Info);
                    StepManager.Instance.ExitProcess(ResolveExitCode(reason, ErrorCode.ERR_NET_RESOURCE_FAIL), FormatExitDetail(Path.GetFileName(localPath), reason));
                    return;
                }
            }
            catch (IOException ioEx)
            {
                if (useHttps) DisableHttpsForSession(localPath, statusCode, ioEx.Message);
                else retryCount++;
                if (retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] IOException {retryCount}/{maxRetries} url={requestUrl} local={localPath} hr=0x{ioEx.HResult:X8} msg={ioEx.Message} inner={ioEx.InnerException?.Message}", Logger.LogLevel.Info);
                    // 계속해서 DownloadAsyncFile 을 다시 호출한다. (while 루프 실행)
                }
                else
                {
                    Logger.LogFile(string.Format("IOException ----local----- {0} __URL__ {1} __ex__ {2}  , {3}  , {4} ", localPath, pathURL, ioEx.HResult, ioEx.Message, ioEx.InnerException?.Message), Logger.LogLevel.DevLog);

                    string reason = ClassifyDownloadFailure(ioEx, statusCode);
                    Logger.LogFile($"[Download] fail file={Path.GetFileName(localPath)} reason={reason} hr=0x{ioEx.HResult:X8} tries={retryCount} inner={ioEx.InnerException?.Message ?? "n/a"}", Logger.LogLevel.Info);
                    StepManager.Instance.ExitProcess(ResolveExitCode(reason, ErrorCode.ERR_NET_RESOURCE_FAIL), FormatExitDetail(Path.GetFileName(localPath), reason));
                    return;
                }
            }
            catch (UnauthorizedAccessException uaEx)
            {
                // Not retried. Write-permission problems are treated as lasting, and the reason
                // "io-denied" maps to ERR_LOCAL_ACCESS_DENIED.
                string reason = ClassifyDownloadFailure(uaEx, statusCode);
                Logger.LogFile($"[Download] fail file={Path.GetFileName(localPath)} reason={reason} hr=0x{uaEx.HResult:X8} tries={retryCount}", Logger.LogLevel.Info);
                StepManager.Instance.ExitProcess(ResolveExitCode(reason, ErrorCode.ERR_NET_RESOURCE_FAIL), FormatExitDetail(Path.GetFileName(localPath), reason));
                return;
            }
            catch (Exception ex)
            {
                // Unexpected exception types end the process through the message-only ExitProcess
                // overload, with no retry and no classification.
                Logger.LogFile("Exception ----local----- " + localPath + " __URL__ " + pathURL + " __ex__ " + ex.HResult.ToString() + "," + ex.Message, Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(ex.Message);
                return;
            }
            finally
            {
                // Guards against releasing a slot that was never taken, for example if WaitAsync
                // itself threw.
                if (semaphoreAcquired)
                    Semaphore.Release();
            }
            // 여기까지 도달했다면 '외부 환경' 으로 판단되어 재시도. retryCount 는 각 catch 블록에서 증가 (https 폐기 시는 증가 없음)
            await Task.Delay(GetRetryDelayMs(retryCount));
        }

        // Runs outside the try and after the semaphore release, so a slow or throwing callback
        // neither holds a slot nor lands in the download catches.
        if (received)
        {
            // Both size arguments carry the declared MiB value, signalling completion as received
            // equal to total.
            Action invoke = () => { if (completeAction != null) completeAction(localPath, receivedMb, receivedMb); };
            InvokeCompletion(invoke, Path.GetFileName(localPath));
        }

    }

    private static int GetRetryDelayMs(int retryCount)
    {
        // Linear backoff of 2 s per counted failure, capped at 10 s. retryCount 0, reached after
        // an uncounted https fallback, retries immediately, and 3 gives 6000 ms.
        return Math.Min(2000 * retryCount, MaxRetryDelayMs);
    }

    private static void InvokeCompletion(Action completion, string fileName)
    {
        try
        {
            completion();
        }
        catch (Exception ex)
        {
            // Status 0 means the reason comes from the callback's exception alone. An I/O error in
            // the callback can therefore still map to locked, disk-full or denied.
            string reason = ClassifyDownloadFailure(ex, 0);
            Logger.LogFile($"[Download] completion fail file={fileName} reason={reason} ex={ex.GetType().Name} hr=0x{ex.HResult:X8}", Logger.LogLevel.Info);
            ErrorCode fallback = ResolveExitCode(reason, ErrorCode.ERR_PATCH_UNKNOWN);
            // Known local I/O reasons produce "file, reason" as the detail. Anything else reports
            // ERR_PATCH_UNKNOWN with the raw exception message.
            StepManager.Instance.ExitProcess(fallback, fallback == ErrorCode.ERR_PATCH_UNKNOWN ? ex.Message : FormatExitDetail(fileName, reason));
        }
    }

    public async void DownloadAsyncXML(string pathURL, Action<XmlTextReader> completeAction)
    {
        int retryCount = 0;

        while (retryCount < maxRetries)
        {
            try
            {
                // Uses pathURL as given, with no https rewrite, semaphore or no-cache headers.
                using (Stream stream = await SharedHttpClient.GetStreamAsync(pathURL))
                {
                    using (XmlTextReader xmlReader = new XmlTextReader(stream))
                    {
                        // The reader is disposed when this block ends, so the callback must read
                        // everything it needs before returning.
                        if (completeAction != null)
                            completeAction.Invoke(xmlReader);
                        break;
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                // HTTP errors, including 5xx, end the process at once without retry.
                StepManager.Instance.ExitProcess(httpEx.Message);
                break;
            }
            catch (TaskCanceledException taskEx)
            {
                retryCount++;
                if (retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={pathURL} msg={taskEx.Message}", Logger.LogLevel.DevLog);
                    // 계속해서 DownloadAsyncXML 을 다시 호출한다. (while 루프 실행)
                    continue;
                }
                else
                {
                    // After the 8th timeout, ExitProcess is called and the loop ends, because
                    // retryCount now equals maxRetries.
                    StepManager.Instance.ExitProcess(taskEx.Message);
                }
            }
            catch (Exception ex)
            {
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }

            await Task.Delay(1000 * retryCount);
        }
    }


    private async void RequestGetAsyncPacket(string pathURL, Action<byte[]> completeAction)
    {
        int retryCount = 0;
        byte[] receivedBuffer = null;

        while (retryCount < maxRetries)
        {
            bool semaphoreAcquired = false;
            int statusCode = 0;
            string requestUrl = ResolveScheme(pathURL);
            bool useHttps = requestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            try
            {
                await Semaphore.WaitAsync();
                semaphoreAcquired = true;

                // Packet and list requests always send no-cache headers, whatever the file name.
                using (var request = BuildRequest(requestUrl, true))
                using (HttpResponseMessage response = await SharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    statusCode = (int)response.StatusCode;
                    response.EnsureSuccessStatusCode();

                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    using (var memoryStream = new MemoryStream())
                    {
                        await stream.CopyToAsync(memoryStream, StreamBufferSize);
                        // The whole body is buffered in memory and handed to the callback only
                        // after the loop, once the slot has been released.
                        receivedBuffer = memoryStream.ToArray();
                    }
                }

                break;
            }
            catch (HttpRequestException httpEx)
            {
                bool retryable = statusCode < 400 || !(statusCode >= 400 && statusCode < 500);
                // pathURL is passed as the path argument, so the session log shows the last URL
                // segment as the file name.
                if (useHttps) { DisableHttpsForSession(pathURL, statusCode, httpEx.Message); retryable = true; }
                else retryCount++;
                if (retryable && retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] HttpRequestException {retryCount}/{maxRetries} url={pathURL} status={statusCode} msg={httpEx.Message} inner={httpEx.InnerException?.Message}", Logger.LogLevel.DevLog);
                    // 계속해서 RequestGetAsyncPacket 을 다시 호출한다. (while 루프 실행)
                }
                else
                {
                    Logger.LogFile("PL __URL__ " + pathURL + " __status__ " + statusCode + " __ex__ " + httpEx.Message + " __inner__ " + httpEx.InnerException?.Message, Logger.LogLevel.DevLog);
                    Logger.LogFile($"[Download] fail file={Path.GetFileName(pathURL)} reason={ClassifyDownloadFailure(httpEx, statusCode)} tries={retryCount}", Logger.LogLevel.Info);
                    // Only the reason string is passed as detail, and the code is always
                    // ERR_NET_PATCH_FAIL, whatever the reason.
                    StepManager.Instance.ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL, ClassifyDownloadFailure(httpEx, statusCode));
                    break;
                }
            }
            catch (TaskCanceledException taskEx)
            {
                // Unlike the other https-aware catches, a timeout here always counts and leaves
                // https enabled for the next attempt.
                retryCount++;
                if (retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={pathURL} msg={taskEx.Message}", Logger.LogLevel.DevLog);
                    // 계속해서 RequestGetAsyncPacket 을 다시 호출한다. (while 루프 실행)
                }
                else
                {
                    Logger.LogFile("PL __URL__ " + pathURL + " __ex__ " + taskEx.Message, Logger.LogLevel.DevLog);
                    Logger.LogFile($"[Download] fail file={Path.GetFileName(pathURL)} reason={ClassifyDownloadFailure(taskEx, statusCode)} tries={retryCount}", Logger.LogLevel.Info);
                    StepManager.Instance.ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL, ClassifyDownloadFailure(taskEx, statusCode));
                    break;
                }
            }
            catch (IOException ioEx)
            {
                if (useHttps) DisableHttpsForSession(pathURL, statusCode, ioEx.Message);
                else retryCount++;
                if (retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] IOException {retryCount}/{maxRetries} url={pathURL} hr=0x{ioEx.HResult:X8} msg={ioEx.Message}", Logger.LogLevel.Info);
                }
                else
                {
                    Logger.LogFile($"[Download] fail file={Path.GetFileName(pathURL)} reason={ClassifyDownloadFailure(ioEx, statusCode)} tries={retryCount}", Logger.LogLevel.Info);
                    StepManager.Instance.ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL, ClassifyDownloadFailure(ioEx, statusCode));
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogFile("PL __URL__ " + pathURL + " __ex__ " + ex.Message, Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            finally
            {
                if (semaphoreAcquired)
                    Semaphore.Release();
            }

            await Task.Delay(GetRetryDelayMs(retryCount));
        }

        if (receivedBuffer != null)
        {
            Action invoke = () => { if (completeAction != null) completeAction(receivedBuffer); };
            InvokeCompletion(invoke, Path.GetFileName(pathURL));
        }
    }

    private async void RequestPostAsyncPacket(string pathURL, string data, Action<BaseNetworkData, byte[]> completeAction)
    {
        int retryCount = 0;

        while (retryCount < maxRetries)
        {
            bool semaphoreAcquired = false;
            try
            {
                await Semaphore.WaitAsync();
                semaphoreAcquired = true;

                // The body is sent as UTF-8 text. HTTP errors are not retried, and only timeouts
                // repeat the POST.
                using (var content = new StringContent(data, Encoding.UTF8))
                using (HttpResponseMessage response = await SharedHttpClient.PostAsync(pathURL, content))
                {
                    response.EnsureSuccessStatusCode();

                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    using (var memoryStream = new MemoryStream())
                    {
                        await stream.CopyToAsync(memoryStream);
                        byte[] buffer = memoryStream.ToArray();

                        // The reply's first bytes are copied into unmanaged memory and read back
                        // as a BaseNetworkData struct. A reply shorter than the struct makes
                        // Marshal.Copy throw, which lands in the general catch and ExitProcess.
                        int size = Marshal.SizeOf(typeof(BaseNetworkData));
                        IntPtr bytes = Marshal.AllocHGlobal(size);
                        try
                        {
                            Marshal.Copy(buffer, 0, bytes, size);
                            BaseNetworkData returnData = Marshal.PtrToStructure<BaseNetworkData>(bytes);

                            // The callback runs inside the try while the semaphore slot is still
                            // held, so its exceptions are also handled by the catches below.
                            if (completeAction != null)
                                completeAction(returnData, buffer);
                        }
                        finally
                        {
                            // Frees the unmanaged copy even if the callback throws.
                            Marshal.FreeHGlobal(bytes);
                        }
                    }
                }

                break;
            }
            catch (HttpRequestException httpEx)
            {
                StepManager.Instance.ExitProcess(httpEx.Message);
                break;
            }
            catch (TaskCanceledException taskEx)
            {
                retryCount++;
                if (retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={pathURL} msg={taskEx.Message}", Logger.LogLevel.DevLog);
                    // 계속해서 RequestPostAsyncPacket 을 다시 호출한다. (while 루프 실행)
                    continue;
                }
                else
                {
                    StepManager.Instance.ExitProcess(taskEx.Message);
                }
            }
            catch (Exception ex)
            {
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            finally
            {
                if (semaphoreAcquired)
                    Semaphore.Release();
            }
            // The 1 s-per-retry wait is reached only after a timeout has already triggered
            // ExitProcess on the final attempt.
            await Task.Delay(1000 * retryCount);
        }
    }
}
