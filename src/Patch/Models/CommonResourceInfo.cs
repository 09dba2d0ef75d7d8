namespace Patch.Models
{
    /// <summary>
    /// Image paths for the start and update buttons, one per state: normal, mouse over and
    /// disabled. These are plain settable strings with no checks, so unset ones stay null.
    /// </summary>
    public class CommonResourceInfo
    {
        /// <summary>
        /// 게임 시작버튼 이미지
        /// </summary>
        public string StartButtonNormalImage { get; set; }

        /// <summary>
        /// 게임 시작버튼 마우스 오버 이미지
        /// </summary>
        public string StartButtonOverImage { get; set; }

        /// <summary>
        /// 게임 시작버튼 비활성화 이미지
        /// </summary>
        public string StartButtonDisableImage { get; set; }

        /// <summary>
        /// 업데이트 파일 보기 버튼 이미지
        /// </summary>
        public string UpdateButtonNormalImage { get; set; }

        /// <summary>
        /// 업데이트 파일 보기 버튼 마우스 오버 이미지
        /// </summary>
        public string UpdateButtonOverImage { get; set; }

        /// <summary>
        /// 업데이트 파일 보기 버튼 비활성화 이미지
        /// </summary>
        public string UpdateButtonDisableImage { get; set; }
    }
}
