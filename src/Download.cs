/*
 * Fetches patch data over HTTP: a version check posted to the Web template, patch lists and
 * resource files pulled from the CDN template, and XML streams from a given URL. The request
 * methods are async void, so results reach callers only through their completion callbacks. The
 * file download, GET and POST paths share one SemaphoreSlim that limits how many run at once.
 * These paths and the XML reader retry on timeouts. On other failures they hand the message to
 * StepManager.Instance.ExitProcess, and the file and GET paths first log to logFile.txt beside the
 * assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Xml;

using IOPath = System.IO.Path;
using HttpClient = System.Net.Http.HttpClient;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;
using HttpRequestException = System.Net.Http.HttpRequestException;
using HttpContent = System.Net.Http.HttpContent;
using StringContent = System.Net.Http.StringContent;
using TaskCanceledException = System.Threading.Tasks.TaskCanceledException;

class Download
{
	/// <summary>
	/// Serves both as the attempt limit of every retry loop and as the initial count of Semaphore,
	/// so five guarded requests can hold a slot at the same time.
	/// </summary>
	const int maxRetries = 5;
	/// <summary>
	/// Shared by the file download's read buffer and FileStream buffer and by the in-memory copy in
	/// RequestGetAsyncPacket.
	/// </summary>
	const int StreamBufferSize = 81920;
	/// <summary>
	/// URL templates whose {0} is filled by string.Format. Web is used only for the version check,
	/// and CDN for patch lists and resources.
	/// </summary>
	public string Web = "http://127.0.0.1:8080/{0}";
	public string CDN = "http://127.0.0.1:8080/{0}";


	//동시 다운로드파일 개수 조절
	private SemaphoreSlim Semaphore = new SemaphoreSlim(maxRetries);

	public Download(string path)
	{
		// The argument becomes the host part of an https template, replacing the default CDN value
		// while Web keeps its default.
		CDN = $"https://{path}/" + "{0}";
	}

	/// <summary>
	/// Downloads the fixed vlist address to a fixed local file path and calls completeAction once
	/// the copy finishes.
	/// </summary>
	public async void TestDownloadAsyncFile(Action completeAction)
	{
		using (HttpClient client = new HttpClient())
		{
			HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8080/vlist");

			message.Headers.Add("C_Length", "0");

			using (HttpResponseMessage response = await client.SendAsync(message))
			{
				response.EnsureSuccessStatusCode();
				using (Stream contentStream = await response.Content.ReadAsStreamAsync())
				{
					using (Stream filestream = new FileStream(@"C:\WPF\Patch\Patch\bin\x64\Debug\plist\itemshop.xlsx", FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
					{
						await contentStream.CopyToAsync(filestream);
						completeAction?.Invoke();
					}
				}
			}
		}
	}

	/// <summary>
	/// Posts the text "version: " plus the version to VersionCheck and maps the response code to a
	/// PatchListData. completeAction receives null for every code except 1000, so callers must
	/// treat null as no patch list.
	/// </summary>
	public void SendVersion(string version, Action<PatchListData> completeAction)
	{
		string path = string.Format(Web, "VersionCheck");
		
		RequestPostAsyncPacket(path, "version: " + version, (returnData, buffer) =>
		 {
			 PatchListData patchListData = null;
			 switch (returnData.ResCode)
			 {
				 case 1000:
					 Debug.WriteLine($"최신 버전");
					 patchListData = new PatchListData();
					 // The bytes after the marshaled header are the patch list text. For example,
					 // with an 8-byte header and a 108-byte response, bytes 8 to 107 are decoded.
					 int headerSize = Marshal.SizeOf(returnData);
					 patchListData.SetContentsString(Encoding.ASCII.GetString(buffer, headerSize, buffer.Length - headerSize));
					 break;
				 case 1001:
					 Debug.WriteLine("점검 파일 감지");
					 break;
				 case 1002:
					 Debug.WriteLine($"다운로드 파일 체크");
					 break;
				 default:
					 Debug.WriteLine($"기타");
					 break;
			 }
			
			 completeAction?.Invoke(patchListData);
		 });
	}

	public void RequestPLPacketAsync(string pathURL, Action<PatchListData> completeAction)
	{
        // The whole response body is buffered and decoded as ASCII before PatchListData parses it.
        RequestGetAsyncPacket(string.Format(CDN, pathURL), (buffer) =>
		{

			PatchListData patchListData = new PatchListData();
			patchListData.SetContentsString(Encoding.ASCII.GetString(buffer, 0, buffer.Length));

			completeAction?.Invoke(patchListData);

        });

	}
    
    public void DownloadAsyncResource(string pathURL, string localPath, Action<string, float, float> completeAction)
    {
        // The folder is created first because FileMode.Create makes the file but not missing
        // directories.
        string directoryPath = Path.GetDirectoryName(localPath);
        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }
		DownloadAsyncFile(string.Format(CDN, pathURL), localPath, completeAction);
    }

    /// <summary>
    /// Streams one file to disk and reports progress as (localPath, downloaded MB, total MB). Each
    /// attempt takes a Semaphore slot and gives it back on success, timeout or IOException.
    /// HttpRequestException and any other exception end the loop after logging and ExitProcess.
    /// </summary>
    private async void DownloadAsyncFile(string pathURL, string localPath,  Action<string, float, float> completeAction)
	{
		int retryCount = 0;
		

		while(retryCount < maxRetries)
		{
            try
            {
                await Semaphore.WaitAsync();

                HttpClient httpClient = new HttpClient();
                // HttpClient signals this timeout as a TaskCanceledException, which the retry
                // branch below handles.
                httpClient.Timeout = TimeSpan.FromMinutes(15);
                using (HttpClient client = httpClient)
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in chunks instead of being buffered whole.
                    using (HttpResponseMessage response = await client.GetAsync(pathURL, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        long totalLength = response.Content.Headers.ContentLength ?? -1L;

                        // Total size in MB, floored at 0.1: a 52,428,800-byte file reports 50, and
                        // a 10,000-byte file reports 0.1.
                        float mbLength = totalLength / 1048576f;
                        if(mbLength < 0.1f)
                            mbLength = 0.1f;

                        float downloadMB = 0;

                        using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            using (Stream filestream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, StreamBufferSize, true))
                            {
                                byte[] buffer = new byte[StreamBufferSize];
                                long download = 0;
								int lastPercentage = -1;

								while (true)
                                {
                                    int read = await contentStream.ReadAsync(buffer, 0, StreamBufferSize);
                                    if (read <= 0)
                                        break;
                                    await filestream.WriteAsync(buffer, 0, read);
                                    download += read;

                                    downloadMB = (download / 1048576f) - 1f;
                                    if (downloadMB < 0.1f)
                                        downloadMB = 0.01f;

                                    // Progress is reported only when the percentage has risen by
                                    // more than five points. Starting from -1, the first report
                                    // fires once 5 percent is reached and the next once 11 is
                                    // reached.
                                    int dec = (int)(download * 100 / totalLength);
                                    if (dec - lastPercentage > 5)
                                    {
                                        lastPercentage = dec;
                                        completeAction?.Invoke(localPath, downloadMB, mbLength);
                                    }
                                }
                                // The final report passes the total as both values, so the
                                // receiver sees completion.
                                completeAction?.Invoke(localPath, mbLength, mbLength);
                            }
                        }
                    }
                }


                // The slot is released only after the streams are closed, so a waiting download
                // starts once this file is fully written.
                Semaphore.Release();
                break;
            }
            catch (HttpRequestException ex)
            {
                // Logs the local path, URL and message, then stops without retrying.
                string exePath = Assembly.GetExecutingAssembly().Location;
                File.AppendAllText($"{IOPath.GetDirectoryName(exePath)}\\logFile.txt", $"HttpRequestException\r\n----local----- {localPath} __URL__ {pathURL} __ex__ {ex.Message}\r\n");
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException exorg)
			{
                // The slot is returned before the back-off delay, so other downloads can proceed
                // while this one waits.
                Semaphore.Release();
				retryCount++;
                if (retryCount >= maxRetries)
                {
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    File.AppendAllText($"{IOPath.GetDirectoryName(exePath)}\\logFile.txt", $"TaskCanceledException\r\n----local----- {localPath} __URL__ {pathURL} __ex__ {exorg.HResult.ToString()},{exorg.Message}\r\n");
                    StepManager.Instance.ExitProcess(exorg.Message);
                    break;
                }
			}
            catch (IOException ex)
            {
                // Disk or stream errors are retried like timeouts, and the slot is released in
                // both branches.
                retryCount++;
                if (retryCount >= maxRetries)
                {
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    File.AppendAllText($"{IOPath.GetDirectoryName(exePath)}\\logFile.txt", $"IOException\r\n----local----- {localPath} __URL__ {pathURL} __ex__ {ex.HResult}  , {ex.Message}  , {ex.InnerException?.Message} \r\n");
                    Semaphore.Release();
                    StepManager.Instance.ExitProcess(ex.Message);
                    break;
                }
                else
                {
                    Semaphore.Release();
                }
            }
            catch (Exception ex)
			{
				string exePath = Assembly.GetExecutingAssembly().Location;
				File.AppendAllText($"{IOPath.GetDirectoryName(exePath)}\\logFile.txt", $"Exception\r\n----local----- {localPath} __URL__ {pathURL} __ex__ {ex.HResult.ToString()},{ex.Message}\r\n");
                StepManager.Instance.ExitProcess(ex.Message);
                break;
			}

            // The back-off grows with the attempt count: waits of 2, 4, 6 and 8 seconds follow the
            // first four failures.
            await Task.Delay(2000 * retryCount);
		}
	}

	/// <summary>
	/// Opens the URL as a stream and hands an XmlTextReader over it to completeAction. The reader
	/// and stream are disposed as soon as the callback returns, so the callback must finish reading
	/// synchronously.
	/// </summary>
	public async void DownloadAsyncXML(string pathURL, Action<XmlTextReader> completeAction)
	{
		int retryCount = 0;

		while (retryCount < maxRetries)
		{
			try
			{
				using (HttpClient client = new HttpClient())
				{
					using (Stream stream = await client.GetStreamAsync(pathURL))
					{
						using (var xmlData = new XmlTextReader(stream))
						{
							// A null resolver stops the reader from fetching external resources,
							// such as DTDs the document references.
							xmlData.XmlResolver = null;
							completeAction?.Invoke(xmlData);
						}
					}
				}
				break;
			}
			catch (HttpRequestException ex)
			{
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException tasEx)
            {
                // Earlier timeouts continue straight to the next attempt without waiting.
                retryCount++;
                if (retryCount >= maxRetries)
                {
                    StepManager.Instance.ExitProcess(tasEx.Message);
                }
                else
                    continue;
            }
            catch (Exception ex)
			{
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }

            await Task.Delay(1000 * retryCount);
		}
	}

    //pl
    private async void RequestGetAsyncPacket(string pathURL, Action<byte[]> completeAction)
    {
        // GETs pathURL under a Semaphore slot, buffers the body into a byte array and passes it to
        // completeAction. The callback runs before the slot is released, and an exception thrown
        // from it falls into the general catch below.
        int retryCount = 0;
 
        while (retryCount < maxRetries)
        {
            try
            {
                await Semaphore.WaitAsync();
                using (HttpClient client = new HttpClient())
                {
                    using (HttpResponseMessage response = await client.GetAsync(pathURL, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                await stream.CopyToAsync(memoryStream, StreamBufferSize);
                                byte[] return_byte = memoryStream.ToArray();

                                completeAction?.Invoke(return_byte);
                            }
                        }
                    }
                }
                Semaphore.Release();
                break;
            }
            catch (HttpRequestException ex)
            {
                // The PL prefix tells these log entries apart from file download entries.
                string exePath = Assembly.GetExecutingAssembly().Location;
                File.AppendAllText($"{IOPath.GetDirectoryName(exePath)}\\logFile.txt", "PL __URL__ " + pathURL + " __ex__ " + ex.Message + "\r\n");
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException ex)
            {
                // A timeout gives the slot back and retries immediately, until the fifth goes to
                // ExitProcess.
                Semaphore.Release();
                retryCount++;
                if (retryCount >= maxRetries)
                {
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    File.AppendAllText($"{IOPath.GetDirectoryName(exePath)}\\logFile.txt", "PL __URL__ " + pathURL + " __ex__ " + ex.Message + "\r\n");
                    StepManager.Instance.ExitProcess(ex.Message);
                }
                else
                    continue;
            }
            catch (Exception ex)
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                File.AppendAllText($"{IOPath.GetDirectoryName(exePath)}\\logFile.txt", "PL __URL__ " + pathURL + " __ex__ " + ex.Message + "\r\n");
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }

            await Task.Delay(1000 * retryCount);
        }
    }

    //ps
    private async void RequestPostAsyncPacket(string pathURL, string data, Action<BaseNetworkData, byte[]> completeAction)
    {
        // POSTs data as UTF-8 text and passes both the decoded BaseNetworkData header and the full
        // response bytes to completeAction, all while holding a Semaphore slot.
        int retryCount = 0;

        while (retryCount < maxRetries)
        {
            try
            {
                await Semaphore.WaitAsync();
                using (HttpClient client = new HttpClient())
                {
                    using (HttpContent content = new StringContent(data, Encoding.UTF8))
                    {
                        using (HttpResponseMessage response = await client.PostAsync(pathURL, content))
                        {
                            response.EnsureSuccessStatusCode();
                            using (Stream stream = await response.Content.ReadAsStreamAsync())
                            {
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    await stream.CopyToAsync(memoryStream);
                                    byte[] return_byte = memoryStream.ToArray();
                                    // byte 데이터를 구조체로 변환
                                    int structSize = Marshal.SizeOf(typeof(BaseNetworkData));
                                    // The first structSize bytes are copied into unmanaged memory
                                    // so PtrToStructure can read them with the struct's marshaling
                                    // layout. The finally frees that memory even if the callback
                                    // throws. A response shorter than the header makes
                                    // Marshal.Copy throw, which reaches the general catch.
                                    IntPtr structPtr = Marshal.AllocHGlobal(structSize);
                                    try
                                    {
                                        Marshal.Copy(return_byte, 0, structPtr, structSize);
                                        BaseNetworkData returnData = Marshal.PtrToStructure<BaseNetworkData>(structPtr);

                                        completeAction?.Invoke(returnData, return_byte);
                                    }
                                    finally
                                    {
                                        Marshal.FreeHGlobal(structPtr);
                                    }
                                }
                            }
                        }
                    }
                }
                Semaphore.Release();
                break;
            }
            catch (HttpRequestException ex)
            {
                // Unlike the GET and file paths, failures here are not written to logFile.txt.
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }
            catch (TaskCanceledException ex)
            {
                Semaphore.Release();
                retryCount++;
                if (retryCount >= maxRetries)
                {
                    StepManager.Instance.ExitProcess(ex.Message);
                }
                else
                    continue;
            }
            catch (Exception ex)
            {
                StepManager.Instance.ExitProcess(ex.Message);
                break;
            }

            await Task.Delay(1000 * retryCount);
        }
    }
}
