namespace SupportConsole.Core
{
    /// <summary>새 판을 두고 할 일 (새판.무엇을할까)</summary>
    public enum 새판할일
    {
        /// <summary>
        /// 그대로 is value 0, the default of an unset field.
        /// </summary>
        그대로,
        받기,
        만드는곳,
        못쓰는자리,
    }
}
