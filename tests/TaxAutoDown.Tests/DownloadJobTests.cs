using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TaxAutoDown.Tests;

/// <summary>One Hometax stand-in and one browser for all download jobs; waits lowered by taxautodown_settings.json.</summary>
public sealed class HometaxBrowser : IDisposable
{
    private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taxautodown_settings.json");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "taxautodown-jobs-" + Guid.NewGuid().ToString("N"));
    private readonly StandIn _site = new("hometax/server.py");
    private Job? _trialRun;

    public HometaxBot Bot { get; }

    public HometaxBrowser()
    {
        Directory.CreateDirectory(_root);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new
        {
            DownloadFolder = _root,
            DelayPageLoad = 100, DelayPopupOpen = 100, DelayPopupRender = 100, DelayPrintPopup = 100,
            DelaySavePopup = 100, DelayDownload = 100, DelayTabSwitch = 100, DelayShort = 100,
        }));
        Environment.SetEnvironmentVariable("HOMETAX_STANDIN_PORT", _site.Port.ToString());
        Bot = new HometaxBot(AppSettings.Load());
        Bot.StartBrowser();
    }

    /// <summary>A new job: a fresh download folder, the trial's row limit, the callbacks recorded, no session expiry.</summary>
    public Job NewJob()
    {
        var folder = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Standin("expire?off");
        return new Job(Bot, folder);
    }

    /// <summary>[이동] then [일괄 다운로드] as the trial runs them, done once for the tests that look at it (rows take ~20 s each).</summary>
    public Job TrialRun()
    {
        if (_trialRun != null) return _trialRun;
        var job = NewJob();
        job.Go();
        job.Finish(job.Start());
        return _trialRun = job;
    }

    public JsonElement Standin(string pathAndQuery)
    {
        var req = (HttpWebRequest)WebRequest.Create($"https://127.0.0.1:{_site.Port}/__standin/{pathAndQuery}");
        req.ServerCertificateValidationCallback = delegate { return true; };
        using var resp = req.GetResponse();
        using var reader = new StreamReader(resp.GetResponseStream()!, Encoding.UTF8);
        return JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone();
    }

    public void Dispose()
    {
        Bot.Dispose();
        _site.Dispose();
        File.Delete(SettingsPath);
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

/// <summary>One run of the bot as Form1 drives it, with what its callbacks and log received.</summary>
public sealed class Job
{
    public const string From = "20250501", To = "20250531";
    private readonly List<string> _log = new();
    private readonly List<string> _ui = new();

    public HometaxBot Bot { get; }
    public string Folder { get; }
    public string LogsDir => Path.Combine(Folder, "logs");
    public int TrialCalls { get; private set; }
    public string? Expired { get; private set; }
    public DownloadSession Session { get; private set; } = new();

    public Job(HometaxBot bot, string folder)
    {
        Bot = bot;
        Folder = folder;
        bot.Settings.DownloadFolder = folder;
        bot.TrialLimit = 5;
        bot.Invoke_UI = _ui.Add;
        bot.Invoke_TrialLimitReached = () => TrialCalls++;
        bot.Invoke_SessionExpired = msg => Expired = msg;
    }

    public void Log(string msg) { lock (_log) _log.Add(msg); }
    public bool Logged(string text) { lock (_log) return _log.Any(l => l.Contains(text)); }

    /// <summary>[이동] with the job's 신고일자 range.</summary>
    public void Go(string from = From, string to = To) => Bot.GoToYangsodoPage(Log, from, to);

    /// <summary>Starts ProcessYangsodoTax on a worker, as [일괄 다운로드] and [이어하기] do.</summary>
    public Task Start(Action<string>? onLog = null, Action<int>? onProgress = null) =>
        Task.Run(() => Bot.ProcessYangsodoTax(m => { Log(m); onLog?.Invoke(m); }, (c, _) => onProgress?.Invoke(c)));

    /// <summary>Waits for the run to end (5 minutes at most); UIChangeDetector must have had nothing to report.</summary>
    public void Finish(Task run)
    {
        Assert.True(run.Wait(TimeSpan.FromMinutes(5)), "ProcessYangsodoTax did not end");
        Session = Bot.Session;
        Assert.Empty(_ui);
    }

    /// <summary>The customer's four documents in their folder, each a PDF made from that row.</summary>
    public void AssertCustomerFiles(string folder, string name, string rcat, int napbu = 1)
    {
        void Pdf(string file, string marker)
        {
            var text = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Folder, folder, file + ".pdf")));
            Assert.StartsWith("%PDF-", text);
            Assert.Contains(marker + " ", text);
            Assert.Contains("rcatNo=" + rcat, text);
        }
        Pdf($"{name}님 양도소득세 신고서", "doc=singo frml=0");
        Pdf($"{name}님 양도소득세 계산명세서", "doc=singo frml=1");
        Pdf($"{name}님 접수증", "doc=receipt");
        if (napbu == 1) Pdf($"{name}님 양도소득세 납부서", "doc=napbu frml=0 seq=0");
        else for (var i = 1; i <= napbu; i++) Pdf($"{name}님 양도소득세 납부서{i}", $"doc=napbu frml=0 seq={i - 1}");
        Assert.Equal(3 + napbu, Directory.GetFiles(Path.Combine(Folder, folder)).Length);
    }

    public IEnumerable<string?> CustomerFolders() =>
        Directory.GetDirectories(Folder).Select(Path.GetFileName).Where(d => d != "logs").OrderBy(d => d, StringComparer.Ordinal);
}

