using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaxAutoDown;

/// <summary>
/// taxautodown_settings.json 기반 사용자 정의 설정.
/// 값을 수정한 후 프로그램 재시작 시 반영됩니다.
/// </summary>
public class AppSettings
{
    // ── 저장 폴더 ──────────────────────────────────────────────────────────────
    public string DownloadFolder { get; set; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    // ── 파일명 접미사 (고객명님 + 이 값 형태로 저장) ──────────────────────────
    public Dictionary<string, string> FileNameSuffixes { get; set; } = new()
    {
        { "납부서",     "양도소득세 납부서" },
        { "납부계산서", "양도소득세 신고서" },
        { "계산명세서", "양도소득세 계산명세서" },
        { "접수증",     "접수증" },
    };

    // ── 대기 시간 (ms) ─────────────────────────────────────────────────────────
    public int DelayPageLoad    { get; set; } = 3000;   // 페이지 최초 로드 대기
    /// <summary>
    /// All delays are in milliseconds. Validate clamps each one to 100–300,000, so a file value of
    /// 0 becomes 100 and 600000 becomes 300,000, which is five minutes.
    /// </summary>
    public int DelayPopupOpen   { get; set; } = 3000;   // 팝업 열린 후 대기
    public int DelayPopupRender { get; set; } = 3000;   // 팝업 내 버튼/트리 렌더 대기
    public int DelayPrintPopup  { get; set; } = 6000;   // 인쇄/스마트패널 팝업 생성 대기
    public int DelaySavePopup   { get; set; } = 5000;   // 저장 팝업 생성 대기
    public int DelayDownload    { get; set; } = 5000;   // 다운로드 완료 대기 (저장 팝업 이후 파일 처리)
    public int DelayTabSwitch   { get; set; } = 3000;   // 탭 전환 대기
    public int DelayShort       { get; set; } = 2000;   // 소형 대기 (이벤트·스크롤)

    // ── 로드 ──────────────────────────────────────────────────────────────────
    [JsonIgnore]
    private static readonly string SettingsPath = System.IO.Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "taxautodown_settings.json");

    /// <summary>
    /// The serializer never writes static fields. These options are shared by every Save call.
    /// </summary>
    [JsonIgnore]
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    /// <summary>
    /// 기본 접미사. Load 에서 누락된 키를 채우는 데 사용.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultSuffixes = new()
    {
        { "납부서",     "양도소득세 납부서" },
        { "납부계산서", "양도소득세 신고서" },
        { "계산명세서", "양도소득세 계산명세서" },
        { "접수증",     "접수증" },
    };

    /// <summary>
    /// 설정 파일을 읽어 인스턴스를 반환.
    ///
    /// JsonSerializer.Deserialize 는 JSON에 없는 프로퍼티는 기본값을 유지하고
    /// JSON에 있는 프로퍼티만 덮어씁니다.
    /// 파일이 없거나 읽기/파싱에 실패하면 기본값 인스턴스를 반환합니다.
    /// </summary>
    public static AppSettings Load()
    {
        // Any read or parse failure, including a missing folder, ends in the default instance
        // below instead of an exception.
        try
        {
            // If the file holds "FileNameSuffixes": null, ContainsKey below throws. The catch then
            // discards the whole file and returns defaults.
            var s = JsonSerializer.Deserialize<AppSettings>(
                System.IO.File.ReadAllText(SettingsPath));
            // The JSON literal null deserializes to null and also falls through to defaults.
            if (s != null)
            {
                // 누락된 접미사 키만 채우기 — 정상 파일은 그대로 유지
                foreach (var kv in DefaultSuffixes)
                    if (!s.FileNameSuffixes.ContainsKey(kv.Key)) s.FileNameSuffixes[kv.Key] = kv.Value;
                // Only a loaded file is validated. The default instance at the return below skips
                // Validate, so its folder is not probed.
                return s.Validate();
            }
        }
        catch (FileNotFoundException) { /* 최초 실행 — 정상 */ }
        catch (Exception) { /* JSON 파싱 오류 → 기본값으로 폴백 */ }

        return new AppSettings();
    }

