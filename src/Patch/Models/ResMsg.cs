namespace Patch.Models
{
    /// <summary>
    /// VersionCheck POST 응답의 ResCode.
    /// </summary>
    public enum ResMsg
    {
        MSG_ROWPATCH,
        MSG_RESOURCE_DIFF,
        MSG_ROWPATCH_ERROR,
    }
}
