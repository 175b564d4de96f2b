/*
 * Holds the browser session, the Windows printer setup, the run state and the download-folder
 * handling used by the rest of the bot. StartBrowser switches the Windows default printer to
 * Microsoft Print to PDF, starts Chrome with silent printing and downloads aimed at the current
 * download folder, and records the main window. Dispose stops the run, quits Chrome and restores
 * the printer. ResetStop begins a run with a fresh cancellation source and session; BeginRow,
 * MarkOk and MarkFail record per-row results, and VerifyAndCorrectRowResult downgrades them when
 * the expected PDFs are missing. SetCustomerDownloadFolder retargets downloads per customer, and
 * the wait, count and rename helpers detect and name new PDFs there.
 */
using System;
using Microsoft.Win32;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Chromium;
using OpenQA.Selenium.Support.UI;
using SeleniumExtras.WaitHelpers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace TaxAutoDown
{
    /// <summary>
    /// 홈택스 자동/수기 모드 다운로드를 수행하는 핵심 봇.
    /// </summary>
    public partial class HometaxBot : IHometaxBotService, IDisposable
    {
        #region 필드
        /// <summary>
        /// Printer name recorded the first time the default printer is switched to PDF;
        /// RestoreDefaultPrinter puts it back unless it was already the PDF printer.
        /// </summary>
        private string? _originalDefaultPrinter;
        private IWebDriver? _driver;
        private WebDriverWait? _wait;
        /// <summary>
        /// Handle of the first window opened by StartBrowser; popup handling treats every other
        /// handle as a popup.
        /// </summary>
        private string? _mainWindowHandle;
        /// <summary>
        /// Per-customer folder set by SetCustomerDownloadFolder. When it is null,
        /// _downloadDirectory falls back to Settings.DownloadFolder. ResetStop clears it, so a new
        /// run starts in the base folder.
        /// </summary>
        private string? _runtimeDownloadDir;
        private RowResult? _currentRow;
        private DownloadSession? _resumeSession;
        private CancellationTokenSource? _cts;
        private bool _disposed;
        /// <summary>
        /// Also used as the SmartWait polling interval.
        /// </summary>
        private const int DelayAfterPopupClickMs = 300;
        /// <summary>
        /// Full paths of PDFs renamed by RenameDownloadedPdf during this run, compared
        /// case-insensitively and cleared by ResetStop.
        /// </summary>
        private readonly HashSet<string> _renamedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        #endregion

        public HometaxBot(AppSettings? settings = null)
        {
            // Falls back to AppSettings.Load when no settings are passed, and creates the base
            // download folder up front.
            Settings = settings ?? AppSettings.Load();
            if (!Directory.Exists(Settings.DownloadFolder))
                Directory.CreateDirectory(Settings.DownloadFolder);
        }

        public void RequestStop()
        {
            // Only signals the current token source; it does nothing before the first ResetStop,
            // while _cts is still null.
            _cts?.Cancel();
        }

        public void ResetStop()
        {
            // Swaps in a new token source atomically and disposes the previous one, so a stop
            // requested in an earlier run doesn't carry over. The pause gate is opened and per-run
            // state is cleared: renamed files, customer folder, visit counts and current row. A
            // session passed to ApplyResume is adopted once with a new start time; otherwise a
            // fresh session begins.
            Interlocked.Exchange(ref _cts, new CancellationTokenSource())?.Dispose();
            _pauseGate.Set();
            _renamedFiles.Clear();
            _runtimeDownloadDir = null;
            _customerVisitCount.Clear();
            if (_resumeSession != null)
            {
                Session = _resumeSession;
                Session.StartTime = DateTime.Now;
                _resumeSession = null;
            }
            else
            {
                Session = new DownloadSession { StartTime = DateTime.Now };
            }
            _currentRow = null;
        }

        public void Dispose()
        {
            // Runs at most once. The pause gate is set before it is disposed, so a waiter on the
            // gate is released first; Chrome is quit and the printer restored last.
            if (_disposed) return;
            _disposed = true;

            RequestStop();
            try { if (!_pauseGate.IsSet) _pauseGate.Set(); } catch { }

            _cts?.Dispose();
            _pauseGate?.Dispose();

            CleanupDriver();
            RestoreDefaultPrinter();
        }
        #region 프린터 제어
        // ========== Windows 기본 프린터 변경 ==========
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetDefaultPrinter(string printerName);

        /// <summary>
        /// Queries WMI for printers flagged as default and returns the first name, or null when no
        /// printer is flagged.
        /// </summary>
        private static string? GetDefaultPrinter()
        {
            using var mos = new ManagementObjectSearcher("SELECT * FROM Win32_Printer WHERE Default = TRUE");
            using var moc = mos.Get();
            foreach (ManagementObject mo in moc) { using (mo) { return mo["Name"]?.ToString(); } }
            return null;
        }

        /// <summary>
        /// Windows 기본 프린터를 Microsoft Print to PDF로 일시 변경합니다.
        /// PDF 인쇄 방식(btnPrint)에서 인쇄 다이얼로그 없이 바로 PDF 저장하기 위해 사용합니다.
        /// 프로그램 종료 시 원래 프린터로 복원합니다.
        /// </summary>
        private void SetDefaultPrinterToPdf()
        {
            try
            {
                string? currentPrinter = GetDefaultPrinter();
                // Only the first call records the original printer, so repeated browser starts
                // don't overwrite it with the PDF printer's name.
                if (_originalDefaultPrinter == null)
                    _originalDefaultPrinter = currentPrinter;

                if (currentPrinter == "Microsoft Print to PDF")
                    return; // 이미 PDF 프린터가 기본

                // 프린터 이름을 GetInstalledPrinters를 사용하는 대신 정확한 이름으로 사용
                bool foundPrinter = false;
                // Confirms the printer exists with an exact-name WMI query; the first result only
                // proves existence and is disposed at once.
                using (var localPrinters = new ManagementObjectSearcher("SELECT * FROM Win32_Printer WHERE Name = 'Microsoft Print to PDF'"))
                using (var searcher = localPrinters.Get())
                {
                    foreach (ManagementObject printer in searcher)
                    {
                        printer.Dispose();
                        foundPrinter = true;
                        break;
                    }
                }

                if (!foundPrinter)
                    throw new Exception("'Microsoft Print to PDF' 프린터가 설치되어 있지 않습니다.");

                // Every failure in this method is rethrown wrapped in one message, which stops
                // StartBrowser before Chrome is launched.
                SetDefaultPrinter("Microsoft Print to PDF");
            }
            catch (Exception ex)
            {
                throw new Exception($"기본 프린터를 PDF로 변경하는 데 실패했습니다: {ex.Message}");
            }
        }

        /// <summary>원래 기본 프린터로 복원합니다.</summary>
        private void RestoreDefaultPrinter()
        {
            // Skips an empty record and the PDF printer itself; any error is swallowed because
            // this runs from Dispose.
            try
            {
                if (!string.IsNullOrEmpty(_originalDefaultPrinter) &&
                    _originalDefaultPrinter != "Microsoft Print to PDF")
                {
                    SetDefaultPrinter(_originalDefaultPrinter);
                }
            }
            catch { }
        }
        #endregion

        #region 브라우저 초기화
        /// <summary>
        /// Quit errors are ignored so the fields are always reset, which lets StartBrowser create a
        /// new session afterwards.
        /// </summary>
        private void CleanupDriver()
        {
            try { _driver?.Quit(); } catch (Exception) { }
            _driver = null;
            _wait = null;
            _mainWindowHandle = null;
        }
        // ========== 브라우저 시작 ==========
        /// <summary>
        /// Chrome 브라우저를 시작하고 홈택스 사이트에 접속합니다.
        /// 이미 열려있으면 그대로 사용하고, 응답이 없으면 새로 시작합니다.
        /// </summary>
        public void StartBrowser()
        {
            // Reading WindowHandles acts as a liveness probe. Success reuses the open browser; an
            // exception means the session is gone, so it is cleaned up and a new one is started.
            if (_driver != null)
            {
                try { _ = _driver.WindowHandles; return; }
                catch { CleanupDriver(); }
            }

            CheckChromeEnvironment();
            // The printer switch happens before Chrome starts; with --kiosk-printing below, Chrome
            // sends print jobs to the default printer without a dialog.
            SetDefaultPrinterToPdf();

            ChromeOptions options = new ChromeOptions();
            options.AddArgument("--start-maximized");
            // Download preferences use _downloadDirectory as it is at start-up, which is
            // Settings.DownloadFolder unless a customer folder is already set.
            // SetCustomerDownloadFolder later changes the target through the DevTools protocol
            // instead. PDFs are set to download rather than open in the built-in viewer.
            options.AddUserProfilePreference("download.default_directory", _downloadDirectory);
            options.AddUserProfilePreference("download.prompt_for_download", false);
            options.AddUserProfilePreference("download.directory_upgrade", true);
            options.AddUserProfilePreference("profile.default_content_setting_values.automatic_downloads", 1);
            options.AddUserProfilePreference("plugins.always_open_pdf_externally", true);
            options.AddUserProfilePreference("plugins.plugins_disabled", new[] { "Chrome PDF Viewer" });
            // 크롬 자체 인쇄 다이얼로그 완전 비활성화 (btnPrint에서 PDF 저장 후 팝업 없이 동작하기 위해 필수)
            options.AddArgument("--kiosk-printing");

            try
            {
                _driver = new ChromeDriver(options);
                _wait = new WebDriverWait(_driver, TimeSpan.FromSeconds(15));
            }
            catch (Exception ex) when (ex.Message.Contains("session not created") ||
                                        ex.Message.Contains("This version of ChromeDriver") ||
                                        ex.Message.Contains("Chrome version"))
            {
                // Session-creation and version messages are turned into one message listing the
                // installed Chrome version and the steps for replacing chromedriver; any other
                // start-up error is rethrown unchanged after cleanup.
                CleanupDriver();
                string chromeVer = GetChromeVersion() ?? "확인 불가";
                throw new Exception(
                    $"ChromeDriver 버전이 Chrome 브라우저와 맞지 않습니다.\n\n" +
                    $"  현재 Chrome 버전: {chromeVer}\n\n" +
                    $"해결 방법:\n" +
                    $"  1. chrome://version 에서 Chrome 버전 앞 2자리 확인\n" +
                    $"  2. 동일 버전의 chromedriver.exe 다운로드\n" +
                    $"     chromedriver.chromium.org/downloads\n" +
                    $"  3. 다운로드한 chromedriver.exe를 프로그램 폴더에 덮어쓰기");
            }
            catch
            {
                CleanupDriver();
                throw;
            }

            try
            {
                // Also sets the download folder through the DevTools Browser.setDownloadBehavior
                // command; a failure is ignored, and the profile preferences remain in effect.
                var chromiumDriver = (ChromiumDriver)_driver;
                var parameters = new System.Collections.Generic.Dictionary<string, object>();
                parameters["behavior"] = "allow";
                parameters["downloadPath"] = _downloadDirectory;
                chromiumDriver.ExecuteCdpCommand("Browser.setDownloadBehavior", parameters);
            }
            catch (Exception) { }

            _driver.Navigate().GoToUrl("https://www.hometax.go.kr");
            // Recorded right after the first navigation, before any popup can exist.
            _mainWindowHandle = _driver.CurrentWindowHandle;
        }

        private static void CheckChromeEnvironment()
        {
            // Chrome counts as installed when GetChromeVersion finds a version either in the
            // registry or at a standard install path.
            if (GetChromeVersion() == null)
                throw new Exception(
                    "Google Chrome이 설치되어 있지 않습니다.\n\n" +
                    "해결 방법:\n" +
                    "  google.com/chrome 에서 Chrome을 설치한 후 다시 시도하세요.");
        }

        private static string? GetChromeVersion()
        {
            // Each registry path is tried under HKLM, then under HKCU if HKLM lacks the key,
            // reading a version or Version value; an error on one path moves on to the next. If no
            // path gives a version, the file version of chrome.exe in the two Program Files
            // locations is used, else null.
            string[] regPaths =
            {
                @"SOFTWARE\Google\Chrome\BLBeacon",
                @"SOFTWARE\WOW6432Node\Google\Chrome\BLBeacon",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"
            };
            foreach (var rp in regPaths)
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(rp) ?? Registry.CurrentUser.OpenSubKey(rp);
                    if (key == null) continue;
                    string? ver = key.GetValue("version")?.ToString() ?? key.GetValue("Version")?.ToString();
                    if (!string.IsNullOrEmpty(ver)) return ver;
                }
                catch { }
            }
            string[] paths =
            {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
            };
            foreach (var p in paths)
            {
                try { if (System.IO.File.Exists(p)) return FileVersionInfo.GetVersionInfo(p).FileVersion; }
                catch { }
            }
            return null;
        }
        #endregion

        #region 기본 속성 및 이벤트
        public AppSettings Settings { get; set; } = new AppSettings();
        public string? TaxAgentName { get; set; }
        /// <summary>
        /// Current download target: the per-customer folder once set, otherwise the configured base
        /// folder. Every count, wait and rename below works against this path.
        /// </summary>
        private string _downloadDirectory => _runtimeDownloadDir ?? Settings.DownloadFolder;
        internal string? CurrentCustomerFolder => _runtimeDownloadDir;

        public Action<string>? Invoke_UI { get; set; }
        public Action<string>? Invoke_Status { get; set; }
        public Action? Invoke_Error { get; set; }
        public Action? Invoke_TrialLimitReached { get; set; }
        public Action<string>? Invoke_SessionExpired { get; set; }
        public int TrialLimit { get; set; }
        #endregion

        #region 재시도 및 체크포인트
        // --- Session Tracking ---
        public DownloadSession Session { get; private set; } = new DownloadSession();
        /// <summary>
        /// Date bounds last passed to GoToYangsodoPage, kept in the yyyyMMdd form given, or empty.
        /// </summary>
        internal string LastDateFrom { get; set; } = "";
        internal string LastDateTo { get; set; } = "";

        /// <summary>
        /// Starts a result record for a row, appends it to the session, and records the page and
        /// row as the last reached; MarkOk and MarkFail then update this record.
        /// </summary>
        internal void BeginRow(int rowIndex, int pageNumber, string name, string receiptNo = "")
        {
            _currentRow = new RowResult
            {
                RowIndex = rowIndex,
                PageNumber = pageNumber,
                Name = name,
                ReceiptNo = receiptNo
            };
            Session.Results.Add(_currentRow);
            Session.LastPage = pageNumber;
            Session.LastRow = rowIndex;
        }

        internal void MarkOk(string docType)
        {
            // Calls made before BeginRow are ignored. Only the three known document types set a
            // flag, but the success event is logged for any docType.
            if (_currentRow == null) return;
            switch (docType)
            {
                case "신고서": _currentRow.Ok신고서 = true; break;
                case "접수증": _currentRow.Ok접수증 = true; break;
                case "납부서": _currentRow.Ok납부서 = true; break;
            }
            Session.AddEvent(LogFolder, _currentRow.Name, docType, true, "");
        }

        internal void MarkFail(string docType, string reason = "")
        {
            if (_currentRow == null) return;
            // An empty reason adds nothing to FailDetail; each non-empty reason appends a line
            // such as [접수증] reason.
            if (!string.IsNullOrEmpty(reason))
                _currentRow.FailDetail += $"[{docType}] {reason}\n";
            Session.AddEvent(LogFolder, _currentRow.Name, docType, false, reason);
        }

        internal void SaveCheckpoint() => Session.SaveCheckpoint(LogFolder);

        public bool HasResume() => DownloadSession.CheckpointExists(LogFolder);
        public DownloadSession? LoadResume() => DownloadSession.LoadCheckpoint(LogFolder);
        public void ApplyResume(DownloadSession saved) => _resumeSession = saved;
        public void ClearResume() => DownloadSession.DeleteCheckpoint(LogFolder);

        /// <summary>
        /// Logs and checkpoints live in a logs subfolder of the base download folder, not in the
        /// per-customer folder.
        /// </summary>
        private string LogFolder => Path.Combine(Settings.DownloadFolder, "logs");

        public void WriteSummary() => Session.WriteSummary(LogFolder);

        /// <summary>행 결과 확정 직후, 실제 생성된 파일을 대조하여 RowResult를 보정합니다.</summary>
        internal void VerifyAndCorrectRowResult(Action<string> log)
        {
            // Only turns flags from true to false, never the reverse, and appends a FailDetail
            // line for each missing file; with no current record nothing is checked.
            if (_currentRow == null) return;

            string customerName = _currentRow.Name;
            string folder = _runtimeDownloadDir ?? Settings.DownloadFolder;
            // Uses the customer's current visit count, or 1 if the customer was never counted.
            // GetCustomerFileName receives it but builds the name from the key and customer name
            // alone.
            int visit = _customerVisitCount.TryGetValue(customerName, out int v) ? v : 1;

            // 신고서: 납부계산서 + 계산명세서 파일 존재 확인
            if (_currentRow.Ok신고서)
            {
                bool pdfExists = FileExistsInFolder(folder, GetCustomerFileName("납부계산서", customerName, visit));
                bool specExists = FileExistsInFolder(folder, GetCustomerFileName("계산명세서", customerName, visit));
                // Both 신고서 PDFs must exist. For example, if only the 납부계산서 file is present, the
                // flag is cleared and FailDetail gets 파일 없음: 계산명세서.
                if (!pdfExists || !specExists)
                {
                    _currentRow.Ok신고서 = false;
                    string missing = string.Join(" ", new[] { !pdfExists ? "납부계산서" : null, !specExists ? "계산명세서" : null }.Where(x => x != null));
                    _currentRow.FailDetail += $"[신고서] 파일 없음: {missing}\n";
                    log?.Invoke($"  [파일검증] 신고서 누락: {missing}");
                }
                else
                    log?.Invoke($"  [파일검증] 신고서 OK");
            }

            // 접수증: PDF 파일 존재 확인
            if (_currentRow.Ok접수증)
            {
                bool exists = FileExistsInFolder(folder, GetCustomerFileName("접수증", customerName, visit));
                if (!exists)
                {
                    _currentRow.Ok접수증 = false;
                    _currentRow.FailDetail += $"[접수증] 파일 없음\n";
                    log?.Invoke($"  [파일검증] 접수증 파일 누락");
                }
                else
                    log?.Invoke($"  [파일검증] 접수증 OK");
            }

            // 납부서: 여러 건이면 접미사가 붙으므로 파일명 접두사 일치도 허용
            if (_currentRow.Ok납부서)
            {
                string baseName = GetCustomerFileName("납부서", customerName, visit);
                // Accepts the base name, the base name followed by 1 or 2, or any PDF in the
                // folder whose name starts with the base name, compared case-insensitively.
                bool exists = FileExistsInFolder(folder, baseName)
                           || FileExistsInFolder(folder, baseName + "1")
                           || FileExistsInFolder(folder, baseName + "2")
                           || Directory.GetFiles(folder, "*.pdf").Any(f =>
                               Path.GetFileNameWithoutExtension(f).StartsWith(baseName, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    _currentRow.Ok납부서 = false;
                    _currentRow.FailDetail += $"[납부서] 파일 없음\n";
                    log?.Invoke($"  [파일검증] 납부서 파일 누락");
                    return;
                }
                log?.Invoke($"  [파일검증] 납부서 OK");
            }
        }

        private static bool FileExistsInFolder(string folder, string fileNameWithoutExt)
            => File.Exists(Path.Combine(folder, fileNameWithoutExt + ".pdf"));
        #endregion

        #region 스레드 제어 (PAUSE / STOP)
        /// <summary>
        /// Starts signaled, meaning not paused; Pause resets it, and Resume or ResetStop sets it
        /// again.
        /// </summary>
        private readonly ManualResetEventSlim _pauseGate = new ManualResetEventSlim(true);
        public bool IsPaused => !_pauseGate.IsSet;
        public void Pause() => _pauseGate.Reset();
        public void Resume() => _pauseGate.Set();
        /// <summary>브라우저가 열려 있으면 true (고객 교체·이어받기 가능 여부 판단용)</summary>
        public bool IsBrowserOpen => _driver != null;

        /// <summary>
        /// Polls condition every 300 ms until it returns true or timeoutMs of summed sleep has
        /// passed, counting exceptions as false. Only sleep time is counted, not the time the
        /// condition itself takes. For example, timeoutMs 1000 checks at 0, 300, 600 and 900 ms and
        /// gives up after the fourth sleep, at 1200; timeoutMs 0 never checks and returns false.
        /// </summary>
        private bool SmartWait(Func<bool> condition, int timeoutMs, Action<string>? log = null, string label = "")
        {
            int elapsed = 0;
            const int pollInterval = DelayAfterPopupClickMs;
            while (elapsed < timeoutMs)
            {
                try { if (condition()) { if (!string.IsNullOrEmpty(label) && log != null) log($"   [스마트대기] {label} → {elapsed}ms 만에 완료 (최대 {timeoutMs}ms)"); return true; } }
                catch (Exception) { }
                Thread.Sleep(pollInterval);
                elapsed += pollInterval;
            }
            if (!string.IsNullOrEmpty(label) && log != null) log($"   [스마트대기] {label} → {timeoutMs}ms 타임아웃");
            return false;
        }

        /// <summary>
        /// Sleeps minMs unconditionally, then polls for the rest of maxMs. For example, min 1500
        /// and max 5000 polls for up to 3500 ms. If maxMs is not above minMs, the remaining budget
        /// is 0, so the condition is never checked and false is returned.
        /// </summary>
        private bool SmartWaitWithMin(Func<bool> condition, int minMs, int maxMs, Action<string>? log = null, string label = "")
        {
            if (minMs > 0) Thread.Sleep(minMs);
            return SmartWait(condition, Math.Max(0, maxMs - minMs), log, label);
        }

        /// <summary>
        /// Does nothing unless the page body currently shows the busy-server notice text. If it
        /// does, it rechecks every 500 ms until the text is gone or timeoutMs passes, logging
        /// progress every 10 seconds. Read errors during polling are ignored, and a timeout only
        /// logs, so the caller continues either way.
        /// </summary>
        private void WaitForServerDelay(Action<string>? log = null, int timeoutMs = 60000)
        {
            bool serverDelayDetected = false;
            try
            {
                var bodyText = ((IJavaScriptExecutor)_driver!).ExecuteScript("return document.body ? document.body.innerText : '';")?.ToString() ?? "";
                if (bodyText.Contains("지금은 사용자가 많아 잠시 지연되고 있습니다"))
                    serverDelayDetected = true;
            }
            catch { }

            if (!serverDelayDetected) return;

            if (log != null) log($"  [서버대기] '사용자가 많아 지연' 감지 → 최대 {timeoutMs / 1000}초 대기...");
            int waited = 0;
            while (waited < timeoutMs)
            {
                Thread.Sleep(500);
                waited += 500;
                try
                {
                    var bodyText = ((IJavaScriptExecutor)_driver!).ExecuteScript("return document.body ? document.body.innerText : '';")?.ToString() ?? "";
                    if (!bodyText.Contains("지금은 사용자가 많아 잠시 지연되고 있습니다"))
                    {
                        if (log != null) log($"  [서버대기]  지연 해소 ({waited / 1000.0:F1}초 경과)");
                        return;
                    }
                    if (waited % 10000 == 0 && log != null)
                        log($"  [서버대기] 대기 중... {waited / 1000}초 경과");
                }
                catch { }
            }
            if (log != null) log($"  [서버대기] [경고] {timeoutMs / 1000}초 초과 → 타임아웃, 계속 진행");
        }
        #endregion

        #region 지연 설정 및 다운로드 감시
        public int DelayPageLoad => Settings.DelayPageLoad;
        public int DelayPopupOpen => Settings.DelayPopupOpen;
        public int DelayPopupRender => Settings.DelayPopupRender;
        public int DelayPrintPopup => Settings.DelayPrintPopup;
        public int DelaySavePopup => Settings.DelaySavePopup;
        public int DelayDownload => Settings.DelayDownload;
        public int DelayTabSwitch => Settings.DelayTabSwitch;
        public int DelayShort => Settings.DelayShort;

        /// <summary>
        /// Polls every 500 ms for up to maxWaitSeconds, so 10 gives 20 checks. While any
        /// .crdownload or .tmp file exists, the other tests are skipped and the wait goes on.
        /// Otherwise it stops when the finished-file count exceeds the baseline, when a finished
        /// file was written after the baseline time, or when a recent PDF could be moved in from
        /// the user's Downloads folder. Baselines default to the state at the call.
        /// </summary>
        private void WaitForFileDownload(int maxWaitSeconds, int? baselineCount = null, DateTime? baselineTime = null)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(_downloadDirectory);
            int fileCountBefore = baselineCount ?? GetDownloadFileCount();
            DateTime checkTime = baselineTime ?? DateTime.Now;
            for (int i = 0; i < maxWaitSeconds * 2; i++)
            {
                Thread.Sleep(500);
                int incomplete = dirInfo.GetFiles("*.crdownload").Concat(dirInfo.GetFiles("*.tmp")).Count();
                if (incomplete > 0) continue;
                if (GetDownloadFileCount() > fileCountBefore) break;
                if (dirInfo.GetFiles().Where(f => !f.Name.EndsWith(".crdownload") && !f.Name.EndsWith(".tmp")).Any(f => f.LastWriteTime > checkTime)) break;
                // As a side effect, this check moves a PDF written in the last five seconds from
                // the user's Downloads folder into the download folder.
                if (CheckSystemDownloadsForNewFile(5)) break;
            }
        }

        internal int SnapshotFileCount() => GetDownloadFileCount();
        internal DateTime SnapshotTime() => DateTime.Now;

        /// <summary>두 경로가 같은 폴더인지 (끝의 구분자·대소문자 차이는 무시)</summary>
        private static bool IsSameFolder(string a, string b) =>
            string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                          Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                          StringComparison.OrdinalIgnoreCase);

        /// <summary>크롬이 설정 폴더가 아닌 시스템 Downloads로 저장했을 경우 설정 폴더로 이동합니다.</summary>
        private bool CheckSystemDownloadsForNewFile(int recentSeconds)
        {
            // Skipped when Downloads is missing or is itself the download folder. Otherwise the
            // newest PDF written within recentSeconds is moved into the download folder under its
            // own name, replacing any file with that name; any error returns false.
            try
            {
                string systemDownloads = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(systemDownloads) || IsSameFolder(systemDownloads, _downloadDirectory)) return false;

                var sysDirInfo = new DirectoryInfo(systemDownloads);
                var recentPdf = sysDirInfo.GetFiles("*.pdf")
                    .Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds <= recentSeconds)
                    .OrderByDescending(f => f.LastWriteTime).ToList();

                if (recentPdf.Count > 0)
                {
                    var newest = recentPdf.First();
                    string targetPath = Path.Combine(_downloadDirectory, newest.Name);
                    if (File.Exists(targetPath)) File.Delete(targetPath);
                    newest.MoveTo(targetPath);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Counts finished files in the current download folder, excluding .crdownload and .tmp;
        /// returns -1 when the folder can't be read.
        /// </summary>
        private int GetDownloadFileCount()
        {
            try
            {
                var dirInfo = new DirectoryInfo(_downloadDirectory);
                return dirInfo.GetFiles()
                    .Where(f => !f.Name.EndsWith(".crdownload") && !f.Name.EndsWith(".tmp")).Count();
            }
            catch { return -1; }
        }
        #endregion

        #region 고객별 폴더 관리
        /// <summary>
        /// Per-customer visit counter, keyed case-insensitively and cleared by ResetStop.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _customerVisitCount
            = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal int IncrementCustomerVisit(string customerName, Action<string>? log = null)
        {
            // AddOrUpdate stores 1 on the first call for a name and adds one on each later call,
            // returning the new value.
            return _customerVisitCount.AddOrUpdate(customerName, 1, (_, prev) => prev + 1);
        }

        internal string GetCustomerFileName(string key, string customerName, int visitCount)
            => Settings.GetFileName(key, customerName);

        /// <summary>고객명으로 다운로드 폴더를 설정합니다. 2번째 방문부터 이름_1, _2... 형식.</summary>
        internal void SetCustomerDownloadFolder(string customerName, int visitCount, Action<string>? log = null)
        {
            // The folder is chosen by visitCount. A count of 1 uses the plain name folder. A count
            // of 2 moves an existing plain folder to name_1, unless name_1 already exists, and
            // then uses name_2. A count of 3 or more uses name_3, name_4 and so on. If the move
            // throws, the plain folder is used instead. For example, a second visit for A renames
            // A to A_1 and writes to A_2.
            string folderName = SanitizeFolderName(customerName);
            string baseFolder = Path.Combine(Settings.DownloadFolder, folderName);

            string? newPath = null;
            if (visitCount <= 1)
            {
                // 첫 번째 건 — 기본 폴더
                newPath = baseFolder;
            }
            else
            {
                // 두·세·네 번째 건 처리
                // ① visitCount==2 이고 기본 폴더 이미 존재 → 기존 폴더를 _1로 통합
                //    예) 1번째 → 기본 폴더, 2번째 발생 → 기본 폴더를 _1로 rename
                if (visitCount == 2 && Directory.Exists(baseFolder))
                {
                    string renamedOld = Path.Combine(Settings.DownloadFolder, folderName + "_1");
                    try
                    {
                        if (!Directory.Exists(renamedOld))
                            Directory.Move(baseFolder, renamedOld);
                        log?.Invoke($"  [중복고객] '{customerName}' 2번째 건 감지 → 폴더 rename: {folderName} → {folderName}_1");
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke($"  [중복고객] [오류] 폴더 rename 실패 — 이전 폴더({folderName})에 파일이 열려있을 수 있습니다: {ex.Message}");
                        // rename 실패 시 기본 폴더를 그대로 사용
                        newPath = baseFolder;
                    }
                }

                // ② rename 실패가 아니면: _visitCount 폴더 사용
                //    visitCount==2 → _2  (기본 폴더가 _1로 순수 유지됨)
                //    visitCount==3 → _3, visitCount==4 → _4...
                newPath ??= Path.Combine(Settings.DownloadFolder, folderName + $"_{visitCount}");
            }
            // The path returned by SafeCreateDirectory becomes the runtime folder, so later
            // counts, waits and renames all use it.
            newPath = SafeCreateDirectory(newPath, log);

            _runtimeDownloadDir = newPath;

            // CDP로 다운로드 경로 변경
            try
            {
                // Pushes the new target to Chrome through the DevTools protocol, because the
                // profile preferences were fixed at start-up; a failure only logs.
                var chromiumDriver = (ChromiumDriver)_driver!;
                var cdpParams = new System.Collections.Generic.Dictionary<string, object>();
                cdpParams["behavior"] = "allow";
                cdpParams["downloadPath"] = newPath;
                chromiumDriver.ExecuteCdpCommand("Browser.setDownloadBehavior", cdpParams);
                log?.Invoke($"  [폴더] 다운로드 경로 → {newPath}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"  [폴더] CDP 경로 설정 실패: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with an underscore, then trims
        /// surrounding spaces; for example, 'A/B ' becomes 'A_B'.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            // 폴더명에 사용 불가한 문자 제거
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }
        // ========== 공통 파일 검색 및 rename ==========
        private bool RenameDownloadedPdf(string originalBaseName, string newName, Action<string>? log = null)
        {
            try
            {
                FileInfo? targetFile = null;

                // 우선 설정된 다운로드 폴더에서 검색
                targetFile = FindPdfFile(_downloadDirectory, originalBaseName, log);

                // 설정 폴더에 없으면 시스템 Downloads 폴더에서도 검색 (크롬이 엉뚱한 폴더에 저장하는 경우 대비)
                if (targetFile == null)
                {
                    string systemDownloads = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads");
                    if (Directory.Exists(systemDownloads) && !IsSameFolder(systemDownloads, _downloadDirectory))
                    {
                        targetFile = FindPdfFile(systemDownloads, originalBaseName, log);
                        if (targetFile != null)
                        {
                            // 설정 폴더로 이동 후 작업
                            if (log != null) log($"   [Rename] 시스템 Downloads에서 발견 → 이동: {targetFile.Name}");
                            string tempTarget = Path.Combine(_downloadDirectory, targetFile.Name);
                            if (File.Exists(tempTarget)) File.Delete(tempTarget);
                            targetFile.MoveTo(tempTarget);
                            targetFile = new FileInfo(tempTarget);
                        }
                    }
                }

                if (targetFile == null)
                {
                    if (log != null) log($"   [Rename] 고정 파일명 '{originalBaseName}.pdf' 미발견 (설정 폴더 + Downloads 모두 검색)");
                    return false;
                }

                // 시간 체크: 너무 오래된 파일(120초 초과)은 오매칭으로 판단
                if ((DateTime.Now - targetFile.LastWriteTime).TotalSeconds > 120)
                {
                    if (log != null) log($"   [Rename] 파일이 너무 오래됨 (120초 초과): {targetFile.Name} ({targetFile.LastWriteTime:HH:mm:ss})");
                    return false;
                }

                string finalPath = Path.Combine(_downloadDirectory, newName + ".pdf");

                // 기존 파일 삭제 후 이동 (덮어쓰기 확실하게)
                if (File.Exists(finalPath)) File.Delete(finalPath);
                string oldName = targetFile.Name;
                targetFile.MoveTo(finalPath);
                _renamedFiles.Add(finalPath);

                if (log != null) log($"   [Rename]  파일명 변경: {oldName} → {newName}.pdf");
                return true;
            }
            catch (Exception ex)
            {
                if (log != null) log($"   [Rename] [실패] 파일명 변경 실패 ({newName}): {ex.Message}");
                return false;
            }
        }

        // --- Helper ---

        private FileInfo? FindPdfFile(string directory, string originalBaseName, Action<string>? log)
        {
            try
            {
                var dirInfo = new DirectoryInfo(directory);

                // 1. 정확한 이름 완전 일치 (최우선)
                string exactPath = Path.Combine(directory, originalBaseName + ".pdf");
                if (File.Exists(exactPath))
                {
                    if (log != null) log($"   [Rename] 정확한 파일 발견: {exactPath}");
                    return new FileInfo(exactPath);
                }

                // 2. (1), (2) 등 중복 허용 패턴
                var dupFiles = dirInfo.GetFiles($"{originalBaseName}*.pdf")
                    .Where(f => !f.Name.EndsWith(".crdownload") && !f.Name.EndsWith(".tmp"))
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                if (dupFiles.Count > 0)
                {
                    if (log != null) log($"   [Rename] 중복 파일 발견: {dupFiles.First().FullName}");
                    return dupFiles.First();
                }
            }
            catch { }
            return null;
        }
        #endregion
    }
}
