namespace Patch.Models
{
    /// <summary>
    /// Paths, keys and addresses needed to show the launcher and start the game. No property is
    /// checked or given a default, so each stays null until it is assigned.
    /// </summary>
    public partial class GameResourceInfo
    {
        /// <summary>
        /// 게임클라이언트 실행 파일
        /// </summary>
        public string ClientExeFile { get; set; }

        /// <summary>
        /// 로더 실행 파일
        /// </summary>
        public string LoaderExeFile { get; set; }

        /// <summary>
        /// 게임 실행을 위해 필요한 Launcher.ini 파일
        /// </summary>
        public string LauncherIniFile { get; set; }

        /// <summary>
        /// 게임 클라이언트 및 로더 실행 전 데이터 암호화를 위해 필요한 Key
        /// </summary>
        public string GameInfoKey { get; set; }

        /// <summary>
        /// 배경 이미지
        /// </summary>
        public string BackgroundImagePath { get; set; }

        /// <summary>
        /// 웹뷰 URL
        /// </summary>
        public string WebViewUrl { get; set; }

        /// <summary>
        /// 웹뷰 QA용 URL
        /// </summary>
        public string WebViewUrlQA { get; set; }

        /// <summary>
        /// Separate from WebViewUrl and WebViewUrlQA; setting one does not change the others.
        /// </summary>
        public string WebUrl { get; set; }

        /// <summary>
        /// 프로세스 이름
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// 런쳐 자가 진단 Key
        /// </summary>
        public string LauncherFixDateKey { get; set; }

        /// <summary>
        /// 상단 타이틀에 사용할 이미지
        /// </summary>
        public string TitleImagePath { get; set; }
    }
}
