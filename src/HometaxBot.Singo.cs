/*
 * Drives the Hometax pages for the 양도소득세 report through the Selenium Chrome session held in the
 * shared _driver and _wait fields. GoToYangsodoPage opens the listing page, picks the tax type,
 * fills the date range by script and presses the 조회 button, while the smaller public helpers each
 * fill one field or click one element by XPath. For a single report link, ProcessSingoPopup runs a
 * fixed sequence: click the link, classify and handle the popup windows, print two report pages to
 * PDF, rename each download, then close the popup. Every step works on whichever window or frame
 * the driver points at, so each method leaves the driver where the next step expects it.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Support.UI;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SeleniumExtras.WaitHelpers;
namespace TaxAutoDown
{
    public partial class HometaxBot: IHometaxBotService, IDisposable
    {
        /// <summary>
        /// Requires StartBrowser to have created the driver. The given dates are stored in
        /// LastDateFrom and LastDateTo (empty string for null) before any navigation, so they are
        /// kept even if a later step fails. The tax-type, date and search steps each have their own
        /// catch that only logs, leaving the page for manual completion. Only errors from returning
        /// to the main window, name extraction or navigation reach the outer catch and are
        /// rethrown.
        /// </summary>
        public void GoToYangsodoPage(Action<string> log = null, string dateFrom = null, string dateTo = null)
        {
            if (_driver == null) throw new InvalidOperationException("Browser is not open.");
            LastDateFrom = dateFrom ?? "";
            LastDateTo = dateTo ?? "";
            try
            {
                SafeReturnToMain();
                if (log != null) log("메인 창으로 전환 완료.");
                // The agent name is looked up once and then reused while TaxAgentName stays
                // non-empty.
                if (string.IsNullOrEmpty(TaxAgentName))
                    TaxAgentName = ExtractAgentName(log);

                string pageUrl = "https://hometax.go.kr/websquare/websquare.html?w2xPath=/ui/pp/index_pp.xml&tmIdx=41&tm2lIdx=4101000000&tm3lIdx=4101030000";
                _driver.Navigate().GoToUrl(pageUrl);
                if (log != null) log("페이지 이동 중... 잠시만 기다려주세요.");
                // Fixed sleep of Settings.DelayPageLoad milliseconds. The select search below runs
                // once without retrying, so anything not rendered by then is treated as not found.
                Thread.Sleep(DelayPageLoad);

                try
                {
                    var selects = _driver.FindElements(By.TagName("select"));
                    bool taxTypeSelected = false;
                    // Scans every select element and takes the first option whose text contains
                    // 양도소득세, then selects it by its full text as an exact match (partial is
                    // false). An element that throws while being wrapped or read is skipped by the
                    // empty catch. The outer break stops the scan after the first match across all
                    // selects.
                    foreach (var select in selects)
                    {
                        try
                        {
                            var selectElement = new SelectElement(select);
                            foreach (var option in selectElement.Options)
                            {
                                if (option.Text.Contains("양도소득세"))
                                {
                                    selectElement.SelectByText(option.Text, false);
                                    if (log != null) log("세목 '양도소득세' 자동 선택 완료.");
                                    taxTypeSelected = true;
                                    break;
                                }
                            }
                            if (taxTypeSelected) break;
                        }
                        catch { }
                    }
                    // Also logs the manual-selection prompt when the page has no select elements
                    // at all.
                    if (!taxTypeSelected && log != null) log("세목 자동 선택 실패: '양도소득세'를 직접 선택해주세요.");
                }
                catch
                {
                    if (log != null) log("세목 선택 박스를 찾는 데 실패했습니다. 수동으로 선택해주세요.");
                }

                // Date entry runs only when both bounds are given; with either one missing, the
                // page's default period is used.
                if (!string.IsNullOrEmpty(dateFrom) && !string.IsNullOrEmpty(dateTo))
                {
                    try
                    {
                        var js = (IJavaScriptExecutor)_driver;
                        Thread.Sleep(DelayShort);
                        // Dates are expected as yyyyMMdd and are reformatted by position, e.g.
                        // 20240105 becomes 2024-01-05. A string shorter than eight characters
                        // makes Substring throw, which the catch below logs as a date-entry
                        // failure without stopping the search click.
                        string fromText = $"{dateFrom.Substring(0, 4)}-{dateFrom.Substring(4, 2)}-{dateFrom.Substring(6, 2)}";
                        string toText   = $"{dateTo.Substring(0, 4)}-{dateTo.Substring(4, 2)}-{dateTo.Substring(6, 2)}";
                        if (log != null) log("신고일자 입력: " + fromText + " ~ " + toText);

                        // The script prefers inputs with the w2InputCalendar_divInput class. If
                        // fewer than two exist, it falls back to inputs whose title contains 신고일자
                        // or whose value looks like a date (2024-01-05, 2024.01.05 or 20240105),
                        // using the first two in document order as from and to. When the WebSquare
                        // $p object exists, it also sets each value through the component whose id
                        // is the input id without '_input'. It then writes the raw values, fires
                        // bubbling input and change events, and returns a trace string for the
                        // log.
                        var dateResult = js.ExecuteScript(@"
                            var dateInputs = document.querySelectorAll('input.w2InputCalendar_divInput');
                            var result = 'w2InputCalendar found: ' + dateInputs.length;

                            if (dateInputs.length < 2) {
                                var allInputs = document.querySelectorAll('input');
                                var fallback = [];
                                for (var i = 0; i < allInputs.length; i++) {
                                    var inp = allInputs[i];
                                    if (inp.title && inp.title.indexOf('신고일자') >= 0) {
                                        fallback.push(inp);
                                    } else if (inp.value && /^\d{4}[-.]?\d{2}[-.]?\d{2}$/.test(inp.value)) {
                                        fallback.push(inp);
                                    }
                                }
                                if (fallback.length >= 2) { dateInputs = fallback; result = 'fallback found: ' + fallback.length; }
                            }

                            if (dateInputs.length >= 2) {
                                var fromInput = dateInputs[0];
                                var toInput   = dateInputs[1];
                                if (typeof $p !== 'undefined') {
                                    try {
                                        var fc = $p.getComponentById(fromInput.id.replace('_input',''));
                                        var tc = $p.getComponentById(toInput.id.replace('_input',''));
                                        if (fc && fc.setValue) { fc.setValue(arguments[0]); result += ' | from API OK'; }
                                        if (tc && tc.setValue) { tc.setValue(arguments[1]);   result += ' | to API OK';   }
                                    } catch(e) { result += ' | API error: ' + e.message; }
                                }
                                fromInput.value = arguments[0];
                                fromInput.dispatchEvent(new Event('input',  {bubbles:true}));
                                fromInput.dispatchEvent(new Event('change', {bubbles:true}));
                                toInput.value   = arguments[1];
                                toInput.dispatchEvent(new Event('input',    {bubbles:true}));
                                toInput.dispatchEvent(new Event('change',   {bubbles:true}));
                                result += ' | final: ' + fromInput.value + ' ~ ' + toInput.value;
                            } else {
                                result += ' | [실패] 날짜 필드 미발견';
                            }
                            return result;
                        ", fromText, toText);
                        if (log != null) log($"날짜 입력 결과: {dateResult}");
                        // Fixed half-second pause after the change events before moving on to the
                        // search step.
                        Thread.Sleep(500);
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log("날짜 자동 입력 실패: " + ex.Message);
                    }
                }
                else
                {
                    if (log != null) log("날짜 미입력 → 페이지 기본 날짜로 조회합니다.");
                }

                Thread.Sleep(DelayShort);
                try
                {
                    // The script clicks the first visible candidate (offsetParent not null) whose
                    // text, with all whitespace removed, is exactly 조회, so a label such as 조회하기
                    // does not match. If none matches, it returns not_found plus up to ten short
                    // labels (one to nine characters) from button and input elements, so the log
                    // shows what the page offered.
                    var searchResult = ((IJavaScriptExecutor)_driver).ExecuteScript(@"
                        // WebSquare 버튼 포함 다중 전략으로 '조회' 버튼 탐색
                        var candidates = document.querySelectorAll(
                            'button, input[type=""button""], a, ' +
                            '[class*=""w2button""], [class*=""btn""]'
                        );
                        for (var i = 0; i < candidates.length; i++) {
                            var el   = candidates[i];
                            var text = (el.innerText || el.textContent || el.value || el.title || '').trim();
                            // 공백 제거 후 정확히 '조회' 인 것만
                            if (text.replace(/\s+/g, '') === '조회' && el.offsetParent !== null) {
                                el.click();
                                return 'clicked: ' + el.tagName + ' class=' + el.className.substring(0,40);
                            }
                        }
                        // 찾은 버튼 목록 디버그 출력
                        var found = [];
                        document.querySelectorAll('button, input[type=""button""]').forEach(function(b, i) {
                            var t = (b.innerText || b.value || '').trim().replace(/\s+/g,'');
                            if (t.length > 0 && t.length < 10) found.push('[' + i + ']' + t);
                        });
                        return 'not_found | 버튼목록: ' + found.slice(0,10).join(', ');
                    ");
                    if (log != null) log($"조회 버튼 클릭 결과: {searchResult}");
                    // Waits the full page-load delay after the click; nothing here checks that
                    // results appeared.
                    Thread.Sleep(DelayPageLoad);
                }
                catch (Exception ex)
                {
                    if (log != null) log("조회 버튼 클릭 실패: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Wraps any outer failure in a plain Exception carrying only the message text,
                // without passing the original exception as the inner exception.
                throw new Exception("페이지 이동 중 오류 발생: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits up to the 15-second _wait timeout for the first visible match of the union XPath:
        /// an input titled with 사업자등록번호 or 주민등록번호, or the first input following a label containing
        /// 사업자등록번호. The field is cleared before typing so that earlier text is replaced. Any
        /// failure, including a timeout, is rethrown with an English message.
        /// </summary>
        public void InputBizNumber(string bizNo)
        {
            if (_driver == null) throw new InvalidOperationException("Browser is not open.");
            try
            {
                var input = _wait.Until(ExpectedConditions.ElementIsVisible(By.XPath("//input[contains(@title, '사업자등록번호') or contains(@title, '주민등록번호')] | //label[contains(text(),'사업자등록번호')]/following::input[1]")));
                input.Clear();
                input.SendKeys(bizNo);
            }
            catch (Exception ex)
            {
                throw new Exception("Error entering Biz Number: " + ex.Message);
            }
        }

        public void SetDateRange(string startDate, string endDate)
        {
            if (_driver == null) throw new InvalidOperationException("Browser is not open.");
            try
            {
                // Uses the first two inputs in document order whose class contains date or whose
                // title contains 일자 as start and end. With fewer than two, it waits separately for
                // the first input whose id contains Start or Fr and the first whose id contains
                // End or To; either wait timing out throws.
                var dateInputs = _driver.FindElements(By.XPath("//input[contains(@class, 'date') or contains(@title, '일자')]"));
                IWebElement startInput = null;
                IWebElement endInput = null;
                if (dateInputs.Count >= 2)
                {
                    startInput = dateInputs[0];
                    endInput = dateInputs[1];
                }
                else
                {
                    startInput = _wait.Until(ExpectedConditions.ElementIsVisible(By.XPath("(//input[contains(@id, 'Start') or contains(@id, 'Fr')])[1]")));
                    endInput = _wait.Until(ExpectedConditions.ElementIsVisible(By.XPath("(//input[contains(@id, 'End') or contains(@id, 'To')])[1]")));
                }
                var js = (IJavaScriptExecutor)_driver;
                // Values are assigned straight to the value property by script, with no input or
                // change events, unlike GoToYangsodoPage. The strings must therefore already be in
                // the format the page shows.
                js.ExecuteScript("arguments[0].value = arguments[1];", startInput, startDate);
                js.ExecuteScript("arguments[0].value = arguments[1];", endInput, endDate);
            }
            catch (Exception ex)
            {
                throw new Exception("Error setting date range: " + ex.Message);
            }
        }

        public void SetDisclosure(bool isPublic)
        {
            if (_driver == null) throw new InvalidOperationException("Browser is not open.");
            try
            {
                // isPublic selects the label text 여, otherwise 부. The XPath matches either a label
                // whose normalized text equals that text or a radio followed by a sibling label
                // containing it. The first match that becomes clickable within the wait timeout is
                // clicked.
                string label = isPublic ? "여" : "부";
                _wait.Until(ExpectedConditions.ElementToBeClickable(By.XPath(
                    $"//label[normalize-space()='{label}'] " +
                    $"| //input[@type='radio' and following-sibling::label[contains(text(),'{label}')]]"))).Click();
            }
            catch (Exception ex)
            {
                throw new Exception("Error setting disclosure to '" + (isPublic ? "여" : "부") + "': " + ex.Message);
            }
        }

        public void ClickSearch()
        {
            if (_driver == null) throw new InvalidOperationException("Browser is not open.");
            try
            {
                // Clicks the first clickable match: a button whose text contains 조회하기 or 조회, or an
                // input button whose value is exactly 조회하기.
                _wait.Until(ExpectedConditions.ElementToBeClickable(By.XPath("//button[contains(text(), '조회하기') or contains(text(), '조회')] | //input[@type='button' and @value='조회하기']"))).Click();
            }
            catch (Exception ex)
            {
                throw new Exception("Error clicking search button: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the steps for one report link in order, each relying on the window the previous
        /// step left active. OpenSingoAndSwitchToReport leaves the driver on a popup, the two
        /// download methods print from it, and ClosePopupAndReturn follows. An exception from any
        /// step skips the rest, logs the message with at most 300 characters of stack trace, and
        /// calls SafeReturnToMain instead of rethrowing, so callers see no error.
        /// </summary>
        private void ProcessSingoPopup(IWebElement singoLink, string name, int index, Action<string> log)
        {
            if (log != null) log($"  ┌── ProcessSingoPopup 시작: name={name}, index={index}");
            try
            {
                OpenSingoAndSwitchToReport(singoLink, name, log);
                DownloadNapbuGyeSanSeo(name, index, log);
                DownloadGyeSanMyeongSeSeo(name, index, log);

                if (log != null) log($"  │ [창관리] 팝업 닫기 및 메인 창 복귀...");
                ClosePopupAndReturn();
                if (log != null) log($"  └── ProcessSingoPopup 완료: name={name}");
            }
            catch (Exception ex)
            {
                if (log != null) log($" - 신고서 팝업 처리 오류: {ex.Message}");
                // Math.Min caps the Substring length so that short traces are logged whole; a null
                // trace yields null through the conditional access and logs as empty.
                if (log != null) log($"   [오류상세] StackTrace: {ex.StackTrace?.Substring(0, Math.Min(ex.StackTrace?.Length ?? 0, 300))}");
                SafeReturnToMain();
            }
        }

        /// <summary>
        /// Waits up to DelayPopupOpen for any window besides the main one, then up to 1.5 seconds
        /// more for a further window, so that a second popup opening shortly after the first is
        /// also classified.
        /// </summary>
        private void OpenSingoAndSwitchToReport(IWebElement singoLink, string name, Action<string> log)
        {
            if (log != null) log($"  │ [클릭] 신고서 링크 클릭...");
            singoLink.Click();
            SmartWait(() => _driver.WindowHandles.Count > 1, DelayPopupOpen, log, "첫 팝업 열림 대기");
            int firstCount = _driver.WindowHandles.Count;
            SmartWait(() => _driver.WindowHandles.Count > firstCount, 1500, log, "추가 팝업 대기");

            var popupHandles = _driver.WindowHandles.Where(h => h != _mainWindowHandle).ToList();
            if (log != null) log($"  │ [창관리] 팝업 수: {popupHandles.Count}개");

            string privacyHandle = null;
            string reportDirectHandle = null;
            // Each non-main window is classified by URL or title. A URL containing UTERNAAZ39 or a
            // title with 개인정보 marks the privacy popup; otherwise UTERNAAZ34 or a title with 신고서
            // marks the report. If several windows match, the last one visited wins, and a window
            // whose handle can't be read is only logged.
            foreach (var handle in popupHandles)
            {
                try
                {
                    _driver.SwitchTo().Window(handle);
                    string url   = _driver.Url;
                    string title = _driver.Title;
                    if (url.Contains("UTERNAAZ39") || title.Contains("개인정보")) privacyHandle = handle;
                    else if (url.Contains("UTERNAAZ34") || title.Contains("신고서")) reportDirectHandle = handle;
                }
                catch (Exception ex)
                {
                    if (log != null) log($"  │ [창분석] 핸들 접근 실패: {ex.Message}");
                }
            }

            // The privacy popup takes priority over a report window found at the same time. After
            // HandlePrivacyPopup the windows are listed again, because the set may have changed.
            // The driver is left on the first window that now looks like the report, else on the
            // last non-main window; an empty list leaves it wherever HandlePrivacyPopup ended.
            if (privacyHandle != null)
            {
                if (log != null) log($"  │ [팝업] → 개인정보 공개 선택 팝업 발견! 우선 처리합니다.");
                _driver.SwitchTo().Window(privacyHandle);
                SmartWait(() => _driver.FindElements(By.CssSelector(".w2radio_item")).Count > 0, DelayPopupRender, log, "개인정보 팝업 라디오 로딩");
                HandlePrivacyPopup(log);

                var afterPrivacyHandles = _driver.WindowHandles.Where(h => h != _mainWindowHandle).ToList();
                foreach (var handle in afterPrivacyHandles)
                {
                    try
                    {
                        _driver.SwitchTo().Window(handle);
                        if (_driver.Url.Contains("UTERNAAZ34") || _driver.Title.Contains("신고서"))
                        {
                            if (log != null) log($"  │ [창관리] 신고서 미리보기 창으로 전환 완료: {_driver.Title}");
                            return;
                        }
                    }
                    catch { }
                }
                if (afterPrivacyHandles.Count > 0)
                {
                    _driver.SwitchTo().Window(afterPrivacyHandles.Last());
                    if (log != null) log($"  │ [창관리] 마지막 팝업으로 전환: {_driver.Title}");
                }
                return;
            }

            // Report opened with no privacy popup: waits at least 1.5 seconds and up to
            // DelayPopupRender for an iframe, then for any busy-server notice to clear. If two or
            // fewer windows are open, it waits up to 3 seconds for a third. HandlePrivacyPopup is
            // then reached through HandleLatePrivacyPopup for a privacy popup that appeared late,
            // and that method ends switched back to the report.
            if (reportDirectHandle != null)
            {
                if (log != null) log($"  │ [팝업] → 타입 B: 개인정보 팝업 없음, 바로 신고서 미리보기");
                _driver.SwitchTo().Window(reportDirectHandle);
                SmartWaitWithMin(() =>
                {
                    try { return _driver.FindElements(By.TagName("iframe")).Count > 0; }
                    catch { return false; }
                }, 1500, DelayPopupRender, log, "신고서 ClipReport 준비");

                WaitForServerDelay(log, 60000);
                if (_driver.WindowHandles.Count <= 2)
                    SmartWait(() => _driver.WindowHandles.Count > 2, 3000, log, "개인정보 팝업 늦은 감지");
                HandleLatePrivacyPopup(reportDirectHandle, log);
                return;
            }

            // Neither kind was recognized: falls back to the first popup with a shorter 0.5-second
            // minimum wait and logs page details for diagnosis.
            if (popupHandles.Count > 0)
            {
                if (log != null) log($"  │ [팝업] → [경고] 알 수 없는 타입! 첫 번째 팝업으로 전환");
                _driver.SwitchTo().Window(popupHandles.First());
                SmartWaitWithMin(() =>
                {
                    try { return _driver.FindElements(By.TagName("iframe")).Count > 0; }
                    catch { return false; }
                }, 500, DelayPopupRender, log, "팝업 ClipReport 준비");

                WaitForServerDelay(log, 60000);
                LogPopupDebugInfo(log);
                return;
            }

            // With no popup at all, the driver is not switched, and the download steps that follow
            // run against the current window.
            if (log != null) log($"  │ [팝업] → [경고] 팝업 창이 없습니다!");
        }

        /// <summary>
        /// Prints the report page as first shown and saves it. The file count and timestamp are
        /// taken before the print click so that both waits can tell a new file from existing ones.
        /// Renaming first looks for the fixed name 양도소득과세표준 신고 및 납부계산서. If that fails but the
        /// folder gained a file, RenameLatestFile is used; otherwise the three most recently
        /// written files are logged for diagnosis.
        /// </summary>
        private void DownloadNapbuGyeSanSeo(string name, int index, Action<string> log)
        {
            if (log != null) log($" - [신고서]  1단계: 현재 화면(납부계산서) 인쇄 시작");
            int fileCountBefore = GetDownloadFileCount();
            DateTime beforeTime = SnapshotTime();
            ClickPrintButton(log);

            SmartWait(() => GetDownloadFileCount() > fileCountBefore, DelayDownload, log, "납부계산서 다운로드");
            // A second wait of up to 10 seconds lets an in-progress .crdownload or .tmp file
            // finish after the count first rises.
            WaitForFileDownload(10, fileCountBefore, beforeTime);

            int fileCountAfter = GetDownloadFileCount();
            string customerFileName = GetCustomerFileName("납부계산서", name, index);

            if (RenameDownloadedPdf("양도소득과세표준 신고 및 납부계산서", customerFileName, log))
            {
                if (log != null) log($" - [신고서]  저장 성공: {customerFileName}.pdf");
            }
            else if (fileCountAfter > fileCountBefore)
            {
                RenameLatestFile(customerFileName, log);
                if (log != null) log($" - [신고서]  저장 성공 (폴백): {customerFileName}.pdf");
            }
            else
            {
                if (log != null) log($" - [신고서] [실패] [실패] {name} 납부계산서 - 파일이 생성되지 않았습니다!");
                try
                {
                    var di = new DirectoryInfo(_downloadDirectory);
                    foreach (var f in di.GetFiles().OrderByDescending(x => x.LastWriteTime).Take(3))
                        if (log != null) log($"     최근파일: {f.Name} ({f.Length}B, {f.LastWriteTime:HH:mm:ss})");
                }
                catch { }
            }
        }

        private void DownloadGyeSanMyeongSeSeo(string name, int index, Action<string> log)
        {
            // Returns to the top-level document first, so the menu lookup doesn't run inside a
            // frame left selected by the previous print step; a failure here is ignored.
            try { _driver.SwitchTo().DefaultContent(); } catch { }

            if (log != null) log($" - [계산명세서]  2단계: 좌측 메뉴 '계산명세서' 클릭 시도");
            bool sheetClicked = ClickCalculationSheet(log);
            if (log != null) log($"   [계산명세서] 클릭 결과: {(sheetClicked ? " 성공" : "[실패] 실패")}");

            // If the menu can't be clicked, the second PDF is skipped with a log entry and no
            // exception.
            if (!sheetClicked)
            {
                if (log != null) log($" - [계산명세서] 메뉴를 찾지 못해 건너뜁니다.");
                return;
            }

            Thread.Sleep(1000);
            // After a fixed second, waits at least 0.5 seconds and up to DelayTabSwitch for any
            // iframe whose name starts with reportFrame to contain an element with a
            // report_menu_print class. Each check enters the frame and returns to the top-level
            // document before deciding, so the driver ends outside any frame. A timeout only logs,
            // and printing goes ahead.
            SmartWaitWithMin(() =>
            {
                try
                {
                    _driver.SwitchTo().DefaultContent();
                    foreach (var iframe in _driver.FindElements(By.TagName("iframe")))
                    {
                        try
                        {
                            string fname = iframe.GetAttribute("name") ?? "";
                            if (!fname.StartsWith("reportFrame", StringComparison.OrdinalIgnoreCase)) continue;
                            _driver.SwitchTo().Frame(iframe);
                            var rm = _driver.FindElements(By.CssSelector("[class*='report_menu_print']"));
                            _driver.SwitchTo().DefaultContent();
                            if (rm.Count > 0) return true;
                        }
                        catch { try { _driver.SwitchTo().DefaultContent(); } catch { } }
                    }
                }
                catch { }
                return false;
            }, 500, DelayTabSwitch, log, "계산명세서 렌더링");

            int fileCountBefore = GetDownloadFileCount();
            DateTime beforeTime = SnapshotTime();

            if (log != null) log($" - [계산명세서] 인쇄 중...");
            ClickPrintButton(log);

            SmartWait(() => GetDownloadFileCount() > fileCountBefore, DelayDownload, log, "계산명세서 다운로드");
            WaitForFileDownload(10, fileCountBefore, beforeTime);

            int fileCountAfter = GetDownloadFileCount();
            string customerFileName = GetCustomerFileName("계산명세서", name, index);

            // Same rename order as the first document, using the fixed name 주식등 양도소득금액 계산명세서; this
            // failure path logs without listing recent files.
            if (RenameDownloadedPdf("주식등 양도소득금액 계산명세서", customerFileName, log))
            {
                if (log != null) log($" - [계산명세서]  저장 성공: {customerFileName}.pdf");
            }
            else if (fileCountAfter > fileCountBefore)
            {
                RenameLatestFile(customerFileName, log);
                if (log != null) log($" - [계산명세서]  저장 성공 (폴백): {customerFileName}.pdf");
            }
            else
            {
                if (log != null) log($" - [계산명세서] [실패] [실패] {name} 계산명세서 - 파일이 생성되지 않았습니다!");
            }
        }

        /// <summary>
        /// Checks every window other than the main and report windows for the privacy popup, using
        /// the same URL and title test as OpenSingoAndSwitchToReport. After each non-matching
        /// window, and after handling a match, the driver is switched back to reportHandle. Only
        /// the first matching popup is handled, and errors are logged rather than thrown.
        /// </summary>
        private void HandleLatePrivacyPopup(string reportHandle, Action<string> log)
        {
            try
            {
                foreach (var handle in _driver.WindowHandles)
                {
                    if (handle == _mainWindowHandle || handle == reportHandle) continue;
                    try
                    {
                        _driver.SwitchTo().Window(handle);
                        string url   = _driver.Url;
                        string title = _driver.Title;
                        if (log != null) log($"   [개인정보-늦은감지] 창 확인: UTERNAAZ39={url.Contains("UTERNAAZ39")}, 제목='{title}'");
                        if (url.Contains("UTERNAAZ39") || title.Contains("개인정보"))
                        {
                            if (log != null) log($"   [개인정보-늦은감지]  개인정보 팝업 발견 → 처리");
                            SmartWait(() => _driver.FindElements(By.CssSelector(".w2radio_item")).Count > 0, DelayPopupRender, log, "개인정보 팝업 라디오 로딩");
                            HandlePrivacyPopup(log);
                            try { _driver.SwitchTo().Window(reportHandle); } catch { }
                            return;
                        }
                        _driver.SwitchTo().Window(reportHandle);
                    }
                    catch
                    {
                        try { _driver.SwitchTo().Window(reportHandle); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                if (log != null) log($"   [개인정보-늦은감지] 확인 오류: {ex.Message}");
            }
        }

        /// <summary>
        /// Same probe as IsPrivacyPublicSelected, but returns the script's raw result
        /// (item0_not_found, item0_no_input or item0_checked=...). A null result gives the text
        /// "null", and an error gives "error:" plus the message.
        /// </summary>
        private string IsPrivacyPublicSelectedRaw()
        {
            try
            {
                var result = ((IJavaScriptExecutor)_driver).ExecuteScript(@"
                    var item0 = document.querySelector('.w2radio_item_0');
                    if (!item0) return 'item0_not_found';
                    var input = item0.querySelector('input[type=""radio""]');
                    if (!input) return 'item0_no_input';
                    return 'item0_checked=' + input.checked;
                ");
                return result?.ToString() ?? "null";
            }
            catch (Exception ex) { return "error:" + ex.Message; }
        }

        /// <summary>
        /// Treats the public choice as the radio inside the first element with class
        /// w2radio_item_0. Returns true only when that radio is checked; a missing element, a null
        /// result or a script error all give false. JavaScript string concatenation yields
        /// lower-case true, and True is accepted as well.
        /// </summary>
        private bool IsPrivacyPublicSelected(Action<string> log)
        {
            try
            {
                var result = ((IJavaScriptExecutor)_driver).ExecuteScript(@"
                    var item0 = document.querySelector('.w2radio_item_0');
                    if (!item0) return 'item0_not_found';
                    var input = item0.querySelector('input[type=""radio""]');
                    if (!input) return 'item0_no_input';
                    return 'item0_checked=' + input.checked;
                ");
                string value = result?.ToString() ?? "";
                if (log != null) log($"   [개인정보확인] 상태: {value}");
                return value == "item0_checked=True" || value == "item0_checked=true";
            }
            catch (Exception ex)
            {
                if (log != null) log($"   [개인정보확인] 상태 확인 오류: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Best-effort correction that never throws. It returns at once if the first radio is
        /// already checked; otherwise it makes up to three click attempts, rechecking after 800 ms
        /// each time. A pointer click through Actions is tried first, and the script click, which
        /// clicks both the item and its inner radio, runs only if Actions throws. After three
        /// unconfirmed attempts it only logs.
        /// </summary>
        private void VerifyPrivacyPublicSelection(Action<string> log)
        {
            if (log != null) log($"   [개인정보확인] 공개 선택 강제 보정 시작 (최대 3회)");
            if (IsPrivacyPublicSelected(log)) { if (log != null) log($"   [개인정보확인]  이미 공개 선택됨 → 건너뜀"); return; }

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                if (log != null) log($"   [개인정보확인] 클릭 시도 {attempt}/3");
                bool actionSucceeded = false;
                try
                {
                    var radioItem = _driver.FindElement(By.CssSelector(".w2radio_item_0"));
                    new Actions(_driver).MoveToElement(radioItem).Click().Perform();
                    if (log != null) log($"   [개인정보확인] Actions(.w2radio_item_0) 클릭");
                    actionSucceeded = true;
                }
                catch { }

                if (!actionSucceeded)
                {
                    try
                    {
                        var result = ((IJavaScriptExecutor)_driver).ExecuteScript(@"
                            var el = document.querySelector('.w2radio_item_0');
                            if (!el) return 'item0_not_found';
                            el.scrollIntoView({block:'center'});
                            el.click();
                            var input = el.querySelector('input[type=""radio""]');
                            if (input) input.click();
                            return 'js_click_ok';
                        ");
                        if (log != null) log($"   [개인정보확인] JS click: {result}");
                    }
                    catch (Exception ex) { if (log != null) log($"   [개인정보확인] JS 오류: {ex.Message}"); }
                }

                Thread.Sleep(800);
                if (IsPrivacyPublicSelected(log)) { if (log != null) log($"   [개인정보확인]  시도 {attempt}: 공개 선택 확인됨"); return; }
                if (log != null) log($"   [개인정보확인] [경고] 시도 {attempt}: 클릭 후 상태 미변경");
            }
            if (log != null) log($"   [개인정보확인] [실패] 3회 후에도 상태 불확실 → HandlePrivacyPopup으로 진행");
        }
    }
}
