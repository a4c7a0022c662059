namespace SupportConsole.Ui;

/// <summary>
/// 직원 PC 목록과 견줘 본 이 PC의 등록 상태 (내PC등록.내PC가등록됐나).
/// </summary>
public enum 내PC등록상태
{
    모름,
    등록됨,
    만료됨,
}
