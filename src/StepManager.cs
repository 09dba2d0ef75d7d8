/*
 * Runs the launcher's update sequence through a single lazily created instance. Init loads a local
 * key=value launcher ini and a sectioned game-info file from the Windows directory. StartFileCheck
 * downloads a fresh launcher ini, may hand off to a self-updater, then compares the launcher's
 * FixDate with the installed one. Equal dates lead to an integrity pass: two downloaded hex lists
 * (fh.hex and abh.hex) are checked against local files, and mismatches are fetched from the Full
 * folder. Different dates fetch a delta manifest and a PL packet of delete, new and patch entries.
 * Each step starts the next from a download callback, so CurStep is moved at each hand-off and the
 * total bar is computed from it.
 */
using Launcher_Reboot;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

/// <summary>
/// All launcher state lives in this one object, reached through Instance; the private constructor
/// keeps other code from creating a second copy.
/// </summary>
class StepManager
{
    private static StepManager instance;
    /// <summary>
    /// Creates the instance on first access. Init must run on it before StartFileCheck, since
    /// Download, LauncherDic and FileInfoDics are filled there and nearly every later step reads
    /// them.
    /// </summary>
    public static StepManager Instance
    {
        get
        {
            if(instance == null)
            {
                instance = new StepManager();
            }
            return instance;
        }
    }

    /// <summary>
    /// Current phase. Its integer value minus one, divided by TotalStep, is the base of the total
    /// progress bar, and the phase itself adds up to a quarter on top. For example, STEP_DOWNLOAD
    /// is 3, so the bar starts at (3-1)/4 = 0.5, and a half-finished phase shows 0.5 + 0.5*0.25 =
    /// 0.625.
    /// </summary>
    public Step CurStep;

    /// <summary>
    /// Denominator for the total bar. STEP_FINALCHECK equals 4, so the bar is split into four
    /// quarters, one for each phase after STEP_NONE.
    /// </summary>
    public Step TotalStep = Step.STEP_FINALCHECK;

    public Download Download;
    public Patch.MainWindow MainWindow;

    /// <summary>
    /// When true, the integrity pass only tests whether files exist and does no hashing.
    /// CompareVersion takes the caller's value only when the versions match. It forces the flag to
    /// false whenever a delta or full download is involved.
    /// </summary>
    public bool IsSkipCheckHex;

    public bool IsQAMode;

    /// <summary>
    /// Filled by SetServerInfo. It is left as it was, null at first, when the request or the parse
    /// fails.
    /// </summary>
    public ServerInfoConfig serverInfo;
    
    /// <summary>
    /// Key/value pairs from FSLauncherReboot.ini. Reads use the indexer, so a missing
    /// HTTPPATH_SETUP, HTTPPATH_PATCH or LAUNCHERVERSION throws KeyNotFoundException. Only FixDate
    /// is checked for presence first, in CompareVersion.
    /// </summary>
    private Dictionary<string, string> LauncherDic = new Dictionary<string, string>();
    /// <summary>
    /// Sections of the game-info file, each a key/value dictionary. The GameInfoKey section must
    /// hold ProgramFolder and FixDate. FixDate is overwritten in memory once an update finishes,
    /// and it reaches the disk only when a later check finds nothing left to download.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> FileInfoDics = new Dictionary<string, Dictionary<string, string>>();
    public string GameInfoKey = "FreeStyleReboot";
    /// <summary>
    /// Patch folder name found in the manifest for the installed version. ProcessingPatchList uses
    /// it to build the Delta URLs of the patch files.
    /// </summary>
    private string deltaPatchPath = "";

    /// <summary>
    /// Shared scratch buffer. Each use appends, reads with ToString and clears right away, so no
    /// method may expect it to keep text across a call into another method.
    /// </summary>
    public StringBuilder CacheStringBuilder = new StringBuilder();

    public enum Step
	{
		STEP_NONE,
		STEP_VERSIONCHECK,
		STEP_INTEGRITYCHECK,
		STEP_DOWNLOAD,
		STEP_FINALCHECK,
		/// <summary>
		/// STEP_MAX is an alias, so it and STEP_FINALCHECK share the value 4.
		/// </summary>
		STEP_MAX = STEP_FINALCHECK
	}

    /// <summary>
    /// ExitProcess shows the numeric value as E-&lt;code&gt;. The thousands digit groups the
    /// failures: 1 for init, 2 for network and 3 for patching.
    /// </summary>
    public enum ErrorCode
    {
        // 일반 초기화
        ERR_INIT_LAUNCHER_INI = 1001,       // 설정 파일 없음
        ERR_INIT_GAME_INFO = 1002,          // 게임 정보 없음
        ERR_INIT_READ_FAIL = 1003,          // 파일 읽기 실패

        // 네트워크 (다운로드)
        ERR_NET_SETUP_FAIL = 2001,          // 설정 파일 못 받음
        ERR_NET_PATCH_FAIL = 2002,          // 패치 서버 접속 불가
        ERR_NET_ESSENTIAL_FAIL = 2003,      // 필수 파일 다운 실패
        ERR_NET_RESOURCE_FAIL = 2004,       // 리소스 다운 실패

        // 패치/무결성
        ERR_PATCH_VERSION_EMPTY = 3001,     // 버전 정보 없음
        ERR_PATCH_MANIFEST_FAIL = 3002,     // 매니페스트 파싱 실패
        ERR_PATCH_APPLY_FAIL = 3003,        // 패치 적용 중 오류
        ERR_PATCH_UNKNOWN = 3999            // 기타
    }


    private StepManager()
	{
        LauncherDic = new Dictionary<string, string>();
        FileInfoDics = new Dictionary<string, Dictionary<string, string>>();
    }

	/// <summary>
	/// Must be called before StartFileCheck. The launcher ini has to be read before Download is
	/// created, because HTTPIP comes from it.
	/// </summary>
	public void Init(Patch.MainWindow mainWindow)
	{
		MainWindow = mainWindow;

        SetLauncherInfo();
        SetFileInfo();

        // The HTTP address goes only to Download. Removing the key keeps it out of LauncherDic,
        // and StartFileCheck removes it again after reloading the ini.
        Download = new Download(LauncherDic["HTTPIP"]);
        LauncherDic.Remove("HTTPIP");
    }



