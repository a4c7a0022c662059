namespace SupportConsole.Ui
{
    /// <summary>고객 목록 정렬 - 최근 접속 순, 이름 순 (CustomerFilter)</summary>
    public enum CustomerSort
    {
        Recent,
        Name,
    }
}
