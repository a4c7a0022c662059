using System.Windows;

namespace SupportConsole.Ui;

/// <summary>
/// 창 크기와 자리를 작업 영역 안에 맞추는 계산.
/// 작업 영역 값이 NaN·무한대·0 이하이면 바라는 값을 그대로 둔다.
/// </summary>
public static class 창크기
{
    public static Size 작업영역에맞추기(Size 바라는크기, Size 작업영역)
    {
        return new Size(한쪽(바라는크기.Width, 작업영역.Width),
                        한쪽(바라는크기.Height, 작업영역.Height));
    }

    private static double 한쪽(double 바라는것, double 쓸수있는것)
    {
        if (double.IsNaN(쓸수있는것)
            || double.IsInfinity(쓸수있는것)
            || 쓸수있는것 <= 0)
        {
            return 바라는것;
        }
        if (double.IsNaN(바라는것) || double.IsInfinity(바라는것))
        {
            return 바라는것;
        }
        return 바라는것 > 쓸수있는것 ? 쓸수있는것 : 바라는것;
    }

    /// <summary>
    /// 창 아래끝이 작업 영역 밑으로 넘치면 위로 올린다.
    ///
    /// 밑은 <paramref name="작업영역위"/> 에 <paramref name="작업영역높이"/> 를 더한 자리다 — 화면 크기가 아니다.
    ///
    /// 창이 작업 영역보다 높으면 위끝을 작업 영역 위에 맞춘다.
    /// </summary>
    public static double 아래로넘치면올리기(
        double 지금위, double 창높이, double 작업영역위, double 작업영역높이)
    {
        if (double.IsNaN(지금위) || double.IsInfinity(지금위))
        {
            return 지금위;
        }
        if (double.IsNaN(창높이) || double.IsInfinity(창높이) || 창높이 <= 0)
        {
            return 지금위;
        }
        if (double.IsNaN(작업영역위) || double.IsInfinity(작업영역위))
        {
            return 지금위;
        }
        if (double.IsNaN(작업영역높이) || double.IsInfinity(작업영역높이) || 작업영역높이 <= 0)
        {
            return 지금위;
        }
        var 밑 = 작업영역위 + 작업영역높이;
        if (지금위 + 창높이 <= 밑)
        {
            return 지금위;
        }
        var 올림 = 밑 - 창높이;
        return 올림 < 작업영역위 ? 작업영역위 : 올림;
    }
}
