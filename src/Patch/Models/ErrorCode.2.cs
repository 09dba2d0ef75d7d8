namespace Patch.Models
{
    /// <summary>
    /// Codes are grouped by thousands: 1xxx setup, 2xxx network, 3xxx patching. 3999 catches patch
    /// failures without a specific code.
    /// </summary>
    public enum ErrorCode
    {
        ERR_INIT_LAUNCHER_INI = 1001,
        ERR_INIT_GAME_INFO = 1002,
        ERR_INIT_READ_FAIL = 1003,
        ERR_NET_SETUP_FAIL = 2001,
        ERR_NET_PATCH_FAIL = 2002,
        ERR_NET_ESSENTIAL_FAIL = 2003,
        ERR_NET_RESOURCE_FAIL = 2004,
        ERR_PATCH_VERSION_EMPTY = 3001,
        ERR_PATCH_MANIFEST_FAIL = 3002,
        ERR_PATCH_APPLY_FAIL = 3003,
        ERR_PATCH_UNKNOWN = 3999,
    }
}
