using System.IO.Compression;

namespace TaxAutoDown.Tests;

/// <summary>로그 전송: the masked zip of error_log.txt and logs/ reaches the Telegram stand-in.</summary>
public class LogSendTests : IDisposable
{
    private readonly string _logs = Path.Combine(Path.GetTempPath(), "taxautodown-logs-" + Guid.NewGuid().ToString("N"));
    private readonly string _received = Path.Combine(Path.GetTempPath(), "taxautodown-telegram-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TAXAUTODOWN_TELEGRAM_API", null);
        File.Delete(ErrorLogger.GetLogPath());
        foreach (var dir in new[] { _logs, _received })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Send_logs_delivers_a_zip_with_customer_names_masked_and_fails_without_the_server()
    {
        ErrorLogger.Log("납부서 저장 실패", 1, 2, "홍길동");
        Directory.CreateDirectory(Path.Combine(_logs, "sub"));
        File.WriteAllText(Path.Combine(_logs, "sub", "download_20250102.log"), "[완료] 김영희 / 남궁민수 접수증\n");

        using (var telegram = new StandIn("telegram/server.py", "--dir", _received))
        {
            Environment.SetEnvironmentVariable("TAXAUTODOWN_TELEGRAM_API", $"http://127.0.0.1:{telegram.Port}");
            Assert.True(await ErrorLogger.SendLogsToTelegramAsync(_logs, AppVersion.Version, new[] { "김영희", "남궁민수" }));
        }

        using var zip = ZipFile.OpenRead(Directory.GetFiles(_received, "error_logs_*.zip").Single());
        var entries = zip.Entries.ToDictionary(e => e.FullName.Replace('\\', '/'), e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Equal(new[] { "error_log.txt", "logs/sub/download_20250102.log" }, entries.Keys.OrderBy(k => k));
        Assert.Contains("고객:홍*동", entries["error_log.txt"]);
        Assert.Equal("[완료] 김*희 / 남**수 접수증\n", entries["logs/sub/download_20250102.log"]);
        Assert.DoesNotContain(entries.Values, t => t.Contains("홍길동") || t.Contains("김영희") || t.Contains("남궁민수"));

        Assert.False(await ErrorLogger.SendLogsToTelegramAsync(_logs, AppVersion.Version));

        var zips = Directory.GetFiles(Path.GetTempPath(), "error_logs_*.zip");
        using (new FileStream(ErrorLogger.GetLogPath(), FileMode.Open, FileAccess.Read, FileShare.None))   // error_log.txt in use
            Assert.False(await ErrorLogger.SendLogsToTelegramAsync(_logs, AppVersion.Version));
        Assert.Equal(zips, Directory.GetFiles(Path.GetTempPath(), "error_logs_*.zip"));
    }
}
