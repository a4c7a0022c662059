/*
 * Holds the fixed Korean messages the connection window shows, grouped by situation, plus a few
 * small builders that insert a date, number, name or count. The number in 미등록머리 is formatted with
 * Fmt.RustdeskId. 적기 holds the 200-character note limit and 다듬기, which tidies note text before it
 * is sent by turning each run of whitespace or control characters into one space and dropping such
 * runs at either end. 다듬기 only reshapes the text; the length limit is checked elsewhere.
 */
using System.Text;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 접속 창이 보여 주는 글 전부.
    /// </summary>
    public static class 접속문구
    {
        /* ---------- 비밀번호를 넣는 곳 ---------- */

        public const string 넣는곳안내     = "RustDesk 창이 비밀번호를 물으면 이 값을 넣으세요.";

        /* ---------- 복사 ---------- */

        public const string 창을닫으면지워진다 = "복사한 값은 이 창을 닫으면 지워집니다.";

        public const string 복사했다    = "복사했습니다. RustDesk 창에 붙여넣으세요.";

        /// <summary>
        /// The two literals join at compile time, so the whole message stays a single const string.
        /// </summary>
        public const string 복사못했다  = "비밀번호를 복사하지 못했습니다. " +
                                      "다른 프로그램이 클립보드를 쓰고 있을 수 있습니다. 화면에 보이는 값을 직접 입력해 주세요.";

        /// <summary>
        /// Refers to the 「보기」 button by name, so the message has to change if that button's label
        /// changes.
        /// </summary>
        public const string 시간이지나감췄다 = "시간이 지나 감췄습니다. 다시 보시려면 「보기」를 눌러 주세요.";

        /* ---------- 무인 접속 ---------- */

        public const string 켜기확인        = "무인 접속을 켜면 고객이 자리에 없어도 이 PC 에 들어갈 수 있습니다. " +
                                      "켠 뒤 나오는 비밀번호를 고객 PC 의 RustDesk 에 직접 넣어 주셔야 합니다. 켤까요?";

        public const string 켠뒤한번만     = "이 비밀번호를 고객 PC 에 넣은 뒤 창을 닫아 주세요. " +
                                      "나중에 다시 보려면 「무인 접속 비밀번호 보기」를 누르세요.";

        /// <summary>
        /// 켰다고만 하고 비밀번호가 같이 안 온 경우 — 목록을 새로 보고 비밀번호를 받으면 된다.
        /// </summary>
        public const string 켰는데비밀번호가안왔다 = "무인 접속을 켰습니다. 다만 비밀번호가 함께 오지 않았습니다. " +
                                               "「무인 접속 비밀번호 보기」를 눌러 받아 주세요. 껐다 켜지 않으셔도 됩니다.";

        /// <summary>
        /// Warns that turning the feature off here does not remove the setting on the customer PC.
        /// </summary>
        public const string 끈뒤           = "끄셨습니다. 고객 PC 쪽에서도 무인 접속을 꺼 주세요 — " +
                                      "그 PC 에는 아직 설정이 남아 있습니다.";

        /* ---------- RustDesk 띄우기 ---------- */

        public const string 띄웠다     = "RustDesk 를 띄웠습니다. RustDesk 창에서 연결되는지 확인해 주세요.";

        public const string 원격이닫혔다_적은것저장 = "원격 화면이 닫혔습니다. 적으신 내용을 저장한 뒤 이 창을 닫아 주세요.";

        /* ---------- 설치 뒤 다시 연결 ---------- */

        public const string 설치중           = "고객 PC 에 설치하는 중입니다.\n" +
                                         "원격 창에 「잘못된 비밀번호」가 잠깐 떠도 그대로 두세요.\n" +
                                         "끝나면 저절로 다시 연결합니다.";

        public const string 다시연결중       = "설치가 끝났습니다. 다시 연결하는 중입니다…";

        public const string 다시연결함       = "다시 연결했습니다.";

        public const string 다시연결못함     = "저절로 다시 연결하지 못했습니다. 「접속」을 눌러 주세요.";

        /// <summary>
        /// Covers the case where the reconnect after install could not start because the dropped
        /// remote window is still open.
        /// </summary>
        public const string 끊긴창이안닫혀다시연결못함 = "끊긴 RustDesk 원격 창이 닫히지 않아 저절로 다시 연결하지 못했습니다. " +
                                                 "그 창을 닫고 「접속」을 눌러 주세요.";

        public const string 끊긴창을닫아주세요 = "설치가 끝났습니다. 끊긴 RustDesk 원격 창을 닫아 주세요 — " +
                                          "닫으시면 바로 다시 연결합니다.";

        public const string 설치끝소식없음   = "설치가 끝났다는 소식이 아직 없습니다. " +
                                         "원격이 끊겼으면 RustDesk 원격 창을 닫고 「접속」을 눌러 주세요.";

        /* ---------- RustDesk 파일 ---------- */

        public const string 긴이름파일이아니다 = "이 RustDesk 파일엔 우리 서버 주소가 없습니다 — 설정에서 긴 이름 파일을 골라 주세요.";

        /// <summary>
        /// Explains why a copy whose name ends in "(1)" cannot be used.
        /// </summary>
        public const string 이름이망가진사본이다 = "이름 끝에 (1) 이 붙은 파일은 쓸 수 없습니다 — " +
                                           "처음 받은 파일을 고르거나 안내 페이지에서 다시 받아 주세요.";

        public const string 본체가꺼져있다     = "RustDesk 가 꺼져 있어 접속이 막힐 수 있습니다.\n" +
                                         "켜 두고 다시 눌러 주세요.";

        /* ---------- 적어 두었다 ---------- */

        public const string 기록을이PC에적어둠 = "서버에 접속 기록을 남기지 못해 이 PC 에 적어 두었습니다. " +
                                         "서버에 다시 연결되면 저절로 올라갑니다.";

        public const string 위치를못찾음       = "RustDesk 를 찾지 못했습니다 — 설치한 뒤 다시 누르거나, " +
                                         "rustdesk.exe 자리를 직접 골라 주세요.";

        /// <summary>서버가 비밀번호를 주지 않았을 때.</summary>
        public const string 비밀번호가안왔다     = "서버가 무인 접속 비밀번호를 주지 않았습니다. " +
                                         "무인 접속을 껐다가 다시 켜 주세요.";

        /* ---------- 막힘 ---------- */

        public const string 번호가올바르지않다  = "고객 번호가 올바르지 않습니다. 고객 정보에서 번호를 확인해 주세요.";

        public const string 친번호가올바르지않다 = "고객 번호가 올바르지 않습니다. RustDesk 화면에 보이는 숫자를 그대로 넣어 주세요.";

        public const string 등록되지않은번호 = "거래처로 등록되지 않은 번호입니다.";

        public const string 기록은번호로남는다  = "접속 기록은 이 번호로 남습니다.";

        public const string 지난기록을못불러옴 = "지난 기록을 불러올 수 없습니다. 접속에는 지장이 없습니다.";

        public const string 처음접속하는거래처   = "처음 접속하는 거래처입니다.";

        public const string 최근에접속한것이없다 = "최근 기록 중에는 접속한 것이 없습니다.";

        /// <summary>
        /// 지난접속줄 shows this as the 내용 of an entry whose note is blank.
        /// </summary>
        public const string 적은것없음         = "(적어 둔 내용 없음)";

        /// <summary>
        /// 지난접속줄 shows this as the 직원 of an entry whose staff name is blank.
        /// </summary>
        public const string 누군지모름          = "(알 수 없음)";

        /* ---------- 놓친 소식 / 적어 두기 ---------- */

        public const string 기록이올라간뒤에적을수있다 = "기록이 서버에 올라간 뒤에 적을 수 있습니다.";
        public const string 적어두었다                 = "적어 두었습니다.";
        public const string 적은것을지웠다             = "적어 둔 내용을 지웠습니다.";
        public const string 적을내용을먼저             = "적을 내용을 먼저 써 주세요.";
        public const string 접속하는중이다             = "접속하는 중입니다. 잠시 뒤에 다시 저장해 주세요.";
        /// <summary>
        /// The number in this message and in 너무길다 is written out, so it must be edited by hand to
        /// stay equal to 적기.한도.
        /// </summary>
        public const string 너무깁니다                 = "너무 깁니다. 200자 안으로 줄여 주세요.";

        /* ---------- 거래처로 저장 ---------- */

        public const string 거래처로저장할까요   = "이 번호를 거래처로 저장해 둘까요?";
        public const string 다음에바로찾을수있다 = "다음에 바로 찾을 수 있습니다";
        /// <summary>
        /// States that only later connections are recorded under the saved customer, not the
        /// current one.
        /// </summary>
        public const string 거래처로저장했다     = "거래처로 저장했습니다. 이번 접속 기록은 「미등록」으로 남고, " +
                                           "다음 접속부터 이 거래처로 남습니다.";

        /* ---------- PC 상태 ---------- */

        public static string 지운PC(string 날짜) =>
            "이 PC 는 " + 날짜 + " 에 원격 프로그램을 지웠습니다 — 고객이 다시 실행해야 붙습니다";

        /* ---------- 누구 설치로 접속했는지 — 제목줄의 꼬리표 ---------- */

        public static string 미등록머리(string 번호) => "미등록 · " + Fmt.RustdeskId(번호);

        /* ---------- 적어 두기 ---------- */

        public static string 너무길다(int 글자수) =>
            "너무 깁니다. 200자 안으로 줄여 주세요. 지금 " + 글자수.ToString() + "자입니다.";

        /* ---------- 무인 접속 끄기 ---------- */

        /// <summary>확인창 본문.</summary>
        public static string 끄기확인(string 이름) =>
            이름 + " 의 무인 접속을 끕니다.\n" +
            "· 끄면 고객이 자리에 계셔야 접속할 수 있습니다.\n" +
            "· 지금 비밀번호는 서버에서 지워집니다. " +
            "다시 켜면 새 비밀번호를 고객 PC 에 또 넣어 주셔야 합니다.\n" +
            "끌까요?";
    }

    /// <summary>
    /// 「적어 두기」에 넣는 글의 규칙.
    /// </summary>
    public static class 적기
    {
        /// <summary>적을 수 있는 글자 수.</summary>
        public const int 한도 = 200;

        /// <summary>
        /// 보내기 앞에 글을 고른다 — 줄바꿈·탭·제어 문자가 이어진 자리는 빈칸 하나로 줄이고,
        /// 앞뒤의 빈칸은 떼어 낸다.
        /// </summary>
        public static string 다듬기(string 글)
        {
            // Null and empty input both give "", so callers never get null back.
            if (string.IsNullOrEmpty(글))
            {
                return "";
            }

            // The output is never longer than the input, so its length is a safe starting
            // capacity.
            var 다듬은것 = new StringBuilder(글.Length);
            bool 빈칸이있었나 = false;

            foreach (char 글자 in 글)
            {
                // Control characters count as spacing too, so stray tabs or line breaks cannot
                // survive inside a note.
                if (char.IsWhiteSpace(글자) || char.IsControl(글자))
                {
                    빈칸이있었나 = true;
                    continue;
                }

                // A space is added only once some text has been written, so leading whitespace
                // disappears; trailing whitespace only sets the flag and never adds a space.
                // Example: "  a\n\tb  " gives "a b".
                if (빈칸이있었나 && 다듬은것.Length > 0)
                {
                    다듬은것.Append(' ');
                }

                빈칸이있었나 = false;
                다듬은것.Append(글자);
            }

            return 다듬은것.ToString();
        }
    }
}
