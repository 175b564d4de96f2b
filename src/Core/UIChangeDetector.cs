using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using OpenQA.Selenium;

namespace TaxAutoDown
{
    /// <summary>UI 점검 결과 — 이번에 새로 발견된 문제 목록</summary>
    public sealed class UICheckResult
    {
        public List<string> NewIssues { get; } = new();
        public bool HasNewIssues => NewIssues.Count > 0;
    }

    /// <summary>
    /// 홈택스 조회 화면 구조 점검 — 봇이 의존하는 행/열/버튼이 그대로인지 확인.
    /// 클릭하지 않고 조회만 하며, 같은 문제는 한 번만 보고한다.
    /// </summary>
    public static class UIChangeDetector
    {
        /// <summary>
        /// Shared by every call for the life of the process, so an issue text is reported once
        /// until restart. The lock is needed because HashSet is not thread-safe.
        /// </summary>
        private static readonly HashSet<string> Reported = new();

        public static UICheckResult Run(IWebDriver driver, Action<string>? log)
        {
            var result = new UICheckResult();
            var issues = new List<string>();
            try
            {
                // Return to the top document first. A driver left inside an iframe would not find
                // the result rows and would report a false missing-table issue.
                driver.SwitchTo().DefaultContent();
                var rows = driver.FindElements(By.XPath("//tbody/tr[@data-trindex]"));
                if (rows.Count == 0)
                {
                    issues.Add("조회 결과 행(tr[data-trindex])을 찾을 수 없음");
                }
                else
                {
                    // Only the first row is checked. Its columns are assumed to be the same in
                    // every row.
                    var row = rows[0];
                    if (row.FindElements(By.XPath(".//td[@data-col_id='txprNm']")).Count == 0)
                        issues.Add("성명 열(txprNm) 없음");
                    if (row.FindElements(By.XPath(".//td[@data-col_id='rcatNo']//a")).Count == 0)
                        issues.Add("접수번호 링크(rcatNo) 없음");
                    if (row.FindElements(By.XPath(".//td[@data-col_id='col_tfr']//button")).Count == 0)
                        issues.Add("접수증 보기 버튼(col_tfr) 없음");
                    if (row.FindElements(By.XPath(".//td[@data-col_id='col_pypp']//*[self::button or self::a or self::img]")).Count == 0)
                        issues.Add("납부서 보기 버튼(col_pypp) 없음");

                    var body = driver.FindElements(By.TagName("body"));
                    // Matches text such as "총 1,234 건". If there is no body element, this check is
                    // skipped.
                    if (body.Count > 0 && !Regex.IsMatch(body[0].Text, @"총\s*[0-9,]+\s*건"))
                        issues.Add("총 건수 표시(총 N건) 없음");
                }
            }
            catch (Exception ex)
            {
                // Failures are reported as issues instead of being thrown, so a failed check never
                // stops the caller.
                issues.Add("UI 점검 실패: " + ex.Message);
            }

            foreach (var issue in issues)
            {
                lock (Reported)
                {
                    // Add returns false for text already seen, so a repeat is neither returned nor
                    // logged. Any change in wording, such as a different exception message, counts
                    // as a new issue.
                    if (!Reported.Add(issue)) continue;
                }
                result.NewIssues.Add(issue);
                log?.Invoke("  [UI감지] " + issue);
            }
            return result;
        }
    }
}
