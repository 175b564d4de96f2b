/*
 * Downloads the documents for each row of a browser-based tax-filing listing through a Selenium
 * Chrome session, and saves report-viewer output as files. ProcessYangsodoTax walks page by page
 * and row by row. It stops on cancellation, a dead browser, an expired session, an empty page, the
 * extracted total or the last page. For each row it filters by tax-type text, skips receipt
 * numbers that Session already records as completed, and runs three download stages. The save
 * helpers try the viewer's own save path first, escalate through several button-click strategies,
 * and end with a CDP Page.printToPDF of the whole page. They share _driver, _downloadDirectory,
 * _cts, _currentRow and Session, so BeginRow must run before MarkOk/MarkFail, and each row's
 * result is verified, written and checkpointed after its stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace TaxAutoDown
{
    // 작업 진행 상황 추적
    public partial class HometaxBot : IHometaxBotService
    {
        // ★ 저장 버튼 실패 시 대안 — CDP printToPDF
        private void TrySaveButtonOrCdp(Action<string> log)
        {
            // Fallback chain: re-enter the report iframe and click the viewer's save control. If
            // the iframe cannot be entered, or no save control exists, the full page is printed
            // through CDP instead. Callers get no return value and can only tell which path ran
            // from the log.
            log?.Invoke("   [저장대안] 리포트 뷰어 저장(Save) 버튼을 시도합니다...");

            // ★ iframe 내 재진입 후 report_menu_save 직접 클릭
            if (!ReEnterReportIframe(log))
            {
                log?.Invoke("   [저장대안] [실패] iframe 재진입 실패 → CDP fallback");
                // A null file name makes ExecuteCdpPrintToPdf build a time-based name such as
                // print_143005_123.pdf.
                ExecuteCdpPrintToPdf(null, log);
                return;
            }

            // The class*= selector is a substring match, so any element whose class contains
            // report_menu_save counts; only the first match is clicked.
            var saveBtns = _driver.FindElements(By.CssSelector("[class*='report_menu_save']"));
            log?.Invoke($"   [저장대안] report_menu_save 버튼: {saveBtns.Count}개");
            if (saveBtns.Count > 0)
            {
                // If the native click throws, the JavaScript click dispatches the event even when
                // the element is covered or not interactable. A failure of the JS click too
                // propagates out of this method.
                try { saveBtns[0].Click(); } catch { ((IJavaScriptExecutor)_driver).ExecuteScript("arguments[0].click();", saveBtns[0]); }
                log?.Invoke("   [저장대안]  저장 버튼 클릭 완료");
                // Waits DelayPrintPopup for the post-save popup to appear. The iframe is
                // re-entered before searching it, because TryClickPopupButton only searches the
                // document of the current frame.
                Thread.Sleep(DelayPrintPopup);

                // iframe 재진입 후 팝업 버튼 클릭
                ReEnterReportIframe(log);

                // 3단계: 저장 후 뜨는 팝업의 '인쇄' 버튼 클릭
                bool inPrintClicked = TryClickPopupButton("인쇄", log, "저장 후 팝업");
                // Tries the '인쇄' label first and '저장' second; the popup is accepted under either
                // label.
                if (!inPrintClicked)
                    inPrintClicked = TryClickPopupButton("저장", log, "저장 후 팝업");

                if (inPrintClicked)
                {
                    // After the popup button, a print guide popup follows, so the frame is entered
                    // again before HandlePrintGuidePopup searches it.
                    Thread.Sleep(DelaySavePopup);
                    ReEnterReportIframe(log);
                    // final 안내 팝업 처리
                    HandlePrintGuidePopup(log);
                }
                else
                {
                    // With no popup found, the method still waits DelaySavePopup so that a
                    // download started by the save click has time to begin.
                    log?.Invoke("   [저장대안] 팝업 없음 → 바로 다운로드 대기");
                    Thread.Sleep(DelaySavePopup);
                }
                // Returning here skips the CDP fallback once a save control was clicked, whether
                // or not any popup button was found.
                return;
            }

            log?.Invoke("   [저장대안] [실패] 저장 버튼도 없음 → CDP fallback");
            ExecuteCdpPrintToPdf(null, log);
        }

        // 로그 없이 팝업 버튼 클릭
        private bool TryClickPopupButtonSilent(string buttonText)
            => TryClickPopupButton(buttonText, null, "");

        // TryClickPopupButton: JavaScript로 DOM 내 버튼 찾아 클릭
        private bool TryClickPopupButton(string buttonText, Action<string> log, string context)
        {
            // ★ 1단계: JavaScript로 직접 클릭 (report_view_button 클래스 우선 탐색)
            // ExecuteScript 반환값이 boolean true일 수 있으므로 string? 대신 object?로 받음
            try
            {
                // Single quotes are escaped because the label is spliced into single-quoted
                // JavaScript string literals in the script below.
                var js = (IJavaScriptExecutor)_driver;
                var escaped = buttonText.Replace("'", "\\'");
                // Doubled braces are C# interpolation escapes and reach the browser as single
                // braces, and doubled quotes become plain quotes. The first pass matches
                // button.report_view_button by exact trimmed text with no visibility test. The
                // second pass covers all buttons and button/submit inputs but needs offsetParent
                // to be non-null as a visibility check.
                var result = js.ExecuteScript($@"
                    // report_view_button 클래스 우선 탐색
                    var rvBtns = document.querySelectorAll('button.report_view_button');
                    for (var i = 0; i < rvBtns.length; i++) {{
                        var text = (rvBtns[i].innerText || rvBtns[i].value || '').trim();
                        if (text === '{escaped}') {{
                            rvBtns[i].click();
                            return 'clicked: report_view_button[' + i + '] text=' + text;
                        }}
                    }}
                    // fallback: 모든 visible 버튼
                    var allBtns = document.querySelectorAll('button, input[type=""button""], input[type=""submit""]');
                    for (var i = 0; i < allBtns.length; i++) {{
                        var text = (allBtns[i].innerText || allBtns[i].value || '').trim();
                        var visible = allBtns[i].offsetParent !== null;
                        if (visible && text === '{escaped}') {{
                            allBtns[i].click();
                            return 'clicked_fallback: button[' + i + '] text=' + text;
                        }}
                    }}
                    return 'not_found (report_view_button 수=' + rvBtns.length + ')';
                ");
                // A script that returns nothing yields null, which becomes "null" and counts as
                // not clicked. 'clicked_fallback: button[3] text=저장' starts with "clicked" and
                // returns true.
                var resultStr = result?.ToString() ?? "null";
                log?.Invoke($"   [팝업버튼] [{context}] '{buttonText}' 검색 결과: {resultStr}");
                return resultStr.StartsWith("clicked");
            }
            catch (Exception ex)
            {
                // Any script or driver failure reports false, so the caller moves on to its next
                // strategy instead of failing.
                log?.Invoke($"   [팝업버튼] [{context}] '{buttonText}' JS 실패: {ex.Message}");
                return false;
            }
        }

        //  인쇄 안내 팝업 '저장' 버튼 처리
        private void HandlePrintGuidePopup(Action<string> log)
        {
            // Escalates through five strategies, and each one runs only if every earlier one
            // failed: JS in the current context, Selenium in the current context, JS after iframe
            // re-entry, JS in the top document, then image coordinates.
            log?.Invoke("   [인쇄안내] 인쇄 안내 팝업에서 '저장' 버튼 검색 시작...");

            bool clicked = false;

            // 1) 현재 context에서 JS 시도 (가장 빠른 경로)
            clicked = TryClickPopupButton("저장", log, "현재 context");

            // 2) Selenium FindElements로 현재 context 재시도
            if (!clicked)
            {
                try
                {
                    // The XPath union returns each matching node once, in document order, so
                    // overlap between the three branches does not cause double clicks.
                    var saveBtns = _driver.FindElements(By.XPath(
                        "//button[contains(@class,'report_view_button') and normalize-space()='저장'] | " +
                        "//button[normalize-space()='저장'] | //input[@value='저장']"));
                    log?.Invoke($"   [인쇄안내] Selenium '저장' 버튼: {saveBtns.Count}개");
                    foreach (var btn in saveBtns)
                    {
                        try
                        {
                            // Only a displayed, enabled button is clicked. Per-button exceptions
                            // are swallowed so that one stale element does not end the loop.
                            if (btn.Displayed && btn.Enabled)
                            {
                                btn.Click();
                                clicked = true;
                                log?.Invoke("   [인쇄안내]  Selenium 저장 클릭");
                                break;
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    log?.Invoke("   [인쇄안내] Selenium 실패: " + ex.Message);
                }
            }

            // 3) iframe 재진입 후 DOM 시도
            if (!clicked)
            {
                log?.Invoke("   [인쇄안내] 현재 context 실패 → iframe 재진입 후 재시도...");
                // If re-entry fails, this strategy is skipped rather than searching the wrong
                // frame.
                if (ReEnterReportIframe(log))
                {
                    clicked = TryClickPopupButton("저장", log, "재진입 후");
                }
            }

            // 4) DefaultContent에서 직접 시도
            if (!clicked)
            {
                try
                {
                    // Switches to the top-level document and gives it 500 ms to settle before
                    // searching there.
                    _driver.SwitchTo().DefaultContent();
                    Thread.Sleep(500);
                    clicked = TryClickPopupButton("저장", log, "DefaultContent");
                }
                catch (Exception ex)
                {
                    log?.Invoke("   [인쇄안내] DefaultContent 탐색 실패: " + ex.Message);
                }
            }

            // 5) Cross-origin iframe fallback: 스크린샷 → 이미지 좌표 분석 → CDP 클릭
            // → 스크린샷에서 모달 버튼 위치(버튼 쌍) 검출 → 저장 클릭
            if (!clicked)
            {
                log?.Invoke("   [인쇄안내] DOM 실패 → 이미지 좌표 CDP 시도");
                // DefaultContent로 나와서 최상위 스크린샷
                try { _driver.SwitchTo().DefaultContent(); } catch { }
                Thread.Sleep(500);
                var screenshot = ((ITakesScreenshot)_driver).GetScreenshot().AsByteArray;
                try
                {
                    // The debug copy goes to a debug subfolder named by HHmmss. Two captures in
                    // the same second write the same path. A failure to save it is only logged.
                    var debugDir = Path.Combine(_downloadDirectory, "debug");
                    Directory.CreateDirectory(debugDir);
                    var dbgPath = Path.Combine(debugDir, $"debug_save_{DateTime.Now:HHmmss}.png");
                    File.WriteAllBytes(dbgPath, screenshot);
                    log?.Invoke($"   [인쇄안내] 스크린샷: {dbgPath}");
                }
                catch (Exception ex2) { log?.Invoke("   [인쇄안내] 스크린샷 저장 실패: " + ex2.Message); }
                // FindButtonPairLeftCoordinates locates the button in the image. Finding
                // coordinates is enough to mark the popup as clicked; whether the CDP click took
                // effect is not checked.
                var (foundX, foundY, found) = FindButtonPairLeftCoordinates(screenshot, log);
                if (found)
                {
                    log?.Invoke($"   [인쇄안내]  좌표 발견 x={foundX}, y={foundY} → CDP 클릭");
                    ClickAtCoordinatesCDP(foundX, foundY, log);
                    clicked = true;
                }
            }

            // The download wait happens only after a successful click, so a failure returns
            // without the DelaySavePopup delay.
            if (clicked)
            {
                log?.Invoke($"   [인쇄안내]  '저장' 클릭 완료 → 다운로드 대기 ({DelaySavePopup}ms)...");
                Thread.Sleep(DelaySavePopup);
            }
            else
            {
                log?.Invoke("   [인쇄안내] [실패] '저장' 버튼을 끝내 찾지 못했습니다.");
            }
            // The method always ends in the top-level document, so a caller that needs the report
            // frame must re-enter it.
            try { _driver.SwitchTo().DefaultContent(); } catch { }
        }

        // ★ CDP printToPDF — 화면 버튼 없이 PDF 저장
        private void ExecuteCdpPrintToPdf(string suggestedFileName, Action<string> log)
        {
            try
            {
                // ★ CDP printToPDF는 최후 fallback — 정상 경로(리포트 저장 버튼 + 인쇄 안내 팝업)가
                // 실패했다는 뜻이므로 결과 품질(화면 전체 출력)이 보장되지 않음을 경고한다.
                log?.Invoke("   [CDP] [경고] Page.printToPDF fallback - 정상 경로 실패하여 화면 전체를 PDF로 저장합니다.");

                // The PDF is printed from the top-level document, not from whichever frame was
                // active.
                try { _driver.SwitchTo().DefaultContent(); } catch { }

                // The cast succeeds only for a Chromium-based driver. Any other driver throws
                // here, and the outer catch logs the error.
                var chromiumDriver = (OpenQA.Selenium.Chromium.ChromiumDriver)_driver;
                // 8.27 × 11.69 inches is A4 portrait with 0.4-inch margins on every side.
                // preferCSSPageSize lets a CSS @page size declared by the page take precedence
                // over these dimensions.
                var printParams = new Dictionary<string, object>
                {
                    ["printBackground"] = true,
                    ["landscape"]       = false,
                    ["paperWidth"]      = 8.27,   // A4 가로 (inch)
                    ["paperHeight"]     = 11.69,  // A4 세로 (inch)
                    ["marginTop"]       = 0.4,
                    ["marginBottom"]    = 0.4,
                    ["marginLeft"]      = 0.4,
                    ["marginRight"]     = 0.4,
                    ["scale"]           = 1.0,
                    ["preferCSSPageSize"] = true
                };

                // Page.printToPDF returns its PDF as base64 text under the "data" key.
                var result = chromiumDriver.ExecuteCdpCommand("Page.printToPDF", printParams);

                string base64Data = null;
                // A result of any other shape leaves base64Data null, and this is logged as empty
                // data.
                if (result is Dictionary<string, object> dict && dict.ContainsKey("data"))
                    base64Data = dict["data"]?.ToString();

                if (!string.IsNullOrEmpty(base64Data))
                {
                    var pdfBytes = Convert.FromBase64String(base64Data);
                    // A null name becomes print_HHmmss_fff. The .pdf test is case-sensitive, so
                    // "a.PDF" becomes "a.PDF.pdf".
                    var saveFileName = suggestedFileName ?? $"print_{DateTime.Now:HHmmss_fff}";
                    if (!saveFileName.EndsWith(".pdf")) saveFileName += ".pdf";
                    var savePath = Path.Combine(_downloadDirectory, saveFileName);
                    // An existing file with the same name in the download directory is
                    // overwritten.
                    File.WriteAllBytes(savePath, pdfBytes);
                    log?.Invoke($"   [CDP]  PDF 저장: {saveFileName} ({pdfBytes.Length:N0} bytes) [경고] fallback 결과물입니다");
                }
                else log?.Invoke("   [CDP] [실패] PDF 데이터가 비어있습니다.");
            }
            catch (Exception ex)
            {
                log?.Invoke($"   [CDP] [실패] Page.printToPDF 실패: {ex.Message}");
            }
        }


        /// <summary>
        /// Main batch loop: one outer pass per result page and one inner pass per table row.
        /// Interruptions set isInterrupted so that the closing message reports a stop instead of
        /// completion.
        /// </summary>
        public void ProcessYangsodoTax(Action<string> log = null, Action<int, int> onProgress = null)
        {
            // Every later step drives _driver, so an unopened browser is rejected before any state
            // changes.
            if (_driver == null)
                throw new InvalidOperationException("Browser is not open.");

            // ★ 재시작 방지: _cts 재생성으로 정지 플래그 초기화
            ResetStop();

            // 시작 전 UI 점검
            RunUICheck(log);

            int processedCount = 0;
            // pageCount is 1-based and is passed to ErrorLogger and BeginRow along with the
            // 1-based row index pIdx + 1.
            int pageCount = 1;

            // 총 건수 파악
            var allRows = _driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"));
            // totalRows counts only the rows on the current page and is used only when no total
            // count could be extracted.
            int totalRows = allRows.Count;

            // ★ 총 건수 텍스트 추출
            //    이 값이 있으면 총 건수 도달 시 종료
            int extractedTotal = ExtractTotalCount(log);

            // A positive extractedTotal also enables the stop-at-total check after each page.
            if (extractedTotal > 0)
            {
                log?.Invoke($"총 {extractedTotal}건 확인. 처리 시작합니다.");
                Invoke_Status?.Invoke($"총 {extractedTotal}건 조회됨 — 다운로드 시작");
            }
            else
            {
                log?.Invoke($"총 {totalRows} 건의 데이터를 찾았습니다. 모든 페이지를 순회합니다.");
                Invoke_Status?.Invoke($"총 {totalRows}건 조회됨 — 다운로드 시작");
            }

            // 이어하기: 세션 헤더 기록(DateFrom/DateTo 포함)
            Session.DateFrom = LastDateFrom;
            // The session header records the date range and the best available total, so that a
            // later resume can match this run.
            Session.DateTo   = LastDateTo;
            Session.WriteSessionHeader(LogFolder, LastDateFrom, LastDateTo,
                extractedTotal > 0 ? extractedTotal : totalRows);

            bool isInterrupted = false;
            // Exits on cancellation, a dead browser, an expired session, an empty page, the total
            // being reached, or GoToNextPage returning false.
            while (true)
            {
                // ★ 1) 정지 명령 확인 — CancellationToken이 설정되면 즉시 중단
                if (_cts != null && _cts.Token.IsCancellationRequested)
                {
                    log?.Invoke("** 사용자 요청으로 작업을 중지합니다. **");
                    isInterrupted = true;
                    break;
                }

                // ★ 2) 브라우저 상태 확인
                if (!IsBrowserAlive)
                {
                    log?.Invoke("[경고] 브라우저가 종료되었습니다. 작업을 중단합니다.");
                    isInterrupted = true;
                    break;
                }

                // 페이지 진입 시점의 홈택스 세션 유효성 체크
                if (IsSessionExpired(log))
                {
                    log?.Invoke("[경고] 홈택스 세션이 만료되었습니다. 다시 로그인 후 재시작하세요.");
                    isInterrupted = true;
                    break;
                }

                // The page-level expiry check above only logs, while the per-row check below also
                // raises Invoke_SessionExpired.
                log?.Invoke($"──── 페이지 {pageCount} 처리 시작 ────");

                // 페이지마다 최신 상태의 행 요소를 조회
                var pageRows = _driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"));
                int pageRowCount = pageRows.Count;
                log?.Invoke($"[디버그] 현재 페이지 행(tr) 수: {pageRowCount}");

                // 행 없음 가드: 데이터가 완전히 없는 경우 중단 (무한 루프 방지)
                if (pageRowCount == 0)
                {
                    log?.Invoke("현재 페이지에 데이터가 없습니다. 종료합니다.");
                    break;
                }

                // ★ 페이지 내 개별 행을 명시적 인덱스로 순회
                for (int pIdx = 0; pIdx < pageRowCount; pIdx++)
                {
                    // ★ 정지 명령 확인 — 작업 취소(Cancellation Token) 발생 시 안전 종료
                    if (_cts != null && _cts.Token.IsCancellationRequested)
                    {
                        log?.Invoke("** 사용자 요청으로 작업을 중지합니다. **");
                        isInterrupted = true;
                        break;
                    }

                    // 세션 중간 만료 체크
                    if (IsSessionExpired(null))
                    {
                        string msg = "세션 만료 — 홈택스 세션이 만료됐습니다.\n" +
                                     "재로그인 후 [이어하기] 버튼을 눌러주세요.";
                        log?.Invoke("[세션 만료] 감지. 작업을 중단합니다.");
                        Invoke_SessionExpired?.Invoke(msg);
                        isInterrupted = true;
                        break;
                    }

                    // ★ 1.5) 일시정지 체크 — 일시정지 중에는 세션 만료를 확인하며 대기
                    if (IsPaused)
                    {
                        // WaitPausedWithSessionCheck blocks while paused. It returns false when
                        // the session expires during the pause, and the callback sends the expiry
                        // notice.
                        Invoke_Status?.Invoke("일시정지 중... [재개] 버튼을 누르세요");
                        // 세션 만료 감지 시 중단 가능하도록 WaitPausedWithSessionCheck 호출
                        if (!WaitPausedWithSessionCheck(log, () =>
                        {
                            // 세션 만료 알림
                            Invoke_SessionExpired?.Invoke("[경고] 일시정지 중 세션 만료 - 재로그인 후 재시작하세요.");
                        }))
                        {
                            // 세션 만료로 인해 대기 루프 탈출 → 안전 중단
                            isInterrupted = true;
                            break;
                        }
                        log?.Invoke("** 재개합니다. **");
                        Invoke_Status?.Invoke("재개");
                    }

                    try
                    {
                        // ★ 예기치 않은 팝업 자동 감지·복구
                        // dismissResult > 0이면 DOM이 갱신되어 기존 pageRows 요소가 stale일 수 있으므로 재조회.
                        int dismissResult = DismissAllUnexpectedPopups(log, null);
                        // A positive dismiss count means a popup was closed and the DOM may have
                        // been rebuilt, so the row list is fetched again.
                        var freshPRows = dismissResult > 0
                            ? _driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"))
                            : pageRows;

                        // ★ 안전 체크
                        if (pIdx >= freshPRows.Count)
                        {
                            log?.Invoke($"[디버그] idx={pIdx}가 pageRows.Count={freshPRows.Count}를 초과. break.");
                            break;
                        }

                        // ★ stale 요소면 재조회
                        IWebElement row;
                        try
                        {
                            row = freshPRows[pIdx];
                            // stale 감지: 요소 접근 시도 후 예외 발생 시 재조회 경로로
                            _ = row.TagName;
                        }
                        catch (StaleElementReferenceException)
                        {
                            log?.Invoke("  [디버그] 스테일 요소 감지 — 재조회");
                            var re = _driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"));
                            if (pIdx >= re.Count) break;
                            row = re[pIdx];
                        }

                        // ★ 이름 추출: data-col_id="txprNm" 우선
                        string customerName = $"행{processedCount}";  // 기본값 — 빈 줄 방지
                        {
                            // ★ 최우선: 홈택스 data-col_id 직접 매칭
                            try
                            {
                                var nameByColId = row.FindElement(By.XPath(".//td[@data-col_id='txprNm']"));
                                var nameColIdText = nameByColId.Text.Trim();
                                log?.Invoke($"  [이름추출] data-col_id='txprNm' → '{nameColIdText}'");
                                if (!string.IsNullOrEmpty(nameColIdText))
                                    customerName = nameColIdText;
                            }
                            catch (NoSuchElementException)
                            {
                                log?.Invoke($"  [이름추출] [경고] data-col_id='txprNm' 컬럼을 찾을 수 없습니다!");

                                // 대안 1: 모든 td를 순회하며 2-10글자 텍스트를 이름으로 추정
                                try
                                {
                                    // Heuristic: the first cell with 2 to 10 characters and no '-'
                                    // or '/' is taken as the name. A date such as 2024-05-31 is
                                    // excluded by its hyphen.
                                    var allTds = row.FindElements(By.TagName("td"));
                                    for (int tIdx = 0; tIdx < allTds.Count; tIdx++)
                                    {
                                        var tText = allTds[tIdx].Text.Trim();
                                        if (tText.Length >= 2 && tText.Length <= 10 &&
                                            !tText.Contains("-") && !tText.Contains("/"))
                                        {
                                            customerName = tText;
                                            log?.Invoke($"  [이름추출-대안] td[{tIdx}]='{tText}' 적용");
                                            break;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log?.Invoke($"  [이름추출-대안] 실패: {ex.Message}");
                                }
                            }
                        }

                        // ★ 세목 필터: 양도소득세가 아닌 행은 건너뜀 (법인세 다운로드 방지)
                        // ★ 세목 확인: 행 전체 텍스트에서 '양도소득' 포함 여부만 체크
                        try
                        {
                            // A row is skipped only when no cell contains '양도소득' and some cell
                            // starts with one of the listed tax names. A row matching neither test
                            // is processed.
                            var allTds = row.FindElements(By.TagName("td")).Select(t => t.Text.Trim()).ToList();
                            bool hasYangdo     = allTds.Any(t => t.Contains("양도소득"));
                            bool hasOtherType  = allTds.Any(t => t.StartsWith("법인세")     || t.StartsWith("종합소득세") ||
                                                                  t.StartsWith("원천세")     || t.StartsWith("상속세")     ||
                                                                  t.StartsWith("증여세")     || t.StartsWith("부가가치세") ||
                                                                  t.StartsWith("종합부동산세"));

                            if (!hasYangdo && hasOtherType)
                            {
                                string found = allTds.FirstOrDefault(t =>
                                    t.StartsWith("법인세")     || t.StartsWith("종합소득세") ||
                                    t.StartsWith("원천세")     || t.StartsWith("상속세")     ||
                                    t.StartsWith("증여세")     || t.StartsWith("부가가치세") ||
                                    t.StartsWith("종합부동산세")) ?? "타세목";
                                log?.Invoke($"  [세목필터] '{found}' 행 — 양도소득세 아님, 건너뜁니다.");
                                // continue bypasses the verification, summary and checkpoint steps
                                // at the end of the loop body, and processedCount is not
                                // incremented.
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the filter check throws, the row is processed rather than
                            // skipped.
                            log?.Invoke($"  [세목필터] 확인 실패, 진행 계속: {ex.Message}");
                        }

                        // ★ 이어하기: 접수번호 사전 추출 — 이미 완료된 행은 건너뜀
                        // 접수번호는 td[@data-col_id="rcatNo"] 안의 <a> 태그 텍스트에서 읽는다.
                        var receiptNo = "";
                        try
                        {
                            var rcatCellChk = row.FindElement(By.XPath(".//td[@data-col_id='rcatNo']"));
                            receiptNo = rcatCellChk.FindElement(By.TagName("a")).Text.Trim();
                        }
                        catch (Exception skipEx)
                        {
                            // On failure receiptNo stays empty, and the completed check and final
                            // checkpoint use the empty value.
                            log?.Invoke($"  [접수번호] 사전 추출 실패 (이어하기 미적용): {skipEx.Message}");
                        }
                        if (Session.IsCompleted(receiptNo))
                        {
                            log?.Invoke($"  [이어하기] 접수번호 {receiptNo} 이미 완료됨 — 건너뜁니다.");
                            // Skipped completed rows still advance the visit counter, so that
                            // later rows for the same customer get the same visit numbers and
                            // folders as in the earlier run.
                            IncrementCustomerVisit(customerName, log); // 완료된 방문도 회차에 포함 (폴더 덮어쓰기 방지)
                            continue;
                        }

                        processedCount++;
                        // processedCount counts rows actually attempted, not rows skipped; the
                        // second progress argument is always 0 here.
                        onProgress?.Invoke(processedCount, 0);

                        log?.Invoke($"[{processedCount}]  처리 대상: {customerName}");
                        Invoke_Status?.Invoke($"[{processedCount}] {customerName} 처리 중...");

                        // ★ 건별 결과 기록 시작
                        BeginRow(processedCount, pageCount, customerName, receiptNo);

                        // ★ 고객별 폴더: 고객별 방문 회차 증가 후 다운로드 폴더 지정
                        int visitNo = IncrementCustomerVisit(customerName, log);
                        // The folder is set before any stage runs, so all three documents for this
                        // row land under the same customer and visit.
                        SetCustomerDownloadFolder(customerName, visitNo, log);

                        // ==========================================
                        // [1단계] 신고서 (접수번호 클릭 -> 새 창 -> 저장)
                        // ★ DOM 기반: td[@data-col_id='rcatNo'] 안의 <a>를 클릭 대상으로 사용
                        // ==========================================
                        try
                        {
                            log?.Invoke($"  [신고서] data-col_id='rcatNo' 컬럼 탐색 중...");
                            var rcatCell = row.FindElement(By.XPath(".//td[@data-col_id='rcatNo']"));
                            log?.Invoke($"  [신고서] rcatNo 셀 발견. 텍스트='{rcatCell.Text.Trim()}'");

                            log?.Invoke($"  [신고서] 셀 내 <a> 태그 탐색 중...");
                            var singoLink = rcatCell.FindElement(By.TagName("a"));
                            var singoReceipt = singoLink.Text.Trim();
                            log?.Invoke($"  [신고서]  링크 발견! 접수번호='{singoReceipt}', href='{singoLink.GetAttribute("href")}'");

                            log?.Invoke($" - 신고서 열기... (접수번호: {singoReceipt})");
                            // ProcessSingoPopup receives the live link element and does the
                            // opening, saving and window handling itself.
                            ProcessSingoPopup(singoLink, customerName, visitNo, log);
                            MarkOk("신고서");
                            Invoke_Status?.Invoke($"  {customerName} - 신고서 저장 완료");
                        }
                        catch (NoSuchElementException nsEx)
                        {
                            // A missing cell or link, including one raised inside
                            // ProcessSingoPopup, ends up here. The row's links are dumped to the
                            // log to show the actual structure.
                            log?.Invoke($"  [신고서] [실패] 요소를 찾지 못함: {nsEx.Message}");
                            try
                            {
                                // 대안: 행 전체의 모든 a 태그 수집하여 실제 구조 확인
                                var aTags = row.FindElements(By.TagName("a"));
                                log?.Invoke($"  [신고서-대안] 행 전체의 <a> 태그 수: {aTags.Count}");
                                foreach (var a in aTags)
                                {
                                    var href = a.GetAttribute("href") ?? "";
                                    var onclick = a.GetAttribute("onclick") ?? "";
                                    // Math.Min keeps Substring within range for attributes shorter
                                    // than 80 characters.
                                    log?.Invoke($"    <a> text='{a.Text.Trim()}' href='{href.Substring(0, Math.Min(href.Length, 80))}' onclick='{onclick.Substring(0, Math.Min(onclick.Length, 80))}'");
                                }
                            }
                            catch { }
                            log?.Invoke(" - 신고서 링크가 없습니다.");
                            MarkFail("신고서", "링크 없음");
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke($" - 신고서 처리 오류: {ex.Message}");
                            // Errors other than a missing element go to ErrorLogger, and
                            // SafeReturnToMain then lets the receipt stage start from the main
                            // window.
                            ErrorLogger.Log("신고서 처리 실패", pageCount, pIdx + 1, customerName, ex, "");
                            Invoke_Error?.Invoke();
                            MarkFail("신고서", ex.Message);
                            // ★ 신고서 창이 열린 상태로 멈추지 않도록 메인으로 복귀 후 계속
                            SafeReturnToMain();
                        }

                        // ==========================================
                        // [2단계] 접수증
                        // ★ DOM 기반: col_tfr 셀 안의 버튼으로 찾기
                        // ==========================================
                        try
                        {
                            log?.Invoke($"  [접수증] data-col_id='col_tfr' 컬럼 탐색 중...");
                            // ★ DOM 최신 재조회: 신고서 처리 후 DOM이 갱신되었을 수 있으므로 새로 FindElements
                            var freshRows = _driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"));
                            if (pIdx < freshRows.Count)
                            {
                                var row2 = freshRows[pIdx];
                                var tfrCell = row2.FindElement(By.XPath(".//td[@data-col_id='col_tfr']"));
                                log?.Invoke($"  [접수증] col_tfr 셀 발견. 텍스트='{tfrCell.Text.Trim()}'");

                                var receiptBtn = tfrCell.FindElement(By.TagName("button"));
                                log?.Invoke($"  [접수증]  보기 버튼 발견! title='{receiptBtn.GetAttribute("title")}'");

                                // 파일명 생성
                                string receiptFileName = GetCustomerFileName("접수증", customerName, visitNo);

                                log?.Invoke($" - [접수증]  3단계: 접수증 보기 클릭 → ClipReport 팝업 처리");
                                // The window count is taken before clicking, so the wait below can
                                // detect the newly opened popup window.
                                int winsBefore = _driver.WindowHandles.Count;
                                // ★ JavaScript 클릭 시도 (ElementClickInterceptedException 회피)
                                try
                                {
                                    ((IJavaScriptExecutor)_driver).ExecuteScript("arguments[0].scrollIntoView({block:'center'}); arguments[0].click();", receiptBtn);
                                }
                                catch
                                {
                                    receiptBtn.Click();
                                }

                                // Waits up to DelayPrintPopup plus 2000 ms for a new window, then
                                // switches to it and waits for document.readyState to report
                                // complete.
                                SmartWait(() => _driver.WindowHandles.Count > winsBefore, DelayPrintPopup + 2000, log, "접수증 팝업 열림");
                                SwitchToPopup(log);
                                SmartWait(() =>
                                {
                                    try { return ((IJavaScriptExecutor)_driver).ExecuteScript("return document.readyState")?.ToString() == "complete"; }
                                    catch { return false; }
                                }, DelayPrintPopup, log, "접수증 ClipReport 로딩");
                                // The receipt file name built above is passed along so the popup's
                                // output is saved under the customer-specific name.
                                ProcessClipReportPopupAfterSwitch(receiptFileName, log);
                                MarkOk("접수증");
                                Invoke_Status?.Invoke($"  {customerName} - 접수증 저장 완료");
                            }
                            else
                            {
                                log?.Invoke($"  [접수증] [경고] DOM 갱신 후 행을 찾을 수 없음 (idx={pIdx}, freshRows={freshRows.Count})");
                                // A table that shrank below this index marks the receipt failed
                                // rather than clicking a different row.
                                MarkFail("접수증", "DOM 갱신 후 행 없음");
                            }
                        }
                        catch (NoSuchElementException)
                        {
                            log?.Invoke(" - [접수증] [실패] 보기 버튼이 없습니다. 건너뜁니다.");
                            MarkFail("접수증", "버튼 없음");
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke($" - [접수증] 처리 오류: {ex.Message}");
                            ErrorLogger.Log("접수증 처리 실패", pageCount, pIdx + 1, customerName, ex, "");
                            Invoke_Error?.Invoke();
                            MarkFail("접수증", ex.Message);
                            SafeReturnToMain();
                        }

                        // ==========================================
                        // [3단계] 납부서
                        // ==========================================
                        try
                        {
                            log?.Invoke($"  [납부서]  4단계: 납부서 처리 시작");
                            // Only the index is passed, so ProcessNapbuseoStep finds the row on
                            // its own against the current DOM.
                            ProcessNapbuseoStep(pIdx, customerName, visitNo, log);
                            MarkOk("납부서");
                            Invoke_Status?.Invoke($"  {customerName} - 납부서 저장 완료");
                        }
                        catch (NoSuchElementException)
                        {
                            log?.Invoke(" - [납부서] [실패] 납부서 버튼이 없습니다. 건너뜁니다.");
                            MarkFail("납부서", "버튼 없음");
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke($" - [납부서] 처리 오류: {ex.Message}");
                            ErrorLogger.Log("납부서 처리 실패", pageCount, pIdx + 1, customerName, ex, "");
                            Invoke_Error?.Invoke();
                            MarkFail("납부서", ex.Message);
                            SafeReturnToMain();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-stage handlers, such as the row lookup,
                        // name extraction or BeginRow, and logs them with an empty customer name.
                        log?.Invoke($"행 {processedCount} 처리 중 치명적 오류: {ex.Message}");
                        ErrorLogger.Log("행 처리 치명적 오류", pageCount, pIdx + 1, "", ex, "");
                        Invoke_Error?.Invoke();
                        MarkFail("전체", ex.Message);
                        // 브라우저가 실제로 죽었다면 중단, 살아있다면 해당 행만 건너뜀
                        if (!IsBrowserAlive)
                        {
                            log?.Invoke("[경고] 브라우저가 응답하지 않아 작업을 중단합니다.");
                            isInterrupted = true;
                            break;
                        }
                        // ★ 치명적 오류 복구: 메인 창으로 복귀 (이후 행 처리 보장)
                        SafeReturnToMain();
                    }

                    log?.Invoke($"──── 행 {processedCount} 처리 완료 ────\n");

                    // ★ 건별 결과 확인 및 자동 보정
                    VerifyAndCorrectRowResult(log);

                    // ★ 건별 결과 종료 → 결과 한 줄 기록 + 이어하기 체크포인트 갱신
                    if (_currentRow != null)
                    {
                        // Only a fully successful row with a known receipt number is marked
                        // completed, so partially failed rows are retried on resume; the summary
                        // line is written either way.
                        if (_currentRow.AllOk && !string.IsNullOrEmpty(_currentRow.ReceiptNo))
                            Session.AddCompleted(_currentRow.ReceiptNo);
                        Session.WriteRowSummary(LogFolder, _currentRow, CurrentCustomerFolder);
                    }
                    // The checkpoint is saved after every attempted row, so an interruption loses
                    // at most the row in progress.
                    SaveCheckpoint();

                    // ★ 체험판 한도 도달 시 중단 (TrialLimit > 0일 때만 적용)
                    if (TrialLimit > 0 && processedCount >= TrialLimit)
                    {
                        log?.Invoke($"[체험판] {TrialLimit}건 제한 도달 — 작업을 중단합니다.");
                        Invoke_TrialLimitReached?.Invoke();
                        isInterrupted = true;
                        break;
                    }
                    Invoke_Status?.Invoke($"[{processedCount}] {_currentRow?.Name} {((_currentRow?.AllOk ?? false) ? "완료" : "일부 미완료")}");
                }

                // Passes an inner-loop stop on to the page loop. A break caused by a shrinking row
                // list does not set the flag, so the run moves on to the next page.
                if (isInterrupted) break;

                // ★ 총 건수에 도달하면 즉시 종료 (페이지네이션 무한 루프 방지)
                if (extractedTotal > 0 && processedCount >= extractedTotal)
                {
                    log?.Invoke($"──── 총 {extractedTotal}건 처리 완료. 종료합니다. ────");
                    break;
                }

                log?.Invoke($"[디버그] 페이지 {pageCount}의 모든 행 처리 완료. 다음 페이지 탐색...");

                // A false result from GoToNextPage is treated as the last page.
                if (!GoToNextPage(log))
                {
                    log?.Invoke("──── 마지막 페이지입니다. 모든 처리 완료. ────");
                    break;
                }
                pageCount++;
                // Waits DelayPopupRender so that the next page's rows exist before they are looked
                // up again.
                Thread.Sleep(DelayPopupRender); // 렌더링 안정화
            }

            // ★ 진행 완료 또는 정지: onProgress 호출
            onProgress?.Invoke(processedCount, 0);

            // Cancellation is checked again so that a stop requested after the last row still
            // reports as stopped.
            if (isInterrupted || (_cts != null && _cts.Token.IsCancellationRequested))
            {
                log?.Invoke($"총 {processedCount} 건 중 중지됨. 다시 시작하려면 '양도소득세 문서 일괄 다운로드' 버튼을 클릭하세요.");
                Invoke_Status?.Invoke($"중지됨 - {processedCount}건 처리 후 중단");
            }
            else
            {
                log?.Invoke($"총 {processedCount} 건 처리 완료.");
                Invoke_Status?.Invoke($"전체 {processedCount}건 처리 완료!");
            }
        }
    }
}
