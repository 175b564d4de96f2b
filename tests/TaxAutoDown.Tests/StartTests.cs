using System.Text.Json;

namespace TaxAutoDown.Tests;

/// <summary>Start: the version check against the version stand-in, the licence, and the entry's choice of window.</summary>
public class StartTests : IDisposable
{
    private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Cache   = Path.Combine(BaseDir, "version_cache.dat");
    private static readonly string Licence = Path.Combine(BaseDir, "license.dat");
    private readonly string _json = Path.GetTempFileName();
    private StandIn _server;

    /// <summary>
    /// The JSON is written before the server starts with its path, and the URL variable is set, so
    /// every check in a test reaches this file.
    /// </summary>
    public StartTests()
    {
        Serve();
        _server = new StandIn("version/server.py", "--file", _json);
        Point(_server.Port);
        // Each test starts with no cached check and no licence, so the trial path and the offline
        // case depend on what the test itself creates.
        File.Delete(Cache);
        File.Delete(Licence);
        new AppSettings { DownloadFolder = Path.GetTempPath() }.Save();
    }

    public void Dispose()
    {
        _server.Dispose();
        // Cleared so that later tests do not point at a closed port.
        Environment.SetEnvironmentVariable("TAXAUTODOWN_VERSION_URL", null);
        foreach (var f in new[] { _json, Cache, Licence, Path.Combine(BaseDir, "taxautodown_settings.json") })
            File.Delete(f);
    }

    private static void Point(int port) =>
        Environment.SetEnvironmentVariable("TAXAUTODOWN_VERSION_URL", $"http://127.0.0.1:{port}/version.json");

    /// <summary>
    /// The defaults give an Ok answer: the latest version is this one, this one is authorized, and
    /// nothing is blacklisted.
    /// </summary>
    private void Serve(string[]? authorized = null, bool forceUpdate = false, string latest = null!, string message = "", string[]? blacklist = null) =>
        File.WriteAllText(_json, JsonSerializer.Serialize(new
        {
            latest = latest ?? AppVersion.Version,
            authorized = authorized ?? new[] { AppVersion.Version },
            force_update = forceUpdate,
            message,
            blacklist = blacklist ?? new string[0],
        }));

    private static VersionCheckResult Check() => VersionChecker.CheckAsync().GetAwaiter().GetResult();

    [Fact]
    public void Start_opens_the_trial_window_and_refuses_a_blacklisted_pc()
    {
        var shown = new List<string>();
        using (var form = Program.CreateMainForm((m, _) => shown.Add(m)))
            Assert.EndsWith("  [체험판 · 최대 5건]", form!.Text);
        Assert.Empty(shown);

        // The entry has a leading space and is lower-cased. Start must still refuse, so blacklist
        // matching trims the entry and ignores case.
        Serve(blacklist: new[] { " " + LicenseManager.GetMacAddress().ToLowerInvariant() });
        Assert.Null(Program.CreateMainForm((m, _) => shown.Add(m)));
        Assert.StartsWith("이 PC의 라이선스가 비활성화됐습니다.", shown.Single());
    }

    [Fact]
    public void Start_tells_why_a_refused_licence_falls_back_to_the_trial()
    {
        var shown = new List<string>();
        File.WriteAllText(Licence, LicenseManager.GenerateLicense(LicenseManager.GetMacAddress(), "홍길동", DateTime.Today.AddDays(-1)));
        using (var form = Program.CreateMainForm((m, _) => shown.Add(m)))
            Assert.EndsWith("[체험판 · 최대 5건]", form!.Text);
        Assert.StartsWith($"라이선스가 만료되었습니다. (만료일: {DateTime.Today.AddDays(-1):yyyy-MM-dd})", shown.Single());
    }

    [Fact]
    public void Version_check_refuses_an_unauthorized_version_and_a_forced_update_and_passes_a_notice()
    {
        Serve(authorized: new[] { "0.9.0" }, latest: "2.0.0");
        var r = Check();
        Assert.Equal(VersionStatus.Unauthorized, r.Status);
        Assert.Equal("2.0.0", r.Latest);

        // With force_update set, the result is ForceUpdate even though no version is authorized.
        Serve(authorized: new string[0], forceUpdate: true, latest: "2.0.0");
        Assert.Equal(VersionStatus.ForceUpdate, Check().Status);

        // force_update does not refuse when this version is both the latest and authorized, and
        // the message is still passed on.
        Serve(forceUpdate: true, message: "공지사항");
        Assert.Equal(new VersionCheckResult(VersionStatus.Ok, "공지사항", AppVersion.Version), Check());
    }

    [Fact]
    public void Version_check_offline_uses_a_fresh_cache_and_without_one_refuses()
    {
        Serve(message: "캐시된 공지");
        Assert.Equal(VersionStatus.Ok, Check().Status);
        // The successful check just made wrote the cache, and the next check falls back to it.
        _server.Dispose();

        Assert.Equal(new VersionCheckResult(VersionStatus.Ok, "캐시된 공지", AppVersion.Version), Check());

        File.Delete(Cache);
        Assert.Equal(new VersionCheckResult(VersionStatus.NetworkUnavailable), Check());
        var shown = new List<string>();
        Assert.Null(Program.CreateMainForm((m, _) => shown.Add(m)));
        Assert.StartsWith("인터넷 연결을 확인해주세요.", shown.Single());
    }

    [Fact]
    public void Licence_refuses_a_missing_an_other_pc_and_an_expired_file()
    {
        var mac = LicenseManager.GetMacAddress();
        Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", mac);

        var missing = LicenseManager.Verify();
        Assert.False(missing.Valid);
        Assert.Equal("", missing.UserName);

        File.WriteAllText(Licence, LicenseManager.GenerateLicense("00:11:22:33:44:55", "홍길동"));
        var otherPc = LicenseManager.Verify();
        Assert.False(otherPc.Valid);
        Assert.False(otherPc.MacMatch);

        // The MAC is lower-cased here and must still match.
        File.WriteAllText(Licence, LicenseManager.GenerateLicense(mac.ToLowerInvariant(), "홍길동", DateTime.Today.AddDays(-1)));
        var expired = LicenseManager.Verify();
        Assert.False(expired.Valid);
        Assert.True(expired.MacMatch);
        Assert.Equal(DateTime.Today.AddDays(-1), expired.ExpiryDate);

        File.WriteAllText(Licence, "not a licence");
        Assert.Equal((false, "", DateTime.MinValue, true, mac), LicenseManager.Verify());
    }
}
