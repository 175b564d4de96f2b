/*
 * Steers a Selenium browser session through the pop-ups that appear while fetching a report. It
 * picks the disclosure radio option and confirms it, follows whichever window then opens, dumps
 * page diagnostics, clears stray alerts, layer pop-ups and extra windows, and drives the report
 * viewer toolbar through save or print until a file lands in the download folder. All methods
 * share the partial class's _driver and _mainWindowHandle, and several leave the driver focused on
 * another window or frame, so a caller must know which context it ends in. Each stage tries a
 * precise locator, then a looser one, then a script, and last ExecuteCdpPrintToPdf or
 * TrySaveButtonOrCdp. Errors are mostly caught and reported through the optional log callback,
 * which each log call null-checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OpenQA.Selenium;

namespace TaxAutoDown
{
    public partial class HometaxBot : IHometaxBotService, IDisposable
    {
        // 개인정보 팝업 제어 — 확인 버튼 클릭 → 새 창 대기 → 인쇄절차 고도화(1500ms 최소대기)
        private void HandlePrivacyPopup(Action<string> log)
        {
            // One script executor serves every stage below; it runs in whatever window or frame
            // the driver is focused on at that moment.
            var js = (IJavaScriptExecutor)_driver;
            var prevWindowHandle = _driver.CurrentWindowHandle;
            try
            {
                if (log != null) log("   [개인정보] 라디오 '개인정보 공개' 선택 중...");

                // Only stages 2 and 3 check this flag. Stage 1 runs even after stage 0 succeeds,
                // so it can click a matching item a second time.
                bool radioClicked = false;

                // ★ 0순위: .w2radio_item_0 직접 JS+Selenium 이중 클릭 (DevTools 확인)
                try
                {
                    // FindElement throws when no element has this class; the catch at the end of
                    // this block logs it and leaves radioClicked false.
                    var item0 = _driver.FindElement(By.CssSelector(".w2radio_item_0"));
                    // Centring the element before the Actions move keeps the pointer target inside
                    // the viewport. The 150 ms pause lets the scroll settle first.
                    js.ExecuteScript("arguments[0].scrollIntoView({block:'center'});", item0);
                    Thread.Sleep(150);
                    // Selenium Actions 클릭을 먼저 시도 (WEBSQUARE 네이티브 이벤트 발생)
                    try
                    {
                        // Actions sends a real pointer move and click. If it throws, the catch
                        // falls back to a DOM click() through script, which raises only the click
                        // event.
                        new OpenQA.Selenium.Interactions.Actions(_driver)
                            .MoveToElement(item0).Click().Perform();
                        if (log != null) log("   [개인정보] Actions(.w2radio_item_0) 클릭");
                    }
                    catch
                    {
                        js.ExecuteScript("arguments[0].click();", item0);
                        if (log != null) log("   [개인정보] JS(.w2radio_item_0) 클릭 (Actions 실패 폴백)");
                    }
                    // The radio state is read only for the log and does not change the flow. The
                    // flag is set on the next line whichever click path ran, without checking this
                    // state.
                    if (log != null) log("   [개인정보] 0순위 클릭 후 상태: " + IsPrivacyPublicSelectedRaw());
                    radioClicked = true;
                }
                catch (Exception ex0) { if (log != null) log("   [개인정보] 0순위 실패: " + ex0.Message); }

                // 1순위: .w2radio_item Selenium 텍스트 탐색
                try
                {
                    // FindElements returns an empty list rather than throwing, so when nothing
                    // matches the loop simply does nothing.
                    var items = _driver.FindElements(By.CssSelector(".w2radio_item"));
                    foreach (var itm in items)
                    {
                        // A stale or hidden item throws here and is skipped by the empty catch,
                        // and the loop moves on to the next one.
                        try
                        {
                            string txt = itm.Text.Trim();
                            // The text must contain the disclosure label and must not contain
                            // '비공개', so an element whose text covers both choices is skipped.
                            if (txt.Contains("개인정보 공개") && !txt.Contains("비공개"))
                            {
                                new OpenQA.Selenium.Interactions.Actions(_driver)
                                    .MoveToElement(itm).Click().Perform();
                                if (log != null) log("   [개인정보] Selenium Actions(item) 클릭: '" + txt + "'");
                                radioClicked = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex1) { if (log != null) log("   [개인정보] item 탐색 실패: " + ex1.Message); }

                // 2순위: .w2radio_label Selenium 텍스트 탐색
                if (!radioClicked)
                {
                    try
                    {
                        // This stage runs only if stages 0 and 1 both failed. It matches the label
                        // text exactly, which is stricter than the substring test in stage 1.
                        var labels = _driver.FindElements(By.CssSelector(".w2radio_label"));
                        foreach (var lbl in labels)
                        {
                            try
                            {
                                string txt = lbl.Text.Trim();
                                if (txt == "개인정보 공개")
                                {
                                    new OpenQA.Selenium.Interactions.Actions(_driver)
                                        .MoveToElement(lbl).Click().Perform();
                                    if (log != null) log("   [개인정보] Selenium Actions(label) 클릭: '" + txt + "'");
                                    radioClicked = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex2) { if (log != null) log("   [개인정보] label 탐색 실패: " + ex2.Message); }
                }

                // 3순위: JS 이중 클릭 폴백
                if (!radioClicked)
                {
                    // The script clicks the inner radio input of the first matching item, or the
                    // item itself if it has no input. Failing that, it clicks .w2radio_item_1.
                    // Otherwise it returns a dump such as '0:text|1:text' of the item texts. The
                    // result is only logged; radioClicked is not updated.
                    var clickResult = js.ExecuteScript(@"
                        var items = document.querySelectorAll('.w2radio_item');
                        for (var i = 0; i < items.length; i++) {
                            var text = (items[i].textContent || '').trim();
                            if (text.indexOf('개인정보 공개') >= 0 && text.indexOf('비공개') < 0) {
                                var input = items[i].querySelector('input[type=""radio""]');
                                if (input) { input.click(); return 'JS input click: ' + text.substring(0,20); }
                                items[i].click();
                                return 'JS item click: ' + text.substring(0,20);
                            }
                        }
                        var item1 = document.querySelector('.w2radio_item_1');
                        if (item1) { item1.click(); return 'JS item_1 click'; }
                        var dump = [];
                        document.querySelectorAll('.w2radio_item').forEach(function(el,i) {
                            dump.push(i+':'+(el.textContent||'').trim().substring(0,15));
                        });
                        return 'not_found. dump=[' + dump.join('|') + ']';
                    ");
                    if (log != null) log($"   [개인정보] JS 폴백 결과: {clickResult}");
                }

                // Gives the page DelayShort to reflect the click before the state is logged and
                // the confirm button is pressed.
                Thread.Sleep(DelayShort);
                if (log != null) log("   [개인정보]  확인 클릭 직전 라디오 상태: " + IsPrivacyPublicSelectedRaw());

                // 확인/적용 버튼 클릭
                if (log != null) log("   [개인정보] 확인 버튼 클릭 중...");
                // The window count is taken before the confirm click, so the SmartWait below sees
                // any change: a window opening or one closing.
                int winCountBeforeConfirm = _driver.WindowHandles.Count;
                // Clicks the first button, link or button input, in document order, whose text
                // contains any target word. An earlier element containing '확인' wins over a later
                // '신고서 보기'.
                var confirmResult = js.ExecuteScript(@"
                    var btns = document.querySelectorAll('button, a, input[type=""button""]');
                    var targets = ['확인', '적용', '신고서보기', '신고서 보기'];
                    for (var i = 0; i < btns.length; i++) {
                        var text = (btns[i].textContent || btns[i].value || '').trim();
                        for (var j = 0; j < targets.length; j++) {
                            if (text.indexOf(targets[j]) >= 0) { btns[i].click(); return 'confirm clicked: [' + btns[i].tagName + '] ' + text; }
                        }
                    }
                    return 'confirm_not_found';
                ");
                if (log != null) log($"   [개인정보] 확인 버튼 결과: {confirmResult}");

                // ★ SmartWait: 자연스러운 창 오픈 대기
                SmartWait(() => _driver.WindowHandles.Count != winCountBeforeConfirm, DelayPopupOpen, log, "개인정보 확인 후 창 변화");

                // 새 창 확인
                int popupCount = 0;
                // The SmartWait result above is not used, so this block always runs, whether or
                // not a window appeared before the timeout.
                try
                {
                    // This throw is on purpose: a dead browser goes to the catch below, which
                    // tries to recover on the main window.
                    if (!IsBrowserAlive) throw new InvalidOperationException("브라우저가 응답하지 않습니다.");
                    popupCount = _driver.WindowHandles.Count;
                    if (log != null) log($"   [개인정보] 확인 후 창 수: {popupCount}개");
                }
                catch
                {
                    // The focused window may have closed after the confirm, so the driver is
                    // pointed back at the main window before the count is read again.
                    if (log != null) log("   [개인정보] [경고] 현재 창이 닫혔습니다. 메인 창으로 복귀...");
                    try { _driver.SwitchTo().Window(_mainWindowHandle); } catch { }
                    // 메인 복귀 후 실제 창 수 확인
                    try { popupCount = _driver.WindowHandles.Count; } catch { popupCount = 1; }
                    if (log != null) log($"   [개인정보] 메인 복귀 후 창 수: {popupCount}개");
                }

                // Three or more windows: the last handle in WindowHandles is taken. Two: the
                // single non-main window. Fewer: stay on the main window. Example: main, an
                // earlier pop-up and the report window give 3, so Last() is used.
                if (popupCount >= 3)
                {
                    string newWindow = _driver.WindowHandles.Last();
                    // If the last handle is already the focused window, no switch and no waits
                    // happen.
                    if (newWindow != _driver.CurrentWindowHandle)
                    {
                        _driver.SwitchTo().Window(newWindow);
                        // Waits at least 1500 ms and at most DelayPopupRender for any iframe to
                        // exist. Lookup errors count as not ready, so a page still loading cannot
                        // abort the wait.
                        SmartWaitWithMin(() =>
                        {
                            try { return _driver.FindElements(By.TagName("iframe")).Count > 0; }
                            catch { return false; }
                        }, 1500, DelayPopupRender, log, "신고서 ClipReport 준비");
                        // After the frame check, WaitForServerDelay gets 60000 as its limit before
                        // the title is logged.
                        WaitForServerDelay(log, 60000);
                        if (log != null) log("   [개인정보] 새 팝업으로 전환 완료 - 제목: " + _driver.Title);
                    }
                }
                else if (popupCount == 2)
                {
                    // With exactly two handles, the first one that is not the main window is the
                    // only pop-up, and the loop breaks after it.
                    foreach (var h in _driver.WindowHandles)
                    {
                        if (h != _mainWindowHandle)
                        {
                            _driver.SwitchTo().Window(h);
                            SmartWaitWithMin(() =>
                            {
                                try { return _driver.FindElements(By.TagName("iframe")).Count > 0; }
                                catch { return false; }
                            }, 1500, DelayPopupRender, log, "신고서 ClipReport 준비");
                            WaitForServerDelay(log, 60000);
                            if (log != null) log("   [개인정보] 팝업으로 전환 완료 - 제목: " + _driver.Title);
                            break;
                        }
                    }
                }
                else
                {
                    // Reached when the count is 0 or 1, including the fallback value of 1 from the
                    // recovery catch.
                    if (log != null) log("   [개인정보] [경고] 팝업이 모두 닫혔습니다. 메인 창에서 계속합니다.");
                    _driver.SwitchTo().Window(_mainWindowHandle);
                }
            }
            catch (Exception ex)
            {
                // Any error not caught by a stage ends here. Focus goes back to the main window so
                // later steps do not run against a closed pop-up.
                if (log != null) log("   [개인정보] 처리 오류: " + ex.Message);
                try { _driver.SwitchTo().Window(_mainWindowHandle); } catch { }
            }
        }

        // ★ 팝업 진단 정보 덤프
        private void LogPopupDebugInfo(Action<string> log)
        {
            var js = (IJavaScriptExecutor)_driver;
            try
            {
                // Each diagnostic goes to the log only. Nothing here changes page state apart from
                // running read-only scripts.
                if (log != null) log($"   [DEBUG] URL: {_driver.Url}");
                if (log != null) log($"   [DEBUG] Title: {_driver.Title}");
                if (log != null) log($"   [DEBUG] WindowHandles: {_driver.WindowHandles.Count}개");

                // JS 함수 존재 여부 확인
                var fnCheck = js.ExecuteScript(@"
                    var funcs = {};
                    funcs.fn_print = (typeof fn_print === 'function');
                    funcs.fn_showJuminNo = (typeof fn_showJuminNo === 'function');
                    funcs.fn_save = (typeof fn_save === 'function');
                    funcs.fn_download = (typeof fn_download === 'function');
                    return JSON.stringify(funcs);
                ");
                // The script reports, as a JSON object of booleans, whether four page-level
                // functions exist as functions in the current window.
                if (log != null) log($"   [DEBUG] JS함수: {fnCheck}");

                // 페이지 내 버튼/링크/제목 요소 덤프
                var debugInfo = js.ExecuteScript(@"
                    var results = [];
                    var tags = document.querySelectorAll('h2, a, button, input[type=""button""]');
                    for (var i = 0; i < tags.length; i++) {
                        var t = (tags[i].innerText || tags[i].textContent || tags[i].value || '').trim();
                        if (t.length > 0 && t.length < 80) {
                            var info = tags[i].tagName;
                            if (tags[i].id) info += '#' + tags[i].id;
                            if (tags[i].className) info += '.' + (tags[i].className+'').split(' ')[0];
                            if (tags[i].getAttribute('onclick')) info += ' onclick=' + tags[i].getAttribute('onclick').substring(0,40);
                            results.push('[' + info + '] ' + t.substring(0,60));
                        }
                    }
                    return results.slice(0,40).join('\n');
                ");
                // The dump lists h2, link and button elements whose trimmed text is 1 to 79
                // characters. Each entry gives the tag, id, first class token, the first 40
                // characters of any onclick and the first 60 of the text, up to 40 entries.
                if (log != null) log($"   [DEBUG] 주요 요소:\n{debugInfo}");

                // 다운로드 폴더 파일 수
                int fileCount = GetDownloadFileCount();
                // The file count comes from GetDownloadFileCount for the folder in
                // _downloadDirectory, so it can be compared with counts taken around a download.
                if (log != null) log($"   [DEBUG] 다운로드 폴더 파일 수: {fileCount}개 ({_downloadDirectory})");

                // iframe 목록
                var iframeInfo = js.ExecuteScript(@"
                    var iframes = document.querySelectorAll('iframe');
                    var info = 'iframe 수: ' + iframes.length;
                    for (var i = 0; i < iframes.length; i++) {
                        info += '\n  [' + i + '] id=' + (iframes[i].id || 'none') + ' src=' + (iframes[i].src || 'none').substring(0,80);
                    }
                    return info;
                ");
                // Iframe sources are cut to 80 characters, and 'none' stands in for a missing id
                // or src.
                if (log != null) log($"   [DEBUG] {iframeInfo}");
            }
            catch (Exception debugEx)
            {
                if (log != null) log($"   [DEBUG] 디버그 정보 수집 오류: {debugEx.Message}");
            }
        }

        // ★★★ 돌발 팝업/창/Alert 선제 제거 시스템 ★★★
        private bool DismissJsAlert(Action<string> log)
        {
            try
            {
                // Switching to an alert throws NoAlertPresentException when none is open; that is
                // mapped to false. Only an alert that was accepted returns true.
                var alert = _driver.SwitchTo().Alert();
                string msg = alert.Text ?? "";
                // Math.Min keeps Substring in range, so a message shorter than 60 characters is
                // logged whole. A null text was already replaced by an empty string.
                if (log != null) log($"  [팝업방어] JS Alert 감지: '{msg.Substring(0, Math.Min(msg.Length, 60))}'");
                alert.Accept();
                if (log != null) log("  [팝업방어] JS Alert → 확인 클릭");
                return true;
            }
            catch (NoAlertPresentException) { return false; }
            catch (Exception e)
            {
                if (log != null) log($"  [팝업방어] JS Alert 처리 오류: {e.Message}");
                return false;
            }
        }

        private int DismissLayerPopups(Action<string> log)
        {
            int closed = 0;
            try
            {
                // Layer close buttons are searched in the top document, not inside whatever frame
                // is focused.
                _driver.SwitchTo().DefaultContent();
                // Every visible match of every selector in LayerCloseSelectors is clicked through
                // script, with a DelayAfterPopupClickMs pause after each. Hidden matches are
                // skipped.
                foreach (var selector in LayerCloseSelectors)
                {
                    try
                    {
                        var closeBtns = _driver.FindElements(By.CssSelector(selector));
                        foreach (var btn in closeBtns)
                        {
                            try
                            {
                                if (!btn.Displayed) continue;
                                if (log != null) log($"  [팝업방어] 레이어 닫기 버튼 감지 ({selector})");
                                var js = (IJavaScriptExecutor)_driver;
                                js.ExecuteScript("arguments[0].click();", btn);
                                Thread.Sleep(DelayAfterPopupClickMs);
                                // The count is of clicks made, not of layers confirmed closed. An
                                // error on one button or selector is swallowed, so the method
                                // still returns the clicks made so far.
                                closed++;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return closed;
        }

        /// <summary>
        /// Closes every window except the main window and the optional expectedHandle, and returns
        /// how many it closed.
        /// </summary>
        private int DismissUnexpectedWindows(Action<string> log, string expectedHandle = null)
        {
            int handled = 0;
            try
            {
                // The handle list is copied first because Close changes WindowHandles during the
                // loop.
                var currentHandles = _driver.WindowHandles.ToList();
                foreach (var h in currentHandles)
                {
                    if (h == _mainWindowHandle) continue;
                    if (expectedHandle != null && h == expectedHandle) continue;
                    try
                    {
                        _driver.SwitchTo().Window(h);
                        string title = _driver.Title ?? "";
                        if (log != null) log($"  [팝업방어] 예상치 못한 창 감지: '{title}' → 닫기");
                        // Close shuts the focused window and leaves the driver on a dead handle,
                        // which is why focus is moved back after the loop.
                        _driver.Close();
                        handled++;
                    }
                    catch { }
                }
                // Focus returns to the main window only if at least one window was closed.
                // Example: main, the expected pop-up and two stray windows give 2, then a switch
                // to main.
                if (handled > 0) _driver.SwitchTo().Window(_mainWindowHandle);
            }
            catch { }
            return handled;
        }

        public int DismissAllUnexpectedPopups(Action<string> log, string expectedWindowHandle = null)
        {
            int total = 0;
            // The alert is handled first, because an open alert makes WebDriver reject other
            // commands with UnhandledAlertException.
            if (DismissJsAlert(log)) total++;
            try
            {
                // The layer sweep runs on the main window. After this method, focus is normally on
                // the main window's top document.
                _driver.SwitchTo().Window(_mainWindowHandle);
                total += DismissLayerPopups(log);
            }
            catch { }
            // The sum counts alerts, layer clicks and closed windows. Example: one alert, two
            // layers and one window give 4 and the summary line is logged.
            total += DismissUnexpectedWindows(log, expectedWindowHandle);
            if (total > 0 && log != null) log($"  [팝업방어] 총 {total}건 돌발 팝업 처리 완료");
            return total;
        }

        // ★ ClipReport 뷰어 저장/인쇄 처리 (DefaultContent 저장 버튼 우선 + kiosk 불필요)
        private void ProcessClipReportPopup(IWebElement btnToClick, string finalFileName, Action<string> log)
        {
            // The window count is taken before the click, so the wait below can detect the viewer
            // window opening.
            int winsBefore = _driver.WindowHandles.Count;
            try
            {
                var js = (IJavaScriptExecutor)_driver;
                // Scroll and click run in one script call. If the script fails, a native WebDriver
                // click is tried, and an error from that click is not caught here.
                js.ExecuteScript("arguments[0].scrollIntoView({block:'center'}); arguments[0].click();", btnToClick);
            }
            catch { btnToClick.Click(); }

            // The wait result is ignored: SwitchToPopup and the viewer handling run even if no new
            // window appeared within DelayPrintPopup + 2000.
            SmartWait(() => _driver.WindowHandles.Count > winsBefore, DelayPrintPopup + 2000, null, "");
            SwitchToPopup(null);

            ProcessClipReportPopupAfterSwitch(finalFileName, log);
        }

        private void ProcessClipReportPopupAfterSwitch(string finalFileName, Action<string> log)
        {
            try
            {
                if (log != null) log($" - [{finalFileName}] ClipReport 뷰어 로딩 대기 중...");
                // The file count and time are taken before any click, so WaitForFileDownload
                // compares against them and looks only for a file that arrives afterwards.
                int baseCount = SnapshotFileCount();
                var baseTime = SnapshotTime();

                // If WaitForClipReportToolbar reports success, the buttons are found again in the
                // top document. Otherwise the diagnostic and CDP branch runs.
                if (WaitForClipReportToolbar(finalFileName, log))
                {
                    if (log != null) log($" - [{finalFileName}] DefaultContent에서 직접 저장/인쇄 버튼 클릭...");

                    _driver.SwitchTo().DefaultContent();
                    // Both XPaths match by class substring, so either class name variant is found.
                    var saveBtn = FindClickableElement("//*[contains(@class, 'report_menu_save_button') or contains(@class, 'report_menu_save')]");
                    var printBtn = FindClickableElement("//*[contains(@class, 'report_menu_print_button') or contains(@class, 'report_menu_print')]");
                    // Save is preferred over print. Print is used only when no save button is
                    // found, and CDP only when neither is found.
                    if (saveBtn != null)
                    {
                        if (log != null) log($" - [{finalFileName}]  저장(Save) 버튼 클릭 (kiosk 불필요)");
                        // A native click comes first; a script click is the fallback when the
                        // native click throws.
                        try { saveBtn.Click(); }
                        catch { ((IJavaScriptExecutor)_driver).ExecuteScript("arguments[0].click();", saveBtn); }
                        Thread.Sleep(DelayPopupRender);

                        try
                        {
                            var pdfOption = FindClickableElement("//option[contains(text(), 'PDF')] | //input[@value='PDF']");
                            // If a PDF choice appears it is picked, then a '확인' button is clicked
                            // if one is present. A missing option or button is not an error.
                            if (pdfOption != null) { pdfOption.Click(); Thread.Sleep(DelayAfterPopupClickMs); var confirm = FindClickableElement("//button[normalize-space()='확인'] | //input[@value='확인']"); if (confirm != null) { confirm.Click(); Thread.Sleep(DelayPopupRender); } }
                        }
                        catch { }

                        // The polled predicate keeps trying to click a '저장' button in the pop-up
                        // until it succeeds or DelaySavePopup runs out.
                        SmartWait(() => TryClickPopupButtonSilent("저장"), DelaySavePopup, log, $"ClipReport 저장 팝업");
                    }
                    else if (printBtn != null)
                    {
                        if (log != null) log($" - [{finalFileName}] 저장 버튼 없음 → 인쇄 버튼 시도");
                        try { printBtn.Click(); } catch { ((IJavaScriptExecutor)_driver).ExecuteScript("arguments[0].click();", printBtn); }
                        Thread.Sleep(DelayPopupRender);
                        SmartWait(() => TryClickPopupButtonSilent("저장"), DelaySavePopup, log, $"ClipReport 인쇄→저장");
                    }
                    else
                    {
                        if (log != null) log($" - [{finalFileName}] [경고] toolbar 버튼 재탐색 실패 → CDP fallback");
                        ExecuteCdpPrintToPdf(finalFileName, log);
                    }
                }
                else
                {
                    if (log != null) log($" - [{finalFileName}] [실패] ClipReport toolbar 버튼을 찾을 수 없습니다.");
                    try
                    {
                        _driver.SwitchTo().DefaultContent();
                        var frames = _driver.FindElements(By.TagName("iframe"));
                        if (log != null) log($" - [{finalFileName}] [DEBUG] iframe 수: {frames.Count}개");
                        // Each iframe is entered to log up to 15 of its buttons, links and images,
                        // then left again. The frame list was found in the top document, so each
                        // switch must start from there.
                        foreach (var f in frames)
                        {
                            try
                            {
                                string fId = f.GetAttribute("id") ?? "no-id";
                                string fName = f.GetAttribute("name") ?? "";
                                string fSrc = f.GetAttribute("src") ?? "";
                                if (log != null) log($"   [DEBUG] iframe id='{fId}' name='{fName}' src='{fSrc.Substring(0, Math.Min(fSrc.Length, 80))}'");
                                _driver.SwitchTo().Frame(f);
                                var els = ((IJavaScriptExecutor)_driver).ExecuteScript(@"
                                    var els = document.querySelectorAll('button, a, img, input[type=""button""]');
                                    var info = [];
                                    for (var i = 0; i < els.length && i < 15; i++) {
                                        var el = els[i];
                                        var cls = (el.className || '').substring(0, 60);
                                        var text = (el.innerText || el.alt || el.title || el.value || '').trim().substring(0, 30);
                                        info.push(el.tagName + ' cls=[' + cls + '] text=[' + text + ']');
                                    }
                                    return info.length > 0 ? info.join('\n') : '(빈 iframe)';
                                ");
                                if (log != null) log($"   [DEBUG] iframe '{fId}' 내부:\n{els}");
                                _driver.SwitchTo().DefaultContent();
                            }
                            catch (Exception ife)
                            {
                                if (log != null) log($"   [DEBUG] iframe 접근 실패: {ife.Message.Substring(0, Math.Min(ife.Message.Length, 100))}");
                                // Returning to the top document after a failed frame keeps the
                                // next iteration's frame switch valid.
                                try { _driver.SwitchTo().DefaultContent(); } catch { }
                            }
                        }
                    }
                    catch { }

                    if (log != null) log($" - [{finalFileName}] CDP fallback 사용");
                    ExecuteCdpPrintToPdf(finalFileName, log);
                }

                // The download wait gets 15 as its limit and its result is not used.
                // RenameLatestFile and the 'saved' log line run even if no new file was seen.
                WaitForFileDownload(15, baseCount, baseTime);
                RenameLatestFile(finalFileName, log);
                if (log != null) log($" - [{finalFileName}] 저장 완료");

                // After a normal finish, ClosePopupAndReturn closes the viewer. Any error in this
                // method goes to SafeReturnToMain instead.
                ClosePopupAndReturn();
            }
            catch (Exception ex)
            {
                if (log != null) log($" - [{finalFileName}] [실패] ClipReport 처리 오류: {ex.Message}");
                SafeReturnToMain();
            }
        }

        // ★ 저장 버튼 클릭 + PDF 옵션/확인 처리
        private bool ClickSaveAndConfirm(IWebElement saveBtn, string context, Action<string> log)
        {
            // Returns true as soon as the save click succeeds, whether or not a PDF option or
            // confirm button is found. False means only that the click itself threw.
            try
            {
                saveBtn.Click();
                Thread.Sleep(DelayPopupRender);

                try
                {
                    // This locator is broader than the one in ProcessClipReportPopupAfterSwitch:
                    // any element whose text contains 'PDF' can be picked.
                    var pdfOption = FindClickableElement("//*[contains(text(), 'PDF')] | //option[contains(text(), 'PDF')] | //input[@value='PDF']");
                    if (pdfOption != null) { pdfOption.Click(); Thread.Sleep(500); }

                    // A confirm button may read '확인', '저장' or 'OK'. After clicking it the method
                    // waits DelayPrintPopup.
                    var confirmBtn = FindClickableElement("//button[contains(text(), '확인') or contains(text(), '저장') or contains(text(), 'OK')] | //input[@value='확인' or @value='저장']");
                    if (confirmBtn != null) { confirmBtn.Click(); Thread.Sleep(DelayPrintPopup); }
                }
                catch { }

                if (log != null) log($" - [{context}]  저장 버튼 클릭 완료");
                return true;
            }
            catch (Exception e)
            {
                if (log != null) log($" - [{context}] 저장 버튼 클릭 실패: {e.Message}");
                return false;
            }
        }

        // ★ ClipReport 인쇄 팝업 안내/확인창 선제 닫기 (취소/닫기/확인)
        private void DismissClipReportPrintPopups(Action<string> log)
        {
            // Makes at most three rounds. Each waits 500 ms and clicks the first displayed,
            // enabled 취소, 닫기 or 확인 button, and the loop stops at the first round that finds none
            // or hits an error. Example: two stacked notices give two clicks, then the third round
            // breaks.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    Thread.Sleep(500);
                    var guideBtn = _driver.FindElements(By.XPath("//button[normalize-space()='취소'] | //button[normalize-space()='닫기'] | //input[@value='취소'] | //input[@value='닫기'] | //button[normalize-space()='확인']"))
                                          .FirstOrDefault(b => { try { return b.Displayed && b.Enabled; } catch { return false; } });
                    if (guideBtn != null)
                    {
                        if (log != null) log($"   -> 인쇄 안내 팝업 닫기 (시도 {i + 1})");
                        guideBtn.Click();
                        Thread.Sleep(500);
                    }
                    else break;
                }
                catch { break; }
            }
        }

        // ★ 리포트 뷰어 iframe 순회 탐색 → 인쇄 버튼 → 팝업 인쇄버튼 → 저장 버튼 순 클릭
        private void ClickPrintButton(Action<string> log)
        {
            // ── 1단계: reportFrame 이름의 iframe(element ref)으로 정확히 진입 ──
            if (log != null) log($"   [인쇄] 1단계: 리포트 뷰어 iframe 탐색...");
            // The search for the viewer frame starts from the top document so an earlier frame
            // focus does not hide it.
            _driver.SwitchTo().DefaultContent();

            bool inReportFrame = false;
            {
                var topFrames = _driver.FindElements(By.TagName("iframe"));
                if (log != null) log($"   [인쇄] 최상위 iframe 수: {topFrames.Count}개");
                foreach (var f in topFrames)
                {
                    try
                    {
                        string fName = f.GetAttribute("name") ?? "";
                        string fId = f.GetAttribute("id") ?? "";
                        if (log != null) log($"   [인쇄]   iframe id='{fId}' name='{fName}'");
                        // The first iframe whose name starts with 'reportFrame', ignoring case, is
                        // entered. Frames after it are not inspected.
                        if (fName.StartsWith("reportFrame", StringComparison.OrdinalIgnoreCase))
                        {
                            _driver.SwitchTo().Frame(f);
                            if (log != null) log($"   [인쇄]  reportFrame 진입 (element ref): id='{fId}'");
                            inReportFrame = true;
                            break;
                        }
                    }
                    catch (Exception ex) { if (log != null) log($"   [인쇄]   iframe 접근 실패: {ex.Message}"); }
                }
            }

            // reportFrame 못 찾으면 재귀 탐색 폴백
            if (!inReportFrame)
            {
                // Focus is reset to the top document so SwitchToReportViewerIframe starts its
                // search from there.
                _driver.SwitchTo().DefaultContent();
                if (log != null) log($"   [인쇄] reportFrame 없음 → 버튼 감지 순회 탐색...");
                inReportFrame = SwitchToReportViewerIframe(log);
            }

            if (!inReportFrame)
            {
                if (log != null) log($"   [인쇄] [실패] 리포트 뷰어 iframe을 찾을 수 없습니다.");
                // With no viewer frame, control hands off to TrySaveButtonOrCdp and the print path
                // ends.
                TrySaveButtonOrCdp(log);
                return;
            }

            // ── toolbar 인쇄 버튼 클릭 ──
            bool printToolbarClicked = false;
            // Matches any element whose class contains the print menu name. The first one is
            // clicked without a visibility check.
            var printEls = _driver.FindElements(By.CssSelector("[class*='report_menu_print']"));
            if (log != null) log($"   [인쇄] toolbar 인쇄 버튼: {printEls.Count}개");
            if (printEls.Count > 0)
            {
                try { printEls[0].Click(); } catch { ((IJavaScriptExecutor)_driver).ExecuteScript("arguments[0].click();", printEls[0]); }
                printToolbarClicked = true;
                if (log != null) log($"   [인쇄]  toolbar 인쇄 버튼 클릭 완료");
            }

            // This flag is false only when no print element was found at all, since the click
            // fallback has no failure branch.
            if (!printToolbarClicked)
            {
                if (log != null) log($"   [인쇄] toolbar 인쇄 버튼 없음 → 저장 버튼 대안으로 전환");
                TrySaveButtonOrCdp(log);
                return;
            }

            // ── 3단계: 인쇄방식 팝업 대기 ──
            if (log != null) log($"   [인쇄] 3단계: 인쇄방식 팝업 대기 (최대 {DelayPrintPopup}ms)...");
            // Each poll first tries the current context. It then re-enters the report iframe and
            // tries again, because the print-method dialog may render in another frame.
            bool printPopupHandled = SmartWait(() =>
            {
                if (TryClickPopupButtonSilent("인쇄")) return true;
                // 팝업이 새 창/iframe으로 왔을 가능성 → reportFrame 재진입 후 시도
                try { if (ReEnterReportIframe(null) && TryClickPopupButtonSilent("인쇄")) return true; } catch { }
                return false;
            }, DelayPrintPopup, log, "인쇄 팝업 버튼");
            if (printPopupHandled && log != null) log($"   [인쇄팝업]  인쇄 버튼 클릭 성공");

            // ── Selenium 직접 탐색 fallback ──
            if (!printPopupHandled)
            {
                try
                {
                    // Matches either a viewer-styled button or any button whose text is exactly
                    // '인쇄'. Only the first displayed and enabled one is clicked.
                    var seleniumPrintBtns = _driver.FindElements(By.XPath(
                        "//button[contains(@class,'report_view_button') and normalize-space()='인쇄'] | //button[normalize-space()='인쇄']"));
                    if (log != null) log($"   [인쇄팝업] Selenium '인쇄' 버튼: {seleniumPrintBtns.Count}개");
                    foreach (var b in seleniumPrintBtns)
                    {
                        try
                        {
                            if (b.Displayed && b.Enabled) { b.Click(); printPopupHandled = true; if (log != null) log($"   [인쇄팝업]  Selenium 인쇄 클릭 성공"); break; }
                        }
                        catch { }
                    }
                }
                catch (Exception seEx) { if (log != null) log($"   [인쇄팝업] Selenium 실패: {seEx.Message}"); }
            }

            // ── 이미지 좌표 CDP fallback (인쇄방식 창 캡처 → 좌표 추출) ──
            if (!printPopupHandled)
            {
                if (log != null) log($"   [인쇄팝업] DOM 실패 → 이미지 좌표 CDP 시도");
                // Switching to the top document before the screenshot means the image is taken of
                // the page window rather than of a frame context.
                try { _driver.SwitchTo().DefaultContent(); } catch { }
                Thread.Sleep(DelayShort);
                var screenshotPng = ((ITakesScreenshot)_driver).GetScreenshot().AsByteArray;
                try
                {
                    // A copy of the screenshot is saved under a debug subfolder of the download
                    // directory, named with the current time in HHmmss. Failure to write it is
                    // only logged.
                    string dbgDir = Path.Combine(_downloadDirectory, "debug");
                    Directory.CreateDirectory(dbgDir);
                    string ssPath = Path.Combine(dbgDir, $"debug_print_{DateTime.Now:HHmmss}.png");
                    File.WriteAllBytes(ssPath, screenshotPng);
                    if (log != null) log($"   [인쇄팝업] 스크린샷: {ssPath}");
                }
                catch (Exception sssEx) { if (log != null) log($"   [인쇄팝업] 스크린샷 저장 실패: {sssEx.Message}"); }

                // FindButtonPairLeftCoordinates looks for the button in the screenshot bytes. A
                // hit is clicked through ClickAtCoordinatesCDP and counted as handled, without
                // checking what the click did.
                var (printBtnX, printBtnY, printFound) = FindButtonPairLeftCoordinates(screenshotPng, log);
                if (printFound)
                {
                    if (log != null) log($"   [인쇄팝업]  좌표 발견 x={printBtnX}, y={printBtnY}");
                    ClickAtCoordinatesCDP(printBtnX, printBtnY, log);
                    printPopupHandled = true;
                }
            }

            // If all three ways of pressing the print-method button failed, the print path is
            // abandoned in favour of TrySaveButtonOrCdp.
            if (!printPopupHandled)
            {
                if (log != null) log($"   [인쇄팝업] [실패] 인쇄 팝업 버튼을 찾지 못했습니다. 저장 버튼 대안으로 전환합니다.");
                TrySaveButtonOrCdp(log);
                return;
            }

            // ── 4단계: 저장 팝업 대기 ──
            if (log != null) log($"   [인쇄안내] 4단계: 저장 팝업 대기 (최대 {DelaySavePopup}ms)...");
            // Each poll re-enters the report iframe before looking for '저장', since the save dialog
            // can replace the frame content.
            var saveHandled = SmartWait(() =>
            {
                try { ReEnterReportIframe(null); } catch { }
                return TryClickPopupButtonSilent("저장");
            }, DelaySavePopup, log, "저장 버튼");
            // On success the method waits 1000 ms and returns. Waiting for the file itself is left
            // to the caller.
            if (saveHandled) { if (log != null) log($"   [인쇄안내]  저장 클릭 완료 → 다운로드 대기..."); Thread.Sleep(1000); return; }

            // If '저장' did not appear in time, the report iframe is re-entered and
            // HandlePrintGuidePopup takes over the remaining dialogs.
            ReEnterReportIframe(log);
            HandlePrintGuidePopup(log);
        }
    }
}
