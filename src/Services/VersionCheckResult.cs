namespace TaxAutoDown;

/// <summary>버전 확인 결과 — 상태, 사용자에게 보여줄 메시지, 최신 버전</summary>
public record VersionCheckResult(VersionStatus Status, string? Message = null, string? Latest = null);
