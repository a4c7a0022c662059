using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SupportConsole.Core;

/* 새판창 — 새 판을 받아 바꾸는 동안 보이는 창.

   판단이 '받기'이면 받아 두고, 바꾼 뒤 새 판을 띄운다. 받는 동안 창을 닫으면(건너뛰기)
   그대로 쓴다. 판단이 끝났는데 받을 것이 없으면 아무 말 없이 닫는다(화면에 남기지 않는다). */

namespace SupportConsole.Ui
{
    public partial class 새판창 : Window
    {
        readonly Task<새판하기.새판판단> _판단;
        readonly string _서버;
        readonly string _지금exe;
        readonly string _지금판;
        readonly CancellationTokenSource _멈춤 = new CancellationTokenSource();
        bool _닫혔다;
        bool _바꾸는중;

        /// <summary>새 판으로 바꾸고 띄웠는지 — 창이 닫힌 뒤 부른 쪽이 본다.</summary>
        public bool 새판을띄웠다 { get; private set; }

        public 새판창(Task<새판하기.새판판단> 판단, string serverUrl, string 지금exe, string 지금판)
        {
            InitializeComponent();
            Title = AppInfo.WindowTitle("새 판");
            _판단 = 판단;
            _서버 = serverUrl;
            _지금exe = 지금exe;
            _지금판 = 지금판;
            상태글.Text = 새판하기.문구.확인중;
            건너뛰기단추.Content = 새판하기.문구.건너뛰기;
        }

        private async void 창이뜨면(object sender, RoutedEventArgs e)
        {
            try { await 하기(); }
            catch (Exception ex) { Log.남기기("새 판", ex); }
            finally { if (!_닫혔다) Close(); }
        }

        private async Task 하기()
        {
            새판하기.새판판단 판단 = await _판단;
            if (_닫혔다 || 판단 == null || 판단.할일 != 새판할일.받기 || 판단.쪽지 == null) return;
            판쪽지 쪽지 = 판단.쪽지;

            상태글.Text = 새판하기.문구.바꾸는중(쪽지.판);
            새판받기결과 받았다 = await 새판하기.받아두는법(
                _서버, 쪽지,
                (받은, 전체) => Dispatcher.BeginInvoke(new Action(() => 진행보이기(받은, 전체))),
                _멈춤.Token);
            if (_닫혔다 || _멈춤.IsCancellationRequested) return;

            if (받았다 == null || !받았다.Ok)
            {
                string 무엇 = 받았다 == null ? "답 없음" : 받았다.기록줄;
                /* 받아 둔 파일이 쪽지와 다르면 이번 시작 안에서는 그 판을 다시 받지 않고 알린다.
                   받기 자체가 실패한 것(네트워크 같은)이면 기억하지 않는다. */
                if (받았다 != null && 받았다.고장)
                {
                    새판하기.고장기억(쪽지);
                    새판하기.고장알리는법("받은 새 판이 쪽지와 다르다", 무엇);
                }
                else Log.남기기("새 판", 무엇);
                return;
            }

            건너뛰기단추.IsEnabled = false;
            string 지금exe = _지금exe, 지금판 = _지금판, 받은자리 = 받았다.자리;
            _바꾸는중 = true;
            try
            {
                string 못한이유 = await Task.Run(() => 새판하기.바꾸고띄우는법(지금exe, 받은자리, 지금판));
                if (못한이유 == null)
                {
                    새판을띄웠다 = true;
                    return;
                }
                새판하기.고장기억(쪽지);
            }
            finally { _바꾸는중 = false; }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_바꾸는중) e.Cancel = true;          // 바꾸는 터에는 닫히지 않는다 — 새 판이 이미 켜졌을 수 있다
            base.OnClosing(e);
        }

        private void 진행보이기(long 받은, long 전체)
        {
            if (_닫혔다) return;
            if (전체 > 0) { 진행막대.IsIndeterminate = false; 진행막대.Maximum = 전체; 진행막대.Value = Math.Min(받은, 전체); }
        }

        private void 건너뛰기누름(object sender, RoutedEventArgs e)
        {
            try { _멈춤.Cancel(); } catch (ObjectDisposedException) { }
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            _닫혔다 = true;
            try { _멈춤.Cancel(); } catch (ObjectDisposedException) { }
            base.OnClosed(e);
        }
    }
}
