/*
 * Six start and update button image URIs, each a WPF pack URI into the res folder, are held in one
 * CommonResourceInfo that is built once per manager and that every edition shares.
 */
using Patch.Models;

namespace Patch
{
    /// <summary>
    /// 모든 에디션이 함께 쓰는 리소스 (시작/업데이트 버튼 이미지).
    /// </summary>
    public class CommonResourceManager
    {
        public CommonResourceInfo Resource { get; } = new CommonResourceInfo
        {
            StartButtonNormalImage = "pack://application:,,,/res/btn_start_normal.png",
            StartButtonOverImage = "pack://application:,,,/res/btn_start_over.png",
            StartButtonDisableImage = "pack://application:,,,/res/btn_start_disable.png",
            UpdateButtonNormalImage = "pack://application:,,,/res/btn_update_normal.png",
            UpdateButtonOverImage = "pack://application:,,,/res/btn_update_over.png",
            UpdateButtonDisableImage = "pack://application:,,,/res/btn_update_disable.png",
        };
    }
}