    /// <summary>
    /// Reads FSLauncherReboot.ini next to the executable as UTF-8. Each non-empty line is split at
    /// its first '=' only, so values may contain '='. Lines without '=' are ignored, and a repeated
    /// key keeps its last value. For example, 'HTTPPATH_PATCH = a=b' stores the key HTTPPATH_PATCH
    /// with the value 'a=b'.
    /// </summary>
    private void SetLauncherInfo()
	{
        CacheStringBuilder.Clear();
        string filePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "FSLauncherReboot.ini");
        if (!File.Exists(filePath))
        {
            ExitProcess(ErrorCode.ERR_INIT_LAUNCHER_INI);
            return;
        }
        // Cleared only after the file is found, so a missing file leaves the previous values in
        // place.
        LauncherDic.Clear();
        string fileInfo = GetContents(filePath, Encoding.UTF8);
        if (string.IsNullOrEmpty(fileInfo))
        {
            ExitProcess(ErrorCode.ERR_INIT_READ_FAIL);
            return;
        }
        // Splitting on both CRLF and LF accepts either line ending; RemoveEmptyEntries drops blank
        // lines.
        string[] split = fileInfo.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string item in split)
        {
            string[] split2 = item.Split(new char[] { '=' }, 2);
            if (split2.Length >= 2)
            {
                string key = split2[0].Trim();
                string value = split2[1].Trim();
                LauncherDic[key] = value;
            }
        }
    }

    /// <summary>
    /// Parses the game-info file from the Windows directory as UTF-16 (Encoding.Unicode), the same
    /// encoding the final branch of ProcessingPatchList writes it back in. Key=value lines before
    /// the first section header are dropped, because dic is still null and the ?. skips the Add.
    /// </summary>
    private void SetFileInfo()
    {
        string filePath = Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), res.text.Sys_GameInfoFileName);
        if (!File.Exists(filePath))
        {
            ExitProcess(ErrorCode.ERR_INIT_GAME_INFO);
            return;
        }
        FileInfoDics.Clear();

        string fileInfo = GetContents(filePath, Encoding.Unicode);
        if (string.IsNullOrEmpty(fileInfo))
        {
            ExitProcess(ErrorCode.ERR_INIT_READ_FAIL);
            return;
        }
        // Blank lines are kept here and yield a single empty element, which the IsNullOrEmpty
        // check below skips.
        string[] split = fileInfo.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        Dictionary<string, string> dic = null;
        foreach (string item in split)
        {
            string[] gameInfo_arr = item.Split(new char[] { '=' });
            // Fewer than two parts means the line has no '='. A non-empty line of that kind starts
            // a new section.
            if (gameInfo_arr.Length < 2)
            {
                if (!string.IsNullOrEmpty(gameInfo_arr[0]))
                {
                    dic = new Dictionary<string, string>();
                    // Only the bracket characters are trimmed, so '[FreeStyleReboot]' becomes
                    // 'FreeStyleReboot', which matches GameInfoKey. Add throws if the same section
                    // appears twice.
                    FileInfoDics.Add(gameInfo_arr[0].Trim(new char[] { '[', ']' }), dic);
                }
            }
            else
            {
                // Keys and values are stored untrimmed. A line 'a=b=c' keeps only 'b', because
                // this split is not limited to two parts. Add throws on a repeated key within a
                // section.
                dic?.Add(gameInfo_arr[0], gameInfo_arr[1]);
            }
        }
    }

    /// <summary>
    /// Returns the whole file text. If opening or reading throws, it shows the file name and
    /// exception message and returns null, which callers report as ERR_INIT_READ_FAIL. MainWindow
    /// must already be set, since the failure path uses it.
    /// </summary>
    private string GetContents(string path, Encoding encoding)
    {
        Exception fail = null;
        try
        {
            using (StreamReader br = new StreamReader(path, encoding))
            {
                return br.ReadToEnd();
            }
        }
        catch(Exception e)
        {
            fail = e;
        }
        MainWindow.ShowMessage(res.text.Error_FileReadFailed + ": " + Path.GetFileName(path) + "\n오류: " + (fail != null ? fail.Message : null), null);
        return null;
    }

    /// <summary>
    /// Starts the version-check phase. It downloads the current launcher ini from HTTPPATH_SETUP
    /// over the local copy, and everything after that runs in the download callback in a fixed
    /// order: reload the ini, create the program folder, check for a self-update, fetch server
    /// info, then CompareVersion.
    /// </summary>
    public void StartFileCheck(bool isSkipCheckHex)
    {
        CurStep = Step.STEP_VERSIONCHECK;

        string ver_file = LauncherDic["HTTPPATH_SETUP"] + "/FSLauncherReboot.ini";

        // Element 0 is the program path, so more than one element means at least one real
        // argument. When none of the joined text contains 'qa.', every lowercase 'qa' in the setup
        // URL becomes 'live'. For example, '.../qa/setup' turns into '.../live/setup'.
        string[] args = Environment.GetCommandLineArgs();
        if (args.Length > 1)
        {
            bool hasQAInArgs = String.Join(" ", args).IndexOf("qa.", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasQAInLink = ver_file.IndexOf("qa", StringComparison.OrdinalIgnoreCase) >= 0;

            if (!hasQAInArgs && hasQAInLink)
            {
                ver_file = ver_file.Replace("qa", "live");
            }
        }

        string iniLocalPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "FSLauncherReboot.ini");
        // The callback is treated as a progress report with downloaded and total amounts. Work
        // happens only once down is no longer below total.
        Download.DownloadAsyncResource(ver_file, iniLocalPath, async (string fileLocalPath, float down, float total) =>
        {
            if (down < total)
                return;
            // After completion, the file's existence is the only test of success.
            if (!File.Exists(fileLocalPath))
            {
                ExitProcess(ErrorCode.ERR_NET_SETUP_FAIL);
                return;
            }

            // Set launcher file info.
            SetLauncherInfo();
            // The reload above picks up the downloaded FixDate and LAUNCHERVERSION. HTTPIP is
            // dropped again because Download already received its address in Init.
            if (LauncherDic.ContainsKey("HTTPIP"))
            {
                LauncherDic.Remove("HTTPIP");
            }

            // Create game folder.
            string folderPath = FileInfoDics[GameInfoKey]["ProgramFolder"];
            // ProgramFolder is taken as an absolute path and created if missing, so a first
            // install has a root to download into.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // ExeLabel.Text becomes the install root. Every later step reads it back as its base
            // path.
            MainWindow.ExeLabel.Text = folderPath;

            // Self update.
            CheckLauncherUpdate();

            // Server Info.
            await SetServerInfo();

            // Compare client files.
            CompareVersion(null, isSkipCheckHex);
        });
    }

    /// <summary>
    /// Falls back to a full check. It deletes both cached hex lists so fresh ones are downloaded,
    /// turns hashing on, and stamps the launcher's FixDate into the game info in memory.
    /// </summary>
    private void NewestFullDownload()
    {
        CurStep = Step.STEP_INTEGRITYCHECK;
        IsSkipCheckHex = false;
        string path = MainWindow.ExeLabel.Text;

        // File.Delete does nothing when the file is absent, so this works whether or not the lists
        // were cached.
        File.Delete(CacheStringBuilder.AppendFormat("{0}\\fh.hex", path).ToString());
        CacheStringBuilder.Clear();
        File.Delete(CacheStringBuilder.AppendFormat("{0}\\abh.hex", path).ToString());
        CacheStringBuilder.Clear();

        var dic = FileInfoDics[GameInfoKey];
        // With the date stamped here, the CompareVersion call at the end of the check sees equal
        // versions. It then takes the plain download path instead of fetching the manifest again.
        string newFixDate = LauncherDic["FixDate"];
        dic["FixDate"] = newFixDate;

        CheckHash();
    }

    /// <summary>
    /// Entry point of every integrity pass. The caller sets CurStep beforehand, and that value
    /// decides where the progress shown during the pass sits on the total bar.
    /// </summary>
    private async void CheckHash()
    {
        // Awaiting the delay hands control back to the caller first, so the check does not run
        // inside the calling download callback.
        await Task.Delay(10);
        MainWindow.SetStepLabel(res.text.Status_FileChecking);
        CacheStringBuilder.Clear();
        CheckListFileExist();
    }

    // 잠겼거나 읽을 수 없는 파일은 null 을 돌려 불일치로 다룬다 (다시 받는다).
    private string ComputeFileHash(string filePath)
    {
        try
        {
            // The 80 KB buffer and SequentialScan suit one forward read. FileShare.Read lets other
            // readers keep the file open while it is hashed.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
            {
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    // Each byte becomes two lowercase hex digits, 64 characters in all. The
                    // comparison in CheckListHexFile is exact, so stored hashes must use the same
                    // lowercase form.
                    var hex = new StringBuilder(64);
                    for (int i = 0; i < hash.Length; i++)
                    {
                        hex.Append(hash[i].ToString("x2"));
                    }
                    return hex.ToString();
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Makes sure both hex lists exist in the install root and downloads at most one per pass. Each
    /// download callback calls this method again, so with both lists missing it runs three times
    /// before CheckListHexFile starts. A failed download ends in ERR_NET_PATCH_FAIL.
    /// </summary>
    private void CheckListFileExist()
    {
        string path = MainWindow.ExeLabel.Text;
        string fileLocalPath = CacheStringBuilder.AppendFormat("{0}\\fh.hex", path).ToString();
        bool isFH = File.Exists(fileLocalPath);
        CacheStringBuilder.Clear();
        fileLocalPath = CacheStringBuilder.AppendFormat("{0}\\abh.hex", path).ToString();
        bool isABH = File.Exists(fileLocalPath);
        CacheStringBuilder.Clear();
        // The check only looks for the files, so a cached list is reused as is; only
        // NewestFullDownload deletes them to force fresh copies.
        if (isFH && isABH)
        {
            CheckListHexFile();
        }
        else
        {
            // Only the first missing list is fetched here; the other branch runs on the next pass.
            if (!isFH)
            {
                MainWindow.SetStepLabel(CacheStringBuilder.Append("FileHexList download").ToString());
                CacheStringBuilder.Clear();
                fileLocalPath = CacheStringBuilder.AppendFormat("{0}\\fh.hex", path).ToString();
                CacheStringBuilder.Clear();
                // Both lists come from the Full folder under HTTPPATH_PATCH and are saved in the
                // install root.
                string downServerPath = CacheStringBuilder.AppendFormat("{0}\\Full\\fh.hex", LauncherDic["HTTPPATH_PATCH"]).ToString();
                CacheStringBuilder.Clear();
                Download.DownloadAsyncResource(downServerPath, fileLocalPath, (string fileLocalPath2, float down, float total) =>
                {
                    if (down < total)
                        return;
                    if (!File.Exists(fileLocalPath2))
                    {
                        ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL);
                        return;
                    }
                    CheckListFileExist();
                });
            }
            else if (!isABH)
            {
                MainWindow.SetStepLabel(CacheStringBuilder.Append("AB_HexList download").ToString());
                CacheStringBuilder.Clear();
                fileLocalPath = CacheStringBuilder.AppendFormat("{0}\\abh.hex", path).ToString();
                CacheStringBuilder.Clear();
                string downServerPath = CacheStringBuilder.AppendFormat("{0}\\Full\\abh.hex", LauncherDic["HTTPPATH_PATCH"]).ToString();
                CacheStringBuilder.Clear();
                Download.DownloadAsyncResource(downServerPath, fileLocalPath, (string fileLocalPath2, float down, float total) =>
                {
                    if (down < total)
                        return;
                    if (!File.Exists(fileLocalPath2))
                    {
                        ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL);
                        return;
                    }
                    CheckListFileExist();
                });
            }
        }
    }

    /// <summary>
    /// Builds the set of root-relative paths that need downloading. The parsing and hashing run on
    /// a worker thread through Task.Run, and the await then hands the set and counts to
    /// ProcessFileHash. abh.hex maps each asset file to its own hash. fh.hex groups files by folder
    /// and keeps one hash per folder.
    /// </summary>
    private async void CheckListHexFile()
    {
        string path = MainWindow.ExeLabel.Text;
        // The set ignores case, so a path reached through both lists or with different casing is
        // queued once.
        HashSet<string> downloadList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int currentCount = 0;
        int checkSumCount = 0;
        int lastReportedPercent = -1;

        // currentCount and checkSumCount are captured by both callbacks and changed on the worker.
        // They are read only after the await.
        await Task.Run(() =>
        {
            ReadAssetBundleListHexFile(path + "\\abh.hex", (Dictionary<string, string> dic) =>
            {
                // Asset keys are appended to the root plus Sys_AssetBundleAddPath to form the full
                // local path.
                string defaultPath = path + res.text.Sys_AssetBundleAddPath;
                checkSumCount += dic.Count;
                var dic_enumerator = dic.GetEnumerator();
                StringBuilder path2 = new StringBuilder();
                while (dic_enumerator.MoveNext())
                {
                    var temp_fileInfo = dic_enumerator.Current;
                    string fi_localFilePath = path2.AppendFormat("{0}{1}", defaultPath, temp_fileInfo.Key).ToString();
                    if (!File.Exists(fi_localFilePath))
                    {
                        // Removing the root length plus one character leaves a root-relative path.
                        // For example, root 'C:\G' and 'C:\G\x\y.ab' give 'x\y.ab', provided the
                        // added path begins with a single separator.
                        downloadList.Add(path2.Remove(0, path.Length + 1).ToString());
                    }
                    else if (!IsSkipCheckHex && temp_fileInfo.Value != ComputeFileHash(fi_localFilePath))
                    {
                        downloadList.Add(path2.Remove(0, path.Length + 1).ToString());
                    }
                    path2.Clear();

                    currentCount++;
                    ReportProgress(currentCount, checkSumCount, ref lastReportedPercent);
                }
            });

            // The callback receives every '_'-separated part of fh.hex together with the decoded
            // folder-to-files dictionary. Part i+1 holds the hash of the i-th folder in sorted
            // order.
            ReadFileListHexFile(path + "\\fh.hex", (string[] split, Dictionary<string, List<string>> dic) =>
            {
                checkSumCount += dic.Count;
                StringBuilder path2 = new StringBuilder();
                List<byte[]> dataList = new List<byte[]>();
                List<string> valueList = dic.Keys.ToList();
                // The default comparer sorts folder names culture-aware. The hashes in fh.hex must
                // follow the same order, or every folder after the first mismatch is compared with
                // the wrong hash.
                valueList.Sort();
                string file_path = null;
                bool isDownload = false;
                for (int i = 0; i < valueList.Count; i++)
                {
                    // With skipping on, isDownload starts true, so no folder is read or hashed.
                    // Missing files are still queued by the existence check below.
                    isDownload = IsSkipCheckHex;

                    List<string> temp_list = dic[valueList[i]];
                    int arrCount;
                    for (arrCount = 0; arrCount < temp_list.Count; arrCount++)
                    {
                        // An empty folder key stands for files that sit directly in the install
                        // root.
                        if (valueList[i].Length > 0)
                        {
                            file_path = path2.AppendFormat("{0}\\{1}\\{2}", path, valueList[i], temp_list[arrCount]).ToString();
                        }
                        else
                        {
                            file_path = path2.AppendFormat("{0}\\{1}", path, temp_list[arrCount]).ToString();
                        }
                        path2.Clear();

                        // A missing file is queued and sets isDownload, which stops further reads
                        // for this folder. The remaining files still get their existence check.
                        if (!File.Exists(file_path))
                        {
                            if (valueList[i].Length > 0)
                            {
                                downloadList.Add(path2.AppendFormat("{0}\\{1}", valueList[i], temp_list[arrCount]).ToString());
                            }
                            else
                            {
                                downloadList.Add(temp_list[arrCount]);
                            }
                            path2.Clear();
                            isDownload = true;
                        }

                        if (!isDownload)
                        {
                            // Each file in the folder is read whole into memory and held until the
                            // folder hash is computed.
                            dataList.Add(File.ReadAllBytes(file_path));
                        }
                    }

                    // A folder with a missing file is not hashed. Its missing files are already
                    // queued, and its other files are left as they are.
                    if (!isDownload)
                    {
                        using (SHA256 sha = SHA256.Create())
                        {
                            string hash = sha.MultiComputeHash(dataList);
                            // The stored hash covers the folder as a whole, so a mismatch queues
                            // every file in it, not just the one that changed.
                            if (split[i + 1] != hash)
                            {
                                if (valueList[i].Length > 0)
                                {
                                    for (arrCount = 0; arrCount < temp_list.Count; arrCount++)
                                    {
                                        downloadList.Add(string.Format("{0}\\{1}", valueList[i], temp_list[arrCount]));
                                    }
                                }
                                else
                                {
                                    foreach (string item in temp_list)
                                    {
                                        downloadList.Add(item);
                                    }
                                }
                            }
                        }
                    }
                    // Cleared after each folder so the next hash covers only that folder's files.
                    dataList.Clear();

                    path2.Clear();

                    currentCount++;
                    ReportProgress(currentCount, checkSumCount, ref lastReportedPercent);
                }
            });
        });

        // currentCount and checkSumCount count the same entries, one per asset file and one per
        // folder, so they match once both lists are done.
        ProcessFileHash(currentCount, checkSumCount, downloadList.ToList());
    }
    /// <summary>
    /// Converts to a whole percent, so 37 of 120 gives (int)30.83 = 30. Only a percent above the
    /// last one is forwarded, which bounds UI updates to about a hundred however many entries there
    /// are. The update is posted through the dispatcher because this runs on the Task.Run worker.
    /// </summary>
    private void ReportProgress(int current, int total, ref int lastPercent)
    {
        int currentPercent = total > 0 ? (int)((float)current / total * 100) : 0;
        if (currentPercent > lastPercent)
        {
            lastPercent = currentPercent;

            MainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateProgress(current, total);
            }));
        }
    }
    /// <summary>
    /// The step bar gets the fraction, and the total bar adds a quarter of it to the current
    /// phase's base. In STEP_INTEGRITYCHECK at 50%: 0.5*0.25 + (2-1)/4 = 0.375.
    /// </summary>
    private void UpdateProgress(int current, int total)
    {
        float progress = (float)current / total;
        MainWindow.SetStepLabel($"{res.text.Label_FileCheck} {current}/{total}");
        MainWindow.SetStepBar(progress);
        MainWindow.SetTotalBar(progress * 0.25f + (((int)CurStep - 1) / (float)TotalStep));
    }

    /// <summary>
    /// Decodes fh.hex. The text is split on '_': part 0 is a hex string of a binary-XML
    /// DataContract dictionary from folder to file names, and the rest are per-folder hashes that
    /// the callback reads.
    /// </summary>
    public void ReadFileListHexFile(string rootPath, Action<string[], Dictionary<string, List<string>>> action)
    {
        string source = ReadHexFile(rootPath);
        // A missing or empty file returns without calling the action, so this list then adds
        // nothing to the counts or the download set.
        if (string.IsNullOrEmpty(source)) return;

        // Each byte comes from two hex characters, so '1F' becomes 31. The part must have even
        // length; with an odd length the rounded-up byte count makes the last Substring throw.
        string[] split = source.Split(new char[] { '_' });

        byte[] bytes = new byte[(int)Math.Ceiling((split[0].Length * 0.5))];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(split[0].Substring(i * 2, 2), 16);
        }
        var fileList_dic = DeserializeData<Dictionary<string, List<string>>>(bytes);
        if (action != null)
        {
            action.Invoke(split, fileList_dic);
        }
    }

    /// <summary>
    /// Decodes abh.hex, whose whole text is one hex string of a binary-XML dictionary from asset
    /// path to hash. There is no null check, so callers rely on CheckListFileExist having confirmed
    /// the file first.
    /// </summary>
    public void ReadAssetBundleListHexFile(string rootPath, Action<Dictionary<string, string>> action)
    {
        string source = ReadHexFile(rootPath);


        byte[] bytes = new byte[(int)Math.Ceiling((source.Length * 0.5))];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(source.Substring(i * 2, 2), 16);
        }

        var fileList_dic = DeserializeData<Dictionary<string, string>>(bytes);
        if (action != null)
        {
            action.Invoke(fileList_dic);
        }
    }

    /// <summary>
    /// Returns the file's bytes decoded as UTF-8, or null if the file is absent.
    /// </summary>
    private string ReadHexFile(string path)
    {
        // Hex file.
        if (!File.Exists(path))
        {
            return null;
        }

        string source = string.Empty;
        using (FileStream open = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            byte[] fileData = new byte[open.Length];
            open.Read(fileData, 0, fileData.Length);
            source = Encoding.UTF8.GetString(fileData);
        }

        return source;
    }

    /// <summary>
    /// Decodes binary XML written by a DataContractSerializer for type T. Max quotas keep long file
    /// lists from being rejected, and 'as' returns null when the root object is of a different
    /// type.
    /// </summary>
    private T DeserializeData<T>(byte[] data) where T : class
    {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(ms, XmlDictionaryReaderQuotas.Max))
            {
                return serializer.ReadObject(reader) as T;
            }
        }
    }

    /// <summary>
    /// With all entries counted, it fills the step bar, sets the total bar to the end of the
    /// current phase, and passes the set to CompareVersion with hashing off. Otherwise it only
    /// shows progress and the sequence stops here.
    /// </summary>
    private void ProcessFileHash(int currentCount, int totalCount, List<string> downloadList)
    {
        float barValue = (float)currentCount / (float)totalCount;
        if (currentCount == totalCount)
        {
            MainWindow.SetStepLabel(CacheStringBuilder.AppendFormat("{0} {1}/{2}", res.text.Label_FileCheck, currentCount, totalCount).ToString());
            CacheStringBuilder.Clear();
            MainWindow.SetStepBar(1);
            // Marks the end of the current phase: 2/4 = 0.5 after STEP_INTEGRITYCHECK, 1.0 after
            // STEP_FINALCHECK.
            MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);
            // The false here means the caller's skip flag applies only to the first pass started
            // from StartFileCheck.
            CompareVersion(downloadList, false);
        }
        else
        {
            MainWindow.SetStepLabel(CacheStringBuilder.AppendFormat("{0} {1}/{2}", res.text.Label_FileCheck, currentCount, totalCount).ToString());
            CacheStringBuilder.Clear();
            MainWindow.SetStepBar(barValue);
            MainWindow.SetTotalBar(barValue * 0.25f + (((int)CurStep - 1) / (float)TotalStep));
        }
    }


    /// <summary>
    /// Set from ParseManifest. Null after a failed parse, which makes GetPatchFolder return null
    /// and leads to a full download.
    /// </summary>
    PatchManifest _patchManifest;

    /// <summary>
    /// Chooses between plain downloading and delta patching by comparing FixDate strings exactly.
    /// Equal dates pass the integrity result, or null before any check, to ProcessingPatchList.
    /// Different dates download Delta\manifest.json and look up the folder for the installed
    /// FixDate. A missing folder falls back to NewestFullDownload; a missing CoreLib folder or
    /// client exe falls back to ProcessingPatchList without PL data. Otherwise it requests that
    /// folder's PL packet.
    /// </summary>
    public void CompareVersion(List<string> downloadList, bool isSkipCheckHex)
    {
        string path = MainWindow.ExeLabel.Text;
        CacheStringBuilder.Clear();
        Dictionary<string, string> fileInfo = FileInfoDics[GameInfoKey];

        // This is the only key whose absence is reported instead of throwing. The game-info
        // FixDate below still uses the indexer.
        if (!LauncherDic.ContainsKey("FixDate"))
        {
            ExitProcess(ErrorCode.ERR_PATCH_VERSION_EMPTY);
            return;
        }

        string launcherVer = LauncherDic["FixDate"];
        string fileVer = fileInfo["FixDate"];

        // After a finished update, FixDate has already been stamped in memory, so this branch is
        // taken on the confirming check.
        if (launcherVer == fileVer)
        {
            IsSkipCheckHex = isSkipCheckHex;
            ProcessingPatchList(null, downloadList);
        }
        else
        {
            // Hashing is forced on because a version change means file contents may differ even
            // where files exist.
            IsSkipCheckHex = false;

            // The manifest lives directly in the Delta folder; per-version patch folders sit
            // beneath it.
            string manifestUrl = CacheStringBuilder.AppendFormat("{0}\\Delta\\manifest.json", LauncherDic["HTTPPATH_PATCH"]).ToString();
            CacheStringBuilder.Clear();
            string manifestLocalPath = CacheStringBuilder.AppendFormat("{0}\\manifest.json", path).ToString();
            CacheStringBuilder.Clear();

            Download.DownloadAsyncResource(manifestUrl, manifestLocalPath, (string fileLocalPath, float down, float total) =>
            {
                if (down < total) return;

                if (!File.Exists(fileLocalPath))
                {
                    ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL);
                    return;
                }

                // The local copy is deleted right after parsing, so each version change downloads
                // it afresh.
                _patchManifest = ParseManifest(fileLocalPath);
                File.Delete(fileLocalPath);

                IsSkipCheckHex = false;

                // The lookup key is the installed FixDate, which is matched against each manifest
                // entry's toVersion.
                deltaPatchPath = GetPatchFolder(fileVer);

                // Both a missing entry and an entry without patchFolder (stored as "") lead to a
                // full download.
                if (string.IsNullOrEmpty(deltaPatchPath))
                {
                    NewestFullDownload();
                    return;
                }

                string coreLibPath = CacheStringBuilder.AppendFormat("{0}\\CoreLib", fileInfo["ProgramFolder"]).ToString();
                CacheStringBuilder.Clear();
                string baseExePath = CacheStringBuilder.AppendFormat("{0}\\{1}", fileInfo["ProgramFolder"], res.text.Sys_ClientExeFile).ToString();
                CacheStringBuilder.Clear();

                // Delta patches need an existing install. Without the CoreLib folder or the client
                // exe, the case is handled as though no PL data existed.
                if (!Directory.Exists(coreLibPath) || !File.Exists(baseExePath))
                {
                    ProcessingPatchList(null, downloadList);
                    return;
                }

                // The PL packet for the chosen folder lives at Delta\<folder>\PL; its result and
                // the integrity list go to ProcessingPatchList.
                string detailedDeltaUrl = CacheStringBuilder.AppendFormat("{0}\\Delta\\{1}\\PL",
                    LauncherDic["HTTPPATH_PATCH"], deltaPatchPath).ToString();
                CacheStringBuilder.Clear();

                Download.RequestPLPacketAsync(detailedDeltaUrl, (PatchListData data) =>
                {
                    ProcessingPatchList(data, downloadList);
                });
            });
        }
    }

    /// <summary>
    /// Posts an empty string body, typed application/json, to the server-info URL with a one-minute
    /// timeout, then parses ip and port from the reply. Any exception, including timeout or a
    /// non-success status, is appended to logFile.txt beside the executable, and startup carries
    /// on.
    /// </summary>
    private async Task SetServerInfo()
    {
        MainWindow.SetStepLabel(res.text.Label_FileCheck + "...");
        using (HttpClient client = new HttpClient() { Timeout = TimeSpan.FromMinutes(1) })
        {
            var json = "";
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
            try
            {
                HttpResponseMessage response = await client.PostAsync(res.text.Sys_ServerInfoUrl, content);
                // A non-success status throws here and is handled by the same catch as network
                // errors.
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();
                serverInfo = ParseServerConfig(responseBody);
            }
            catch (Exception e)
            {
                string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                File.AppendAllText(Path.GetDirectoryName(path) + @"\logFile.txt", "Exception\r\n----serverconfig----- " + e.Message);
            }
        }
    }

    private void CheckLauncherUpdate()
    {
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
        if (LauncherDic["LAUNCHERVERSION"] != version.FileVersion)
        {
            MainWindow.ReleaseWebView();
            string path = Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "LauncherUpdate.exe");
            String argumentString = System.Environment.CommandLine;
            // Environment.CommandLine includes the launcher's own path, so the updater receives
            // the full original command line as its arguments.
            var psi = new ProcessStartInfo() { FileName = path, Arguments = argumentString, UseShellExecute = true };
            System.Diagnostics.Process.Start(psi);
            // Blocks the calling thread for half a second before exiting with code 0.
            Task.Delay(500).Wait();
            Environment.Exit(0);
        }
    }



    /// <summary>
    /// Holds the parsed server address. port keeps only the digits that follow the colon.
    /// </summary>
    public class ServerInfoConfig
    {
        public string ip { get; set; }
        public string port { get; set; }
    }

    /// <summary>
    /// Handles three cases. With no data and no list, nothing has been checked yet, so it starts an
    /// integrity pass. With no data and a list, it downloads each listed file from Full; an empty
    /// list means the install is current, so it saves the game info and enables play. With data, it
    /// applies the PL packet and finishes through PatchComplete.
    /// </summary>
    private void ProcessingPatchList(PatchListData data, List<string> downloadList)
    {
        string path = MainWindow.ExeLabel.Text;
        string localFilePath = null;
        string serverFilePath = null;


        // 예전 버전 대비 파일들 비교 검사.
        if (data == null)
        {
            // A null list comes from the first CompareVersion call, made before any integrity pass
            // has run.
            if (downloadList == null)
            {
                CurStep = Step.STEP_INTEGRITYCHECK;
                CheckHash();
                return;
            }

            IEnumerable<string> addList = downloadList;


            // 갱신 대상 검출.

            int totalCount = addList.Count();
            int curCount;
            // totalCount is 0 only when the integrity pass found nothing to fetch, which sends
            // this call to the final branch below.
            if (totalCount > 0)
            {
                MainWindow.SetStepLabel(res.text.Status_Downloading);
                // The total bar is set before CurStep moves, so it shows the end of the phase that
                // just finished.
                MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);

                CurStep = Step.STEP_DOWNLOAD;
                curCount = 0;
                // All downloads start in this loop without waiting for each other. curCount is
                // shared by their callbacks and counts completions in whatever order they arrive.
                foreach (string item in addList)
                {
                    localFilePath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, item).ToString();
                    CacheStringBuilder.Clear();
                    serverFilePath = CacheStringBuilder.AppendFormat("{0}\\Full\\{1}", LauncherDic["HTTPPATH_PATCH"], item).ToString();
                    CacheStringBuilder.Clear();
                    Download.DownloadAsyncResource(serverFilePath, localFilePath, (string fileLocalPath, float down, float total) =>
                    {
                        string fileName = Path.GetFileNameWithoutExtension(fileLocalPath);
                        if(fileName.Length > 10) {
                            fileName = fileName.Substring(0, 10) + "...";
                        };
                        // stepValue uses the count before this completion, so the last file shows
                        // (n-1)/n until the recheck updates the bars.
                        float stepValue = (float)curCount / totalCount;
                        if (down < total)
                        {
                            MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", fileName, res.text.Status_Download, down, total), stepValue);
                            MainWindow.SetTotalBar((stepValue * 0.25f) + (((int)CurStep - 1) / (float)TotalStep));
                        }
                        else
                        {
                            if (!File.Exists(fileLocalPath))
                            {
                                ExitProcess(ErrorCode.ERR_NET_RESOURCE_FAIL);
                                return;
                            }
                            // Incremented only after the file is confirmed on disk. A failed file
                            // exits instead, so the count never reaches totalCount.
                            curCount++;

                            MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", fileName, res.text.Status_Download, down, total), stepValue);
                            MainWindow.SetTotalBar((stepValue * 0.25f) + (((int)CurStep - 1) / (float)TotalStep));

                            // The last completion stamps FixDate in memory and starts the final
                            // recheck. If that recheck finds nothing, the empty-list branch below
                            // writes the game-info file.
                            if (totalCount == curCount)
                            {
                                var gameInfo = FileInfoDics[GameInfoKey];
                                string newFixDate = LauncherDic["FixDate"];
                                gameInfo["FixDate"] = newFixDate;

                                CurStep = Step.STEP_FINALCHECK;
                                CheckHash();
                            }
                        }
                    });
                    CacheStringBuilder.Clear();
                }
            }
            else
            {
                // Reaching this branch means the recheck found nothing to fetch, so the bar's last
                // phase is complete.
                CurStep = TotalStep;

                string programDataPath = Environment.GetEnvironmentVariable("WINDIR");
                string filePath = CacheStringBuilder.AppendFormat("{0}\\{1}", programDataPath, res.text.Sys_GameInfoFileName).ToString();
                CacheStringBuilder.Clear();
                // The game-info file is rewritten in UTF-16 in the format SetFileInfo reads: a
                // [section] line and then key=value lines, separated by CRLF. This is how the new
                // FixDate reaches the disk.
                using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.Unicode))
                {
                    var keys = FileInfoDics.GetEnumerator();
                    while (keys.MoveNext())
                    {
                        CacheStringBuilder.AppendFormat("[{0}]\r\n", keys.Current.Key);
                        var values = keys.Current.Value.GetEnumerator();
                        while (values.MoveNext())
                        {
                            CacheStringBuilder.AppendFormat("{0}={1}\r\n", values.Current.Key, values.Current.Value);
                        }
                    }
                    // Removes the trailing CRLF. At least one section exists here, since the
                    // earlier GameInfoKey lookups would have thrown otherwise, so the text is long
                    // enough to trim.
                    CacheStringBuilder.Remove(CacheStringBuilder.Length - 2, 2);
                    sw.Write(CacheStringBuilder.ToString());
                    CacheStringBuilder.Clear();
                }

                MainWindow.SetTotalBar(1);
                // The window switches to its enter-game state only after the game info has been
                // saved.
                MainWindow.SetEnterGame();
            }
        }
        else
        {
            // 패치 진행 중...
            MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);
            // Set before the PL is parsed. Deletes, downloads and patch applications all count as
            // this phase on the total bar.
            CurStep = Step.STEP_INTEGRITYCHECK;
            string deletePatches = data.Contents;

            // A PL packet with no contents is taken as a sign that a delta cannot be applied, so a
            // full download runs.
            if (string.IsNullOrEmpty(deletePatches))
            {
                NewestFullDownload();
                return;
            }

            bool downloadComplete = true;
            bool patchComplete = true;
            string[] temp;
            string[] newList = new string[0];
            string[] patchList = new string[0];
            // The contents are '?'-separated commands of the form name<item>item. For example,
            // 'delete<a.dll>b.dll?new<c.pak?patch<d.exe' deletes a.dll and b.dll, downloads c.pak
            // and patches d.exe. A repeated 'new' or 'patch' replaces the earlier list.
            string[] trash = deletePatches.Split(new char[] { '?' });
            foreach (string item in trash)
            {
                temp = item.Split(new char[] { '<' });
                // Entries with no '<', nothing after it or an unknown name are ignored.
                if (temp.Length > 1 && !string.IsNullOrEmpty(temp[1]))
                {
                    switch (temp[0])
                    {
                        // Deletions happen right away, before any download starts, and files that
                        // are already absent are skipped.
                        case "delete":
                            temp = temp[1].Split(new char[] { '>' });
                            IEnumerable<string> removeList = temp;
                            foreach (var pat in removeList)
                            {
                                localFilePath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, pat).ToString();
                                CacheStringBuilder.Clear();
                                if (File.Exists(localFilePath))
                                {
                                    File.Delete(localFilePath);
                                }
                            }
                            break;
                        case "new":
                            // Both completion flags start true and are cleared only by a 'new' or
                            // 'patch' entry. A PL without one of them counts that side as done
                            // from the start.
                            downloadComplete = false;
                            newList = temp[1].Split(new char[] { '>' });
                            break;
                        case "patch":
                            patchComplete = false;
                            patchList = temp[1].Split(new char[] { '>' });
                            break;
                        default:
                            break;
                    }
                }
            }

            if(downloadList == null)
            {
                downloadList = new List<string>(newList.Length);
            }
            // Files named by the PL are added to the integrity list, so both are fetched from Full
            // in the same loop.
            downloadList.AddRange(newList);
            // The counters are floats so the ratios passed to PatchComplete divide without integer
            // truncation.
            float downloadCurCount = 0;
            float downloadTotalCount = downloadList.Count;

            float patchCurCount = 0;
            float patchTotalCount = patchList.Length;

            newList = null;


            // Every full download starts here. Each completion raises the shared count and reports
            // to PatchComplete, which moves on only when both sides are done.
            for (int i = 0; i < downloadTotalCount; i++)
            {
                localFilePath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, downloadList[i]).ToString();
                CacheStringBuilder.Clear();
                serverFilePath = CacheStringBuilder.AppendFormat("{0}\\Full\\{1}", LauncherDic["HTTPPATH_PATCH"], downloadList[i]).ToString();
                CacheStringBuilder.Clear();
                Download.DownloadAsyncResource(serverFilePath, localFilePath, (string fileLocalPath, float down, float total) =>
                {
                    string fileName = Path.GetFileNameWithoutExtension(fileLocalPath);
                    if (fileName.Length > 10)
                    {
                        fileName = fileName.Substring(0, 10) + "...";
                    };

                    if (down < total)
                    {
                        MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", fileName, res.text.Status_Download, down, total), down / total);
                    }
                    else
                    {
                        if (!File.Exists(fileLocalPath))
                        {
                            ExitProcess(ErrorCode.ERR_NET_RESOURCE_FAIL);
                            return;
                        }
                        MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", fileName, res.text.Status_Download, down, total), 1);
                        // The flag is reassigned on each completion and becomes true only with the
                        // last one.
                        downloadComplete = ((++downloadCurCount) == downloadTotalCount);
                        PatchComplete(downloadComplete, patchComplete, downloadCurCount / downloadTotalCount, patchCurCount / patchTotalCount);
                    }
                });
                CacheStringBuilder.Clear();
            }

            MainWindow.SetStepLabel(res.text.Status_ApplyingPatch);
            // Shared by all patch callbacks. The first callback to meet error -9 sets it, and
            // later patches then return without applying.
            bool IsStop = false;
            string addPath = path + "\\";
            // Each delta file is downloaded from Delta\<folder>\ next to its target, applied
            // through CallPatcher against the install root as soon as it arrives, then deleted.
            for (int i = 0; i < patchTotalCount; i++)
            {
                if (IsStop) break;

                localFilePath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, patchList[i]).ToString();
                CacheStringBuilder.Clear();
                serverFilePath = CacheStringBuilder.AppendFormat("{0}\\Delta\\{1}\\{2}",
                    LauncherDic["HTTPPATH_PATCH"], deltaPatchPath, patchList[i]).ToString();
                CacheStringBuilder.Clear();
                Download.DownloadAsyncResource(serverFilePath, localFilePath, async (string fileLocalPath, float down, float total) =>
                {
                    string fileName = Path.GetFileNameWithoutExtension(fileLocalPath);
                    if (fileName.Length > 10)
                    {
                        fileName = fileName.Substring(0, 10) + "...";
                    };

                    if (down < total)
                    {
                        MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", fileName, res.text.Status_Download, down, total), down / total);
                    }
                    else
                    {
                        MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", fileName, res.text.Status_Download, down, total), down / total);
                        if (!File.Exists(fileLocalPath))
                        {
                            ExitProcess(ErrorCode.ERR_NET_RESOURCE_FAIL);
                            return;
                        }
                        // The short wait lets the downloaded file settle before the patcher opens
                        // it.
                        await Task.Delay(10);
                        // 다운로드는 모두 미리 걸려 있으므로, 앞선 패치가 실패했으면 남은 패치는 적용하지 않는다.
                        if (IsStop) return;
                        MainWindow.SetStepLabel(res.text.Status_ApplyingPatch);
                        // A negative result is a failure. -9 stops patching and starts an
                        // integrity pass instead. Any other negative value is shown with
                        // ERR_PATCH_UNKNOWN and the code.
                        int error = await MainWindow.CallPatcher(fileLocalPath, addPath);
                        // The delta file is deleted whether or not it applied.
                        File.Delete(fileLocalPath);
                        if (error < 0)
                        {
                            // 동시에 적용되던 패치가 함께 실패해도 해시 체크는 한 번만 시작한다.
                            if (IsStop) return;
                            // -9 recovers through a hash check, which queues whatever now differs
                            // for download from Full.
                            if (error == -9)
                            {
                                IsStop = true;
                                this.CurStep = Step.STEP_INTEGRITYCHECK;
                                CheckHash();
                            }
                            else
                            {
                                ExitProcess(string.Format("{0} : {1}", res.text.Error_PatchFailed, error));
                            }
                            return;
                        }
                        MainWindow.SetStepLabel(res.text.Status_PatchComplete);
                        // Counted only after a successful patch, so a failed one keeps
                        // patchComplete false.
                        patchComplete = ((++patchCurCount) == patchTotalCount);
                        PatchComplete(downloadComplete, patchComplete, downloadCurCount / downloadTotalCount, patchCurCount / patchTotalCount);
                    }
                });
                CacheStringBuilder.Clear();
            }

            // 받을 파일도 패치할 파일도 없으면 (delete 만 있는 PL) 완료를 알릴 콜백이 없으므로 여기서 완료한다.
            if (downloadTotalCount == 0 && patchTotalCount == 0)
                PatchComplete(true, true, 1f, 1f);
        }
    }

    /// <summary>
    /// Called after each download or patch completion. When both sides are done, it stamps FixDate
    /// in memory, fills the bar for the current phase, sets STEP_DOWNLOAD and starts a hash check.
    /// That check reaches CompareVersion with equal dates. Otherwise it shows combined progress.
    /// </summary>
    public void PatchComplete(bool downloadComplete, bool patchDone, float downPer, float patchPer)
    {
        if (downloadComplete && patchDone)
        {
            var gameInfo = FileInfoDics[GameInfoKey];
            string newFixDate = LauncherDic["FixDate"];
            gameInfo["FixDate"] = newFixDate;

            // CurStep is still STEP_INTEGRITYCHECK here, so the bar shows 2/4 = 0.5 before the
            // phase moves on.
            MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);
            CurStep = Step.STEP_DOWNLOAD;
            CheckHash();
        }
        else
        {
            // Each of the two fractions weighs an eighth, a quarter together. With downloads at
            // 1.0 and patches at 0.5 in STEP_INTEGRITYCHECK: 1.5*0.125 + 1/4 = 0.4375.
            MainWindow.SetTotalBar(((downPer + patchPer) * 0.125f) + (((int)CurStep - 1) / (float)TotalStep));
        }
    }



    // Exception handling...
    public void ExitProcess(ErrorCode code, string debugDetail = "")
    {
        // Builds '[E-<code>]', a line break and a localized message, plus the detail in
        // parentheses when one is given. For example, ERR_NET_SETUP_FAIL gives '[E-2001]' and the
        // download-failed text. The window closes only when the message callback runs; this method
        // returns normally, so callers return right after calling it.
        CacheStringBuilder.Clear();

        // 1. 사용자에게 보여줄 기본 메시지 결정
        string baseMsg = "";

        // ERR_INIT_READ_FAIL, ERR_PATCH_VERSION_EMPTY, ERR_PATCH_MANIFEST_FAIL and
        // ERR_PATCH_UNKNOWN have no case of their own and get the default message.
        switch (code)
        {
            case ErrorCode.ERR_INIT_LAUNCHER_INI:
            case ErrorCode.ERR_INIT_GAME_INFO:
                baseMsg = res.text.Error_ConfigFileNotFound;
                break;

            case ErrorCode.ERR_NET_SETUP_FAIL:
            case ErrorCode.ERR_NET_PATCH_FAIL:
            case ErrorCode.ERR_NET_ESSENTIAL_FAIL:
            case ErrorCode.ERR_NET_RESOURCE_FAIL:
                baseMsg = res.text.Error_DownloadFailed;
                break;

            case ErrorCode.ERR_PATCH_APPLY_FAIL:
                // 패치 재시도 유도 메시지
                baseMsg = res.text.Error_PatchApplyRetry;
                break;

            default:
                baseMsg = res.text.Error_PatchApplyFailed;
                break;
        }

        CacheStringBuilder.AppendFormat("[E-{0}]\n{1}", (int)code, baseMsg);
        if (!string.IsNullOrEmpty(debugDetail))
        {
            CacheStringBuilder.AppendFormat("\n\n({0})", debugDetail);
        }
        string title = CacheStringBuilder.ToString();

        // Closing is deferred to the message's callback instead of happening here.
        MainWindow.ShowMessage(title, () =>
        {
            MainWindow.Close();
        });

        CacheStringBuilder.Clear();
    }

    // 기존 호환성을 위한 오버로딩 (문자열 메시지를 그대로 넘겨야 할 때)
    public void ExitProcess(string msg)
    {
        // 문자열만 넘어오면 기본 코드(3999)와 함께 그대로 표시
        ExitProcess(StepManager.ErrorCode.ERR_PATCH_UNKNOWN, msg);
    }

    // manifest 구조: ToVersionFolderMap = { toVersion -> patchFolder }
    private class PatchManifest
    {
        public string BaseVersion;
        /// <summary>
        /// Filled by ParseManifest. When a toVersion appears more than once, the first entry is
        /// kept.
        /// </summary>
        public Dictionary<string, string> ToVersionFolderMap = new Dictionary<string, string>();
    }

    /// <summary>
    /// Reads the reply by scanning text instead of with a JSON parser. For example, {"ip": "host",
    /// "port": 7000} gives ip 'host' and port '7000'. A quoted port gives an empty string, since
    /// the digit scan stops at the quote. A missing key leaves its property null.
    /// </summary>
    private ServerInfoConfig ParseServerConfig(string json)
    {
        var config = new ServerInfoConfig();

        try
        {
            int ipKey = json.IndexOf("\"ip\"", StringComparison.OrdinalIgnoreCase);
            if (ipKey >= 0)
            {
                // The offset 4 skips the quoted key "ip". This index is the value's opening quote,
                // not a colon, so ip is the text between the next two quotes.
                int colon = json.IndexOf('"', ipKey + 4);
                int close = json.IndexOf('"', colon + 1);
                if (colon >= 0 && close > colon)
                    config.ip = json.Substring(colon + 1, close - colon - 1).Trim();
            }

            int portKey = json.IndexOf("\"port\"", StringComparison.OrdinalIgnoreCase);
            if (portKey >= 0)
            {
                // The port scan starts after the colon, skips whitespace and stops at the first
                // non-digit.
                int colon = json.IndexOf(':', portKey);
                if (colon >= 0)
                {
                    int start = colon + 1;
                    while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
                    int end = start;
                    while (end < json.Length && char.IsDigit(json[end])) end++;
                    // Substring with start equal to end yields an empty string, not an exception.
                    config.port = json.Substring(start, end - start);
                }
            }
        }
        catch { }

        return config;
    }

    /// <summary>
    /// Scans manifest.json for baseVersion and the patches array, and each {...} object in the
    /// array supplies toVersion and patchFolder. For example,
    /// [{"toVersion":"A","patchFolder":"P1"}] maps A to P1. The scan stops at the first ']' and at
    /// the first '}' of each object, so patch objects cannot hold nested arrays or objects. Any
    /// exception returns null.
    /// </summary>
    private PatchManifest ParseManifest(string path)
    {
        try
        {
            string json = File.ReadAllText(path);
            var manifest = new PatchManifest();

            // baseVersion 파싱
            int baseKey = json.IndexOf("\"baseVersion\"", StringComparison.OrdinalIgnoreCase);
            if (baseKey >= 0)
            {
                // 13 is the length of the quoted key "baseVersion", so the search for the value's
                // quote starts right after it.
                int colon = json.IndexOf('"', baseKey + 13);
                int close = json.IndexOf('"', colon + 1);
                if (colon >= 0 && close > colon)
                    manifest.BaseVersion = json.Substring(colon + 1, close - colon - 1).Trim();
            }

            int patchesKey = json.IndexOf("\"patches\"", StringComparison.OrdinalIgnoreCase);
            if (patchesKey >= 0)
            {
                int arrStart = json.IndexOf('[', patchesKey);
                // With no '[', arrStart is -1 and this searches from the start. The arrStart check
                // below then rejects the result.
                int arrEnd = json.IndexOf(']', arrStart + 1);

                // A missing or empty array leaves the map empty, so every version lookup misses
                // and a full download follows.
                if (arrStart >= 0 && arrEnd > arrStart)
                {
                    string arrayContent = json.Substring(arrStart + 1, arrEnd - arrStart - 1);

                    int cursor = 0;
                    while (cursor < arrayContent.Length)
                    {
                        int objStart = arrayContent.IndexOf('{', cursor);
                        if (objStart < 0) break;

                        // Only the text between the braces is passed on, which limits each key
                        // search to one object.
                        int objEnd = arrayContent.IndexOf('}', objStart + 1);
                        if (objEnd < 0) break;

                        string objStr = arrayContent.Substring(objStart + 1, objEnd - objStart - 1);

                        string toV = ExtractJsonValue(objStr, "toVersion");
                        string folder = ExtractJsonValue(objStr, "patchFolder");
                        // Entries without a toVersion are skipped. A missing patchFolder is stored
                        // as "", which GetPatchFolder passes on and CompareVersion treats as not
                        // found.
                        if (!string.IsNullOrEmpty(toV) && !manifest.ToVersionFolderMap.ContainsKey(toV))
                            manifest.ToVersionFolderMap.Add(toV, folder ?? string.Empty);

                        // The cursor moves past this object's closing brace, so the next search
                        // finds the next object.
                        cursor = objEnd + 1;
                    }
                }
            }

            return manifest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches the quoted key ignoring case and returns the trimmed text of the next quoted string
    /// after its colon, or null when any piece is missing. Values must be quoted strings. With an
    /// unquoted value, the next quoted text is returned, which may be another key.
    /// </summary>
    private string ExtractJsonValue(string source, string key)
    {
        int keyIdx = source.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
        if (keyIdx < 0) return null;

        int colon = source.IndexOf(':', keyIdx);
        if (colon < 0) return null;

        // The search starts after the colon, so whitespace between the colon and the opening quote
        // is skipped.
        int openQuote = source.IndexOf('"', colon + 1);
        if (openQuote < 0) return null;

        int closeQuote = source.IndexOf('"', openQuote + 1);
        if (closeQuote < 0) return null;

        return source.Substring(openQuote + 1, closeQuote - openQuote - 1).Trim();
    }

    /// <summary>
    /// Returns null when no manifest was parsed or the version has no entry, and the stored folder
    /// otherwise, which may be an empty string.
    /// </summary>
    private string GetPatchFolder(string targetVersion)
    {
        if (_patchManifest == null) return null;
        if (_patchManifest.ToVersionFolderMap.ContainsKey(targetVersion))
            return _patchManifest.ToVersionFolderMap[targetVersion];
        return null;
    }
}
