/*
 * Provides the one dialog for both adding a customer (no existing customer passed) and editing
 * one, then reports back through DialogResult, 목록다시읽기필요 and NeedLogin. The constructor picks the
 * mode, fills the fields, and for admins shows an owner combo holding a placeholder line. 창이뜨면
 * then starts 담당목록읽기, which swaps in the real lines built by 담당고르기. 저장누름 checks the input with
 * CustomerInputCheck and calls AddCustomerAsync or EditCustomerAsync. Every await re-checks _닫혔다,
 * which OnClosed sets, so a reply that arrives after the window closed never touches controls or
 * DialogResult.
 */
using System;
using System.Windows;
using SupportConsole.Core;
using System.Windows.Controls;

namespace SupportConsole.Ui
{
    /// <summary>고객을 만들고(고객 == null) 고치는(Customer 전달) 공용 창.</summary>
    public partial class CustomerEditWindow : Window
    {
        /// <summary>
        /// Declared nullable and tested by 관리자인가 and 떼기누름, while 담당목록읽기 and 저장누름 dereference it
        /// with the null-forgiving operator.
        /// </summary>
        private readonly Session? _세션;

        /// <summary>고치는 고객 — 만들 때는 null.</summary>
        private readonly SupportConsole.Core.Customer? _고치는고객;
        /// <summary>
        /// Set once per mode ("추가" or "저장") so that 잠그기(false) can put back the label it replaced
        /// with "저장하는 중…".
        /// </summary>
        private readonly string _저장단추글;
        /// <summary>
        /// Set only in OnClosed; each async handler checks it straight after its await.
        /// </summary>
        private bool _닫혔다;
        /// <summary>
        /// The owner the customer starts with, where null means no owner; 저장누름 sends an owner only
        /// when the picked line's Id differs from this value.
        /// </summary>
        private int? _처음담당;
        /// <summary>
        /// Becomes true only after a real staff list is shown; until then the selected line is the
        /// placeholder with a null Id, which 보낼까 would otherwise treat as a change to "no owner".
        /// </summary>
        private bool _담당을읽었나;

        /// <summary>서버의 고객 목록이 바뀌었을 수 있어 다시 읽어야 하는가.</summary>
        public bool 목록다시읽기필요 { get; private set; }

        /// <summary>다시 로그인해야 할 때 true.</summary>
        public bool NeedLogin { get; private set; }

        /// <summary>담당을 고를 수 있는 관리자인가.</summary>
        private bool 관리자인가 => _세션 != null && _세션.Me != null && _세션.Me.IsAdmin;

        /// <summary>고객 하나를 더하거나 고친다.</summary>
        public CustomerEditWindow(Session 세션, SupportConsole.Core.Customer? existing) : this(세션, existing, null)
        {
        }

        /// <summary>새 고객이면 presetRustdeskId 를 번호 칸에 미리 채운다.</summary>
        public CustomerEditWindow(Session 세션, SupportConsole.Core.Customer? existing, string? presetRustdeskId)
        {
            // Must run before the named controls below are used.
            InitializeComponent();

            _세션 = 세션;
            _고치는고객 = existing;

            if (_고치는고객 == null)
            {
                Title = AppInfo.WindowTitle("고객 추가");
                제목.Text = "고객 추가";
                _저장단추글 = "추가";

                // Returns "" unless the digit count falls within RustdeskIdCheck.최소자리 to 최대자리, so
                // an unsuitable preset just leaves the field empty and shows the general hint.
                var 미리글 = 거래처로저장.미리채울글(presetRustdeskId);
                if (미리글.Length > 0)
                {
                    번호칸.Text          = 미리글;
                    안내문구.Text        = "방금 접속한 번호를 채워 두었습니다. 이름만 넣으시면 됩니다.";
                }
                else
                {
                    안내문구.Text = "새 고객을 목록에 넣습니다. 번호는 고객 PC 의 RustDesk 화면에 보이는 숫자입니다.";
                }
            }
            else
            {
                Title = AppInfo.WindowTitle("고객 수정");
                제목.Text = "고객 수정";
                안내문구.Text = "고객 내용을 고칩니다.";
                _저장단추글 = "저장";

                // Null name or memo becomes an empty field; the stored ID is shown in the same
                // format that saving would produce.
                이름칸.Text = _고치는고객.Name ?? "";
                번호칸.Text = Fmt.RustdeskId(_고치는고객.RustdeskId);
                메모칸.Text = _고치는고객.Memo ?? "";

                // The wiped section and its 떼기 button appear only when WipedAt is non-empty.
                if (!string.IsNullOrEmpty(_고치는고객.WipedAt))
                {
                    지움글.Text = "프로그램 지움 · " + Fmt.KstDateTime(_고치는고객.WipedAt);
                    지움구역.Visibility = Visibility.Visible;
                }

                // 무인 접속이 켜져 있는 동안은 번호를 바꾸지 못한다.
                if (_고치는고객.Unattended)
                {
                    // Disabling the field also makes 번호미리보기갱신 hide the preview and 커서두기 skip it;
                    // saving still sends the digits of the text already shown.
                    번호칸.IsEnabled = false;
                    번호잠김안내.Text = "무인 접속이 켜져 있어 번호를 바꿀 수 없습니다. 접속 창에서 무인 접속을 끈 뒤 고쳐 주세요.";
                    번호잠김안내.Visibility = Visibility.Visible;
                }
            }

            저장단추.Content = _저장단추글;
            // Runs once here for the text set above, because TextChanged handling alone might not
            // cover the initial value.
            번호미리보기갱신();

            // 고칠 때는 지금 담당, 만들 때는 나 자신이 처음 담당이다.
            _처음담당 = _고치는고객 != null ? _고치는고객.OwnerStaffId : 세션?.Me?.Id;
            // The placeholder line keeps the combo non-empty until 담당목록읽기 replaces it.
            if (관리자인가)
            {
                담당구역.Visibility = Visibility.Visible;
                담당칸.ItemsSource = new[] { new 담당고르기.항목(null, "직원 목록을 불러오는 중…") };
                담당칸.SelectedIndex = 0;
            }

            창자리.화면안에두기(this);
        }

