using System;
using System.Runtime.InteropServices;

// 버전 체크 (응답 코드는 BaseNetworkData로 전송되므로 여기에 선언되지 않음)
[StructLayout(LayoutKind.Sequential)]
public class PatchListData : ContentsNetworkData
{
    // 적용 대상 (PL)
    public String Contents;
    /// <summary>
    /// Stores the text unchanged; no parsing or validation happens here.
    /// </summary>
    public void SetContentsString(String contents)
    {
        this.Contents = contents;
    }
}
