namespace SupportConsole.Core
{
    /// <summary>돌고 있는 프로세스 하나 - 번호와 실행 파일 자리</summary>
    public class 도는것
    {
        /// <summary>
        /// Process id; window counting compares it with GetWindowThreadProcessId.
        /// </summary>
        public int 번호 { get; set; }
        public string 경로 { get; set; }
    }
}