/// <summary>이동, 일괄 다운로드, 일시정지/재개, 정지, 이어하기, 체험판 한도 and 세션 만료 against the Hometax stand-in.</summary>
public class DownloadJobTests : IClassFixture<HometaxBrowser>
{
    // customers.json in the 신고일자 range: 3 rows a page; the 4th is the 1st customer again; the 2nd has two 납부서
    private static readonly string[] Rcat = Enumerable.Range(101, 7).Select(n => $"123-2025-5-500000000{n}").ToArray();
    private static readonly string[] Names = { "홍길동", "김영희", "이철수", "홍길동", "박민수", "최지우", "정하늘" };

    private readonly HometaxBrowser _site;

    public DownloadJobTests(HometaxBrowser site) => _site = site;

    [Fact]
    public void Go_sets_the_tax_type_and_dates_and_the_rows_appear()
    {
        var job = _site.NewJob();
        job.Go();

        var state = _site.Standin("state");
        var query = state.GetProperty("query");
        Assert.Equal("양도소득세", query.GetProperty("txitm").GetString());
        Assert.Equal("2025-05-01", query.GetProperty("from").GetString());
        Assert.Equal("2025-05-31", query.GetProperty("to").GetString());
        Assert.Equal(Rcat.Take(3), state.GetProperty("shown").EnumerateArray().Select(e => e.GetString()));
        Assert.True(job.Logged("조회 버튼 클릭 결과: clicked"));
    }

    [Fact]
    public void Download_saves_four_pdfs_per_customer_across_pages_with_summaries_report_and_checkpoint()
    {
        var job = _site.TrialRun();

        var results = job.Session.Results;
        Assert.Equal(Names.Take(5), results.Select(r => r.Name));
        Assert.Equal(Rcat.Take(5), results.Select(r => r.ReceiptNo));
        Assert.Equal(new[] { 1, 1, 1, 2, 2 }, results.Select(r => r.PageNumber));
        Assert.All(results, r => Assert.True(r.AllOk, r.Name + ": " + r.FailDetail));

        Assert.Equal(new[] { "김영희", "박민수", "이철수", "홍길동_1", "홍길동_2" }, job.CustomerFolders());
        job.AssertCustomerFiles("홍길동_1", "홍길동", Rcat[0]);
        job.AssertCustomerFiles("김영희", "김영희", Rcat[1], napbu: 2);
        job.AssertCustomerFiles("이철수", "이철수", Rcat[2]);
        job.AssertCustomerFiles("홍길동_2", "홍길동", Rcat[3]);
        job.AssertCustomerFiles("박민수", "박민수", Rcat[4]);

        var live = File.ReadAllText(DownloadSession.DownloadLogPath(job.LogsDir));
        for (var i = 0; i < 5; i++) Assert.Contains($"[{i + 1:D3}] {Names[i],-10} [완료]", live);
        var checkpoint = DownloadSession.LoadCheckpoint(job.LogsDir)!;
        Assert.Equal(Rcat.Take(5), checkpoint.CompletedReceiptNos.OrderBy(r => r, StringComparer.Ordinal));
        Assert.Equal((Job.From, Job.To), (checkpoint.DateFrom, checkpoint.DateTo));

        var report = File.ReadAllText(job.Session.WriteReport(job.LogsDir)!);
        Assert.Contains("총 처리건 : 5건", report);
        Assert.Contains("완    료 : 5건", report);
        Assert.Contains("실    패 : 0건", report);
    }