        /// <summary>「프로그램 지움」 꼬리표를 뗀다.</summary>
        private async void 떼기누름(object sender, RoutedEventArgs e)
        {
            if (_고치는고객 == null || _세션 == null)
            {
                return;
            }

            // 목록다시읽기필요 is set before the call because the server may have applied the change even
            // if no usable reply comes back.
            떼기단추.IsEnabled = false;
            떼기단추.Content = "떼는 중…";
            지움결과.Visibility = Visibility.Collapsed;
            목록다시읽기필요 = true;

            var 결과 = await _세션.Api.ClearWipedAsync(_고치는고객.Id);
            if (_닫혔다)
            {
                return;
            }

            // On a login failure the message is shown and the dialog closes with false, so the
            // caller can read NeedLogin.
            if (결과.NeedLogin)
            {
                NeedLogin = true;
                Say.Tell(this, 결과.Message);
                DialogResult = false;
                return;
            }

            if (결과.Ok)
            {
                지움글.Text = "꼬리표를 뗐습니다.";
                떼기단추.Visibility = Visibility.Collapsed;
                return;
            }

            // On any other failure the server message is shown and the button is restored so the
            // action can be retried.
            지움결과.Text = 결과.Message;
            지움결과.Visibility = Visibility.Visible;
            떼기단추.Content = "떼기";
            떼기단추.IsEnabled = true;
        }

        private void 창이뜨면(object sender, RoutedEventArgs e)
        {
            커서두기(이름칸);

            // 직원 목록은 관리자일 때만 읽는다.
            if (관리자인가)
            {
                // Fire-and-forget, since it is async void; its own catch keeps failures from
                // escaping.
                담당목록읽기();
            }
        }

        /// <summary>
        /// 담당 고르는 칸을 채운다. 못 불러왔어도 창은 닫지 않고, 담당은 그대로 둔다.
        /// </summary>
        private async void 담당목록읽기()
        {
            try
            {
                // 관리자인가 already confirmed a non-null session before this call was made.
                var 결과 = await _세션!.Api.GetStaffAsync();
                if (_닫혔다)
                {
                    return;
                }

                // On failure the placeholder stays and _담당을읽었나 stays false, so saving leaves the
                // owner unchanged.
                if (!결과.Ok)
                {
                    담당안내.Text = "직원 목록을 불러오지 못해 담당은 그대로 둡니다. 담당을 바꾸려면 창을 닫았다가 다시 열어 주세요.";
                    return;
                }

                // The name labels the current owner's "(중지됨)" line if that owner is not among the
                // active staff; for a new customer the signed-in user is the starting owner.
                var 목록 = 담당고르기.항목들(결과.Value, _처음담당, _고치는고객 != null ? _고치는고객.OwnerName : _세션.Me!.Name);
                담당칸.ItemsSource   = 목록;
                담당칸.SelectedIndex = 담당고르기.처음자리(목록, _처음담당);
                담당칸.IsEnabled     = true;
                _담당을읽었나       = true;
            }
            catch (Exception 예외)
            {
                // Only logged; the window keeps the placeholder and saves without an owner change.
                Log.남기기("담당 직원 목록을 못 받았다", 예외.ToString());
            }
        }

        /// <summary>닫힌 뒤에 돌아온 응답은 화면에 쓰지 않는다.</summary>
        protected override void OnClosed(EventArgs e)
        {
            _닫혔다 = true;
            base.OnClosed(e);
        }

        private void 번호칸글자바뀜(object sender, TextChangedEventArgs e)
        {
            번호미리보기갱신();
        }

        private void 번호미리보기갱신()
        {
            if (!번호칸.IsEnabled)
            {
                번호미리보기.Text = "";
                번호미리보기.Visibility = Visibility.Collapsed;
                return;
            }

            // The preview shows the digits, formatted, as they will be saved; a field with no
            // digits clears the text but leaves Visibility as it is.
            var 숫자만 = Fmt.Digits(번호칸.Text);
            번호미리보기.Text = 숫자만.Length == 0 ? "" : Fmt.RustdeskId(숫자만) + " 로 저장됩니다";
        }

