namespace Patch.Models
{
    /// <summary>
    /// Shared button image paths used by every game; each button has separate normal, hover and
    /// disabled images.
    /// </summary>
    public class CommonResourceInfo
    {
        public string StartButtonNormalImage { get; set; }
        public string StartButtonOverImage { get; set; }
        public string StartButtonDisableImage { get; set; }
        public string UpdateButtonNormalImage { get; set; }
        public string UpdateButtonOverImage { get; set; }
        public string UpdateButtonDisableImage { get; set; }

    }
}
