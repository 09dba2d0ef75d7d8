namespace Patch.Models
{
    /// <summary>
    /// 패치 에러 코드
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// 런처 ini 파일을 읽을 수 없음
        /// </summary>
        ERR_INIT_LAUNCHER_INI = 1001,

        /// <summary>
        /// 게임 정보 파일을 읽을 수 없음
        /// </summary>
        ERR_INIT_GAME_INFO = 1002,

        /// <summary>
        /// 파일 읽기 실패
        /// </summary>
        ERR_INIT_READ_FAIL = 1003,

        /// <summary>
        /// 네트워크 연결 실패
        /// </summary>
        ERR_NET_SETUP_FAIL = 2001,

        /// <summary>
        /// 패치 서버 연결 실패
        /// </summary>
        ERR_NET_PATCH_FAIL = 2002,

        /// <summary>
        /// 필수 리소스 다운로드 실패
        /// </summary>
        ERR_NET_ESSENTIAL_FAIL = 2003,

        /// <summary>
        /// 리소스 다운로드 실패
        /// </summary>
        ERR_NET_RESOURCE_FAIL = 2004,

        /// <summary>
        /// 패치 버전 정보 없음
        /// </summary>
        ERR_PATCH_VERSION_EMPTY = 3001,

        /// <summary>
        /// 패치 매니페스트 로드 실패
        /// </summary>
        ERR_PATCH_MANIFEST_FAIL = 3002,

        /// <summary>
        /// 패치 적용 실패
        /// </summary>
        ERR_PATCH_APPLY_FAIL = 3003,

        /// <summary>
        /// 패치 무한 루프 감지
        /// </summary>
        ERR_PATCH_VERIFY_LOOP = 3004,

        /// <summary>
        /// 패치 알 수 없는 오류
        /// </summary>
        ERR_PATCH_UNKNOWN = 3999,

        /// <summary>
        /// 런처 업데이트 실패
        /// </summary>
        ERR_UPDATE_LAUNCHER_FAIL = 4001,

        /// <summary>
        /// 로컬 파일 잠금 (다른 프로세스에서 사용 중)
        /// </summary>
        ERR_LOCAL_FILE_LOCKED = 5001,

        /// <summary>
        /// 디스크 공간 부족
        /// </summary>
        ERR_LOCAL_DISK_FULL = 5002,

        /// <summary>
        /// 접근 권한 없음
        /// </summary>
        ERR_LOCAL_ACCESS_DENIED = 5003,
    }
}
