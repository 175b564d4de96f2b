namespace TaxAutoDown
{
    /// <summary>
    /// 옵션 — 다운로드 저장 폴더 변경. [저장] 시 taxautodown_settings.json 에 기록.
    /// </summary>
    public class FormOptions : Form
    {
        public AppSettings Settings { get; }

        private TextBox txtFolder = null!;
        private Button  btnBrowse = null!;
        private Button  btnSave   = null!;
        private Button  btnCancel = null!;

        public FormOptions(AppSettings settings)
        {
            // The caller's instance is kept as is, not copied, so [저장] changes the object the
            // caller still holds. [취소] closes the dialog without touching it.
            Settings = settings;
            // BuildUI has to run first, because txtFolder only exists once BuildUI has created it.
            BuildUI();
            txtFolder.Text = settings.DownloadFolder;
        }

        private void BuildUI()
        {
            this.Text            = "옵션";
            this.ClientSize      = new Size(480, 120);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox     = false;
            this.MinimizeBox     = false;
            this.StartPosition   = FormStartPosition.CenterParent;

            var lblFolder = new Label { Text = "저장 폴더:", AutoSize = true, Location = new Point(12, 20) };
            txtFolder = new TextBox { Location = new Point(90, 17), Size = new Size(290, 23) };
            btnBrowse = new Button  { Text = "찾아보기", Location = new Point(388, 15), Size = new Size(80, 27) };
            btnBrowse.Click += (s, e) => BrowseFolder();

            btnSave   = new Button { Text = "저장", Location = new Point(292, 76), Size = new Size(84, 30) };
            btnCancel = new Button { Text = "취소", Location = new Point(384, 76), Size = new Size(84, 30), DialogResult = DialogResult.Cancel };
            btnSave.Click += (s, e) => SaveAndClose();

            AcceptButton = btnSave;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblFolder, txtFolder, btnBrowse, btnSave, btnCancel });
        }

        private void BrowseFolder()
        {
            // The picker opens at whatever the box holds now. The box changes only when the user
            // presses OK.
            using var dlg = new FolderBrowserDialog { SelectedPath = txtFolder.Text };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                txtFolder.Text = dlg.SelectedPath;
        }

        private void SaveAndClose()
        {
            // Surrounding spaces are trimmed before Validate sees the path, so the trimmed value
            // is what gets checked and stored.
            Settings.DownloadFolder = txtFolder.Text.Trim();
            // Validate runs before Save. If it throws, nothing is written and the dialog stays
            // open.
            Settings.Validate();
            Settings.Save();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
