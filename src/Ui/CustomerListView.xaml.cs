using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public partial class CustomerListView : UserControl
    {
        /// <summary>
        /// Debounce time for typing. Each keystroke restarts the timer, so filtering runs 150 ms
        /// after the last change. Enter or the search button filters at once.
        /// </summary>
        private const int 기다리는밀리초 = 150;
        private const string 비었을때 = "아직 등록된 고객이 없습니다. 오른쪽 위 「+ 고객 추가」로 넣어 주세요.";
        private const string 담당이없을때 = "맡은 거래처가 없습니다 — 「+ 고객 추가」로 등록하세요.";
        private const string 담당이없을때자세히 = "다른 직원이 맡은 거래처는 위 찾기 칸에 RustDesk 번호를 넣어 바로 접속하세요.";
        private const string 못찾았을때 = "찾으시는 고객이 없습니다. 다른 말로 찾아 보세요.";
        private const string 사본도없을때 = "서버에 연결할 수 없고, 이 PC 에 저장해 둔 목록도 없습니다. 인터넷 연결을 확인한 뒤 「새로 읽기」를 눌러 주세요.";
        private const string 불러오는중 = "불러오는 중…";
        private const string 지금은보기만 = "서버에 연결되지 않아 지금은 보기만 됩니다. 「새로 읽기」를 눌러 다시 연결해 보세요.";
        private const string 무인접속이남았다 = "목록에서 지웠습니다. 고객 PC 에는 무인 접속 비밀번호가 아직 살아 있습니다 — 그 PC 에서 직접 꺼 주세요.";

        private Session _세션;
        private readonly DispatcherTimer _기다리개;
        private bool _읽기전용;
        private bool _도는중;
        private bool _답이왔나;
        private string _못불러온까닭;
        private bool _창이닫혔다;
        private bool _수정창열림;
        private bool _지운거래처물었나;
        private bool _밀린기록도는중;
        // 찾은 번호만 넘긴다 — RustDesk 가 실제로 여는 곳은 rustdesk_id 다.
        private string _바로접속번호;
        private List<Customer> _전체 = new List<Customer>();

        // 창이 사는 동안 고객 목록이 문득 바뀌는 경우가 있다.
        // 고객 목록은 아주 작아서 20초, 90초 뒤에 한 번씩 조용히 다시 읽어도 될 만하다.
        public static TimeSpan[] 다시읽기간격들 { get; set; } = new[] { TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(90) };
        /// <summary>
        /// These are static and settable, so the mouse check and the dialog used by 지운거래처묻기 can be
        /// swapped for the whole class.
        /// </summary>
        public static Func<bool> 마우스누름보는법 { get; set; } = () => Mouse.LeftButton == MouseButtonState.Pressed;
        public static Func<Window, Session, List<Customer>, 지운거래처결과> 지운거래처창띄우기 { get; set; } = 지운거래처창으로묻기;
        public event EventHandler 다시로그인;

        public CustomerListView()
        {
            InitializeComponent();
            _기다리개 = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(기다리는밀리초) };
            _기다리개.Tick += (sender, 인수) =>
            {
                _기다리개.Stop();
                거르기();
            };
        }

        private bool 관리자인가 => _세션 != null && _세션.Me != null && _세션.Me.IsAdmin;

        public void 준비(Session 세션)
        {
            _세션 = 세션;

            // 저장해 둔 정렬로 시작한다.
            if (세션 != null && 세션.Settings != null)
            {
                _정렬 = CustomerFilter.설정값을정렬로(세션.Settings.CustomerSort);
            }
            정렬단추그리기();

            // 관리자가 아니면 '담당' 칸은 처음부터 빼고 그린다.
            if (관리자인가)
            {
                Resources["담당칸너비"] = new GridLength(84);
                Resources["담당칸보임"] = Visibility.Visible;
            }

            var 주인 = Window.GetWindow(this);
            if (주인 != null)
            {
                // Async handlers check this after every await so they do not touch a closed
                // window.
                주인.Closed += (sender, 인수) => _창이닫혔다 = true;
            }
        }

        public async void Reload()
        {
            if (_세션 == null) return;
            if (_도는중) return;

            _도는중 = true;
            _답이왔나 = false;
            // Only the first Reload of this view counts as the start-up read, so the
            // wiped-customer question is asked at most once per view; the flag is set before the
            // await so an overlapping call cannot ask again.
            var 켤때첫읽기 = !_지운거래처물었나;
            _지운거래처물었나 = true;
            잠그기(true);
            새로읽기단추.Content = 불러오는중; // 글만 바꾼다 — 단추가 움직여서는 안 된다
            조용한알림숨기기();
            밀린기록알림숨기기();
            가운데알림(불러오는중);
            try
            {
                var 응답 = await _세션.Api.GetCustomersAsync();
                _답이왔나 = true;
                if (_창이닫혔다) return;

                if (응답.NeedLogin)
                {
                    로그인화면으로보내기();
                    return;
                }

                if (응답.Offline)
                {
                    // 보기 전용 — 접속할 때 기록을 남길 길이 없다.
                    _전체 = _세션.Cache.LoadCustomers() ?? new List<Customer>();
                    읽기전용으로(true);
                    // Offline with nothing saved is treated as a failure reason rather than as an
                    // empty customer list.
                    _못불러온까닭 = _전체.Count == 0 ? 사본도없을때 : null;
                    거르기();
                    return;
                }

                if (!응답.Ok)
                {
                    읽기전용으로(false);
                    _못불러온까닭 = 응답.Message;
                    조용한알림(응답.Message);
                    거르기();
                    return;
                }

                _전체 = 응답.Value ?? new List<Customer>();
                읽기전용으로(false);
                _못불러온까닭 = null;

                // A successful answer overwrites the saved copy that offline mode later shows. A
                // failed save is only reported in the quiet line; the list is still shown.
                var 사본실패 = _세션.Cache.SaveCustomers(_전체); // 접속 때 바로 열 거리
                if (사본실패 != null) 조용한알림(사본실패); // 고객 수정·접속의 실패 알림과 같은 자리
                거르기();

                // 못 올렸던 접속 기록을 목록을 받은 직후에 올린다.
                밀린기록올리기();

                if (켤때첫읽기)
                {
                    var 물을것 = 지운거래처고르기.물을것(_전체);
                    if (물을것.Count > 0)
                    {
                        // Queued at Background priority so the modal dialog opens after the
                        // finally block has unlocked the buttons and reset the refresh label, not
                        // while they still show the loading state.
                        Dispatcher.BeginInvoke(new Action(() => 지운거래처묻기(물을것)), DispatcherPriority.Background);
                    }
                }
            }
            finally
            {
                _도는중 = false;
                잠그기(false);
                새로읽기단추.Content = "새로 읽기";
            }
        }

        // ── 못 보낸 접속 기록 올리기 ─────────────────────────────────
        private async void 밀린기록올리기()
        {
            if (_세션 == null) return;
            if (_밀린기록도는중) return;
            // Nothing is sent when the queue is empty, and a second call while sending is ignored.
            if (_세션.Cache.PendingCount() == 0) return;

            _밀린기록도는중 = true;
            try
            {
                var 넣은수 = await PendingFlush.SendAsync(
                    _세션.Cache,
                    id => _세션.Api.RecordAccessAsync(id),
                    번호 => _세션.Api.RecordAccessByNumberAsync(번호));
                if (_창이닫혔다) return;

                var 줄 = 밀린기록문구.한줄(넣은수, _세션.Cache.PendingCount());
                if (줄 != null) 밀린기록알림(줄);
            }
            finally
            {
                _밀린기록도는중 = false;
            }
        }

        // ── 거르기와 글 ──────────────────────────────────────────────

        private void 거르기()
        {
            var 걸러진것 = CustomerFilter.Sort(CustomerFilter.Apply(_전체, 찾기칸.Text), _정렬);
            var 줄들 = new List<고객줄>(걸러진것.Count);
            // Rows carry the opposite of the read-only flag, so rows built from the saved offline
            // copy are marked differently from rows built from a live answer.
            foreach (var 고객 in 걸러진것) 줄들.Add(new 고객줄(고객, !_읽기전용));
            표.ItemsSource = 줄들;

            셈줄쓰기(걸러진것.Count);

            // 비었다는 알림은 '받았을 때 비었음'에만 낸다.
            // 읽기 전이거나 읽다 실패했을 때는 비었는지 알 길이 없는 것이다.
            if (걸러진것.Count > 0) 가운데알림(null);
            else if (_도는중 && !_답이왔나) 가운데알림(불러오는중);
            else if (_못불러온까닭 != null) 가운데알림(_못불러온까닭);
            else if (_전체.Count == 0)
            {
                if (관리자인가) 가운데알림(비었을때);
                else 가운데알림(담당이없을때, 담당이없을때자세히); // 받은 목록이 0건 — 실제 사실. 왜인지는 자세히에만 둔다
            }
            else 가운데알림(못찾았을때);

            바로접속그리기(걸러진것.Count);
        }

        // ── 바로 접속 ───────────────────────────────────────────────
        private void 바로접속그리기(int 걸러진수)
        {
            // Offered only when the filtered list is empty, the read has answered and no
            // load-failure reason is shown. Otherwise the number is cleared so a stale one cannot
            // be clicked.
            var 번호 = 바로접속할수있나(걸러진수) ? 바로접속.쓸번호(찾기칸.Text) : null;
            if (번호 == null) { 바로접속숨기기(); return; }

            // The direct-connect panel and the centre notice share the same spot, so the notice
            // chosen above is cleared before the panel is shown.
            가운데알림(null);
            _바로접속번호 = 번호;
            바로접속안내.Text = 바로접속.안내;
            바로접속단추.Content = 바로접속.단추글(번호);
            바로접속꼬리.Text = 바로접속.꼬리;
            바로접속칸.Visibility = Visibility.Visible;
        }

        private bool 바로접속할수있나(int 걸러진수)
        {
            if (걸러진수 > 0) return false;      // 걸러진 고객이 있으면 그 줄을 쓴다
            if (_도는중 && !_답이왔나) return false; // 아직 묻는 중이다
            if (_못불러온까닭 != null) return false; // 실패의 안내가 제자리다
            return true;
        }

        private void 바로접속누름(object sender, RoutedEventArgs e)
        {
            if (_세션 == null) return;
            var 번호 = _바로접속번호;
            if (string.IsNullOrEmpty(번호)) return;

            // 표 줄에서 여는 길과 같다 — 고객 없이 번호만 넘긴다.
            // 창이 닫힐 때 다시 읽을 일이 있으면(롤백된 접속, 로그인 만료) 여기서도 본다.
            ConnectWindow.열기(Window.GetWindow(this), _세션, null, 번호, 접속창닫힘);
        }

        private void 접속창닫힘(ConnectWindow 창)
        {
            if (창.NeedLogin)
            {
                로그인화면으로보내기();
                return;
            }

            if (창.목록다시읽기필요)
            {
                Reload();
            }

            if (창.띄웠나)
            {
                지운뒤다시읽기예약();
            }
        }

        // 다시읽기간격들에 적힌 때마다 목록을 조용히 다시 읽는다.
        public void 지운뒤다시읽기예약()
        {
            // Each call starts one new timer per interval, independent of any already running; two
            // calls in a row mean four quiet reads. Each timer stops itself after one tick.
            foreach (var 간격 in 다시읽기간격들)
            {
                var 시계 = new DispatcherTimer { Interval = 간격 };
                시계.Tick += (보낸이, 인수) =>
                {
                    시계.Stop();
                    조용히다시읽기();
                };
                시계.Start();
            }
        }

        private static 지운거래처결과 지운거래처창으로묻기(Window 주인, Session 세션, List<Customer> 물을것)
        {
            var 창 = new 지운거래처창(세션, 물을것) { Owner = 주인 };
            창.ShowDialog();
            return new 지운거래처결과(창.목록다시읽기필요, 창.다시로그인필요);
        }

        private void 지운거래처묻기(List<Customer> 물을것)
        {
            if (_창이닫혔다 || _세션 == null) return;
            var 주인 = Window.GetWindow(this);
            if (주인 == null) return;

            var 결과 = 지운거래처창띄우기(주인, _세션, 물을것);

            // A null result from the replaceable dialog hook is treated as a plain cancel.
            if (_창이닫혔다 || 결과 == null) return;
            if (결과.다시로그인필요)
            {
                로그인화면으로보내기();
                return;
            }
            if (!결과.목록다시읽기필요)
            {
                // '나중에' — 경고를 띄웠으니 다음 번에도 묻는다
                return;
            }
            // Reload would return at once while another read is running, so the re-read goes
            // through the timers instead and sees the list that read leaves behind.
            if (_도는중)
            {
                // 다른 읽기가 도는 중이다 — 그것이 끝난 뒤의 목록으로 다시 받는다
                지운뒤다시읽기예약();
                return;
            }
            Reload();
        }

        // ── 조용한 다시 읽기 ────────────────────────────────────────
        private async void 조용히다시읽기()
        {
            if (_창이닫혔다 || _세션 == null) return;
            if (_수정창열림) return;   // 고객을 고치는 중에는 목록을 덮지 않는다
            if (_읽기전용) return;     // 서버에 붙지 않은 동안은 읽지 않는다
            if (_도는중) return;       // 다른 읽기·작업이 도는 동안은 건너뛴다

            var 응답 = await _세션.Api.GetCustomersAsync();
            // Everything checked before the await can change while waiting, so the checks are
            // repeated; an edit window, another read or an offline switch that began meanwhile
            // wins over this result.
            if (_창이닫혔다 || _도는중 || _수정창열림 || _읽기전용) return;
            if (응답.NeedLogin)
            {
                로그인화면으로보내기();
                return;
            }
            if (!응답.Ok) return; // 조용히 다시 읽기는 실패해도 현재 목록을 그대로 둔다
            // The check runs after the response arrives, at the moment the table would be redrawn,
            // not when the read started.
            if (마우스누름보는법()) return; // 누르는 순간 목록이 밀리면 엉뚱한 줄을 누르게 된다 — 이번 읽기는 건너뛴다

            var 새것 = 응답.Value ?? new List<Customer>();

            // 빠진 고객이나 지운 시각이 바뀐 때만 표를 다시 그린다.
            if (!지운것이바뀌었나(_전체, 새것)) return;

            var 고른것 = 표.SelectedItem as 고객줄;
            _전체 = 새것;
            var 사본실패 = _세션.Cache.SaveCustomers(_전체);
            if (사본실패 != null) 조용한알림(사본실패);
            거르기();

            // 고르고 있던 줄이 남았으면 고르고 있던 대로 둔다 — 지원하던 고객을 놓쳤다고 여기게 해서는 안 된다
            if (고른것 == null) return;
            foreach (고객줄 줄 in 표.Items)
            {
                if (줄.원본.Id == 고른것.원본.Id)
                {
                    표.SelectedItem = 줄;
                    break;
                }
            }
        }

        /// <summary>
        /// True when any old customer is missing from the new list or its WipedAt string differs
        /// (ordinal compare, null equals null). A list that only gained customers returns false:
        /// old {1,2} and new {1,2,3} with the same WipedAt values leave the table as it is.
        /// </summary>
        public static bool 지운것이바뀌었나(List<Customer> 옛것, List<Customer> 새것)
        {
            var 새표지 = new Dictionary<int, string>();
            // A duplicate Id in the new list keeps the last WipedAt seen.
            foreach (var 고객 in 새것) 새표지[고객.Id] = 고객.WipedAt;

            foreach (var 고객 in 옛것)
            {
                string 새표지값;
                if (!새표지.TryGetValue(고객.Id, out 새표지값)) return true;
                if (!string.Equals(새표지값, 고객.WipedAt, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private void 셈줄쓰기(int 걸러진수)
        {
            // For example, 3 matches out of 10 reads "3곳 / 모두 10곳", and a match on all 10 reads
            // "모두 10곳". The limit suffix is left out for admins.
            셈.Text = (걸러진수 == _전체.Count ? $"모두 {_전체.Count}곳" : $"{걸러진수}곳 / 모두 {_전체.Count}곳")
                + 거래처한도문구.셈꼬리(관리자인가 ? null : _세션?.Me?.CustomerLimit);
        }

        // ── 찾기 칸 ─────────────────────────────────────────────────
        // 글자가 바뀔 때마다 타이머를 다시 건다 — 치는 동안에는 거르지 않는다.
        private void 찾기칸글자바뀜(object sender, TextChangedEventArgs e)
        {
            찾기안내.Visibility = 찾기칸.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _기다리개.Stop();
            _기다리개.Start();
        }

        private void 찾기칸키누름(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            바로거르기();
            e.Handled = true;
        }

        private void 찾기누름(object sender, RoutedEventArgs e) => 바로거르기();

        private void 바로거르기()
        {
            _기다리개.Stop();
            거르기();
        }

        // ── 정렬 ───────────────────────────────────────────────────
        private CustomerSort _정렬 = CustomerSort.Recent;

        private void 최근순누름(object sender, RoutedEventArgs e) => 정렬바꾸기(CustomerSort.Recent);
        private void 이름순누름(object sender, RoutedEventArgs e) => 정렬바꾸기(CustomerSort.Name);

        private void 정렬바꾸기(CustomerSort 새정렬)
        {
            // 같은 단추를 또 누르면 뒤집히지 않는다 — 방향은 늘 정해져 있다.
            if (_정렬 == 새정렬) return;
            _정렬 = 새정렬;
            정렬단추그리기();
            바로거르기();
            if (_세션 == null || _세션.Settings == null) return;
            _세션.Settings.CustomerSort = CustomerFilter.정렬을설정값으로(_정렬);
            var 실패 = _세션.Settings.Save();
            if (실패 != null) 조용한알림(실패);
        }

        // 고른 정렬은 채운 단추로 보여 준다.
        private void 정렬단추그리기()
        {
            var 고른거 = (Style)FindResource("스타일.작은고른단추");
            var 보통걸 = (Style)FindResource("스타일.작은단추");
            최근순단추.Style = _정렬 == CustomerSort.Recent ? 고른거 : 보통걸;
            이름순단추.Style = _정렬 == CustomerSort.Name ? 고른거 : 보통걸;
        }

        // ── 새로 읽기 / 추가 / 수정 / 삭제 / 접속 ───────────────────
        private void 새로읽기누름(object sender, RoutedEventArgs e) => Reload();

        private async void 고객추가누름(object sender, RoutedEventArgs e)
        {
            // Only non-admins who are online are limit-checked. When the known limit looks full,
            // the user's details are fetched once more before refusing, since the limit may have
            // been raised.
            if (!관리자인가 && !_읽기전용 && _세션?.Me != null && 거래처한도문구.가득찼나(_전체.Count, _세션.Me.CustomerLimit))
            {
                // 갖고 있는 한도로는 꽉 찼다 — 관리자가 한도를 바꿨을 수 있으니 내 정보를 한 번 더 받는다.
                try
                {
                    var 응답 = await _세션.Api.GetMeAsync();
                    if (_창이닫혔다) return;
                    if (응답.NeedLogin)
                    {
                        로그인화면으로보내기();
                        return;
                    }
                    if (응답.Ok && 응답.Value != null)
                    {
                        _세션.Me.CustomerLimit = 응답.Value.CustomerLimit;
                    }
                }
                catch (Exception 예외)
                {
                    Log.남기기("등록 한도를 다시 못 읽었다", 예외.ToString());
                }
                // 받은 한도로 셈 줄을 다시 쓴다
                셈줄쓰기(CustomerFilter.Apply(_전체, 찾기칸.Text).Count);

                // The check is repeated with the possibly updated limit. If the refresh failed,
                // the old limit still applies.
                if (거래처한도문구.가득찼나(_전체.Count, _세션.Me.CustomerLimit))
                {
                    Say.Tell(Window.GetWindow(this), 거래처한도문구.가득(_전체.Count, _세션.Me.CustomerLimit.Value));
                    return; // 고칠 길이 없는 폼을 띄우지 않는다
                }
            }

            고객창열기(null);
        }

        private void 수정누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 != null)
            {
                고객창열기(줄.원본);
            }
        }

        private void 고객창열기(Customer 고칠고객)
        {
            if (_세션 == null) return;
            if (_읽기전용)
            {
                Say.Tell(Window.GetWindow(this), 지금은보기만);
                return;
            }
            // While a read or row task is running, the form is silently not opened, so a Reload it
            // triggers cannot collide with that work.
            if (_도는중) return;

            var 창 = new CustomerEditWindow(_세션, 고칠고객) { Owner = Window.GetWindow(this) };
            _수정창열림 = true;
            try
            {
                // The flag is set for the whole modal dialog, which keeps the quiet re-read from
                // replacing the list underneath the edit.
                창.ShowDialog();
            }
            finally
            {
                _수정창열림 = false;
            }

            if (창.NeedLogin)
            {
                로그인화면으로보내기();
                return;
            }
            if (창.목록다시읽기필요)
            {
                Reload(); // 받아 온 목록으로 바꿨을 거리 — 다시 받아 적는다
            }
        }

        private void 접속누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _세션 == null) return;

            ConnectWindow.열기(Window.GetWindow(this), _세션, 줄.원본, null, 접속창닫힘);
        }

        private async void 삭제누름(object sender, RoutedEventArgs e)
        {
            var 줄 = 누른줄(sender);
            if (줄 == null || _세션 == null) return;
            if (_읽기전용)
            {
                Say.Tell(Window.GetWindow(this), 지금은보기만);
                return;
            }
            // Deleting needs the server, so it is blocked offline and while another task is
            // running.
            if (_도는중) return;

            var 고객 = 줄.원본;
            var 창 = Window.GetWindow(this);

            // 지우기 직전에 그 고객의 접속 기록을 한 번 센다 — 그 수를 물음에 넣는다.
            줄작업시작("접속 기록을 세는 중…");
            Core.ApiResult<Core.CountBody> 건수응답;
            // The try/finally resets the wait cursor and unlocks the buttons even if the count
            // request throws.
            try
            {
                건수응답 = await _세션.Api.GetLogCountAsync(고객.Id);
            }
            finally
            {
                줄작업끝();
            }
            if (_창이닫혔다) return;

            if (건수응답.NeedLogin)
            {
                로그인화면으로보내기();
                return;
            }
            if (!건수응답.Ok)
            {
                Say.Tell(창, 건수응답.Message);
                // After a failed count or hide, the list is read again so the table matches the
                // server.
                Reload();
                return;
            }

            // The confirmation text includes the number of access records and whether unattended
            // access is on, both taken just before asking.
            if (!Say.Ask(창, 지움확인.문구(고객.Name, 건수응답.Value.Count, 고객.Unattended)))
            {
                return;
            }

            줄작업시작("지우는 중…");
            Core.ApiResult<Core.DeleteResult> 응답;
            try
            {
                응답 = await _세션.Api.HideCustomerAsync(고객.Id);
            }
            finally
            {
                줄작업끝();
            }
            if (_창이닫혔다) return;

            if (응답.NeedLogin)
            {
                로그인화면으로보내기();
                return;
            }
            if (!응답.Ok)
            {
                Say.Tell(창, 응답.Message);
                Reload();
                return;
            }

            // 무인 접속을 목록에서 지웠으면 고객 PC 쪽에 비밀번호가 남았다고 알린다.
            if (응답.Value.UnattendedCleared) Say.Tell(창, 무인접속이남았다);
            Reload();
        }

        // 줄 끝 단추는 고객 하나에 속한다.
        private static 고객줄 누른줄(object sender)
        {
            // Returns null when the sender is not inside a customer row, and every caller then
            // does nothing.
            return (sender as FrameworkElement)?.DataContext as 고객줄;
        }

        // ── 겉칸 ────────────────────────────────────────────────────

        private void 로그인화면으로보내기()
        {
            Say.Tell(Window.GetWindow(this), "다시 로그인해 주세요."); // 조용히 내보내지 않는다
            다시로그인?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This shares the busy flag with Reload, so Reload, the quiet re-read and the other row
        /// buttons all stand down until 줄작업끝 runs.
        /// </summary>
        private void 줄작업시작(string 무엇하는중)
        {
            _도는중 = true;
            잠그기(true);
            셈.Text = 무엇하는중;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        private void 줄작업끝()
        {
            Mouse.OverrideCursor = null;
            _도는중 = false;
            잠그기(false);
            셈줄쓰기(CustomerFilter.Apply(_전체, 찾기칸.Text).Count);
        }

        private void 잠그기(bool 잠글까)
        {
            새로읽기단추.IsEnabled = !잠글까;
            찾기단추.IsEnabled = !잠글까;
            // Adding a customer stays disabled while read-only even after unlocking. 읽기전용으로 checks
            // the busy flag the same way, so whichever of the two runs last leaves the same
            // result.
            고객추가단추.IsEnabled = !잠글까 && !_읽기전용;
        }

        // 서버에 못 붙으면 띠를 보이고 고객 추가를 막는다.
        private void 읽기전용으로(bool 그런가)
        {
            _읽기전용 = 그런가;
            오프라인띠.Visibility = 그런가 ? Visibility.Visible : Visibility.Collapsed;
            고객추가단추.IsEnabled = !그런가 && !_도는중;
        }

        // 문구가 있으면 목록 가운데에 글로 띄운다.
        private void 가운데알림(string 글, string 자세히 = null)
        {
            if (string.IsNullOrEmpty(글))
            {
                가운데알림칸숨기기();
                return;
            }
            바로접속숨기기(); // 한 번에 한 줄만 — 비었다는 안내와 바로 접속 칸이 포개지지 않는다
            설명표시.붙이기(가운데알림칸, 글, 자세히); // 문구가 있으면 붙는다, 없으면 뗀다
            가운데알림칸.IsHitTestVisible = !string.IsNullOrEmpty(자세히); // 자세히가 없으면 아무 갈고리도 남지 않는다
            가운데알림칸.Visibility = Visibility.Visible;
        }

        private void 바로접속숨기기()
        {
            _바로접속번호 = null;
            바로접속칸.Visibility = Visibility.Collapsed;
        }

        private void 가운데알림칸숨기기()
        {
            가운데알림칸.Text = "";
            가운데알림칸.IsHitTestVisible = false; // 보이지 않는 갈고리가 표 스크롤을 가로막지 않게
            가운데알림칸.Visibility = Visibility.Collapsed;
        }

        private void 조용한알림(string 글)
        {
            조용한알림칸.Text = 글;
            조용한알림칸.Visibility = Visibility.Visible;
        }

        private void 조용한알림숨기기()
        {
            조용한알림칸.Text = "";
            조용한알림칸.Visibility = Visibility.Collapsed;
        }

        private void 밀린기록알림(string 글)
        {
            밀린기록알림칸.Text = 글;
            밀린기록알림칸.Visibility = Visibility.Visible;
        }

        private void 밀린기록알림숨기기()
        {
            밀린기록알림칸.Text = "";
            밀린기록알림칸.Visibility = Visibility.Collapsed;
        }
    }

    public static class 지움확인
    {
        public static string 문구(string 이름, int 기록수, bool 무인접속)
        {
            var 줄 = $"{이름} 을(를) 목록에서 지웁니다.";
            if (기록수 > 0)
            {
                줄 += $"\n· 접속 기록 {기록수}건은 지워지지 않고 그대로 남습니다.";
            }
            if (무인접속)
            {
                줄 += "\n· 무인 접속이 켜져 있습니다 — 고객 PC 쪽은 직접 꺼 주셔야 합니다.";
            }
            줄 += "\n지울까요?";
            return 줄;
        }
    }

    // 표가 비었을 때 찾기 칸에 친 RustDesk 번호를 「바로 한 번 접속」으로 연다.
    public static class 바로접속
    {
        public const int 가장짧은자릿수 = 6;  // RustDesk 번호의 자릿수
        public const int 가장긴자릿수 = 16;

        public const string 안내 = "등록된 거래처 중에는 없습니다.";
        public const string 꼬리 = "접속한 뒤에 거래처로 저장할 수 있습니다.";

        /// <summary>
        /// 찾기 칸에 친 글에서 바로 접속에 쓸 번호만 골라낸다.
        /// 숫자·빈칸·「-」 밖의 글자가 있으면 이름으로 찾는 말로 보고 null.
        /// 숫자만 남긴 뒤 자릿수 밖이면 null.
        /// </summary>
        public static string 쓸번호(string 친것)
        {
            var 다듬은것 = (친것 ?? "").Trim();
            if (다듬은것.Length == 0) return null;

            foreach (var 글자 in 다듬은것)
            {
                // Any letter means the text is treated as a name search, so no direct-connect
                // offer appears for it.
                if (!char.IsDigit(글자) && 글자 != ' ' && 글자 != '-') return null;
            }

            var 숫자만 = Fmt.Digits(다듬은것);
            // The length is checked after separators are dropped, so "123-456" becomes "123456" (6
            // digits, accepted), while "12 345" becomes 5 digits and returns null.
            if (숫자만.Length < 가장짧은자릿수 || 숫자만.Length > 가장긴자릿수) return null;
            return 숫자만;
        }

        /// <summary>단추에 적을 글(조사는 끝 숫자의 받침을 따른다).</summary>
        public static string 단추글(string 번호)
        {
            var 보인것 = Fmt.RustdeskId(번호);
            return $"{보인것} {조사(보인것)} 바로 접속";
        }

        /// <summary>
        /// The particle follows how the last digit is read aloud in Korean: digits ending in a
        /// final consonant (0, 3, 6) take "으로", the rest take "로". For example "123 456 780" gives
        /// "으로" and "123 456 781" gives "로". An empty string falls back to "로".
        /// </summary>
        private static string 조사(string 번호)
        {
            if (번호.Length == 0) return "로";
            switch (번호[번호.Length - 1])
            {
                case '0': case '3': case '6': return "으로";
                default: return "로";
            }
        }
    }

    // 못 보낸 접속 기록이 밀렸다는 알림 칸의 글.
    public static class 밀린기록문구
    {
        // 아무것도 올리지도 남지도 않은 새로 읽기에는 칸을 비운다(숨김).
        public static string 한줄(int 올린수, int 남은수)
        {
            string 올린말 = null;
            if (올린수 > 0) 올린말 = $"밀렸던 접속 기록 {올린수}건을 서버에 올렸습니다.";

            string 남은말 = null;
            if (남은수 > 0) 남은말 = $"서버에 못 보낸 내 접속 기록 {남은수}건이 남아 있습니다. 인터넷이 연결되면 저절로 올라갑니다.";

            // If both parts are present, they are joined on two lines; for example, 2 sent and 1
            // left gives the sent line followed by the waiting line. If neither is present, null
            // is returned and the caller leaves the line hidden.
            if (올린말 == null && 남은말 == null) return null;
            if (올린말 == null) return 남은말;
            if (남은말 == null) return 올린말;
            return $"{올린말}\n{남은말}";
        }
    }
}