    [Fact]
    public void Trial_stops_after_five_rows_with_the_trial_message()
    {
        var job = _site.TrialRun();

        Assert.Equal(1, job.TrialCalls);
        Assert.Equal(5, job.Session.Results.Count);
        Assert.True(job.Logged("[체험판] 5건 제한 도달"));
        Assert.True(job.Logged("총 5 건 중 중지됨"));
        Assert.DoesNotContain("최지우", job.CustomerFolders());
        Assert.Null(job.Expired);
    }

    [Fact]
    public void Pause_holds_before_the_next_row_and_resume_goes_on()
    {
        var job = _site.NewJob();
        job.Go();
        var run = job.Start(onLog: m => { if (m.StartsWith("총 7건 확인")) job.Bot.Pause(); },
                            onProgress: c => { if (c == 1) job.Bot.RequestStop(); });

        Assert.True(SpinWait.SpinUntil(() => job.Logged("일시정지 중"), 10000));
        Thread.Sleep(2000);
        Assert.True(job.Bot.IsPaused);
        Assert.Empty(job.Bot.Session.Results);
        job.Bot.Resume();
        job.Finish(run);

        Assert.True(job.Logged("** 재개합니다. **"));
        Assert.True(job.Session.Results.Single().AllOk);
    }

    [Fact]
    public void Stop_ends_after_the_current_row()
    {
        var job = _site.NewJob();
        job.Go();
        job.Finish(job.Start(onProgress: c => { if (c == 1) job.Bot.RequestStop(); }));

        var row = job.Session.Results.Single();
        Assert.True(row.AllOk, row.FailDetail);
        job.AssertCustomerFiles("홍길동", "홍길동", Rcat[0]);
        Assert.True(job.Logged("사용자 요청으로 작업을 중지"));
    }

    [Fact]
    public void Resume_from_a_saved_checkpoint_skips_the_completed_receipt_numbers()
    {
        var job = _site.NewJob();
        var done = Rcat.Where((_, i) => i != 3 && i != 6).ToArray();   // left: the 2nd visit of 홍길동 and the last row
        new DownloadSession { DateFrom = Job.From, DateTo = Job.To, CompletedReceiptNos = new(done) }.SaveCheckpoint(job.LogsDir);
        Assert.True(job.Bot.HasResume());
        var saved = job.Bot.LoadResume()!;
        job.Go(saved.DateFrom, saved.DateTo);
        job.Bot.ApplyResume(saved);
        job.Finish(job.Start());

        foreach (var rcat in done) Assert.True(job.Logged($"접수번호 {rcat} 이미 완료됨"), rcat);
        Assert.Equal(new[] { (Rcat[3], 2), (Rcat[6], 3) }, job.Session.Results.Select(r => (r.ReceiptNo, r.PageNumber)));
        Assert.All(job.Session.Results, r => Assert.True(r.AllOk, r.FailDetail));
        Assert.Equal(new[] { "정하늘", "홍길동_2" }, job.CustomerFolders());   // the skipped 1st visit still counts
        job.AssertCustomerFiles("홍길동_2", "홍길동", Rcat[3]);
        job.AssertCustomerFiles("정하늘", "정하늘", Rcat[6]);
        Assert.Equal(Rcat, DownloadSession.LoadCheckpoint(job.LogsDir)!.CompletedReceiptNos.OrderBy(r => r, StringComparer.Ordinal));
        Assert.True(job.Logged("마지막 페이지"));
    }

    [Fact]
    public void Rename_keeps_a_renamed_pdf_when_the_folder_is_the_system_downloads_written_with_a_trailing_separator()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(downloads);
        using var bot = new HometaxBot(new AppSettings { DownloadFolder = downloads + Path.DirectorySeparatorChar });
        var rename = typeof(HometaxBot).GetMethod("RenameLatestFile", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var name = "테스트" + Guid.NewGuid().ToString("N");
        var renamed = Path.Combine(downloads, name + "님 양도소득세 신고서.pdf");
        try
        {
            File.WriteAllText(Path.Combine(downloads, name + ".pdf"), "%PDF-");
            rename.Invoke(bot, new object?[] { name + "님 양도소득세 신고서", null });
            Assert.True(File.Exists(renamed));
            rename.Invoke(bot, new object?[] { name + "님 양도소득세 계산명세서", null });   // its download never came
            Assert.True(File.Exists(renamed));
        }
        finally { File.Delete(renamed); }
    }

    [Fact]
    public void Session_expiry_stops_the_run_with_the_expiry_message()
    {
        var job = _site.NewJob();
        job.Go();
        _site.Standin("expire?afterRows=1");
        job.Finish(job.Start());

        Assert.Contains("세션 만료", job.Expired);
        Assert.Equal(Rcat[0], job.Session.Results.Single().ReceiptNo);
        Assert.Equal(0, job.TrialCalls);
    }
}
