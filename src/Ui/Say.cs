using System;
using System.Windows;

namespace SupportConsole.Ui;

/// <summary>
/// 창·단추가 알리고 물을 때 쓰는 한 곳.
/// 묻는법·알리는법을 붙여 두면 글씨 창을 띄우지 않고 그것을 쓴다.
/// </summary>
public static class Say
{
    /// <summary>붙인 것이 있으면 글씨 창을 띄우지 않고 이것을 쓴다.</summary>
    public static Func<Window?, string, bool>? 묻는법 { get; set; }
    public static Action<Window?, string>? 알리는법 { get; set; }

    public static void Tell(Window? owner, string message)
    {
        if (알리는법 != null) { 알리는법(owner, message); return; }
        if (owner == null) MessageBox.Show(message, "원격지원 관리", MessageBoxButton.OK, MessageBoxImage.Information);
        else MessageBox.Show(owner, message, "원격지원 관리", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static bool Ask(Window? owner, string message)
    {
        if (묻는법 != null) return 묻는법(owner, message);
        return (owner == null
            ? MessageBox.Show(message, "확인", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation)
            : MessageBox.Show(owner, message, "확인", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation))
            == MessageBoxResult.OK;
    }
}
