using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.DevTools;

namespace TaxAutoDown
{
    public partial class HometaxBot : IHometaxBotService
    {
        // ─────────────────────────────────────────────────────────────
        // 파일 관리 (이름 변경)
        // ─────────────────────────────────────────────────────────────

        private void RenameLatestFile(string newName, Action<string> log = null)
        {
            // Every failure is only logged. The caller cannot tell whether a rename happened.
            try
            {
                FileInfo targetFile = null;

                // ① 설정된 다운로드 폴더에서 가장 최근 파일 검색
                var downloadDir = new DirectoryInfo(_downloadDirectory);
                // Files still being written (.crdownload, .tmp) and files already renamed in this
                // run are excluded, so a finished download is never picked twice. Newest write
                // time wins.
                var candidates = downloadDir.GetFiles()
                    .Where(f => !f.Name.EndsWith(".crdownload") && !f.Name.EndsWith(".tmp"))
                    .Where(f => !_renamedFiles.Contains(f.FullName))
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                if (candidates.Count > 0)
                {
                    var age = DateTime.Now - candidates[0].LastWriteTime;
                    // Only a file written in the last 120 seconds counts as the download just
                    // made. An older newest file is treated as a leftover and ignored.
                    if (age.TotalSeconds <= 120)
                        targetFile = candidates[0];
                }

                // ② 설정 폴더에 없으면 시스템 Downloads 폴더도 검색
                //    (사용자의 Chrome "다운로드 위치 묻기" 설정이 꺼져 있으면 Downloads로 저장됨)
                if (targetFile == null)
                {
                    string sysDownloads = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

                    // Skipped when the user Downloads folder is the configured folder, because
                    // step one already searched it. Only PDFs written in the last 30 seconds are
                    // accepted here, a tighter window than the 120 seconds above.
                    if (Directory.Exists(sysDownloads) && !IsSameFolder(sysDownloads, _downloadDirectory))
                    {
                        var sysDir = new DirectoryInfo(sysDownloads);
                        var sysCandidates = sysDir.GetFiles("*.pdf")  // CDP PDF 또는 Chrome 자동 저장 PDF
                            .Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds <= 30)
                            .OrderByDescending(f => f.LastWriteTime)
                            .ToList();

                        if (sysCandidates.Count > 0)
                        {
                            targetFile = sysCandidates[0];
                            log?.Invoke($"   -> 시스템 Downloads에서 최신 파일 발견: {targetFile.Name}");

                            // 설정 폴더로 이동 후 이름 변경
                            string moveTarget = Path.Combine(_downloadDirectory, targetFile.Name);
                            // FileInfo.MoveTo(string) throws if the destination exists, so a
                            // same-named file in the configured folder is deleted first and
                            // replaced.
                            if (File.Exists(moveTarget)) File.Delete(moveTarget);
                            targetFile.MoveTo(moveTarget);
                            // Re-reading from the new path makes the Extension and FullName used
                            // below refer to the moved file.
                            targetFile = new FileInfo(moveTarget);
                        }
                    }
                }

                if (targetFile == null)
                {
                    log?.Invoke($"   -> 최근 다운로드 파일이 없습니다 (설정 폴더 + Downloads 모두 검색): {newName}");
                    return;
                }

                // 확장자 유지
                var extension = targetFile.Extension;
                var newFileName = Path.Combine(_downloadDirectory, newName + extension);

                // 이미 올바른 이름이면 스킵
                if (targetFile.FullName.Equals(newFileName, StringComparison.OrdinalIgnoreCase))
                {
                    _renamedFiles.Add(newFileName);
                    log?.Invoke($"   -> 파일 이미 정확한 이름으로 저장됨: {newName}{extension}");
                    return;
                }

                // 같은 이름 파일 있으면 덮어쓰기
                if (File.Exists(newFileName))
                    File.Delete(newFileName);

                string oldName = targetFile.Name;
                targetFile.MoveTo(newFileName);
                // Recording the new path keeps this file out of the candidate list on the next
                // call. Without it the next rename could take this file again.
                _renamedFiles.Add(newFileName);

                log?.Invoke($"   -> 파일명 변경: {oldName} -> {newName}{extension}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"   -> 파일명 변경 실패 ({newName}): {ex.Message}");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // CDP 마우스 클릭 (JavaScript click이 막힌 경우 OS 수준 클릭)
        // btn_print 같은 JS click이 안 먹히는 요소에 사용
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Chrome DevTools Protocol(CDP)로 실제 OS 수준 마우스 클릭 수행
        /// JavaScript click이 이벤트 핸들러에 의해 막힌 버튼에 사용
        /// </summary>
        private void ClickAtCoordinatesCDP(int x, int y, Action<string> log)
        {
            // This cast throws unless _driver is a Chromium-based driver. x and y are passed
            // straight to Input.dispatchMouseEvent as viewport coordinates.
            var driver = (OpenQA.Selenium.Chromium.ChromiumDriver)_driver;

            // 마우스 이동 (호버)
            driver.ExecuteCdpCommand("Input.dispatchMouseEvent", new Dictionary<string, object>
            {
                ["type"] = "mouseMoved", ["x"] = x, ["y"] = y
            });
            // The move comes first, then the press and release with clickCount 1, so the page sees
            // a hover followed by one single click.
            Thread.Sleep(200);

            // 마우스 눌림
            driver.ExecuteCdpCommand("Input.dispatchMouseEvent", new Dictionary<string, object>
            {
                ["type"] = "mousePressed", ["x"] = x, ["y"] = y,
                ["button"] = "left", ["clickCount"] = 1
            });
            Thread.Sleep(100);

            // 마우스 뗌
            driver.ExecuteCdpCommand("Input.dispatchMouseEvent", new Dictionary<string, object>
            {
                ["type"] = "mouseReleased", ["x"] = x, ["y"] = y,
                ["button"] = "left", ["clickCount"] = 1
            });

            log?.Invoke($"   [CDP클릭] x={x}, y={y} 클릭 완료");
        }

        /// <summary>
        /// 스크린샷에서 "저장" + "닫기" 한 쌍의 좌표 탐색
        /// 파란색이 다른 UI 요소(스크롤바 등)에 걸리는 문제를 방지
        /// 어두운 버튼(#333)의 테두리가 연속된 한 줄로 나타남 → 버튼 쌍 단위로 탐색
        /// </summary>
        private (int x, int y, bool found) FindButtonPairLeftCoordinates(byte[] imageBytes, Action<string> log)
        {
            try
            {
                using var ms = new MemoryStream(imageBytes);
                using var bmp = new System.Drawing.Bitmap(ms);

                int width = bmp.Width;
                int height = bmp.Height;
                log?.Invoke($"   [이미지] 저장버튼 탐색 - 크기: {width}x{height}");

                // Only the band from 40% to 90% of the height is scanned, and in each row only 20%
                // to 80% of the width, every second row. For a height of 1000, rows 400 to 898 are
                // scanned.
                int searchStart = height * 4 / 10;
                int searchEnd = height * 9 / 10;

                // 어두운 연속 픽셀 행(run) 수집: R,G,B 모두 <80 AND 길이 50~130px
                var darkRuns = new List<(int x1, int y1, int x2, int y2)>();
                for (int y = searchStart; y < searchEnd; y += 2)
                {
                    int runStart = -1, runLen = 0;
                    for (int x = width / 5; x < width * 4 / 5; x++)
                    {
                        var p = bmp.GetPixel(x, y);
                        if (p.R < 80 && p.G < 80 && p.B < 80)
                        {
                            if (runStart < 0) runStart = x;
                            runLen++;
                        }
                        else
                        {
                            // x2 is exclusive: a run starting at x=100 with length 80 is stored as
                            // 100 to 180.
                            if (runLen >= 50 && runLen <= 130)
                                darkRuns.Add((runStart, y, runStart + runLen, y));
                            runStart = -1; runLen = 0;
                        }
                    }
                    // A run that reaches the right end of the scan band is not closed inside the
                    // loop. It is flushed here or it would be lost.
                    if (runLen >= 50 && runLen <= 130)
                        darkRuns.Add((runStart, y, runStart + runLen, y));
                }

                log?.Invoke($"   [이미지] 어두운 버튼 후보: {darkRuns.Count}개");

                // 가로로 인접한(5~100px 간격) 두 run → 저장/닫기 버튼 쌍으로 판단
                for (int i = 0; i < darkRuns.Count; i++)
                {
                    for (int j = i + 1; j < darkRuns.Count; j++)
                    {
                        var a = darkRuns[i]; var b = darkRuns[j];
                        int yDiff   = Math.Abs(a.y1 - b.y1);
                        int wA      = a.x2 - a.x1, wB = b.x2 - b.x1;
                        int wDiff   = Math.Abs(wA - wB);
                        // Horizontal distance between the two runs, 0 when they overlap. For runs
                        // 100–180 and 200–270 the gap is 20.
                        int xGap    = Math.Max(0, Math.Max(b.x1 - a.x2, a.x1 - b.x2));

                        // The first matching pair in collection order wins, which favours the
                        // topmost rows. The result is the centre x of the left run and its row y;
                        // a left run of 100–180 gives x=140.
                        if (yDiff <= 5 && wDiff <= 30 && xGap >= 5 && xGap <= 100)
                        {
                            var left = a.x1 < b.x1 ? a : b;
                            int bx = (left.x1 + left.x2) / 2;
                            int by = left.y1;
                            log?.Invoke($"   [이미지]  버튼 쌍 발견! 저장=({left.x1},{left.y1})-({left.x2},{left.y2})");
                            return (bx, by, true);
                        }
                    }
                }

                log?.Invoke("   [이미지] 버튼 쌍 없음");
            }
            catch (Exception ex) { log?.Invoke("   [이미지] 저장버튼 탐색 오류: " + ex.Message); }
            // (0,0) also means not found or error, so callers must test found rather than the
            // coordinates.
            return (0, 0, false);
        }

        /// <summary>
        /// 스크린샷에서 파란색 버튼 영역 탐지 (세전납세액 모달 '확인' 버튼 등)
        /// 행(줄) 기반으로 먼저 찾고 인접한 행끼리 합침 → 버튼 사각형 단위로 바운딩 박스 반환
        /// </summary>
        private (int x, int y, bool found) FindBlueButtonCoordinates(byte[] imageBytes, Action<string> log)
        {
            try
            {
                using var ms = new MemoryStream(imageBytes);
                using var bmp = new System.Drawing.Bitmap(ms);

                int width = bmp.Width;
                int height = bmp.Height;
                log?.Invoke($"   [이미지] 크기: {width}x{height}");

                // Step 1: 행 단위로 파란 픽셀 run 수집
                // 버튼(~48px) 을 훨씬 초과하는 run 은 버튼이 아닌 UI 프레임 → 버림
                int searchStart = height / 3;
                var rowRuns = new List<(int x1, int y, int x2, int y2)>();

                for (int y = searchStart; y < height; y += 2)
                {
                    int runStart = -1, runLen = 0;
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = bmp.GetPixel(x, y);
                        if (IsBlueColor(pixel))
                        {
                            if (runStart < 0) runStart = x;
                            runLen++;
                        }
                        else
                        {
                            // 40px 이상 200px 이하 run만 저장 (버튼과 유사한 너비)
                            if (runLen >= 40 && runLen <= 200)
                                rowRuns.Add((runStart, y, runStart + runLen, y));
                            runStart = -1; runLen = 0;
                        }
                    }
                    // Same end-of-row flush as the dark-run scan; the search here covers the full
                    // width from one third of the height down.
                    if (runLen >= 40 && runLen <= 200)
                        rowRuns.Add((runStart, y, runStart + runLen, y));
                }

                log?.Invoke($"   [이미지] 파란색 줄 영역: {rowRuns.Count}개 발견");
                if (rowRuns.Count == 0)
                {
                    log?.Invoke("   [이미지] 파란색 영역 없음 → 버튼 못 찾음");
                    return (0, 0, false);
                }

                // Step 2: 인접한 행끼리 연결해서 버튼 사각형 추출
                var blobs = GroupBlueRegions(rowRuns, log);
                log?.Invoke($"   [이미지] 파란 버튼 후보: {blobs.Count}개");
                foreach (var b in blobs)
                {
                    int bw = b.x2 - b.x1, bh = b.y2 - b.y1;
                    log?.Invoke($"   [이미지]   → 영역: ({b.x1},{b.y1})-({b.x2},{b.y2}) 크기={bw}x{bh}");
                }

                // Step 3: 버튼 크기 범위에 맞는 후보 중 화면 중앙에 가장 가까운 것 선택
                var validBlobs = blobs
                    .Where(r => (r.x2 - r.x1) >= 40 && (r.x2 - r.x1) <= 200
                             && (r.y2 - r.y1) >= 20 && (r.y2 - r.y1) <= 70)  // 버튼 세로는 보통 40~60px
                    .OrderBy(r => Math.Abs((r.x1 + r.x2) / 2 - (width / 2)))
                    .ToList();

                if (validBlobs.Count == 0)
                {
                    log?.Invoke("   [이미지] 유효한 버튼 크기의 파란 영역 없음");
                    return (0, 0, false);
                }

                var best = validBlobs[0];
                int cx = (best.x1 + best.x2) / 2;
                // For example, (100,400)-(180,440) gives a centre of (140,420).
                int cy = (best.y1 + best.y2) / 2;  // 버튼 세로 중앙
                log?.Invoke($"   [이미지]  선택된 버튼: ({best.x1},{best.y1})-({best.x2},{best.y2}) → 중심({cx},{cy})");
                return (cx, cy, true);
            }
            catch (Exception ex)
            {
                log?.Invoke("   [이미지] 분석 오류: " + ex.Message);
                return (0, 0, false);
            }
        }

        /// <summary>
        /// 파란색 버튼 픽셀 판정
        /// 세전납세액(#2a2eea 계열) 또는 낸부서(#007bff 계열) 모두 커버
        /// </summary>
        private bool IsBlueColor(System.Drawing.Color pixel)
        {
            // For example, (0,123,255) passes: 255>150, 0<160, 255>0+30 and 255>123.
            int r = pixel.R, g = pixel.G, b = pixel.B;
            // 파란색 계열: 파랑이 강하고, 빨강이 약하며, 파랑이 초록보다 밝음
            return b > 150 && r < 160 && b > r + 30 && b > g;
        }

        /// <summary>
        /// x 구간이 겹치고 y가 인접한 런(run)들을 버튼 사각형으로 묶음
        /// </summary>
        private List<(int x1, int y1, int x2, int y2)> GroupBlueRegions(
            List<(int x1, int y1, int x2, int y2)> rows, Action<string> log)
        {
            if (rows.Count == 0) return new List<(int, int, int, int)>();

            // y 순으로 정렬 후, 겹치는 기존 사각형에 병합 (같은 줄에 나란히 놓인 버튼은 각각 따로 묶임)
            var sorted = rows.OrderBy(r => r.y1).ThenBy(r => r.x1).ToList();
            var merged = new List<(int x1, int y1, int x2, int y2)>();

            for (int i = 0; i < sorted.Count; i++)
            {
                var cur = sorted[i];
                // Rows arrive sorted top-down, so cur.y1 is at least m.y2. A gap of up to 4px
                // allows one skipped sampled row at the 2px step. The x ranges must overlap by at
                // least 1px; runs that merely touch stay separate. The most recently created
                // matching rectangle is extended.
                int k = merged.FindLastIndex(m =>
                    cur.y1 - m.y2 <= 4                                             // 4px 이내 인접
                    && Math.Max(0, Math.Min(cur.x2, m.x2) - Math.Max(cur.x1, m.x1)) > 0);

                if (k >= 0)
                {
                    var m = merged[k];
                    merged[k] = (Math.Min(m.x1, cur.x1), Math.Min(m.y1, cur.y1),
                                 Math.Max(m.x2, cur.x2), Math.Max(m.y2, cur.y2));
                }
                else
                {
                    merged.Add(cur);
                }
            }
            // Rectangles are never merged with each other after growing. Two rectangles that come
            // to overlap stay separate entries.
            return merged;
        }

        /// <summary>
        /// 납부서 처리 (JS 직접 클릭 + iframe 내부 탐색 방식)
        /// 플로우: "납부서 보기" 클릭 → (새 창 or iframe) → "프린터" 버튼 클릭 →
        ///         [다른이름으로 저장] → [취소] → ClipReport PDF 뷰어
        /// ★ ClipReport 팝업 창(XDocument)은 CDP로 닫지 않는다 (Chrome 크래시 유발)
        /// </summary>
        private void ProcessNapbuseoStep(int idx, string name, int visitNo, Action<string> log)
        {
            log?.Invoke($"  ┌── ProcessNapbuseoStep 시작: name={name}, idx={idx}");

            // ★ 재시도/복구 경로에서 드라이버가 닫힘 상태로 남아있을 수 있으므로 메인 창 포커스 보장
            try { _driver.SwitchTo().DefaultContent(); } catch { }
            try { _driver.SwitchTo().Window(_mainWindowHandle); } catch { }

            // ── [STEP 0] 현재 행 찾기 ──────────────────────────────
            var rows = _driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"));
            // An index past the last row ends the step with only a log entry.
            if (idx >= rows.Count)
            {
                log?.Invoke($"  [납부서] [경고] 행 없음 (idx={idx}, count={rows.Count})");
                return;
            }
            var row = rows[idx];

            // ── [STEP 1] NTS 전용 "납부서 보기" 버튼 확인 ─────────
            var napBtn = FindNapbuseoButton(row, log);
            if (napBtn == null)
            {
                log?.Invoke("  [납부서] [실패] 납부서 버튼 없음. 건너뜁니다.");
                return;
            }

            // Taking Min with the length keeps Substring in range when the class is shorter than
            // 40 characters.
            log?.Invoke($"  [납부서] 납부서 보기 버튼 클릭... (tag={napBtn.TagName}, class={napBtn.GetAttribute("class")?.Substring(0, System.Math.Min(40, napBtn.GetAttribute("class")?.Length ?? 0))})");

            // The window count is captured before the click; a higher count afterwards is how a
            // new popup window is detected.
            int winsBefore = _driver.WindowHandles.Count;

            // ★ JS 직접 클릭 우선 (ElementClickInterceptedException 방지)
            try
            {
                ((IJavaScriptExecutor)_driver).ExecuteScript("arguments[0].scrollIntoView({block:'center'}); arguments[0].click();", napBtn);
            }
            catch
            {
                // Reached only if the script throws. Exceptions from this native click are not
                // caught here.
                napBtn.Click();  // JS 실패 시 일반 클릭 fallback
            }

            // 클릭 후 팝업/새창 대기
            SmartWait(() =>
            {
                try {
                    if (_driver.WindowHandles.Count > winsBefore) return true;
                    var txt = ((IJavaScriptExecutor)_driver).ExecuteScript("return document.body ? document.body.innerText : '';")?.ToString() ?? "";
                    return txt.Contains("납부서 목록");
                } catch { return false; }
            }, DelayPopupRender + 2000, log, "납부서 보기 클릭 후 반응");

            int afterWins = _driver.WindowHandles.Count;
            log?.Invoke($"  [납부서] 클릭 후 창 수: {winsBefore} → {afterWins}");

            // ── [STEP 2] 새 창 감지 → 팝업으로 전환 ───────────────
            if (afterWins > winsBefore)
            {
                log?.Invoke("  [납부서] 새 창 감지 → 팝업 창으로 전환");
                var popupHandle = _driver.WindowHandles.Last();
                _driver.SwitchTo().Window(popupHandle);
                SmartWait(() =>
                {
                    try { return ((IJavaScriptExecutor)_driver).ExecuteScript("return document.readyState")?.ToString() == "complete"; }
                    catch { return false; }
                }, DelayPopupRender, log, "납부서 팝업 로딩");
            }

            // ── [진단] 현재 페이지/iframe 구조 확인 ────────────────
            try
            {
                var jsDiag = (IJavaScriptExecutor)_driver;
                var iframeCount = jsDiag.ExecuteScript("return document.querySelectorAll('iframe').length;");
                var bodyText    = jsDiag.ExecuteScript("return (document.body ? document.body.innerText : '').substring(0,200);");
                var printImgSum = jsDiag.ExecuteScript("return document.querySelectorAll('img[src*=\"btn_print\"]').length;");
                log?.Invoke($"  [납부서-진단] iframe수={iframeCount}, btn_print_img={printImgSum}");
                log?.Invoke($"  [납부서-진단] body텍스트: {bodyText?.ToString()?.Replace("\n", " ").Substring(0, System.Math.Min(200, bodyText?.ToString()?.Length ?? 0))}");
            }
            catch (Exception diagEx) { log?.Invoke("  [납부서-진단] 오류: " + diagEx.Message); }

            // ── [STEP 3] 납부서 모달 로딩 대기 → 프린터 버튼 클릭 ─
            WaitForNapbuseoModal(log);

            // ★ 모달 대기 후 현재 프린터 버튼 수 확인 (rows 재조회 안 함 → StaleElement 방지)
            int printBtnCount = CountNapbuseoModalPrintButtons(log);

            // printBtnCount is read once. With 0 buttons the loop is skipped and only the modal
            // close runs.
            for (int printIdx = 0; printIdx < printBtnCount; printIdx++)
            {
                log?.Invoke($"  [납부서] 납부서 [{printIdx + 1}/{printBtnCount}] 처리 시작");

                int winCountBefore = _driver.WindowHandles.Count;

                // ★ 인덱스 기반 클릭 → iframe 전환 시 StaleElement 방지
                bool clicked = ClickNapbuseoModalPrintButton(log, winCountBefore, printIdx);
                if (!clicked)
                {
                    log?.Invoke($"  [납부서] [실패] 납부서[{printIdx + 1}] 프린터 버튼 클릭 실패. 건너뜁니다.");
                    continue;
                }

                // ClipReport 팝업 창 대기
                SmartWait(
                    () => _driver.WindowHandles.Count > winCountBefore,
                    DelayPrintPopup + DelayPopupOpen,
                    log, $"납부서[{printIdx + 1}] ClipReport 창");

                log?.Invoke($"  [납부서] 창 수: {winCountBefore} → {_driver.WindowHandles.Count}");

                // SmartWait can time out without the window appearing, so the count is checked
                // again before switching.
                if (_driver.WindowHandles.Count <= winCountBefore)
                {
                    log?.Invoke($"  [납부서] [실패] 납부서[{printIdx + 1}] ClipReport 창이 열리지 않았습니다. 건너뜁니다.");
                    continue;
                }

                // ClipReport 창으로 전환
                SwitchToNapbuseoClipReportWindow(log);

                // 렌더링 대기
                SmartWaitWithMin(() =>
                {
                    try { return ((IJavaScriptExecutor)_driver).ExecuteScript("return document.readyState")?.ToString() == "complete"; }
                    catch { return false; }
                }, 500, DelayPrintPopup, log, "납부서 ClipReport 준비");

                // 파일명 생성
                string fileName;
                if (printBtnCount > 1)
                {
                    // When there are several sheets, the file name carries an index. From the
                    // second visit on it is visitNo*10 plus the sheet number: visit 2, sheet 2
                    // gives 22.
                    fileName = visitNo <= 1
                        ? Settings.GetFileName("납부서", name, printIdx + 1)
                        : Settings.GetFileName("납부서", name, visitNo * 10 + printIdx + 1);
                }
                else
                {
                    fileName = GetCustomerFileName("납부서", name, visitNo);
                }

                // ClipReport 처리 (다른이름으로 저장 → XDocument 창 유지)
                ProcessNapbuseoClipReport(fileName, log);

                // 다음 납부서 있으면 모달 복귀
                if (printIdx < printBtnCount - 1)
                {
                    // Focus returns to the main window and the modal is awaited again before the
                    // next print button is clicked by index.
                    try { _driver.SwitchTo().Window(_mainWindowHandle); } catch { }
                    WaitForNapbuseoModal(log);
                }
            }

            // 메인 창으로 복귀 후 모달 닫기
            try { _driver.SwitchTo().Window(_mainWindowHandle); } catch { }
            try
            {
                // Failing to close the list modal is ignored; the step still logs completion.
                SmartWait(() =>
                {
                    return TryClickPopupButtonSilent("닫기");
                }, DelayShort, log, "납부서 목록 모달 닫기");
            }
            catch { }

            log?.Invoke($"  └── ProcessNapbuseoStep 완료: {name} (납부서 {printBtnCount}개)");
        }

        /// <summary>
        /// 납부서 행에서 "납부서 보기" 버튼을 찾는다.
        ///   td[data-col_id="col_pypp"] → button / a / img
        ///   텍스트: "납부서 보기", JS click 호출 필요
        /// </summary>
        private IWebElement FindNapbuseoButton(IWebElement row, Action<string> log)
        {
            // ① NTS 전용 data-col_id 로 직접 접근 (가장 확실한 방법)
            foreach (var colId in NapbuseoColCandidates)
            {
                try
                {
                    // A missing td throws and is swallowed, so the next candidate id is tried.
                    // Inside a td, a button is preferred over a link, and a link over an image.
                    var td = row.FindElement(By.XPath($".//td[@data-col_id='{colId}']"));
                    var btn = td.FindElements(By.TagName("button")).FirstOrDefault()
                           ?? td.FindElements(By.TagName("a")).FirstOrDefault()
                           ?? td.FindElements(By.TagName("img")).FirstOrDefault();
                    if (btn != null)
                    {
                        log?.Invoke($"  [납부서]  data-col_id='{colId}'에서 버튼 발견");
                        return btn;
                    }
                }
                catch { }
            }

            // ② 행 내 모든 td를 스캔해서 data-col_id 확인
            try
            {
                var tds = row.FindElements(By.TagName("td"));
                log?.Invoke($"  [납부서] col_id 탐색 실패 → 전체 {tds.Count}개 td 스캔");

                // ★ JS로 td 속성 직접 확인 (GetAttribute 우회)
                try
                {
                    var js = (IJavaScriptExecutor)_driver;
                    // This scan result is only logged; it does not affect which element is
                    // returned.
                    var scanResult = js.ExecuteScript(@"
                        var tds = arguments[0].querySelectorAll('td[data-col_id]');
                        var ids = [];
                        for (var i = 0; i < tds.length; i++) {
                            var c = tds[i].getAttribute('data-col_id');
                            var imgs = tds[i].querySelectorAll('img').length;
                            var btns = tds[i].querySelectorAll('button,a').length;
                            ids.push(c + '(i:' + imgs + ',b:' + btns + ')');
                        }
                        return ids.join(' | ');
                    ", row);
                    log?.Invoke($"  [납부서-JSSCAN] {scanResult}");
                }
                catch (Exception jsEx) { log?.Invoke($"  [납부서-JSSCAN] 오류: " + jsEx.Message); }

                for (int ti = 0; ti < tds.Count; ti++)
                {
                    var colId = tds[ti].GetAttribute("data-col_id") ?? "";
                    if (!string.IsNullOrEmpty(colId))
                    {
                        var btns  = tds[ti].FindElements(By.TagName("button"));
                        var links = tds[ti].FindElements(By.TagName("a"));
                        var imgs  = tds[ti].FindElements(By.TagName("img"));
                        var btnTxt = string.Join(",", btns.Select(b => "'" + b.Text.Trim() + "'"));
                        var imgSrc = string.Join(",", imgs.Select(im => im.GetAttribute("src")?.Split('/').Last() ?? "?"));
                        log?.Invoke($"  [납부서-스캔] td[{ti}] col_id='{colId}' btn:{btnTxt} a:{links.Count} img:{imgSrc}");

                        // col_pypp(납부서 보기)를 찾으면 버튼 반환
                        if (colId == "col_pypp")
                        {
                            var target = btns.FirstOrDefault() ?? links.FirstOrDefault() ?? imgs.FirstOrDefault();
                            if (target != null) { log?.Invoke("  [납부서]  col_pypp 직접 발견"); return target; }
                            // td 자체를 반환 (JS click으로 처리)
                            log?.Invoke("  [납부서] [경고] col_pypp td는 있으나 자식 요소 없음 → td 반환");
                            return tds[ti];
                        }
                    }
                }
            }
            catch { }

            // ③ iframe 내부 탐색
            log?.Invoke("  [납부서] 메인 DOM 탐색 실패 → iframe 내부 탐색 시작");
            // Reached when both DOM searches find nothing or the td scan throws.
            return FindNapbuseoButtonInIframes(log);
        }
    }
}
