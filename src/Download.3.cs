/*
 * Fetches files and small payloads over HTTP through one static HttpClient, and reports results
 * only through callbacks, since every public entry point except TryDownloadWithTimeout returns
 * void. Public methods build URLs by formatting a path into the Web or CDN template and hand off
 * to private workers. Those workers share a per-instance five-permit semaphore, retry on
 * TaskCanceledException (and IOException for file downloads) within maxRetries attempts, and pass
 * other failures to StepManager.Instance.ExitProcess. TryDownloadWithTimeout is the awaitable
 * path: it skips the semaphore, returns false on any failure and deletes the partial file. Local
 * folders are created by EnsureDirectoryExists just before writing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Runtime.InteropServices;

/// <summary>
/// HttpClient(static) 기반 다운로드 서비스.
///
/// DownloadAsync* — HttpCompletionOption.ResponseHeadersRead + 81920 버퍼 + 콜백 함수 (진행률)
/// SharedHttpClient — 프로세스당 single static 인스턴스(Dispose 금지)
/// </summary>
internal class Download
{
    //=========================================
    // 정적 Members
    //=========================================
    // static HttpClient는 프로세스당 1개.
    private static readonly HttpClient SharedHttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    //=========================================
    // Members
    //=========================================
    private const int maxRetries = 5;
    /// <summary>
    /// Serves as the FileStream buffer, the manual read chunk and the CopyToAsync buffer in
    /// TryDownloadWithTimeout, DownloadAsyncFile and RequestGetAsyncPacket, so changing it affects
    /// all of them.
    /// </summary>
    private const int StreamBufferSize = 81920;

    //=========================================
    // 원격 URL
    public string Web = "http://127.0.0.1:8000/{0}";
    /// <summary>
    /// The {0} slot takes the relative path; the constructor replaces this default, while Web keeps
    /// its default and is used only by SendVersion.
    /// </summary>
    public string CDN = "http://127.0.0.1:8000/{0}";

    /// <summary>
    /// Per Download instance, at most five DownloadAsyncFile, RequestGetAsyncPacket and
    /// RequestPostAsyncPacket attempts run at once; a permit is held through the response read, the
    /// write and the callback.
    /// </summary>
    private System.Threading.SemaphoreSlim Semaphore = new System.Threading.SemaphoreSlim(5);

    /// <summary>
    /// CDN URL 설정. File.Exists/CreateDirectory/WriteAllBytes(OS 파일 I/O) 호출 없음.
    /// OS 경로 생성은 EnsureDirectoryExists 호출 시점까지 지연된다(다운로드/쓰기 시점).
    /// </summary>
    public Download(string path) 
    {
        CDN = string.Format("http://{0}/", path) + "{0}";
    }

    /// <summary>
    /// FileMode.Create creates the file but not its folders, so every writer calls this first;
    /// CreateDirectory also makes any missing ancestors.
    /// </summary>
    private static void EnsureDirectoryExists(string localPath)
    {
        if (string.IsNullOrEmpty(localPath)) return;
        string dir = System.IO.Path.GetDirectoryName(localPath);
        // A bare file name or a root path has no parent folder to create.
        if (string.IsNullOrEmpty(dir)) return;
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
    }

    public async void TestDownloadAsyncFile(Action completeAction)
    {
        EnsureDirectoryExists("C:\\WPF\\Patch\\Patch\\bin\\x64\\Debug\\plist\\itemshop.xlsx");
        // Download 생성 시 OS 파일 I/O 없음 — 다운로드 시점에 경로를 보장.
        var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8000/vlist");
        request.Headers.Add("C_Length", "0");

        // SendAsync with default options buffers the whole body before CopyToAsync writes it to
        // the fixed local path, and completeAction runs only after the copy succeeds.
        using (var response = await SharedHttpClient.SendAsync(request))
        {
            response.EnsureSuccessStatusCode();
            using (var contentStream = await response.Content.ReadAsStreamAsync())
            using (var filestream = new FileStream("C:\\WPF\\Patch\\Patch\\bin\\x64\\Debug\\plist\\itemshop.xlsx",
                FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await contentStream.CopyToAsync(filestream);
                completeAction?.Invoke();
            }
        }
    }

    /// <summary>
    /// Web 버전 체크.
    /// </summary>
    public void SendVersion(string version, Action<PatchListData> completeAction)
    {
        // 이 메서드는 ResponseContentRead(기본) + 콜백 패턴 — ResponseHeadersRead 스트리밍 아님.
        string url = string.Format(Web, "VersionCheck");
        // The body is sent as UTF-8 text "version: <version>", and the callback runs after the
        // response code has been marshaled.
        RequestPostAsyncPacket(url, "version: " + version, (returnData, buffer) =>
        {
            PatchListData endData = null;
            // Only 1000 produces data; 1001, 1002 and any other code leave endData null, so
            // completeAction must accept a null PatchListData.
            switch (returnData.ResCode)
            {
                case 1000:
                    endData = new PatchListData();
                    // The marshaled header (4 bytes for the single int) is skipped and only the
                    // rest is decoded; e.g. a 20-byte response yields 16 ASCII characters.
                    int size = Marshal.SizeOf(returnData);
                    endData.SetContentsString(Encoding.ASCII.GetString(buffer, size, buffer.Length - size));
                    break;
                case 1001:
                    break;
                case 1002:
                    break;
            }
            completeAction?.Invoke(endData);
        });
    }

    /// <summary>
    /// 패치 목록 요청.
    /// </summary>
    public void RequestPLPacketAsync(string pathURL, Action<PatchListData> completeAction)
    {
        // Unlike SendVersion, the whole GET body is decoded as ASCII and no code header is
        // stripped.
        RequestGetAsyncPacket(string.Format(CDN, pathURL), (buffer) =>
        {
            PatchListData data = new PatchListData();
            data.SetContentsString(Encoding.ASCII.GetString(buffer, 0, buffer.Length));
            completeAction?.Invoke(data);
        });
    }

    /// <summary>
    /// 리소스 파일 다운로드. completeAction으로 진행률 전달.
    /// </summary>
    public void DownloadAsyncResource(string pathURL, string localPath, Action<string, float, float> completeAction)
    {
        // This call returns at once; progress and completion arrive only through completeAction.
        EnsureDirectoryExists(localPath);
        // 다운로드 시점에 로컬 폴더 보장.
        DownloadAsyncFile(string.Format(CDN, pathURL), localPath, completeAction);
    }

    // 시간 제한 다운로드. 실패 시 false.
    public async Task<bool> TryDownloadWithTimeout(string pathURL, string localPath, int timeoutSeconds)
    {
        // Takes no semaphore permit, and the token bounds the whole attempt, from sending the
        // request to the last byte copied, so timeoutSeconds limits total transfer time.
        EnsureDirectoryExists(localPath);
        string fullUrl = string.Format(CDN, pathURL);
        // 동일 static SharedHttpClient 사용.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            // Any failure, whether a non-success status, the timeout cancellation or a disk error,
            // lands in the one catch; there is no retry here.
            try
            {
                // ResponseHeadersRead + 81920 버퍼 + 로컬 파일 저장.
                using (var response = await SharedHttpClient.GetAsync(fullUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    response.EnsureSuccessStatusCode();
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var filestream = new FileStream(
                        localPath, FileMode.Create, FileAccess.Write, FileShare.None, StreamBufferSize, true))
                    {
                        await contentStream.CopyToAsync(filestream, StreamBufferSize, cts.Token);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogFile(string.Format(
                    "[TryDownload] fail url={0} local={1} timeout={2}s ex={3}",
                    fullUrl, localPath, timeoutSeconds, ex.Message),
                    Logger.LogLevel.DevLog);
                //실패 시 호출자가 재시도/스킵 판단 → 여기서 throw 없음.
                try
                {
                    // A FileMode.Create stream may have left a partial or empty file, so it is
                    // removed before returning false.
                    if (File.Exists(localPath)) File.Delete(localPath);
                }
                catch (Exception cleanupEx)
                {
                    // A failed delete is only logged, so the method still returns false instead of
                    // throwing.
                    Logger.LogFile(string.Format(
                        "[TryDownload] cleanup fail local={0} ex={1}",
                        localPath, cleanupEx.Message),
                        Logger.LogLevel.DevLog);
                }
                return false;
            }
        }
    }

    /// <summary>
    /// 파일 비동기 다운로드 — 최대 5회 시도.
    /// TaskCanceledException / IOException은 재시도, 그 외 예외는 ExitProcess 호출.
    /// </summary>
    private async void DownloadAsyncFile(string pathURL, string localPath, Action<string, float, float> completeAction)
    {
        // forever loop 금지 — 5회 이후 ExitProcess.
        int retryCount = 0;
        // Each pass is one attempt; only the TaskCanceledException and IOException handlers
        // increment retryCount and continue, so at most five attempts are made, and every other
        // outcome ends the loop.
        while (retryCount < maxRetries)
        {
            // Lets finally release a permit only when WaitAsync actually completed.
            bool semaphoreAcquired = false;
            try
            {
                await Semaphore.WaitAsync();
                semaphoreAcquired = true;
                // 81920 버퍼 + ResponseHeadersRead 스트리밍 처리
                using (var response = await SharedHttpClient.GetAsync(pathURL, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    var totalLength = response.Content.Headers.ContentLength ?? -1L;
                    // Total size in MiB for the callback; e.g. 5,242,880 bytes gives 5.0, while a
                    // missing length (-1) or a body under 0.1 MiB is raised to 0.1.
                    float mbLength = totalLength / 1048576f; // MB 단위
                    if (mbLength < 0.1f) mbLength = 0.1f;

                    float percentage = 0;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var filestream = new FileStream(
                        localPath, FileMode.Create, FileAccess.Write, FileShare.None, StreamBufferSize, true))
                    {
                        var buffer = new byte[StreamBufferSize];
                        var download = 0L;
                        // Starts at -1 so the first callback fires once the integer percentage
                        // reaches 5.
                        int lastPercentage = -1;

                        int read;
                        while ((read = await contentStream.ReadAsync(buffer, 0, StreamBufferSize)) > 0)
                        {
                            await filestream.WriteAsync(buffer, 0, read);
                            
                            download += read;
                            // The progress value passed on is MiB written minus one, floored to
                            // 0.01 when under 0.1; e.g. 3,145,728 bytes gives 2.0, and 524,288
                            // bytes gives -0.5, reported as 0.01.
                            percentage = download / 1048576f - 1;
                            if (percentage < 0.1f)
                            {
                                percentage = 0.01f;
                            }

                            // 5% 넘게 진행될 때마다 콜백
                            int curPercentage = (int)(((download) * 100) / totalLength);
                            // Fires when the integer percentage has moved more than 5 points since
                            // the last callback; e.g. for a 100 MiB body at 5%, 11%, 17% and so
                            // on.
                            if (curPercentage - lastPercentage > 5)
                            {
                                lastPercentage = curPercentage;
                                completeAction?.Invoke(localPath, percentage, mbLength);
                            }
                        }

                        // 완료 시 100%로 콜백
                        completeAction?.Invoke(localPath, mbLength, mbLength);
                        // The completion callback above passes mbLength as both progress and
                        // total; break then ends the retry loop on success.
                        break;
                    }
                }
            }
            // ================================
            // HTTP 예외 처리
            // ================================
            catch (HttpRequestException ex)
            {
                // Includes non-success status codes from EnsureSuccessStatusCode, which are not
                // retried.
                Logger.LogFile("HttpRequestException ----local----- " + localPath + " __URL__ " + pathURL + " __ex__ " + ex.Message, Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException ex)
            {
                // Pre-increment counts this failure first: failures 1 to 4 start another attempt,
                // and the fifth goes to ExitProcess.
                if (++retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={pathURL} local={localPath} msg={ex.Message}",
                        Logger.LogLevel.DevLog);
                    continue;
                }
                Logger.LogFile("TaskCanceledException ----local----- " + localPath + " __URL__ " + pathURL + " __ex__ "
                    + ex.HResult + "," + ex.Message,
                    Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(ex.Message);
            }
            // IOException 재시도 5회.
            catch (IOException io) {
                // Can come from writing the file or reading the response, and shares one attempt
                // budget with TaskCanceledException; each retry reopens with FileMode.Create, so
                // it starts from byte zero.
                if (++retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] IOException {retryCount}/{maxRetries} url={pathURL} local={localPath} hr={io.HResult} msg={io.Message} inner={io.InnerException?.Message}",
                        Logger.LogLevel.DevLog);
                    continue;
                }
                Logger.LogFile($"IOException ----local----- {localPath} __URL__ {pathURL} __ex__ {io.HResult}  , {io.Message}  , {io.InnerException?.Message} ",
                    Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(io.Message);
                break;
            }
            catch (Exception ex)
            {
                // Also receives exceptions thrown from completeAction, unless they match a type
                // above; none of these are retried.
                Logger.LogFile(
                    "Exception ----local----- " + localPath + " __URL__ " + pathURL + " __ex__ " + ex.HResult + "," + ex.Message,
                        Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            finally
            {
                // 다음 시도 전 세마포어 해제.
                if (semaphoreAcquired)
                {
                    Semaphore.Release();
                }
            }
            await Task.Delay(2000 * retryCount);
        }
    }

    /// <summary>
    /// XML 다운로드.
    /// </summary>
    public async void DownloadAsyncXML(string pathURL, Action<XmlTextReader> completeAction)
    {
        // Takes no semaphore permit, so XML fetches don't count against the five.
        int retryCount = 0;
        while (retryCount < maxRetries)
        {
            try
            {
                // GetStreamAsync throws HttpRequestException for a non-success status, which goes
                // straight to ExitProcess.
                using (var stream = await SharedHttpClient.GetStreamAsync(pathURL))
                using (var xml = new XmlTextReader(stream))
                {
                    // The reader and stream are disposed as soon as the callback returns, so
                    // completeAction must finish reading before it returns.
                    completeAction?.Invoke(xml);
                    break;
                }
            }
            // ================================
            // HTTP 예외 처리
            // ================================
            catch (HttpRequestException ex)
            {
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException ex)
            {
                if (++retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={pathURL} msg={ex.Message}",
                        Logger.LogLevel.DevLog);
                    continue;
                }
                StepManager.Instance.ExitProcess(ex.Message);
            }
            catch (Exception ex)
            {
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            await Task.Delay(1000 * retryCount);
        }
    }

    /// <summary>
    /// GET 요청 응답을 byte[]로 읽어 전달.
    /// [NI-06 보존] HttpRequestException 시 ExitProcess 호출.
    /// </summary>
    private async void RequestGetAsyncPacket(string pathURL, Action<byte[]> completeAction)
    {
        int retryCount = 0;
        while (retryCount < maxRetries)
        {
            bool semaphoreAcquired = false;
            try
            {
                await Semaphore.WaitAsync();
                semaphoreAcquired = true;
                // static SharedHttpClient.
                using (var response = await SharedHttpClient.GetAsync(pathURL, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var memoryStream = new MemoryStream())
                    {
                        // The whole body is buffered and copied out with ToArray, so the callback
                        // gets exactly the bytes received; an empty body gives a zero-length
                        // array.
                        await stream.CopyToAsync(memoryStream, StreamBufferSize);
                        byte[] bytes = memoryStream.ToArray();
                        completeAction?.Invoke(bytes);
                        break;
                    }
                }
            }
            // ================================
            // HTTP 예외 처리
            // ================================
            catch (HttpRequestException ex)
            {
                Logger.LogFile("PL __URL__ " + pathURL + " __ex__ " + ex.Message, Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException ex)
            {
                if (++retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={pathURL} msg={ex.Message}",
                        Logger.LogLevel.DevLog);
                    continue;
                }
                Logger.LogFile("PL __URL__ " + pathURL + " __ex__ " + ex.Message, Logger.LogLevel.DevLog);
                StepManager.Instance.ExitProcess(ex.Message);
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
                {
                    Semaphore.Release();
                }
            }
            await Task.Delay(1000 * retryCount);
        }
    }

    /// <summary>
    /// POST 요청 응답을 byte[]로 읽고, 앞부분을 BaseNetworkData로 마샬링해 함께 전달.
    /// </summary>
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
                // static SharedHttpClient.
                using (var content = new StringContent(data, System.Text.Encoding.UTF8))
                using (var response = await SharedHttpClient.PostAsync(pathURL, content))
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var memoryStream = new MemoryStream())
                    {
                        // Buffers the full response so the code header and the text after it come
                        // from one array.
                        await stream.CopyToAsync(memoryStream);
                        byte[] bytes = memoryStream.ToArray();
                        // 응답 코드 마샬링
                        int size = Marshal.SizeOf(typeof(BaseNetworkData));
                        // PtrToStructure reads unmanaged memory, so the first size bytes are
                        // copied into a temporary block and read in the machine's byte order; a
                        // response shorter than size makes Marshal.Copy throw, and the general
                        // catch then calls ExitProcess.
                        IntPtr ptr = Marshal.AllocHGlobal(size);
                        try
                        {
                            Marshal.Copy(bytes, 0, ptr, size);
                            BaseNetworkData returnBaseCode =
                                (BaseNetworkData)Marshal.PtrToStructure(ptr, typeof(BaseNetworkData));
                            // The full array, header included, is passed on, so receivers skip the
                            // header themselves as SendVersion does.
                            completeAction?.Invoke(returnBaseCode, bytes);
                        }
                        finally
                        {
                            // Freed in finally so the block is released even if completeAction
                            // throws.
                            Marshal.FreeHGlobal(ptr);
                        }
                        break;
                    }
                }
            }
            // ================================
            // HTTP 예외 처리
            // ================================
            catch (HttpRequestException ex)
            {
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException ex)
            {
                if (++retryCount < maxRetries)
                {
                    Logger.LogFile($"[Retry] TaskCanceledException {retryCount}/{maxRetries} url={pathURL} msg={ex.Message}",
                        Logger.LogLevel.DevLog);
                    continue;
                }
                StepManager.Instance.ExitProcess(ex.Message);
            }
            catch (Exception ex)
            {
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            finally
            {
                // 다음 시도 전 세마포어 해제.
                if (semaphoreAcquired)
                {
                    Semaphore.Release();
                }
            }
            await Task.Delay(1000 * retryCount);
        }
    }
}
