/*
 * A WinForms dialog lists the report and download log files in a given folder, newest first, each
 * with a one-line summary label. Picking an entry loads that file into a read-only text box and
 * sets a title built from the date in its file name. The list box and _filePaths are filled
 * together, so a list index also indexes the path list.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace TaxAutoDown
{
    public class FormLogViewer : Form
    {
        private readonly string _logFolder;
        // 파일 경로와 표시 레이블을 별도 보관
        private readonly List<string> _filePaths = new();

        public FormLogViewer(string logFolder)
        {
            // Must run first, because LoadSessionList writes into controls that are only created
            // here.
            InitializeComponent();
            _logFolder = logFolder;
            LoadSessionList();
        }

        private void LoadSessionList()
        {
            lstSessions.Items.Clear();
            _filePaths.Clear();

            if (!Directory.Exists(_logFolder))
            {
                lstSessions.Items.Add("기록 없음");
                return;
            }

            // 완료 요약 + 실시간 로그 파일 모두 수집 후 최신순 정렬
            var reportFiles = Directory.GetFiles(_logFolder, "report_*.txt")
                .Select(p => (path: p, name: Path.GetFileName(p))).ToList();

            var logFiles = Directory.GetFiles(_logFolder, "download_*.log")
                .Select(p => (path: p, name: Path.GetFileName(p))).ToList();

            // 파일명(날짜순) 기준 내림차순 정렬 통합
            var all = reportFiles.Concat(logFiles)
                .OrderByDescending(x => x.name.Substring(x.name.IndexOf('_') + 1))
                .ToList();

            // No path is stored for this placeholder, so selecting it only clears the content
            // pane.
            if (all.Count == 0) { lstSessions.Items.Add("기록 없음"); return; }

            foreach (var (path, fileName) in all)
            {
                string label;
                if (fileName.StartsWith("report_"))
                    label = BuildReportLabel(path);
                else
                    label = BuildDownloadLogLabel(path);

                lstSessions.Items.Add(label);
                _filePaths.Add(path);
            }
        }

        private static string BuildReportLabel(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // The 7 characters of "report_" are skipped and the next 15 are read as
            // yyyyMMdd_HHmmss. That is why at least 22 characters are required. If parsing fails,
            // the raw text stays as the label.
            var dateStr = name.Length >= 22 ? name.Substring(7, 15) : name;
            var label = dateStr;
            if (DateTime.TryParseExact(dateStr, "yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                label = dt.ToString("MM-dd HH:mm");

            try
            {
                // Only the first 15 lines are scanned, and a later matching line overwrites an
                // earlier value. Counts are appended only when a total was found. Read errors are
                // ignored and the date-only label is still returned.
                var lines = File.ReadLines(path).Take(15).ToList();
                string total = "", ok = "", fail = "";
                foreach (var l in lines)
                {
                    if (l.Contains("총 처리건")) total = l.Trim().Replace("총 처리건 :", "").Trim();
                    if (l.Contains("완    료")) ok = l.Trim().Replace("완    료 :", "").Trim();
                    if (l.Contains("실    패")) fail = l.Trim().Replace("실    패 :", "").Trim();
                }
                if (!string.IsNullOrEmpty(total))
                    label += $"  |  총{total} 완료{ok} 실패{fail}";
            }
            catch { }

            return "[완료] " + label;
        }

        private static string BuildDownloadLogLabel(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // download_yyyyMMdd
            var dateStr = name.Length >= 16 ? name.Substring(9, 8) : name;
            var label = dateStr;
            if (DateTime.TryParseExact(dateStr, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                label = dt.ToString("MM-dd");

            // 성공/실패 건수만 카운트
            try
            {
                var all = File.ReadAllLines(path);
                // A line counts as done only if it contains the done tag and starts with '[' after
                // leading spaces are trimmed. Any line containing the partial-failure tag counts
                // as a failure.
                int ok = all.Count(l => l.Contains("[완료]") && l.TrimStart().StartsWith("["));
                int fail = all.Count(l => l.Contains("[일부실패]"));
                label += $"  |  완료 {ok}건";
                if (fail > 0) label += $"  실패 {fail}건";
                label += "  (실시간 로그)";
            }
            catch { }

            return "[로그] " + label;
        }

        private void lstSessions_SelectedIndexChanged(object sender, EventArgs e)
        {
            int idx = lstSessions.SelectedIndex;
            // This catches the -1 index when nothing is selected, and placeholder items that have
            // no stored path.
            if (idx < 0 || idx >= _filePaths.Count) { txtContent.Clear(); return; }

            var path = _filePaths[idx];
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                txtContent.Text = text;

                bool isReport = Path.GetFileName(path).StartsWith("report_");
                if (isReport)
                {
                    // A report is shown from its top. A live log is scrolled to its end, where the
                    // newest lines are.
                    txtContent.SelectionStart = 0;
                    txtContent.ScrollToCaret();
                    // 제목을 완료 세션으로
                    var nm = Path.GetFileNameWithoutExtension(path);
                    var ds = nm.Length >= 22 ? nm.Substring(7, 15) : nm;
                    if (DateTime.TryParseExact(ds, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt2))
                        lblContentTitle.Text = $"완료 세션 — {dt2:yyyy-MM-dd HH:mm:ss}";
                    else
                        lblContentTitle.Text = "완료 세션";
                }
                else
                {
                    // 실시간 로그는 맨 아래로 스크롤 (최신 내용)
                    txtContent.SelectionStart = txtContent.TextLength;
                    txtContent.ScrollToCaret();
                    var nm2 = Path.GetFileNameWithoutExtension(path);
                    var ds2 = nm2.Length >= 16 ? nm2.Substring(9, 8) : nm2;
                    if (DateTime.TryParseExact(ds2, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt3))
                        lblContentTitle.Text = $"실시간 로그 — {dt3:yyyy-MM-dd}  (중단 세션 포함)";
                    else
                        lblContentTitle.Text = "실시간 로그";
                }
            }
            catch (Exception ex)
            {
                // The title label keeps whatever it showed before.
                txtContent.Text = "파일을 읽을 수 없습니다: " + ex.Message;
            }
        }

        private void btnOpenFolder_Click(object sender, EventArgs e)
        {
            if (Directory.Exists(_logFolder))
                System.Diagnostics.Process.Start("explorer.exe", _logFolder);
            else
                MessageBox.Show("기록 폴더가 없습니다.\n다운로드를 먼저 실행해 주세요.", "알림");
        }

        private void btnClose_Click(object sender, EventArgs e) => Close();

        private IContainer components = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fill-docked controls are added before their Top- or Bottom-docked siblings. WinForms
        /// lays out later-added controls first, so the edge controls claim their strips and the
        /// fill control takes the rest.
        /// </summary>
        private void InitializeComponent()
        {
            splitMain = new SplitContainer();
            lstSessions = new ListBox();
            lblListTitle = new Label();
            txtContent = new RichTextBox();
            lblContentTitle = new Label();
            pnlBottom = new Panel();
            btnOpenFolder = new Button();
            btnClose = new Button();

            ((System.ComponentModel.ISupportInitialize)splitMain).BeginInit();
            splitMain.Panel1.SuspendLayout();
            splitMain.Panel2.SuspendLayout();
            splitMain.SuspendLayout();
            pnlBottom.SuspendLayout();
            SuspendLayout();

            // ── splitMain
            splitMain.Dock = DockStyle.Fill;
            splitMain.FixedPanel = FixedPanel.Panel1;
            splitMain.Location = new Point(0, 0);
            splitMain.Name = "splitMain";
            splitMain.Size = new Size(940, 520);
            splitMain.SplitterDistance = 340;
            splitMain.TabIndex = 0;

            // ── 왼쪽 목록 패널
            lblListTitle.Dock = DockStyle.Top;
            lblListTitle.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            lblListTitle.ForeColor = Color.FromArgb(21, 101, 192);
            lblListTitle.Height = 28;
            lblListTitle.Padding = new Padding(6, 6, 0, 0);
            lblListTitle.Text = "세션 목록";
            lblListTitle.Name = "lblListTitle";

            lstSessions.Dock = DockStyle.Fill;
            lstSessions.BorderStyle = BorderStyle.None;
            lstSessions.Font = new Font("맑은 고딕", 10F);
            lstSessions.Name = "lstSessions";
            lstSessions.TabIndex = 0;
            lstSessions.SelectedIndexChanged += lstSessions_SelectedIndexChanged;

            splitMain.Panel1.Controls.Add(lstSessions);
            splitMain.Panel1.Controls.Add(lblListTitle);
            splitMain.Panel1.BackColor = Color.FromArgb(245, 247, 250);

            // ── 오른쪽 상세 패널
            lblContentTitle.Dock = DockStyle.Top;
            lblContentTitle.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            lblContentTitle.ForeColor = Color.FromArgb(21, 101, 192);
            lblContentTitle.Height = 28;
            lblContentTitle.Padding = new Padding(6, 6, 0, 0);
            lblContentTitle.Text = "상세 내용";
            lblContentTitle.Name = "lblContentTitle";

            txtContent.Dock = DockStyle.Fill;
            txtContent.BackColor = Color.White;
            txtContent.BorderStyle = BorderStyle.None;
            txtContent.Font = new Font("맑은 고딕", 9.5F);
            txtContent.Name = "txtContent";
            txtContent.ReadOnly = true;
            txtContent.ScrollBars = RichTextBoxScrollBars.Both;
            txtContent.TabIndex = 0;
            txtContent.WordWrap = false;

            splitMain.Panel2.Controls.Add(txtContent);
            splitMain.Panel2.Controls.Add(lblContentTitle);

            // ── 하단 버튼 패널
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Height = 44;
            pnlBottom.BackColor = Color.FromArgb(245, 247, 250);
            pnlBottom.Name = "pnlBottom";

            btnOpenFolder.FlatStyle = FlatStyle.Flat;
            btnOpenFolder.FlatAppearance.BorderColor = Color.FromArgb(25, 118, 210);
            btnOpenFolder.Font = new Font("맑은 고딕", 10F);
            btnOpenFolder.ForeColor = Color.FromArgb(25, 118, 210);
            btnOpenFolder.Location = new Point(8, 8);
            btnOpenFolder.Name = "btnOpenFolder";
            btnOpenFolder.Size = new Size(130, 28);
            btnOpenFolder.TabIndex = 0;
            btnOpenFolder.Text = "폴더 열기";
            btnOpenFolder.Click += btnOpenFolder_Click;

            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderColor = Color.FromArgb(120, 144, 156);
            btnClose.Font = new Font("맑은 고딕", 10F);
            btnClose.ForeColor = Color.FromArgb(80, 80, 80);
            btnClose.Location = new Point(842, 8);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(90, 28);
            btnClose.TabIndex = 1;
            btnClose.Text = "닫기";
            btnClose.Click += btnClose_Click;

            pnlBottom.Controls.Add(btnOpenFolder);
            pnlBottom.Controls.Add(btnClose);

            // ── Form
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            ClientSize = new Size(940, 564);
            Controls.Add(splitMain);
            Controls.Add(pnlBottom);
            Font = new Font("맑은 고딕", 10F);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(700, 400);
            Name = "FormLogViewer";
            StartPosition = FormStartPosition.CenterParent;
            Text = "다운로드 기록";

            ((System.ComponentModel.ISupportInitialize)splitMain).EndInit();
            splitMain.Panel1.ResumeLayout(false);
            splitMain.Panel2.ResumeLayout(false);
            splitMain.ResumeLayout(false);
            pnlBottom.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// These controls are all created in InitializeComponent.
        /// </summary>
        private SplitContainer splitMain;
        private ListBox lstSessions;
        private Label lblListTitle;
        private RichTextBox txtContent;
        private Label lblContentTitle;
        private Panel pnlBottom;
        private Button btnOpenFolder;
        private Button btnClose;
    }
}
