using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SupportConsole.Core;

/* 프로그램을 지운 거래처 창.

   그 PC 에서 프로그램을 지운 거래처마다 '목록에서 빼기' 또는 '그대로 두기'를 고른다.
   처리 중·결과·오류는 줄마다 따로 보인다. 창은 언제든 닫을 수 있다. */

namespace SupportConsole.Ui
{
  /// <summary>프로그램을 지운 거래처 창 — Session 으로 서버에 빼기·두기를 보낸다.
  /// 닫힌 뒤 부른 쪽은 목록다시읽기필요·다시로그인필요를 본다.</summary>
  public partial class 지운거래처창 : Window
  {
    readonly Session _세션;
    bool _닫혔다;

    /// <summary>창이 닫힌 뒤 목록을 다시 읽어야 하는지 — 빼기를 눌렀거나 처리에 실패했으면 켠다.</summary>
    public bool 목록다시읽기필요 { get; private set; }

    /// <summary>로그인이 풀려 다시 로그인해야 하는지.</summary>
    public bool 다시로그인필요 { get; private set; }

    public 지운거래처창(Session 세션, IEnumerable<Customer> 물을것)
    {
      InitializeComponent();
      Title = AppInfo.WindowTitle(지운거래처문구.제목);
      _세션 = 세션;
      거래처목록.ItemsSource = (물을것 ?? Enumerable.Empty<Customer>())
        .Select(c => new 지운거래처줄(c)).ToList();
      /* 처리 중인 서버 답이 도는 터라도 그대로 닫는다 — 답은 await 뒤에서 닫혔는지 보고 버린다 */
      Closed += (s, e) => _닫혔다 = true;
    }

    private void 창이뜨면(object sender, RoutedEventArgs e)
    {
      창자리.화면안에두기(this);
      닫기단추.Focus();
    }

    static 지운거래처줄 누른줄(object sender)
    {
      return (sender as FrameworkElement)?.DataContext as 지운거래처줄;
    }

    private async void 빼기누름(object sender, RoutedEventArgs e)
    {
      var 줄 = 누른줄(sender);
      if (줄 == null || !줄.누를수있나) return;
      줄.시작(지운거래처줄.단계.빼는중);
      목록다시읽기필요 = true;
      var 결과 = await _세션.Api.HideCustomerAsync(줄.원본.Id);
      if (_닫혔다) return;
      if (결과.NeedLogin) { 로그인풀림(); return; }
      if (!결과.Ok) { 실패(줄, 결과.Message); return; }
      줄.끝(지운거래처줄.단계.뺐음, 결과.Value != null && 결과.Value.UnattendedCleared);
    }

    private async void 두기누름(object sender, RoutedEventArgs e)
    {
      var 줄 = 누른줄(sender);
      if (줄 == null || !줄.누를수있나) return;
      줄.시작(지운거래처줄.단계.두는중);
      var 결과 = await _세션.Api.KeepWipedAsync(줄.원본.Id);
      if (_닫혔다) return;
      if (결과.NeedLogin) { 로그인풀림(); return; }
      if (!결과.Ok) { 실패(줄, 결과.Message); return; }
      줄.끝(지운거래처줄.단계.뒀음, false);
    }

    void 실패(지운거래처줄 줄, string 글)
    {
      목록다시읽기필요 = true;
      줄.실패(글);
    }

    void 로그인풀림()
    {
      다시로그인필요 = true;
      Close();
    }
  }

  /// <summary>지운거래처창의 한 줄 — 이름·번호·지운 때 + 빼기/두기 한 쌍(Session 안 본다).</summary>
  public sealed class 지운거래처줄 : INotifyPropertyChanged
  {
    public enum 단계 { 물음, 빼는중, 두는중, 뺐음, 뒀음 }

    private 단계 _단계 = 단계.물음;
    private string _오류글 = "";
    bool _무인남음;
    public event PropertyChangedEventHandler PropertyChanged;

    public 지운거래처줄(Customer 고객)
    {
      원본 = 고객;
      이름 = 고객.Name ?? "";
      설명 = 지운거래처문구.줄설명(고객);
    }

    public Customer 원본 { get; }
    public string 이름 { get; }
    public string 설명 { get; }

