namespace SupportConsole.Core
{
    /// <summary>파일을 받아 확인한 결과</summary>
    public class 받기결과
    {
        /// <summary>
        /// False unless built by 잘됨. 자리 is set only on success.
        /// </summary>
        public bool Ok { get; private set; }
        public string 자리 { get; private set; }
        /// <summary>화면에 보일 문구. 보이지 않을 때는 null.</summary>
        public string Message { get; private set; }
        public string 기록줄 { get; private set; }
        /// <summary>받은 것이 쪽지에 적힌 파일과 달랐다</summary>
        public bool 다른파일 { get; set; }

        public static 받기결과 안됨(string 문구, string 기록줄)
        {
            // A null 문구 means nothing is shown, as when the user stops the download.
            return new 받기결과 { Message = 문구, 기록줄 = 기록줄 };
        }

        public static 받기결과 잘됨(string 자리)
        {
            return new 받기결과 { Ok = true, 자리 = 자리 };
        }
    }
}
