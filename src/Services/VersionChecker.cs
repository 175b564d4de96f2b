/*
 * Checks the running build against a remote JSON policy. CheckAsync downloads the policy and
 * writes it to an encrypted cache on disk; if the download fails, it falls back to that cache.
 * Evaluate applies the rules in a fixed order (blacklisted MAC address, authorized-version list,
 * forced update) and returns the first match. The cache stores a UTC timestamp next to the raw
 * JSON, so offline runs can tell how stale it is. ManualCheckAsync and HasNewerVersion only
 * compare the latest version string with the running one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TaxAutoDown;

public enum VersionStatus { Ok, Unauthorized, Blacklisted, ForceUpdate, NetworkUnavailable }

public static class VersionChecker
{
    // 환경 변수 TAXAUTODOWN_VERSION_URL 이 있으면 그 주소 사용
    private static string VersionJsonUrl => Environment.GetEnvironmentVariable("TAXAUTODOWN_VERSION_URL") ??
        "https://updates.example/version.json";

    private static readonly string CachePath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "version_cache.dat");

    /// <summary>
    /// When offline, a cache up to 7 whole days old is used silently. From 8 to 10 days, an Ok
    /// result gets a staleness notice. Beyond 10 days, the cache is rejected.
    /// </summary>
    private const int CacheValidDays = 7;
    private const int CacheGraceDays = 10;

    public static async Task<VersionCheckResult> CheckAsync()
    {
        var mac = LicenseManager.GetMacAddress();

        VersionJson? remote = null;
        try
        {
            using var http    = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var       json    = await http.GetStringAsync(VersionJsonUrl);
            // Invalid JSON throws into the catch below, so the cache is overwritten only by JSON
            // that deserializes to a non-null object.
            remote = JsonSerializer.Deserialize<VersionJson>(json);
            if (remote != null)
                SaveCache(json);
        }
        catch { /* 네트워크 불가 → 캐시로 폴백 */ }

        // A timeout, an HTTP error, malformed JSON or a JSON null literal all reach this point
        // with remote still null.
        if (remote == null)
            return HandleOffline(mac);

        return Evaluate(remote, mac);
    }

    private static VersionCheckResult HandleOffline(string mac)
    {
        var (cached, cachedAt) = LoadCache();
        if (cached == null)
            return new(VersionStatus.NetworkUnavailable);

        var v = JsonSerializer.Deserialize<VersionJson>(cached);
        if (v == null)
            return new(VersionStatus.NetworkUnavailable);

        // The day count is truncated. For example, a cache written 9.6 days ago gives 9: that is
        // within the grace period but past the valid period, so an Ok result gets the notice.
        var daysSince = (int)(DateTime.UtcNow - cachedAt).TotalDays;

        if (daysSince > CacheGraceDays)
            return new(VersionStatus.NetworkUnavailable,
                $"인터넷 연결을 확인해주세요.\n(마지막 확인: {daysSince}일 전)");

        var result = Evaluate(v, mac);
        // Only Ok results get the notice; blocking statuses keep their own message.
        if (daysSince > CacheValidDays && result.Status == VersionStatus.Ok)
            return result with
            {
                Message = $"인터넷에 연결되지 않아 캐시된 버전 정보를 사용합니다.\n(마지막 확인: {daysSince}일 전)\n\n" + result.Message
            };

        return result;
    }

    private static VersionCheckResult Evaluate(VersionJson v, string mac)
    {
        // Entries are trimmed and compared without regard to case. This runs first, so a
        // blacklisted machine is refused even on an authorized version.
        if (v.Blacklist != null)
            foreach (var entry in v.Blacklist)
                if (string.Equals(entry.Trim(), mac, StringComparison.OrdinalIgnoreCase))
                    return new(VersionStatus.Blacklisted,
                        "이 PC의 라이선스가 비활성화됐습니다.\n문의: support.example");

        // A missing or empty authorized list allows every version.
        if (v.Authorized is { Length: > 0 })
        {
            var isAuthorized = Array.Exists(v.Authorized, a =>
                string.Equals(a, AppVersion.Version, StringComparison.OrdinalIgnoreCase));
            if (!isAuthorized)
                return new(VersionStatus.Unauthorized,
                    $"이 버전(v{AppVersion.Version})은 사용이 중지됐습니다.\n최신 버전을 구매처에서 다운로드해주세요.",
                    v.Latest);
        }

        if (v.ForceUpdate)
        {
            // A missing latest value becomes an empty string, so the comparison and the message
            // never see null.
            var latest = v.Latest ?? "";
            var isLatest = string.Equals(latest, AppVersion.Version, StringComparison.OrdinalIgnoreCase);
            if (!isLatest)
                return new(VersionStatus.ForceUpdate,
                    $"필수 업데이트가 있습니다.\n현재: v{AppVersion.Version}  →  최신: v{latest}\n\n"
                    + "업데이트 없이는 사용할 수 없습니다.\n구매처에서 최신 버전을 다운로드해주세요.",
                    latest);
        }

        // A blank message is turned into null.
        var msg = !string.IsNullOrWhiteSpace(v.Message) ? v.Message : null;
        return new(VersionStatus.Ok, msg, v.Latest);
    }

    /// <summary>버전 문자열이 현재 실행 중인 버전과 다르면 true</summary>
    public static bool HasNewerVersion(string? latestVersion)
        => !string.IsNullOrEmpty(latestVersion)
           && !string.Equals(latestVersion, AppVersion.Version, StringComparison.OrdinalIgnoreCase);

    /// <summary>강제 버전 확인 — 결과 텍스트 반환</summary>
    public static async Task<string> ManualCheckAsync()
    {
        // Unlike CheckAsync, this never falls back to the cache, but a successful fetch still
        // refreshes it.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json       = await http.GetStringAsync(VersionJsonUrl);
            var v          = JsonSerializer.Deserialize<VersionJson>(json);
            if (v == null) return "버전 정보를 읽을 수 없습니다.";
            SaveCache(json);

            if (string.Equals(v.Latest, AppVersion.Version, StringComparison.OrdinalIgnoreCase))
                return $"현재 최신 버전입니다. (v{AppVersion.Version})";

            return $"새 버전 v{v.Latest}가 있습니다.\n현재: v{AppVersion.Version}";
        }
        catch
        {
            return "버전 확인 실패 — 인터넷 연결을 확인하세요.";
        }
    }

    // ── Cache (AES-256-CBC 암호화) ────────────────────────────────
    private static void SaveCache(string json)
    {
        try
        {
            // The plain text is a round-trip timestamp, a '|' and then the JSON. LoadCache splits
            // at the first '|', which works because the timestamp contains none.
            var plain = $"{DateTime.UtcNow:O}|{json}";
            var data  = Encoding.UTF8.GetBytes(plain);
            var key   = GetCacheKey();
            using var aes = Aes.Create();
            aes.Key = key;
            // A new random IV is made for each save and written as the file's first 16 bytes, so
            // LoadCache can read it back.
            aes.GenerateIV();
            using var ms = new MemoryStream();
            ms.Write(aes.IV, 0, aes.IV.Length);
            using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                cs.Write(data, 0, data.Length);
                // The final padded block has to be flushed before ms.ToArray(), or the file would
                // be truncated.
                cs.FlushFinalBlock();
                File.WriteAllBytes(CachePath, ms.ToArray());
            }
        }
        catch { /* ignore */ }
    }

    private static (string? json, DateTime cachedAt) LoadCache()
    {
        try
        {
            var all  = File.ReadAllBytes(CachePath);
            var key  = GetCacheKey();
            using var aes = Aes.Create();
            aes.Key = key;
            var iv = new byte[16];
            Array.Copy(all, 0, iv, 0, 16);
            aes.IV  = iv;
            // The ciphertext is everything after the 16-byte IV.
            using var ms = new MemoryStream(all, 16, all.Length - 16);
            using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var sr = new StreamReader(cs, Encoding.UTF8);
            var content  = sr.ReadToEnd();
            var sep      = content.IndexOf('|');
            if (sep < 0) return (null, DateTime.MinValue);
            // RoundtripKind keeps the UTC kind, so HandleOffline's subtraction from
            // DateTime.UtcNow is consistent.
            var at   = DateTime.Parse(content[..sep], null,
                System.Globalization.DateTimeStyles.RoundtripKind);
            return (content[(sep + 1)..], at);
        }
        catch { return (null, DateTime.MinValue); }
    }

    private static byte[] GetCacheKey()
    {
        // SHA-256 yields the 32 bytes an AES-256 key needs. Because the key depends on the MAC
        // address, a cache from another machine fails to decrypt and counts as absent.
        var raw = LicenseManager.GetMacAddress() + "TaxAutoDown_VersionCache";
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
    }

    // ── JSON DTO ──────────────────────────────────────────────────
    private sealed class VersionJson
    {
        /// <summary>
        /// Fields missing from the JSON stay null, or false for force_update.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("latest")]       public string? Latest      { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("authorized")]   public string[]? Authorized { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("force_update")] public bool   ForceUpdate { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")]      public string? Message     { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("blacklist")]    public string[]? Blacklist { get; set; }
    }
}
