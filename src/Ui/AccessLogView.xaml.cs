/*
 * Shows access log records for a chosen date range in a grid, and reports truncation, empty
 * results, failures and expired logins. 준비 must supply a session before Reload does anything.
 * Every date button and the 보기 button end in Reload, which checks the range with 기간.보낼값, locks the
 * controls, awaits the API, and then passes the page to 채우기 or the message to 못불러왔다. _도는중 allows
 * only one load at a time. _창이닫혔다 is set from the host window's Closed event and stops a finished
 * request from updating a closed window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SupportConsole.Core;

namespace SupportConsole.Ui
{
    public partial class AccessLogView : UserControl
    {
        private Session _세션;
        private bool _도는중;
        private bool _창이닫혔다;
        private bool _창에걸었나;

        public event EventHandler 다시로그인;

        public AccessLogView()
        {
            InitializeComponent();
            // Starts with the truncation strip hidden and a default range that ends today in
            // Korean time.
            잘림알림(false);
            var 오늘 = 기간.한국오늘();
            시작날짜.SelectedDate = 기간.기본시작(오늘);
            끝날짜.SelectedDate = 오늘;
        }

        public void 준비(Session 세션)
        {
            _세션 = 세션;
            창닫힘걸기();
        }

        private void 창닫힘걸기()
        {
            // Ensures the Closed handler is attached at most once, even if 준비 is called again.
            if (_창에걸었나) return;
            var 창 = Window.GetWindow(this);
            // GetWindow returns null until the control is placed in a window, so hooking waits for
            // Loaded.
            if (창 == null)
            {
                Loaded += 붙은뒤걸기;
                return;
            }
            _창에걸었나 = true;
            창.Closed += (s, e) => _창이닫혔다 = true;
        }

        private void 붙은뒤걸기(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so this handler runs once; if there is still no window, 창닫힘걸기
            // subscribes again.
            Loaded -= 붙은뒤걸기;
            창닫힘걸기();
        }

        public async void Reload()
        {
            if (_세션 == null) return;
            if (_도는중) return;

            string 시작;
            string 끝;
            string 알림문구;
            // An empty or reversed range shows its message without calling the server or locking
            // anything.
            if (!기간.보낼값(시작날짜.SelectedDate, 끝날짜.SelectedDate,
                out 시작, out 끝, out 알림문구))
            {
                못불러왔다(알림문구);
                return;
            }

            _도는중 = true;
            잠그기(true);
            보기단추.Content = 접속기록문구.불러오는중;
            조용한알림숨기기();
            잘림알림(false);
            // Clears the previous result before awaiting, so old rows are never shown beside a new
            // range.
            표.ItemsSource = null;
            셈.Text = "";
            가운데알림(접속기록문구.불러오는중);
            try
            {
                var result = await _세션.Api.GetAccessLogAsync(시작, 끝);

                // If the host window closed during the await, the result is dropped; the finally
                // block still runs.
                if (_창이닫혔다) return;
                // Checked in this order: login expiry, then no connection, then a server failure
                // message; only a successful result reaches 채우기.
                if (result.NeedLogin) { 로그인화면으로보내기(); return; }

                if (result.Offline)
                {
                    못불러왔다(접속기록문구.서버에못닿음);
                    return;
                }
                if (!result.Ok) { 못불러왔다(result.Message); return; }

                채우기(result.Value);
            }
            finally
            {
                // Runs on every path, including the early returns, and restores the controls and
                // the button caption.
                _도는중 = false;
                잠그기(false);
                보기단추.Content = "보기";
            }
        }

        private void 채우기(AccessLogPage 페이지)
        {
            // A null page or null Rows counts as empty, which puts the 비었다 text in the centre.
            var 기록들 = 페이지 != null && 페이지.Rows != null
                ? 페이지.Rows : new List<AccessLogRow>();
            var 잘렸나 = 페이지 != null && 페이지.Truncated;

            var 줄들 = new List<접속기록줄>(기록들.Count);
            foreach (var 기록 in 기록들) 줄들.Add(new 접속기록줄(기록));

            표.ItemsSource = 줄들;
            잘림알림(잘렸나);
            // For example, 500 rows with Truncated set give "500건" followed by the
            // narrow-the-range note.
            셈.Text = 접속기록문구.셈글(줄들.Count, 잘렸나);
            조용한알림숨기기();
            가운데알림(줄들.Count == 0 ? 접속기록문구.비었다 : null);
        }

        private void 못불러왔다(string 문구)
        {
            // Clearing ItemsSource keeps 날짜가바뀜 quiet afterwards; the message goes to both the
            // quiet line and the centre.
            표.ItemsSource = null;
            셈.Text = "";
            잘림알림(false);
            조용한알림(문구);
            가운데알림(문구);
        }

        private void 보기누름(object sender, RoutedEventArgs e) { Reload(); }

        private void 오늘누름(object sender, RoutedEventArgs e)
        {
            var 오늘 = 기간.한국오늘();
            기간정하고읽기(오늘, 오늘);
        }

        private void 이번주누름(object sender, RoutedEventArgs e)
        {
            var 오늘 = 기간.한국오늘();
            기간정하고읽기(기간.주의시작(오늘), 오늘);
        }

        private void 이번달누름(object sender, RoutedEventArgs e)
        {
            var 오늘 = 기간.한국오늘();
            기간정하고읽기(기간.달의시작(오늘), 오늘);
        }

        private void 기간정하고읽기(DateTime 시작, DateTime 끝)
        {
            // Ignored while loading, so the pickers never change under a running request.
            if (_도는중) return;
            시작날짜.SelectedDate = 시작;
            끝날짜.SelectedDate = 끝;
            Reload();
        }

        private void 날짜가바뀜(object sender, SelectionChangedEventArgs e)
        {
            if (_세션 == null || _도는중) return;
            // Only when a result is on screen does a date change swap the count for the prompt to
            // press 보기; it does not reload by itself.
            if (표.ItemsSource == null) return;
            셈.Text = 접속기록문구.기간이바뀌었다;
        }

        private void 로그인화면으로보내기()
        {
            Say.Tell(Window.GetWindow(this), "다시 로그인해 주세요.");
            var 나가기 = 다시로그인;
            if (나가기 != null) 나가기(this, EventArgs.Empty);
        }

        private void 잠그기(bool 잠글까)
        {
            보기단추.IsEnabled = !잠글까;
            오늘단추.IsEnabled = !잠글까;
            이번주단추.IsEnabled = !잠글까;
            이번달단추.IsEnabled = !잠글까;
            시작날짜.IsEnabled = !잠글까;
            끝날짜.IsEnabled = !잠글까;
        }

        private void 잘림알림(bool 잘렸나)
        {
            // 띠글 returns null unless the result was truncated, and null collapses the strip.
            var 글 = 접속기록문구.띠글(잘렸나);
            잘림띠글.Text = 글 ?? "";
            잘림띠.Visibility = 글 == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void 가운데알림(string 글)
        {
            if (string.IsNullOrEmpty(글))
            {
                가운데알림칸.Text = "";
                가운데알림칸.Visibility = Visibility.Collapsed;
                return;
            }
            가운데알림칸.Text = 글;
            가운데알림칸.Visibility = Visibility.Visible;
        }

        private void 조용한알림(string 글)
        {
            조용한알림칸.Text = 글 ?? "";
            조용한알림칸.Visibility = Visibility.Visible;
        }

        private void 조용한알림숨기기()
        {
            조용한알림칸.Text = "";
            조용한알림칸.Visibility = Visibility.Collapsed;
        }
    }

    public static class 접속기록문구
    {
        public const string 잘렸다 = "기록이 많아 최근 500건만 보여 드립니다. 기간을 좁혀서 다시 보세요.";
        public const string 비었다 = "그 기간에는 접속 기록이 없습니다.";
        public const string 서버에못닿음 =
            "서버에 연결할 수 없어 접속 기록을 볼 수 없습니다. 인터넷 연결을 확인한 뒤 「보기」를 다시 눌러 주세요.";
        public const string 날짜를골라주세요 = "시작 날짜와 끝 날짜를 골라 주세요.";
        public const string 날짜가뒤집혔다 = "시작 날짜가 끝 날짜보다 뒤입니다. 다시 정해 주세요.";
        public const string 불러오는중 = "불러오는 중…";
        public const string 기간이바뀌었다 = "기간이 바뀌었습니다. 「보기」를 눌러 주세요.";
        public const string 비어있는값 = "(비어 있음)";

        public static string 띠글(bool 잘렸나)
        {
            return 잘렸나 ? 잘렸다 : null;
        }

        public static string 셈글(int 개수, bool 잘렸나)
        {
            var 글 = 개수 + "건";
            return 잘렸나 ? 글 + " — 전부가 아닙니다. 기간을 좁혀서 다시 보세요" : 글;
        }

        public static string 한일(string kind)
        {
            // Blank kinds show 비어있는값, the two known kinds map to fixed text, and any other kind is
            // shown as received.
            if (string.IsNullOrWhiteSpace(kind)) return 비어있는값;
            switch (kind)
            {
                case "connect": return "접속";
                case "view_password": return "비밀번호 열어 봄";
                default: return kind;
            }
        }
    }
}
