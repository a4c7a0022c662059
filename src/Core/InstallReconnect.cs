namespace SupportConsole.Core
{
    /// <summary>
    /// 원격 설치 뒤 다시 연결할 때를 고른다
    /// </summary>
    public static class 설치다시연결
    {
        public const int 묻는간격초 = 5;
        public const int 끝기다림초 = 600;
        public const int 접속뒤그만초 = 1800;
        public const int 시작뒤그만초 = 900;
        public const int 시각여유초 = 10;

        /// <summary>
        /// 접속 뒤 지난 시간과 설치 상태로 다음 할 일을 고른다.
        /// 이번 접속 뒤에 시작된 설치만 본다.
        /// </summary>
        public static 설치다음 판단(int 접속뒤초, InstallStatus 상태, bool 끝처리함)
        {
            // Clock skew tolerance: an install that started up to 10 s before the connection still
            // counts as this session's.
            bool 이번설치 = 상태 != null && 상태.StartedAgo <= 접속뒤초 + 시각여유초;
            if (!이번설치)
                return 접속뒤초 <= 접속뒤그만초 ? 설치다음.그대로 : 설치다음.그만;

            if (상태.FinishedAgo.HasValue)
                return !끝처리함 ? 설치다음.다시연결 : 설치다음.그만;

            // The session is given up only when both limits have passed: install started over 900
            // s ago and connected over 1800 s ago.
            if (상태.StartedAgo > 시작뒤그만초 && 접속뒤초 > 접속뒤그만초)
                return 설치다음.그만;

            if (상태.StartedAgo <= 끝기다림초)
                return 설치다음.설치중;

            // The install is more than 600 s old with no finish reported, but the give-up limits
            // have not been reached yet.
            return 설치다음.끝소식없음;
        }
    }
}