    /// <summary>
    /// 설정을 JSON 파일에 저장.
    /// 임시 파일에 먼저 쓴 뒤 원자적으로 교체해 쓰기 중단 시 파일 손상 방지.
    /// </summary>
    public void Save()
    {
        try
        {
            var json   = JsonSerializer.Serialize(this, _json);
            // The temp file sits beside the target so Replace or Move stays on the same volume.
            var tmpPath = SettingsPath + ".tmp";
            System.IO.File.WriteAllText(tmpPath, json);
            // File.Replace: 원자적 교체(Windows). 대상 없으면 Move 로 폴백
            if (System.IO.File.Exists(SettingsPath))
                System.IO.File.Replace(tmpPath, SettingsPath, null);
            else
                System.IO.File.Move(tmpPath, SettingsPath);
        }
        catch (Exception)
        {
            // 저장 실패는 다음 시작 시 기본값으로 폴백 — 사용자에게 알리지 않음.
            // 임시 파일이 남았으면 정리.
            try { System.IO.File.Delete(SettingsPath + ".tmp"); } catch { }
        }
    }

    /// <summary>
    /// 설정 값 검증 — 잘못된 값으로 인한 치명적 지연/오류 방지.
    /// - 대기 시간은 100ms ~ 300초 범위로 보정.
    /// - 다운로드 폴더는 쓰기 가능 여부 확인 후 실패 시 사용자 Downloads로 폴백.
    /// </summary>
    public AppSettings Validate()
    {
        // Each Clamp call is independent, so one bad value never affects the others.
        DelayPageLoad    = Clamp(DelayPageLoad,    100, 300_000);
        DelayPopupOpen   = Clamp(DelayPopupOpen,   100, 300_000);
        DelayPopupRender = Clamp(DelayPopupRender, 100, 300_000);
        DelayPrintPopup  = Clamp(DelayPrintPopup,  100, 300_000);
        DelaySavePopup   = Clamp(DelaySavePopup,   100, 300_000);
        DelayDownload    = Clamp(DelayDownload,    100, 300_000);
        DelayTabSwitch   = Clamp(DelayTabSwitch,   100, 300_000);
        DelayShort       = Clamp(DelayShort,       100, 300_000);

        // 드라이브가 연결되지 않은 경로(이동식 디스크 분리 등) → 즉시 보정
        if (!string.IsNullOrWhiteSpace(DownloadFolder) &&
            !Directory.Exists(Path.GetPathRoot(DownloadFolder)))
        {
            // A relative path has an empty root and Directory.Exists("") is false, so relative
            // paths are also replaced here.
            DownloadFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        // 쓰기 권한 확인
        try
        {
            // An empty or blank folder makes CreateDirectory throw, which reaches the fallback
            // below. CreateDirectory alone succeeds on an existing read-only folder, hence the
            // probe file.
            Directory.CreateDirectory(DownloadFolder);
            // A fresh GUID name keeps the probe from overwriting or deleting an existing file.
            var probe = Path.Combine(DownloadFolder, $".tmp_{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch
        {
            // The fallback folder is not probed again. If it is unwritable too, it is kept as is.
            DownloadFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        // Returning this lets Load chain Validate in its return statement.
        return this;
    }

    private static int Clamp(int value, int min, int max) =>
        value < min ? min : value > max ? max : value;

    /// <summary>
    /// 현재 설정값을 로그 한 줄로 반환 (저장 폴더 경로).
    /// </summary>
    public string ToLogString() =>
        "저장폴더=" + DownloadFolder;

    /// <summary>
    /// 파일명 생성 헬퍼 — 예: 홍길동님 양도소득세 납부서 / 홍길동님 양도소득세 신고서
    /// </summary>
    // index 가 있으면 "{name}님 {suffix}{index}" → "홍길동님 양도소득세 신고서1"
    // index 가 없으면 "{name}님 {suffix}"        → "홍길동님 양도소득세 신고서"
    public string GetFileName(string key, string name, int? index = null)
    {
        // 등록되지 않은 키는 키 자체를 접미사로 사용
        var suffix = FileNameSuffixes.TryGetValue(key, out var s) ? s : key;
        // Index 0 is still appended: "홍길동님 양도소득세 신고서0".
        if (index.HasValue)
            return $"{name}님 {suffix}{index}";
        return $"{name}님 {suffix}";
    }
}
