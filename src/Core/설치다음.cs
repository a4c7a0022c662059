namespace SupportConsole.Core
{
    /// <summary>원격 설치 뒤 다음 할 일 (설치다시연결.판단)</summary>
    public enum 설치다음
    {
        /// <summary>
        /// 그대로 is value 0, the default of an unset field.
        /// </summary>
        그대로,
        설치중,
        끝소식없음,
        다시연결,
        그만,
    }
}
