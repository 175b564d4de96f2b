namespace TaxAutoDown;

/// <summary>로그 쓰기 추상화. UI 피드백 콜백은 UI에 남기고 이것만 서비스 계층으로 내려보낸다.</summary>
public interface ILogService
{
    /// <summary>
    /// Takes finished text only; the signature carries no level or format arguments.
    /// </summary>
    void Log(string message);
}
