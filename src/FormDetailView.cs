/*
 * Shows a read-only table of a download session's per-row results, one row per entry in the
 * session's Results. The constructor builds the controls, then LoadData fills the summary label
 * and the list and builds a plain-text report for the clipboard. Each list item carries its
 * RowResult in Tag, so the selection handler can fill the detail box and the owner-draw handler
 * can colour each cell. The status precedence (all ok, then all buttons missing, else failure) is
 * repeated in LoadData, the selection handler and the draw handler, so all three must change
 * together.
 */
using System.Text;
using System.Windows.Forms;

namespace TaxAutoDown
{
    public class FormDetailView : Form
    {
        /// <summary>
        /// Source of Results, SuccessCount, FailCount and StartTime; it is read only during
        /// LoadData, so later changes to the session are not reflected.
        /// </summary>
        private readonly DownloadSession _session;

        // 색상 정의
        private static readonly Color BgOk      = Color.FromArgb(200, 230, 201);
        private static readonly Color BgMissing = Color.FromArgb(187, 222, 251);
        private static readonly Color BgFail    = Color.FromArgb(255, 205, 210);
        /// <summary>
        /// Text colours paired with the backgrounds above; listView_DrawSubItem picks one pair per
        /// row using the same precedence as the status text.
        /// </summary>
        private static readonly Color FgOk      = Color.FromArgb(27, 94, 32);
        private static readonly Color FgMissing = Color.FromArgb(13, 71, 161);
        private static readonly Color FgFail    = Color.FromArgb(183, 28, 28);

        // Designer 컨트롤
        private System.ComponentModel.IContainer components;
        private Panel pnlHeader;
        private Label lblTitle;
        private Label lblSummary;
        private ListView listView;
        private ColumnHeader colNo;
        private ColumnHeader colName;
        private ColumnHeader col신고서;
        private ColumnHeader col접수증;
        private ColumnHeader col납부서;
        private ColumnHeader colStatus;
        private Panel pnlDetail;
        private Label lblDetailTitle;
        private TextBox txtDetail;
        private Panel pnlBottom;
        private Button btnCopy;
        private Button btnClose;

        /// <summary>
        /// Report text built once by LoadData and copied by btnCopy_Click; it stays empty when
        /// Results has no rows, which makes the copy button do nothing.
        /// </summary>
        private string _copyText = "";

        public FormDetailView(DownloadSession session)
        {
            // The controls must exist before LoadData writes to lblSummary and listView, and
            // _session must be set before LoadData reads it.
            InitializeComponent();
            _session = session;
            LoadData();
        }

        private void LoadData()
        {
            // Rows where every button was missing; this count only adds an extra segment to the
            // summary and is not subtracted from the failure count.
            int missing = _session.Results.Count(r =>
                r.IsAllButtonMissing);

            // The missing-button segment appears only when the count is above zero, so a session
            // with none shows just total, done, failed and start time.
            lblSummary.Text =
                $"총 {_session.Results.Count}건   " +
                $"완료 {_session.SuccessCount}건   " +
                $"실패 {_session.FailCount}건" +
                (missing > 0 ? $"   (버튼없음 {missing}건)" : "") +
                $"   세션시작: {_session.StartTime:MM-dd HH:mm:ss}";

            var sb = new StringBuilder();
            foreach (var row in _session.Results)
            {
                // AllOk wins over IsAllButtonMissing, so a row that is fully ok is always "완료"
                // whatever the other flag says.
                string status = row.AllOk       ? "완료"    :
                                row.IsAllButtonMissing ? "버튼없음" : "실패";

                // D3 pads the index to three digits: 7 becomes "007", while 1234 stays "1234".
                var item = new ListViewItem(row.RowIndex.ToString("D3"));
                item.SubItems.Add(row.Name);
                item.SubItems.Add(row.Ok신고서 ? "✔" : "✗");
                item.SubItems.Add(row.Ok접수증 ? "✔" : "✗");
                item.SubItems.Add(row.Ok납부서 ? "✔" : "✗");
                // Finished rows show only the done label; other rows add MissedSummary in
                // parentheses after the status word.
                item.SubItems.Add(row.AllOk ? "완료" : status + "  (" + row.MissedSummary() + ")");
                // The row travels with the item so the selection and draw handlers can read its
                // flags without another lookup.
                item.Tag = row;

                listView.Items.Add(item);

                sb.AppendLine(row.AllOk
                    ? $"[{row.RowIndex:D3}] {row.Name}  [완료]"
                    : $"[{row.RowIndex:D3}] {row.Name}  [{status}]" +
                      $"  미완료: {row.MissedSummary()}");
            }
            _copyText = sb.ToString();
        }

