/*
 * Lists customer PCs that were switched on recently, as the server reports them, and refreshes the
 * list on a dispatcher timer while reading is started. 준비 must supply a session before any read
 * does anything, and 읽기시작 starts the timer and loads at once. Every load goes through 읽기, whether
 * it comes from the timer, the refresh button, a removal or a registration. 읽기 lets one request
 * run at a time and passes the result through 채우기 to 보이기, which sets the rows and the centre
 * message. Login expiry, customer changes and closed connect windows are passed outward as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SupportConsole.Core;

namespace SupportConsole.Ui;

public partial class RecentPeersView : UserControl
{
    /// <summary>
    /// The timer copies this value when the control is built and again on each 읽기시작, so a change
    /// takes effect at the next start, not on a timer that is already running.
    /// </summary>
    public static TimeSpan 시계간격 { get; set; } = TimeSpan.FromSeconds(10);
    private Session? _세션;
    private readonly DispatcherTimer _시계;
    /// <summary>
    /// Set while a request is in flight; timer ticks and Reload calls that arrive in that time
    /// return at once instead of sending a second request.
    /// </summary>
    private bool _도는중;
    /// <summary>
    /// Only the window's Closed handler sets this, and nothing clears it, so no later read or
    /// button handler touches the control again.
    /// </summary>
    private bool _창이닫혔다;
    private int _보이는수;

    /// <summary>
    /// Gives the centre text only while it is visible, such as the empty-list or failure message,
    /// and null while rows are shown.
    /// </summary>
    public string? 안내글 => 가운데글.Visibility == Visibility.Visible ? 가운데글.Text : null;

    public event EventHandler? 다시로그인;
    public event Action<int>? 개수가바뀌면;
    public event EventHandler? 거래처가바뀌면;
    public event EventHandler? 접속창이닫히면;

    public RecentPeersView()
    {
        InitializeComponent();
        설명표시.붙이기(안내줄, 방금켜진문구.안내, 방금켜진문구.안내자세히);
        _시계 = new DispatcherTimer { Interval = 시계간격 };
        _시계.Tick += (_, _) => Reload();
    }

    public void 준비(Session 세션)
    {
        _세션 = 세션;
        var 창 = Window.GetWindow(this);
        // If the control is not inside a window yet, GetWindow returns null and no close hook is
        // attached.
        if (창 != null) 창.Closed += (_, _) => { _창이닫혔다 = true; _시계.Stop(); };
    }

    public void 읽기시작()
    {
        _시계.Interval = 시계간격;
        if (!_시계.IsEnabled) _시계.Start();
        Reload();
    }

    public void 읽기멈춤() => _시계.Stop();

    /// <summary>
    /// Starts a read without awaiting it, so the timer and click handlers can trigger one.
    /// </summary>
    public async void Reload() => await 읽기();

    private async Task<bool> 읽기()
    {
        // Returns false without sending a request when there is no session, a read is already
        // running or the window has closed.
        if (_세션 == null || _도는중 || _창이닫혔다) return false;
        _도는중 = true;
        try
        {
            var 답 = await _세션.Api.GetRecentPeersAsync();
            // The window may have closed during the await, so the control is not updated.
            if (_창이닫혔다) return false;
            // The timer stops here, so polling does not repeat the request while the user has to
            // log in again.
            if (답.NeedLogin) { _시계.Stop(); 다시로그인?.Invoke(this, EventArgs.Empty); return false; }
            if (!답.Ok || 답.Value == null)
            {
                채우기(null, 답.Offline ? 방금켜진문구.서버에못닿음 : 방금켜진문구.못읽었다);
                return false;
            }
            if (!답.Value.Available)
            {
                // An empty string, not null, keeps the centre text visible but blank, so the
                // empty-list message is not shown when the server marks the list unavailable.
                채우기(null, "");
                return false;
            }
            채우기(답.Value, null);
            return true;
        }
        catch (Exception e) { Log.남기기("방금 켜진 PC 를 못 읽었다", e.GetType().Name + ": " + e.Message); return false; }
        finally { _도는중 = false; }
    }

    private async void 새로고침누름(object sender, RoutedEventArgs e)
    {
        if (_세션 == null) return;
        새로고침단추.IsEnabled = false;
        새로고침글.Text = 방금켜진문구.읽는중;
        try
        {
            while (_도는중 && !_창이닫혔다) await Task.Delay(50);
            // The 50 ms wait loop above lets a timer read finish first; otherwise 읽기 would return
            // false at once and the button would report a failure.
            var 됐나 = await 읽기();
            if (_창이닫혔다) return;
            새로고침글.Text = 됐나 ? 방금켜진문구.새로읽었다(_보이는수) : 방금켜진문구.못읽었다짧게;
        }
        finally { 새로고침단추.IsEnabled = true; }
    }

    private async void 빼기누름(object sender, RoutedEventArgs e)
    {
        var 줄 = 누른줄(sender);
        if (줄 == null || _세션 == null) return;
        // Only the clicked button is disabled, and it is enabled again only on failure, because on
        // success its row is removed.
        if (sender is Button 버튼) 버튼.IsEnabled = false;
        새로고침글.Text = 방금켜진문구.빼는중;
        var 답 = await _세션.Api.DoneRecentPeerAsync(줄.원본.RustdeskId, false);
        if (_창이닫혔다) return;
        if (답.NeedLogin) { 다시로그인?.Invoke(this, EventArgs.Empty); return; }
        if (!답.Ok)
        {
            if (sender is Button b) b.IsEnabled = true;
            새로고침글.Text = 방금켜진문구.빼지못했다;
            return;
        }
        // Takes the row out of the screen at once; the Reload that follows then replaces the list
        // with the server's list.
        if (목록.ItemsSource is List<방금켜진줄> 보였던)
        {
            var 남은것 = new List<방금켜진줄>(보였던);
            남은것.Remove(줄);
            보이기(남은것, null);
        }
        새로고침글.Text = 방금켜진문구.뺐다;
        Reload();
    }

    private void 채우기(RecentPeers? 답, string? 실패글)
    {
        var 줄들 = new List<방금켜진줄>();
        if (답?.Peers != null)
            foreach (var p in 답.Peers) 줄들.Add(new 방금켜진줄(p, 답.Now));
        보이기(줄들, 실패글);
    }

    // 실패글이 있으면 그 말을, 없고 목록이 비었으면 빈 목록 안내를 목록 자리에 보인다. 둘 다 아니면 가운데 글을 감춘다.
    private void 보이기(List<방금켜진줄> 줄들, string? 실패글)
    {
        목록.ItemsSource = 줄들;
        _보이는수 = 줄들.Count;
        var 말 = 실패글 ?? (줄들.Count == 0 ? 방금켜진문구.비었다 : null);
        가운데글.Text = 말 ?? "";
        가운데글.Visibility = 말 == null ? Visibility.Collapsed : Visibility.Visible;
        // Fires on every display, failures included, where the count is 0.
        개수가바뀌면?.Invoke(줄들.Count);
    }

    /// <summary>
    /// Row buttons carry their 방금켜진줄 in Tag; any other sender or Tag gives null.
    /// </summary>
    private static 방금켜진줄? 누른줄(object sender) =>
        (sender as FrameworkElement)?.Tag as 방금켜진줄;

    private void 접속누름(object sender, RoutedEventArgs e)
    {
        var 줄 = 누른줄(sender);
        if (줄 == null || _세션 == null) return;
        // A PC with a linked customer is opened through that customer; otherwise its raw RustDesk
        // id is passed.
        ConnectWindow.열기(Window.GetWindow(this), _세션, 줄.원본.Customer, 줄.원본.Customer == null ?줄.원본.RustdeskId : null, 창 =>
        {
            if (창.NeedLogin) { 다시로그인?.Invoke(this, EventArgs.Empty); return; }
            if (창.목록다시읽기필요) 거래처가바뀌면?.Invoke(this, EventArgs.Empty);
            if (창.띄웠나) 접속창이닫히면?.Invoke(this, EventArgs.Empty);
        });
    }

    private void 등록누름(object sender, RoutedEventArgs e)
    {
        var 줄 = 누른줄(sender);
        if (줄 == null || _세션 == null) return;
        // The dialog opens with no customer and the PC's RustDesk id; the lines below run only
        // after it closes.
        var 창 = new CustomerEditWindow(_세션, null, 줄.원본.RustdeskId) { Owner = Window.GetWindow(this) };
        창.ShowDialog();
        if (창.NeedLogin) { 다시로그인?.Invoke(this, EventArgs.Empty); return; }
        if (창.목록다시읽기필요)
        {
            거래처가바뀌면?.Invoke(this, EventArgs.Empty);
            Reload();
        }
    }
}

// 목록 한 줄. 화면에 보이는 그대로 여기서 다듬는다.
public class 방금켜진줄
{
    public RecentPeer 원본 { get; }
    public string 고객 { get; }
    public string 때 { get; }
    public string 지원 { get; }
    public Visibility 지원보이기 { get; }
    public string 번호 { get; }
    public string PC { get; }
    public string? PC전체 { get; }
    public string 공인IP { get; }
    public string 로컬IP { get; }
    public string 윈도우 { get; }
    public string? 윈도우전체 { get; }
    public Visibility 등록보이기 { get; }

    public 방금켜진줄(RecentPeer 원본, long 지금)
    {
        this.원본 = 원본;
        고객 = 방금켜진문구.이름(원본);
        때 = 방금켜진문구.몇분전(원본.Since, 지금);
        지원 = 방금켜진문구.지원줄(원본);
        // 지원줄 returns "" when there is no supporter name, so the support line is hidden in that
        // case.
        지원보이기 = 지원.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        번호 = Fmt.RustdeskId(원본.RustdeskId);
        PC = 원본.PcName ?? "";
        // 이름이 있을 때만 마우스를 대면 전체가 보이게 둔다.
        PC전체 = string.IsNullOrWhiteSpace(원본.PcName) ? null : 원본.PcName;
        공인IP = 원본.Ip ?? "";
        // Each local IP goes on its own line.
        로컬IP = 원본.LocalIps != null ? string.Join("\n", 원본.LocalIps) : "";
        // 「Windows XX (판)」 으로 와서 여기서 XX 만 남긴다.
        윈도우 = 방금켜진문구.윈도우칸(원본.WinVer);
        윈도우전체 = string.IsNullOrWhiteSpace(원본.WinVer) ? null : 원본.WinVer;
        등록보이기 = 원본.Customer == null ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>「방금 켜진 PC」 탭에 보이는 글.</summary>
public static class 방금켜진문구
{
    public const string 안내 = "고객이 원격 프로그램을 켜면 1분 안에 여기 뜹니다.";
    public const string 안내자세히 = "켜져 있는 동안 남아 있습니다. 고객이 끄거나 「빼기」를 누르면 빠집니다.";
    public const string 비었다 = "지금 켜진 고객 PC 가 없습니다.\n고객에게 원격 프로그램을 켜 달라고 하세요.";
    public const string 못읽었다 = "서버에서 목록을 못 읽었습니다. 잠시 뒤 다시 열어 주세요.";
    public const string 서버에못닿음 = "서버에 연결할 수 없습니다. 인터넷 연결을 확인하신 뒤 다시 열어 주세요.";
    public const string 처음보는PC = "처음 보는 PC";
    public const string 읽는중 = "읽는 중…";
    public const string 못읽었다짧게 = "못 읽었습니다";
    public const string 빼는중 = "빼는 중…";
    public const string 뺐다 = "목록에서 뺐습니다";
    public const string 빼지못했다 = "빼지 못했습니다. 다시 눌러 주세요";
    public const string 탭기본이름 = "켜진 PC";

    /// <summary>
    /// For example, 3 gives "새로 읽었습니다 (3대)" and 0 gives "새로 읽었습니다 (없음)".
    /// </summary>
    public static string 새로읽었다(int 개수) =>
        "새로 읽었습니다" + (개수 > 0 ? " (" + 개수 + "대)" : " (없음)");

    // 「방금」·「N분 전」·「N시간 전」·「N일 전」. 1분 안은 「방금」, 그 뒤는 버린다.
    public static string 몇분전(long 켜진시각, long 지금)
    {
        // Times are in seconds, as the thresholds show. For example, 7300 elapsed gives 7300/3600
        // = 2, so "2시간 전". A negative difference is under 60 and shows "방금".
        var 지난것 = 지금 - 켜진시각;
        if (지난것 < 60) return "방금";
        if (지난것 < 3600) return (지난것 / 60) + "분 전";
        if (지난것 < 86400) return (지난것 / 3600) + "시간 전";
        return (지난것 / 86400) + "일 전";
    }

    public static string 이름(RecentPeer? p) => p?.Customer != null && !string.IsNullOrWhiteSpace(p.Customer.Name)
        ? p.Customer.Name
        : 처음보는PC;

    /// <summary>
    /// A count of 0 or less gives the plain name, and 3 gives "켜진 PC (3)".
    /// </summary>
    public static string 탭이름(int 개수) => 개수 <= 0 ? 탭기본이름 : 탭기본이름 + " (" + 개수 + ")";

    /// <summary>
    /// Current support is shown in place of finished support.
    /// </summary>
    public static string 지원줄(RecentPeer? p) => !string.IsNullOrWhiteSpace(p?.SupportingBy)
        ? "지원 중 · " + p!.SupportingBy
        : !string.IsNullOrWhiteSpace(p?.SupportedBy) ? "지원 끝 · " + p!.SupportedBy : "";

    public static string 윈도우칸(string? 전체)
    {
        if (string.IsNullOrWhiteSpace(전체)) return "";
        var 글 = 전체!.Trim();
        // The bracket part is cut only when " (" is not at the start and the text ends with ")".
        // For example, "Windows 11 Pro (26100)" becomes "Windows 11 Pro", and then "11 Pro".
        var 뒤 = 글.LastIndexOf(" (", StringComparison.Ordinal);
        if (뒤 > 0 && 글.EndsWith(")", StringComparison.Ordinal)) 글 = 글.Substring(0, 뒤);
        if (글.StartsWith("Windows ", StringComparison.OrdinalIgnoreCase)) 글 = 글.Substring("Windows ".Length);
        return 글;
    }
}
