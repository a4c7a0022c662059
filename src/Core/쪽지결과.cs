namespace SupportConsole.Core
{
    /// <summary>판 쪽지를 받아 본 결과. 못 읽었으면 쪽지는 null 이고 기록줄에 까닭이 있다.</summary>
    public class 쪽지결과
    {
        public 판쪽지 쪽지 { get; set; }
        public string 기록줄 { get; set; }
        /// <summary>판·크기·지문은 맞는데 도장만 틀렸다</summary>
        public bool 도장틀림 { get; set; }
    }
}
