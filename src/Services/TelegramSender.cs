using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TaxAutoDown
{
    /// <summary>
    /// 텔레그램 봇 API(sendDocument)로 파일 전송 — 로그 전송용.
    /// </summary>
    public static class TelegramSender
    {
        private const string BotToken = "0000000000:REPLACE_WITH_BOT_TOKEN"; // 실제 봇 토큰으로 교체
        private const string ChatId   = "0";                                  // 실제 채팅 ID로 교체

        // API 주소: 환경 변수 TAXAUTODOWN_TELEGRAM_API 가 있으면 그 주소 사용
        private static string ApiBase =>
            Environment.GetEnvironmentVariable("TAXAUTODOWN_TELEGRAM_API") ?? "https://api.telegram.org";

        /// <summary>파일 전송 — API가 ok 응답을 주면 true, 그 외 모든 실패는 false</summary>
        public static async Task<bool> SendFileAsync(string filePath, string caption)
        {
            try
            {
                using var http    = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                using var form    = new MultipartFormDataContent();
                using var file    = new ByteArrayContent(File.ReadAllBytes(filePath));
                form.Add(new StringContent(ChatId), "chat_id");
                form.Add(new StringContent(caption), "caption");
                form.Add(file, "document", Path.GetFileName(filePath));

                using var response = await http.PostAsync($"{ApiBase}/bot{BotToken}/sendDocument", form);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                return response.IsSuccessStatusCode
                    && doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            }
            catch
            {
                return false;
            }
        }
    }
}
