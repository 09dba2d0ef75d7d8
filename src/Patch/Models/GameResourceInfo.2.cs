namespace Patch.Models
{
    /// <summary>
    /// Per-game launcher settings: client executable, ini file, artwork, web pages and install
    /// folder. Logo width and height are doubles, the unit WPF uses for layout sizes.
    /// </summary>
    public class GameResourceInfo
    {
        public string AssetBundleAddPath     { get;   set; }
        public string ClientExeFile { get; set; }
        public string LauncherIniFile { get; set; }
        public string GameInfoKey { get; set; }
        public string LogoImagePath { get; set; }

        public double LogoImageWidth { get; set; }
        public double LogoImageHeight { get; set; }

        public string BackgroundImagePath { get; set; }
        
        public string WebViewUrl { get; set; }
        public string WebUrl { get; set; }
        /// <summary>
        /// Name used to find the running client process, kept separate from the executable file
        /// name.
        /// </summary>
        public string ProcessName { get; set; }

        public string SelectButtonNormalImage { get; set; }
        public string SelectButtonSelectedImage { get; set; }
        public string SelectButtonOverImage { get; set; }
        public string LauncherFixDateKey { get; set; }
        public string TitleImagePath { get; set; }

        public string DefaultProgramFolder { get; set; }
        

    }
}
