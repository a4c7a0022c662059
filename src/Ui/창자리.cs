using System.Windows;

/* 창자리 — 창이 모니터 밖으로 나가지 않게.

   내용이나 시스템 배율이 바뀌어 창 높이가 커지면 바닥이 모니터 밖으로 떨어져 단추가 안 보일 수 있다.
   높이를 작업 영역으로 묶고, 커지면(SizeChanged) 위로 올린다(아래로는 내리지 않는다). */

namespace SupportConsole.Ui
{
    /// <summary>창이 모니터 밖으로 나가지 않게 — 높이는 작업 영역까지, 커지면 위로만 올린다.</summary>
    public static class 창자리
    {
      public static void 화면안에두기(Window 창)
      {
        if (창 == null) return;
        try
        {
          /* 창 높이가 작업 영역을 넘지 않게 한다 */
          창.MaxHeight = SystemParameters.WorkArea.Height;
          창.SizeChanged += (s, e) => 넘치면올리기(창, e.NewSize.Height);
        }
        catch { /* 자리잡기는 꾸밈새 — 실패해도 창을 막지 않는다 */ }
      }

      static void 넘치면올리기(Window 창, double 새높이)
      {
        try
        {
          if (double.IsNaN(창.Top)) return;
          Rect 자리 = SystemParameters.WorkArea;
          double 맞춤 = 창크기.아래로넘치면올리기(창.Top, 새높이, 자리.Top, 자리.Height);
          if (맞춤 != 창.Top) 창.Top = 맞춤;
        }
        catch { }
      }
    }
}
