namespace SupportConsole.Ui
{
    /// <summary>새 창을 앞으로 올린 결과 (앞으로.새창을앞으로)</summary>
    public enum 앞으로결과
    {
        올림,
        못찾음,
        막힘,
    }
}
