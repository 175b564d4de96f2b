/*
 * Locates and clicks the payment-slip (납부서) print controls on Hometax pages, follows the window
 * that opens, and saves the resulting ClipReport as a PDF under a given name. Searching for the
 * controls runs through the top document first and then each top-level iframe, so several methods
 * switch the shared driver context and either put it back on DefaultContent or leave it
 * deliberately. The usual order is to wait for the slip-list modal, count its print images,
 * capture the window count, click one print image by index, switch to the report window, and then
 * process the report. That last step uses file snapshots taken before any click to spot the new
 * download, then renames it. A separate helper reads the logged-in user's name from the page
 * header.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.DevTools;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Support.UI;
using static System.Net.Mime.MediaTypeNames;

namespace TaxAutoDown
{
    public partial class HometaxBot : IHometaxBotService, IDisposable
    {
        /// <summary>
        /// 홈택스는 납부서 버튼이 iframe 내부에 있을 수 있으므로
        /// 모든 iframe을 순회하여 data-col_id 후보로 버튼을 찾음
        /// 찾으면 DefaultContent 복귀 상태 유지 안 함 (iframe 안에 있으면 클릭 시 적용됨)
        /// </summary>
        private IWebElement? FindNapbuseoButtonInIframes(Action<string>? log)
        {
            // The outer catch covers a failed first switch or iframe lookup; in that case nothing
            // is found and the method falls through to return null.
            try
            {
                // Frame switching is always relative, so the search starts from the top document
                // to make sure every iframe found below is a direct child of it; nested iframes
                // are not entered.
                _driver!.SwitchTo().DefaultContent();
                var iframes = _driver.FindElements(By.TagName("iframe"));
                log?.Invoke($"  [납부서-iframe] 최상위 iframe {iframes.Count}개 탐색");

                foreach (var iframe in iframes)
                {
                    var iframeId = "no-id";
                    try
                    {
                        // The id is read only to label log lines; the name attribute or "no-id"
                        // stands in when it is missing.
                        iframeId = iframe.GetAttribute("id") ?? iframe.GetAttribute("name") ?? "no-id";
                        _driver.SwitchTo().Frame(iframe);

                        // tr[data-trindex] 기반으로 납부서 컬럼 탐색
                        var trs = _driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"));
                        log?.Invoke($"  [납부서-iframe] iframe[{iframeId}] 내 tr 수: {trs.Count}");

                        // Rows are scanned in document order and candidate columns in list order,
                        // so the first row holding any candidate column with a clickable child
                        // wins.
                        foreach (var tr in trs)
                        {
                            foreach (var col in NapbuseoColCandidates)
                            {
                                try
                                {
                                    // FindElement throws when a row lacks this column; the catch
                                    // below swallows that and moves on to the next candidate.
                                    var td = tr.FindElement(By.XPath($".//td[@data-col_id='{col}']"));
                                    // Within a matched cell a button is preferred, then a link,
                                    // then an image, so a cell that shows only an icon still
                                    // yields a clickable element.
                                    var btn = td.FindElements(By.TagName("button")).FirstOrDefault()
                                           ?? td.FindElements(By.TagName("a")).FirstOrDefault()
                                           ?? td.FindElements(By.TagName("img")).FirstOrDefault();
                                    if (btn != null)
                                    {
                                        log?.Invoke($"  [납부서-iframe]  iframe[{iframeId}]에서 data-col_id='{col}' 발견");
                                        // iframe 내부 요소 그대로 반환 (iframe 전환 상태 유지)
                                        return btn;
                                    }
                                }
                                catch { /* 이 iframe엔 없음 */ }
                            }
                        }

                        // Reached only when this iframe had no match; the context returns to the
                        // top document so the next Frame call resolves against it.
                        _driver.SwitchTo().DefaultContent();
                    }
                    catch
                    {
                        log?.Invoke($"  [납부서-iframe] iframe[{iframeId}] 탐색 중 오류 → DefaultContent 복귀");
                        // Any failure inside one iframe, such as a stale frame reference, skips
                        // that frame only; the loop goes on from the top document.
                        try { _driver.SwitchTo().DefaultContent(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"  [납부서-iframe] iframe 탐색 전체 실패: {ex.Message}");
                try { _driver!.SwitchTo().DefaultContent(); } catch { }
            }

            log?.Invoke("  [납부서-iframe] [실패] iframe 내부에서도 납부서 버튼 미발견");
            return null;
        }
        /// <summary>
        /// Waits in two stages and never fails: a missing modal title only logs a warning, and the
        /// result of the print-image wait is ignored, so callers continue either way.
        /// </summary>
        private void WaitForNapbuseoModal(Action<string>? log)
        {
            log?.Invoke("  [납부서] 납부서 목록 모달 대기 중...");
            // Matches either visible text or a title attribute containing "납부서 목록", with a limit
            // two seconds longer than the print-popup delay.
            if (!SmartWait(() =>
            {
                try
                {
                    return _driver!.FindElements(
                        By.XPath("//*[contains(text(),'납부서 목록')] | //*[contains(@title,'납부서 목록')]")
                    ).Count > 0;
                }
                catch { return false; }
            }, DelayPrintPopup + 2000, log, "납부서 목록 모달"))
            {
                log?.Invoke("  [납부서] [경고] 모달 텍스트 감지 실패 → 계속 진행");
            }

            // A short extra wait gives the modal's print images time to render before they are
            // counted or clicked.
            SmartWait(() =>
            {
                try { return _driver!.FindElements(By.CssSelector("img[src*='btn_print']")).Count > 0; }
                catch { return false; }
            }, 2000, log, "납부서 모달 버튼 로딩");
        }

        /// <summary>
        /// Returns how many slips the caller should try, always clamped to 1 or 2.
        /// </summary>
        private int CountNapbuseoModalPrintButtons(Action<string>? log)
        {
            try
            {
                // The script returns a JavaScript number; it is turned into a string and parsed,
                // and a null result falls back to "1".
                var raw = ((IJavaScriptExecutor)_driver!).ExecuteScript(
                    "return document.querySelectorAll('img[src*=\"btn_print\"]').length;")?.ToString() ?? "1";
                int count = int.TryParse(raw, out var n) ? n : 1;
                log?.Invoke($"  [납부서] 모달 내 btn_print 이미지 수: {count}");
                // Worked values: 0 images gives 1, 1 gives 1, 2 gives 2, 5 gives 2; an unparsable
                // result or a script exception also gives 1.
                return Math.Max(1, Math.Min(count, 2));  // 최대 2개
            }
            catch { return 1; }
        }

        /// <summary>
        /// Tries four click strategies in order and returns true as soon as one click is followed
        /// by more open windows than winCountBefore, so the caller must read the window count
        /// before calling. A click that opens no window does not stop the later strategies, which
        /// may click again.
        /// </summary>
        private bool ClickNapbuseoModalPrintButton(Action<string>? log, int winCountBefore, int napIdx = 0)
        {
            log?.Invoke($"  [납부서] 모달 내 프린터 버튼 클릭 시도... (napIdx={napIdx})");

            try
            {
                var js = (IJavaScriptExecutor)_driver!;

                // This diagnostic script only logs the image count and the first src; it has no
                // effect on which image is clicked.
                var diagResult = js.ExecuteScript(@"
                    var imgs = document.querySelectorAll('img[src*=""btn_print""]');
                    return 'btn_print 이미지 수: ' + imgs.length +
                           (imgs.length > 0 ? ' / src=' + imgs[0].getAttribute('src') : '');
                ")?.ToString() ?? "";
                log?.Invoke($"  [납부서] {diagResult}");

                // An out-of-range napIdx is clamped to the last image, for example napIdx 1 with a
                // single image clicks index 0, and napIdx 3 with two images clicks index 1.
                var scriptResult = js.ExecuteScript(@"
                    var imgs = document.querySelectorAll('img[src*=""btn_print""]');
                    if (imgs.length === 0) return 'not_found';
                    var idx = arguments[0];
                    if (idx >= imgs.length) idx = imgs.length - 1;
                    imgs[idx].click();
                    return 'clicked[idx=' + idx + '/' + imgs.length + ']: src=' + imgs[idx].getAttribute('src');
                ", napIdx)?.ToString() ?? "";
                log?.Invoke($"  [납부서] JS 클릭 결과: {scriptResult}");

                // A successful JS click alone is not enough; success requires a new window to
                // appear within the SmartWait limit of 3000.
                if (scriptResult.StartsWith("clicked"))
                {
                    if (SmartWait(() => _driver!.WindowHandles.Count > winCountBefore, 3000, null))
                    {
                        log?.Invoke("  [납부서]  JS 클릭 성공 + 새 창 확인");
                        return true;
                    }
                    log?.Invoke("  [납부서] [경고] JS 클릭됐으나 새 창 미감지 → 다음 방법 시도");
                }
            }
            catch (Exception ex) { log?.Invoke($"  [납부서] JS 클릭 오류: {ex.Message}"); }

            try
            {
                var imgs = _driver!.FindElements(By.XPath("//img[contains(@src,'btn_print')]")).ToList();
                log?.Invoke($"  [납부서] Selenium XPath btn_print 이미지: {imgs.Count}개");

                if (imgs.Count > 0)
                {
                    // Unlike the first method, an out-of-range index here falls back to the first
                    // image rather than the last.
                    var target = napIdx < imgs.Count ? imgs[napIdx] : imgs[0];
                    ((IJavaScriptExecutor)_driver!).ExecuteScript("arguments[0].click();", target);
                    if (SmartWait(() => _driver!.WindowHandles.Count > winCountBefore, 3000, null))
                    {
                        log?.Invoke("  [납부서]  Selenium+JS 클릭 성공 + 새 창 확인 (방법2)");
                        return true;
                    }
                    log?.Invoke("  [납부서] [경고] 방법2 클릭됐으나 새 창 미감지 → 다음 방법 시도");
                }
            }
            catch { }

            try
            {
                // A broader scan: any image whose src contains "print" in any form, then grid
                // images with class w2grid_image, in each case using napIdx if in range or else
                // index 0.
                var result = ((IJavaScriptExecutor)_driver!).ExecuteScript(@"
                    var allImgs = document.querySelectorAll('img');
                    var printImgs = [];
                    for (var i = 0; i < allImgs.length; i++) {
                        var src = allImgs[i].getAttribute('src') || '';
                        if (src.indexOf('print') >= 0) printImgs.push(allImgs[i]);
                    }
                    var idx = arguments[0];
                    if (printImgs.length > 0) {
                        var ti = idx < printImgs.length ? idx : 0;
                        printImgs[ti].click();
                        return 'clicked[scan:' + ti + ']: src=' + printImgs[ti].getAttribute('src');
                    }
                    var gridImgs = document.querySelectorAll('.w2grid_image');
                    if (gridImgs.length > 0) {
                        var gi = idx < gridImgs.length ? idx : 0;
                        gridImgs[gi].click();
                        return 'clicked[w2grid_image:' + gi + ']: ' + gridImgs.length + '개';
                    }
                    return 'not_found';
                ", napIdx)?.ToString() ?? "";
                log?.Invoke($"  [납부서] 방법3 결과: {result}");
                if (result.StartsWith("clicked"))
                {
                    if (SmartWait(() => _driver!.WindowHandles.Count > winCountBefore, 3000, null))
                    {
                        log?.Invoke("  [납부서]  방법3 클릭 후 새 창 확인");
                        return true;
                    }
                    log?.Invoke("  [납부서] [경고] 방법3 JS 클릭은 됐으나 새 창 미감지");
                }
            }
            catch { }

            // 방법4: iframe 내부 btn_print 탐색
            log?.Invoke("  [납부서] 방법1~3 실패 → iframe 내부 btn_print 탐색");
            // This last resort runs the same click logic inside each top-level iframe in turn,
            // stopping at the first frame whose click opens a window.
            try
            {
                _driver!.SwitchTo().DefaultContent();
                var iframes = _driver.FindElements(By.TagName("iframe"));
                log?.Invoke($"  [납부서-iframe] iframe {iframes.Count}개 탐색");
                foreach (var iframe in iframes)
                {
                    var iframeId = "no-id";
                    try
                    {
                        iframeId = iframe.GetAttribute("id") ?? iframe.GetAttribute("name") ?? "no-id";
                        _driver.SwitchTo().Frame(iframe);
                        var js = (IJavaScriptExecutor)_driver;
                        // This count includes grid images as well as btn_print images and is only
                        // logged.
                        var count = js.ExecuteScript(
                            "return document.querySelectorAll('img[src*=\"btn_print\"], .w2grid_image').length;");
                        log?.Invoke($"  [납부서-iframe] iframe[{iframeId}] btn_print 수: {count}");
                        var clickResult = js.ExecuteScript(@"
                            var imgs = document.querySelectorAll('img[src*=""btn_print""]');
                            var idx = arguments[0];
                            if (imgs.length > 0) {
                                var ti = idx < imgs.length ? idx : 0;
                                imgs[ti].click();
                                return 'clicked[idx=' + ti + ']: src=' + imgs[ti].getAttribute('src');
                            }
                            var gridImgs = document.querySelectorAll('.w2grid_image');
                            if (gridImgs.length > 0) {
                                var gi = idx < gridImgs.length ? idx : 0;
                                gridImgs[gi].click();
                                return 'clicked[w2grid_image:' + gi + ']';
                            }
                            return 'not_found';
                        ", napIdx)?.ToString() ?? "";
                        log?.Invoke($"  [납부서-iframe] iframe[{iframeId}] 클릭 결과: {clickResult}");
                        // The context returns to the top document before the window wait, so
                        // WindowHandles and later iframe switches start from a known state even
                        // when the click succeeded.
                        _driver.SwitchTo().DefaultContent();
                        if (clickResult.StartsWith("clicked"))
                        {
                            if (SmartWait(() => _driver!.WindowHandles.Count > winCountBefore, 3000, null))
                            {
                                log?.Invoke($"  [납부서]  iframe[{iframeId}] 클릭 후 새 창 확인");
                                return true;
                            }
                            log?.Invoke($"  [납부서] [경고] iframe[{iframeId}] 클릭됐으나 새 창 미감지");
                        }
                    }
                    catch
                    {
                        log?.Invoke($"  [납부서-iframe] iframe[{iframeId}] 탐색 오류 → DefaultContent 복귀");
                        try { _driver.SwitchTo().DefaultContent(); } catch { }
                    }
                }
            }
            catch (Exception ex2)
            {
                log?.Invoke($"  [납부서] iframe 탐색 전체 실패: {ex2.Message}");
                try { _driver!.SwitchTo().DefaultContent(); } catch { }
            }
            // Reached when no strategy produced a new window; the driver is left on the top
            // document.
            return false;
        }

        /// <summary>
        /// Only looks at the current window and frame; any script error counts as the popup being
        /// closed.
        /// </summary>
        private bool IsPrintGuidePopupOpen()
        {
            try
            {
                var js = (IJavaScriptExecutor)_driver!;
                // Reads the whole body text and matches either phrase anywhere in it, so a page
                // that merely mentions one of them also counts as the guide popup.
                var bodyText = js.ExecuteScript("return document.body ? document.body.innerText : '';")?.ToString() ?? "";
                return bodyText.Contains("인쇄 안내") || bodyText.Contains("Adobe Reader");
            }
            catch { return false; }
        }

        /// <summary>
        /// Leaves the driver on the first non-main window whose URL marks it as the ClipReport
        /// viewer, or on the last non-main window if none match. If only the main window is open,
        /// no switch is made.
        /// </summary>
        private void SwitchToNapbuseoClipReportWindow(Action<string>? log)
        {
            foreach (var wh in _driver!.WindowHandles)
            {
                // _mainWindowHandle must already be set; the main window is never a candidate.
                if (wh == _mainWindowHandle) continue;
                try
                {
                    _driver.SwitchTo().Window(wh);
                    var url = _driver.Url;
                    // The URL is cut to at most 80 characters for the log only; the full URL is
                    // still used for matching.
                    log?.Invoke($"  [납부서] 창 탐색: {url[..Math.Min(url.Length, 80)]}");

                    // A popup can open on about:blank before it navigates to the report, so the
                    // URL is polled with a limit of 10000 before matching; if it never changes,
                    // the blank URL simply fails the match below.
                    if (url == "about:blank" || string.IsNullOrEmpty(url))
                    {
                        log?.Invoke("  [납부서] ⏳ about:blank 감지 → 리다이렉트 대기 (최대 10초)");
                        SmartWait(() =>
                        {
                            try
                            {
                                var u = _driver!.Url;
                                return !string.IsNullOrEmpty(u) && u != "about:blank";
                            }
                            catch { return false; }
                        }, 10000, log, "납부서 about:blank 리다이렉트");
                        url = _driver.Url;
                        log?.Invoke($"  [납부서] 리다이렉트 후 URL: {url[..Math.Min(url.Length, 80)]}");
                    }

                    // Matching is a substring check, so any URL containing either fragment is
                    // accepted, and the driver stays on this window.
                    if (url.Contains("clipreport") || url.Contains("sesw.hometax"))
                    {
                        log?.Invoke("  [납부서]  ClipReport 창 전환 완료");
                        return;
                    }
                }
                catch { }
            }
            // The fallback picks the last handle in WindowHandles order.
            var popups = _driver!.WindowHandles.Where(h => h != _mainWindowHandle).ToList();
            if (popups.Count > 0)
            {
                _driver.SwitchTo().Window(popups.Last());
                log?.Invoke("  [납부서] [경고] ClipReport 미감지 → 마지막 팝업으로 전환");
            }
        }

        /// <summary>
        /// Saves the open report as finalFileName.pdf and always tries to return to the main
        /// window, through ClosePopupAndReturn on the normal path or SafeReturnToMain after an
        /// exception.
        /// </summary>
        private void ProcessNapbuseoClipReport(string finalFileName, Action<string>? log)
        {
            try
            {
                log?.Invoke($" - [{finalFileName}] 납부서 ClipReport 로딩 대기 중...");
                // The file count and time are taken before any click, so the later download wait
                // can tell a new file from files that were already in the folder.
                int baseCount = SnapshotFileCount();
                var baseTime = SnapshotTime();

                bool ready = WaitForClipReportToolbar(finalFileName, log);
                // The toolbar wait may leave the driver inside the report iframe; the toolbar
                // buttons are then looked up from the top document.
                _driver!.SwitchTo().DefaultContent();

                if (ready)
                {
                    var printBtn = FindClickableElement(
                        "//*[contains(@class,'report_menu_print_button') or contains(@class,'report_menu_print')]");
                    var saveBtn = FindClickableElement(
                        "//*[contains(@class,'report_menu_save_button') or contains(@class,'report_menu_save')]");

                    // Branches are tried in priority order: an already-open print guide popup,
                    // then the print button, then the save button, and a CDP print-to-PDF when
                    // neither button exists.
                    if (IsPrintGuidePopupOpen())
                    {
                        log?.Invoke($" - [{finalFileName}]  인쇄안내 팝업 감지 → HandlePrintGuidePopup");
                        HandlePrintGuidePopup(log);
                    }
                    else if (printBtn != null)
                    {
                        log?.Invoke($" - [{finalFileName}]  인쇄 버튼 클릭");
                        // A normal click that throws, for example because another element covers
                        // the button, is retried as a JavaScript click on the same element.
                        try { printBtn.Click(); } catch { ((IJavaScriptExecutor)_driver!).ExecuteScript("arguments[0].click();", printBtn); }

                        // Each poll first tries the current context, then re-enters the report
                        // iframe and tries again, because the print-method dialog can be rendered
                        // in either place.
                        bool handled = SmartWait(() =>
                        {
                            if (TryClickPopupButtonSilent("인쇄")) return true;
                            try { if (ReEnterReportIframe(null) && TryClickPopupButtonSilent("인쇄")) return true; } catch { }
                            return false;
                        }, DelayPrintPopup, log, "납부서 인쇄방식 선택");

                        // The last attempt for the print-method dialog clicks the first displayed
                        // and enabled button whose trimmed text is exactly "인쇄"; if none exists,
                        // the flow goes straight on to the save step.
                        if (!handled)
                        {
                            try
                            {
                                var inPopup = _driver!.FindElements(
                                    By.XPath("//button[contains(@class,'report_view_button') and normalize-space()='인쇄'] | //button[normalize-space()='인쇄']"));
                                log?.Invoke($" - [{finalFileName}] Selenium '인쇄' 버튼: {inPopup.Count}개");
                                foreach (var b in inPopup)
                                {
                                    try { if (b.Displayed && b.Enabled) { b.Click(); handled = true; log?.Invoke($" - [{finalFileName}]  Selenium 인쇄 클릭 성공"); break; } }
                                    catch { }
                                }
                            }
                            catch { }
                        }

                        log?.Invoke($" - [{finalFileName}] 인쇄방식 팝업: {(handled ? " 클릭" : "없음(스킵)")}");

                        // After printing, a "저장" button is expected; when none is clicked within
                        // the save delay, the guide-popup handler takes over.
                        if (!SmartWait(() => TryClickPopupButtonSilent("저장"), DelaySavePopup, log, "납부서 ClipReport 저장"))
                        {
                            log?.Invoke($" - [{finalFileName}] SmartWait 실패 → HandlePrintGuidePopup 폴백");
                            HandlePrintGuidePopup(log);
                        }
                        Thread.Sleep(1000);
                    }
                    else if (saveBtn != null)
                    {
                        // The save path uses the same click-with-JS-fallback and the same
                        // guide-popup fallback as the print path, without the print-method step.
                        log?.Invoke($" - [{finalFileName}] 저장 버튼 클릭");
                        try { saveBtn.Click(); } catch { ((IJavaScriptExecutor)_driver!).ExecuteScript("arguments[0].click();", saveBtn); }
                        if (!SmartWait(() => TryClickPopupButtonSilent("저장"), DelaySavePopup, log, "납부서 ClipReport 저장(save경로)"))
                            HandlePrintGuidePopup(log);
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // The toolbar loaded but exposed neither button, so the page is printed to
                        // PDF through CDP instead.
                        log?.Invoke($" - [{finalFileName}] [경고] toolbar 버튼 없음 → CDP fallback");
                        ExecuteCdpPrintToPdf(finalFileName, log);
                    }
                }
                else
                {
                    log?.Invoke($" - [{finalFileName}] [실패] toolbar 로딩 실패 → CDP fallback");
                    ExecuteCdpPrintToPdf(finalFileName, log);
                }

                // 파일 생성 대기 후 경로 직접 확인
                WaitForFileDownload(15, baseCount, baseTime);
                // RenameLatestFile is expected to produce finalFileName.pdf in _downloadDirectory;
                // the existence check below reads that exact path.
                RenameLatestFile(finalFileName, log);

                // 파일 확인 후 없으면 Downloads 폴더 재검색으로 한 번 더 시도
                var finalPath = Path.Combine(_downloadDirectory, $"{finalFileName}.pdf");
                // When the first rename did not produce the file, the system Downloads folder is
                // searched once (60 passed as the limit) and the rename is run a second time.
                if (!System.IO.File.Exists(finalPath))
                {
                    log?.Invoke($" - [{finalFileName}] [재시도] 파일 미확인 → Downloads 재검색 후 rename 재시도");
                    CheckSystemDownloadsForNewFile(60);
                    Thread.Sleep(1000);
                    RenameLatestFile(finalFileName, log);
                }

                // Success is reported only when the final path exists; otherwise the five most
                // recently written files in the download folder are logged to help trace what
                // arrived.
                if (System.IO.File.Exists(finalPath))
                    log?.Invoke($" - [{finalFileName}]  납부서 저장 완료");
                else
                {
                    // 최종 실패 시 폴더 내 파일 목록 로깅
                    log?.Invoke($" - [{finalFileName}] [경고] 납부서 파일 여전히 없음. 폴더 내 파일 목록:");
                    try
                    {
                        var d = new DirectoryInfo(_downloadDirectory);
                        foreach (var f in d.GetFiles().OrderByDescending(x => x.LastWriteTime).Take(5))
                            log?.Invoke($"     {f.Name}  ({f.Length}B, {f.LastWriteTime:HH:mm:ss})");
                    }
                    catch { }
                }

                // Not reached when an earlier step throws; the catch below uses SafeReturnToMain
                // in that case.
                ClosePopupAndReturn();
            }
            catch (Exception ex)
            {
                log?.Invoke($" - [{finalFileName}] [실패] ClipReport 처리 오류: {ex.Message}");
                SafeReturnToMain();
            }
        }
        /// <summary>
        /// Returns null when there is no driver, when nothing usable is found, or when the script
        /// throws; the script runs in the driver's current window and frame.
        /// </summary>
        public string? ExtractAgentName(Action<string>? log = null)
        {
            if (_driver == null) return null;
            try
            {
                // Selectors are tried in listed order and the first element with at least two
                // characters left wins. The greedy regex removes everything from the first "(" to
                // the last ")", so "관리자(대표)" becomes "관리자". The header fallback then accepts only
                // a span, em or strong whose whole text is two to four Hangul syllables.
                var name = ((IJavaScriptExecutor)_driver).ExecuteScript(@"
                    // 홈택스 헤더의 사용자명 셀렉터 (우선순위 순)
                    var selectors = [
                        '#mf_header_span_userName',
                        '#mf_wfm_header_span_userName',
                        '.user_name', '.userName',
                        '[id*=""userName""]', '[id*=""userNm""]',
                        '[class*=""user_name""]', '[class*=""loginUser""]'
                    ];
                    for (var i = 0; i < selectors.length; i++) {
                        var el = document.querySelector(selectors[i]);
                        if (el) {
                            var t = (el.innerText || el.textContent || '').trim();
                            // 괄호 이후 제거 (예: '홍길동(세무사)' → '홍길동')
                            t = t.replace(/\(.*\)/, '').trim();
                            if (t.length >= 2) return t;
                        }
                    }
                    // 헤더 영역에서 2~4글자 한글 이름 패턴 탐색
                    var header = document.querySelector('#header, .header, #mf_header, nav');
                    if (header) {
                        var spans = header.querySelectorAll('span, em, strong');
                        for (var j = 0; j < spans.length; j++) {
                            var t = (spans[j].innerText || '').trim().replace(/\(.*\)/, '').trim();
                            if (/^[가-힣]{2,4}$/.test(t)) return t;
                        }
                    }
                    return null;
                ")?.ToString();

                // A script result that is null or only whitespace is treated as a failed
                // extraction and logged as such.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    log?.Invoke($"[세무사명] '{name}' 추출 완료");
                    return name;
                }
                else
                    log?.Invoke("[세무사명] 자동 추출 실패 → 설정에서 직접 입력 필요");
            }
            catch (Exception ex)
            {
                log?.Invoke($"[세무사명] 추출 오류: {ex.Message}");
            }
            return null;
        }
    }
}