    bool 도는중 { get { return _단계 == 단계.빼는중 || _단계 == 단계.두는중; } }
    bool 끝났나 { get { return _단계 == 단계.뺐음 || _단계 == 단계.뒀음; } }
    public Visibility 단추보임 { get { return 끝났나 ? Visibility.Collapsed : Visibility.Visible; } }
    public bool 누를수있나 { get { return _단계 == 단계.물음; } }
    public string 진행글 { get { return _단계 == 단계.빼는중 ? 지운거래처문구.빼는중 :
      _단계 == 단계.두는중 ? 지운거래처문구.두는중 : ""; } }
    /* 뺐을 때 무인 접속 비밀번호가 그 PC 에 남아 있을 수 있으면 그 안내를 한 줄 덧붙인다 */
    public string 결과글
    {
      get
      {
        if (_단계 == 단계.뺐음)
        {
          var 글 = 지운거래처문구.뺐다;
          if (_무인남음) 글 += "\n" + 지운거래처문구.무인남음;
          return 글;
        }
        if (_단계 == 단계.뒀음) return 지운거래처문구.뒀다;
        return "";
      }
    }
    public Visibility 결과보임 { get { return 끝났나 ? Visibility.Visible : Visibility.Collapsed; } }
    public string 오류글 { get { return _오류글; } }
    public Visibility 오류보임 { get { return _오류글.Length > 0 ? Visibility.Visible : Visibility.Collapsed; } }

    public void 시작(단계 어느것)
    {
      _단계 = 어느것;
      _오류글 = "";
      바뀜();
    }

    /// <summary>끝난 단계와, 무인 접속 비밀번호가 남아 있을 수 있는지를 함께 준다.</summary>
    public void 끝(단계 어느것, bool 무인남음 = false)
    {
      _단계 = 어느것;
      _무인남음 = 무인남음;
      바뀜();
    }

    public void 실패(string 글)
    {
      _단계 = 단계.물음;
      _오류글 = string.IsNullOrEmpty(글) ? "처리하지 못했습니다. 잠시 뒤 다시 눌러 주세요." : 글;
      바뀜();
    }

    void 바뀜()
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
  }

  /// <summary>프로그램을 지운 거래처 창에 물을 거래처 고르기.</summary>
  public static class 지운거래처고르기
  {
    /// <summary>지웠다고 알려졌고 아직 '그대로 두기'를 고르지 않은 거래처만, 지운 때 최근 순 다음 이름 순으로.</summary>
    public static List<Customer> 물을것(IEnumerable<Customer> 목록)
    {
      return (목록 ?? Enumerable.Empty<Customer>())
        .Where(c => c != null &&
          !string.IsNullOrEmpty(c.WipedAt) && c.WipeKept == false)
        .OrderByDescending(c => c.WipedAt, StringComparer.Ordinal)
        .ThenBy(c => c.Name ?? "", StringComparer.CurrentCulture)
        .ToList();
    }
  }

  /// <summary>프로그램을 지운 거래처 창 문구.</summary>
  public static class 지운거래처문구
  {
    public const string 제목 = "프로그램을 지운 거래처";
    public const string 빼는중 = "빼는 중…";
    public const string 뒀다 = "그대로 둡니다. 다시 묻지 않습니다.";
    public const string 뺐다 = "목록에서 뺐습니다.";
    public const string 무인남음 = "무인 접속 비밀번호가 그 PC 에 남아 있을 수 있습니다.\n남아 있으면 그 PC 에서 직접 꺼 주세요.";
    public const string 두는중 = "저장하는 중…";

    /// <summary>한 줄 설명 — 원격 접속 번호 · 지운 때(한국 시각).</summary>
    public static string 줄설명(Customer 고객)
    {
      return Fmt.RustdeskId(고객.RustdeskId) + " · " +
        Fmt.KstDateTime(고객.WipedAt) + " 지움";
    }
  }

  /// <summary>지운거래처창이 닫힌 뒤의 결과 — 목록을 다시 읽어야 하는지와 다시 로그인해야 하는지를 함께 넘긴다.</summary>
  public sealed class 지운거래처결과
  {
    public 지운거래처결과(bool 목록다시읽기필요, bool 다시로그인필요)
    {
      this.목록다시읽기필요 = 목록다시읽기필요;
      this.다시로그인필요 = 다시로그인필요;
    }

    public bool 목록다시읽기필요 { get; }
    public bool 다시로그인필요 { get; }
  }
}
