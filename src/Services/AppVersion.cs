namespace TaxAutoDown;

/// <summary>현재 실행 중인 프로그램 버전 (어셈블리 버전과 동일)</summary>
public static class AppVersion
{
    public static readonly string Version =
        typeof(AppVersion).Assembly.GetName().Version!.ToString(3);
}