        /// <summary>
        /// 칸을 떠나면 적은 숫자를 저장될 모양으로 다듬어 둔다.
        /// </summary>
        private void 번호칸떠남(object sender, RoutedEventArgs e)
        {
            var 숫자만 = Fmt.Digits(번호칸.Text);
            if (숫자만.Length == 0)
            {
                return;
            }

            var 다듬은것 = Fmt.RustdeskId(숫자만);
            // Comparing first avoids a needless assignment and the TextChanged round that would
            // follow.
            if (번호칸.Text != 다듬은것)
            {
                번호칸.Text = 다듬은것;
            }
        }

        private void 이름칸떠남(object sender, RoutedEventArgs e)
        {
            공백정리(이름칸);
        }

        private void 메모칸떠남(object sender, RoutedEventArgs e)
        {
            공백정리(메모칸);
        }

        /// <summary>칸 글의 앞뒤 빈칸을 뗀다.</summary>
        private static void 공백정리(TextBox 칸)
        {
            var 다듬은것 = (칸.Text ?? "").Trim();
            if (칸.Text != 다듬은것)
            {
                칸.Text = 다듬은것;
            }
        }

        private async void 저장누름(object sender, RoutedEventArgs e)
        {
            // On failure, focus moves to the offending field; if that is the locked number field,
            // 커서두기 leaves focus where it was.
            var 검사 = CustomerInputCheck.Apply(이름칸.Text, 번호칸.Text, 메모칸.Text);
            if (!검사.Ok)
            {
                알리기(검사.Message);
                커서두기(검사.Bad == CustomerInputCheck.Field.Name ? 이름칸
                    : 검사.Bad == CustomerInputCheck.Field.RustdeskId ? 번호칸
                    : 메모칸);
                return;
            }
            문구숨기기();
            잠그기(true);

            try
            {

                // CustomerOwnerInput can be assigned here, so it is a CustomerInput type; only
                // that type carries OwnerStaffId, so an owner is sent only when a different one
                // was picked.
                CustomerInput 보낼것;

                // 관리자가 담당을 처음과 다르게 골랐을 때만 담당을 함께 보낸다.
                if (!관리자인가 || !_담당을읽었나 || 담당칸.SelectedItem is not 담당고르기.항목 고른것
                    || !담당고르기.보낼까(고른것.Id, _처음담당))
                {
                    보낼것 = new CustomerInput();
                }
                else
                {
                    보낼것 = new CustomerOwnerInput { OwnerStaffId = 고른것.Id };
                }

                보낼것.Name        = (이름칸.Text ?? "").Trim();
                // Only the digits are sent, so separators typed or added by formatting never reach
                // the server.
                보낼것.RustdeskId  = Fmt.Digits(번호칸.Text);
                보낼것.Memo        = (메모칸.Text ?? "").Trim();

                목록다시읽기필요 = true;

                // The mode is chosen by whether an existing customer was passed.
                var 결과 = _고치는고객 == null
                    ? await _세션!.Api.AddCustomerAsync(보낼것)
                    : await _세션!.Api.EditCustomerAsync(_고치는고객.Id, 보낼것);

                if (_닫혔다)
                {
                    return;
                }

                if (!결과.Ok)
                {
                    if (결과.NeedLogin)
                    {
                        NeedLogin    = true;
                        Say.Tell(this, 결과.Message);
                        DialogResult = false;
                        return;
                    }

                    알리기(결과.Message);
                    return;
                }

                // Setting DialogResult closes the dialog; on error the window stays open with the
                // message shown.
                DialogResult = true;
            }
            finally
            {
                // Runs on every exit path, including exceptions and early returns, so the buttons
                // never stay locked.
                잠그기(false);
            }
        }

        // ---------------- 잠금

        private void 잠그기(bool 잠글까)
        {
            // Cancel is locked as well, so the dialog cannot be dismissed while a save is pending.
            저장단추.IsEnabled   = !잠글까;
            저장단추.Content     = 잠글까 ? "저장하는 중…" : _저장단추글;
            취소단추.IsEnabled   = !잠글까;
        }

        /// <summary>칸에 커서를 두고 글 끝으로 옮긴다 — 잠긴 칸은 건너뛴다.</summary>
        private static void 커서두기(TextBox 칸)
        {
            if (!칸.IsEnabled)
            {
                return;
            }

            칸.Focus();
            // Placing the caret after the last character means typing continues the existing text.
            칸.CaretIndex = (칸.Text ?? "").Length;
        }

        // ---------------- 알림 글

        private void 알리기(string 글)
        {
            문구.Text = 글;
            문구.Visibility = Visibility.Visible;
        }

        private void 문구숨기기()
        {
            문구.Text = "";
            문구.Visibility = Visibility.Collapsed;
        }
    }
}
