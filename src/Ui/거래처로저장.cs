namespace SupportConsole.Ui
{
    /// <summary>
    /// 「이 번호를 거래처로 저장해 둘까요?」가 쓰는 판단 두 개.
    /// </summary>
    public static class 거래처로저장
    {
        /// <summary>
        /// 이 번호를 고객 만들기 창의 번호 칸에 미리 채워도 될 만한가 —
        /// 숫자만 세어 6 자리에서 16 자리 사이여야 한다.
        /// </summary>
        public static bool 권할수있나(string 번호)
        {
            string 숫자만 = Fmt.Digits(번호);

            // The range is inclusive: 6 and 16 digits pass, 5 and 17 fail. Separators do not
            // count, since only digits are measured.
            return 숫자만.Length >= RustdeskIdCheck.최소자리 && 숫자만.Length <= RustdeskIdCheck.최대자리;
        }

        /// <summary>
        /// 미리 채울 칸의 글. 권하지 않는 번호는 그대로 비운다.
        /// </summary>
        public static string 미리채울글(string 번호)
        {
            // A number outside the range leaves the field empty rather than filling it with a
            // partial id.
            if (!권할수있나(번호))
            {
                return "";
            }

            return Fmt.RustdeskId(번호);
        }
    }

    /// <summary>
    /// RustDesk 프로그램 파일을 고르는 창.
    /// </summary>
    public static class RustDesk고르기
    {
        /// <summary>
        /// 정해 두면 파일창(OpenFileDialog) 대신 이것으로 고른다.
        /// 고르지 않았으면 null 을 돌려준다.
        /// </summary>
        public static System.Func<System.Windows.Window, string?>? 고르는법 { get; set; }

        /// <summary>고른 파일의 경로 — 취소하면 null.</summary>
        public static string? 고르기(System.Windows.Window 주인)
        {
            // The delegate is read once into a local, so a change to 고르는법 during the call cannot
            // switch between the two paths.
            var 법 = 고르는법;
            if (법 != null)
            {
                return 법(주인);
            }

            var 창 = new Microsoft.Win32.OpenFileDialog
            {
                Title = "안내 페이지에서 받은 긴 이름 파일을 골라 주세요",

                Filter = "RustDesk 프로그램 (긴 이름 파일)|*-host=*,key=*.exe;*.exe",

                InitialDirectory = SupportConsole.Core.RustDesk.PickerStartFolder(),

                CheckFileExists = true,
            };

            // ShowDialog returns bool?, and only an explicit true counts as a pick; false or null
            // both mean cancelled.
            return 창.ShowDialog(주인) == true ? 창.FileName : null;
        }
    }
}
