using System;
using System.Collections.Generic;
using Patch.Models;

namespace Patch
{
    /// <summary>
    /// 에디션별 게임 리소스와 명령줄로 받은 실행 인자.
    /// 명령줄 형식: FreeStyleLauncher.exe [에디션] [유저번호] [인증키] [회원ID]
    /// (에디션은 fs1 / fsre, "_kr" 같은 접미사는 무시)
    /// </summary>
    public class GameResourceManager
    {
        public enum GameType
        {
            FS1,
            FSRE,
        }

        private readonly Dictionary<GameType, GameResourceInfo> _resources = new Dictionary<GameType, GameResourceInfo>
        {
            { GameType.FS1, CreateResource("FS1", "FSFIXDATE") },
            { GameType.FSRE, CreateResource("FSRE", "FSREFIXDATE") },
        };

        public GameType CurrentGameType { get; private set; }
        public string UserNo { get; private set; }
        public string AuthKey { get; private set; }
        public string MemberId { get; private set; }

        public GameResourceManager()
        {
            // 기본 에디션은 DefineValue.GameType 이 정한다.
            GameType gameType;
            CurrentGameType = TryParseGameType(DefineValue.GameType, out gameType) ? gameType : GameType.FS1;
        }

        private static GameResourceInfo CreateResource(string name, string fixDateKey)
        {
            string lower = name.ToLowerInvariant();
            return new GameResourceInfo
            {
                ClientExeFile = "Game.exe",
                LoaderExeFile = "GameLoader.exe",
                LauncherIniFile = "LauncherDataST.ini",
                GameInfoKey = name,
                BackgroundImagePath = $"pack://application:,,,/res/bg_{lower}.png",
                TitleImagePath = $"pack://application:,,,/res/title_{lower}.png",
                WebViewUrl = $"https://www.example.com/{lower}/launcher",
                WebViewUrlQA = $"https://qa.example.com/{lower}/launcher",
                WebUrl = $"https://www.example.com/{lower}",
                ProcessName = "Game",
                LauncherFixDateKey = fixDateKey,
                DefaultProgramFolder = $"C:\\Games\\{name}",
            };
        }

        private static bool TryParseGameType(string value, out GameType gameType)
        {
            // "fs1_kr" → FS1. 숫자 문자열은 에디션이 아니다.
            gameType = GameType.FS1;
            if (string.IsNullOrEmpty(value) || char.IsDigit(value[0]))
                return false;
            return Enum.TryParse(value.Split('_')[0], true, out gameType) && Enum.IsDefined(typeof(GameType), gameType);
        }

        public void SetGameType(GameType gameType)
        {
            CurrentGameType = gameType;
        }

        /// <summary>
        /// args 는 Environment.GetCommandLineArgs() 형식 (0번은 실행 파일).
        /// 유저번호와 인증키가 모두 있으면 실행 인자가 있는 것으로 본다.
        /// </summary>
        public bool SetGameTypeFromCommandLine(string[] args)
        {
            if (args == null || args.Length < 2)
                return false;

            GameType gameType;
            if (TryParseGameType(args[1], out gameType))
                SetGameType(gameType);

            if (args.Length < 4 || string.IsNullOrEmpty(args[2]) || string.IsNullOrEmpty(args[3]))
                return false;

            UserNo = args[2];
            AuthKey = args[3];
            MemberId = args.Length > 4 ? args[4] : null;
            return true;
        }

        public GameResourceInfo GetCurrentResource()
        {
            return _resources[CurrentGameType];
        }

        public string GetDefaultProgramFolder()
        {
            return GetCurrentResource().DefaultProgramFolder;
        }

        /// <summary>
        /// 유일한 호출부는 LogUploader 의 숨겨진 접속 정보다. 그 값은 풀지 않으므로(README 의 Stand-ins)
        /// 빈 문자열을 돌려주고, LogUploader 는 업로드를 취소한다.
        /// </summary>
        public static string DecryptCommandLineParam(string value)
        {
            return string.Empty;
        }
    }
}
