/*
 * Main window that drives a browser bot through a capital-gains tax document download over a date
 * range: open the browser, navigate with a validated date range, then bulk-download or resume. The
 * download runs on a thread-pool task. The bot reports back through callbacks, which Invoke
 * marshals onto the UI thread, and through progress delegates, which BeginInvoke marshals. The
 * _isProcessing flag gates every action handler. At the end of a run, _sessionExpired and
 * _trialLimit decide whether the bot's resume file survives for [이어하기]. Closing the form stops any
 * run, detaches the callbacks and disposes the bot.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TaxAutoDown;

public class Form1 : Form
{
    /// <summary>
    /// All browser work and run state live behind this interface: the Session results, the resume
    /// file, and the pause and stop flags. The form only calls it and receives its callbacks.
    /// </summary>
    private readonly IHometaxBotService _bot;
    private readonly ILogService _logger;
    /// <summary>
    /// Not readonly because the options dialog replaces it. The replacement is also pushed into
    /// _bot.Settings so the form and the bot read the same instance.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// True from StartDownloadTask until the worker's finally block. Every action handler and
    /// OnFormClosing checks it. It is cleared on the worker thread, not the UI thread.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// A positive value is passed to the bot and shown in the title. It also forces the resume file
    /// to be deleted at the end of a run, even after a session expiry.
    /// </summary>
    private readonly int _trialLimit; // 0 = 라이선스 사용자(무제한)
    /// <summary>
    /// Set on the UI thread by the SessionExpired callback and reset at each StartDownloadTask. It
    /// is read in the worker's finally block.
    /// </summary>
    private bool _sessionExpired; // 이번 실행이 세션 만료로 끝났는지 (이어하기용 재개 파일 유지)

    // 진행 중 화면 꺼짐/절전 방지용 Windows API
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);
    /// <summary>
    /// ES_CONTINUOUS makes the requested state persist until the next call. Passing it alone, as
    /// the worker's cleanup does, clears the system and display requirements.
    /// </summary>
    private const uint ES_CONTINUOUS       = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED  = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    /// <summary>
    /// A null bot or logger falls back to a LogService and a HometaxBot built from the loaded
    /// settings. Settings must be loaded before log cleanup because the download logs folder is
    /// derived from DownloadFolder.
    /// </summary>
    public Form1(string userName = "", int trialLimit = 0,
                 IHometaxBotService bot = null, ILogService logger = null)
    {
        InitializeComponent();
        lblVersion.Text = $"v{AppVersion.Version}";
        _settings = AppSettings.Load();

        // 로그 파일 정리 (앱 시작 시 1회)
        ErrorLogger.RotateIfNeeded();
        // This only cleans under the folder configured at startup. A folder chosen later in
        // options is not cleaned until the next launch.
        DownloadSession.CleanOldLogs(System.IO.Path.Combine(_settings.DownloadFolder, "logs"));
        ErrorLogger.CleanOldFiles(Application.StartupPath, "*_log.txt");

        // One file per start date in the exe folder, e.g. 20250315_log.txt. This matches the
        // "*_log.txt" pattern cleaned just above.
        var logPath = System.IO.Path.Combine(Application.StartupPath, $"{DateTime.Now:yyyyMMdd}_log.txt");
        _logger     = logger ?? new LogService(logPath);
        _bot        = bot    ?? new HometaxBot(_settings);
        _trialLimit = trialLimit;

        WireUpBotCallbacks();

        _bot.TrialLimit = trialLimit;
        SetTitle(userName, trialLimit);

        // This replaces the designer default with the last seven days. For example, if today is
        // 20250315, the range becomes 20250308 ~ 20250315.
        txtDateFrom.Text = DateTime.Today.AddDays(-7).ToString("yyyyMMdd");
        txtDateTo.Text   = DateTime.Today.ToString("yyyyMMdd");

        Log($"[시작] TaxAutoDown v{AppVersion.Version} — {_settings.ToLogString()}");
    }

    /// <summary>
    /// The bot raises these from its own thread. Invoke blocks the bot until the UI has handled
    /// each message. Invoke can throw once the window handle is gone, so OnFormClosing nulls every
    /// one of these.
    /// </summary>
    private void WireUpBotCallbacks()
    {
        _bot.Invoke_UI   = msg => Invoke(new Action(() => Log(msg)));
        _bot.Invoke_TrialLimitReached = () =>
            Invoke(new Action(() =>
            {
                MessageBox.Show(
                    $"체험판은 {_trialLimit}건까지만 지원합니다.\n\n" +
                    "마음에 드셨다면 구매 후 license.dat 파일을\n"  +
                    "프로그램과 같은 폴더에 넣어주세요.",
                    "체험판 제한", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
        // This flag is what later keeps the resume file for a licensed user after the worker
        // finishes.
        _bot.Invoke_SessionExpired = msg =>
            Invoke(new Action(() =>
            {
                _sessionExpired = true;
                Log(msg);
                MessageBox.Show(msg, "세션 만료", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
        _bot.Invoke_Status = msg => Invoke(new Action(() => LogStatus(msg)));
        _bot.Invoke_Error  = () => Invoke(new Action(() => NotifyErrorOccurred()));
    }

    // ------------------------------------------------------------ Title
    private void SetTitle(string userName, int trialLimit)
    {
        Text = $"TaxAutoDown v{AppVersion.Version}";
        if (trialLimit > 0)
            Text += $"  [체험판 · 최대 {trialLimit}건]";
    }

    // ------------------------------------------------------------ Button state
    private void SetButtonsEnabled(bool enabled)
    {
        btnOpenBrowser.Enabled  = enabled;
        btnGoToPage.Enabled     = enabled;
        btnDownloadDocs.Enabled = enabled;
        btnResume.Enabled       = enabled;
        btnLogView.Enabled      = enabled;
        btnOptions.Enabled      = enabled;
        btnSendLog.Enabled      = enabled;
        btnDeleteLog.Enabled    = enabled;
        if (enabled) btnAbort.Enabled = false;
    }

    /// <summary>
    /// The total is ignored. The bar switches to marquee and the label shows only the count, e.g.
    /// (12, 40) shows "12건". A current of zero or less clears the value and the label but leaves
    /// Style unchanged.
    /// </summary>
    private void UpdateProgress(int current, int total)
    {
        if (current <= 0)
        {
            progressBar.Value = 0;
            lblProgress.Text  = "";
            return;
        }
        progressBar.Style = ProgressBarStyle.Marquee;
        lblProgress.Text  = $"{current}건";
    }

    private void ResetProgress()
    {
        // Blocks here replaces the designer's Continuous style from the first run onward.
        progressBar.Style = ProgressBarStyle.Blocks;
        progressBar.Value = 0;
        lblProgress.Text  = "";
    }

    // ------------------------------------------------------------ STEP 1
    private void btnOpenBrowser_Click(object sender, EventArgs e)
    {
        if (_isProcessing) return;
        try
        {
            SetButtonsEnabled(false);
            Log("브라우저 시작 중...");
            // StartBrowser runs synchronously on the UI thread, so the window is unresponsive
            // until it returns. The finally block re-enables the buttons even if it throws.
            _bot.StartBrowser();
            Log("완료. 홈택스 로그인 후 [조회 이동]을 클릭하세요.");
        }
        catch (Exception ex)
        {
            Log("오류: " + ex.Message);
            MessageBox.Show(ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetButtonsEnabled(true); }
    }

    // ------------------------------------------------------------ STEP 2 — 조회 이동
    private static bool TryParseDate8(string s, out DateTime dt)
    {
        // The length check rejects e.g. "2025011" before parsing. The exact format rejects
        // "2025-01-01", and an impossible date such as "20250230" fails the parse. A null provider
        // means the current culture.
        dt = default;
        return s.Length == 8
            && DateTime.TryParseExact(s, "yyyyMMdd",
                   null, System.Globalization.DateTimeStyles.None, out dt);
    }

    private void btnGoToPage_Click(object sender, EventArgs e)
    {
        if (_isProcessing) return;
        if (!_bot.IsBrowserOpen)
        {
            MessageBox.Show(
                "먼저 [브라우저 열기]를 눌러 홈택스에 로그인해주세요.",
                "알림");
            return;
        }

        var fromText = txtDateFrom.Text.Trim();
        var toText   = txtDateTo.Text.Trim();

        if (!TryParseDate8(fromText, out var from) || !TryParseDate8(toText, out var to))
        {
            MessageBox.Show("날짜는 YYYYMMDD 형식(예: 20250101)으로 입력하세요.",
                "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (from > to)
        {
            MessageBox.Show("시작일이 종료일보다 클 수 없습니다.",
                "날짜 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The end date may be today or tomorrow. For example, if today is 20250315, then 20250316
        // passes and 20250317 is rejected.
        if (to > DateTime.Today.AddDays(1))
        {
            MessageBox.Show("종료일이 오늘 이후일 수 없습니다.",
                "날짜 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            SetButtonsEnabled(false);
            Log("양도소득세 조회 페이지로 이동 중...");
            // The trimmed text goes to the bot, not the parsed DateTime values. Log is passed
            // directly because this call runs on the UI thread. Failures here are only logged,
            // with no message box.
            _bot.GoToYangsodoPage(Log, fromText, toText);
            Log("이동 완료. 조회 후 [일괄 다운로드]를 클릭하세요.");
        }
        catch (Exception ex)
        {
            Log("이동 오류: " + ex.Message);
        }
        finally { SetButtonsEnabled(true); }
    }

    // ------------------------------------------------------------ 일괄 다운로드
    private void btnDownloadDocs_Click(object sender, EventArgs e)
    {
        if (_isProcessing) { MessageBox.Show("이미 진행 중입니다.", "알림"); return; }
        if (!_bot.IsBrowserOpen)
        {
            MessageBox.Show("먼저 [브라우저 열기]를 눌러 로그인해주세요.", "알림");
            return;
        }
        StartDownloadTask();
    }

    /// <summary>새 다운로드 세션을 시작한다. (일괄다운로드/이어하기 공용)</summary>
    private void StartDownloadTask()
    {
        // The previous run's expiry flag is cleared first, so it cannot keep a resume file from an
        // earlier run. Abort is enabled only after SetButtonsEnabled(false), because that call
        // leaves it untouched.
        _isProcessing = true;
        _sessionExpired = false;
        SetButtonsEnabled(false);
        SetPauseButton(paused: false, enabled: true);
        btnAbort.Enabled = true;
        ResetProgress();
        // 진행 중 PC 절전 모드/화면 꺼짐 방지
        SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        Log("일괄 다운로드 시작 → " + _settings.DownloadFolder);

        // 상태 표시창 초기화
        lstStatus.Items.Clear();
        // The status panel and the failure summary occupy the same bounds, so only one is visible
        // at a time. A run always starts on the status panel.
        pnlStatus.Visible = true;
        pnlFailSummary.Visible = false;

        // Progress and messages from this task use BeginInvoke, which queues without blocking. The
        // bot's own callbacks use Invoke instead.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                _bot.ProcessYangsodoTax(
                    msg => BeginInvoke(new Action(() => Log(msg))),
                    (c, t) => BeginInvoke(new Action(() => UpdateProgress(c, t)))
                );
            }
            catch (OperationCanceledException) { BeginInvoke(new Action(() => Log("작업이 중지되었습니다."))); }
            catch (Exception ex)
            {
                BeginInvoke(new Action(() =>
                {
                    Log("작업 오류: " + ex.Message);
                    ErrorLogger.Log("ProcessYangsodoTax", 0, 0, "", ex);
                }));
            }
            finally
            {
                // This runs on the worker thread after success, cancellation or error. It writes
                // the summary, then decides about the resume file, then writes the report. The
                // resume file is kept only when the session expired and _trialLimit is 0. A trial
                // user's expired session is still cleared.
                _bot.WriteSummary();
                // 재개 파일 삭제 — 라이선스 사용자의 세션 만료는 재로그인 후 [이어하기]를 위해 유지
                if (!_sessionExpired || _trialLimit > 0)
                    _bot.ClearResume();

                // 분석 리포트 저장
                var logsDir    = System.IO.Path.Combine(_settings.DownloadFolder, "logs");
                // A null return means no report path, so nothing is logged.
                string reportPath = _bot.Session.WriteReport(logsDir);
                if (reportPath != null)
                    BeginInvoke(new Action(() => Log($"[보고서] 분석 리포트 저장: {reportPath}")));

                // Cleared on the worker thread so that OnFormClosing's wait loop can see the run
                // end without the UI thread running anything.
                _isProcessing = false;
                BeginInvoke(new Action(() =>
                {
                    SetThreadExecutionState(ES_CONTINUOUS); // 절전 방지 해제 (설정한 UI 스레드에서)
                    SetPauseButton(paused: false, enabled: false);
                    btnAbort.Enabled = false;
                    SetButtonsEnabled(true);
                    // On a non-empty session, this swaps the status panel for the result summary.
                    ShowSessionResult();
                }));
            }
        });
    }

    /// <summary>
    /// Toggles on the bot's own IsPaused state, so the button text always follows what the bot
    /// reports.
    /// </summary>
    private void btnPause_Click(object sender, EventArgs e)
    {
        if (!_isProcessing) return;
        if (_bot.IsPaused)
        {
            _bot.Resume();
            SetPauseButton(paused: false, enabled: true);
            Log("재개합니다.");
        }
        else
        {
            _bot.Pause();
            SetPauseButton(paused: true, enabled: true);
            Log("일시정지 — [재개] 버튼을 누르면 이어서 처리합니다.");
        }
    }

    /// <summary>
    /// Paused shows orange "재개", and running shows blue "일시정지". Invalidate forces a repaint so the
    /// new colour appears immediately.
    /// </summary>
    private void SetPauseButton(bool paused, bool enabled)
    {
        btnPause.Enabled  = enabled;
        btnPause.Text     = paused ? "재개" : "일시정지";
        btnPause.NormalColor = paused
            ? Form1Design.AccentOrange
            : Form1Design.PrimaryBlue;
        btnPause.Invalidate();
    }

    /// <summary>
    /// Stopping is cooperative: the bot finishes the current item. Abort is disabled to prevent
    /// repeat requests, and the worker's finally block restores the other buttons.
    /// </summary>
    private void btnAbort_Click(object sender, EventArgs e)
    {
        if (!_isProcessing) return;
        var result = MessageBox.Show(
            "현재 처리 중인 건이 완료된 후 작업이 중지됩니다.\n정지하시겠습니까?",
            "작업 정지", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result != DialogResult.Yes) return;
        _bot.RequestStop();
        btnAbort.Enabled = false;
        Log("정지 요청됨 — 현재 건 완료 후 중지됩니다.");
        LogStatus("정지 요청됨...");
    }

    // ------------------------------------------------------------ 이어하기
    private void btnResume_Click(object sender, EventArgs e)
    {
        if (_isProcessing)
        {
            MessageBox.Show("이미 진행 중입니다.", "알림");
            return;
        }
        if (!_bot.IsBrowserOpen)
        {
            MessageBox.Show("먼저 [브라우저 열기]를 눌러 홈택스에 로그인해주세요.",
                "알림");
            return;
        }
        if (!_bot.HasResume())
        {
            MessageBox.Show(
                "이어할 세션 기록이 없습니다.\n\n" +
                "일괄 다운로드를 먼저 실행한 적이 없거나\n이미 완료된 세션입니다.",
                "이어하기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A null session or one with no completed receipts has nothing to skip. The file is
        // deleted so that HasResume reports false next time.
        var session = _bot.LoadResume();
        if (session == null || session.CompletedReceiptNos.Count == 0)
        {
            MessageBox.Show("이어할 수 있는 완료 기록이 없습니다.", "이어하기",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _bot.ClearResume();
            return;
        }

        // 조회 기간 불일치 경고 — 접수번호가 겹치면 다른 세션의 건을 잘못 스킵할 수 있다.
        var currentFrom = txtDateFrom.Text.Trim();
        var currentTo   = txtDateTo.Text.Trim();
        // Plain string comparison of the trimmed text. For example, saved 20250101~20250131
        // against entered 20250101~20250228 triggers the prompt.
        if (session.DateFrom != currentFrom || session.DateTo != currentTo)
        {
            var r = MessageBox.Show(
                $"조회 기간이 이전 세션과 다릅니다.\n\n" +
                $"이전 세션: {session.DateFrom} ~ {session.DateTo}\n" +
                $"현재 입력: {currentFrom} ~ {currentTo}\n\n" +
                "이어하기는 동일한 조회 기간에서만 정확합니다.\n" +
                "접수번호가 겹치면 다른 고객 건이 누락될 수 있습니다.\n\n" +
                "[예] 이전 조회 기간으로 복원하고 이어하기\n" +
                "[아니오] 취소",
                "조회 기간 불일치",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;

            // 이전 세션 기간으로 입력창 복원 후 그 기간으로 다시 조회 이동
            txtDateFrom.Text = session.DateFrom;
            txtDateTo.Text   = session.DateTo;
            // Reuses the step-2 handler to navigate with the restored dates. That handler returns
            // nothing, so resume continues here even if its validation or navigation failed.
            btnGoToPage_Click(sender, e);
        }

        var confirm = MessageBox.Show(
            $"이전 세션 기록을 불러왔습니다.\n\n" +
            $"조회 기간: {session.DateFrom} ~ {session.DateTo}\n" +
            $"완료된 건수: {session.CompletedReceiptNos.Count}건\n\n" +
            "현재 홈택스 페이지에서 이어서 다운로드를 시작합니다.\n" +
            "완료된 접수번호는 자동으로 건너뜁니다.\n\n" +
            "계속하시겠습니까?",
            "이어하기 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        // The saved session must be applied before StartDownloadTask so the bot knows which
        // receipt numbers to skip.
        _bot.ApplyResume(session);
        Log($"[이어하기] 완료 {session.CompletedReceiptNos.Count}건 건너뛰며 시작합니다.");
        StartDownloadTask();
    }

    // ------------------------------------------------------------ 기타
    private void btnLogView_Click(object sender, EventArgs e)
    {
        var logsDir = System.IO.Path.Combine(_settings.DownloadFolder, "logs");
        using var frm = new FormLogViewer(logsDir);
        frm.ShowDialog(this);
    }

    private void btnOptions_Click(object sender, EventArgs e)
    {
        using var frm = new FormOptions(_settings);
        // Settings change only on OK. The bot receives the same instance the form keeps.
        if (frm.ShowDialog(this) == DialogResult.OK)
        {
            _settings      = frm.Settings;
            _bot.Settings  = _settings;
            Log("설정 저장됨 → " + _settings.DownloadFolder);
        }
    }

    private void lnkContact_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        Clipboard.SetText("contact@support.example");
        MessageBox.Show(
            "문의 이메일 주소가 클립보드에 복사되었습니다.\n\n" +
            "contact@support.example\n\n" +
            "이메일에 붙여넣기(Ctrl+V) 후 문의해 주세요.",
            "문의하기",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void lnkErrorLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // The dialog shows at most the last 100 lines from ErrorLogger.
        var lines = ErrorLogger.GetRecentLines(100);
        using var frm = Form1Design.CreateErrorLogDialog(lines);
        frm.ShowDialog(this);
    }

    /// <summary>오류 발생 시 로그 버튼 붉게 표시</summary>
    internal void NotifyErrorOccurred()
    {
        lnkErrorLog.LinkColor = Form1Design.ErrorRed;
        lnkErrorLog.Visible   = true;
    }

    /// <summary>
    /// The handler is async void, so the button is disabled across the await and re-enabled after
    /// the send finishes. Logs count as present if the error log file exists or the logs folder has
    /// any file.
    /// </summary>
    private async void btnSendLog_Click(object sender, EventArgs e)
    {
        var logsDir = System.IO.Path.Combine(_settings.DownloadFolder, "logs");
        bool hasErrorLog = System.IO.File.Exists(ErrorLogger.GetLogPath());
        bool hasDownloadLog = System.IO.Directory.Exists(logsDir)
            && System.IO.Directory.GetFiles(logsDir, "*").Length > 0;

        if (!hasErrorLog && !hasDownloadLog)
        {
            MessageBox.Show("전송할 로그 파일이 없습니다.",
                "로그 전송", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show(
            "에러 로그를 개발자에게 전송합니다.\n\n" +
            "고객 이름은 마스킹(홍*동) 처리되어 전송됩니다.\n\n" +
            "전송하시겠습니까?",
            "로그 전송", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        btnSendLog.Enabled = false;
        Log("로그 전송 중...");

        // Distinct, non-blank customer names from this session's results are passed along with the
        // logs. The query is deferred and enumerates inside the send call.
        var customerNames = _bot.Session.Results
            .Select(r => r.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct();

        bool success = await ErrorLogger.SendLogsToTelegramAsync(logsDir, AppVersion.Version, customerNames);
        if (success)
        {
            Log("로그 전송 완료.");
            MessageBox.Show("전송이 완료되었습니다.\n개발자가 확인 후 답변드리겠습니다.",
                "로그 전송 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            Log("로그 전송 실패 — 인터넷 연결을 확인하세요.");
            MessageBox.Show(
                "전송에 실패했습니다.\n\n" +
                "인터넷 연결을 확인하거나,\n" +
                "로그 파일을 직접 전달해주세요.",
                "로그 전송 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        btnSendLog.Enabled = true;
    }

    private void btnDeleteLog_Click(object sender, EventArgs e)
    {
        var confirm = MessageBox.Show(
            "로그 파일을 모두 삭제하시겠습니까?\n삭제 후 복구할 수 없습니다.",
            "로그 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;

        var logsDir = System.IO.Path.Combine(_settings.DownloadFolder, "logs");
        // There is no _isProcessing check here. The button is disabled during a run by
        // SetButtonsEnabled.
        ErrorLogger.DeleteAllLogs(logsDir);

        Log("로그 파일이 삭제되었습니다.");
        MessageBox.Show("로그 파일이 모두 삭제되었습니다.",
            "삭제 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void btnExit_Click(object sender, EventArgs e)
    {
        if (_isProcessing)
        {
            var r = MessageBox.Show("작업 진행 중입니다. 종료하시겠습니까?",
                "종료 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
        }
        // This raises OnFormClosing with CloseReason.ApplicationExitCall, where the second
        // confirmation is skipped.
        Application.Exit();
    }

    /// <summary>
    /// With no results, the summary is hidden and the status panel stays. Otherwise the summary
    /// replaces it. For example, 10 results with 2 failures show "총 10건 중 완료 8건 / 실패 2건". Each
    /// failure line's prefix later selects its colour in lstFailed_DrawItem.
    /// </summary>
    private void ShowSessionResult()
    {
        var session = _bot.Session;
        lstFailed.Items.Clear();

        if (session.Results.Count == 0)
        {
            pnlFailSummary.Visible = false;
            return;
        }

        pnlStatus.Visible      = false;
        pnlFailSummary.Visible = true;

        int total   = session.Results.Count;
        int success = session.SuccessCount;
        int fail    = session.FailCount;

        if (fail == 0)
        {
            lblFailTitle.Text      = $"전체 {total}건 모두 완료";
            lblFailTitle.ForeColor = Form1Design.SuccessGreen;
            lstFailed.Visible      = false;
        }
        else
        {
            lblFailTitle.Text      = $"총 {total}건 중  완료 {success}건  /  실패 {fail}건";
            lblFailTitle.ForeColor = Form1Design.ErrorRed;
            lstFailed.Visible      = true;
            foreach (var r in session.Failures)
            {
                var reason = r.IsAllButtonMissing
                    ? "[버튼 안보임]"
                    : "[실패]";
                lstFailed.Items.Add($"{reason}  {r.Name}  ->  미완료: {r.MissedSummary()}");
            }
        }
        Log($"[결과] 완료 {success}건 / 실패 {fail}건 / 전체 {total}건");
    }

    private void lstFailed_DrawItem(object sender, DrawItemEventArgs e)
    {
        // DrawItem can arrive with index -1, e.g. for an empty list, and there is nothing to draw
        // then.
        if (e.Index < 0) return;
        var text  = lstFailed.Items[e.Index]?.ToString() ?? "";
        // The colour is chosen by text prefix. "[버튼 안보임]" lines draw blue, and every other line
        // draws red.
        var color = text.StartsWith("[버튼 안보임]")
            ? Form1Design.PrimaryBlue
            : Form1Design.ErrorRed;
        e.DrawBackground();
        using var sb = new SolidBrush(color);
        e.Graphics.DrawString(text, e.Font ?? lstFailed.Font, sb, e.Bounds);
        e.DrawFocusRectangle();
    }

    private void btnShowDetail_Click(object sender, EventArgs e)
    {
        ShowDownloadLogPopup();
    }

    /// <summary>
    /// Hides the summary without showing the status panel again, so the area stays blank until the
    /// next run.
    /// </summary>
    private void btnClearResult_Click(object sender, EventArgs e)
    {
        lstFailed.Items.Clear();
        pnlFailSummary.Visible = false;
    }

    private void ShowDownloadLogPopup()
    {
        var session = _bot.Session;
        if (session.Results.Count == 0)
        {
            MessageBox.Show("다운로드 이력이 없습니다.", "이력 없음");
            return;
        }

        using var frm = new FormDetailView(session);
        frm.ShowDialog(this);
    }

    // ------------------------------------------------------------ Helpers
    private void Log(string message) => _logger.Log(message);

    /// <summary>
    /// Capped at 50 lines. With 50 items, the oldest is removed before the new one is added, so the
    /// count stays at 50.
    /// </summary>
    private void LogStatus(string message)
    {
        // 50줄 초과 시 위에서부터 삭제
        if (lstStatus.Items.Count >= 50)
            lstStatus.Items.RemoveAt(0);

        lstStatus.Items.Add(message);
        lstStatus.TopIndex = lstStatus.Items.Count - 1; // 항상 맨 아래로 스크롤
    }

    // Ctrl+Shift+K → 패스키 생성기
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+Shift+K opens FormKeygen modally. Returning true consumes the keystroke.
        if (keyData == (Keys.Control | Keys.Shift | Keys.K))
        {
            using var frm = new FormKeygen();
            frm.ShowDialog(this);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// During a run, an ApplicationExitCall close counts as already confirmed by btnExit, and other
    /// close reasons ask first. After RequestStop, the loop polls _isProcessing up to 20 times at
    /// 100 ms each, about 2 seconds, before continuing.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_isProcessing)
        {
            var r = e.CloseReason == CloseReason.ApplicationExitCall ? DialogResult.Yes : MessageBox.Show( // [종료]에서 이미 확인함
                "다운로드 진행 중입니다. 종료하시겠습니까?",
                "종료 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r == DialogResult.No) { e.Cancel = true; return; }
            _bot.RequestStop();
            for (var i = 0; i < 20 && _isProcessing; i++) System.Threading.Thread.Sleep(100); // 최대 2초
        }

        // 봇 콜백 제거 — Form 닫힌 후 Invoke 시도하는 것 방지
        _bot.Invoke_UI                = null;
        _bot.Invoke_Status            = null;
        _bot.Invoke_Error             = null;
        _bot.Invoke_TrialLimitReached = null;
        _bot.Invoke_SessionExpired    = null;

        // base.OnFormClosing runs in finally, so the closing event still fires even if the bot's
        // Dispose throws.
        try { _bot.Dispose(); }
        finally { base.OnFormClosing(e); }
    }

    // =========================================================================
    // Control declarations
    // =========================================================================
    private System.ComponentModel.IContainer components = null;
    /// <summary>
    /// Created in InitializeComponent. pnlStatus and pnlFailSummary share the same location and
    /// size.
    /// </summary>
    private Panel  pnlHeader;
    private Label  lblTitle;
    private Label  lblVersion;
    private Panel  pnlStep1;
    private Label  lblStep1;
    private Label  lblStep1Desc;
    private RoundedButton btnOpenBrowser;
    private Panel  pnlStep2;
    private Label  lblStep2;
    private Label  lblDateRange;
    private TextBox txtDateFrom;
    private Label  lblDateSep;
    private TextBox txtDateTo;
    private Panel  pnlActions;
    private RoundedButton btnGoToPage;
    private RoundedButton btnDownloadDocs;
    private RoundedButton btnPause;
    private RoundedButton btnAbort;
    private RoundedButton btnOptions;
    private RoundedButton btnExit;
    private RoundedButton btnResume;
    private RoundedButton btnLogView;
    private RoundedButton btnSendLog;
    private RoundedButton btnDeleteLog;
    private Panel  pnlProgress;
    private ProgressBar progressBar;
    private Label  lblProgress;
    private Panel  pnlStatus;
    private Label  lblStatusTitle;
    /// <summary>
    /// Rolling 50-line status feed written only through LogStatus.
    /// </summary>
    private System.Windows.Forms.ListBox lstStatus;
    private Panel  pnlFailSummary;
    private Label  lblFailTitle;
    private Button btnClearResult;
    private Button btnShowDetail;
    /// <summary>
    /// Owner-drawn, so item colours come from lstFailed_DrawItem.
    /// </summary>
    private System.Windows.Forms.ListBox lstFailed;
    private LinkLabel lnkContact;
    /// <summary>
    /// Hidden until the first NotifyErrorOccurred.
    /// </summary>
    private LinkLabel lnkErrorLog;
    /// <summary>
    /// Unlike the other controls, this label is constructed inside InitializeComponent rather than
    /// at the top of it.
    /// </summary>
    private Label  lblWarning;

    protected override void Dispose(bool disposing)
    {
        // The bot is disposed in OnFormClosing, not here.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    // =========================================================================
    // InitializeComponent
    // =========================================================================
    private void InitializeComponent()
    {
        pnlHeader       = new Panel();
        lblTitle        = new Label();
        lblVersion      = new Label();
        pnlStep1        = new Panel();
        lblStep1        = new Label();
        lblStep1Desc    = new Label();
        btnOpenBrowser  = new RoundedButton();
        pnlStep2        = new Panel();
        lblStep2        = new Label();
        lblDateRange    = new Label();
        txtDateFrom     = new TextBox();
        lblDateSep      = new Label();
        txtDateTo       = new TextBox();
        pnlActions      = new Panel();
        btnGoToPage     = new RoundedButton();
        btnDownloadDocs = new RoundedButton();
        btnPause        = new RoundedButton();
        btnAbort  = new RoundedButton();
        btnOptions      = new RoundedButton();
        btnExit         = new RoundedButton();
        btnResume       = new RoundedButton();
        btnLogView      = new RoundedButton();
        btnSendLog      = new RoundedButton();
        btnDeleteLog    = new RoundedButton();
        pnlProgress     = new Panel();
        progressBar     = new ProgressBar();
        lblProgress     = new Label();
        pnlStatus       = new Panel();
        lblStatusTitle  = new Label();
        lstStatus       = new System.Windows.Forms.ListBox();
        pnlFailSummary  = new Panel();
        lblFailTitle    = new Label();
        btnClearResult  = new System.Windows.Forms.Button();
        btnShowDetail   = new System.Windows.Forms.Button();
        lstFailed       = new System.Windows.Forms.ListBox();
        lnkContact      = new System.Windows.Forms.LinkLabel();
        lnkErrorLog     = new System.Windows.Forms.LinkLabel();

        pnlHeader.SuspendLayout();
        pnlStep1.SuspendLayout();
        pnlStep2.SuspendLayout();
        pnlActions.SuspendLayout();
        pnlProgress.SuspendLayout();
        pnlStatus.SuspendLayout();
        pnlFailSummary.SuspendLayout();
        SuspendLayout();

        // ------ pnlHeader --------------------------------------------------
        pnlHeader.BackColor = Color.FromArgb(28, 40, 75);
        pnlHeader.Controls.Add(lblVersion);
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Location = new Point(0, 0);
        pnlHeader.Name     = "pnlHeader";
        pnlHeader.Size     = new Size(680, 58);
        pnlHeader.TabIndex = 10;

        lblVersion.AutoSize   = true;
        lblVersion.Font       = new Font("맑은 고딕", 9F);
        lblVersion.ForeColor  = Color.FromArgb(160, 180, 210);
        lblVersion.Location   = new Point(624, 38);
        lblVersion.Name       = "lblVersion";
        lblVersion.Size       = new Size(30, 15);
        lblVersion.TabIndex   = 1;
        lblVersion.Text       = $"v{AppVersion.Version}";

        lblTitle.Font      = new Font("맑은 고딕", 13F, FontStyle.Bold);
        lblTitle.ForeColor = Color.White;
        lblTitle.Location  = new Point(16, 0);
        lblTitle.Name      = "lblTitle";
        lblTitle.Size      = new Size(490, 48);
        lblTitle.TabIndex  = 0;
        lblTitle.Text      = "TaxAutoDown  양도소득세 자동 다운로드";
        lblTitle.TextAlign = ContentAlignment.MiddleLeft;

        // ------ pnlStep1 ---------------------------------------------------
        pnlStep1.BackColor   = Color.White;
        pnlStep1.BorderStyle = BorderStyle.FixedSingle;
        pnlStep1.Controls.Add(lblStep1);
        pnlStep1.Controls.Add(lblStep1Desc);
        pnlStep1.Controls.Add(btnOpenBrowser);
        pnlStep1.Location = new Point(16, 66);
        pnlStep1.Name     = "pnlStep1";
        pnlStep1.Size     = new Size(648, 96);
        pnlStep1.TabIndex = 0;

        lblStep1.Font      = new Font("맑은 고딕", 10F, FontStyle.Bold);
        lblStep1.ForeColor = Color.FromArgb(40, 40, 40);
        lblStep1.Location  = new Point(12, 6);
        lblStep1.Name      = "lblStep1";
        lblStep1.Size      = new Size(200, 22);
        lblStep1.TabIndex  = 0;
        lblStep1.Text      = "STEP 1  브라우저 준비";

        lblStep1Desc.Font      = new Font("맑은 고딕", 9F);
        lblStep1Desc.ForeColor = Color.FromArgb(120, 120, 120);
        lblStep1Desc.Location  = new Point(12, 32);
        lblStep1Desc.Name      = "lblStep1Desc";
        lblStep1Desc.Size      = new Size(468, 40);
        lblStep1Desc.TabIndex  = 1;
        lblStep1Desc.Text      = "브라우저 열기 → 홈택스 로그인 → [이동] 클릭 시 양도세 신고서·납부서 페이지로 자동 이동합니다.";

        btnOpenBrowser.BackColor     = Color.Transparent;
        btnOpenBrowser.ButtonFont    = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnOpenBrowser.CornerRadius  = 10;
        btnOpenBrowser.DisabledColor = Color.FromArgb(180, 180, 180);
        btnOpenBrowser.FlatStyle     = FlatStyle.Flat;
        btnOpenBrowser.ForeColor     = Color.White;
        btnOpenBrowser.HoverColor    = Color.FromArgb(21, 101, 192);
        btnOpenBrowser.Location      = new Point(492, 22);
        btnOpenBrowser.Name          = "btnOpenBrowser";
        btnOpenBrowser.NormalColor   = Color.FromArgb(25, 118, 210);
        btnOpenBrowser.PressColor    = Color.FromArgb(13, 71, 161);
        btnOpenBrowser.Size          = new Size(148, 48);
        btnOpenBrowser.TabIndex      = 0;
        btnOpenBrowser.Text          = "브라우저 열기";
        btnOpenBrowser.UseVisualStyleBackColor = false;
        btnOpenBrowser.Click += btnOpenBrowser_Click;

        // ------ pnlStep2 ---------------------------------------------------
        pnlStep2.BackColor   = Color.White;
        pnlStep2.BorderStyle = BorderStyle.FixedSingle;
        pnlStep2.Controls.Add(lblStep2);
        pnlStep2.Controls.Add(lblDateRange);
        pnlStep2.Controls.Add(txtDateFrom);
        pnlStep2.Controls.Add(lblDateSep);
        pnlStep2.Controls.Add(txtDateTo);
        pnlStep2.Location = new Point(16, 170);
        pnlStep2.Name     = "pnlStep2";
        pnlStep2.Size     = new Size(648, 52);
        pnlStep2.TabIndex = 1;

        lblStep2.Font      = new Font("맑은 고딕", 10F, FontStyle.Bold);
        lblStep2.ForeColor = Color.FromArgb(40, 40, 40);
        lblStep2.Location  = new Point(12, 14);
        lblStep2.Name      = "lblStep2";
        lblStep2.Size      = new Size(124, 22);
        lblStep2.TabIndex  = 0;
        lblStep2.Text      = "STEP 2  조회기간";

        lblDateRange.Font      = new Font("맑은 고딕", 10F);
        lblDateRange.ForeColor = Color.FromArgb(60, 60, 60);
        lblDateRange.Location  = new Point(142, 14);
        lblDateRange.Name      = "lblDateRange";
        lblDateRange.Size      = new Size(54, 22);
        lblDateRange.TabIndex  = 1;
        lblDateRange.Text      = "신고일자";
        lblDateRange.TextAlign = ContentAlignment.MiddleLeft;

        txtDateFrom.Font          = new Font("맑은 고딕", 11F);
        txtDateFrom.Location      = new Point(202, 12);
        txtDateFrom.MaxLength     = 8;
        txtDateFrom.Name          = "txtDateFrom";
        txtDateFrom.Size          = new Size(110, 27);
        txtDateFrom.TabIndex      = 0;
        txtDateFrom.Text          = "20250101";

        lblDateSep.AutoSize  = true;
        lblDateSep.Font      = new Font("맑은 고딕", 10F);
        lblDateSep.Location  = new Point(318, 16);
        lblDateSep.Name      = "lblDateSep";
        lblDateSep.Size      = new Size(19, 19);
        lblDateSep.TabIndex  = 2;
        lblDateSep.Text      = "~";

        txtDateTo.Font            = new Font("맑은 고딕", 11F);
        txtDateTo.Location        = new Point(338, 12);
        txtDateTo.MaxLength       = 8;
        txtDateTo.Name            = "txtDateTo";
        txtDateTo.Size            = new Size(110, 27);
        txtDateTo.TabIndex        = 1;

        // ------ pnlActions -------------------------------------------------
        pnlActions.BackColor = Color.White;
        pnlActions.Controls.Add(btnGoToPage);
        pnlActions.Controls.Add(btnDownloadDocs);
        pnlActions.Controls.Add(btnPause);
        pnlActions.Controls.Add(btnAbort);
        pnlActions.Controls.Add(btnOptions);
        pnlActions.Controls.Add(btnExit);
        pnlActions.Controls.Add(btnResume);
        pnlActions.Controls.Add(btnLogView);
        pnlActions.Controls.Add(btnSendLog);
        pnlActions.Controls.Add(btnDeleteLog);
        pnlActions.Location = new Point(16, 230);
        pnlActions.Name     = "pnlActions";
        pnlActions.Size     = new Size(648, 104);
        pnlActions.TabIndex = 2;

        // 1행: 이동 / 일괄 다운로드 / 일시정지 / 정지 / 옵션 / 종료
        btnGoToPage.BackColor        = Color.Transparent;
        btnGoToPage.ButtonFont       = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnGoToPage.CornerRadius     = 10;
        btnGoToPage.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnGoToPage.FlatStyle        = FlatStyle.Flat;
        btnGoToPage.ForeColor        = Color.White;
        btnGoToPage.HoverColor       = Color.FromArgb(21, 101, 192);
        btnGoToPage.Location         = new Point(0, 4);
        btnGoToPage.Name             = "btnGoToPage";
        btnGoToPage.NormalColor      = Color.FromArgb(25, 118, 210);
        btnGoToPage.PressColor       = Color.FromArgb(13, 71, 161);
        btnGoToPage.Size             = new Size(96, 44);
        btnGoToPage.TabIndex         = 0;
        btnGoToPage.Text             = "이동";
        btnGoToPage.UseVisualStyleBackColor = false;
        btnGoToPage.Click += btnGoToPage_Click;

        btnDownloadDocs.BackColor        = Color.Transparent;
        btnDownloadDocs.ButtonFont       = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnDownloadDocs.CornerRadius     = 10;
        btnDownloadDocs.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnDownloadDocs.FlatStyle        = FlatStyle.Flat;
        btnDownloadDocs.ForeColor        = Color.White;
        btnDownloadDocs.HoverColor       = Color.FromArgb(21, 101, 192);   // 호버: 진파랑
        btnDownloadDocs.Location         = new Point(100, 4);
        btnDownloadDocs.Name             = "btnDownloadDocs";
        btnDownloadDocs.NormalColor      = Color.FromArgb(25, 118, 210);   // 활성: 파란색
        btnDownloadDocs.PressColor       = Color.FromArgb(13, 71, 161);    // 누름: 진파랑
        btnDownloadDocs.Size             = new Size(136, 44);
        btnDownloadDocs.TabIndex         = 1;
        btnDownloadDocs.Text             = "일괄 다운로드";
        btnDownloadDocs.UseVisualStyleBackColor = false;
        btnDownloadDocs.Click += btnDownloadDocs_Click;

        btnPause.BackColor       = Color.Transparent;
        btnPause.ButtonFont      = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnPause.CornerRadius    = 10;
        btnPause.DisabledColor   = Color.FromArgb(100, 155, 210);
        btnPause.Enabled         = false;
        btnPause.FlatStyle       = FlatStyle.Flat;
        btnPause.ForeColor       = Color.White;
        btnPause.HoverColor      = Color.FromArgb(21, 101, 192);   // 호버: 진파랑
        btnPause.Location        = new Point(240, 4);
        btnPause.Name            = "btnPause";
        btnPause.NormalColor     = Color.FromArgb(25, 118, 210);   // 파란색 유지 (일시정지/재개 토글)
        btnPause.PressColor      = Color.FromArgb(13, 71, 161);    // 누름: 진파랑
        btnPause.Size            = new Size(108, 44);
        btnPause.TabIndex        = 2;
        btnPause.Text            = "일시정지";
        btnPause.UseVisualStyleBackColor = false;
        btnPause.Click += btnPause_Click;

        btnAbort.BackColor        = Color.Transparent;
        btnAbort.ButtonFont       = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnAbort.CornerRadius     = 10;
        btnAbort.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnAbort.Enabled          = false;
        btnAbort.FlatStyle        = FlatStyle.Flat;
        btnAbort.ForeColor        = Color.White;
        btnAbort.HoverColor       = Color.FromArgb(21, 101, 192);
        btnAbort.Location         = new Point(352, 4);
        btnAbort.Name             = "btnAbort";
        btnAbort.NormalColor      = Color.FromArgb(25, 118, 210);
        btnAbort.PressColor       = Color.FromArgb(13, 71, 161);
        btnAbort.Size             = new Size(96, 44);
        btnAbort.TabIndex         = 3;
        btnAbort.Text             = "정지";
        btnAbort.UseVisualStyleBackColor = false;
        btnAbort.Click += btnAbort_Click;

        btnOptions.BackColor        = Color.Transparent;
        btnOptions.ButtonFont       = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnOptions.CornerRadius     = 10;
        btnOptions.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnOptions.FlatStyle        = FlatStyle.Flat;
        btnOptions.ForeColor        = Color.White;
        btnOptions.HoverColor       = Color.FromArgb(21, 101, 192);
        btnOptions.Location         = new Point(452, 4);
        btnOptions.Name             = "btnOptions";
        btnOptions.NormalColor      = Color.FromArgb(25, 118, 210);
        btnOptions.PressColor       = Color.FromArgb(13, 71, 161);
        btnOptions.Size             = new Size(96, 44);
        btnOptions.TabIndex         = 4;
        btnOptions.Text             = "옵션";
        btnOptions.UseVisualStyleBackColor = false;
        btnOptions.Click += btnOptions_Click;

        btnExit.BackColor        = Color.Transparent;
        btnExit.ButtonFont       = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnExit.CornerRadius     = 10;
        btnExit.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnExit.FlatStyle        = FlatStyle.Flat;
        btnExit.ForeColor        = Color.White;
        btnExit.HoverColor       = Color.FromArgb(21, 101, 192);
        btnExit.Location         = new Point(552, 4);
        btnExit.Name             = "btnExit";
        btnExit.NormalColor      = Color.FromArgb(25, 118, 210);
        btnExit.PressColor       = Color.FromArgb(13, 71, 161);
        btnExit.Size             = new Size(96, 44);
        btnExit.TabIndex         = 5;
        btnExit.Text             = "종료";
        btnExit.UseVisualStyleBackColor = false;
        btnExit.Click += btnExit_Click;

        // 2행: 이어하기 / 기록보기 / 로그 전송 / 로그 삭제
        // y=54, 높이=44, 버튼 가로 4개
        btnResume.BackColor        = Color.Transparent;
        btnResume.ButtonFont       = new Font("맑은 고딕", 10F, FontStyle.Bold);
        btnResume.CornerRadius     = 8;
        btnResume.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnResume.FlatStyle        = FlatStyle.Flat;
        btnResume.ForeColor        = Color.White;
        btnResume.HoverColor       = Color.FromArgb(0, 105, 115);
        btnResume.Location         = new Point(0, 54);
        btnResume.Name             = "btnResume";
        btnResume.NormalColor      = Color.FromArgb(0, 131, 143);
        btnResume.PressColor       = Color.FromArgb(0, 77, 85);
        btnResume.Size             = new Size(128, 44);
        btnResume.TabIndex         = 6;
        btnResume.Text             = "이어하기 ▶";
        btnResume.UseVisualStyleBackColor = false;
        btnResume.Click += btnResume_Click;

        btnLogView.BackColor        = Color.Transparent;
        btnLogView.ButtonFont       = new Font("맑은 고딕", 10F, FontStyle.Bold);
        btnLogView.CornerRadius     = 8;
        btnLogView.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnLogView.FlatStyle        = FlatStyle.Flat;
        btnLogView.ForeColor        = Color.White;
        btnLogView.HoverColor       = Color.FromArgb(69, 90, 100);
        btnLogView.Location         = new Point(132, 54);
        btnLogView.Name             = "btnLogView";
        btnLogView.NormalColor      = Color.FromArgb(84, 110, 122);
        btnLogView.PressColor       = Color.FromArgb(55, 71, 79);
        btnLogView.Size             = new Size(110, 44);
        btnLogView.TabIndex         = 7;
        btnLogView.Text             = "기록보기 ☰";
        btnLogView.UseVisualStyleBackColor = false;
        btnLogView.Click += btnLogView_Click;

        // 로그 전송
        btnSendLog.BackColor        = Color.Transparent;
        btnSendLog.ButtonFont       = new Font("맑은 고딕", 10F, FontStyle.Bold);
        btnSendLog.CornerRadius     = 8;
        btnSendLog.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnSendLog.FlatStyle        = FlatStyle.Flat;
        btnSendLog.ForeColor        = Color.White;
        btnSendLog.HoverColor       = Color.FromArgb(191, 54, 12);
        btnSendLog.Location         = new Point(248, 54);
        btnSendLog.Name             = "btnSendLog";
        btnSendLog.NormalColor      = Color.FromArgb(230, 81, 0);
        btnSendLog.PressColor       = Color.FromArgb(130, 30, 0);
        btnSendLog.Size             = new Size(128, 44);
        btnSendLog.TabIndex         = 8;
        btnSendLog.Text             = "로그 전송";
        btnSendLog.UseVisualStyleBackColor = false;
        btnSendLog.Click += btnSendLog_Click;

        // 로그 삭제
        btnDeleteLog.BackColor        = Color.Transparent;
        btnDeleteLog.ButtonFont       = new Font("맑은 고딕", 10F, FontStyle.Bold);
        btnDeleteLog.CornerRadius     = 8;
        btnDeleteLog.DisabledColor    = Color.FromArgb(100, 155, 210);
        btnDeleteLog.FlatStyle        = FlatStyle.Flat;
        btnDeleteLog.ForeColor        = Color.White;
        btnDeleteLog.HoverColor       = Color.FromArgb(75, 75, 75);
        btnDeleteLog.Location         = new Point(382, 54);
        btnDeleteLog.Name             = "btnDeleteLog";
        btnDeleteLog.NormalColor      = Color.FromArgb(100, 100, 100);
        btnDeleteLog.PressColor       = Color.FromArgb(50, 50, 50);
        btnDeleteLog.Size             = new Size(116, 44);
        btnDeleteLog.TabIndex         = 9;
        btnDeleteLog.Text             = "로그 삭제";
        btnDeleteLog.UseVisualStyleBackColor = false;
        btnDeleteLog.Click += btnDeleteLog_Click;

        // ------ pnlProgress ------------------------------------------------
        pnlProgress.BackColor = Color.White;
        pnlProgress.Controls.Add(progressBar);
        pnlProgress.Controls.Add(lblProgress);
        pnlProgress.Location  = new Point(16, 342);
        pnlProgress.Name      = "pnlProgress";
        pnlProgress.Size      = new Size(648, 24);
        pnlProgress.TabIndex  = 3;

        progressBar.Location = new Point(0, 3);
        progressBar.Name     = "progressBar";
        progressBar.Size     = new Size(538, 18);
        progressBar.Style    = ProgressBarStyle.Continuous;
        progressBar.TabIndex = 0;

        lblProgress.Font      = new Font("맑은 고딕", 10F, FontStyle.Bold);
        lblProgress.ForeColor = Color.FromArgb(21, 101, 192);
        lblProgress.Location  = new Point(546, 1);
        lblProgress.Name      = "lblProgress";
        lblProgress.Size      = new Size(102, 22);
        lblProgress.TabIndex  = 1;
        lblProgress.TextAlign = ContentAlignment.MiddleRight;

        // ------ pnlStatus --------------------------------------------------
        pnlStatus.BackColor   = Color.White;
        pnlStatus.BorderStyle = BorderStyle.FixedSingle;
        pnlStatus.Controls.Add(lblStatusTitle);
        pnlStatus.Controls.Add(lstStatus);
        pnlStatus.Location    = new Point(16, 374);
        pnlStatus.Name        = "pnlStatus";
        pnlStatus.Size        = new Size(648, 148);
        pnlStatus.TabIndex    = 4;

        lblStatusTitle.Font      = new Font("맑은 고딕", 10F, FontStyle.Bold);
        lblStatusTitle.ForeColor = Color.FromArgb(21, 101, 192);
        lblStatusTitle.Location  = new Point(10, 6);
        lblStatusTitle.Name      = "lblStatusTitle";
        lblStatusTitle.Size      = new Size(626, 20);
        lblStatusTitle.TabIndex  = 0;
        lblStatusTitle.Text      = "진행 상황";

        lstStatus.BorderStyle  = BorderStyle.None;
        lstStatus.Font         = new Font("맑은 고딕", 10F);
        lstStatus.ItemHeight   = 17;
        lstStatus.Location     = new Point(10, 30);
        lstStatus.Name         = "lstStatus";
        lstStatus.SelectionMode = System.Windows.Forms.SelectionMode.None;
        lstStatus.Size         = new Size(626, 102);
        lstStatus.TabIndex     = 1;

        // ------ pnlFailSummary ---------------------------------------------
        pnlFailSummary.BackColor   = Color.White;
        pnlFailSummary.BorderStyle = BorderStyle.FixedSingle;
        pnlFailSummary.Controls.Add(lblFailTitle);
        pnlFailSummary.Controls.Add(btnClearResult);
        pnlFailSummary.Controls.Add(btnShowDetail);
        pnlFailSummary.Controls.Add(lstFailed);
        pnlFailSummary.Location    = new Point(16, 374);
        pnlFailSummary.Name        = "pnlFailSummary";
        pnlFailSummary.Size        = new Size(648, 148);
        pnlFailSummary.TabIndex    = 5;
        pnlFailSummary.Visible     = false;

        lblFailTitle.Font      = new Font("맑은 고딕", 11F, FontStyle.Bold);
        lblFailTitle.Location  = new Point(10, 8);
        lblFailTitle.Name      = "lblFailTitle";
        lblFailTitle.Size      = new Size(500, 24);
        lblFailTitle.TabIndex  = 0;

        btnClearResult.BackColor = Color.FromArgb(120, 120, 120);
        btnClearResult.FlatAppearance.BorderSize = 0;
        btnClearResult.FlatStyle = FlatStyle.Flat;
        btnClearResult.Font      = new Font("맑은 고딕", 9F);
        btnClearResult.ForeColor = Color.White;
        btnClearResult.Location  = new Point(540, 36);
        btnClearResult.Name      = "btnClearResult";
        btnClearResult.Size      = new Size(96, 26);
        btnClearResult.TabIndex  = 3;
        btnClearResult.Text      = "지우기";
        btnClearResult.UseVisualStyleBackColor = false;
        btnClearResult.Click += btnClearResult_Click;

        btnShowDetail.BackColor = Color.FromArgb(25, 118, 210);
        btnShowDetail.FlatAppearance.BorderSize = 0;
        btnShowDetail.FlatStyle = FlatStyle.Flat;
        btnShowDetail.Font      = new Font("맑은 고딕", 9F);
        btnShowDetail.ForeColor = Color.White;
        btnShowDetail.Location  = new Point(540, 6);
        btnShowDetail.Name      = "btnShowDetail";
        btnShowDetail.Size      = new Size(96, 26);
        btnShowDetail.TabIndex  = 1;
        btnShowDetail.Text      = "상세 보기";
        btnShowDetail.UseVisualStyleBackColor = false;
        btnShowDetail.Click += btnShowDetail_Click;

        lstFailed.BorderStyle   = BorderStyle.None;
        lstFailed.DrawMode      = DrawMode.OwnerDrawFixed;
        lstFailed.Font          = new Font("맑은 고딕", 10F);
        lstFailed.ItemHeight    = 17;
        lstFailed.Location      = new Point(10, 68);
        lstFailed.Name          = "lstFailed";
        lstFailed.Size          = new Size(626, 72);
        lstFailed.TabIndex      = 2;
        lstFailed.DrawItem     += lstFailed_DrawItem;

        // ------ lnkContact --------------------------------------------------
        lnkContact.AutoSize = true;
        lnkContact.Font     = new Font("맑은 고딕", 8.5F);
        lnkContact.LinkColor = Color.FromArgb(25, 118, 210);
        lnkContact.Location = new Point(16, 528);
        lnkContact.Name     = "lnkContact";
        lnkContact.Size     = new Size(55, 15);
        lnkContact.TabIndex = 98;
        lnkContact.TabStop  = true;
        lnkContact.Text     = "문의하기";
        lnkContact.LinkClicked += lnkContact_LinkClicked;

        // ------ lblWarning --------------------------------------------------
        lblWarning           = new Label();
        lblWarning.AutoSize  = false;
        lblWarning.Font      = new Font("맑은 고딕", 8F);
        lblWarning.ForeColor = Color.FromArgb(160, 80, 0);
        lblWarning.Location  = new Point(16, 546);
        lblWarning.Size      = new Size(648, 16);
        lblWarning.Text      = "[주의] 본 프로그램은 양도소득세 전용입니다. 다른 세목 선택 시 정상 동작하지 않을 수 있습니다.";
        lblWarning.TextAlign = ContentAlignment.MiddleLeft;

        // ------ lnkErrorLog ------------------------------------------------
        lnkErrorLog.AutoSize  = true;
        lnkErrorLog.Font      = new Font("맑은 고딕", 8.5F);
        lnkErrorLog.LinkColor = Color.FromArgb(150, 150, 150);
        lnkErrorLog.Location  = new Point(570, 528);
        lnkErrorLog.Name      = "lnkErrorLog";
        lnkErrorLog.Size      = new Size(59, 15);
        lnkErrorLog.TabIndex  = 99;
        lnkErrorLog.TabStop   = true;
        lnkErrorLog.Text      = "오류 로그";
        lnkErrorLog.Visible   = false;
        lnkErrorLog.LinkClicked += lnkErrorLog_LinkClicked;

        // ------ Form1 ------------------------------------------------------
        AutoScaleDimensions = new SizeF(7F, 17F);
        AutoScaleMode       = AutoScaleMode.Font;
        BackColor           = Color.White;
        ClientSize          = new Size(680, 568);
        Controls.Add(pnlHeader);
        Controls.Add(pnlStep1);
        Controls.Add(pnlStep2);
        Controls.Add(pnlActions);
        Controls.Add(pnlProgress);
        Controls.Add(pnlStatus);
        Controls.Add(pnlFailSummary);
        Controls.Add(lnkContact);
        Controls.Add(lnkErrorLog);
        Controls.Add(lblWarning);
        Font            = new Font("맑은 고딕", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimumSize     = new Size(680, 540);
        Name            = "Form1";
        StartPosition   = FormStartPosition.CenterScreen;
        Text            = "TaxAutoDown";

        pnlHeader.ResumeLayout(false);
        pnlHeader.PerformLayout();
        pnlStep1.ResumeLayout(false);
        pnlStep2.ResumeLayout(false);
        pnlStep2.PerformLayout();
        pnlActions.ResumeLayout(false);
        pnlProgress.ResumeLayout(false);
        pnlStatus.ResumeLayout(false);
        pnlFailSummary.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