        private void listView_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (listView.SelectedItems.Count == 0)
            {
                txtDetail.Text = "";
                return;
            }

            if (listView.SelectedItems[0].Tag is not RowResult row) return;

            // A fully ok row shows a fixed message; otherwise FailDetail is preferred when
            // present, and MissedSummary is the fallback when it is null or empty.
            txtDetail.Text = row.AllOk
                ? "정상 완료"
                : string.IsNullOrEmpty(row.FailDetail)
                    ? "미완료: " + row.MissedSummary()
                    : row.FailDetail.Trim();
        }

        // -------------------------------------------------------
        // ListView 커스텀 그리기
        // -------------------------------------------------------
        private void listView_DrawColumnHeader(object? sender,
            DrawListViewColumnHeaderEventArgs e)
        {
            // Only the cells are custom-coloured; headers keep the system look.
            e.DrawDefault = true;
        }

        /// <summary>
        /// Left empty because in Details view every cell, including the first column, is painted in
        /// listView_DrawSubItem.
        /// </summary>
        private void listView_DrawItem(object? sender,
            DrawListViewItemEventArgs e)
        {
        }

        private void listView_DrawSubItem(object? sender,
            DrawListViewSubItemEventArgs e)
        {
            // Items without a RowResult tag fall back to default drawing instead of being
            // coloured.
            var row = e.Item.Tag as RowResult;
            if (row == null)
            {
                e.DrawDefault = true;
                return;
            }

            Color bg, fg;
            if (row.AllOk)
            {
                bg = BgOk;
                fg = FgOk;
            }
            else if (row.IsAllButtonMissing)
            {
                bg = BgMissing;
                fg = FgMissing;
            }
            else
            {
                bg = BgFail;
                fg = FgFail;
            }

            // 선택 시 약간 어둡게
            if (e.Item.Selected)
                bg = ControlPaint.Dark(bg, 0.10f);

            // 배경
            using var bgBrush = new SolidBrush(bg);
            e.Graphics!.FillRectangle(bgBrush, e.Bounds);

            // 격자선
            using var gridPen = new Pen(Color.FromArgb(210, 210, 210));
            // Width and height are reduced by one so the right and bottom border lines stay inside
            // the cell bounds.
            e.Graphics.DrawRectangle(gridPen,
                e.Bounds.X, e.Bounds.Y,
                e.Bounds.Width - 1, e.Bounds.Height - 1);

            // 텍스트
            var textBounds = new Rectangle(
                e.Bounds.X + 4, e.Bounds.Y,
                e.Bounds.Width - 6, e.Bounds.Height);

            // Text starts four pixels in and ends two pixels before the right edge: a 64-pixel
            // cell gets a 58-pixel text area, and longer text is cut with an ellipsis.
            TextRenderer.DrawText(
                e.Graphics!,
                e.SubItem.Text,
                listView.Font,
                textBounds,
                fg,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        private void btnCopy_Click(object? sender, EventArgs e)
        {
            // Guards the empty-report case so the clipboard is not overwritten with nothing.
            if (string.IsNullOrEmpty(_copyText)) return;
            Clipboard.SetText(_copyText);
            MessageBox.Show("클립보드에 복사되었습니다.", "복사 완료",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnClose_Click(object? sender, EventArgs e) => Close();

        // -------------------------------------------------------
        // Designer 코드 (UI 레이아웃)
        // -------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Disposes the container only on an explicit dispose, not during finalization.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Fill-docked list is added first so it gets only the space left after the docked
        /// panels; pnlBottom is added after pnlDetail so it sits at the very bottom with the detail
        /// panel above it.
        /// </summary>
        private void InitializeComponent()
        {
            pnlHeader  = new Panel();
            lblTitle   = new Label();
            lblSummary = new Label();
            listView   = new ListView();
            colNo      = new ColumnHeader();
            colName    = new ColumnHeader();
            col신고서  = new ColumnHeader();
            col접수증  = new ColumnHeader();
            col납부서  = new ColumnHeader();
            colStatus  = new ColumnHeader();
            pnlDetail  = new Panel();
            lblDetailTitle = new Label();
            txtDetail  = new TextBox();
            pnlBottom  = new Panel();
            btnCopy    = new Button();
            btnClose   = new Button();

            pnlHeader.SuspendLayout();
            pnlDetail.SuspendLayout();
            pnlBottom.SuspendLayout();
            SuspendLayout();

            // pnlHeader
            pnlHeader.BackColor = Color.FromArgb(25, 118, 210);
            pnlHeader.Controls.Add(lblSummary);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Dock   = DockStyle.Top;
            pnlHeader.Height = 64;

            lblTitle.AutoSize  = false;
            lblTitle.Font      = new Font("맑은 고딕", 13f, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.Location  = new Point(12, 8);
            lblTitle.Size      = new Size(500, 26);
            lblTitle.Text      = "다운로드 상세 결과";

            lblSummary.AutoSize  = false;
            lblSummary.Font      = new Font("맑은 고딕", 10f);
            lblSummary.ForeColor = Color.FromArgb(220, 240, 255);
            lblSummary.Location  = new Point(12, 38);
            lblSummary.Size      = new Size(760, 20);
            lblSummary.Text      = "";

            // listView
            listView.Columns.AddRange(new ColumnHeader[]
                { colNo, colName, col신고서, col접수증, col납부서, colStatus });
            listView.Dock       = DockStyle.Fill;
            listView.FullRowSelect = true;
            listView.GridLines  = true;
            listView.View       = View.Details;
            listView.Font       = new Font("맑은 고딕", 10f);
            listView.OwnerDraw  = true;
            listView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listView.SelectedIndexChanged += listView_SelectedIndexChanged;
            listView.DrawColumnHeader += listView_DrawColumnHeader;
            listView.DrawItem        += listView_DrawItem;
            listView.DrawSubItem     += listView_DrawSubItem;

            colNo.Text     = "번호"; colNo.Width    = 52;
            colName.Text   = "이름"; colName.Width  = 130;
            col신고서.Text = "신고서"; col신고서.Width = 64;
            col접수증.Text = "접수증"; col접수증.Width = 64;
            col납부서.Text = "납부서"; col납부서.Width = 64;
            colStatus.Text = "상태"; colStatus.Width  = 200;

            // pnlDetail
            pnlDetail.BackColor = Color.FromArgb(245, 245, 245);
            pnlDetail.Controls.Add(txtDetail);
            pnlDetail.Controls.Add(lblDetailTitle);
            pnlDetail.Dock    = DockStyle.Bottom;
            pnlDetail.Height  = 110;
            pnlDetail.Padding = new Padding(8, 4, 8, 4);

            lblDetailTitle.AutoSize = false;
            lblDetailTitle.Dock     = DockStyle.Top;
            lblDetailTitle.Font     = new Font("맑은 고딕", 9f, FontStyle.Bold);
            lblDetailTitle.Height   = 22;
            lblDetailTitle.Text      = "실패 원인 상세";
            lblDetailTitle.Padding   = new Padding(2, 4, 0, 0);

            txtDetail.Dock       = DockStyle.Fill;
            txtDetail.Multiline  = true;
            txtDetail.ReadOnly   = true;
            txtDetail.ScrollBars = ScrollBars.Vertical;
            txtDetail.Font       = new Font("맑은 고딕", 9f);
            txtDetail.BackColor  = Color.White;
            txtDetail.BorderStyle= BorderStyle.FixedSingle;

            // pnlBottom
            pnlBottom.BackColor = Color.FromArgb(238, 238, 238);
            pnlBottom.Controls.Add(btnClose);
            pnlBottom.Controls.Add(btnCopy);
            pnlBottom.Dock   = DockStyle.Bottom;
            pnlBottom.Height = 44;

            btnCopy.Font     = new Font("맑은 고딕", 9f);
            btnCopy.Location = new Point(8, 8);
            btnCopy.Size     = new Size(110, 28);
            btnCopy.Text     = "클립보드 복사";
            btnCopy.Click   += btnCopy_Click;

            btnClose.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.Font     = new Font("맑은 고딕", 9f);
            btnClose.Location = new Point(686, 8);
            btnClose.Size     = new Size(90, 28);
            btnClose.Text     = "닫기";
            btnClose.Click   += btnClose_Click;

            // Form
            Controls.Add(listView);
            Controls.Add(pnlDetail);
            Controls.Add(pnlBottom);
            Controls.Add(pnlHeader);
            ClientSize      = new Size(800, 560);
            Font            = new Font("맑은 고딕", 10f);
            Text            = "다운로드 상세 결과";
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;

            pnlHeader.ResumeLayout(false);
            pnlDetail.ResumeLayout(false);
            pnlBottom.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
