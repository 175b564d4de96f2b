namespace TaxAutoDown;

public class DownloadEvent
{
    public string CustomerName { get; set; } = "";
    public string DocType      { get; set; } = "";
    public bool   Success      { get; set; }
    public string Detail       { get; set; } = "";
    /// <summary>
    /// The time is fixed when the event is created, not when its line is written.
    /// </summary>
    public DateTime Time       { get; set; } = DateTime.Now;

    // 요약 라인: "[완료]/[실패]" + 시각 + 고객명 + 서류, 실패 시 상세 내용 덧붙임
    public string ToLogLine() =>
        $"[{(Success ? "완료" : "실패")}] {Time:MM-dd HH:mm:ss}  {CustomerName}  {DocType}" +
        (Success ? "" : "  — " + Detail);
}

public class RowResult
{
    public int    RowIndex      { get; set; }
    public int    PageNumber    { get; set; }
    public string Name          { get; set; } = "";
    public string ReceiptNo     { get; set; } = "";
    public bool   Ok신고서        { get; set; }
    public bool   Ok접수증        { get; set; }
    public bool   Ok납부서        { get; set; }
    /// <summary>
    /// This is computed, not stored, so it always follows the three flags.
    /// </summary>
    public bool   AllOk         => Ok신고서 && Ok접수증 && Ok납부서;
    /// <summary>
    /// IsAllButtonMissing drops empty lines but does not trim them, so a whitespace-only line makes
    /// it false.
    /// </summary>
    public string FailDetail    { get; set; } = "";   // 실패 원인 (JS 텍스트 또는 "✗ 단계명")

    // 실패 원인의 모든 줄이 "버튼 없음" 인 경우
    public bool IsAllButtonMissing =>
        !AllOk && !string.IsNullOrEmpty(FailDetail) &&
        FailDetail.Trim().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                  .All(l => l.Contains("버튼 없음"));

    // 완료되지 않은 서류 이름 목록
    public string MissedSummary()
    {
        var missed = new List<string>();
        if (!Ok신고서) missed.Add("신고서");
        if (!Ok접수증) missed.Add("접수증");
        if (!Ok납부서) missed.Add("납부서");
        // All three flags set gives an empty string. Otherwise names are joined in a fixed order,
        // for example "신고서, 납부서".
        return missed.Count > 0 ? string.Join(", ", missed) : "";
    }
}
