using System.Reflection;

namespace TaxAutoDown.Tests;

/// <summary>The main window's jobs, clicked through Form1 with its real dialogs; the bot is a test double.</summary>
public class MainWindowTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "taxautodown-ui-" + Guid.NewGuid().ToString("N"));
    private readonly FakeBot _bot = new();
    private readonly Form1 _form;

    public MainWindowTests()
    {
        new AppSettings { DownloadFolder = _dir }.Validate().Save();
        File.Delete(ErrorLogger.GetLogPath());
        _form = new Form1("", 5, _bot);
        _form.Show();
    }

    public void Dispose()
    {
        _bot.Release.Set();
        _form.Close();
        _form.Dispose();
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taxautodown_settings.json"));
        File.Delete(ErrorLogger.GetLogPath());
        Directory.Delete(_dir, true);
    }

    private T Get<T>(string name) where T : Control => Dialogs.Find<T>(_form, name);
    private void Click(string button) => Get<Button>(button).PerformClick();
    private static void ClickLink(LinkLabel link) =>
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    private string LogsDir => Path.Combine(_dir, "logs");

    [Fact]
    public void Options_changes_the_download_folder_in_the_settings_file_and_the_bot()
    {
        var folder = Path.Combine(_dir, "새 폴더");
        Dialogs.Answer(() => Click("btnOptions"), f =>
        {
            Assert.IsType<FormOptions>(f);
            f.Controls.OfType<TextBox>().Single().Text = folder;
            f.Controls.OfType<Button>().Single(b => b.Text == "저장").PerformClick();
        });

        Assert.Equal(folder, AppSettings.Load().DownloadFolder);
        Assert.Equal(folder, _bot.Settings.DownloadFolder);
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void Log_viewer_lists_reports_and_download_logs_newest_first_and_shows_the_chosen_file()
    {
        Directory.CreateDirectory(LogsDir);
        File.WriteAllText(Path.Combine(LogsDir, "report_20250101_093000.txt"), "  총 처리건 : 3건\n  완    료 : 2건\n  실    패 : 1건\n");
        File.WriteAllText(Path.Combine(LogsDir, "download_20250102.log"), "[완료] 01-02 10:00:00  홍길동\n");
        File.WriteAllText(Path.Combine(LogsDir, "report_20241231_180000.txt"), "  총 처리건 : 1건\n");
        File.WriteAllText(Path.Combine(LogsDir, "other.txt"), "");

        string[] items = null!;
        string shown = null!;
        Dialogs.Answer(() => Click("btnLogView"), f =>
        {
            var list = Dialogs.Find<ListBox>(f, "lstSessions");
            items = list.Items.Cast<string>().ToArray();
            list.SelectedIndex = 0;
            shown = Dialogs.Find<RichTextBox>(f, "txtContent").Text;
            f.Close();
        });

        Assert.Equal(3, items.Length);
        Assert.StartsWith("[로그] 01-02  |  완료 1건", items[0]);
        Assert.Equal("[완료] 01-01 09:30  |  총3건 완료2건 실패1건", items[1]);
        Assert.StartsWith("[완료] 12-31 18:00", items[2]);
        Assert.Contains("홍길동", shown);
    }

    [Fact]
    public void Delete_logs_removes_the_error_log_and_the_logs_folder()
    {
        ErrorLogger.Log("테스트 오류");
        Directory.CreateDirectory(LogsDir);
        File.WriteAllText(Path.Combine(LogsDir, "download_20250102.log"), "x");

        var texts = new List<string>();
        Dialogs.Answer(() => Click("btnDeleteLog"), Dialogs.Reply(DialogResult.Yes, texts), Dialogs.Reply(DialogResult.OK, texts));

        Assert.StartsWith("로그 파일을 모두 삭제하시겠습니까?", texts[0]);
        Assert.False(File.Exists(ErrorLogger.GetLogPath()));
        Assert.False(Directory.Exists(LogsDir));
    }

    [Fact]
    public void Result_panel_lists_failures_detail_view_shows_each_row_and_clear_hides_it()
    {
        _bot.OnProcess = () =>
        {
            _bot.Session.Results.Add(new RowResult { RowIndex = 1, Name = "홍길동", Ok신고서 = true, Ok접수증 = true, Ok납부서 = true });
            _bot.Session.Results.Add(new RowResult { RowIndex = 2, Name = "김철수", Ok신고서 = true, Ok납부서 = true, FailDetail = "✗ 접수증" });
        };
        Click("btnDownloadDocs");
        var panel = Get<Panel>("pnlFailSummary");
        Assert.True(Dialogs.PumpUntil(() => panel.Visible));

        Assert.Equal("총 2건 중  완료 1건  /  실패 1건", Get<Label>("lblFailTitle").Text);
        Assert.Equal("[실패]  김철수  ->  미완료: 접수증", Get<ListBox>("lstFailed").Items.Cast<string>().Single());
        Assert.Single(Directory.GetFiles(LogsDir, "report_*.txt"));
        var setState = typeof(Form1).GetMethod("SetThreadExecutionState", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(0x80000000u, setState.Invoke(null, new object[] { 0x80000000u }));   // the UI thread's 절전 방지 is released

        string[] rows = null!;
        Dialogs.Answer(() => Click("btnShowDetail"), f =>
        {
            rows = f.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
                .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
            f.Close();
        });
        Assert.Equal(new[] { "001|홍길동|✔|✔|✔|완료", "002|김철수|✔|✗|✔|실패  (접수증)" }, rows);

        Click("btnClearResult");
        Assert.False(panel.Visible);
    }

    [Fact]
    public void Error_link_appears_after_a_failed_row_and_opens_the_last_lines()
    {
        ErrorLogger.Log("납부서 저장 실패", 1, 2, "홍길동");
        var link = Get<LinkLabel>("lnkErrorLog");
        Assert.False(link.Visible);

        _bot.Invoke_Error!();
        Assert.True(link.Visible);

        string content = null!;
        Dialogs.Answer(() => ClickLink(link),
            f => { content = f.Controls.OfType<TextBox>().Single().Text; f.Close(); });
        Assert.Contains("고객:홍길동 | 납부서 저장 실패", content);
    }

    [Fact]
    public void Go_to_page_checks_the_browser_and_the_dates_before_moving()
    {
        var texts = new List<string>();
        void Try(string from, string to, bool answered = true)
        {
            Get<TextBox>("txtDateFrom").Text = from;
            Get<TextBox>("txtDateTo").Text = to;
            if (answered) Dialogs.Answer(() => Click("btnGoToPage"), Dialogs.Reply(DialogResult.OK, texts));
            else Click("btnGoToPage");
        }

        _bot.IsBrowserOpen = false;
        Try("20250101", "20250131");
        _bot.IsBrowserOpen = true;
        Try("2025-01-01", "20250131");
        Try("20250201", "20250131");
        Try("20250101", DateTime.Today.AddDays(2).ToString("yyyyMMdd"));
        Try("20250101", DateTime.Today.AddDays(1).ToString("yyyyMMdd"), answered: false);

        Assert.StartsWith("먼저 [브라우저 열기]", texts[0]);
        Assert.StartsWith("날짜는 YYYYMMDD 형식", texts[1]);
        Assert.Equal("시작일이 종료일보다 클 수 없습니다.", texts[2]);
        Assert.Equal("종료일이 오늘 이후일 수 없습니다.", texts[3]);
        Assert.Equal(new[] { $"GoTo 20250101~{DateTime.Today.AddDays(1):yyyyMMdd}" }, _bot.Calls);
    }

    [Fact]
    public void Exit_asks_while_a_download_runs()
    {
        _bot.Release.Reset();
        Click("btnDownloadDocs");
        Assert.True(Dialogs.PumpUntil(() => _bot.Calls.Contains("Process")));

        var texts = new List<string>();
        Dialogs.Answer(() => Click("btnExit"), Dialogs.Reply(DialogResult.No, texts));
        Assert.Equal("작업 진행 중입니다. 종료하시겠습니까?", texts.Single());
        Assert.True(_form.Visible);

        _bot.Release.Set();
        Assert.True(Dialogs.PumpUntil(() => Get<Button>("btnDownloadDocs").Enabled));

        _bot.Release.Reset();
        Click("btnDownloadDocs");
        Assert.True(Dialogs.PumpUntil(() => _bot.Calls.Count(c => c == "Process") == 2));
        var closing = System.Diagnostics.Stopwatch.StartNew();
        Dialogs.Answer(() => Click("btnExit"), Dialogs.Reply(DialogResult.Yes));   // asked once, closed as soon as the run has stopped
        Assert.InRange(closing.ElapsedMilliseconds, 0, 1500);
        Assert.True(_form.IsDisposed);
        Dialogs.PumpUntil(() => false, 300);   // takes the quit message that Application.Exit posts
    }

    [Fact]
    public void Session_expiry_keeps_the_checkpoint_for_resume_only_in_a_licensed_run()
    {
        bool KeepsCheckpoint(Form1 form, FakeBot bot, bool expire)
        {
            bot.OnProcess = () =>
            {
                bot.Checkpoint = true;                        // the bot saves resume.json after each row
                bot.Session.CompletedReceiptNos.Add("117-2025-1-000001");
                bot.Session.DateFrom = Dialogs.Find<TextBox>(form, "txtDateFrom").Text;
                bot.Session.DateTo = Dialogs.Find<TextBox>(form, "txtDateTo").Text;
                if (expire) bot.Invoke_SessionExpired!("세션 만료 — 홈택스 세션이 만료됐습니다.");
            };
            var download = Dialogs.Find<Button>(form, "btnDownloadDocs");
            if (expire) Dialogs.Answer(download.PerformClick, Dialogs.Reply(DialogResult.OK));
            else download.PerformClick();
            Assert.True(Dialogs.PumpUntil(() => download.Enabled));
            return bot.Checkpoint;
        }

        var licensedBot = new FakeBot();
        using var licensed = new Form1("", 0, licensedBot);
        licensed.Show();
        Assert.True(KeepsCheckpoint(licensed, licensedBot, expire: true));
        var texts = new List<string>();
        Dialogs.Answer(() => Dialogs.Find<Button>(licensed, "btnResume").PerformClick(), Dialogs.Reply(DialogResult.No, texts));
        Assert.StartsWith("이전 세션 기록을 불러왔습니다.", texts.Single());

        Assert.False(KeepsCheckpoint(licensed, licensedBot, expire: false));
        Assert.False(KeepsCheckpoint(_form, _bot, expire: true));
        licensed.Close();
    }

    [Fact]
    public void Resume_with_another_period_restores_it_and_queries_it_again_before_the_download()
    {
        _bot.Checkpoint = true;
        _bot.Session.DateFrom = "20250501";
        _bot.Session.DateTo = "20250531";
        _bot.Session.CompletedReceiptNos.Add("123-2025-5-500000000101");
        Get<TextBox>("txtDateFrom").Text = "20250601";
        Get<TextBox>("txtDateTo").Text = "20250630";

        Dialogs.Answer(() => Click("btnResume"), Dialogs.Reply(DialogResult.Yes), Dialogs.Reply(DialogResult.Yes));
        Assert.True(Dialogs.PumpUntil(() => Get<Button>("btnDownloadDocs").Enabled && _bot.Calls.Contains("Process")));

        Assert.Equal(("20250501", "20250531"), (Get<TextBox>("txtDateFrom").Text, Get<TextBox>("txtDateTo").Text));
        Assert.Equal(new[] { "GoTo 20250501~20250531", "Process" }, _bot.Calls);
    }

    [Fact]
    public void Contact_copies_the_address_to_the_clipboard()
    {
        var link = Get<LinkLabel>("lnkContact");
        Dialogs.Answer(() => ClickLink(link),
            Dialogs.Reply(DialogResult.OK));
        Assert.Equal("contact@support.example", Clipboard.GetText());
    }

    [Fact]
    public void Keygen_shortcut_makes_a_licence_for_the_given_mac_and_refuses_empty_fields()
    {
        var texts = new List<string>();
        string licence = null!;
        Form keygen = null!;
        TextBox Box(int i) => keygen.Controls.OfType<TextBox>().ElementAt(i); // MAC, 이름, 만료일, 결과
        void Generate() => keygen.Controls.OfType<Button>().Single(b => b.Text == "라이선스 생성").PerformClick();
        Dialogs.Answer(() => typeof(Form1).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(_form, new object[] { new Message(), Keys.Control | Keys.Shift | Keys.K }),
            f =>
            {
                keygen = f;
                Box(1).Text = "홍길동 세무사무소";
                f.BeginInvoke(new Action(Generate));                 // MAC 없음 → 거부 (메시지 상자)
            },
            f =>
            {
                texts.Add(Dialogs.TextOf(f) + Box(3).Text);
                f.DialogResult = DialogResult.OK;
                keygen.BeginInvoke(new Action(() =>
                {
                    Box(0).Text = "aa:bb:cc:dd:ee:ff";
                    Box(2).Text = "20991231";
                    Generate();
                    licence = Box(3).Text;
                    keygen.Close();
                }));
            });
        Dialogs.PumpUntil(() => licence != null);

        Assert.Equal("MAC 주소와 구매자 이름을 입력하세요.", texts.Single());
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.dat");
        File.WriteAllText(path, licence);
        try
        {
            var v = LicenseManager.Verify();
            Assert.False(v.Valid);                                // another PC's MAC
            Assert.False(v.MacMatch);
            Assert.Equal("홍길동 세무사무소", v.UserName);
        }
        finally { File.Delete(path); }
    }
}

/// <summary>Test double of the bot: records calls, holds ProcessYangsodoTax until released.</summary>
internal sealed class FakeBot : IHometaxBotService
{
    public List<string> Calls { get; } = new();
    public ManualResetEventSlim Release { get; } = new(true);
    public Action? OnProcess { get; set; }
    public bool Checkpoint { get; set; }

    public AppSettings Settings { get; set; } = new();
    public string TaxAgentName { get; set; } = "";
    public int TrialLimit { get; set; }
    public bool IsBrowserOpen { get; set; } = true;
    public bool IsPaused => false;
    public DownloadSession Session { get; } = new();
    public Action<string>? Invoke_UI { get; set; }
    public Action<string>? Invoke_Status { get; set; }
    public Action? Invoke_Error { get; set; }
    public Action? Invoke_TrialLimitReached { get; set; }
    public Action<string>? Invoke_SessionExpired { get; set; }

    public void StartBrowser() { }
    public void GoToYangsodoPage(Action<string>? log = null, string? dateFrom = null, string? dateTo = null) => Calls.Add($"GoTo {dateFrom}~{dateTo}");
    public void ProcessYangsodoTax(Action<string>? log = null, Action<int, int>? onProgress = null)
    {
        Calls.Add("Process");
        OnProcess?.Invoke();
        Release.Wait();
    }
    public void RequestStop() => Release.Set();
    public void Pause() { }
    public void Resume() { }
    public void WriteSummary() { }
    public bool HasResume() => Checkpoint;
    public DownloadSession LoadResume() => Session;
    public void ApplyResume(DownloadSession saved) { }
    public void ClearResume() => Checkpoint = false;
    public void Dispose() { }
}
