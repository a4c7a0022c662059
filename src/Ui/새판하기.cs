using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SupportConsole.Core;

/* 새판하기 — 로그인 뒤에 도는 새 판 감지.

   새 판이 있는지 살피고, '받기'이면 새판창이 받아 둔 새 판으로 바꾸고 같은 자리에서 새로 띄운다.
   고장난 새 판은 이번 시작 안에서는 다시 받지 않는다. 만드는 곳은 저절로 바꾸지 않는다.
   실제 바꾸기·되돌리기·띄우기는 새판바꾸기에 있다. */

namespace SupportConsole.Ui
{
  /// <summary>로그인 뒤 새 판 감지 — 문구와 진짜 받는 과정을 연결한다. 실제 바꾸기는 새판바꾸기에 있다.</summary>
  public static class 새판하기
  {
    static readonly HashSet<string> _고장난쪽지 = new HashSet<string>();
    static readonly object _기억자물쇠 = new object();
    static string _지난못읽음;
    static bool _도장틀림알림;

    public sealed class 새판판단
    {
      public 새판할일 할일 { get; set; }
      public 판쪽지 쪽지 { get; set; }
    }

    public static string 방금바꾼판 { get; set; }

    /// <summary>받아 둔 새 판이 쪽지와 맞지 않았을 때 이번 시작 안에서는 다시 받지 않도록 기억한다.</summary>
    public static void 고장기억(판쪽지 쪽지)
    {
      if (쪽지 == null) return;
      lock (_기억자물쇠) _고장난쪽지.Add(쪽지열쇠(쪽지));
    }

    /// <summary>이번 시작 안에서 이미 고장이 난 새 판 쪽지인가.</summary>
    public static bool 고장이었나(판쪽지 쪽지)
    {
      if (쪽지 == null) return false;
      lock (_기억자물쇠) return _고장난쪽지.Contains(쪽지열쇠(쪽지));
    }

    /// <summary>다시 시도할 수 있도록 고장난 새 판 기억과 실패 알림 기억을 지운다.</summary>
    public static void 고장기억지우기()
    {
      lock (_기억자물쇠) { _고장난쪽지.Clear(); _도장틀림알림 = false; _지난못읽음 = null; }
    }

    static string 쪽지열쇠(판쪽지 쪽지)
    {
      return 쪽지 == null ? "" : (쪽지.판 ?? "") + "|" + (쪽지.지문 ?? "").ToLowerInvariant();
    }

    /// <summary>'살펴본다'만 하는 판단 — 받지도 바꾸지도 않는다. 새 판으로 바꿀 수 있는지(만드는 곳·쓰기)는
    /// '할일' 판단에 그대로 돌려준다. 쪽지가 있는데 판이 더 높지 않을 때도 쪽지를 돌려준다.</summary>
    public static async Task<새판판단> 살피기(string serverUrl, string 지금판, string 지금exe, CancellationToken 멈춤)
    {
      try
      {
        쪽지결과 가져왔다 = await 쪽지받는법(serverUrl, 멈춤).ConfigureAwait(false);
        if (멈춤.IsCancellationRequested) return new 새판판단 { 할일 = 새판할일.그대로 };
        if (가져왔다 == null || 가져왔다.쪽지 == null)
        {
          string 무엇 = 가져왔다 == null ? "답 없음" : 가져왔다.기록줄;
          if (가져왔다 != null && 가져왔다.도장틀림)
          {
            /* 도장 검증 실패 — 알린다(기록 + 서버로). 매 로그인마다 보내지 않도록 한 번만. */
            bool 알리기;
            lock (_기억자물쇠) { 알리기 = !_도장틀림알림; _도장틀림알림 = true; }
            if (알리기) 고장알리는법("판 쪽지의 도장이 맞지 않다", 무엇);
          }
          else if (!string.IsNullOrEmpty(무엇) && !string.Equals(무엇, _지난못읽음, StringComparison.Ordinal))
          {
            _지난못읽음 = 무엇;                       // 반복 시도마다 같은 기록을 또 쓰지 않는다
            Log.남기기("새 판 확인", 무엇);
          }
          return new 새판판단 { 할일 = 새판할일.그대로 };
        }
        _지난못읽음 = null;                            // 다시 읽히면 다음에 나는 이상이 다시 기록된다
        판쪽지 쪽지 = 가져왔다.쪽지;

        if (!새판.더높은가(쪽지.판, 지금판)) return new 새판판단 { 할일 = 새판할일.그대로, 쪽지 = 쪽지 };   // 안 알린다 — 쪽지는 든다
        if (고장이었나(쪽지)) return new 새판판단 { 할일 = 새판할일.그대로, 쪽지 = 쪽지 };                // 이미 고장난 새 판은 다시 받지 않는다

        bool 만드는곳 = 새판.만드는곳인가(지금exe);
        bool 쓰기가능 = 새판.쓸수있나(Path.GetDirectoryName(지금exe ?? ""));
        return new 새판판단 { 할일 = 새판.무엇을할까(쪽지, 지금판, 만드는곳, 쓰기가능), 쪽지 = 쪽지 };
      }
      catch (Exception e)
      {
        if (!멈춤.IsCancellationRequested) Log.남기기("새 판 확인", e);
        return new 새판판단 { 할일 = 새판할일.그대로 };   // 이상이 나도 기록하고 그대로 쓴다 — 시작은 막지 않는다
      }
    }

