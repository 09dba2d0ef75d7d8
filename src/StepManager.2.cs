/*
 * Runs a game launcher's startup, self-update and patch flow from one shared instance. Init reads
 * the command line, the local Launcher.ini and a gameinfo store in the Windows folder.
 * StartLauncherCheck then downloads a fresh Launcher.ini and either hands off to an updater
 * process or picks the edition's program folder. StartFileCheck fetches the edition's data file,
 * and CompareVersion compares its FixDate with the local one. On a mismatch it fetches a manifest
 * and patch list, then downloads new files and applies delta patches; CheckHash re-verifies and
 * loops through full-file downloads up to a cycle limit. Completion callbacks chain the steps,
 * sharing CurStep, PatchDic, _lastDownloadList and CacheStringBuilder, and fatal errors end in
 * ExitProcess.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Patch;
using Patch.Models;

internal class StepManager
{
    /// <summary>
    /// Backing field for Instance; null until the first access creates the object.
    /// </summary>
    private static StepManager instance;
    /// <summary>
    /// Created in Init from the HTTPIP value of Launcher.ini; it is null until Init has run, so no
    /// download step can start before that.
    /// </summary>
    public Download Download;
    public Patch.MainWindow MainWindow;
    /// <summary>
    /// The numeric order of these values drives progress math: STEP_MAX aliases STEP_FINALCHECK
    /// (4), and the total bar uses (int)CurStep / TotalStep. For example, finishing the integrity
    /// check at STEP_INTEGRITYCHECK (2) puts the total bar at 2 / 4 = 0.5.
    /// </summary>
    public enum Step
    {
        STEP_NONE,
        STEP_VERSIONCHECK,
        STEP_INTEGRITYCHECK,
        STEP_DOWNLOAD,
        STEP_FINALCHECK,
        STEP_MAX = STEP_FINALCHECK
    }
    /// <summary>
    /// Moved forward by the callbacks. CheckHash reads it to decide whether to reset the cycle
    /// counter, and CheckListHexFile reads it to decide whether to recheck only the previously
    /// flagged files (STEP_FINALCHECK).
    /// </summary>
    public Step CurStep;
    public Step TotalStep = Step.STEP_FINALCHECK;
    /// <summary>
    /// Shared scratch builder for labels, paths and URLs. Every use follows AppendFormat, then
    /// ToString, then Clear, so it must be empty before each AppendFormat or leftover text would
    /// end up at the front of the next path.
    /// </summary>
    public StringBuilder CacheStringBuilder = new StringBuilder();
    /// <summary>
    /// Key/value pairs parsed from Launcher.ini. SetLauncherInfo rebuilds it after each download,
    /// and Init removes HTTPIP once the Download object holds it.
    /// </summary>
    Dictionary<string, string> LauncherDic = new Dictionary<string, string>();
    /// <summary>
    /// Values decoded from the edition's data file (FixDate, HTTPPATH_PATCH, ServerCount and the
    /// indexed Server* keys). It is filled from the program-folder copy by TryLoadLocalServerList
    /// and replaced by the downloaded copy in SetPatchInfo.
    /// </summary>
    Dictionary<string, string> PatchDic = new Dictionary<string, string>();
    /// <summary>
    /// Section name in the gameinfo store that holds this edition's ProgramFolder and FixDate; in
    /// QA mode it gets a "QA" suffix, so QA keeps separate entries.
    /// </summary>
    public string GameInfoKey = "";
    /// <summary>
    /// File name of the edition's data file, taken from the current resource in SetGameInfo; it is
    /// used both for the download and for the program-folder copy.
    /// </summary>
    string Launcherini = "";
    /// <summary>
    /// When true, the hash check only tests that each listed file exists and does not compute
    /// SHA-256.
    /// </summary>
    public bool IsSkipCheckHex = false;
    public bool UseEssentialHex = false;  // Retry 재확인 시에도 Essential 해시 유지
    /// <summary>
    /// Folder name looked up in the manifest for the local version; Delta patch URLs are built from
    /// it, and an empty value sends the flow to a full download.
    /// </summary>
    private string deltaPatchPath = "";
    /// <summary>
    /// GetLaunchServerInfo only honours this index when it is below ServerCount and that server is
    /// marked open.
    /// </summary>
    public int SelectedServerIndex = -1;  // -1 = auto (first available)

    /// <summary>
    /// The updater result is polled every 200 ms for at most 1,800,000 ms (30 minutes), which is up
    /// to 9,000 polls.
    /// </summary>
    const int UpdaterPollIntervalMs = 200;
    const int UpdaterWaitTimeoutMs = 1800000;
    /// <summary>
    /// Once set, CheckLauncherUpdate returns true on every later call, so a second Launcher.ini
    /// download cannot start another updater.
    /// </summary>
    bool _launcherUpdateStarted = false;
    /// <summary>
    /// Replaced after every hash check and only read when CurStep is STEP_FINALCHECK.
    /// </summary>
    private List<string> _lastDownloadList = null;  // 마지막 불일치 파일 목록 (스코프 축소 재검증용)
    public bool HasLaunchParam = false;

    /// <summary>
    /// Only the presence of this file next to the executable matters; its contents are not read.
    /// </summary>
    private const string QAConfigFileName = "QAconfig.dat";
    public bool IsQAMode = false;
    /// <summary>
    /// Base keys whose missing _QA variant has already been logged, so each fallback is logged once
    /// per run.
    /// </summary>
    private readonly HashSet<string> _qaFallbackLogged = new HashSet<string>();

    // - _gameInfoFile: 전역 gameinfo (GameInfoKey 별 ProgramFolder/FixDate 보관)
    // - _gameResourceManager: CLI 인자로 결정된 에디션
    // - _commonResourceManager: 공통 리소스
    private Patch.GameResourceManager _gameResourceManager;
    private Patch.CommonResourceManager _commonResourceManager;
    private FileInfoStore _gameInfoFile;
    /// <summary>
    /// Set when SetFileInfo had to create a new gameinfo file; Init saves the store again after
    /// SetGameInfo has added the edition entry, then clears the flag.
    /// </summary>
    private bool _gameInfoCreated = false;

    public Patch.GameResourceManager GameResourceManager => _gameResourceManager;
    public Patch.CommonResourceManager CommonResourceManager => _commonResourceManager;
    private int _finalCheckCycle = 0;  // 0 = 첫 체크, 1+ = 재검증 회차
    /// <summary>
    /// _finalCheckCycle goes up after each completed full-download batch, so the fourth batch ends
    /// with cycle 4 &gt; 3 and ExitProcess(ERR_PATCH_VERIFY_LOOP).
    /// </summary>
    private const int MaxFinalCheckCycles = 3;
    public int FinalCheckCycle => _finalCheckCycle;
    private PatchManifest _patchManifest;  // 이번 패치 세션 전용. 다운로드마다 새로 받음.
    /// <summary>
    /// Caps the detail lines per check for missing files and for mismatches separately; the counts
    /// themselves stay exact.
    /// </summary>
    private const int MaxDetailLogLines = 30;
    /// <summary>
    /// Caps how many names the mismatch summary lists before "(+N more)".
    /// </summary>
    private const int MismatchFileListCap = 10;
    /// <summary>
    /// Caps how many sibling gameinfo candidates LogGameInfoMissing lists.
    /// </summary>
    private const int MaxGameInfoCandidates = 5;

    /// <summary>
    /// Reset to -1 at the start of each full parallel check and advanced only through
    /// CompareExchange in ReportProgressConcurrent.
    /// </summary>
    private int _fileCheckLastPercent = -1;  // UI dispatcher throttle (ReportProgressConcurrent)

    /// <summary>
    /// Creates the instance on first access; the private constructor leaves this getter as the only
    /// way to obtain one.
    /// </summary>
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
    /// Only builds the gameinfo store and the two resource managers; the edition is chosen later in
    /// Init, after the command line has been logged.
    /// </summary>
    private StepManager()
    {
        LauncherDic = new Dictionary<string, string>();
        PatchDic = new Dictionary<string, string>();

        // WINDIR is used when set and non-empty; otherwise the system Windows folder is used, so
        // the gameinfo path never starts from an empty directory.
        string windir = Environment.GetEnvironmentVariable("WINDIR");
        if (string.IsNullOrEmpty(windir))
        {
            windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        }

        string gameInfoPath = Path.Combine(windir, FreeStyleLauncher.res.text.Sys_GameInfoFileName);
        _gameInfoFile = new FileInfoStore(gameInfoPath);

        // 새 분리 매니저. SetGameTypeFromCommandLine 은 Init() 의 args-dump 이후에 호출한다
        // (raw command line 이 진단 로그에 먼저 남도록).
        _gameResourceManager = new Patch.GameResourceManager();
        _commonResourceManager = new Patch.CommonResourceManager();
    }

    /// <summary>
    /// The order matters. SetLauncherInfo must fill LauncherDic before the Download object reads
    /// HTTPIP, which throws KeyNotFoundException if the key is missing. SetFileInfo must load
    /// gameinfo before SetGameInfo reads ProgramFolder. QA mode must be known before SetGameInfo
    /// adds the suffix to GameInfoKey.
    /// </summary>
    public void Init(Patch.MainWindow mainWindow)
    {
        var args = Environment.GetCommandLineArgs();
        // args[0] is the executable path, so the count and the numbered dump skip it.
        LauncherLog.Write("Args", $"count={args.Length - 1} raw={Environment.CommandLine}");
        for (int i = 1; i < args.Length; i++)
            LauncherLog.Write("Args", $"[{i}] {args[i]}");

        // CLI 인자가 GameResourceManager 의 에디션/유저번호를 결정한다.
        bool hasLaunchParam = _gameResourceManager.SetGameTypeFromCommandLine(args);

        LauncherLog.Write("Init", $"enter hasLaunchParam={hasLaunchParam} userNo={_gameResourceManager.UserNo ?? "(none)"}");
        MainWindow = mainWindow;
        HasLaunchParam = hasLaunchParam;
        IsQAMode = DetectQAMode();
        LauncherLog.Write("Init", $"qaMode={IsQAMode}");
        SetLauncherInfo();   // Launcher.ini loaded
        SetFileInfo();      // gameinfo loaded
        SetGameInfo();      // GameInfoKey determined with QA suffix
        // A newly created gameinfo file was saved empty; saving again here writes the entry that
        // SetGameInfo just added.
        if (_gameInfoCreated) { _gameInfoCreated = false; TrySaveGameInfo(); }
        this.Download = new Download(LauncherDic["HTTPIP"]);
        // Removed once the Download object holds the host, so LauncherDic keeps only the remaining
        // settings.
        LauncherDic.Remove("HTTPIP");
        LauncherLog.Write("Init", "done");
    }

    /// <summary>
    /// One row of the server dropdown, built from the indexed Server* keys in PatchDic.
    /// </summary>
    public struct ServerListEntry
    {
        public int Index;
        public string Name;
        public bool Open;
    }

    /// <summary>
    /// Connection values for the chosen server; BuildLaunchServerInfo leaves missing values as
    /// empty strings.
    /// </summary>
    public struct LaunchServerInfo
    {
        public string Ip;
        public string Port;
        public string Domain;
    }

    /// <summary>
    /// Builds one entry per index below ServerCount; a missing or unparsable count gives an empty
    /// list. For example, ServerCount=2, ServerName0="A", ServerOpen0="1" and no keys for index 1
    /// gives [0,"A",open] and [1,"Server 1",closed]. A server counts as open only when its value is
    /// exactly "1".
    /// </summary>
    public List<ServerListEntry> GetServerListForUI()
    {
        var list = new List<ServerListEntry>();
        int count = 0;
        string countStr;
        if (PatchDic.TryGetValue("ServerCount", out countStr))
            int.TryParse(countStr, out count);

        for (int i = 0; i < count; i++)
        {
            string name;
            PatchDic.TryGetValue("ServerName" + i, out name);
            string openStr;
            bool isOpen = PatchDic.TryGetValue("ServerOpen" + i, out openStr) && openStr == "1";
            list.Add(new ServerListEntry
            {
                Index = i,
                Name = string.IsNullOrEmpty(name) ? ("Server " + i) : name,
                Open = isOpen,
            });
        }
        return list;
    }

    /// <summary>
    /// Picks the server in three tiers: the user's selection if valid and open, then the first open
    /// index, then the first index that has a ServerIP key. Example: count=3, no selection,
    /// ServerIP0 present, ServerOpen0="0", ServerOpen1="1" returns index 1; with no server open it
    /// returns index 0.
    /// </summary>
    public LaunchServerInfo GetLaunchServerInfo()
    {
        int count = 0;
        string countStr;
        if (PatchDic.TryGetValue("ServerCount", out countStr))
            int.TryParse(countStr, out count);

        // If user selected a specific server, use it
        string openStr;
        // A selection that is out of range or closed is ignored silently and falls through to
        // automatic selection.
        if (SelectedServerIndex >= 0
            && SelectedServerIndex < count
            && PatchDic.TryGetValue("ServerOpen" + SelectedServerIndex, out openStr)
            && openStr == "1")
        {
            return BuildLaunchServerInfo(SelectedServerIndex);
        }

        // Otherwise auto-select: first available, fallback to first with IP
        int fallbackIndex = -1;
        for (int i = 0; i < count; i++)
        {
            if (fallbackIndex < 0 && PatchDic.ContainsKey("ServerIP" + i))
                fallbackIndex = i;

            string status;
            if (PatchDic.TryGetValue("ServerOpen" + i, out status) && status == "1")
                return BuildLaunchServerInfo(i);
        }

        // No server has an IP key, or ServerCount is zero or missing, so every field comes back
        // empty rather than null.
        if (fallbackIndex < 0)
            return new LaunchServerInfo { Ip = "", Port = "", Domain = "" };
        return BuildLaunchServerInfo(fallbackIndex);
    }

    /// <summary>
    /// Any missing key becomes an empty string, so callers never see null fields.
    /// </summary>
    private LaunchServerInfo BuildLaunchServerInfo(int index)
    {
        string ip, port, domain;
        PatchDic.TryGetValue("ServerIP" + index, out ip);
        PatchDic.TryGetValue("ServerPort" + index, out port);
        PatchDic.TryGetValue("ServerDomain" + index, out domain);
        return new LaunchServerInfo
        {
            Ip = ip ?? "",
            Port = port ?? "",
            Domain = domain ?? "",
        };
    }

    /// <summary>
    /// Parses Launcher.ini next to the executable into LauncherDic, first writing a default file
    /// when none exists. Each line is split at its first '=', and a later duplicate key overwrites
    /// an earlier one. Null or empty contents end in ExitProcess(ERR_INIT_READ_FAIL), which leaves
    /// LauncherDic empty.
    /// </summary>
    void SetLauncherInfo()
    {
        CacheStringBuilder.Clear();
        string initfile = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Launcher.ini");
        if (!File.Exists(initfile))
        {
            CreateDefaultLauncherIni(initfile);
        }
        LauncherDic.Clear();
        var contents = GetContents(initfile);

        if (string.IsNullOrEmpty(contents))
        {
            ExitProcess(ErrorCode.ERR_INIT_READ_FAIL);
            return;
        }

        // Accepts both CRLF and LF line endings and drops blank lines.
        string[] lines = contents.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            // The split limit of 2 keeps later '=' characters in the value: "A=b=c" gives key "A"
            // and value "b=c". Lines without '=', such as the "[PATCH]" header, are skipped.
            string[] parts = line.Split(new[] { '=' }, 2);
            if (parts.Length >= 2)
            {
                string key = parts[0].Trim();
                string value = parts[1].Trim();
                LauncherDic[key] = value;
            }
        }
    }

    /// <summary>
    /// QA mode is on exactly when QAconfig.dat sits next to the running executable.
    /// </summary>
    private static bool DetectQAMode()
    {
        string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string qaPath = Path.Combine(exeDir, QAConfigFileName);
        return File.Exists(qaPath);
    }

    public bool IsSteamQaBeta()
    {
        return false;
    }

    // QA 모드: _QA 접미사 키 우선, 없으면 본 키 폴백.
    string GetModeValue(Dictionary<string, string> dic, string key)
    {
        // Example: in QA mode with HTTPPATH_SETUP_QA set, that value is returned; an empty _QA
        // value counts as absent and falls back to the base key.
        if (IsQAMode)
        {
            string qaKey = key + "_QA";
            string value;
            if (dic.TryGetValue(qaKey, out value) && !string.IsNullOrEmpty(value))
                return value;
            if (_qaFallbackLogged.Add(key))
                Logger.LogFile($"[QA] {qaKey} not found, using {key}", Logger.LogLevel.Info);
        }
        // The indexer throws KeyNotFoundException when the base key is absent, so the property
        // callers below need the key to be loaded.
        return dic[key];
    }

    string SetupPath => GetModeValue(LauncherDic, "HTTPPATH_SETUP");

    /// <summary>
    /// Valid only after SetPatchInfo or TryLoadLocalServerList has put HTTPPATH_PATCH into
    /// PatchDic.
    /// </summary>
    string PatchPath => GetModeValue(PatchDic, "HTTPPATH_PATCH");

    /// <summary>
    /// Loads the edition data file that was just downloaded next to the executable (not the
    /// program-folder copy) through LauncherDataStReader. It replaces PatchDic completely and
    /// refreshes the dropdown. A missing file, a read error or a failed decode each ends in
    /// ExitProcess and a return before PatchDic is filled.
    /// </summary>
    void SetPatchInfo()
    {
        CacheStringBuilder.Clear();
        string downloadFile = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), Launcherini);

        if (!File.Exists(downloadFile))
        {
            ExitProcess(ErrorCode.ERR_INIT_LAUNCHER_INI);
            return;
        }
        // Cleared only after the file is known to exist, so an earlier step's values are gone
        // before decoding starts.
        PatchDic.Clear();

        byte[] bytes;
        try { bytes = File.ReadAllBytes(downloadFile); }
        catch (Exception)
        {
            ExitProcess(ErrorCode.ERR_INIT_READ_FAIL);
            return;
        }

        Dictionary<string, string> data;
        if (!LauncherDataStReader.TryRead(bytes, out data))
        {
            ExitProcess(ErrorCode.ERR_INIT_READ_FAIL);
            return;
        }

        foreach (var kv in data)
            PatchDic[kv.Key] = kv.Value;

        // CDN 이 응답한 서버 목록(ServerCount/ServerName{i}/...)을 드롭다운에 다시 채운다. CDN 본이 로컬
        // 캐시 본보다 우선한다.
        Logger.LogFile($"[Patch] info loaded patchPath={(PatchDic.ContainsKey("HTTPPATH_PATCH") ? PatchPath : "(none)")} fixDate={(PatchDic.ContainsKey("FixDate") ? PatchDic["FixDate"] : "(none)")} keys={PatchDic.Count}", Logger.LogLevel.Info);

        // Null-conditional because this can run before MainWindow is assigned.
        MainWindow?.RefreshServerList();
    }

    /// <summary>
    /// Writes a minimal Launcher.ini with setup paths for live and QA and a LAUNCHERVERSION equal
    /// to this executable's own file version, then lets SetLauncherInfo parse it. A write failure
    /// ends in ExitProcess with the exception message as detail.
    /// </summary>
    void CreateDefaultLauncherIni(string iniPath)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[PATCH]");
        sb.AppendLine("HTTPIP=patch.gamecdn.example");
        sb.AppendLine("HTTPPATH_SETUP=live/Setup/Launcher_Setup");
        sb.AppendLine("HTTPPATH_SETUP_QA=qa/Setup/Launcher_Setup");
        sb.AppendLine("FS2CFIXDATE=0000000000");
        var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(
            System.Reflection.Assembly.GetExecutingAssembly().Location);
        sb.AppendLine("LAUNCHERVERSION=" + (fvi.FileVersion ?? "1.0.0.0"));
        try
        {
            File.WriteAllText(iniPath, sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch (Exception e)
        {
            ExitProcess(ErrorCode.ERR_INIT_LAUNCHER_INI, $"Failed to create default Launcher.ini: {e.Message}");
        }
    }

    /// <summary>
    /// There are three outcomes. A missing file is logged in detail and then created empty. A load
    /// failure is logged and startup continues without exiting. A successful load logs the section
    /// names and the detected encoding.
    /// </summary>
    void SetFileInfo()
    {
        string path = _gameInfoFile.FilePath;
        if (!File.Exists(path))
        {
            LogGameInfoMissing(path);
            TryCreateGameInfo(path);
            return;
        }
        if (!_gameInfoFile.Load(ex => Logger.LogFile($"[GameInfo] read failed ex={ex.GetType().Name} msg={ex.Message}", Logger.LogLevel.Info)))
        {
            Logger.LogFile($"[GameInfo] load EMPTY path='{path}' size={GetFileLength(path)}", Logger.LogLevel.Info);
            return;
        }
        Logger.LogFile($"[GameInfo] loaded sections={_gameInfoFile.Sections.Count} [{string.Join(", ", _gameInfoFile.Sections.Keys)}] encoding={_gameInfoFile.Encoding.WebName}", Logger.LogLevel.Info);
    }

    // gameinfo.ini 부재 원인을 로그로 남긴다 — 복구는 기존대로 신규 생성이다.
    // (1) 파일 핸들 오픈이 성공하면 Exists 거짓 판정(일시적 현상 또는 필터 드라이버 간섭),
    // (2) 폴더가 있으면 형제 파일 *gameinfo*.ini 후보를 기록한다.
    private static void LogGameInfoMissing(string infoPath)
    {
        string windirEnv = Environment.GetEnvironmentVariable("WINDIR");
        string windirReal = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string dir = Path.GetDirectoryName(infoPath);
        bool dirExists = !string.IsNullOrEmpty(dir) && Directory.Exists(dir);
        Logger.LogFile($"[GameInfo] MISSING path='{infoPath}' envWindir='{(string.IsNullOrEmpty(windirEnv) ? "(unset)" : windirEnv)}' sysWindir='{(string.IsNullOrEmpty(windirReal) ? "(unset)" : windirReal)}' dirExists={dirExists}", Logger.LogLevel.Info);

        try
        {
            // Opening with FileShare.ReadWrite lets the probe succeed even while another process
            // holds the file for writing; the handle is closed at once.
            using (var probe = File.Open(infoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            { }
            Logger.LogFile("[GameInfo] open SUCCEEDED though Exists=false → transient or filter-driver interference", Logger.LogLevel.Info);
        }
        catch (Exception ex)
        {
            Logger.LogFile($"[GameInfo] open failed ex={ex.GetType().Name} msg={ex.Message}", Logger.LogLevel.Info);
        }

        if (!dirExists) return;
        try
        {
            var sibs = Directory.GetFiles(dir, "*gameinfo*.ini");
            var sb = new StringBuilder();
            sb.AppendFormat("[GameInfo] candidates={0}", sibs.Length);
            // Example: 7 matching files are logged as the first 5 with their sizes, followed by
            // "(+2 more)".
            int shown = sibs.Length < MaxGameInfoCandidates ? sibs.Length : MaxGameInfoCandidates;
            for (int i = 0; i < shown; i++)
                sb.AppendFormat(" | {0} size={1}", Path.GetFileName(sibs[i]), GetFileLength(sibs[i]));
            if (sibs.Length > shown)
                sb.AppendFormat(" (+{0} more)", sibs.Length - shown);
            Logger.LogFile(sb.ToString(), Logger.LogLevel.Info);
        }
        catch (Exception ex)
        {
            Logger.LogFile($"[GameInfo] candidate scan failed ex={ex.GetType().Name} msg={ex.Message}", Logger.LogLevel.Info);
        }
    }

    /// <summary>
    /// Saving the still-empty store creates the file. A failure here is fatal (ERR_INIT_GAME_INFO),
    /// unlike the later seed save.
    /// </summary>
    private bool TryCreateGameInfo(string infoPath)
    {
        try
        {
            _gameInfoFile.Save();
            _gameInfoCreated = true;
            Logger.LogFile($"[GameInfo] CREATED path='{infoPath}'", Logger.LogLevel.Info);
            LogDefaultProgramFolderState();
            return true;
        }
        catch (Exception e)
        {
            Logger.LogFile($"[GameInfo] create FAILED ex={e.GetType().Name} msg={e.Message}", Logger.LogLevel.Info);
            ExitProcess(ErrorCode.ERR_INIT_GAME_INFO, $"{Path.GetFileName(infoPath)}: {e.Message}");
            return false;
        }
    }

    // 새로 생성된 gameinfo 를 SetGameInfo() 에서 항목이 채워진 뒤 다시 저장한다.
    private void TrySaveGameInfo()
    {
        // A failure here is only logged; the launcher keeps running with the entries in memory.
        try
        {
            _gameInfoFile.Save();
            Logger.LogFile($"[GameInfo] seeded sections={_gameInfoFile.Sections.Count} [{string.Join(", ", _gameInfoFile.Sections.Keys)}]", Logger.LogLevel.Info);
        }
        catch (Exception e)
        {
            Logger.LogFile($"[GameInfo] seed save failed ex={e.GetType().Name} msg={e.Message}", Logger.LogLevel.Info);
        }
    }

    // 게임별 기본 폴더와 클라이언트 실행 파일 실재 여부를 기록한다.
    // 채널은 환경마다 다르므로 값 비교 단언은 하지 않는다.
    private void LogDefaultProgramFolderState()
    {
        var resource = _gameResourceManager.GetCurrentResource();
        if (resource == null)
            return;
        var root = _gameResourceManager.GetDefaultProgramFolder();
        bool rootSet = !string.IsNullOrEmpty(root);
        // clientExe is true only when the folder and the resource's exe name are both non-empty
        // and the combined path exists.
        bool exeExists = rootSet && !string.IsNullOrEmpty(resource.ClientExeFile)
            && File.Exists(Path.Combine(root, resource.ClientExeFile));
        Logger.LogFile(
            $"[GameInfo] default folder game={resource.GameInfoKey} " +
            $"path='{(rootSet ? root : "(null)")}' dirExists={(rootSet && Directory.Exists(root))} clientExe={exeExists}",
            Logger.LogLevel.Info);
    }

    /// <summary>
    /// Reads the file through TextFileReader; on a read error the callback logs it and shows the
    /// user a message, and SetLauncherInfo then treats a null or empty result as fatal.
    /// </summary>
    string GetContents(string path)
    {
        return TextFileReader.ReadAllText(path, ex =>
        {
            Logger.LogFile($"[Error] file read failed file={Path.GetFileName(path)} reason={ex.GetType().Name}", Logger.LogLevel.Info);
            MainWindow.ShowMessage($"{FreeStyleLauncher.res.text.Error_FileReadFailed}: {Path.GetFileName(path)}\nError: {ex.Message}", null);
        });
    }

    /// <summary>
    /// Downloads Launcher.ini over the local copy, using a SetupPath resolved from the values
    /// loaded before this download. After the download it reparses LauncherDic and may hand off to
    /// the updater. Otherwise it resolves the edition again and starts the web view.
    /// </summary>
    public void StartLauncherCheck()
    {
        LauncherLog.Write("VersionCheck", "enter: downloading Launcher.ini");
        string downloadUrl = SetupPath + "/Launcher.ini";
        string destinationFile = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Launcher.ini");

        this.Download.DownloadAsyncResource(downloadUrl, destinationFile, (fileLocalPath, down, total) =>
        {
            // The callback also fires for progress updates; only the completion call (down reaches
            // total) continues.
            if (down < total) return;

            if (!File.Exists(fileLocalPath))
            {
                ExitProcess(ErrorCode.ERR_NET_SETUP_FAIL);
                return;
            }

            SetLauncherInfo();

            if (CheckLauncherUpdate())
            {
                LauncherLog.Write("VersionCheck", "launcher self-update triggered, flow stops here");
                return;
            }

            LauncherLog.Write("VersionCheck", "done: launcher is up to date");
            SetGameInfo();
            MainWindow.StartWebView();
        });
    }

    /// <summary>
    /// Needs a current resource, which it dereferences directly. ResolveAndApplyProgramFolder must
    /// run before TryLoadLocalServerList, because the latter reads the program folder from
    /// MainWindow.ExeLabel, which the former sets.
    /// </summary>
    void SetGameInfo()
    {
        var resource = _gameResourceManager.GetCurrentResource();
        Launcherini = resource.LauncherIniFile;
        // Example: resource key "X" becomes "XQA" in QA mode, so QA installs keep their own
        // ProgramFolder and FixDate.
        GameInfoKey = IsQAMode
            ? resource.GameInfoKey + "QA"
            : resource.GameInfoKey;
        ResolveAndApplyProgramFolder();
        TryLoadLocalServerList();
        MainWindow.SetGameUI();
    }

    public void ChangeGameType(Patch.GameResourceManager.GameType gameType)
    {
        // 현재 에디션을 다시 고르면 상태를 유지한다.
        if (_gameResourceManager.CurrentGameType == gameType) return;

        // 에디션별 상태를 비워, 다음 StartFileCheck 가 새 에디션의 버전 확인부터 시작하게 한다.
        PatchDic.Clear();
        // The manifest and the delta folder belong to the previous edition and would otherwise
        // build Delta URLs for the wrong game.
        _patchManifest = null;
        deltaPatchPath = string.Empty;
        IsSkipCheckHex = false;
        CurStep = Step.STEP_NONE;

        _gameResourceManager.SetGameType(gameType);
        SetGameInfo();
    }

    /// <summary>
    /// Prefills the server dropdown from the data file already in the program folder, before any
    /// download. Entries are merged into PatchDic without clearing it. Any missing piece returns
    /// quietly, and any exception is only logged.
    /// </summary>
    void TryLoadLocalServerList()
    {
        try
        {
            string programFolder = MainWindow.ExeLabel.Text;
            if (string.IsNullOrEmpty(programFolder) || string.IsNullOrEmpty(Launcherini)) return;

            string localPath = Path.Combine(programFolder, Launcherini);
            if (!File.Exists(localPath)) return;

            var bytes = File.ReadAllBytes(localPath);
            Dictionary<string, string> data;
            if (!LauncherDataStReader.TryRead(bytes, out data)) return;

            foreach (var kv in data)
                PatchDic[kv.Key] = kv.Value;

            MainWindow?.RefreshServerList();
        }
        catch (Exception e)
        {
            Logger.LogFile($"[ServerList] local read failed: {e.Message}", Logger.LogLevel.Info);
        }
    }

    // GameInfoKey 에 등록된 ProgramFolder 사용. 미등록이면 기본 설치 폴더로 등록한다.
    string ResolveAndApplyProgramFolder()
    {
        // An empty value counts as not registered; the default folder is then taken from the
        // resource manager and recorded with EnsureEntry.
        string programFolder = _gameInfoFile.GetValue(GameInfoKey, "ProgramFolder");
        bool hasRegistered = !string.IsNullOrEmpty(programFolder);
        if (!hasRegistered)
        {
            programFolder = _gameResourceManager.GetDefaultProgramFolder();
            _gameInfoFile.EnsureEntry(GameInfoKey, programFolder);
        }
        Logger.LogFile($"[GameInfo] program folder resolved key={GameInfoKey} source={(hasRegistered ? "registered" : "default")} path='{(string.IsNullOrEmpty(programFolder) ? "(null)" : programFolder)}' dirExists={!string.IsNullOrEmpty(programFolder) && Directory.Exists(programFolder)}", Logger.LogLevel.Info);

        // ExeLabel.Text is where the later steps read the program folder from, so this assignment
        // decides where files are checked, downloaded and patched.
        MainWindow.ExeLabel.Text = programFolder;
        return programFolder;
    }

    /// <summary>
    /// Downloads the edition data file next to the executable, loads it with SetPatchInfo, and
    /// passes a null download list to CompareVersion, which marks the hashes as not yet checked.
    /// isSkipCheckHex only takes effect when the FixDates match.
    /// </summary>
    public void StartFileCheck(bool isSkipCheckHex, bool useEssential = false)
    {
        UseEssentialHex = useEssential;
        CurStep = Step.STEP_VERSIONCHECK;
        LauncherLog.Write("IntegrityCheck", $"enter: downloading {Launcherini}, skipHex={isSkipCheckHex}");
        string downloadUrl = SetupPath + "/" + Launcherini;
        string destinationFile = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), Launcherini);

        this.Download.DownloadAsyncResource(downloadUrl, destinationFile, (fileLocalPath, down, total) =>
        {
            if (down < total) return;

            if (!File.Exists(fileLocalPath))
            {
                ExitProcess(ErrorCode.ERR_NET_SETUP_FAIL);
                return;
            }
            SetPatchInfo();
            // The null list makes ProcessingPatchList route to CheckHash instead of treating an
            // empty list as verified.
            CompareVersion(null, isSkipCheckHex);
        });
    }

    /// <summary>
    /// Used when no delta path exists or a patch fails. It clears both skip flags so every file is
    /// hashed against the full fh2.hex list, and writes the server FixDate into the store before
    /// the check. The following check and download loop then brings every mismatched file to the
    /// server version.
    /// </summary>
    void NewestFullDownload()
    {
        Logger.LogFile("[Flow] NewestFullDownload enter: delete fh2.hex, ApplyPatchedFixDate, CheckHash", Logger.LogLevel.DevLog);
        CurStep = Step.STEP_INTEGRITYCHECK;
        IsSkipCheckHex = false;
        UseEssentialHex = false;
        string fileDirectory = MainWindow.ExeLabel.Text;
        string fh2File=CacheStringBuilder.AppendFormat("{0}\\fh2.hex", fileDirectory).ToString();

        // With the old list gone, the File.Exists test after the list download cannot pass on a
        // stale copy.
        if (File.Exists(fh2File))
            File.Delete(fh2File);

        CacheStringBuilder.Clear();

        ApplyPatchedFixDate();
        CheckHash();
    }

    /// <summary>
    /// The cycle counter survives only into STEP_FINALCHECK rechecks; every other entry restarts it
    /// at 0. The short delay returns control to the caller before the label update and the list
    /// download.
    /// </summary>
    private async void CheckHash()
    {
        if (CurStep != Step.STEP_FINALCHECK)
            _finalCheckCycle = 0;
        await Task.Delay(10);
        MainWindow.SetStepLabel(FreeStyleLauncher.res.text.Status_FileChecking);
        CacheStringBuilder.Clear();
        CheckListFileExist();
    }

    // 잠겼거나 읽을 수 없는 파일은 null 을 돌려 불일치로 다룬다 (다시 받는다).
    private string ComputeFileHash(string filePath)
    {
        // An 80 KB buffer with SequentialScan suits a single front-to-back read of large files.
        const int bufferSize = 81920;
        const FileOptions fileOptions = FileOptions.SequentialScan;
        try
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                               FileShare.Read, bufferSize, fileOptions))
            using (var sha256 = new SHA256Cng())
            {
                byte[] hashBytes = sha256.ComputeHash(stream);
                var sb = new StringBuilder(hashBytes.Length * 2);
                for (int i = 0; i < hashBytes.Length; i++)
                    sb.Append(hashBytes[i].ToString("x2"));
                return sb.ToString();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null both when the section is missing and, depending on the store, when FixDate is
    /// not set.
    /// </summary>
    public string GetLocalClientVersion()
    {
        if (!_gameInfoFile.HasSection(GameInfoKey)) return null;
        return _gameInfoFile.GetValue(GameInfoKey, "FixDate");
    }

    /// <summary>
    /// Compares the LauncherDic value under the resource's fix-date key with the stored FixDate as
    /// plain strings. A missing resource, key or value gives false; a missing section or FixDate
    /// gives true. Example: remote "2001" and local "2000" gives true.
    /// </summary>
    public bool IsUpdateRequired()
    {
        var info = _gameResourceManager.GetCurrentResource();
        if (info == null) return false;

        string remoteVersionKey = info.LauncherFixDateKey;
        if (string.IsNullOrEmpty(remoteVersionKey)) return false;
        if (!LauncherDic.ContainsKey(remoteVersionKey)) return false;

        string remoteVersion = LauncherDic[remoteVersionKey];

        if (!_gameInfoFile.HasSection(GameInfoKey)) return true;
        if (_gameInfoFile.GetValue(GameInfoKey, "FixDate") == null) return true;

        string localVersion = _gameInfoFile.GetValue(GameInfoKey, "FixDate");
        return remoteVersion != localVersion;
    }

    /// <summary>
    /// Copies the server FixDate into the gameinfo store and mirrors it into LauncherDic, so
    /// IsUpdateRequired stops reporting an update. Disk only changes when a later Save runs, such
    /// as the one on the verified-launch path.
    /// </summary>
    private void ApplyPatchedFixDate()
    {
        if (!PatchDic.ContainsKey("FixDate")) return;

        string newFixDate = PatchDic["FixDate"];
        _gameInfoFile.SetValue(GameInfoKey, "FixDate", newFixDate);

        string remoteVersionKey = _gameResourceManager.GetCurrentResource()?.LauncherFixDateKey;
        if (!string.IsNullOrEmpty(remoteVersionKey))
            LauncherDic[remoteVersionKey] = newFixDate;
    }

    /// <summary>
    /// Downloads efh.hex when UseEssentialHex is set, otherwise fh2.hex, from PatchPath's Full
    /// folder into the program folder, then starts CheckListHexFile. A missing file after the
    /// download exits with ERR_NET_PATCH_FAIL.
    /// </summary>
    void CheckListFileExist()
    {
        string fileDirectory = MainWindow.ExeLabel.Text;
        MainWindow.SetStepLabel(CacheStringBuilder.Append("FileHexList download").ToString());
        CacheStringBuilder.Clear();
        string fileName = UseEssentialHex ? "efh.hex" : "fh2.hex";

        string destinationFile = CacheStringBuilder.AppendFormat("{0}\\{1}", fileDirectory, fileName).ToString();
        CacheStringBuilder.Clear();
        string downloadUrl = CacheStringBuilder.AppendFormat("{0}\\Full\\{1}", PatchPath, fileName).ToString();
        CacheStringBuilder.Clear();
        this.Download.DownloadAsyncResource(downloadUrl, destinationFile, (fileLocalPath, down, total) =>
        {
            if (down < total) return;
            if (!File.Exists(fileLocalPath))
            {   
                ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL);
                return;
            }
            CheckListHexFile();
        });
    }

    /// <summary>
    /// Runs the check off the UI thread. ReadFile2List supplies the parsed relative-path to
    /// expected-hash map, and the method then either rechecks only the last mismatch list or checks
    /// the whole map in parallel. The resulting set becomes _lastDownloadList and goes to
    /// ProcessFileHash back on the awaiting context.
    /// </summary>
    private async void CheckListHexFile()
    {
        var path = MainWindow.ExeLabel.Text;
        string hexName = UseEssentialHex ? "efh.hex" : "fh2.hex";
        Logger.LogFile($"[FileCheck] START path={path} skipHex={IsSkipCheckHex} hex={hexName} essential={UseEssentialHex}", Logger.LogLevel.DevLog);
        // Case-insensitive, like Windows paths, so two names that differ only in case count as one
        // file.
        var downloadList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int currentCount = 0;
        int checkSumCount = 0;
        int lastReportedPercent = -1;

        await Task.Run(() =>
        {
            HexFileReader.ReadFile2List(path + "\\" + hexName, (dic) =>
            {
                // 재검증: 직전에 지목된 파일만 다시 체크 → 스코프 외 파일(uninstall.exe 등)로
                // 인한 영구 mismatch 루프 방지.
                if (CurStep == Step.STEP_FINALCHECK && _lastDownloadList != null && _lastDownloadList.Count > 0)
                {
                    // In this mode the total is the previous list's size. For example, if 3 files
                    // were flagged last time, only those 3 are looked up and hashed.
                    checkSumCount += _lastDownloadList.Count;
                    var mismatchSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var pathBuilder = new StringBuilder();

                    foreach (string hexKey in _lastDownloadList)
                    {
                        string expectedHash;
                        string filePath;
                        string actualHash;

                        // A name that the fresh list no longer has counts as a mismatch, so it
                        // stays in the download list.
                        if (!dic.TryGetValue(hexKey, out expectedHash))
                        {
                            mismatchSet.Add(hexKey);
                        }
                        else
                        {
                            filePath = pathBuilder.AppendFormat("{0}\\{1}", path, hexKey).ToString();
                            if (!File.Exists(filePath))
                            {
                                mismatchSet.Add(hexKey);
                            }
                            else if (!IsSkipCheckHex)
                            {
                                actualHash = ComputeFileHash(filePath);
                                if (expectedHash != actualHash)
                                {
                                    Logger.LogFile($"[FileCheck] file MISMATCH(scope-reduced): {hexKey} expected={expectedHash} actual={actualHash}", Logger.LogLevel.Info);
                                    mismatchSet.Add(hexKey);
                                }
                            }
                            pathBuilder.Clear();
                        }
                        currentCount++;
                        ReportProgress(currentCount, checkSumCount, ref lastReportedPercent);
                    }

                    int reducedTotal = _lastDownloadList.Count;
                    int reducedMismatch = mismatchSet.Count;

                    Logger.LogFile($"[FileCheck] DONE(scope-reduced) cycle={_finalCheckCycle} total={reducedTotal} mismatch={reducedMismatch} result={(reducedMismatch == 0 ? "SUCCESS" : "FAIL")}", Logger.LogLevel.Info);
                    // Replaces the outer set, so only the files still failing move on.
                    downloadList = mismatchSet;
                    return;
                }

                checkSumCount += dic.Count;

                int fileMissing = 0;
                int fileMismatch = 0;
                var tamperedBag = new ConcurrentBag<string>();
                // Reset so the 1% throttle starts from zero for this pass.
                _fileCheckLastPercent = -1;

                // At least two workers even on a single-core machine; each worker does its own
                // hashing I/O.
                Parallel.ForEach(dic, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount) }, kv =>
                {
                    string fileName = kv.Key;
                    string expectedHash = kv.Value;
                    string fileLocalPath = path + "\\" + fileName;
                    // An entry that resolves outside the folder is neither downloaded nor counted
                    // as a mismatch, but it still counts toward progress.
                    if (!IsInsideFolder(path, fileName))
                    {
                        Logger.LogFile($"[FileCheck] entry outside program folder skipped: {fileName}", Logger.LogLevel.Info);
                    }
                    else if (!File.Exists(fileLocalPath))
                    {
                        // Interlocked counters keep the totals exact across threads, while only
                        // the first 30 of each kind write a detail line.
                        if (Interlocked.Increment(ref fileMissing) <= MaxDetailLogLines)
                            Logger.LogFile($"[FileCheck] file MISSING: {fileName} pathLen={fileLocalPath.Length}", Logger.LogLevel.Info);
                        tamperedBag.Add(fileName);
                    }
                    else if (!IsSkipCheckHex)
                    {
                        string actualHash = ComputeFileHash(fileLocalPath);
                        if (expectedHash != actualHash)
                        {
                            if (Interlocked.Increment(ref fileMismatch) <= MaxDetailLogLines)
                            {
                                long size = -1;
                                try { size = new FileInfo(fileLocalPath).Length; }
                                catch (Exception ex) { Logger.LogFile($"[FileCheck] file size read fail: {fileName} ex={ex.Message}", Logger.LogLevel.Info); }
                                Logger.LogFile($"[FileCheck] file MISMATCH: {fileName} size={size} expected={expectedHash} actual={actualHash}", Logger.LogLevel.Info);
                            }
                            tamperedBag.Add(fileName);
                        }
                    }
                    int cur = Interlocked.Increment(ref currentCount);
                    ReportProgressConcurrent(cur, checkSumCount);
                });

                foreach (string t in tamperedBag) downloadList.Add(t);

                if (fileMissing > 0 || fileMismatch > 0)
                    Logger.LogFile($"[FileCheck] fh2 summary: total={dic.Count} missing={fileMissing} mismatch={fileMismatch} cycle={_finalCheckCycle} detailCap={MaxDetailLogLines}", Logger.LogLevel.Info);
            });
        });

        // Stored for the next STEP_FINALCHECK pass, which rechecks only these names.
        _lastDownloadList = downloadList.ToList();
        ProcessFileHash(currentCount, checkSumCount, _lastDownloadList);
    }

    /// <summary>
    /// Resolves both paths with GetFullPath and requires the full path to start with the folder
    /// plus a separator, so "C:\Game2" does not pass for "C:\Game". Example: "..\x.dll" under
    /// "C:\Game" resolves to "C:\x.dll" and returns false. Names that make GetFullPath throw also
    /// return false.
    /// </summary>
    private static bool IsInsideFolder(string folder, string fileName)
    {
        try
        {
            string root = Path.GetFullPath(folder + "\\");
            string full = Path.GetFullPath(folder + "\\" + fileName);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Posts to the UI only when the integer percent rises, so a pass makes at most 101 posts.
    /// Example: total 3 posts at 33, 66 and 100; a zero total stays at 0.
    /// </summary>
    private void ReportProgress(int current, int total, ref int lastPercent)
    {
        int newPercent = total > 0 ? (int)((float)current / total * 100) : 0;
        if (newPercent > lastPercent)
        {
            lastPercent = newPercent;
            MainWindow.Dispatcher.BeginInvoke(new Action(() => UpdateProgress(current, total)));
        }
    }

    /// <summary>
    /// The total bar gives each step a quarter: a step fraction times 0.25 plus (CurStep - 1) / 4.
    /// Example: STEP_INTEGRITYCHECK halfway gives 0.5 * 0.25 + 1 / 4 = 0.375.
    /// </summary>
    private void UpdateProgress(int current, int total)
    {
        float per = (float)current / total;
        MainWindow.SetStepLabel($"{FreeStyleLauncher.res.text.Label_FileCheck} {current}/{total}");
        MainWindow.SetStepBar(per);
        MainWindow.SetTotalBar(per * 0.25f + (int)(CurStep - 1) / (float)TotalStep);
    }

    /// <summary>Parallel.ForEach 스레드에서 UI dispatcher throttle — 1% 단위로만 BeginInvoke.</summary>
    private void ReportProgressConcurrent(int current, int total)
    {
        int newPercent = total > 0 ? (int)((float)current / total * 100) : 0;
        int lastSnapshot;
        // Compare-and-swap loop: a thread returns without posting once another thread has already
        // published an equal or higher percent, and only the thread whose exchange succeeds posts.
        do
        {
            lastSnapshot = Volatile.Read(ref _fileCheckLastPercent);
            if (newPercent <= lastSnapshot) return;
        } while (Interlocked.CompareExchange(ref _fileCheckLastPercent, newPercent, lastSnapshot) != lastSnapshot);
        MainWindow.Dispatcher.BeginInvoke(new Action(() => UpdateProgress(current, total)));
    }

    /// <summary>
    /// Called once the check has finished. When the counts agree, it completes the bars, logs a
    /// summary and hands the list to CompareVersion with hex skipping off. Otherwise it only
    /// updates the bars.
    /// </summary>
    private void ProcessFileHash(int currentCount, int totalCount, List<string> downloadList)
    {
        float per = (float)currentCount / totalCount;
        // An empty hash list gives 0 == 0 and takes the completion path with no mismatches.
        if (currentCount == totalCount)
        {
            MainWindow.SetStepLabel(CacheStringBuilder.AppendFormat("{0} {1}/{2}", FreeStyleLauncher.res.text.Label_FileCheck, currentCount, totalCount).ToString());
            CacheStringBuilder.Clear();
            MainWindow.SetStepBar(1f);
            MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);

            int mismatchCount = downloadList != null ? downloadList.Count : 0;
            Logger.LogFile($"[FileCheck] DONE cycle={_finalCheckCycle} total={totalCount} mismatch={mismatchCount} result={(mismatchCount == 0 ? "SUCCESS" : "FAIL")}", Logger.LogLevel.Info);
            LauncherLog.Write(CurStep == Step.STEP_FINALCHECK ? "FinalCheck" : "IntegrityCheck", $"file check done: cycle={_finalCheckCycle} total={totalCount} mismatch={mismatchCount} result={(mismatchCount == 0 ? "SUCCESS" : "FAIL")}");
            if (mismatchCount > 0)
            {
                // Example: 14 mismatches list 10 names followed by "(+4 more)".
                int showCnt = mismatchCount < MismatchFileListCap ? mismatchCount : MismatchFileListCap;
                var sb = new System.Text.StringBuilder();
                sb.Append("[FileCheck] mismatch files: ");
                for (int mi = 0; mi < showCnt; mi++)
                {
                    if (mi > 0) sb.Append(", ");
                    sb.Append(downloadList[mi]);
                }
                if (mismatchCount > showCnt)
                    sb.AppendFormat(" (+{0} more)", mismatchCount - showCnt);
                Logger.LogFile(sb.ToString(), Logger.LogLevel.Info);
            }
            // Full-download and delta paths have already written the server FixDate into the
            // store, so CompareVersion usually sees a match and ProcessingPatchList either
            // downloads this list or launches.
            CompareVersion(downloadList, false);
            return;
        }

        MainWindow.SetStepLabel(CacheStringBuilder.AppendFormat("{0} {1}/{2}", FreeStyleLauncher.res.text.Label_FileCheck, currentCount, totalCount).ToString());
        CacheStringBuilder.Clear();
        MainWindow.SetStepBar(per);
        MainWindow.SetTotalBar(per * 0.25f + (int)(CurStep - 1) / (float)TotalStep);
    }

    /// <summary>
    /// The central branch point. When the server FixDate equals the stored one, it goes straight to
    /// ProcessingPatchList with the caller's list. Otherwise it downloads and parses manifest.json
    /// and looks up a delta folder for the local version. Example: local "A", server "B": if
    /// ToVersionFolderMap holds "A", that folder's patch list is requested; if not,
    /// NewestFullDownload runs.
    /// </summary>
    public void CompareVersion(List<string> downloadList, bool isSkipCheckHex)
    {
        var fileDirectory = MainWindow.ExeLabel.Text;
        Logger.LogFile($"[Flow] CompareVersion enter: downloadList={(downloadList == null ? "null" : downloadList.Count.ToString())}, skipHex={isSkipCheckHex}", Logger.LogLevel.DevLog);

        CacheStringBuilder.Clear();

        if (!PatchDic.ContainsKey("FixDate"))
        {
            Logger.LogFile($"[Error] CompareVersion: PatchDic missing FixDate → ExitProcess ERR_PATCH_VERSION_EMPTY", Logger.LogLevel.Info);
            ExitProcess(ErrorCode.ERR_PATCH_VERSION_EMPTY);
            return;
        }

        string fileVer = PatchDic["FixDate"];
        string localFixDate = _gameInfoFile.GetValue(GameInfoKey, "FixDate");
        // Dereferenced without a null check; a current resource must exist here.
        string gameName = _gameResourceManager.GetCurrentResource().GameInfoKey; // QA 접미 없는 원본, 진단 가독성
        Logger.LogFile($"[Session] game={gameName} local={localFixDate} server={fileVer}", Logger.LogLevel.Info);

        if (fileVer == localFixDate)
        {
            Logger.LogFile($"[Flow] CompareVersion: FixDate MATCH ({fileVer}) → ProcessingPatchList(null, downloadList)", Logger.LogLevel.DevLog);
            LauncherLog.Write("IntegrityCheck", $"FixDate MATCH ({fileVer}) - no patch needed, re-verify hash only");
            // The caller's skip flag takes effect only on this matching path.
            IsSkipCheckHex = isSkipCheckHex;
            ProcessingPatchList(null, downloadList);
            return;
        }

        Logger.LogFile($"[Flow] CompareVersion: FixDate MISMATCH server={fileVer} local={localFixDate} → fetch manifest.json", Logger.LogLevel.DevLog);
        LauncherLog.Write("IntegrityCheck", $"FixDate MISMATCH local={localFixDate} server={fileVer} - fetching Delta/manifest.json");
        // A version change always forces a full SHA check with the full list.
        IsSkipCheckHex = false;
        UseEssentialHex = false;
        MainWindow.SetUpdateVersionLabel(localFixDate, fileVer);

        string downloadUrl = CacheStringBuilder.AppendFormat("{0}\\Delta\\manifest.json", PatchPath).ToString();
        CacheStringBuilder.Clear();
        string destinationPath = CacheStringBuilder.AppendFormat("{0}\\manifest.json", fileDirectory).ToString();
        CacheStringBuilder.Clear();

        this.Download.DownloadAsyncResource(downloadUrl, destinationPath, (fileLocalPath, down, total) =>
        {
            if (down < total) return;

            Logger.LogFile($"[Download] manifest.json received: {fileLocalPath} ({down}/{total})", Logger.LogLevel.DevLog);
            if (!File.Exists(fileLocalPath))
            {
                Logger.LogFile($"[Error] manifest.json missing after download → ExitProcess ERR_NET_PATCH_FAIL", Logger.LogLevel.Info);
                ExitProcess(ErrorCode.ERR_NET_PATCH_FAIL);
                return;
            }

            _patchManifest = PatchManifestParser.ParseFromFile(fileLocalPath);
            // Deleted right after parsing; only _patchManifest keeps its content for this session.
            File.Delete(fileLocalPath);

            IsSkipCheckHex = false;
            // Keyed by the local version, the version being patched from.
            deltaPatchPath = GetPatchFolder(localFixDate);
            Logger.LogFile($"[Flow] GetPatchFolder(fileVer={localFixDate}) → deltaPatchPath='{deltaPatchPath ?? "null"}'", Logger.LogLevel.DevLog);

            if (string.IsNullOrEmpty(deltaPatchPath))
            {
                Logger.LogFile($"[Flow] no delta patch mapping → NewestFullDownload", Logger.LogLevel.Info);
                LauncherLog.Write("IntegrityCheck", "no delta patch mapping for local version - falling back to NewestFullDownload");
                NewestFullDownload();
                return;
            }
            LauncherLog.Write("IntegrityCheck", $"delta patch folder found: '{deltaPatchPath}'");

            string downUrl = CacheStringBuilder.AppendFormat("{0}\\Delta\\{1}\\PL", PatchPath, deltaPatchPath).ToString();
            CacheStringBuilder.Clear();
            Logger.LogFile($"[Download] PL packet request: {downUrl}", Logger.LogLevel.DevLog);
            // The parsed patch list and the caller's download list (null when the flow began at
            // StartFileCheck) go to ProcessingPatchList together.
            this.Download.RequestPLPacketAsync(downUrl, (data) =>
            {
                ProcessingPatchList(data, downloadList);
            });
        });
    }

    /// <summary>
    /// Compares LAUNCHERVERSION from Launcher.ini with this executable's FileVersion as exact
    /// strings; a missing key throws. It returns true as soon as the update is started, before the
    /// asynchronous updater refresh has finished, so the caller stops the normal flow.
    /// </summary>
    private bool CheckLauncherUpdate()
    {
        if (_launcherUpdateStarted) return true;

        string updatePath = Assembly.GetExecutingAssembly().Location;
        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(updatePath);
        string serverVersion = LauncherDic["LAUNCHERVERSION"];
        if (serverVersion == versionInfo.FileVersion) return false;

        // Set before the asynchronous work so any later check sees the update as already started.
        _launcherUpdateStarted = true;
        MainWindow.ReleaseWebView();
        string updaterPath = Path.Combine(Path.GetDirectoryName(updatePath), "LauncherUpdate.exe");
        RefreshUpdaterThenStart(updatePath, updaterPath, serverVersion);
        return true;
    }

    // 낡은 업데이터가 새 런처 배포 파이프라인 진화를 못 따라가는 문제를 막기 위해, 업데이트 콜 직전 Setup 의
    // 최신 LauncherUpdate.exe 를 .tmp 로 받아 버전이 식별될 때만 로컬 사본을 교체한다.
    // 받지 못하거나 교체에 실패하면 기존 updater 로 진행한다 — 런처 업데이트 차단을 막는 폴백.
    private async void RefreshUpdaterThenStart(string launcherPath, string updaterPath, string newVersion)
    {
        string downloadUrl = string.Format("{0}/LauncherUpdate.exe", SetupPath);
        string tmpPath = updaterPath + ".tmp";
        bool localExists = File.Exists(updaterPath);
        Logger.LogFile($"[LauncherUpdate] refresh updater localExists={localExists} → download {downloadUrl}", Logger.LogLevel.Info);
        LauncherLog.Write("VersionCheck", $"downloading LauncherUpdate.exe from CDN (localExists={localExists})");

        bool refreshed = false;
        try
        {
            // A missing or failed download leaves refreshed false and keeps whatever updater is
            // already on disk.
            bool downloaded = await this.Download.TryDownloadOptional(downloadUrl, tmpPath);
            refreshed = downloaded && TryReplaceUpdater(tmpPath, updaterPath);
        }
        catch (Exception e)
        {
            Logger.LogFile($"[LauncherUpdate] updater download error: {e.Message}", Logger.LogLevel.Info);
        }

        // 교체 실패지만 기존 local updater 가 남아 있으면 하위호환 폴백으로 진행.
        if (!File.Exists(updaterPath))
        {
            Logger.LogFile($"[LauncherUpdate] updater download failed", Logger.LogLevel.Info);
            ExitProcess(ErrorCode.ERR_UPDATE_LAUNCHER_FAIL, "LauncherUpdate.exe download failed");
            return;
        }
        Logger.LogFile(refreshed ? "[LauncherUpdate] updater refreshed" : "[LauncherUpdate] updater refresh failed → use existing", Logger.LogLevel.Info);
        StartLauncherUpdater(launcherPath, updaterPath, newVersion);
    }

    // 다운로드된 사본의 FileVersion 이 식별되는 경우에만 교체한다. 버전 없는 파일은 폐기한다.
    static bool TryReplaceUpdater(string tmpPath, string updaterPath)
    {
        try
        {
            string ver = LauncherSelfUpdate.GetFileVersion(tmpPath);
            if (string.IsNullOrEmpty(ver))
            {
                Logger.LogFile($"[LauncherUpdate] downloaded updater has no version → discard", Logger.LogLevel.Info);
                File.Delete(tmpPath);
                return false;
            }
            // File.Replace swaps the new file over the old one; the null backup name keeps no copy
            // of the old updater.
            if (File.Exists(updaterPath)) File.Replace(tmpPath, updaterPath, null);
            else File.Move(tmpPath, updaterPath);
            return true;
        }
        catch (Exception e)
        {
            Logger.LogFile($"[LauncherUpdate] updater replace failed: {e.Message}", Logger.LogLevel.Info);
            // Cleanup failures are ignored so that the false result still reaches the caller.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>
    /// Passes this process's full command line, including its own executable path, to the updater.
    /// The launcher is renamed to a backup first. If the start throws, the backup is restored and
    /// the launcher exits with an error. If the rename failed or no process object came back, it
    /// exits at once without waiting for a result.
    /// </summary>
    private void StartLauncherUpdater(string launcherPath, string updaterPath, string newVersion)
    {
        string arguments = Environment.CommandLine;
        string backupPath;
        bool renamed = LauncherSelfUpdate.TryRename(launcherPath, out backupPath);

        var si = new ProcessStartInfo
        {
            FileName = updaterPath,
            Arguments = arguments,
            UseShellExecute = true,
        };

        Process updater = null;
        try
        {
            updater = Process.Start(si);
        }
        catch (Exception e)
        {
            Logger.LogFile($"[LauncherUpdate] updater start failed: {e.Message}", Logger.LogLevel.Info);
            if (renamed) LauncherSelfUpdate.TryRestore(launcherPath, backupPath);
            ExitProcess(ErrorCode.ERR_UPDATE_LAUNCHER_FAIL, e.Message);
            return;
        }

        if (!renamed || updater == null)
        {
            Logger.LogFile("[LauncherUpdate] rename unavailable → exit immediately", Logger.LogLevel.Info);
            ExitLauncherProcess();
            return;
        }

        WaitLauncherUpdateResult(updater, launcherPath, backupPath, newVersion);
    }

    /// <summary>
    /// Releases the single-instance lock so a new launcher can start, hides the window, and waits
    /// on a pool thread. This path always ends in ExitLauncherProcess; after an exception, the
    /// backup is restored only when the launcher path has no readable version.
    /// </summary>
    private void WaitLauncherUpdateResult(Process updater, string launcherPath, string backupPath, string newVersion)
    {
        Patch.App.ReleaseSingleInstanceLock();
        MainWindow.Hide();

        Task.Run(() =>
        {
            try
            {
                PollLauncherUpdateResult(updater, launcherPath, backupPath, newVersion);
            }
            catch (Exception e)
            {
                Logger.LogFile($"[LauncherUpdate] result check failed: {e.Message}", Logger.LogLevel.Info);
                if (GetUsableLauncherVersion(launcherPath) == null)
                    LauncherSelfUpdate.TryRestore(launcherPath, backupPath);
            }
            ExitLauncherProcess();
        });
    }

    /// <summary>
    /// Any readable file version at the launcher path counts as success, even if it differs from
    /// newVersion, which is only logged. If the updater exits without leaving such a file, the
    /// backup is restored. On timeout the method returns without restoring.
    /// </summary>
    private void PollLauncherUpdateResult(Process updater, string launcherPath, string backupPath, string newVersion)
    {
        int waited = 0;
        while (waited < UpdaterWaitTimeoutMs)
        {
            string version = GetUsableLauncherVersion(launcherPath);
            if (version != null)
            {
                LogUpdateSuccess(version, newVersion, launcherPath, backupPath, waited);
                return;
            }

            if (updater.HasExited)
            {
                // Checked again after exit to catch a file written between the first check and the
                // exit.
                version = GetUsableLauncherVersion(launcherPath);
                if (version != null)
                {
                    LogUpdateSuccess(version, newVersion, launcherPath, backupPath, waited);
                    return;
                }

                Logger.LogFile($"[LauncherUpdate] FAIL after {waited}ms: updater exit={GetProcessExitCode(updater)}, target='{launcherPath}', exists={File.Exists(launcherPath)}, size={GetFileLength(launcherPath)}, version='{(LauncherSelfUpdate.GetFileVersion(launcherPath) ?? "(null)")}', expected='{newVersion}', backup='{backupPath}' → restore", Logger.LogLevel.Info);
                LauncherSelfUpdate.TryRestore(launcherPath, backupPath);
                return;
            }

            Thread.Sleep(UpdaterPollIntervalMs);
            waited += UpdaterPollIntervalMs;
        }

        Logger.LogFile($"[LauncherUpdate] wait timeout after {waited}ms → exit without restore", Logger.LogLevel.Info);
    }

    /// <summary>
    /// An empty version string is treated the same as no version.
    /// </summary>
    private static string GetUsableLauncherVersion(string launcherPath)
    {
        string cur = LauncherSelfUpdate.GetFileVersion(launcherPath);
        if (!string.IsNullOrEmpty(cur)) return cur;
        return null;
    }

    /// <summary>
    /// matched only goes to the log; a version that differs from the expected one still counts as
    /// success.
    /// </summary>
    private static void LogUpdateSuccess(string version, string newVersion, string launcherPath, string backupPath, int waited)
    {
        bool matched = string.Equals(version, newVersion, System.StringComparison.OrdinalIgnoreCase);
        Logger.LogFile($"[LauncherUpdate] SUCCESS after {waited}ms: version='{version}', expected='{newVersion}', matched={matched}, target='{launcherPath}', backup='{backupPath}'", Logger.LogLevel.Info);
    }

    /// <summary>
    /// Returns -1 for a missing or unreadable file so that log lines never throw.
    /// </summary>
    private static long GetFileLength(string filePath)
    {
        try { return File.Exists(filePath) ? new FileInfo(filePath).Length : -1; }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Returns "?" when the exit code cannot be read, for example while the process is still
    /// running.
    /// </summary>
    private static string GetProcessExitCode(Process process)
    {
        try { return process.ExitCode.ToString(); }
        catch (Exception) { return "?"; }
    }

    /// <summary>
    /// Environment.Exit still runs if Kill throws and the failure has been logged.
    /// </summary>
    private static void ExitLauncherProcess()
    {
        try { Process.GetCurrentProcess().Kill(); }
        catch (Exception e) { Logger.LogFile($"[LauncherUpdate] force kill failed: {e.Message}", Logger.LogLevel.Info); }
        Environment.Exit(0);
    }

    //DownLoad List 처리
    private void ProcessingPatchList(PatchListData data, List<string> downloadList)
    {
        Logger.LogFile($"[Flow] ProcessingPatchList enter: data={(data == null ? "null" : "notnull")}, downloadList={(downloadList == null ? "null" : downloadList.Count.ToString())}", Logger.LogLevel.DevLog);
        var fileDirectory = MainWindow.ExeLabel.Text;

        string destinationPath= null;
        string downloadUrl = null;

        //파일 검증시
        if (data == null)
        {
            Logger.LogFile($"[Flow] ProcessingPatchList data=null branch: count={(downloadList == null ? -1 : downloadList.Count)}", Logger.LogLevel.DevLog);
            // downloadList 가 null 이면 아직 파일 검증 전 — Step 을 INTEGRITYCHECK 로 두고
            // CheckHash 로 fh2(efh) 무결성 검증부터 한다.
            if (downloadList == null)
            {
                CurStep = Step.STEP_INTEGRITYCHECK;
                Logger.LogFile($"[Retry] hash-check after ProcessingPatchList downloads (STEP_INTEGRITYCHECK)", Logger.LogLevel.DevLog);
                CheckHash();
                return;
            }

            int count = downloadList.Count;
            if (count > 0)
            {
                MainWindow.SetStepLabel(FreeStyleLauncher.res.text.Status_Downloading);
                // The bar is set from the step just finished before CurStep moves on to
                // STEP_DOWNLOAD.
                MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);
                CurStep = Step.STEP_DOWNLOAD;
                // Captured by every download callback; the callback that brings it to count starts
                // the final check.
                int curCount = 0;
                Logger.LogFile($"[Download] Full batch START count={count} cycle={_finalCheckCycle}", Logger.LogLevel.Info);
                for (int i = 0; i < count; i++)
                {
                    destinationPath = CacheStringBuilder.AppendFormat("{0}\\{1}", fileDirectory, downloadList[i]).ToString();
                    CacheStringBuilder.Clear();
                    downloadUrl = CacheStringBuilder.AppendFormat("{0}\\Full\\{1}", PatchPath, downloadList[i]).ToString();
                    CacheStringBuilder.Clear();
                    this.Download.DownloadAsyncResource(downloadUrl, destinationPath, (fileLocalPath, down, total) =>//람다표현식을 이용함.
                    {
                        string fileName = System.IO.Path.GetFileNameWithoutExtension(fileLocalPath);
                        // Example: "VeryLongFileName" is shown as "VeryLongFi...".
                        if (fileName.Length > 10)
                            fileName = fileName.Substring(0, 10) + "...";
                        if (down < total)
                        {
                            float per = (float)curCount / count;
                            string msg = $"{fileName} {FreeStyleLauncher.res.text.Status_Download} : {down:0.#} MB/{total:0.#} MB";
                            MainWindow.SettingStepBarState(msg, per);
                            MainWindow.SetTotalBar(per * 0.25f + (int)(CurStep-1) / (float)TotalStep);
                        }
                        else
                        {
                            if (!File.Exists(fileLocalPath))
                            {
                                Logger.LogFile($"[Error] Full download missing file: {fileLocalPath} → ExitProcess ERR_NET_RESOURCE_FAIL", Logger.LogLevel.Info);
                                ExitProcess(ErrorCode.ERR_NET_RESOURCE_FAIL);
                                return;
                            }

                            curCount++;
                            float per = (float)curCount / count;
                            MainWindow.SettingStepBarState($"{fileName} {FreeStyleLauncher.res.text.Status_Download} : {down:0.#} MB/{total:0.#} MB", per);
                            MainWindow.SetTotalBar(per * 0.25f + (int)(CurStep-1) / (float)TotalStep);
                            if (count == curCount)
                            {
                                Logger.LogFile($"[Download] Full batch COMPLETE count={count} → ApplyPatchedFixDate, CheckHash STEP_FINALCHECK", Logger.LogLevel.Info);
                                ApplyPatchedFixDate();
                                _finalCheckCycle++;
                                // Example: the first batch sets the cycle to 1, and the fourth
                                // batch reaches 4 > 3 and exits instead of checking again.
                                if (_finalCheckCycle > MaxFinalCheckCycles)
                                {
                                    Logger.LogFile($"[Error] verify-download cycle limit exceeded cycle={_finalCheckCycle} max={MaxFinalCheckCycles} count={count} → ExitProcess ERR_PATCH_VERIFY_LOOP", Logger.LogLevel.Info);
                                    ExitProcess(ErrorCode.ERR_PATCH_VERIFY_LOOP);
                                    return;
                                }
                                CurStep = Step.STEP_FINALCHECK;
                                Logger.LogFile($"[Retry] hash-check after Full download batch (STEP_FINALCHECK)", Logger.LogLevel.DevLog);
                                CheckHash();
                            }
                        }
                    });
                    CacheStringBuilder.Clear();
                }
            }
            else
            {
                // TotalStep equals STEP_FINALCHECK, so the flow is marked complete.
                CurStep = TotalStep;
                ApplyPatchedFixDate();
                // Writes FixDate and the folder entry to disk only now, after every file has been
                // verified.
                _gameInfoFile.Save();
                MainWindow.SetTotalBar(1f);

                Logger.LogFile("[FileCheck] all files verified, launching game.", Logger.LogLevel.Info);
                GameStartPreparation(() =>
                {
                    MainWindow.SetEnterGame();
                }, () =>
                {
                    MainWindow.ShowMessage(FreeStyleLauncher.res.text.Error_GameStartPreparation, () =>
                    {
                        MainWindow.Close();
                    });
                });
            }
            return;
        }

        // The bar is updated for the step just finished, and the step then moves back to
        // STEP_INTEGRITYCHECK for the delta work.
        MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);
        CurStep = Step.STEP_INTEGRITYCHECK;

        var content = data.Contents;

        if(string.IsNullOrEmpty(content))
        {
            Logger.LogFile($"[Flow] ProcessingPatchList: empty PL content → NewestFullDownload", Logger.LogLevel.Info);
            NewestFullDownload();
            return;
        }

        bool downloadComplete = true;
        bool patchComplete = true;

        // The list is made of '?'-separated sections of the form type<name>name. Example:
        // "delete<a.txt>b.txt?new<c.dll" deletes a.txt and b.txt and downloads c.dll. A later
        // section of the same type replaces the earlier list of that type.
        string[] bodyLines = content.Split('?');

        string[] sp = null;
        string[] downloadFile = new string[0];
        string[] patchFile = new string[0];
        foreach (string body in bodyLines)
        {
            sp = body.Split('<');
            // Skips sections without '<' or with nothing after it.
            if (sp.Length < 2 || string.IsNullOrEmpty(sp[1])) continue;
            string fileType = sp[0];

            sp = sp[1].Split('>');

            switch (fileType)
            {
                // Deletions run at once and in order, before any download starts; a listed file
                // that does not exist is skipped.
                case "delete":
                    for (int i = 0; i < sp.Length; i++)
                    {
                        string fileName = sp[i];
                        if (!IsInsideFolder(fileDirectory, fileName))
                        {
                            Logger.LogFile($"[Patch] delete entry outside program folder skipped: {fileName}", Logger.LogLevel.Info);
                            continue;
                        }
                        string filePath = CacheStringBuilder.AppendFormat("{0}\\{1}", fileDirectory, fileName).ToString();
                        CacheStringBuilder.Clear();
                        if(File.Exists(filePath))
                        File.Delete(filePath);
                    }
                    break;
                case "new":
                    downloadComplete = false;
                    // Names that resolve outside the folder are dropped here without a log line,
                    // unlike in the delete section.
                    downloadFile = sp.Where(n => IsInsideFolder(fileDirectory, n)).ToArray();
                    break;
                case "patch":
                    patchComplete = false;
                    patchFile = sp.Where(n => IsInsideFolder(fileDirectory, n)).ToArray();
                    break;
                default:
                    break;
            }

            sp = null;
        }
        sp = null;

        //Download
        if (downloadList == null)
            downloadList = new List<string>(downloadFile.Length);
        // New files are appended to any list passed in, so files flagged by an earlier check are
        // fetched in the same pass.
        downloadList.AddRange(downloadFile);

        float downloadCurCount = 0;
        // Kept as floats so that downloadCurCount / downloadTotalCount gives a fraction rather
        // than an integer.
        float downloadTotalCount = downloadList.Count;

        float patchCurCount = 0;
        float patchTotalCount = patchFile.Length;

        downloadFile = null;//다운로드 리스트 메모리 초기화

        // All downloads start here without waiting; the completion callbacks update the shared
        // counters.
        for (int i = 0; i < downloadTotalCount; i++)
        {
            destinationPath = CacheStringBuilder.AppendFormat("{0}\\{1}", fileDirectory, downloadList[i]).ToString();
            CacheStringBuilder.Clear();
            downloadUrl = CacheStringBuilder.AppendFormat("{0}\\Full\\{1}", PatchPath, downloadList[i]).ToString();
            CacheStringBuilder.Clear();
            this.Download.DownloadAsyncResource(downloadUrl, destinationPath, (fileLocalPath, down, total) =>
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(fileLocalPath);
                if (fileName.Length > 10)
                    fileName = fileName.Substring(0, 10) + "...";
                if (down < total)
                {
                    MainWindow.SettingStepBarState($"{fileName} {FreeStyleLauncher.res.text.Status_Download} : {down:0.#} MB/{total:0.#} MB", down / total);
                }
                else
                {
                    if (!File.Exists(fileLocalPath))
                    {
                        Logger.LogFile($"[Error] Delta new-file download missing: {fileLocalPath} → ExitProcess ERR_NET_RESOURCE_FAIL", Logger.LogLevel.Info);
                        ExitProcess(ErrorCode.ERR_NET_RESOURCE_FAIL);
                        return;
                    }

                    MainWindow.SettingStepBarState($"{fileName} {FreeStyleLauncher.res.text.Status_Download} : {down:0.#} MB/{total:0.#} MB", 1);
                    downloadCurCount++;
                    // Turns true only on the last completion, and PatchComplete finishes only once
                    // both flags are true.
                    downloadComplete = downloadCurCount == downloadTotalCount;
                    PatchComplete(downloadComplete, patchComplete, downloadCurCount / downloadTotalCount, patchCurCount/patchTotalCount);
                }
            });
            CacheStringBuilder.Clear();
        }

       MainWindow.SetStepLabel(FreeStyleLauncher.res.text.Status_ApplyingPatch);
        // Patch (async)
        bool IsStop=false;
        // The trailing separator is part of the base path handed to the patcher.
        string addPath = fileDirectory + "\\";
        for (int i = 0; i < patchTotalCount && !IsStop; i++)
        {
            destinationPath = CacheStringBuilder.AppendFormat("{0}\\{1}", fileDirectory, patchFile[i]).ToString();
            CacheStringBuilder.Clear();

            // Patch files come from the manifest's Delta folder and are saved at their listed path
            // in the program folder; after the patcher runs, the file is deleted.
            downloadUrl = CacheStringBuilder.AppendFormat("{0}\\Delta\\{1}\\{2}", PatchPath, deltaPatchPath, patchFile[i]).ToString();
            CacheStringBuilder.Clear();

            this.Download.DownloadAsyncResource(downloadUrl, destinationPath, async (fileLocalPath, down, total) =>
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(fileLocalPath);
                if (fileName.Length > 10)
                    fileName = fileName.Substring(0, 10) + "...";
                if (down < total)
                {
                    MainWindow.SettingStepBarState($"{fileName} {FreeStyleLauncher.res.text.Status_Download} : {down:0.#} MB/{total:0.#} MB", down / total);
                    return;
                }

                MainWindow.SettingStepBarState($"{fileName} {FreeStyleLauncher.res.text.Status_Download} : {down:0.#} MB/{total:0.#} MB", down / total);

                if (!File.Exists(fileLocalPath))
                {
                    Logger.LogFile($"[Error] Delta patch-file download missing: {fileLocalPath} → ExitProcess ERR_NET_RESOURCE_FAIL", Logger.LogLevel.Info);
                    ExitProcess(ErrorCode.ERR_NET_RESOURCE_FAIL);
                    return;
                }

                await Task.Delay(10);
                // 다운로드는 모두 미리 걸려 있으므로, 앞선 패치가 실패했으면 남은 패치는 적용하지 않는다.
                if (IsStop) return;
                MainWindow.SetStepLabel(FreeStyleLauncher.res.text.Status_ApplyingPatch);
                int result = await MainWindow.CallPatcher(fileLocalPath, addPath);
                try { File.Delete(fileLocalPath); }
                catch (Exception e) { Logger.LogFile($"[Error] delta file delete fail result={result} ex={e.GetType().Name} hr=0x{e.HResult:X8}", Logger.LogLevel.Info); }

                // Any negative result is a failure. -9 leads to a hash check of the current files;
                // other values lead to a full download.
                if (result < 0)
                {
                    // 동시에 적용되던 패치가 함께 실패해도 복구(해시 체크/전체 다운로드)는 한 번만 시작한다.
                    if (IsStop) return;
                    IsStop = true;
                    if (result == -9)
                    {
                        CurStep = Step.STEP_INTEGRITYCHECK;
                        Logger.LogFile($"[Retry] hash-check after patch apply failure (result=-9)", Logger.LogLevel.Info);
                        CheckHash();
                    }
                    else
                    {
                        Logger.LogFile($"[Retry] delta patch apply failed: result={result} → NewestFullDownload", Logger.LogLevel.Info);
                        LauncherLog.Write("Patch", $"delta apply failed result={result} - falling back to NewestFullDownload");
                        try
                        {
                            NewestFullDownload();
                        }
                        catch (Exception e)
                        {
                            Logger.LogFile($"[Error] fallback start fail result={result} ex={e.GetType().Name} hr=0x{e.HResult:X8}", Logger.LogLevel.Info);
                            // The string overload reports ERR_PATCH_UNKNOWN with this text as the
                            // detail.
                            ExitProcess($"{FreeStyleLauncher.res.text.Error_PatchFailed} : {result}");
                        }
                    }
                    return;
                }

                MainWindow.SetStepLabel(FreeStyleLauncher.res.text.Status_PatchComplete);
                patchCurCount++;
                // Turns true only when the last patch has been applied.
                patchComplete = patchCurCount == patchTotalCount;
                PatchComplete(downloadComplete, patchComplete, downloadCurCount / downloadTotalCount, patchCurCount / patchTotalCount);
            });
            CacheStringBuilder.Clear();
        }

        // 받을 파일도 패치할 파일도 없으면 (delete 만 있는 PL) 완료를 알릴 콜백이 없으므로 여기서 완료한다.
        if (downloadTotalCount == 0 && patchTotalCount == 0)
            PatchComplete(true, true, 1f, 1f);
    }

    /// <summary>
    /// When both parts are done, it writes the server FixDate into the store, sets STEP_DOWNLOAD
    /// and runs CheckHash, which resets the cycle to 0 and checks against the full list. Otherwise
    /// it advances the total bar by an eighth per part. Example: at STEP_INTEGRITYCHECK with half
    /// the downloads done and no patches, the bar is 0.5 * 0.125 + 1 / 4 = 0.3125.
    /// </summary>
    public void PatchComplete(bool downloadComplete, bool patchDone, float downPer, float patchPer)
    {
        //파일 다운로드, 패치 완료시
        if (downloadComplete && patchDone)
        {
            Logger.LogFile($"[Retry] PatchComplete: all done → ApplyPatchedFixDate, CheckHash", Logger.LogLevel.Info);
            ApplyPatchedFixDate();
            MainWindow.SetTotalBar((int)CurStep / (float)TotalStep);
            CurStep = Step.STEP_DOWNLOAD;
            CheckHash();
        }
        else
        {
            MainWindow.SetTotalBar((downPer + patchPer) * 0.125f + ((int)CurStep - 1f) / (int)TotalStep);
        }
    }

    /// <summary>
    /// Maps the code to a message group, formats it as "[E-code]" plus the message and an optional
    /// "(detail)", logs it, and starts a log upload for the member. The upload is awaited only when
    /// the user dismisses the message, just before the window closes. It does not stop the caller,
    /// so callers return right after calling it.
    /// </summary>
    public void ExitProcess(ErrorCode code, string debugDetail = "")
    {
        // Cleared first because the shared builder may still hold text from an interrupted step.
        CacheStringBuilder.Clear();

        string baseMsg = "";
        switch (code)
        {
            case ErrorCode.ERR_INIT_LAUNCHER_INI:
            case ErrorCode.ERR_INIT_GAME_INFO:
                baseMsg = FreeStyleLauncher.res.text.Error_ConfigFileNotFound;
                break;
            case ErrorCode.ERR_NET_SETUP_FAIL:
            case ErrorCode.ERR_NET_PATCH_FAIL:
            case ErrorCode.ERR_NET_ESSENTIAL_FAIL:
            case ErrorCode.ERR_NET_RESOURCE_FAIL:
                baseMsg = FreeStyleLauncher.res.text.Error_DownloadFailed;
                break;
            case ErrorCode.ERR_PATCH_APPLY_FAIL:
                baseMsg = FreeStyleLauncher.res.text.Error_PatchApplyRetry;
                break;
            case ErrorCode.ERR_LOCAL_FILE_LOCKED:
                baseMsg = FreeStyleLauncher.res.text.Error_FileInUse;
                break;
            case ErrorCode.ERR_LOCAL_DISK_FULL:
                baseMsg = FreeStyleLauncher.res.text.Error_DiskLack;
                break;
            case ErrorCode.ERR_LOCAL_ACCESS_DENIED:
                baseMsg = FreeStyleLauncher.res.text.Error_AccessDenied;
                break;
            default:
                baseMsg = FreeStyleLauncher.res.text.Error_PatchApplyFailed;
                break;
        }

        CacheStringBuilder.AppendFormat("[E-{0}]\n{1}", (int)code, baseMsg);

        if (!string.IsNullOrEmpty(debugDetail))
        {
            CacheStringBuilder.AppendFormat("\n\n({0})", debugDetail);
        }

        string finalMsg = CacheStringBuilder.ToString();

        Logger.LogFile($"[Exit] code=E-{(int)code} detail={(string.IsNullOrEmpty(debugDetail) ? "(none)" : debugDetail)}", Logger.LogLevel.Info);
        LauncherLog.Write("Exit", $"code=E-{(int)code} step={CurStep} detail={(string.IsNullOrEmpty(debugDetail) ? "(none)" : debugDetail)}");
        var uploadTask = LogUploader.StartUpload(_gameResourceManager.MemberId);
        MainWindow.ShowMessage(finalMsg, () =>
        {
            LogUploader.WaitForCompletion(uploadTask);
            MainWindow.Close();
        });
        CacheStringBuilder.Clear();
    }

    public void ExitProcess(string msg)
    {
        ExitProcess(ErrorCode.ERR_PATCH_UNKNOWN, msg);
    }

    /// <summary>
    /// An empty path is ignored and a missing folder is created. SetValue overwrites an existing
    /// entry, so the new folder replaces a registered one, and the store is saved at once.
    /// </summary>
    public void UpdateProgramFolder(string newPath)
    {
        if (string.IsNullOrEmpty(newPath)) return;
        if (!Directory.Exists(newPath))
        {
            Directory.CreateDirectory(newPath);
        }

        _gameInfoFile.EnsureEntry(GameInfoKey, newPath);
        _gameInfoFile.SetValue(GameInfoKey, "ProgramFolder", newPath);
        MainWindow.ExeLabel.Text = newPath;
        SaveFileInfo();
    }

    void SaveFileInfo()
    {
        _gameInfoFile.Save();
    }

    /// <summary>
    /// Returns null when no manifest has been parsed or the version has no mapping; CompareVersion
    /// then falls back to NewestFullDownload.
    /// </summary>
    private string GetPatchFolder(string targetVersion)
    {
        if (_patchManifest == null) return null;
        if (_patchManifest.ToVersionFolderMap.ContainsKey(targetVersion))
        {
            return _patchManifest.ToVersionFolderMap[targetVersion];
        }
        return null;
    }

    /// <summary>
    /// Writes PatchDic into the program folder through LauncherDataStWriter before entry is
    /// enabled. A false result runs the failure callback, which in ProcessingPatchList shows an
    /// error and closes the window.
    /// </summary>
    private void GameStartPreparation(Action onSuccess, Action onFailure)
    {
        if (!LauncherDataStWriter.Write(MainWindow.ExeLabel.Text, PatchDic))
        {
            LauncherLog.Write("GameStart", $"LauncherDataST.ini write FAILED");
            onFailure?.Invoke();
            return;
        }
        LauncherLog.Write("GameStart", "LauncherDataST.ini written, ready to launch");
        onSuccess?.Invoke();
    }
}
