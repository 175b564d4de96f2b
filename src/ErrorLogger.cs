/*
 * Writes timestamped error entries to a single error_log.txt beside the executable and keeps that
 * file in check by rotating it by size, deleting old files and reading back its tail. Customer
 * names can be masked, both behind the "고객:" tag and as exact matches from a supplied list. For
 * sending, CreateMaskedZip copies the masked log and a logs folder into a temporary zip, and
 * SendLogsToTelegramAsync hands that zip to TelegramSender before deleting it. Nearly every file
 * operation swallows its exceptions, so logging and upkeep never throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TaxAutoDown
{
    public static class ErrorLogger
    {
        private static readonly string ErrorLogPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error_log.txt");

        private static readonly string Separator = new string('-', 80);

        /// <summary>
        /// 에러 로그 기록
        /// </summary>
        public static void Log(string errorType, int page = 0, int row = 0,
                               string customer = "", Exception? ex = null, string selector = "")
        {
            // Builds one entry, e.g. "[2024-01-05 09:30:00] ERROR | 페이지:3 | 행:7 | 고객:name | type",
            // with page and row included only when positive.
            var sb = new StringBuilder();
            sb.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR");

            if (page > 0) sb.Append($" | 페이지:{page}");
            if (row > 0) sb.Append($" | 행:{row}");
            if (!string.IsNullOrEmpty(customer)) sb.Append($" | 고객:{customer}");

            sb.Append($" | {errorType}");

            if (!string.IsNullOrEmpty(selector))
                sb.Append($" | 셀렉터:{selector}");

            if (ex != null)
            {
                sb.AppendLine();
                sb.Append($"  예외: {ex.GetType().Name}: {ex.Message}");

                // 스택트레이스에서 코드 위치 추출 (줄번호 포함)
                if (ex.StackTrace != null)
                {
                    // Stack trace frames are listed innermost first, so the first frame containing
                    // "TaxAutoDown" is the deepest call inside this namespace, usually with its
                    // file and line.
                    var frames = ex.StackTrace.Split('\n');
                    foreach (var frame in frames)
                    {
                        var trimmed = frame.Trim();
                        if (trimmed.Contains("TaxAutoDown"))
                        {
                            sb.AppendLine();
                            sb.Append($"  위치: {trimmed}");
                            break;
                        }
                    }
                }
            }

            // The separator line closes every entry, with or without an exception, so entries stay
            // visually split in the file.
            sb.AppendLine();
            sb.Append(Separator);
            sb.AppendLine();

            try
            {
                // Any write failure, such as a locked file, is ignored and the entry is lost.
                File.AppendAllText(ErrorLogPath, sb.ToString());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 로그 파일 경로 반환
        /// </summary>
        public static string GetLogPath() => ErrorLogPath;

        /// <summary>
        /// 로그 로테이션: 파일이 maxBytes 초과 시 날짜+시간 붙여서 이동
        /// </summary>
        public static void RotateIfNeeded(long maxBytes = 5 * 1024 * 1024)
        {
            try
            {
                var fi = new FileInfo(ErrorLogPath);
                // The file is moved only when strictly larger than the limit: with the default 5 ×
                // 1024 × 1024 = 5,242,880 bytes, a file of exactly that size stays.
                if (!fi.Exists || fi.Length <= maxBytes) return;

                var dir = Path.GetDirectoryName(ErrorLogPath) ?? ".";
                var rotated = Path.Combine(dir,
                    $"error_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                // After the move, the next Log call creates a fresh error_log.txt.
                File.Move(ErrorLogPath, rotated);
            }
            catch {}
        }

        /// <summary>
        /// N일 지난 파일 자동 삭제
        /// </summary>
        public static void CleanOldFiles(string directory, string pattern, int keepDays = 30)
        {
            try
            {
                if (!Directory.Exists(directory)) return;

                // With keepDays 30, any matching file last written more than 30 days before now is
                // deleted.
                var cutoff = DateTime.Now.AddDays(-keepDays);
                foreach (var file in Directory.GetFiles(directory, pattern))
                {
                    // Each file has its own try, so one file that cannot be deleted does not stop
                    // the rest.
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                            File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// 최근 에러 로그 가져오기 (마지막 N줄)
        /// </summary>
        public static string GetRecentLines(int lines = 50)
        {
            try
            {
                // Keeps only the last N lines in memory while streaming the file: each line beyond
                // N pushes the oldest out. A missing file, or a negative count rejected by the
                // Queue constructor, lands in the catch and returns the placeholder.
                var queue = new Queue<string>(lines);
                using var reader = new StreamReader(ErrorLogPath);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    queue.Enqueue(line);
                    if (queue.Count > lines)
                        queue.Dequeue();
                }
                return queue.Count > 0 ? string.Join(Environment.NewLine, queue) : "(에러 로그 없음)";
            }
            catch { return "(에러 로그 없음)"; }
        }

        // ─────────────────────────────────────────────
        // 고객명 마스킹
        // ─────────────────────────────────────────────

        /// <summary>
        /// 이름 마스킹: 2글자는 첫 글자+*, 3글자는 첫 글자+*+마지막 글자,
        /// 4글자 이상은 첫 글자+**+마지막 글자.
        /// </summary>
        public static string MaskName(string name)
        {
            // One character stays unmasked; "abcd" and longer become "a**d", with the middle
            // length not revealed.
            if (string.IsNullOrEmpty(name)) return name;
            int len = name.Length;
            if (len == 1) return name;
            if (len == 2) return $"{name[0]}*";
            if (len == 3) return $"{name[0]}*{name[2]}";
            return $"{name[0]}**{name[len - 1]}";
        }

        /// <summary>
        /// 텍스트 내 고객 이름을 마스킹.
        /// 로그 파일용: "고객:" 태그 뒤 이름을 마스킹.
        /// </summary>
        private static string MaskNamesInContent(string content, IEnumerable<string>? customerNames = null)
        {
            // 1) "고객:이름" 패턴 마스킹
            string result = Regex.Replace(content, @"(?<=고객:)(\S+)", m => MaskName(m.Value));

            // 2) 전달된 고객 이름이 텍스트에 있으면 마스킹
            if (customerNames != null)
            {
                // 긴 이름부터 치환 (부분 문자열 충돌 방지)
                var sorted = customerNames.Where(n => n.Length >= 2).OrderByDescending(n => n.Length);
                foreach (var name in sorted)
                {
                    result = result.Replace(name, MaskName(name));
                }
            }

            return result;
        }

        // ─────────────────────────────────────────────
        // 로그 압축 + 텔레그램 전송
        // ─────────────────────────────────────────────

        /// <summary>
        /// 로그 폴더 + error_log.txt를 임시 폴더에 error_logs_YYYYMMDD_HHmmss.zip으로 저장.
        /// customerNames 전달 시 로그 폴더 파일에서도 이름 마스킹 적용.
        /// </summary>
        public static string? CreateMaskedZip(string logsFolder, IEnumerable<string>? customerNames = null)
        {
            // Blank names are dropped and duplicates removed, so each name is replaced once per
            // file.
            var nameList = customerNames?.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            string? zipPath = null;

            try
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                zipPath = Path.Combine(Path.GetTempPath(), "error_logs_" + timestamp + ".zip");

                // The archive is finalized when this using disposes it as the method exits, so the
                // returned path refers to a complete zip.
                using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);

                // error_log.txt 추가
                if (File.Exists(ErrorLogPath))
                {
                    var content = MaskNamesInContent(File.ReadAllText(ErrorLogPath), nameList);
                    var entry = archive.CreateEntry("error_log.txt");
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write(content);
                }

                // logs 폴더 재귀 추가
                if (Directory.Exists(logsFolder))
                {
                    foreach (var filePath in Directory.GetFiles(logsFolder, "*", SearchOption.AllDirectories))
                    {
                        // Strips the folder prefix to keep subfolder structure under "logs/"
                        // inside the zip.
                        var relPath = filePath.Substring(logsFolder.Length).TrimStart('\\', '/');
                        try
                        {
                            // Every file is read as text and masked, so non-text files are also
                            // passed through the text masking.
                            var content = MaskNamesInContent(File.ReadAllText(filePath), nameList);
                            var entry = archive.CreateEntry(Path.Combine("logs", relPath));
                            using var writer = new StreamWriter(entry.Open());
                            writer.Write(content);
                        }
                        catch { } // 파일 읽기 실패 시 해당 파일만 스킵
                    }
                }

                return zipPath;
            }
            catch
            {
                // 만들다 만 ZIP은 임시 폴더에 남기지 않음
                try { File.Delete(zipPath); } catch { }
                return null;
            }
        }

        /// <summary>
        /// error_log.txt 삭제 + 로그 폴더 전체 삭제
        /// </summary>
        public static void DeleteAllLogs(string logsFolder)
        {
            // The two deletions have separate try blocks, so failing to delete the file does not
            // stop the folder from being removed.
            try
            {
                if (File.Exists(ErrorLogPath))
                    File.Delete(ErrorLogPath);
            }
            catch { }

            try
            {
                if (Directory.Exists(logsFolder))
                    Directory.Delete(logsFolder, recursive: true);
            }
            catch { }
        }

        /// <summary>
        /// ZIP 압축 → 텔레그램 sendDocument 전송.
        /// ZIP은 임시 폴더에 저장되고 전송 후 삭제. customerNames 전달 시 이름 마스킹.
        /// </summary>
        public static async Task<bool> SendLogsToTelegramAsync(string logsFolder, string version, IEnumerable<string>? customerNames = null)
        {
            string? zipPath = CreateMaskedZip(logsFolder, customerNames);

            // A null path means the zip could not be built, so nothing is sent.
            if (zipPath == null) return false;

            try
            {
                var caption = $"🐛 TaxAutoDown 에러 로그 수신\n" +
                              $"📅 전송 시각: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                              $"💻 버전: v{version}";

                return await TelegramSender.SendFileAsync(zipPath, caption);
            }
            finally
            {
                // The temporary zip is deleted whether sending succeeds, returns false or throws.
                // An exception from the send still reaches the caller after this cleanup.
                try { File.Delete(zipPath); } catch { }
            }
        }
    }
}