    /// <summary>받아 둔 새 판으로 바꾸고 띄운다. 못 바꿨으면 알리고 이유(문장)를 돌려준다;
    /// 못 띄웠으면 옛 판으로 되돌리고(되돌리지 못했으면 그 사실도) 알리고 돌려준다.
    /// 성공이면 null — 끝났다는 한 줄은 기록으로 남긴다.</summary>
    public static string 바꾸고띄우기(string 지금exe, string 받아둔파일, string 옛판)
    {
      바꾸기결과 바꿨다 = 새판바꾸기.바꾸기(지금exe, 받아둔파일);
      if (!바꿨다.Ok)
      {
        고장알리는법("바꾸지 못했다", 바꿨다.기록줄);
        return 바꿨다.기록줄 ?? "바꾸지 못했다";
      }
      string 띄운오류 = 띄우는법(지금exe, 옛판);
      if (띄운오류 == null)
      {
        Log.남기기("새 판으로 바꾸고 띄웠다", 옛판 + " → " + 지금exe);
        return null;
      }
      bool 되돌렸다 = 새판바꾸기.되돌리기(지금exe, 바꿨다.옛자리);
      string 이유 = 띄운오류 + (되돌렸다 ? " — 옛 판으로 되돌렸다" : " — 옛 판 되돌리기도 실패");
      고장알리는법("새 판을 띄우지 못했다", 이유);
      return 이유;
    }

    /// <summary>새 판을 쓰지 못했다는 문장을 기록하고 오류 보고로 보낸다 — 보내기가 실패해도 그대로 넘긴다.
    /// '고장알리는법'의 기본 구현.</summary>
    public static void 고장알리기(string 무엇, string 기록줄)
    {
      Log.남기기("새 판 - " + 무엇, 기록줄 ?? "");
      try { ErrorReporter.Report("오류", "업그레이드 실패 - " + 무엇, 기록줄 ?? "", Log.끝부분(10, 4000)); }
      catch (Exception) { }
    }

    /// <summary>옛 판에 남겨 둔 .old 를 조금씩 기다리며 지운다 — 끝내 잠겨 있으면 다음 시작 때 또 지운다.
    /// 시작을 붙잡지 않도록 별도 작업으로 돈다.</summary>
    public static void 켜진뒤정리(string 지금exe)
    {
      if (string.IsNullOrEmpty(지금exe)) return;
      Task.Run(async () =>
      {
        for (int 번 = 0; 번 < 10; 번++)
        {
          새판바꾸기.옛파일지우기(지금exe);
          if (!File.Exists(지금exe + ".old")) return;                 // 지웠다 — 다 됐다
          await Task.Delay(1000).ConfigureAwait(false);
        }
        Log.남기기("새 판 - 옛 파일을 아직 못 지웠다(다음에 켤 때 또 지운다)", 지금exe + ".old");
      });
    }

    /* 시험이 받기·바꾸기·띄우기를 바꿔 끼울 수 있게 둔 자리 — 기본은 진짜 호출이다. */
    public static Func<string, CancellationToken, Task<쪽지결과>> 쪽지받는법 { get; set; } = 새판.쪽지받기;
    public static Func<string, 판쪽지, Action<long, long>, CancellationToken, Task<새판받기결과>> 받아두는법 { get; set; } = 새판.받아두기;
    public static Func<string, string, string, string> 바꾸고띄우는법 { get; set; } = 바꾸고띄우기;
    public static Func<string, string, string> 띄우는법 { get; set; } = 새판바꾸기.띄우기;
    /// <summary>실패 알림(기록 + 오류 보고) — 기본은 진짜로 보낸다. 시험은 이 자리를 막아 진짜로 새지 않게 한다.</summary>
    public static Action<string, string> 고장알리는법 { get; set; } = 고장알리기;
    public static class 문구
    {
      public const string 열린창 = "접속 창에 저장하지 않은 AS 내용이 있습니다 — 저장한 뒤 다시 눌러 주세요.";
      public const string 못바꿨다 = "새 판으로 바꾸지 못했습니다. 지금 판을 그대로 씁니다 — 다음에 켤 때 다시 해 봅니다.";
      public const string 확인중 = "새 판이 있는지 보는 중입니다…";
      public const string 건너뛰기 = "건너뛰기";
      public static string 바꾸는중(string 판) { return "새 판으로 바꾸는 중입니다(" + 판 + "). 잠시만 기다려 주세요."; }
      public static string 준비됐다(string 판) { return "새 판이 준비됐습니다(" + 판 + ") — 바꾸면 다시 켜지고 로그인을 한 번 더 합니다."; }
      public const string 못쓰는자리 = "이 자리에서는 새 판으로 바꿀 수 없습니다 — 새로 받아 주세요.";
      public static string 바꿨다(string 판) { return "새 판으로 바꿨습니다(" + 판 + ")."; }
      public static string 만드는곳(string 판) { return "새 판이 있습니다(" + 판 + ") — 만드는 곳의 파일이라 저절로 바꾸지 않습니다."; }
      public const string 단추 = "지금 바꾸기";
      public const string 단추도는중 = "바꾸는 중…";
    }
  }
}
