namespace SupportConsole.Core
{
    /// <summary>원격 프로그램을 두고 할 일 (RustDeskFetch.무엇을할까)</summary>
    public enum 할일
    {
        그대로,
        받기,
        바꾸기,
        다음에,
    }
}
