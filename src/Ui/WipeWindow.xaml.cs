using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 「이 PC 정리」 창.
    ///
    /// 지울 것을 눈에 보이게 보여 주고, 체크하면 RustDesk 흔적까지 지운다.
    ///
    /// 지우기 전에 못 올린 접속 기록을 올리고, 고른 PC 를 서버 목록에서 뺀 뒤
    /// 로그아웃한다. 그다음 켜진 RustDesk 를 끄고 지운다.
    /// </summary>
    public partial class WipeWindow : Window
    {
        private readonly Session       _세션;
        private readonly string        _자료폴더;
        private readonly string        _앱데이터;
        private readonly string        _로컬앱데이터;
        private bool _도는중;
        private bool _닫혔다;

        // 지우기를 시작했으면 창을 닫을 때 앱을 끝낸다
        private bool _지우기끝났다;
        private bool _끄고지우는중;      // 끄고 지우는 동안은 창을 닫지 못하게
        private const int 준비기다림밀리초 = 25000;

        private int _끌것확인차례;        // 나중 확인이 먼저 끝난 앞 확인을 이기지 못하게
        private bool _끌것있음;           // 켜져 있는 RustDesk 를 끄고 지울지

        public WipeWindow(Session 세션, string 자료폴더, string 앱데이터, string 로컬앱데이터)
        {
            InitializeComponent();
            Title = AppInfo.WindowTitle("이 PC 정리");

            _세션          = 세션;
            _자료폴더      = 자료폴더;
            _앱데이터      = 앱데이터;
            _로컬앱데이터  = 로컬앱데이터;

            // 프로그램 파일 자신은 프로그램이 끝나야 사라질 수 있다
            string 나 = AppInfo.ExePath;
            프로그램파일글.Text =
                "프로그램 파일 자신  " + (string.IsNullOrEmpty(나) ? "(위치를 알 수 없습니다)" : 나);
        }

        // ---------------------------------------------------------------
        //  창
        // ---------------------------------------------------------------

        private void 창이뜨면(object sender, RoutedEventArgs e)
        {
            창자리.화면안에두기(this);
            목록다시그리기();
            내PC읽기();
            취소단추.Focus();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_끄고지우는중)                 // 지우는 동안은 창을 닫지 않는다
            {
                e.Cancel = true;
                진행알리기("지우는 동안은 창을 닫을 수 없습니다. 끝나면 결과가 뜹니다.");
            }
        }

        private void 창이닫히면(object sender, EventArgs e)
        {
            _닫혔다 = true;
            Mouse.OverrideCursor = null;   // 대기 커서가 이 창을 닫은 뒤에도 남지 않게
            if (_지우기끝났다)
                끝내는법.Invoke();      // 지우기 버튼을 한 번도 안 누르고 창을 닫으면 끝내지 않는다
        }

        private void 흔적체크바뀜(object sender, RoutedEventArgs e)
        {
            if (_도는중) return;           // 지우는 동안 목록이 바뀌지 않게
            목록다시그리기();
        }

        /// <summary>
        /// 후보 중 지금 폴더에 있는 것만 줄로 그린다(지울 것 목록의 주인은 Core.Wipe).
        /// </summary>
        private void 목록다시그리기()
        {
            bool 흔적포함 = RustDesk흔적체크.IsChecked == true;

            _원본목록 = Wipe.목록만들기(_자료폴더, 흔적포함, _앱데이터, _로컬앱데이터);

            var 줄들 = new List<지울것줄>();
            foreach (지울것 g in _원본목록)
                줄들.Add(new 지울것줄(g));
            지울것목록.ItemsSource = 줄들;

            지울것없음문구.Visibility = _원본목록.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            지우기단추상태갱신();
            끌것확인하기();               // 켜진 RustDesk 가 있는지 미리 본다
        }

        /// <summary>
        /// "켜져 있는 RustDesk 를 끄고 지웁니다" 문구를 켜진 것이 있을 때만 보여 준다.
        /// 조회는 백그라운드로 하고, 창이 닫혔거나 뒤의 확인이 이미 나왔으면 아무것도 하지 않는다.
        /// </summary>
        private async void 끌것확인하기()
        {
            if (끌것문구 == null || string.IsNullOrEmpty(_자료폴더)) return;

            int 차례 = ++_끌것확인차례;
            var 후보 = Wipe.후보만들기(_자료폴더, RustDesk흔적체크.IsChecked == true, _원본목록);
            string 자료 = _자료폴더, 앱 = _앱데이터, 로컬 = _로컬앱데이터;

            List<도는것> 켜진것들;
            try { 켜진것들 = await Task.Run(() => 켜진것끄기.찾기(후보, 자료, 앱, 로컬)); }
            catch (Exception) { return; }
            if (_닫혔다 || 차례 != _끌것확인차례) return;                 // 창을 닫았거나 뒤의 확인이 이겼다

            _끌것있음 = 켜진것들.Count > 0;
            // 없으면 숨긴다
            끌것문구.Visibility = _끌것있음 ? Visibility.Visible : Visibility.Hidden;
        }

        private void 지우기단추상태갱신()
        {
            if (지우기단추 == null) return;          // XAML 이 아직 이어 주기 전에는 없다
            if (_도는중) return;                     // 지우기가 잠군 것을 여기가 다시 켜지 않게
            지우기단추.IsEnabled = (_원본목록.Count > 0 || _내PC줄들.Count > 0);
        }

        private List<SupportConsole.Core.지울것> _원본목록 = new List<SupportConsole.Core.지울것>();

        // ---------------------------------------------------------------
        //  내 PC
        // ---------------------------------------------------------------

        private List<내PC줄> _내PC줄들 = new List<내PC줄>();

        /// <summary>
        /// 이 직원의 등록된 PC 를 읽는다. 없으면 그 구역을 숨긴다.
        /// </summary>
        private async void 내PC읽기()
        {
            if (_세션 == null || _세션.Api == null) return;

            ApiResult<List<StaffPc>> 결과 = await _세션.Api.GetMyPcsAsync();
            if (_닫혔다) return;

            if (!결과.Ok || 결과.Value == null || 결과.Value.Count == 0)
            {
                내PC구역.Visibility = Visibility.Collapsed;
                지우기단추상태갱신();
                return;
            }

            var 줄들 = new List<내PC줄>();
            foreach (StaffPc pc in 결과.Value)
                줄들.Add(new 내PC줄(pc));

            _내PC줄들 = 줄들;
            내PC목록.ItemsSource = 줄들;
            내PC구역.Visibility = Visibility.Visible;
            지우기단추상태갱신();
        }

        // ---------------------------------------------------------------
        //  지우기
        // ---------------------------------------------------------------

        private async void 지우기누름(object sender, RoutedEventArgs e)
        {
            if (_도는중) return;
            if (_세션 == null || _세션.Api == null || _세션.Cache == null) return;     // 창이 _세션 없이 열린 자리
            _도는중 = true;
            잠그기(true);
            문구숨기기();

            // 1) 서버에 아직 못 올린 접속 기록이 있으면, 지우기 전에 올린다.
            //    지우고 나면 그 기록은 영영 서버로 못 간다.
            string 정리전막힘 = await 못올린기록올리기();
            if (_닫혔다) return;
            if (정리전막힘 != null)
            {
                알리기그리고풀기(정리전막힘);
                return;
            }

            // 2) 고른 PC 를 서버 목록에서도 뺀다 — 지운 뒤에는 서버와 맞지 않는다.
            string PC빼기막힘 = await 고른PC빼기();
            if (_닫혔다) return;
            if (PC빼기막힘 != null)
            {
                알리기그리고풀기(PC빼기막힘);
                return;
            }

            // 3) 로그아웃한다 — 지우기 *전에*, 이 PC 에 남겨 두고 가는 일이 없게.
            진행알리기("로그아웃하는 중…");
            try { await _세션.Api.LogoutAsync(); }
            catch (Exception) { /* 실패해도 지운다 */ }
            if (_닫혔다) return;           // 로그아웃 중 창을 닫았으면 더 가지 않는다
            _세션.Api.Token = null;

            // 지우기 전에, 켜진 것을 끄는지 글귀로 알린다.
            string 지우는글 = _끌것있음 ? "켜져 있는 RustDesk 를 끄고 지우는 중…" : "이 PC 의 자료를 지우는 중…";
            진행알리기(지우는글);

            // 끄기와 지우기는 백그라운드로 보내고, 결과창은 기다렸다가 띄운다.
            bool 흔적포함 = RustDesk흔적체크.IsChecked == true;
            var 후보 = Wipe.후보만들기(_자료폴더, 흔적포함, _원본목록);
            string 자료 = _자료폴더, 앱 = _앱데이터, 로컬 = _로컬앱데이터;
            _지우기끝났다 = true;            // 이제 창을 닫으면 앱을 끝낸다
            _끄고지우는중 = true;            // 지우는 동안은 창을 닫지 못하게
            Tuple<끈결과, 지운결과> 결과묶음;
            try
            {
                if (await 로그인준비멈추기())
                    진행알리기(지우는글);   // 비웠던 글을 돌려놓는 곳
                결과묶음 = await Task.Run(() =>
                {
                    끈결과 끈;
                    try { 끈 = 끄는법(후보, 자료, 앱, 로컬); }
                    catch (Exception 오류)
                    {
                        try { Log.남기기("", 오류); } catch (Exception) { }
                        끈 = new 끈결과();
                    }
                    지운결과 정리 = Wipe.지우기(후보, 자료, 앱, 로컬);
                    return Tuple.Create(끈, 정리);
                });
            }
            finally { _끄고지우는중 = false; }
            if (_닫혔다) return;
            결과보여주기(결과묶음.Item2, 결과묶음.Item1);
        }

        /// <summary>
        /// 로그인 준비 태스크를 멈추고, 아직 돌고 있어 기다렸으면 true 를 돌려준다.
        /// 정한 시간 안에 멈추지 않으면 기록만 남기고 이어간다.
        /// </summary>
        private async Task<bool> 로그인준비멈추기()
        {
            if (_세션 == null) return false;
            try { _세션.준비멈춤.Cancel(); } catch (Exception) { }         // 개체가 닫혔어도 끄기·지우기는 멈추지 않는다
            Task 준비 = _세션.준비;
            if (준비 == null || 준비.IsCompleted) return false;            // 이미 끝난 준비 태스크를 기다리지 않는다

            진행알리기("로그인 준비를 멈추는 중…");
            if (await Task.WhenAny(준비, Task.Delay(준비기다림밀리초)) != 준비)   // 창을 멈추지 않는다 — 기록하고 이어간다
                Log.남기기("깨끗이 지우기 - 로그인 준비가 " + 준비기다림밀리초 / 1000 + "초 안에 안 멈췄다", "그대로 끄고 지운다");
            return true;
        }

        /// <summary>
        /// 못 올린 접속 기록을 서버로 보낸다. `null` 이면 진행,
        /// 글이면 거기서 멈춘다(조용한 멈춤은 없다).
        /// </summary>
        private async Task<string> 못올린기록올리기()
        {
            for (int 시도 = 0; 시도 < 500; 시도++)          // 끝없이 돌지 않게
            {
                if (_닫혔다) return null;

                int? 남은것 = _세션.Cache.밀린개수읽기();
                if (남은것 == null)
                    return "이 PC 에 남은 접속 기록을 확인하지 못했습니다. 다른 프로그램이 그 파일을 쓰고 있을 수 있습니다. " +
                           "잠시 뒤 다시 해 주세요. 지금 지우면 아직 못 올린 기록이 사라질 수 있습니다.";
                if (남은것.Value == 0)
                    return 남의기록확인();

                진행알리기("아직 못 올린 접속 기록을 올리는 중… (" + 남은것.Value + "건 남음)");
                int 보낸수;
                try { 보낸수 = await PendingFlush.SendAsync(
                        _세션.Cache, _세션.Api.RecordAccessAsync,
                        _세션.Api.RecordAccessByNumberAsync); }
                catch (Exception) { 보낸수 = 0; }

                if (보낸수 == 0)
                    return "접속 기록 " + 남은것.Value + "건을 아직 서버에 올리지 못했습니다. " +
                           "인터넷 연결을 확인하고 다시 해 주세요. 여러 번 해도 안 되면 관리 담당자에게 알려 주세요. " +
                           "지금 지우면 그 기록이 사라집니다.";
            }
            return "접속 기록을 다 올리지 못했습니다. 인터넷 연결을 확인하고 다시 해 주세요. " +
                   "여러 번 해도 안 되면 관리 담당자에게 알려 주세요.";
        }

        /// <summary>
        /// 다른 직원의 밀린 기록이 남아 있으면 알리고, 없으면 null 을 돌려준다.
        /// </summary>
        private string 남의기록확인()
        {
            int? 남은것 = _세션.Cache.남의밀린개수읽기();
            if (남은것 == null)
                return "이 PC 에 남은 접속 기록을 확인하지 못했습니다. 다른 프로그램이 그 파일을 쓰고 있을 수 있습니다. " +
                       "잠시 뒤 다시 해 주세요. 지금 지우면 아직 못 올린 기록이 사라질 수 있습니다.";
            if (남은것.Value == 0) return null;

            return "다른 직원이 이 PC 에서 접속한 기록 " + 남은것.Value + "건이 아직 서버에 올라가지 않았습니다. " +
                   "그 직원이 이 PC 에서 한 번 로그인하면 저절로 올라갑니다. 그 뒤에 다시 해 주세요. " +
                   "지금 지우면 그 기록이 사라집니다.";
        }

        /// <summary>
        /// 체크한 PC 를 서버의 직원 PC 목록에서 뺀다. `null` 이면 진행, 글이면 거기서 멈춘다.
        /// </summary>
        private async Task<string> 고른PC빼기()
        {
            bool 뭔가바뀌었나 = false;
            try
            {
                foreach (내PC줄 pc in _내PC줄들)
                {
                    if (!pc.선택) continue;
                    if (_닫혔다) return null;
                    진행알리기("이 PC 를 직원 PC 목록에서 빼는 중…");

                    var 결과 = await _세션.Api.DeleteMyPcAsync(pc.원본.Id);
                    if (_닫혔다) return null;
                    if (!결과.Ok) return "직원 PC 목록에서 빼지 못했습니다: " + 결과.Message;

                    pc.선택 = false;       // 뺀 줄은 선택을 푼다
                    뭔가바뀌었나 = true;
                }
                return null;
            }
            finally
            {
                if (뭔가바뀌었나 && !_닫혔다)
                    내PC목록.Items.Refresh();
            }
        }

        /// <summary>끄지 못한 프로그램의 이름을 한 줄로 만든다. 없으면 빈 글.</summary>
        public static string 끄지못한줄(끈결과 결과)
        {
            if (결과 == null || 결과.남은것.Count == 0) return "";

            var 이름들 = new List<string>();
            var 본것 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (도는것 d in 결과.남은것)
            {
                if (d == null) continue;
                string 이름;
                try { 이름 = Path.GetFileName(d.경로); }
                catch (Exception) { 이름 = null; }
                if (string.IsNullOrEmpty(이름)) 이름 = "PID " + d.번호;
                if (본것.Add(이름)) 이름들.Add(이름);
            }
            if (이름들.Count == 0) return "";
            return "켜져 있는 프로그램을 끄지 못했습니다: " + string.Join(", ", 이름들);
        }

        private void 결과보여주기(지운결과 결과, 끈결과 끈)
        {
            진행알리기(null);
            문구숨기기();
            Mouse.OverrideCursor = null;

            확인화면.Visibility = Visibility.Collapsed;
            단추줄.Visibility   = Visibility.Collapsed;

            var 글 = new StringBuilder();

            if (결과.지운것.Count == 0)
            {
                글.Append("이 PC 에 있던 회사 자료를 지우지 못했습니다.");
            }
            else
            {
                글.Append(결과.못지운것.Count > 0
                    ? "이 PC 에 있던 회사 자료 가운데 일부를 지웠습니다."
                    : "이 PC 에 있던 회사 자료를 지웠습니다.");
            }

            if (결과.못지운것.Count > 0)
            {
                글.AppendLine();
                글.AppendLine();
                글.Append("다음은 지우지 못했습니다:");
                foreach (string 항목 in 결과.못지운것)
                {
                    글.AppendLine();
                    글.Append("· " + 항목);
                }
                // 끄지 못한 프로그램의 이름을 잇는다
                string 끄지못한 = 끄지못한줄(끈);
                if (!string.IsNullOrEmpty(끄지못한))
                {
                    글.AppendLine();
                    글.Append(끄지못한);
                }

                글.AppendLine();
                글.Append("다른 프로그램이 그 자리의 파일을 쓰고 있을 수 있습니다. " +
                          "컴퓨터를 다시 켠 뒤 위 경로를 직접 지우시면 됩니다.");
            }

            // 프로그램 파일 자신은 항상 손으로 지워야 한다
            글.AppendLine();
            글.AppendLine();
            string 나 = AppInfo.ExePath;
            글.Append(string.IsNullOrEmpty(나)
                ? "프로그램 파일 자신은 프로그램이 끝나면 직접 지워 주세요."
                : "프로그램 파일 자신(" + 나 + ")은 프로그램이 끝나면 직접 지워 주세요.");

            결과문구.Text       = 글.ToString();
            결과문구.Visibility = Visibility.Visible;

            끝내기단추.Visibility = Visibility.Visible;
            끝내기단추.Focus();
        }

        private void 끝내기누름(object sender, RoutedEventArgs e)
        {
            끝내는법.Invoke();
        }

        /// <summary>지운 뒤에 앱을 끝낸다 — 기본은 Shutdown.</summary>
        public static Action 끝내는법 { get; set; } = () =>
        {
            끝내기.지운뒤끝냄 = true;     // 지운 PC 에는 RustDesk 가 남아 있지 않으므로 창이 닫혀도 묻지 않는다
            Application.Current.Shutdown();
        };

        /// <summary>지우기 전에 켜진 것을 끄는 법 — 바꿔 끼울 수 있다.</summary>
        public static Func<IEnumerable<지울것>, string, string, string, 끈결과> 끄는법 { get; set; } = (후보, 자료폴더, 앱데이터, 로컬) =>
            켜진것끄기.끄기(후보, 자료폴더, 앱데이터, 로컬, 5000, 100);

        /// <summary>지우는 동안 단추와 체크를 잠그고 대기 커서를 띄운다(풀 때는 되돌린다).</summary>
        private void 잠그기(bool 잠글까)
        {
            지우기단추.IsEnabled   = !잠글까 && (_원본목록.Count > 0 || _내PC줄들.Count > 0);
            취소단추.IsEnabled     = !잠글까;
            RustDesk흔적체크.IsEnabled = !잠글까;
            내PC목록.IsEnabled     = !잠글까;     // 지우는 동안 고른 것을 바꾸지 않게

            Mouse.OverrideCursor = 잠글까 ? Cursors.Wait : null;
        }

        /// <summary>
        /// 멈춘 까닭을 알리고, 지우기 버튼을 다시 누를 수 있게 푼다.
        /// </summary>
        private void 알리기그리고풀기(string 글)
        {
            진행알리기(null);
            알리기(글);
            잠그기(false);
            _도는중 = false;
        }

        /// <summary>지우는 동안 보이는 진행 문구.</summary>
        private void 진행알리기(string 글)
        {
            진행문구.Text       = 글 ?? "";
            진행문구.Visibility = string.IsNullOrEmpty(글) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void 알리기(string 글)
        {
            문구.Text       = 글 ?? "";
            문구.Visibility = string.IsNullOrEmpty(글) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void 문구숨기기()
        {
            문구.Text       = "";
            문구.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// 지울 것 목록의 한 줄 — 이름 뒤에 무엇인지 알리는 괄호 설명을 붙인다(이름만 두지 않는다).
    /// </summary>
    public class 지울것줄
    {
        public string 글 { get; private set; }

        public 지울것줄(지울것 원본)
        {
            if (원본 == null) { 글 = ""; return; }
            글 = string.IsNullOrEmpty(원본.설명) ? 원본.이름 : 원본.이름 + " (" + 원본.설명 + ")";
        }
    }

    public class 내PC줄
    {
        public StaffPc 원본 { get; private set; }            // 서버 목록에서 빼는 데 쓴다
        public bool 선택 { get; set; }
        public string 글 { get; private set; }

        public 내PC줄(StaffPc pc)
        {
            if (pc == null) pc = new StaffPc();
            원본 = pc;
            // 메모가 없으면 괄호를 붙이지 않는다
            string 메모꼴 = string.IsNullOrWhiteSpace(pc.Memo) ? "" : " (" + pc.Memo.Trim() + ")";
            글 = Fmt.RustdeskId(pc.RustdeskId) + 메모꼴;
        }
    }
}
