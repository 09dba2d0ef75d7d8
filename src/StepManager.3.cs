/*
 * Runs the launcher's patch flow for the selected game through one shared instance. Settings come
 * from Launcher.ini next to the executable and from a per-game ini downloaded from the server, and
 * install data lives in a game info file in the Windows directory. The server FixDate is compared
 * with the local one. A mismatch leads to a delta patch list (deleted, new and patched files);
 * otherwise files are checked against hash lists and the mismatches are downloaded again.
 * Callbacks chain each step to the next, checks are repeated until no file mismatches, and then
 * the game start is prepared. Init must run before any other call because it sets MainWindow and
 * creates Download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FreeStyleLauncher;
using static HexFileReader;

/// <summary>
/// Holds the whole flow state: the parsed settings, the current step and the scratch buffer. Steps
/// continue from download and patch callbacks rather than from a loop, so every field here may be
/// read or written long after the call that set it has returned.
/// </summary>
internal class StepManager
{
    /// <summary>
    /// Created lazily by the Instance getter on first access and kept for the life of the process.
    /// </summary>
    private static StepManager instance = null;
    public Download Download;
    public Patch.MainWindow MainWindow;
    /// <summary>
    /// Scratch buffer for building paths and messages. Nearly every method in this class appends to
    /// it, so each user clears it before and after use. Any text left over would become the prefix
    /// of the next path built here.
    /// </summary>
    public StringBuilder CacheStringBuilder = new StringBuilder();
    /// <summary>
    /// Selects the base of the total progress bar, which is computed as (CurStep - 1) / TotalStep
    /// plus up to 0.25 for the step's own progress.
    /// </summary>
    public Step CurStep = Step.STEP_NONE;
    /// <summary>
    /// Equals 4, so each step takes a quarter of the total bar.
    /// </summary>
    public Step TotalStep = Step.STEP_FINALCHECK;
    /// <summary>
    /// When true, a file that exists is accepted without hashing and only missing files are queued.
    /// CompareVersion sets it from its argument only when the FixDates match, and clears it in
    /// every other case.
    /// </summary>
    public bool IsSkipCheckHex = false;

    /// <summary>
    /// Files that the last FS1 per-file check found missing or mismatched. During STEP_FINALCHECK
    /// only these files are checked again.
    /// </summary>
    private List<string> _lastDownloadList = null;
    /// <summary>
    /// Key/value pairs parsed from Launcher.ini. The parser ignores sections, so keys from every
    /// section share this one map.
    /// </summary>
    Dictionary<string, string> LauncherDic = new Dictionary<string, string>();
    /// <summary>
    /// Key/value pairs from the per-game ini named by Launcherini. The patch flow reads FixDate and
    /// HTTPPATH_PATCH from it.
    /// </summary>
    Dictionary<string, string> PatchDic = new Dictionary<string, string>();
    /// <summary>
    /// Section name in the game info file for the current game, with a QA suffix in QA mode.
    /// </summary>
    public string GameInfoKey = "";
    /// <summary>
    /// File name of the per-game ini, taken from the current game resource by SetGameInfo.
    /// </summary>
    string Launcherini = "";
    /// <summary>
    /// Folder under the server Delta path that holds patch files for the local FixDate.
    /// CompareVersion sets it from the manifest.
    /// </summary>
    string deltaPatchPath = "";

    public bool HasLaunchParam = false;
    public bool IsQAMode = false;

    private Patch.GameResourceManager _gameResourceManager;
    private Patch.CommonResourceManager _commonResourceManager;
    FileInfoStore _gameInfoFile;
    private PatchManifest _patchManifest;


    /// <summary>
    /// STEP_MAX has the same value as STEP_FINALCHECK, and the progress math divides by TotalStep
    /// rather than STEP_MAX.
    /// </summary>
    public enum Step
    {
        STEP_NONE = 0,
        STEP_VERSIONCHECK = 1,
        STEP_INTEGRITYCHECK = 2,
        STEP_DOWNLOAD = 3,
        STEP_FINALCHECK = 4,
        STEP_MAX = 4
    }
    public static StepManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new StepManager();
            }

            return instance;
        }
    }

    /// <summary>
    /// Private so that instances come only from Instance. The game info file path is built from the
    /// WINDIR environment variable and a resource file name, and this constructor does not read the
    /// file; SetFileInfo loads it.
    /// </summary>
    private StepManager()
    {
        LauncherDic = new Dictionary<string, string>();
        PatchDic = new Dictionary<string, string>();

        string path = Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), res.text.Sys_GameInfoFileName);
        _gameInfoFile = new FileInfoStore(path);

        _gameResourceManager = new Patch.GameResourceManager();
        _commonResourceManager = new Patch.CommonResourceManager();
    }

    /// <summary>
    /// The three Set calls must stay in this order. SetLauncherInfo fills LauncherDic, which
    /// Download needs below. SetFileInfo loads the game info file, which SetGameInfo then reads for
    /// ProgramFolder.
    /// </summary>
    public void Init(Patch.MainWindow mainWindow)
    {
        string[] CommandArg = Environment.GetCommandLineArgs();
        // The game type comes from the command line before any settings are read, so SetGameInfo
        // picks the resource for that game.
        HasLaunchParam = _gameResourceManager.SetGameTypeFromCommandLine(CommandArg);

        MainWindow = mainWindow;
        SetLauncherInfo();
        SetFileInfo();
        SetGameInfo();
        // Download keeps this host. The key is then removed from LauncherDic and comes back only
        // when SetLauncherInfo reloads the file.
        Download = new Download(LauncherDic["HTTPIP"]);
        LauncherDic.Remove("HTTPIP");
    }

    public Patch.GameResourceManager GameResourceManager
    {
        get { return _gameResourceManager; }
    }

    public Patch.CommonResourceManager CommonResourceManager
    {
        get { return _commonResourceManager; }
    }

    // ── FSRE/FS1 숨김 상태 조회 (서버 INI 기반) ──
    public bool IsFSREHidden
    {
        // A game counts as hidden unless Launcher.ini has the key with a value other than "1". A
        // missing key hides the game, "1" hides it, and "0" shows it.
        get { return !LauncherDic.ContainsKey("FSRE_HIDE_OPTION") || LauncherDic["FSRE_HIDE_OPTION"] == "1"; }
    }

    public bool IsFS1Hidden
    {
        // Same rule as IsFSREHidden, applied to the FS_HIDE_OPTION key.
        get { return !LauncherDic.ContainsKey("FS_HIDE_OPTION") || LauncherDic["FS_HIDE_OPTION"] == "1"; }
    }

    /// <summary>
    /// Creates a default Launcher.ini when none exists, then parses it line by line. Each line is
    /// split at its first '=' only, so a value may itself contain '='. Lines without '=' (such as
    /// "[PATCH]") and blank lines are skipped, and a key seen twice keeps its last value. Empty or
    /// unreadable content ends in ExitProcess.
    /// </summary>
    private void SetLauncherInfo()
    {
        CacheStringBuilder.Clear();
        string szDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string szPath = Path.Combine(szDirectory, "Launcher.ini");

        if (!File.Exists(szPath))
        {
            CreateDefaultLauncherIni(szPath);
        }

        // The map is cleared before reading, so a reload drops keys that other code added or
        // removed, such as HTTPIP after Init.
        LauncherDic.Clear();
        string contents = GetContents(szPath);
       
        if (string.IsNullOrEmpty(contents))
        {
            // ExitProcess only shows the error and closes the window when the user confirms it.
            // The return stops this method from parsing nothing.
            ExitProcess(Patch.Models.ErrorCode.ERR_INIT_READ_FAIL);
            return;
        }

        string[] arrContents = contents.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string szLine in arrContents)
        {
            string[] keyValuePair = szLine.Split(new char[] { '=' }, 2);
            if (keyValuePair.Length >= 2)
            {
                string key = keyValuePair[0].Trim();
                string value = keyValuePair[1].Trim();
                LauncherDic[key] = value;
            }
        }
    }

    /// <summary>
    /// Same parser as SetLauncherInfo, applied to the per-game ini. Unlike Launcher.ini, a missing
    /// file here is an error and no default is created. StartFileCheck has just downloaded this
    /// file.
    /// </summary>
    private void SetPatchInfo()
    {
        CacheStringBuilder.Clear();
        string szDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string szPath = Path.Combine(szDirectory, Launcherini);

        if (!File.Exists(szPath))
        {
            ExitProcess(Patch.Models.ErrorCode.ERR_INIT_LAUNCHER_INI);
            return;
        }

        PatchDic.Clear();
        string contents = GetContents(szPath);

        if (string.IsNullOrEmpty(contents))
        {
            ExitProcess(Patch.Models.ErrorCode.ERR_INIT_READ_FAIL);
            return;
        }

        string[] arrContents = contents.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string szLine in arrContents)
        {
            string[] keyValuePair = szLine.Split(new char[] { '=' }, 2);
            if (keyValuePair.Length >= 2)
            {
                string key = keyValuePair[0].Trim();
                string value = keyValuePair[1].Trim();
                PatchDic[key] = value;
            }
        }
    }

    /// <summary>
    /// Writes a minimal Launcher.ini. LAUNCHERVERSION is set to this executable's own file version,
    /// so when the version is present CheckLauncherUpdate finds no difference and starts no update
    /// from the default file.
    /// </summary>
    private void CreateDefaultLauncherIni(string iniPath)
    {
        var iniContent = new StringBuilder();
        iniContent.AppendLine("[PATCH]");
        iniContent.AppendLine("HTTPIP=fs1-cf.patch.example");
        iniContent.AppendLine("HTTPPATH_SETUP=Launcher_Setup");
        iniContent.AppendLine("FSFIXDATE=0000000000");
        iniContent.AppendLine("FSREFIXDATE=000000000");

        var cur = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        iniContent.AppendLine("LAUNCHERVERSION=" + (cur.FileVersion ?? "1.0.0.0"));

        try
        {
            File.WriteAllText(iniPath, iniContent.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // A write failure is reported through ExitProcess. SetLauncherInfo still goes on to
            // read the path and handles the missing file as empty content.
            ExitProcess(Patch.Models.ErrorCode.ERR_INIT_LAUNCHER_INI, "기본 Launcher.ini 생성 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// The game info file must already exist. Nothing here creates it, and its absence stops the
    /// launcher with ERR_INIT_GAME_INFO.
    /// </summary>
    private void SetFileInfo()
    {
        if (!File.Exists(_gameInfoFile.FilePath))
        {
            ExitProcess(Patch.Models.ErrorCode.ERR_INIT_GAME_INFO);
            return;
        }

        _gameInfoFile.Load();
    }

    /// <summary>
    /// Reads a whole text file. Any read exception is shown to the user by the callback, and
    /// callers treat null or empty content as a failure.
    /// </summary>
    string GetContents(string path)
    {
        return TextFileReader.ReadAllText(path, (ex) =>
        {
            MainWindow.ShowMessage(res.text.Error_FileReadFailed + ": " + Path.GetFileName(path) + "\n오류: " + ex.Message);
        });
    }

    // ==================== 시작 <= 게임 실행 과정 ==================== 

    // 0 (0)
    public void StartLauncherCheck()
    {
        string downloadPath = LauncherDic["HTTPPATH_SETUP"] + "/" + "Launcher.ini";
        string szDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string localPath = Path.Combine(szDirectory, "Launcher.ini");

        Download.DownloadAsyncResource(downloadPath, localPath, (fileLocalPath, down, total) =>
        {
            // The callback is called for progress and again at the end, and only the call with
            // down >= total continues the flow. A file that is missing at that point means the
            // download failed.
            if (down >= total)
            {
                if (!File.Exists(fileLocalPath))
                {
                    ExitProcess(Patch.Models.ErrorCode.ERR_NET_SETUP_FAIL);
                    return;
                }

                SetLauncherInfo();
                IsQAMode = false;
                CheckLauncherUpdate();

                SetGameInfo();
            }
        });
    }

    // 1. 런처 + 게임 ini 정보 갱신
    private void SetGameInfo()
    {
        var gameResource = _gameResourceManager.GetCurrentResource();

        Launcherini = gameResource.LauncherIniFile;
        if (IsQAMode)
        {
            GameInfoKey = (_gameResourceManager.CurrentGameType == Patch.GameResourceManager.GameType.FS1)
                ? gameResource.GameInfoKey + "QA1"
                : gameResource.GameInfoKey + "QA";
        }
        else
        {
            GameInfoKey = gameResource.GameInfoKey;
        }

        ResolveAndApplyProgramFolder();
        MainWindow.SetGameUI();
    }

    /// <summary>
    /// Switching to the type already selected does nothing. Otherwise every per-game value is
    /// cleared first, so the new game never sees the old game's PatchDic, manifest, delta folder,
    /// skip flag or step.
    /// </summary>
    public void ChangeGameType(Patch.GameResourceManager.GameType gameType)
    {
        if (_gameResourceManager.CurrentGameType == gameType) return;

        PatchDic.Clear();
        _patchManifest = null;
        deltaPatchPath = string.Empty;
        IsSkipCheckHex = false;
        CurStep = Step.STEP_NONE;

        _gameResourceManager.SetGameType(gameType);
        SetGameInfo();
    }

    /// <summary>
    /// Reads ProgramFolder from the game info file under GameInfoKey. If it is empty, the resource
    /// default is used (with "QA" appended in QA mode) and recorded with EnsureEntry. The folder is
    /// created if needed and put into ExeLabel.Text, which later steps read as the client root
    /// path.
    /// </summary>
    private string ResolveAndApplyProgramFolder()
    {
        string programFolder = _gameInfoFile.GetValue(GameInfoKey, "ProgramFolder");
        if (string.IsNullOrEmpty(programFolder))
        {
            programFolder = _gameResourceManager.GetDefaultProgramFolder();
            if (IsQAMode && !string.IsNullOrEmpty(programFolder))
                programFolder += "QA";
            _gameInfoFile.EnsureEntry(GameInfoKey, programFolder);
        }
        if (!string.IsNullOrEmpty(programFolder) && !Directory.Exists(programFolder))
            Directory.CreateDirectory(programFolder);

        MainWindow.ExeLabel.Text = programFolder;
        return programFolder;
    }

    // 1 (20)
    public void StartFileCheck(bool isSkipCheckHex)
    {
        CurStep = Step.STEP_VERSIONCHECK;
        // Requires HTTPPATH_SETUP in LauncherDic. The dictionary indexer throws if the key is
        // absent.
        string downloadPath = LauncherDic["HTTPPATH_SETUP"] + "/" + Launcherini;

        string szDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string localPath = Path.Combine(szDirectory, Launcherini);
        Download.DownloadAsyncResource(downloadPath, localPath, (fileLocalPath, down, total) =>
        {
            if (down >= total)
            {
                if (!File.Exists(fileLocalPath))
                {
                    ExitProcess(Patch.Models.ErrorCode.ERR_NET_SETUP_FAIL);
                    return;
                }

                SetPatchInfo();
                CompareVersion(null, isSkipCheckHex);
            }
        });
    }

    // 2-1 전체 다운로드
    private void NewestFullDownload()
    {
        Logger.LogFile("[Flow] NewestFullDownload enter: delete fh.hex/abh.hex, ApplyPatchedFixDate, CheckHash", Logger.LogLevel.DevLog);
        CurStep = Step.STEP_INTEGRITYCHECK;
        IsSkipCheckHex = false;

        // 파일해시 파일정보 삭제
        string path = MainWindow.ExeLabel.Text;
        string hexPath = CacheStringBuilder.AppendFormat("{0}\\fh.hex", path).ToString();
        // File.Delete does not throw when the file is absent, so a first run with no hash lists
        // passes here.
        File.Delete(hexPath);

        CacheStringBuilder.Clear();
        hexPath = CacheStringBuilder.AppendFormat("{0}\\abh.hex", path).ToString();
        File.Delete(hexPath);

        CacheStringBuilder.Clear();
        hexPath = CacheStringBuilder.AppendFormat("{0}\\fh2.hex", path).ToString();
        if (File.Exists(hexPath))
            File.Delete(hexPath);

        // 패치 정보 저장
        CacheStringBuilder.Clear();
        ApplyPatchedFixDate();

        // 파일 체크
        CheckHash();
    }

    // 3 (45) (Hash 체크 및 전체파일 체크 또는 패치 다운로드를 위해 다운로드할 리스트 수집)
    private async void CheckHash()
    {
        await Task.Delay(10);

        MainWindow.SetStepLabel(res.text.Status_FileChecking);
        CacheStringBuilder.Clear();
        CheckListFileExist();
    }

    private string ComputeFileHash(string filePath)
    {
        // Streams the file through SHA-256 with an 80 KB buffer and a sequential-scan hint instead
        // of reading it whole. FileShare.Read lets other readers keep the file open. A locked or
        // unreadable file gives null, which every caller counts as a mismatch.
        try
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
            using (var sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(fs);

                StringBuilder sb = new StringBuilder(64);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // Lowercase two-digit hex per byte gives a 64-character string. Callers
                    // compare it by exact string equality, so the expected hashes must use the
                    // same lowercase form.
                    sb.Append(hashBytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reports whether the server fix date in Launcher.ini differs from the FixDate saved for this
    /// game. It returns false when there is no resource, no fix-date key name, or no such key in
    /// LauncherDic. It returns true when the game info file has no section or no FixDate for this
    /// game.
    /// </summary>
    public bool IsUpdateRequired()
    {
        var gameResource = _gameResourceManager.GetCurrentResource();
        if (gameResource == null) return false;
        string launcherFixDateKey = gameResource.LauncherFixDateKey;
        if (string.IsNullOrEmpty(launcherFixDateKey)) return false;
        if (!LauncherDic.ContainsKey(launcherFixDateKey)) return false;

        string launcherFixKey = LauncherDic[launcherFixDateKey];
        if (!_gameInfoFile.HasSection(GameInfoKey)) return true;
        var fixDate = _gameInfoFile.GetValue(GameInfoKey, "FixDate");
        if (fixDate == null) return true;
        string dateFixKey = _gameInfoFile.GetValue(GameInfoKey, "FixDate");
        return launcherFixKey != dateFixKey;
    }

    // 다운로드 성공 후 FixDate 갱신
    private void ApplyPatchedFixDate()
    {
        if (!PatchDic.ContainsKey("FixDate")) return;

        string newFixDate = PatchDic["FixDate"];
        _gameInfoFile.SetValue(GameInfoKey, "FixDate", newFixDate);

        string launcherFixDateKey = _gameResourceManager.GetCurrentResource()?.LauncherFixDateKey;
        if (!string.IsNullOrEmpty(launcherFixDateKey))
        {
            LauncherDic[launcherFixDateKey] = newFixDate;
        }
    }

    // 2 (40) (1차 필터링)
    async private void CheckListFileExist()
    {
        string path = MainWindow.ExeLabel.Text;
        string hexPath = CacheStringBuilder.AppendFormat("{0}\\fh.hex", path).ToString();

        bool isFileHexExist = File.Exists(hexPath);

        CacheStringBuilder.Clear();
        hexPath = CacheStringBuilder.AppendFormat("{0}\\abh.hex", path).ToString();
        bool isAbhExist = File.Exists(hexPath);

        CacheStringBuilder.Clear();
        if(isFileHexExist && isAbhExist)
        {
            if (_gameResourceManager.CurrentGameType == Patch.GameResourceManager.GameType.FS1)
            {
                string fh2Path = CacheStringBuilder.AppendFormat("{0}\\fh2.hex", path).ToString();
                CacheStringBuilder.Clear();

                string fh2Url = CacheStringBuilder.AppendFormat("{0}\\Full\\fh2.hex", PatchDic["HTTPPATH_PATCH"]).ToString();
                CacheStringBuilder.Clear();

                // The result is not checked. CheckListHexFile chooses per-file mode only by
                // whether fh2.hex exists afterwards.
                await Download.TryDownloadWithTimeout(fh2Url, fh2Path, 3);
            }

            CheckListHexFile();
        }
        else
        {
            if (!isFileHexExist)
            {
                MainWindow.SetStepLabel(CacheStringBuilder.Append("FileHexList download").ToString());
                CacheStringBuilder.Clear();

                hexPath = CacheStringBuilder.AppendFormat("{0}\\fh.hex", path).ToString();
                CacheStringBuilder.Clear();
                string downloadPath = CacheStringBuilder.AppendFormat("{0}\\Full\\fh.hex", PatchDic["HTTPPATH_PATCH"]).ToString();
                CacheStringBuilder.Clear();

                Download.DownloadAsyncResource(downloadPath, hexPath, (fileLocalPath, down, total) =>
                {
                    if (down >= total)
                    {
                        if (!File.Exists(fileLocalPath))
                        {
                            ExitProcess(Patch.Models.ErrorCode.ERR_NET_PATCH_FAIL);
                            return;
                        }

                        CheckListFileExist();
                    }
                });
            }
            else if (!isAbhExist)
            {
                MainWindow.SetStepLabel(CacheStringBuilder.Append("AB_HexList download").ToString());
                CacheStringBuilder.Clear();

                hexPath = CacheStringBuilder.AppendFormat("{0}\\abh.hex", path).ToString();
                CacheStringBuilder.Clear();
                string downloadPath = CacheStringBuilder.AppendFormat("{0}\\Full\\abh.hex", PatchDic["HTTPPATH_PATCH"]).ToString();
                CacheStringBuilder.Clear();

                Download.DownloadAsyncResource(downloadPath, hexPath, (fileLocalPath, down, total) =>
                {
                    if (down >= total)
                    {
                        if (!File.Exists(fileLocalPath))
                        {
                            ExitProcess(Patch.Models.ErrorCode.ERR_NET_PATCH_FAIL);
                            return;
                        }

                        CheckListFileExist();
                    }
                });
            }
        }
    }

    // 3. 파일 리스트 확인 (2차 필터링)
    async private void CheckListHexFile()
    {
        string path = MainWindow.ExeLabel.Text;
        Logger.LogFile($"[FileCheck] START path={path} skipHex={IsSkipCheckHex}", Logger.LogLevel.DevLog);

        // FS1 with a per-file list present uses CheckListHexFile_FS1_PerFile instead of the
        // grouped check below.
        if (_gameResourceManager.CurrentGameType == Patch.GameResourceManager.GameType.FS1
            && File.Exists(path + "\\fh2.hex"))
        {
            CheckListHexFile_FS1_PerFile();
            return;
        }

        HashSet<string> downloadList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int currentCount = 0;
        int checkSumCount = 0;
        int lastReportedPercent = -1;

        // Both list readers run inside this worker task. The counters and the set are only touched
        // from this thread, and UI updates go through the dispatcher in ReportProgress.
        await Task.Run(() =>
        {
            ReadAssetBundleList($"{path}\\abh.hex", (dic) =>
            {
                var addPath = _gameResourceManager.GetCurrentResource().AssetBundleAddPath;
                // Bundle keys are appended directly to the client root plus AssetBundleAddPath, so
                // the key format must fit that concatenation.
                string curPath = path + addPath;
                checkSumCount += dic.Count;

                var etor = dic.GetEnumerator();
                StringBuilder strBuilder = new StringBuilder();
                while (etor.MoveNext())
                {
                    string outFile = strBuilder.AppendFormat("{0}{1}", curPath, etor.Current.Key).ToString();
                    if (!File.Exists(outFile))
                        downloadList.Add(strBuilder.Remove(0, path.Length + 1).ToString());
                    else if (!IsSkipCheckHex)
                    {
                        var md5CheckSum = ComputeFileHash(outFile);
                        if (etor.Current.Value != md5CheckSum)
                            downloadList.Add(strBuilder.Remove(0, path.Length + 1).ToString());
                    }

                    strBuilder.Clear();
                    currentCount++;

                    ReportProgress(currentCount, checkSumCount, ref lastReportedPercent);
                }
            });

            // dic maps a folder (empty for the client root) to its files. split holds the group
            // hashes, where the i-th folder in sorted order matches split[i + 1]. This code does
            // not read split[0].
            ReadFileList($"{path}\\fh.hex", (split, dic) =>
            {
                checkSumCount += dic.Count;

                StringBuilder strBuilder = new StringBuilder();
                List<byte[]> arrByteBuilder = new List<byte[]>();

                var list = dic.Keys.ToList();
                // The pairing with split[i + 1] depends on this sort. Sort uses the default string
                // comparer, so the server must list group hashes in the same order.
                list.Sort();

                string curPath = null;
                bool isPushDown = false;
                for (int i = 0; i < list.Count; i++)
                {
                    // With IsSkipCheckHex set, the flag starts as true, so only missing files are
                    // queued and no bytes are read or hashed.
                    isPushDown = IsSkipCheckHex;
                    List<string> curvalue = dic[list[i]];

                    int j = 0;
                    for (j = 0; j < curvalue.Count; j++)
                    {
                        if (list[i].Length > 0)
                            curPath = strBuilder.AppendFormat("{0}\\{1}\\{2}", path, list[i], curvalue[j]).ToString();
                        else
                            curPath = strBuilder.AppendFormat("{0}\\{1}", path, curvalue[j]).ToString();

                        strBuilder.Clear();

                        if (!File.Exists(curPath))
                        {
                            if (list[i].Length > 0)
                                downloadList.Add(strBuilder.AppendFormat("{0}\\{1}", list[i], curvalue[j]).ToString());
                            else
                                downloadList.Add(curvalue[j]);

                            strBuilder.Clear();
                            // Once a file in a group is missing, the later files of that group are
                            // not read and the group hash is skipped. Only the missing files are
                            // queued for that group.
                            isPushDown = true;
                        }

                        if (!isPushDown)
                        {
                            // Every file of a group is held in memory at once until the group hash
                            // is computed.
                            arrByteBuilder.Add(File.ReadAllBytes(curPath));
                        }
                    }

                    if (!isPushDown)
                    {
                        using (var md5 = SHA256.Create())
                        {
                            // MultiComputeHash turns the group's collected file bytes into one
                            // hash string, which is compared with the expected value from the
                            // list.
                            string sumMultiMD5 = md5.MultiComputeHash(arrByteBuilder);

                            if (split[i + 1] != sumMultiMD5)
                            {
                                string groupName = string.IsNullOrEmpty(list[i]) ? "(root)" : list[i];
                                Logger.LogFile($"[FileCheck] group MISMATCH: {groupName} ({curvalue.Count} files) expected={split[i + 1]} actual={sumMultiMD5}", Logger.LogLevel.DevLog);
                                // One group hash cannot show which file differs, so every file's
                                // size and SHA-256 is logged for diagnosis and the whole group is
                                // queued below.
                                for (int k = 0; k < arrByteBuilder.Count; k++)
                                {
                                    byte[] fileBytes = arrByteBuilder[k];
                                    string sha;
                                    using (var innerMd5 = SHA256.Create())
                                    {
                                        byte[] hashBytes = innerMd5.ComputeHash(fileBytes);
                                        var sb = new StringBuilder(64);
                                        for (int x = 0; x < hashBytes.Length; x++)
                                            sb.Append(hashBytes[x].ToString("x2"));
                                        sha = sb.ToString();
                                    }
                                    string name = (k < curvalue.Count) ? curvalue[k] : "<index-overflow>";
                                    Logger.LogFile($"  [{k:D4}] {name} size={fileBytes.Length} sha256={sha}", Logger.LogLevel.DevLog);
                                }
                                if (list[i].Length > 0)
                                {
                                    for (int k = 0; k < curvalue.Count; k++)
                                        downloadList.Add($"{list[i]}\\{curvalue[k]}");
                                }
                                else
                                {
                                    foreach (var name in curvalue) downloadList.Add(name);
                                }
                            }
                        }
                    }

                    arrByteBuilder.Clear();
                    strBuilder.Clear();

                    // The count advances per folder group, matching checkSumCount, which grew by
                    // the number of groups.
                    currentCount++;

                    ReportProgress(currentCount, checkSumCount, ref lastReportedPercent);
                }
            });
        });

        // Runs after the worker task on the context that called this method, with the final
        // counts, which always match here.
        ProcessFileHash(currentCount, checkSumCount, downloadList.ToList());
    }

    /// <summary>
    /// FS1 check against fh2.hex, which gives one expected hash per relative path. In
    /// STEP_FINALCHECK with a non-empty previous result, only those files are checked again, and a
    /// path that is absent from fh2.hex counts as a mismatch. Otherwise every listed file is
    /// checked. The result is kept in _lastDownloadList, so each final check narrows the list
    /// further.
    /// </summary>
    private async void CheckListHexFile_FS1_PerFile()
    {
        string path = MainWindow.ExeLabel.Text;
        Logger.LogFile($"[FileCheck] START(FS1 per-file) path={path} skipHex={IsSkipCheckHex}", Logger.LogLevel.DevLog);

        HashSet<string> downloadList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int currentCount = 0;
        int checkSumCount = 0;
        int lastReportedPercent = -1;

        await Task.Run(() =>
        {
            ReadFile2List($"{path}\\fh2.hex", (dic) =>
            {
                if (CurStep == Step.STEP_FINALCHECK && _lastDownloadList != null && _lastDownloadList.Count > 0)
                {
                    checkSumCount += _lastDownloadList.Count;
                    var newMismatches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    StringBuilder sb = new StringBuilder();

                    foreach (var relPath in _lastDownloadList)
                    {
                        if (!dic.TryGetValue(relPath, out var expected))
                        {
                            newMismatches.Add(relPath);
                        }
                        else
                        {
                            string outFile = sb.AppendFormat("{0}\\{1}", path, relPath).ToString();
                            if (!File.Exists(outFile))
                            {
                                newMismatches.Add(relPath);
                            }
                            else if (!IsSkipCheckHex)
                            {
                                string actual = ComputeFileHash(outFile);
                                if (expected != actual)
                                {
                                    Logger.LogFile($"[FileCheck] file MISMATCH: {relPath} expected={expected} actual={actual}", Logger.LogLevel.DevLog);
                                    newMismatches.Add(relPath);
                                }
                            }
                            sb.Clear();
                        }

                        currentCount++;
                        ReportProgress(currentCount, checkSumCount, ref lastReportedPercent);
                    }

                    Logger.LogFile($"[FileCheck] DONE(scope-reduced) total={_lastDownloadList.Count} mismatch={newMismatches.Count} result={(newMismatches.Count == 0 ? "SUCCESS" : "FAIL")}", Logger.LogLevel.Info);
                    downloadList = newMismatches;
                    return;
                }

                checkSumCount += dic.Count;

                var etor = dic.GetEnumerator();
                StringBuilder strBuilder = new StringBuilder();

                while (etor.MoveNext())
                {
                    string relPath = etor.Current.Key;
                    string expected = etor.Current.Value;
                    string absPath = strBuilder.AppendFormat("{0}\\{1}", path, relPath).ToString();

                    if (!File.Exists(absPath))
                    {
                        downloadList.Add(relPath);
                    }
                    else if (!IsSkipCheckHex)
                    {
                        var actual = ComputeFileHash(absPath);
                        if (expected != actual)
                        {
                            Logger.LogFile($"[FileCheck] file MISMATCH: {relPath} expected={expected} actual={actual}", Logger.LogLevel.DevLog);
                            downloadList.Add(relPath);
                        }
                    }

                    strBuilder.Clear();
                    currentCount++;

                    ReportProgress(currentCount, checkSumCount, ref lastReportedPercent);
                }
            });
        });

        // An empty result is also stored, so the next STEP_FINALCHECK with no previous mismatches
        // checks every file again.
        _lastDownloadList = downloadList.ToList();
        ProcessFileHash(currentCount, checkSumCount, _lastDownloadList);
    }

    /// <summary>
    /// Copies every file under AAPreDownLoad into the client root at the same relative path,
    /// overwriting existing files. The source files stay in place. A missing source folder counts
    /// as success. On any exception the files already copied remain and false is returned.
    /// </summary>
    private bool PromoteAAPreDownLoadFiles(string clientRoot)
    {
        string src = Path.Combine(clientRoot, "AAPreDownLoad");
        if (!Directory.Exists(src)) return true;

        int copied = 0;
        try
        {
            foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // Strips the source folder and its separator. For example
                // "C:\G\AAPreDownLoad\x\y.dat" becomes "x\y.dat".
                string rel = file.Substring(src.Length + 1);
                string dest = Path.Combine(clientRoot, rel);
                string destDir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);
                File.Copy(file, dest, true);
                copied++;
            }
            Logger.LogFile($"[Promote] AAPreDownLoad copy done count={copied}", Logger.LogLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogFile($"[Error] AAPreDownLoad promote failed count={copied} ex={ex.Message}", Logger.LogLevel.Info);
            return false;
        }
    }

    /// <summary>
    /// Called from the worker thread. It posts a UI update only when the whole-number percent rises
    /// above the last one posted, so a 2000-file check posts about 101 updates rather than 2000. A
    /// total of 0 counts as 0 percent.
    /// </summary>
    private void ReportProgress(int current, int total, ref int lastPercent)
    {
        int currentPercent = total > 0 ? (int)((current / (float)total) * 100) : 0;

        // lastPercent is shared by both list callbacks. When the second list raises the total, the
        // percent drops and nothing is posted until it passes the earlier peak.
        if (currentPercent > lastPercent)
        {
            lastPercent = currentPercent;
            MainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateProgress(current, total);
            }));
        }
    }

    private void UpdateProgress(int current, int total)
    {
        float nPer = (current / (float)total);
        MainWindow.SetStepLabel($"{res.text.Label_FileCheck} {current}/{total}");
        MainWindow.SetStepBar(nPer);
        // Example: CurStep STEP_INTEGRITYCHECK (2) and half of the files checked gives 0.5 * 0.25
        // + 1 / 4 = 0.375.
        MainWindow.SetTotalBar(nPer * 0.25f + ((int)CurStep - 1) / (float)TotalStep);
    }

    /// <summary>
    /// Continues the flow only when every counted item was processed, passing the mismatch list to
    /// CompareVersion with hash skipping off. With unequal counts the bars are updated and the
    /// chain stops here. A total of 0 equals a count of 0 and therefore continues.
    /// </summary>
    private void ProcessFileHash(int currentCount, int totalCount, List<string> downloadList)
    {
        float nPer = (currentCount / (float)totalCount);
        if (currentCount == totalCount)
        {
            MainWindow.SetStepLabel(CacheStringBuilder.AppendFormat("{0} {1}/{2}", res.text.Label_FileCheck, currentCount, totalCount).ToString());
            CacheStringBuilder.Clear();
            MainWindow.SetStepBar(1);
            MainWindow.SetTotalBar((float)CurStep / (float)TotalStep);

            int mismatchCount = downloadList?.Count ?? 0;
            Logger.LogFile($"[FileCheck] DONE total={totalCount} mismatch={mismatchCount} result={(mismatchCount == 0 ? "SUCCESS" : "FAIL")}", Logger.LogLevel.Info);

            CompareVersion(downloadList, false);
        }
        else
        {
            MainWindow.SetStepLabel(CacheStringBuilder.AppendFormat("{0} {1}/{2}", res.text.Label_FileCheck, currentCount, totalCount).ToString());
            CacheStringBuilder.Clear();
            MainWindow.SetStepBar(nPer);
            MainWindow.SetTotalBar(nPer * 0.25f + ((int)CurStep - 1) / (float)TotalStep);
        }
    }

    // 4. 다운로드 버전 확인 및 패치 타입 결정
    public void CompareVersion(List<string> downloadList, bool isSkipCheckHex)
    {
        string path = MainWindow.ExeLabel.Text;
        Logger.LogFile($"[Flow] CompareVersion enter: downloadList={(downloadList != null ? downloadList.Count.ToString() : "null")}, skipHex={isSkipCheckHex}", Logger.LogLevel.DevLog);
        CacheStringBuilder.Clear();
        if (!PatchDic.ContainsKey("FixDate"))
        {
            Logger.LogFile("[Error] CompareVersion: PatchDic missing FixDate → ExitProcess ERR_PATCH_VERSION_EMPTY", Logger.LogLevel.Info);
            ExitProcess(Patch.Models.ErrorCode.ERR_PATCH_VERSION_EMPTY);
            return;
        }
        string targetVersion = PatchDic["FixDate"];
        string fileVer = _gameInfoFile.GetValue(GameInfoKey, "FixDate");
        // The versions are compared as plain strings, so any difference counts as a mismatch, not
        // only a newer server version.
        if (targetVersion == fileVer)
        {
            Logger.LogFile($"[Flow] CompareVersion: FixDate MATCH ({targetVersion}) → ProcessingPatchList(null, downloadList)", Logger.LogLevel.DevLog);
            IsSkipCheckHex = isSkipCheckHex;
            ProcessingPatchList(null, downloadList);
        }
        else
        {
            Logger.LogFile($"[Flow] CompareVersion: FixDate MISMATCH server={targetVersion} local={fileVer} → fetch manifest.json", Logger.LogLevel.DevLog);
            IsSkipCheckHex = false;
            string downloadPath = CacheStringBuilder.AppendFormat("{0}\\Delta\\manifest.json", PatchDic["HTTPPATH_PATCH"]).ToString();
            CacheStringBuilder.Clear();
            string localPath = CacheStringBuilder.AppendFormat("{0}\\manifest.json", path).ToString();
            CacheStringBuilder.Clear();

            Download.DownloadAsyncResource(downloadPath, localPath, (fileLocalPath, down, total) =>
            {
                if (down >= total)
                {
                    Logger.LogFile($"[Download] manifest.json received: {fileLocalPath} ({down}/{total})", Logger.LogLevel.DevLog);
                    if (!File.Exists(fileLocalPath))
                    {
                        Logger.LogFile("[Error] manifest.json missing after download → ExitProcess ERR_NET_PATCH_FAIL", Logger.LogLevel.Info);
                        ExitProcess(Patch.Models.ErrorCode.ERR_NET_PATCH_FAIL);
                        return;
                    }

                    _patchManifest = PatchManifestParser.ParseFromFile(fileLocalPath);
                    // The manifest is parsed into memory and the local copy is deleted straight
                    // away.
                    File.Delete(fileLocalPath);

                    IsSkipCheckHex = false;
                    // The lookup uses the local FixDate, because the delta must start from the
                    // version the client has now.
                    deltaPatchPath = GetPatchFolder(fileVer);
                    Logger.LogFile($"[Flow] GetPatchFolder(fileVer={fileVer}) → deltaPatchPath='{(deltaPatchPath ?? "null")}'", Logger.LogLevel.DevLog);
                    if (string.IsNullOrEmpty(deltaPatchPath))
                    {
                        Logger.LogFile("[Flow] no delta patch mapping → NewestFullDownload", Logger.LogLevel.Info);
                        NewestFullDownload();
                        return;
                    }

                    string localPatchPath = CacheStringBuilder.AppendFormat("{0}\\Delta\\{1}\\PL", PatchDic["HTTPPATH_PATCH"], deltaPatchPath).ToString();
                    CacheStringBuilder.Clear();
                    Logger.LogFile($"[Download] PL packet request: {localPatchPath}", Logger.LogLevel.DevLog);
                    Download.RequestPLPacketAsync(localPatchPath, (data) =>
                    {
                        ProcessingPatchList(data, downloadList);
                    });
                }
            });
        }
    }

    // 5. 런처 업데이트 검사
    private void CheckLauncherUpdate()
    {
        FileVersionInfo curFileInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        if (LauncherDic["LAUNCHERVERSION"] != curFileInfo.FileVersion)
        {
            MainWindow.ReleaseWebView();
            string szDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string updaterPath = Path.Combine(szDirectory, "LauncherUpdate.exe");
            string commandLine = Environment.CommandLine;

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = commandLine,
                UseShellExecute = true
            });

            Task.Delay(500).Wait();
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// With no patch data, a null list starts a hash check. A non-empty list downloads those files
    /// from the Full folder and checks again. An empty list records the FixDate and prepares the
    /// game start. With patch data, the patch list is parsed and its deletes, new-file downloads
    /// and patch files are applied. The flow then returns to a hash check through PatchComplete or
    /// the -9 retry.
    /// </summary>
    private void ProcessingPatchList(PatchListData data, List<string> downloadList)
    {
        Logger.LogFile($"[Flow] ProcessingPatchList enter: data={(data == null ? "null" : "notnull")}, downloadList={(downloadList == null ? "null" : downloadList.Count.ToString())}", Logger.LogLevel.DevLog);
        string path = MainWindow.ExeLabel.Text;
        string hexPath = null;
        string downloadPath = null;

        //////////////////////전체 다운로드
        if (data == null)
        {
            int curCount;
            Logger.LogFile($"[Flow] ProcessingPatchList data=null branch: count={downloadList?.Count ?? -1}", Logger.LogLevel.DevLog);
            if (downloadList == null)
            {
                CurStep = Step.STEP_INTEGRITYCHECK;
                Logger.LogFile("[Retry] hash-check after ProcessingPatchList downloads (STEP_INTEGRITYCHECK)", Logger.LogLevel.DevLog);
                CheckHash();
            }
            else
            {
                int count = downloadList.Count;
                // Every entry is checked before any download starts, so one path that resolves
                // outside the client folder stops the whole batch.
                if (downloadList.Any(p => !IsInsideFolder(path, p)))
                {
                    Logger.LogFile("[Error] Full download list has entry outside client folder → ExitProcess ERR_NET_RESOURCE_FAIL", Logger.LogLevel.Info);
                    ExitProcess(Patch.Models.ErrorCode.ERR_NET_RESOURCE_FAIL);
                    return;
                }

                if (count > 0)
                {
                    MainWindow.SetStepLabel(res.text.Status_Downloading);
                    // Set before CurStep changes, so the bar still shows the end of the previous
                    // step.
                    MainWindow.SetTotalBar((float)CurStep / (float)TotalStep);

                    // Each download runs in parallel and shares curCount. Progress counts
                    // completed files, so the bar moves by file rather than by bytes.
                    CurStep = Step.STEP_DOWNLOAD;
                    curCount = 0;

                    Logger.LogFile($"[Download] Full batch START count={count}", Logger.LogLevel.Info);
                    for (int j = 0; j < count; j++)
                    {
                        hexPath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, downloadList[j]).ToString();
                        CacheStringBuilder.Clear();
                        downloadPath = CacheStringBuilder.AppendFormat("{0}\\Full\\{1}", PatchDic["HTTPPATH_PATCH"], downloadList[j]).ToString();
                        CacheStringBuilder.Clear();

                        Download.DownloadAsyncResource(downloadPath, hexPath, (fileLocalPath, down, total) =>
                        {
                            string showName = Path.GetFileNameWithoutExtension(fileLocalPath);
                            if (showName.Length > 10)
                                showName = showName.Substring(0, 10) + "...";

                            if (down < total)
                            {
                                float fPer = curCount / (float)count;
                                string message = string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", showName, res.text.Status_Download, down, total);
                                MainWindow.SettingStepBarState(message, fPer);
                                MainWindow.SetTotalBar(fPer * 0.25f + ((int)CurStep - 1) / (float)TotalStep);
                            }
                            else
                            {
                                if (!File.Exists(fileLocalPath))
                                {
                                    Logger.LogFile($"[Error] Full download missing file: {fileLocalPath} → ExitProcess ERR_NET_RESOURCE_FAIL", Logger.LogLevel.Info);
                                    ExitProcess(Patch.Models.ErrorCode.ERR_NET_RESOURCE_FAIL);
                                    return;
                                }

                                ++curCount;
                                float fPer = curCount / (float)count;
                                MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", showName, res.text.Status_Download, down, total), fPer);
                                MainWindow.SetTotalBar(fPer * 0.25f + ((int)CurStep - 1) / (float)TotalStep);

                                // Only the callback that completes the last file moves on. It
                                // records the FixDate and starts the final check, where FS1 checks
                                // only the files from the last mismatch list.
                                if (count == curCount)
                                {
                                    Logger.LogFile($"[Download] Full batch COMPLETE count={count} → ApplyPatchedFixDate, CheckHash STEP_FINALCHECK", Logger.LogLevel.Info);
                                    ApplyPatchedFixDate();
                                    CurStep = Step.STEP_FINALCHECK;
                                    Logger.LogFile("[Retry] hash-check after Full download batch (STEP_FINALCHECK)", Logger.LogLevel.DevLog);
                                    CheckHash();
                                }
                            }
                        });
                        CacheStringBuilder.Clear();
                    }
                }
                else
                {
                    CurStep = TotalStep;
                    ApplyPatchedFixDate();
                    // Writes the game info file to disk, including the FixDate recorded just
                    // before.
                    _gameInfoFile.Save();
                    MainWindow.SetTotalBar(1);
                    Logger.LogFile("[FileCheck] all files verified, launching game.", Logger.LogLevel.Info);

                    // On success the UI is switched to enter the game. On failure an error is
                    // shown and the window closes when it is dismissed.
                    GameStartPreparation(_gameResourceManager.CurrentGameType,
                        onSuccess: () => MainWindow.SetEnterGame(),
                        onFailure: () => MainWindow.ShowMessage(res.text.Error_GameStartPreparation, () => MainWindow.Close()));
                }
            }
        }
        else
        {
            // Shows the previous step's end before moving the base back to STEP_INTEGRITYCHECK for
            // the patch progress.
            MainWindow.SetTotalBar((float)CurStep / (float)TotalStep);
            CurStep = Step.STEP_INTEGRITYCHECK;

            var contents = data.Contents;
            if (string.IsNullOrEmpty(contents))
            {
                Logger.LogFile("[Flow] ProcessingPatchList: empty PL content → NewestFullDownload", Logger.LogLevel.Info);
                NewestFullDownload();
            }
            else
            {
                bool downloadComplete = true;
                bool patchComplete = true;

                // The list is "name<item>item" sections joined by '?'. For example
                // "delete<a.txt>b.txt?new<c.dat?patch<d.pat" deletes a.txt and b.txt, downloads
                // c.dat and applies d.pat. Sections with no items are skipped, and a repeated
                // "new" or "patch" section replaces the earlier one.
                string[] patches = contents.Split('?');
                string[] split = null;
                string[] nList = new string[0];
                string[] pList = new string[0];


                foreach (string item in patches)
                {
                    split = item.Split('<');

                    // 만약 다운로드할게 없다면 해당 단계는 건너 뜁니다.
                    if (split.Length < 2 || string.IsNullOrEmpty(split[1]))
                        continue;

                    switch (split[0])
                    {
                        case "delete":
                            {
                                string[] list = split[1].Split('>');

                                for (int j = 0; j < list.Length;)
                                {
                                    hexPath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, list[j]).ToString();
                                    CacheStringBuilder.Clear();
                                    // Deletes only files whose path stays inside the client
                                    // folder. Entries that resolve outside it are skipped without
                                    // an error.
                                    if (IsInsideFolder(path, list[j]) && File.Exists(hexPath))
                                    {
                                        File.Delete(hexPath);
                                    }

                                    j = j + 1;
                                }
                            }
                            break;
                        case "new":
                            {
                                downloadComplete = false;
                                nList = split[1].Split('>');
                            }
                            break;
                        case "patch":
                            {
                                patchComplete = false;
                                pList = split[1].Split('>');
                            }
                            break;
                    }
                }


                split = null;

                if (downloadList == null)
                {
                    downloadList = new List<string>(nList.Length);
                }

                // New files are appended to the list passed in. On the FS1 per-file path, that
                // list is the same object held in _lastDownloadList.
                downloadList.AddRange(nList);
                float downloadCurCount = 0;
                float downloadTotalCount = downloadList.Count;

                float patchCurCount = 0;
                float patchTotalCount = pList.Length;

                // The whole list is checked before any download or patch starts, as in the
                // full-download branch.
                if (downloadList.Any(p => !IsInsideFolder(path, p)) || pList.Any(p => !IsInsideFolder(path, p)))
                {
                    Logger.LogFile("[Error] Delta patch list has entry outside client folder → ExitProcess ERR_NET_PATCH_FAIL", Logger.LogLevel.Info);
                    ExitProcess(Patch.Models.ErrorCode.ERR_NET_PATCH_FAIL);
                    return;
                }

                nList = null;
                for (int j = 0; j < downloadTotalCount; j++)
                {
                    hexPath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, downloadList[j]).ToString();
                    CacheStringBuilder.Clear();
                    downloadPath = CacheStringBuilder.AppendFormat("{0}\\Full\\{1}", PatchDic["HTTPPATH_PATCH"], downloadList[j]).ToString();
                    CacheStringBuilder.Clear();

                    Download.DownloadAsyncResource(downloadPath, hexPath, (fileLocalPath, down, total) =>
                    {
                        string showName = Path.GetFileNameWithoutExtension(fileLocalPath);
                        if (showName.Length > 10)
                            showName = showName.Substring(0, 10) + "...";

                        if (down < total)
                        {
                            // In this branch the step bar shows the current file's own progress,
                            // not the share of files completed.
                            MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", showName, res.text.Status_Download, down, total), down / (float)total);
                        }
                        else
                        {
                            if (!File.Exists(fileLocalPath))
                            {
                                Logger.LogFile($"[Error] Delta new-file download missing: {fileLocalPath} → ExitProcess ERR_NET_RESOURCE_FAIL", Logger.LogLevel.Info);
                                ExitProcess(Patch.Models.ErrorCode.ERR_NET_RESOURCE_FAIL);
                                return;
                            }

                            MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", showName, res.text.Status_Download, down, total), 1);
                            ++downloadCurCount;
                            downloadComplete = downloadCurCount == downloadTotalCount;
                            PatchComplete(downloadComplete, patchComplete, downloadCurCount / downloadTotalCount, patchCurCount / patchTotalCount);
                        }
                    });
                    CacheStringBuilder.Clear();
                }

                MainWindow.SetStepLabel(res.text.Status_ApplyingPatch);

                bool IsStop = false;
                // Passed to the patcher as the client root, with a trailing separator.
                string addPath = path + "\\";
                for (int j = 0; j < patchTotalCount; j++)
                {
                    if (IsStop) break;
                    hexPath = CacheStringBuilder.AppendFormat("{0}\\{1}", path, pList[j]).ToString();
                    CacheStringBuilder.Clear();
                    downloadPath = CacheStringBuilder.AppendFormat("{0}\\Delta\\{1}\\{2}", PatchDic["HTTPPATH_PATCH"], deltaPatchPath, pList[j]).ToString();
                    CacheStringBuilder.Clear();

                    // Every patch download starts at once. Each callback applies its patch when
                    // the file arrives and then deletes it. IsStop is shared by all callbacks of
                    // this call.
                    Download.DownloadAsyncResource(downloadPath, hexPath, async (fileLocalPath, down, total) =>
                    {
                        string showName = Path.GetFileNameWithoutExtension(fileLocalPath);
                        if (showName.Length > 10)
                            showName = showName.Substring(0, 10) + "...";

                        if (down < total)
                        {
                            MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", showName, res.text.Status_Download, down, total), down / (float)total);
                        }
                        else
                        {
                            MainWindow.SettingStepBarState(string.Format("{0} {1} : {2:0.#} MB/{3:0.#} MB", showName, res.text.Status_Download, down, total), down / (float)total);

                            if (!File.Exists(fileLocalPath))
                            {
                                Logger.LogFile($"[Error] Delta patch-file download missing: {fileLocalPath} → ExitProcess ERR_NET_RESOURCE_FAIL", Logger.LogLevel.Info);
                                ExitProcess(Patch.Models.ErrorCode.ERR_NET_RESOURCE_FAIL);
                                return;
                            }

                            await Task.Delay(10);
                            // 다운로드는 모두 미리 걸려 있으므로, 앞선 패치가 실패했으면 남은 패치는 적용하지 않는다.
                            if (IsStop) return;

                            MainWindow.SetStepLabel(res.text.Status_ApplyingPatch);
                            int result = await MainWindow.CallPatcher(fileLocalPath, addPath);
                            System.IO.File.Delete(fileLocalPath);

                            if (result < 0)
                            {
                                // 동시에 적용되던 패치가 함께 실패해도 해시 체크는 한 번만 시작한다.
                                if (IsStop) return;
                                // -9: 재시도 필요 → 해시 체크부터 다시 수행.
                                if (result == -9)
                                {
                                    IsStop = true;  // 남은 패치 콜백 중단 (중복 해시 체크 방지)
                                    CurStep = Step.STEP_INTEGRITYCHECK;
                                    Logger.LogFile("[Retry] hash-check after patch apply failure (result=-9)", Logger.LogLevel.Info);
                                    CheckHash();
                                }
                                else
                                {
                                    Logger.LogFile($"[Error] Delta patch apply failed: result={result} → ExitProcess", Logger.LogLevel.Info);
                                    ExitProcess($"{res.text.Error_PatchFailed} : {result}");
                                }
                                return;
                            }
                            else
                            {
                                MainWindow.SetStepLabel(res.text.Status_PatchComplete);
                                patchCurCount++;
                                patchComplete = patchCurCount == patchTotalCount;
                                PatchComplete(downloadComplete, patchComplete, downloadCurCount / downloadTotalCount, patchCurCount / patchTotalCount);
                            }
                        }
                    });
                    CacheStringBuilder.Clear();
                }

                // 받을 파일도 패치할 파일도 없으면 (delete 만 있는 PL) 완료를 알릴 콜백이 없으므로 여기서 완료한다.
                if (downloadTotalCount == 0 && patchTotalCount == 0)
                    PatchComplete(true, true, 1f, 1f);
            }

        }
    }

    /// <summary>
    /// Called after each finished download or patch. When both are done, it records the FixDate and
    /// starts a hash check with CurStep at STEP_DOWNLOAD. That step is not STEP_FINALCHECK, so the
    /// FS1 per-file check after a delta patch covers all files.
    /// </summary>
    public void PatchComplete(bool downloadComplete, bool patchDone, float downPer, float patchPer)
    {
        if (downloadComplete && patchDone)
        {
            Logger.LogFile("[Retry] PatchComplete: all done → ApplyPatchedFixDate, CheckHash", Logger.LogLevel.Info);
            ApplyPatchedFixDate();
            MainWindow.SetTotalBar((float)CurStep / (float)TotalStep);
            CurStep = Step.STEP_DOWNLOAD;
            CheckHash();
        }
        else
        {
            // Download and patch share one step's quarter of the total bar, since (downPer +
            // patchPer) * 0.125 is at most 0.25. Example: downloads at 0.5 and patches at 1.0 add
            // 0.1875 to the step base.
            MainWindow.SetTotalBar((downPer + patchPer) * 0.125f + ((int)CurStep - 1) / (float)TotalStep);
        }

    }

    /// <summary>
    /// Maps the code to a user message and shows "[E-&lt;code number&gt;]", the message and any
    /// detail in parentheses. Closing the dialog closes the main window. The process is not stopped
    /// here, so callers return right after calling this. The shared CacheStringBuilder is cleared
    /// both before and after use.
    /// </summary>
    public void ExitProcess(Patch.Models.ErrorCode code, string debugDetail = "")
    {
        // 사용자에게 보여질 친절한 메시지 분기
        string displayError = "";

        switch (code)
        {
            case Patch.Models.ErrorCode.ERR_PATCH_VERSION_EMPTY:
                displayError = res.text.Error_ConfigFileNotFound;
                break;
            case Patch.Models.ErrorCode.ERR_NET_TIMEOUT:
            case Patch.Models.ErrorCode.ERR_NET_DISCONNECTED:
            case Patch.Models.ErrorCode.ERR_NET_RESOURCE_FAIL:
                displayError = res.text.Error_DownloadFailed;
                break;
            case Patch.Models.ErrorCode.ERR_PATCH_APPLY_FAIL:
                displayError = res.text.Error_PatchApplyRetry;
                break;
            default:
                displayError = res.text.Error_PatchApplyFailed;
                break;
        }

        CacheStringBuilder.Clear();
        CacheStringBuilder.AppendFormat("[E-{0}]\n{1}", (int)code, displayError);
        if (!string.IsNullOrEmpty(debugDetail))
        {
            CacheStringBuilder.AppendFormat("\n\n({0})", debugDetail);
        }
        string msg = CacheStringBuilder.ToString();
        MainWindow.ShowMessage(msg, () => MainWindow.Close());
        CacheStringBuilder.Clear();
    }

    // Backward compatibility for existing code calling ExitProcess(string msg)
    public void ExitProcess(string msg)
    {
        // ERR_PATCH_UNKNOWN has no case in the switch, so it gets the default message, with msg
        // shown as the detail.
        ExitProcess(Patch.Models.ErrorCode.ERR_PATCH_UNKNOWN, msg);
    }

    // ==================== 게임 실행 과정 끝 ==================== 

    // ==================== 유틸리티 메서드 ==================== 

    public void UpdateProgramFolder(string newPath)
    {
        if (string.IsNullOrEmpty(newPath)) return;

        newPath = EnsureGameInfoKeyInPath(newPath);

        if (!Directory.Exists(newPath))
            Directory.CreateDirectory(newPath);

        _gameInfoFile.EnsureEntry(GameInfoKey, newPath);
        _gameInfoFile.SetValue(GameInfoKey, "ProgramFolder", newPath);

        MainWindow.ExeLabel.Text = newPath;
        SaveFileInfo();
    }

    // GameInfoKey가 경로에 포함되도록 정규화.
    // Example:
    //   selected "D:\\Games"    key "FS1" → "D:\\Games\\FS1"
    //   selected "D:\\Games\\FS1" key "FS1" → "D:\\Games\\FS1"
    //   selected "D:\\FS1"      key "FS1" → "D:\\FS1" (leaf이 key와 같으면 중복 방지)
    private string EnsureGameInfoKeyInPath(string selectedPath)
    {
        if (string.IsNullOrEmpty(selectedPath) || string.IsNullOrEmpty(GameInfoKey))
            return selectedPath;

        string normalized = selectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // 드라이브 루트(예: "C:")는 trim 결과가 "C:" 가 되므로 구분자 복구.
        if (normalized.Length == 2 && normalized[1] == Path.VolumeSeparatorChar)
            normalized = normalized + Path.DirectorySeparatorChar;

        // The match ignores case, so "D:\fs1" with key "FS1" is returned unchanged.
        if (string.Equals(Path.GetFileName(normalized), GameInfoKey, StringComparison.OrdinalIgnoreCase))
            return normalized;

        return Path.Combine(normalized, GameInfoKey);
    }

    private void SaveFileInfo()
    {
        _gameInfoFile.Save();
    }

    // folder + "\\" + relative 로 만든 경로가 folder 안에 머무는지 확인.
    private static bool IsInsideFolder(string folder, string relative)
    {
        try
        {
            // The root always ends with a separator, so "C:\G" does not match a sibling such as
            // "C:\Game2".
            string root = Path.GetFullPath((folder ?? string.Empty) + Path.DirectorySeparatorChar);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath((folder ?? string.Empty) + "\\" + relative);
            // For example, folder "C:\G" with "..\x" resolves to "C:\x" and fails. An entry that
            // resolves to the root itself, such as "." or "", fails the length test. A path
            // GetFullPath cannot handle also returns false.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the delta folder mapped to the given version in the manifest, or null when no
    /// manifest is loaded or there is no entry. Null makes CompareVersion fall back to a full
    /// download.
    /// </summary>
    private string GetPatchFolder(string targetVersion)
    {
        if (_patchManifest == null)
            return null;

        if (_patchManifest.ToVersionFolderMap.ContainsKey(targetVersion))
            return _patchManifest.ToVersionFolderMap[targetVersion];

        return null;
    }

    // FS1: 클라이언트 루트의 AAPreDownLoad/를 계층 유지하며 덮어쓰기 (promote) 후 결과 콜백.
    // 그 외 게임은 바로 성공 처리.
    private void GameStartPreparation(Patch.GameResourceManager.GameType gameType,
                                      System.Action onSuccess,
                                      System.Action onFailure)
    {
        if (gameType == Patch.GameResourceManager.GameType.FS1)
        {
            MainWindow.SetStepLabel(res.text.Status_GameStartPreparation);
            string clientRoot = MainWindow.ExeLabel.Text;

            Logger.LogFile("[Promote] GameStartPreparation background START", Logger.LogLevel.Info);
            // The copy runs on a worker thread so the UI stays responsive. The result is posted
            // through the dispatcher, so both callbacks run on the UI thread.
            Task.Run(() =>
            {
                bool ok = PromoteAAPreDownLoadFiles(clientRoot);
                MainWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Logger.LogFile($"[Promote] GameStartPreparation background DONE result={(ok ? "SUCCESS" : "FAIL")}", Logger.LogLevel.Info);
                    if (ok) onSuccess?.Invoke();
                    else onFailure?.Invoke();
                }));
            });
            return;
        }
        // Other games need no preparation, so onSuccess runs at once and on the calling thread.
        onSuccess?.Invoke();
    }
}
