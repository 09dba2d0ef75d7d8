/*
 * Adds settable properties to the partial GameResourceInfo class for asset paths, logo size and
 * select-button images; no checks or defaults here.
 */
namespace Patch.Models
{
    public partial class GameResourceInfo
    {
        public string AssetBundleAddPath     { get;   set; }
        public string LogoImagePath { get; set; }

        public double LogoImageWidth { get; set; }
        public double LogoImageHeight { get; set; }

        /// <summary>
        /// One image path for each button state: normal, selected and over.
        /// </summary>
        public string SelectButtonNormalImage { get; set; }
        public string SelectButtonSelectedImage { get; set; }
        public string SelectButtonOverImage { get; set; }

        public string DefaultProgramFolder { get; set; }
    }
}
