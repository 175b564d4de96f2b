/*
 * Tracks one download run and writes it out as text and JSON. Each document attempt goes into
 * Events and is appended at once to a per-day log file, and each finished row goes into Results as
 * a one-line summary. WriteSummary and WriteReport then build their counts and failure lists from
 * Results. The whole object is also written to resume.json as a checkpoint, so a restarted run can
 * reload CompletedReceiptNos and skip receipt numbers it already handled. Every file write catches
 * its own exceptions, so logging never stops the download loop.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.DevTools;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Support.UI;

namespace TaxAutoDown;

public class DownloadSession
{
    /// <summary>
    /// Set when the object is built, but a checkpoint load overwrites it with the saved value. A
    /// resumed run therefore keeps its first start time for elapsed-time figures and the report
    /// file name.
    /// </summary>
    public DateTime   StartTime  { get; set; } = DateTime.Now;

    // 조회 날짜 구간
    public string DateFrom { get; set; } = "";
    public string DateTo   { get; set; } = "";
    public int    LastPage    { get; set; }
    public int    LastRow     { get; set; }

    // ── Resume: 완료된 영수증번호 HashSet ──
    public HashSet<string> CompletedReceiptNos { get; set; } = new();
    public List<RowResult> Results  { get; set; } = new();
    public List<DownloadEvent> Events { get; set; } = new();

    /// <summary>
    /// These members rescan Results on every access and are not cached, so they always reflect rows
    /// added since the last call.
    /// </summary>
    public IEnumerable<RowResult> Failures => Results.Where(r => !r.AllOk);
    public int SuccessCount => Results.Count(r => r.AllOk);
    public int FailCount    => Results.Count(r => !r.AllOk);

    // 이벤트 추가 + 즉시 파일 쓰기 (프로세스 강제 종료 대비)
    public void AddEvent(string logFolder, string customer, string docType, bool success, string detail = "")
    {
        var ev = new DownloadEvent { CustomerName = customer, DocType = docType, Success = success, Detail = detail };
        Events.Add(ev);
        try
        {
            // AppendAllText does not create missing folders, so the folder is made first; if this
            // step fails, the exception is caught and only the log line is lost, while the event
            // stays in Events.
            Directory.CreateDirectory(logFolder);
            File.AppendAllText(DownloadLogPath(logFolder), ev.ToLogLine() + Environment.NewLine);
        }
        catch (Exception) { /* 로그 실패는 무시 */ }
    }

    // 세션 시작 헤더
    public void WriteSessionHeader(string logFolder, string dateFrom, string dateTo, int totalCount)
    {
        try
        {
            Directory.CreateDirectory(logFolder);
            var path = DownloadLogPath(logFolder);
            var sb = new StringBuilder();
            // Each header and footer rule is 48 characters wide.
            sb.AppendLine(new string('═', 48));
            sb.AppendLine($"  세션 시작: {StartTime:yyyy-MM-dd HH:mm:ss}");
            // The period line depends only on dateFrom, so an empty dateTo still prints as "from ~
            // ".
            if (!string.IsNullOrEmpty(dateFrom))
                sb.AppendLine($"  조회 기간: {dateFrom} ~ {dateTo}");
            // A zero or negative count omits this line.
            if (totalCount > 0)
                sb.AppendLine($"  총 조회건: {totalCount}건");
            sb.AppendLine(new string('═', 48));
            File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch (Exception) { /* 로그 실패는 무시 */ }
    }

    // 행별 요약 1줄 — 저장된 전체 파일명을 같은 행에 붙임
    public void WriteRowSummary(string logFolder, RowResult row, string? customerFolder = null)
    {
        try
        {
            var sb = new StringBuilder();
            string status = row.AllOk ? "완료" : "일부실패";

            // D3 pads the index, so 7 becomes "007", and -10 left-aligns the name in a
            // 10-character column, which keeps rows lined up in the log.
            sb.Append($"[{row.RowIndex:D3}] {row.Name,-10} [{status}]");
            sb.Append($"  신고서:{(row.Ok신고서 ? "✓" : "✗")}");
            sb.Append($" 접수증:{(row.Ok접수증 ? "✓" : "✗")}");
            sb.Append($" 납부서:{(row.Ok납부서 ? "✓" : "✗")}");

            // Blank lines are dropped and the rest are trimmed, so a FailDetail of "a\n\n b "
            // becomes "a | b".
            if (!row.AllOk && !string.IsNullOrEmpty(row.FailDetail))
            {
                // 빈 줄을 제외한 실패 원인을 " | " 로 연결
                var failLines = string.Join(" | ",
                    row.FailDetail.Trim().Split(new[] { '\n' }, StringSplitOptions.None)
                       .Where(l => !string.IsNullOrEmpty(l.Trim()))
                       .Select(l => l.Trim()));
                sb.Append($"\n       원인: {failLines}");
            }

            // 저장된 파일 목록 — 요약 파일에도 전체 파일명 명시 (null 폴더 처리)
            if (!string.IsNullOrEmpty(customerFolder) && Directory.Exists(customerFolder))
            {
                // Every PDF in the customer folder is listed, so this includes files saved by
                // earlier runs into the same folder, not only this row's files.
                var savedFiles = Directory.GetFiles(customerFolder, "*.pdf")
                    .Select(Path.GetFileName)
                    .Where(f => f != null)
                    .ToList();
                // Continuation names are indented 13 spaces so they line up under the first name
                // after the label.
                if (savedFiles.Count > 0)
                    sb.Append($"\n       저장: {string.Join("\n             ", savedFiles)}");
            }

            File.AppendAllText(DownloadLogPath(logFolder), sb.ToString() + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception) { /* 로그 실패는 무시 */ }
    }

    // 세션 종료 요약
    public void WriteSummary(string logFolder)
    {
        try
        {
            var path   = DownloadLogPath(logFolder);
            var span   = DateTime.Now - StartTime;
            var sb     = new StringBuilder();
            sb.AppendLine(new string('─', 48));
            // Minutes are truncated, so 95.7 minutes prints as 95.
            sb.AppendLine($"[요약] {StartTime:MM-dd HH:mm} ~ {DateTime.Now:HH:mm}  소요 {(int)span.TotalMinutes}분  총 {Results.Count}건  완료 {SuccessCount}건  실패 {FailCount}건");
            if (FailCount > 0)
            {
                foreach (var f in Failures)
                    sb.AppendLine($"  [실패] {f.Name}  미완료: {f.MissedSummary()}");
            }
            sb.AppendLine(new string('─', 48));
            File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch (Exception) { /* 로그 실패는 무시 */ }
    }

    // 분석용 리포트 파일 생성
    public string? WriteReport(string logFolder)
    {
        try
        {
            Directory.CreateDirectory(logFolder);
            // The name comes from StartTime, so writing again for the same session replaces the
            // earlier report instead of adding a new one.
            var path    = Path.Combine(logFolder, $"report_{StartTime:yyyyMMdd_HHmmss}.txt");
            var elapsed = DateTime.Now - StartTime;
            var sb      = new StringBuilder();

            sb.AppendLine($"TaxAutoDown 처리 결과 분석 리포트");
            sb.AppendLine(new string('═', 48));
            sb.AppendLine($"  세션 시작 : {StartTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  세션 종료 : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // TotalHours is truncated and not wrapped at 24, so 26 h 5 min 9 s prints as 26 hours,
            // 5 minutes and 9 seconds.
            sb.AppendLine($"  소요 시간 : {(int)elapsed.TotalHours}시간 {elapsed.Minutes}분 {elapsed.Seconds}초");
            sb.AppendLine($"  총 처리건 : {Results.Count}건");
            sb.AppendLine($"  완    료 : {SuccessCount}건");
            sb.AppendLine($"  실    패 : {FailCount}건");
            // This guard skips the rate when there are no results, which avoids a 0/0 percentage;
            // F0 rounds, so 2 of 3 prints as 67%.
            if (Results.Count > 0)
                sb.AppendLine($"  성 공 률 : {(double)SuccessCount / Results.Count * 100:F0}%");
            sb.AppendLine(new string('─', 48));

            // 실패 항목 상세
            if (FailCount > 0)
            {
                sb.AppendLine("【실패 항목 상세】");
                foreach (var f in Failures)
                {
                    sb.AppendLine($"  [{f.RowIndex:D3}] {f.Name}  (페이지 {f.PageNumber})");
                    sb.AppendLine($"        미완료: {f.MissedSummary()}");
                    if (!string.IsNullOrEmpty(f.FailDetail))
                    {
                        foreach (var line in f.FailDetail.Trim().Split(new[] { '\n' }, StringSplitOptions.None))
                        {
                            if (!string.IsNullOrEmpty(line.Trim()))
                                sb.AppendLine($"        원인: {line.Trim()}");
                        }
                    }
                }
                sb.AppendLine(new string('─', 48));
            }

            // 전체 처리 목록
            sb.AppendLine("【전체 처리 목록】");
            foreach (var r in Results)
            {
                string status = r.AllOk ? "완료" : "일부실패";
                string miss   = r.AllOk ? "" : $"  미완료: {r.MissedSummary()}";
                sb.AppendLine($"  [{r.RowIndex:D3}] {r.Name,-12} [{status}]{miss}");
            }

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            // A null return means the report could not be written.
            return path;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The date is taken at each call, so writes after midnight go to the next day's file even
    /// within one session.
    /// </summary>
    public static string DownloadLogPath(string logFolder)
        => Path.Combine(logFolder, $"download_{DateTime.Now:yyyyMMdd}.log");

    /// <summary>
    /// Only download_*.log and session_*.json are matched, so resume.json and report_*.txt are
    /// never removed here.
    /// </summary>
    public static void CleanOldLogs(string logFolder, int keepDays = 30)
    {
        try
        {
            if (!Directory.Exists(logFolder)) return;
            var cutoff = DateTime.Now.AddDays(-keepDays);

            // 두 패턴의 파일 중 수정일이 보관 기간을 넘긴 것만 삭제
            foreach (var pattern in new[] { "download_*.log", "session_*.json" })
            {
                foreach (var f in Directory.GetFiles(logFolder, pattern))
                {
                    // Each file has its own try block, so one locked file does not stop the rest
                    // from being deleted.
                    try
                    {
                        if (File.GetLastWriteTime(f) < cutoff)
                            File.Delete(f);
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
    }

    // ── Resume: checkpoint 관리 ──────────────────────────

    // 영수증번호 포함 여부 O(1) 조회
    public bool IsCompleted(string receiptNo)
        => !string.IsNullOrEmpty(receiptNo) && CompletedReceiptNos.Contains(receiptNo);

    /// <summary>
    /// Empty numbers are ignored, and a duplicate is a no-op in the HashSet.
    /// </summary>
    public void AddCompleted(string receiptNo)
    {
        if (!string.IsNullOrEmpty(receiptNo)) CompletedReceiptNos.Add(receiptNo);
    }

    /// <summary>
    /// The file name is fixed, so each log folder holds a single checkpoint that is replaced on
    /// every save.
    /// </summary>
    private static string ResumePath(string logFolder) => Path.Combine(logFolder, "resume.json");

    /// <summary>
    /// The whole session is serialized, including Results and Events; get-only members such as
    /// SuccessCount are written but ignored on load.
    /// </summary>
    public void SaveCheckpoint(string logFolder)
    {
        try
        {
            Directory.CreateDirectory(logFolder);
            var opts = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(ResumePath(logFolder), JsonSerializer.Serialize(this, opts));
        }
        catch (Exception) { /* checkpoint 저장 실패는 무시 */ }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, and callers treat this
    /// as a fresh start.
    /// </summary>
    public static DownloadSession? LoadCheckpoint(string logFolder)
    {
        try
        {
            var p = ResumePath(logFolder);
            if (!File.Exists(p)) return null;
            return JsonSerializer.Deserialize<DownloadSession>(File.ReadAllText(p));
        }
        catch (Exception) { return null; }  // 파일 없음·JSON 오염 → 새로 시작
    }

    /// <summary>
    /// This only checks that the file exists; a file that fails to parse still returns true here,
    /// while LoadCheckpoint returns null for it.
    /// </summary>
    public static bool CheckpointExists(string logFolder)
        => File.Exists(ResumePath(logFolder));

    public static void DeleteCheckpoint(string logFolder)
    {
        try { File.Delete(ResumePath(logFolder)); } catch (Exception) { }
    }
}
