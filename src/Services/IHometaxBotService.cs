/*
 * Declares the contract the UI uses to drive the download bot. Settings and running state are
 * exposed as properties, and the UI assigns the callback properties so the implementation can
 * report status, errors, trial limits and session expiry without referring back to the UI.
 */
using System;

namespace TaxAutoDown;

/// <summary>앱의 추상화 오케스트레이터 계약. UI/봇 교차 의존성을 끊는 경계선.</summary>
public interface IHometaxBotService : IDisposable
{
    AppSettings Settings { get; set; }
    string TaxAgentName { get; set; }
    int TrialLimit { get; set; }

    bool IsBrowserOpen { get; }
    bool IsPaused { get; }
    DownloadSession Session { get; }

    // 콜백 — UI가 합성 루트에서 주입한다.
    Action<string>? Invoke_UI { get; set; }
    Action<string>? Invoke_Status { get; set; }
    Action? Invoke_Error { get; set; }
    Action? Invoke_TrialLimitReached { get; set; }
    Action<string>? Invoke_SessionExpired { get; set; }

    void StartBrowser();
    void GoToYangsodoPage(Action<string>? log = null, string? dateFrom = null, string? dateTo = null);
    void ProcessYangsodoTax(Action<string>? log = null, Action<int, int>? onProgress = null);
    void RequestStop();
    void Pause();
    void Resume();
    void WriteSummary();

    /// <summary>
    /// These four members manage a saved DownloadSession that can be resumed later.
    /// </summary>
    bool HasResume();
    DownloadSession LoadResume();
    void ApplyResume(DownloadSession saved);
    void ClearResume();
}
