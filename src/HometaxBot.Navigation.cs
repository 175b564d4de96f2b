/*
 * Drives a Selenium browser session on the tax portal. It reads the result count, checks whether
 * the browser is alive or the login has expired, and waits out a pause while polling the session.
 * It also finds and re-enters the report viewer iframe, clicks the calculation-sheet menu, pages
 * through result tables, and moves between the main window and popups. These helpers share the
 * driver, the main window handle, the pause gate and the cancellation source. Script-based lookups
 * run in whichever frame is current. The frame searches reset to the top document and, on success,
 * leave the driver inside the matching frame. Most failures come back as false, -1, an empty
 * string or a log line instead of an exception.
 */
using SeleniumExtras.WaitHelpers;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.DevTools;
using OpenQA.Selenium.Support.UI;

namespace TaxAutoDown;

public partial class HometaxBot : IHometaxBotService, IDisposable
{
    // 총건수 추출 (조회 결과 건수 => '총 N건' 텍스트)
    private int ExtractTotalCount(Action<string>? log)
    {
        // The script first looks for '총 N건' or '전체 N건' in the whole page text and strips the
        // commas, so '총 1,520건' returns "1520" and this method returns 1520. Failing that, it
        // takes the first number inside any element whose class contains total or count, or whose
        // id contains total. A result of -1 means nothing was found or the call failed.
        try
        {
            // 홈택스 조회 결과 건수 영역: '총 520건' 형식
            object? val = ((IJavaScriptExecutor)_driver!).ExecuteScript(@"
                    var body = document.body ? document.body.innerText : '';
                    // '총 N건' 또는 '전체 N건' 패턴
                    var match = body.match(/총\s*([0-9,]+)\s*건/) || body.match(/전체\s*([0-9,]+)\s*건/);
                    if (match) return match[1].replace(/,/g, '');
                    // 조회결과 건수 영역 탐색 (class에 total, count 포함)
                    var countEls = document.querySelectorAll('[class*=""total""], [class*=""count""], [id*=""total""]');
                    for (var i = 0; i < countEls.length; i++) {
                        var m = (countEls[i].innerText || '').match(/([0-9,]+)/);
                        if (m) return m[1].replace(/,/g, '');
                    }
                    return '-1';
                ");
            // The script's own '-1' fails the n >= 0 test, so "not found", a null result and an
            // unparsable string all end at the same -1 return below.
            if (val != null && int.TryParse(val.ToString(), out int n) && n >= 0)
            {
                log?.Invoke($"[총건수] {n}건 확인");
                return n;
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("[총건수] 추출 실패: " + ex.Message);
        }
        return -1;
    }

    // ── 브라우저 alive 확인 ──
    public bool IsBrowserAlive
    {
        get
        {
            try
            {
                if (_driver == null) return false;

                // Reading WindowHandles forces a round trip to the browser, which throws if the
                // browser or driver process is gone; the catch turns that into false.
                _ = _driver.WindowHandles;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    // ── [세션만료 감지] ──
    //    1) 현재 URL이 로그인 페이지 → 세션만료
    //    2) 본문 텍스트에 '로그인이 필요합니다' 등 → 세션만료
    public bool IsSessionExpired(Action<string>? log = null)
    {
        try
        {
            if (_driver == null) return false;

            // 홈택스 실제 로그인 URL: authMain.xml / nlogtLogin.do / acntIdPwPage.do
            string url = _driver.Url ?? "";
            // The URL checks come first because they need no script call. The comparisons are
            // case-sensitive, so the later 'login' fallback does not match 'Login' on its own.
            if (url.Contains("authMain") || url.Contains("nlogtLogin") ||
                url.Contains("acntIdPwPage"))
            {
                log?.Invoke("[경고] 세션만료: 로그인 페이지 감지");
                return true;
            }
            // 폴백: login 문자열도 체크
            if (url.Contains("login"))
            {
                log?.Invoke("[경고] [세션만료] 로그인 페이지로 이동됨 — 세션이 만료되었습니다.");
                return true;
            }

            // The page text check catches pages that show a login-required or expired message
            // without redirecting to a login URL.
            string bodyText = ((IJavaScriptExecutor)_driver).ExecuteScript(
                "return document.body ? document.body.innerText : '';")?.ToString() ?? "";

            if (bodyText.Contains("로그인이 필요합니다") ||
                bodyText.Contains("세션이 만료") ||
                bodyText.Contains("다시 로그인"))
            {
                log?.Invoke("[경고] [세션만료] 페이지에서 세션 만료 텍스트 감지.");
                return true;
            }

            return false;
        }
        catch
        {
            // Any driver error counts as not expired here, so a dead browser is not reported by
            // this method; IsBrowserAlive covers that case.
            return false;
        }
    }

    // ── 일시정지 대기 중 세션 확인 (무한 대기용) ──
    //    일시정지 상태에서 세션 만료를 감지하면 onSessionExpired 콜백 호출 후 취소
    internal bool WaitPausedWithSessionCheck(Action<string>? log, Action? onSessionExpired = null)
    {
        log?.Invoke("** 일시정지 중... [재개] 버튼을 누르면 이어서 처리합니다. **");
        // Each pass blocks on the pause gate for up to 30 seconds, so while paused the session is
        // polled about every 30 seconds. The method returns true only when the pause ends without
        // cancellation, and false on cancellation or on an expired session.
        while (IsPaused)
        {
            _pauseGate.Wait(TimeSpan.FromSeconds(30), _cts?.Token ?? CancellationToken.None);
            if (IsPaused)
            {
                // 취소 요청 시 즉시 반환
                if (_cts != null && _cts.Token.IsCancellationRequested)
                    return false;

                // ★ 일시정지 대기 중 주기적 세션 확인
                if (IsSessionExpired(log))
                {
                    log?.Invoke("[경고] [일시정지 중 세션만료] 작업을 중단합니다. 다시 로그인 후 재시작하세요.");
                    onSessionExpired?.Invoke();
                    // Cancelling the shared source stops the whole run as well as this wait, and
                    // the callback runs first so the caller can react before cancellation spreads.
                    _cts?.Cancel();
                    return false;
                }
                log?.Invoke("** 일시정지 대기 중 (세션 정상)... **");
            }
        }
        // Cancellation can arrive during the last wait that also cleared the pause, so it is
        // checked once more before reporting a normal resume.
        if (_cts != null && _cts.Token.IsCancellationRequested)
            return false;
        return true;
    }

    // PDF 저장 후 실제 파일 존재 검증
    internal bool VerifyPdfSaved(string filePath, string docType, Action<string>? log = null)
    {
        // Only the file's existence is checked, not its size or content.
        if (System.IO.File.Exists(filePath))
        {
            log?.Invoke($"   [검증] [OK] {docType} 저장 확인: {System.IO.Path.GetFileName(filePath)}");
            return true;
        }
        log?.Invoke($"   [검증] [실패] {docType} 파일 없음: {filePath}");
        // A missing file is also recorded through MarkFail under the document type, so the caller
        // does not have to record the failure separately.
        MarkFail(docType, "파일 미생성");
        return false;
    }

    // ── [UI 감지] 각 단계 전 홈택스 UI 검사 ──
    internal void RunUICheck(Action<string>? log = null)
    {
        if (_driver == null) return;
        try
        {
            UICheckResult uiResult = UIChangeDetector.Run(_driver, log);
            // Only issues reported as new reach the UI callback, joined into one message, so a
            // change already seen is not announced again.
            if (!uiResult.HasNewIssues)
                return;

            string summary = string.Join("\n", uiResult.NewIssues);
            Invoke_UI?.Invoke($"[경고] [UI변경감지] 홈택스 UI가 변경된 것 같습니다.\n{summary}");
        }
        catch (Exception ex)
        {
            // Detector errors are only logged and never rethrown, so a failed check does not stop
            // the step that follows.
            log?.Invoke("  [UI감지] 검사 중 오류: " + ex.Message);
        }
    }

    // ── 폴더 생성 ──
    //    생성 실패 시 기본 폴더 폴백
    internal string SafeCreateDirectory(string folder, Action<string>? log = null)
    {
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception ex)
        {
            // If the default folder cannot be created either, that exception leaves this catch
            // block and reaches the caller.
            log?.Invoke($"[경고] [폴더생성 실패] {folder} — {ex.Message}");
            log?.Invoke($"   → 기본 폴더 사용: {Settings.DownloadFolder}");
            Directory.CreateDirectory(Settings.DownloadFolder);
            return Settings.DownloadFolder;
        }
    }

    // ─── 리포트 iframe 재진입 ─────────────────────
    //    ① reportFrame* name 패턴으로 iframe 탐색
    //    ② DefaultContent에서 버튼 감지 기반 폴백
    private bool ReEnterReportIframe(Action<string>? log)
    {
        try
        {
            // The search starts from the top document because the driver may still be inside a
            // frame that is stale or was replaced.
            _driver.SwitchTo().DefaultContent();
            var allIframes = _driver.FindElements(By.TagName("iframe"));

            // ① reportFrame* name으로 찾기
            foreach (var f in allIframes)
            {
                try
                {
                    string fname = f.GetAttribute("name") ?? "";
                    // The first iframe whose name starts with reportFrame wins, compared without
                    // case, for example name 'reportFrame_2'. Errors on a single iframe, such as a
                    // stale element, are skipped.
                    if (fname.StartsWith("reportFrame", StringComparison.OrdinalIgnoreCase))
                    {
                        _driver.SwitchTo().Frame(f);
                        log?.Invoke($"   [재진입] [OK] reportFrame 재진입 성공 (name='{fname}')");
                        return true;
                    }
                }
                catch { }
            }

            // ② DefaultContent에서 버튼 감지 기반 재시도
            _driver.SwitchTo().DefaultContent();
            // The fallback is given a null log, so the nested search runs silently and only this
            // method's outcome is logged.
            if (SwitchToReportViewerIframe(null))
            {
                log?.Invoke("   [재진입] [OK] 버튼 감지 기반 재진입 성공");
                return true;
            }

            log?.Invoke("   [재진입] [실패] 리포트 iframe 재진입 실패");
            return false;
        }
        catch (Exception ex)
        {
            log?.Invoke("   [재진입] [실패] 오류: " + ex.Message);
            // On error the driver is moved back to the top document, so the caller is not left
            // inside a half-entered frame.
            try { _driver.SwitchTo().DefaultContent(); } catch { }
            return false;
        }
    }

    // ─── 리포트 뷰어 iframe 진입 ─────────────────────────
    //    리포트 버튼(.report_menu_print_button, .report_menu_save_button 등)을 포함한
    //    iframe을 DefaultContent부터 최대 3단계 중첩까지 순차 탐색
    private bool SwitchToReportViewerIframe(Action<string>? log)
    {
        // This is a depth-first search through iframes up to three levels deep. Buttons in the top
        // document itself are not checked, only inside frames. On success the driver is
        // deliberately left inside the frame that holds the buttons.
        _driver.SwitchTo().DefaultContent();

        // 최상위 iframe 수 로깅
        var topIframes = _driver.FindElements(By.TagName("iframe"));
        log?.Invoke($"   [iframe] 최상위 iframe 수: {topIframes.Count}");

        // 최상위 iframe 순회
        foreach (var topIframe in topIframes)
        {
            try
            {
                string topId = topIframe.GetAttribute("id") ?? "no-id";
                _driver.SwitchTo().Frame(topIframe);

                // 현재 iframe에서 리포트 버튼으로 확인 (print/save)
                var reportBtns = _driver.FindElements(By.CssSelector(
                    ".report_menu_print_button, .report_menu_save_button, [class*='report_menu_print'], [class*='report_menu_save']"));
                // The selector matches the print or save toolbar buttons by exact class or by
                // class substring; finding either is enough.
                if (reportBtns.Count > 0)
                {
                    log?.Invoke($"   [iframe] [OK] 리포트 뷰어 발견: {topId} (버튼 {reportBtns.Count}개)");
                    return true;
                }

                // 2단계: report iframe 내에 중첩 iframe이 있는 경우
                var childIframes = _driver.FindElements(By.TagName("iframe"));
                foreach (var childCandidate in childIframes)
                {
                    try
                    {
                        string childId = childCandidate.GetAttribute("id") ?? "no-id";
                        _driver.SwitchTo().Frame(childCandidate);

                        reportBtns = _driver.FindElements(By.CssSelector(
                            ".report_menu_print_button, .report_menu_save_button, [class*='report_menu_print'], [class*='report_menu_save']"));
                        if (reportBtns.Count > 0)
                        {
                            log?.Invoke($"   [iframe] [OK] 중첩 리포트 뷰어 발견: {topId} → {childId} (버튼 {reportBtns.Count}개)");
                            return true;
                        }

                        // 3단계 중첩도 체크
                        var grandChildren = _driver.FindElements(By.TagName("iframe"));
                        foreach (var grandChild in grandChildren)
                        {
                            try
                            {
                                string grandId = grandChild.GetAttribute("id") ?? "no-id";
                                _driver.SwitchTo().Frame(grandChild);

                                reportBtns = _driver.FindElements(By.CssSelector(
                                    ".report_menu_print_button, .report_menu_save_button, [class*='report_menu_print'], [class*='report_menu_save']"));
                                if (reportBtns.Count > 0)
                                {
                                    log?.Invoke($"   [iframe] [OK] 3단계 중첩 발견: {topId} → {childId} → {grandId} (버튼 {reportBtns.Count}개)");
                                    return true;
                                }
                                // The driver steps back out of the grandchild before the next one
                                // is tried, otherwise the next lookup would search inside the
                                // wrong frame.
                                _driver.SwitchTo().ParentFrame();
                            }
                            catch
                            {
                                // On an error the driver tries to climb one level and carries on
                                // with the next candidate instead of giving up the whole search.
                                try { _driver.SwitchTo().ParentFrame(); } catch { }
                            }
                        }

                        // The driver returns to the top-level iframe before the next child is
                        // tried.
                        _driver.SwitchTo().ParentFrame();
                    }
                    catch
                    {
                        try { _driver.SwitchTo().ParentFrame(); } catch { }
                    }
                }

                // The driver returns to the top document before moving to the next top-level
                // iframe.
                _driver.SwitchTo().DefaultContent();
            }
            catch
            {
                try { _driver.SwitchTo().DefaultContent(); } catch { }
            }
        }

        log?.Invoke("   [iframe] [실패] 리포트 뷰어를 찾지 못했습니다.");
        return false;
    }

    // ── 계산명세서 클릭 — w2anchor 버튼 구조 반영 ──
    //    구조: <a id="mf_gen_FrmlList_1_txt_Frml" class="w2anchor msbu_cssBtn w2anchor_selected">계산명세서..
    //    ID 직접 탐색 → ID 패턴(FrmlList + txt_Frml) + 텍스트 '계산명세서' → a 태그 텍스트 순
    private bool ClickCalculationSheet(Action<string>? log)
    {
        var js = (IJavaScriptExecutor)_driver;

        try
        {
            // 방법 1~3을 JS로 순차 시도
            string result = js.ExecuteScript(@"
                    // 방법 1: ID 내부의 span 클릭
                    var byId = document.getElementById('mf_gen_FrmlList_1_txt_Frml');
                    if (byId) {
                        var spanChild = byId.querySelector('span');
                        if (spanChild) {
                            spanChild.click();
                            return 'clicked span inside mf_gen_FrmlList_1_txt_Frml / ' + (spanChild.textContent || '').trim().substring(0, 40);
                        }
                        byId.click();
                        return 'clicked by ID: mf_gen_FrmlList_1_txt_Frml / ' + (byId.textContent || '').trim().substring(0, 40);
                    }

                    // 방법 2: ID 패턴으로 찾기
                    var byIdPattern = document.querySelectorAll('[id*=""FrmlList""][id*=""txt_Frml""]');
                    for (var i = 0; i < byIdPattern.length; i++) {
                        var t = (byIdPattern[i].textContent || '').trim();
                        if (t.indexOf('계산명세서') >= 0) {
                            var sp = byIdPattern[i].querySelector('span');
                            if (sp) { sp.click(); return 'clicked span in ID pattern: ' + byIdPattern[i].id; }
                            byIdPattern[i].click();
                            return 'clicked by ID pattern: ' + byIdPattern[i].id + ' / ' + t.substring(0, 40);
                        }
                    }

                    // 방법 3: a 태그 중 '계산명세서' 텍스트
                    var links = document.querySelectorAll('a');
                    for (var j = 0; j < links.length; j++) {
                        var text = (links[j].textContent || '').trim();
                        if (text.indexOf('계산명세서') >= 0) {
                            links[j].click();
                            return 'clicked link: ' + text.substring(0, 40);
                        }
                    }

                    return 'not_found';
                ")?.ToString() ?? "null";

            if (result == "not_found")
            {
                log?.Invoke("   -> 계산명세서 메뉴를 찾을 수 없습니다.");
                // 디버그: 메뉴 내부의 요소 상세 출력
                try
                {
                    // The diagnostic dump lists at most 15 links or FrmlList elements with short
                    // text (under 60 characters, cut to 50), to show what the menu currently
                    // contains.
                    string dbg = js.ExecuteScript(@"
                            var items = document.querySelectorAll('a, [id*=""FrmlList""]');
                            var info = [];
                            for (var i = 0; i < items.length; i++) {
                                var t = (items[i].textContent || '').trim();
                                if (t.length > 0 && t.length < 60) {
                                    info.push('[' + items[i].tagName + '#' + (items[i].id||'') + '] ' + t.substring(0, 50));
                                }
                            }
                            return info.slice(0, 15).join('\n');
                        ")?.ToString() ?? "";
                    log?.Invoke($"   [DEBUG] 메뉴 요소 목록:\n{dbg}");
                }
                catch { }
                return false;
            }

            log?.Invoke("   -> 계산명세서: " + result);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("   -> 계산명세서 메뉴 클릭 실패: " + ex.Message);
            return false;
        }
    }

    // ── ClipReport 도구 모음(print/save 버튼) 출현 대기 ──
    private bool WaitForClipReportToolbar(string context, Action<string>? log)
    {
        // Each probe checks the top document, then every top-level iframe, for print or save
        // buttons, one level deep only. On success the driver stays in the frame where they were
        // found. The probe goes to SmartWaitWithMin with 1500 and 60000 as its timing arguments.
        return SmartWaitWithMin(() =>
        {
            try
            {
                _driver.SwitchTo().DefaultContent();

                // ClipReport 팝업에서 print/save 버튼 확인
                var btns = _driver.FindElements(By.CssSelector(
                    "[class*='report_menu_print'], [class*='report_menu_save']"));
                if (btns.Count > 0)
                    return true;

                // iframe 내부에서 버튼 확인
                var frames = _driver.FindElements(By.TagName("iframe"));
                foreach (var f in frames)
                {
                    try
                    {
                        _driver.SwitchTo().Frame(f);
                        btns = _driver.FindElements(By.CssSelector(
                            "[class*='report_menu_print'], [class*='report_menu_save']"));
                        if (btns.Count > 0)
                            return true;
                        _driver.SwitchTo().DefaultContent();
                    }
                    catch { try { _driver.SwitchTo().DefaultContent(); } catch { } }
                }
            }
            catch { }
            return false;
        }, 1500, 60000, log, $"[{context}] ClipReport toolbar");
    }

    // ── 페이지네이션 - 첫 행 텍스트 (페이지 이동 확인용) ──
    private string GetFirstRowText()
    {
        try
        {
            // Takes the first table body row that carries a data-trindex attribute, collapses its
            // whitespace and caps it at 100 characters. This serves as a fingerprint of the page
            // shown; the result is empty when there is no such row or the call fails.
            var result = ((IJavaScriptExecutor)_driver!).ExecuteScript(@"
                    var tr = document.querySelector('tbody tr[data-trindex]');
                    return tr ? tr.innerText.replace(/\s+/g, ' ').trim().substring(0, 100) : '';
                ");
            return result?.ToString() ?? "";
        }
        catch { return ""; }
    }

    // ── [안전한 요소 찾기 헬퍼 - NoSuchElement 방지] ───────────────────
    private IWebElement? FindClickableElement(string xpath)
    {
        try
        {
            // Returns the first match that is both displayed and enabled. Elements that throw
            // while being checked, for example stale ones, count as not clickable, and null comes
            // back when none qualify.
            return _driver!.FindElements(By.XPath(xpath))
                .FirstOrDefault(e => { try { return e.Displayed && e.Enabled; } catch { return false; } });
        }
        catch { return null; }
    }

    // ── [다음 페이지 이동 - 한글 '다음' + SmartWait 적용] ──
    private bool GoToNextPage(Action<string>? log)
    {
        try
        {
            if (log != null) log("[페이지이동] 다음 페이지 버튼 탐색 시작...");

            // 1) 현재 페이지네이션 영역 상태 로깅
            try
            {
                // This pagination probe only feeds the log and does not affect which element gets
                // clicked.
                var pageNavInfo = ((IJavaScriptExecutor)_driver!).ExecuteScript(@"
                        var pageArea = document.querySelector('.w2pagenavigation, [class*=""paging""], [class*=""page_nav""]');
                        if (pageArea) {
                            return 'pageNav 발견: ' + (pageArea.innerText || '').trim().substring(0, 100);
                        }
                        var pageLinks = document.querySelectorAll('a[class*=""page""], [class*=""paging""] a');
                        if (pageLinks.length > 0) {
                            var texts = [];
                            for (var i = 0; i < pageLinks.length; i++) texts.push(pageLinks[i].innerText.trim());
                            return 'pageLinks: ' + texts.join(', ');
                        }
                        return 'pageNav 미발견';
                    ");
                if (log != null) log($"[페이지이동] 페이지네이션 상태: {pageNavInfo}");
            }
            catch { }

            // ★ 클릭 직전 첫 행 텍스트 기록 (이동 확인용)
            string firstRowBefore = GetFirstRowText();

            // There are three priorities. First, an element inside the pagination area whose
            // trimmed text is exactly '다음'. Second, any visible link with that exact text, where
            // offsetParent not null means the element is rendered. Third, a visible link, button
            // or image whose title or alt contains '다음'.
            var clicked = ((IJavaScriptExecutor)_driver!).ExecuteScript(@"
                    // 1순위: 페이지네이션 영역 내 '다음' 링크 (정확 일치)
                    var navArea = document.querySelector('.w2pagenavigation, [class*=""paging""], [class*=""page_nav""]');
                    if (navArea) {
                        var links = navArea.querySelectorAll('a, button, span');
                        for (var i = 0; i < links.length; i++) {
                            var text = (links[i].textContent || '').trim();
                            if (text === '다음') {
                                links[i].click();
                                return 'clicked_nav: ' + links[i].tagName + ' text=' + text;
                            }
                        }
                    }

                    // 2순위: 전체 문서에서 <a> 태그 중 정확히 '다음'인 것만
                    var allLinks = document.querySelectorAll('a');
                    for (var i = 0; i < allLinks.length; i++) {
                        var text = (allLinks[i].textContent || '').trim();
                        if (text === '다음' && allLinks[i].offsetParent !== null) {
                            allLinks[i].click();
                            return 'clicked_a: text=' + text;
                        }
                    }

                    // 3순위: title 속성에 '다음' 포함
                    var titleBtns = document.querySelectorAll('a[title*=""다음""], button[title*=""다음""], img[alt*=""다음""]');
                    for (var i = 0; i < titleBtns.length; i++) {
                        if (titleBtns[i].offsetParent !== null) {
                            titleBtns[i].click();
                            return 'clicked_title: ' + titleBtns[i].tagName;
                        }
                    }

                    return 'not_found';
                ")?.ToString() ?? "null";

            // Every success string from the script starts with "clicked"; "not_found" and a null
            // result both fall through to the last-page branch.
            if (clicked.StartsWith("clicked"))
            {
                if (log != null)
                    log($"[페이지이동] [OK] {clicked}");

                // ★ SmartWait: 첫 행 텍스트가 실제 변할 때까지 최대 3초 기다림
                SmartWait(() =>
                {
                    try
                    {
                        string firstRowAfter = GetFirstRowText();
                        return !string.IsNullOrEmpty(firstRowAfter) && firstRowAfter != firstRowBefore;
                    }
                    catch { return false; }
                }, 3000, log, "페이지 전환");

                // 클릭 후 페이지 변경 감지
                // ★ 내용 변화 없으면 마지막 페이지로 판단
                string firstRowAfter2 = GetFirstRowText();
                // Example: if the first row reads the same before and after the click, the table
                // did not move, so this is taken as the last page and false is returned. When the
                // row text was empty before the click, this test is skipped and the move counts as
                // successful.
                if (!string.IsNullOrEmpty(firstRowBefore) && firstRowBefore == firstRowAfter2)
                {
                    if (log != null) log("[페이지이동] [경고] 클릭 후 내용 변화 없음 → 마지막 페이지로 판단");
                    return false;
                }

                if (log != null) log($"다음 페이지로 이동 중...");
                return true;
            }

            if (log != null) log("[페이지이동] [실패] 다음 버튼 미발견 (마지막 페이지)");
            return false;
        }
        catch (Exception ex)
        {
            if (log != null) log("[페이지이동] 오류: " + ex.Message);
            return false;
        }
    }

    // ── [안전한 메인 복귀] ───────────────────────────────────
    private void SafeReturnToMain()
    {
        try
        {
            // ── 팝업 처리 ──
            var handles = _driver!.WindowHandles.ToList();
            // Each non-main window is switched to and then closed, because Close acts on the
            // current window. The driver then switches back to the main handle. All errors are
            // swallowed.
            foreach (var h in handles)
            {
                if (h != _mainWindowHandle)
                {
                    try { _driver.SwitchTo().Window(h); _driver.Close(); } catch { }
                }
            }
            _driver.SwitchTo().Window(_mainWindowHandle);
        }
        catch { }
    }

    // ── [팝업 전환 헬퍼 메서드] ─────────────────────────────────
    // 팝업 창으로 전환 (ClipReport 등 리포트 팝업용)
    public void SwitchToPopup(Action<string>? log = null)
    {
        log?.Invoke($"  │ [SwitchToPopup] 팝업 대기 중... (현재 창 수: {_driver.WindowHandles.Count})");
        // Blocks until more than one window exists; the WebDriverWait throws a timeout exception
        // if no popup shows up in time.
        _wait!.Until(d => d.WindowHandles.Count > 1);
        log?.Invoke($"  │ [SwitchToPopup] 팝업 감지됨. 총 창 수: {_driver.WindowHandles.Count}");
        // The first handle in enumeration order that is not the main window is chosen, so with
        // several popups open the one picked depends on that order.
        foreach (string h in _driver.WindowHandles)
        {
            if (h != _mainWindowHandle)
            {
                _driver.SwitchTo().Window(h);
                log?.Invoke($"  │ [SwitchToPopup] 팝업 창으로 전환 완료: {h[..System.Math.Min(h.Length, 20)]}...");
                return;
            }
        }
        log?.Invoke("  │ [SwitchToPopup] [경고] 메인 외 다른 창을 찾지 못함!");
    }

    // 팝업 닫기 → 메인 창 복귀
    public void ClosePopupAndReturn()
    {
        try
        {
            // Every window other than the main one is closed and the driver returns to the main
            // handle. If listing handles or switching back throws, SafeReturnToMain repeats the
            // same steps quietly.
            var handles = _driver!.WindowHandles.ToList();
            foreach (var h in handles)
            {
                if (h != _mainWindowHandle)
                {
                    try { _driver.SwitchTo().Window(h); _driver.Close(); } catch { }
                }
            }
            _driver.SwitchTo().Window(_mainWindowHandle);
        }
        catch
        {
            SafeReturnToMain();
        }
    }

    // 납부서/영수증 컬럼 후보명
    private static readonly string[] NapbuseoColCandidates = new[]
    {
        "col_pypp",      // 홈택스 납부서 컬럼명
        "col_nap",       // 일반 납부서 컬럼명
        "col_napbuseo",  // 납부서 전용 컬럼명
        "napYn",         // 납부 여부 컬럼명
        "nap",           // 약어 컬럼명
        "payDoc",        // 납부 문서 컬럼명
        "col_pay",       // 납부 관련 컬럼
        "col_pmt",       // 결제 관련 컬럼
        "pmtDoc",        // 결제 문서 컬럼
        "nap_doc",       // 납부서 문서
        "nap_btn",       // 납부서 버튼
        "doc_nap",       // 문서 + 납부
        "col_receipt",   // 영수증 관련 컬럼
        "receipt_doc",   // 영수증 문서
        "col_print"      // 일반 출력 컬럼
    };

    // 레이어 팝업 닫기 — 오늘하루열지않기 + 닫기 등 버튼
    private static readonly string[] LayerCloseSelectors = new[]
    {
        // "오늘하루열지않기" 류 버튼 (가장 우선)
        "button[class*='today']",
        "a[class*='today']",
        // 닫기 버튼
        "button[class*='close']",
        "button[aria-label='닫기']",
        "button[title='닫기']",
        "a[class*='close']",
        "a[aria-label='닫기']",
        // 홈택스 레이어팝업
        ".pop_layer button.btn_confirm",
        ".layer_popup button.btn_close",
        ".modal_wrap button.btn_close",
        "#nProtectDivOK",
        "#btnNpOk",
    };
}
