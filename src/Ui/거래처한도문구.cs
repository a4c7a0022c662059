namespace SupportConsole.Ui
{
    /// <summary>
    /// 등록 한도 숫자를 화면에서 어떻게 보여 줄지 정합니다.
    /// </summary>
    public static class 거래처한도문구
    {
        /// <summary>
        /// 한도가 없으면(null) 절대 가득 찬 적이 없습니다.
        /// </summary>
        public static bool 가득찼나(int 가진수, int? 한도) => 한도.HasValue && 가진수 >= 한도.Value;

        /// <summary>등록 버튼을 눌렀을 때 보여 줄 글</summary>
        public static string 가득(int 가진수, int 한도)
        {
            // Both counts are shown so the user sees how far over the limit they are; a count
            // above the limit is worded the same way.
            return "등록할 수 있는 거래처는 " + 한도 + "곳까지입니다(지금 " + 가진수 + "곳). " +
                   "더 필요하면 관리자에게 한도를 늘려 달라고 말해 주세요.";
        }

        /// <summary>일반에게 셈 이야기를 덧붙입니다. 한도가 없으면 아무것도 덧붙이지 않습니다.</summary>
        public static string 셈꼬리(int? 한도) => 한도.HasValue ? " · 등록 한도 " + 한도 + "곳" : "";

        /// <summary>표에 들어가는 칸 내용. 보는 사람이 관리자면 한도 대신 무제한으로 씁니다.</summary>
        public static string 칸글(int? 가진수, int? 한도, bool 관리자인가)
        {
            // A missing count shows a dash even when a limit exists.
            if (!가진수.HasValue) return "—";
            // Admins always see "무제한", whatever limit is set; non-admins see it only when the
            // limit is null.
            string 꼬리 = !관리자인가 && 한도.HasValue ? 한도 + "곳" : "무제한";
            return 가진수 + " / " + 꼬리;
        }

        /// <summary>한도를 고를 때의 고를 값 글</summary>
        public static string 고를값글(int? 한도) => 한도.HasValue ? 한도 + "곳" : "무제한";

        /// <summary>
        /// 한도를 고를 때 보여 주는 고를 값들. null 은 무제한입니다.
        /// </summary>
        public static readonly int?[] 고를값 = { 5, 10, 15, 20, null };
    }
}
