namespace SupportConsole.Ui
{
    public class 고객줄
    {
        public SupportConsole.Core.Customer 원본 { get; private set; }
        public string 이름 { get; private set; }
        public string 번호 { get; private set; }
        public string 메모 { get; private set; }
        public bool 무인접속 { get; private set; }
        public string 표시글 { get; private set; }
        /// <summary>고객 PC 에서 지웠나 — 표시글과 별개의 상태입니다(무인접속 값에는 손대지 않음).</summary>
        public bool 지웠나 { get; private set; }
        /// <summary>지웠을 때만 붙는 설명. 지우지 않았으면 null 입니다.</summary>
        public string 표시설명 { get; private set; }
        /// <summary>
        /// 이름 칸에 올릴 전체 글. 이름이 비었으면 null 입니다.
        /// </summary>
        public string 이름전체 { get; private set; }
        public string 메모전체 { get; private set; }
        public string 마지막접속 { get; private set; }
        /// <summary>이 줄을 고칠 수 있나</summary>
        public bool 고칠수있나 { get; private set; }
        /// <summary>담당자 이름. 없으면 "담당 없음" 입니다.</summary>
        public string 담당 { get; private set; }
        public bool 담당없음 { get; private set; }

        public 고객줄(SupportConsole.Core.Customer 고객, bool 고칠수있나)
        {
            // An empty Customer stands in for null, so every field below falls back to its own
            // empty default.
            if (고객 == null) 고객 = new SupportConsole.Core.Customer();   // JSON 이 null 을 넣어도 멈추지 않게
            원본 = 고객;
            이름 = 고객.Name ?? "";
            번호 = Fmt.RustdeskId(고객.RustdeskId);
            메모 = 고객.Memo ?? "";
            무인접속 = 고객.Unattended;
            지웠나 = !string.IsNullOrEmpty(고객.WipedAt);
            // Wiped wins over the unattended flag for display, while 무인접속 keeps the raw value.
            표시글 = 지웠나 ? "지움" : 고객.Unattended ? "켜짐" : "꺼짐";
            표시설명 = 지웠나
                ? Fmt.KstDateTime(고객.WipedAt) + " 이 PC 에서 원격 프로그램을 깨끗이 지웠습니다. 고객이 시작 프로그램을 다시 실행하면 사라집니다."
                : null;
            // Null rather than empty lets bindings treat a blank name as absent.
            이름전체 = 이름.Length == 0 ? null : 이름;
            메모전체 = 메모.Length == 0 ? null : 메모;
            var 마지막 = Fmt.KstDate(고객.LastAccessAt);
            // An empty or missing access date shows a dash instead of a blank cell.
            마지막접속 = 마지막.Length == 0 ? "—" : 마지막;
            this.고칠수있나 = 고칠수있나;
            // Whitespace-only owner names also count as having no owner.
            담당없음 = string.IsNullOrWhiteSpace(고객.OwnerName);
            담당 = 담당없음 ? "담당 없음" : 고객.OwnerName;
        }
    }
}
