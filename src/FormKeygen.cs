/*
 * Provides a small form that builds a license text from a buyer's MAC address, name and an
 * optional expiry date. Its controls are created in code by BuildUI, which the constructor calls
 * before showing this machine's MAC from LicenseManager.GetMacAddress. The generate button runs
 * Generate, which normalises and checks the inputs, parses the expiry and passes everything to
 * LicenseManager.GenerateLicense. The copy button then copies whatever result text was produced.
 */
namespace TaxAutoDown
{
    internal class FormKeygen : Form
    {
        /// <summary>
        /// Declared with null! because they are assigned in BuildUI, not in field initialisers; any
        /// use before BuildUI runs would hit null.
        /// </summary>
        private TextBox txtMac      = null!;
        private TextBox txtCustomer = null!;
        private TextBox txtExpiry   = null!;
        private TextBox txtResult   = null!;
        private Button  btnGenerate = null!;
        private Button  btnCopy     = null!;
        private Button  btnClose    = null!;
        private Label   lblMac      = null!;
        private Label   lblCustomer = null!;
        private Label   lblExpiry   = null!;
        private Label   lblResult   = null!;
        private Label   lblMyMac    = null!;

        internal FormKeygen()
        {
            BuildUI();
            // Must follow BuildUI, since lblMyMac is created there.
            lblMyMac.Text = "이 PC MAC: " + LicenseManager.GetMacAddress();
        }

        private void BuildUI()
        {
            this.Text            = "TaxAutoDown — 라이선스 생성 (내부용)";
            this.ClientSize      = new System.Drawing.Size(500, 310);
            // The fixed dialog border blocks resizing, which is why every control uses absolute
            // positions with no anchoring.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox     = false;
            this.MinimizeBox     = false;
            this.StartPosition   = FormStartPosition.CenterScreen;

            lblMyMac = new Label
            {
                AutoSize  = true,
                Location  = new System.Drawing.Point(12, 12),
                Font      = new System.Drawing.Font("Consolas", 9f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.DarkBlue
            };

            lblMac = new Label
            {
                Text     = "구매자 MAC 주소:",
                AutoSize = true,
                Location = new System.Drawing.Point(12, 44)
            };
            // Free text; Generate trims and upper-cases it, but the format is not checked here.
            txtMac = new TextBox
            {
                Location        = new System.Drawing.Point(140, 41),
                Size            = new System.Drawing.Size(200, 23),
            };

            lblCustomer = new Label
            {
                Text     = "구매자 이름:",
                AutoSize = true,
                Location = new System.Drawing.Point(12, 76)
            };
            txtCustomer = new TextBox
            {
                Location        = new System.Drawing.Point(140, 73),
                Size            = new System.Drawing.Size(200, 23),
            };

            lblExpiry = new Label
            {
                Text     = "만료일 (YYYYMMDD):",
                AutoSize = true,
                Location = new System.Drawing.Point(12, 108)
            };
            txtExpiry = new TextBox
            {
                Location = new System.Drawing.Point(140, 105),
                Size     = new System.Drawing.Size(120, 23),
                Text     = "20260831"
            };

            btnGenerate = new Button
            {
                Text      = "라이선스 생성",
                Location  = new System.Drawing.Point(140, 140),
                Size      = new System.Drawing.Size(130, 30),
                BackColor = System.Drawing.Color.FromArgb(21, 101, 192),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnGenerate.FlatAppearance.BorderSize = 0;
            // All validation and output happen in Generate; the button only forwards the click.
            btnGenerate.Click += (s, e) => Generate();

            lblResult = new Label
            {
                Text     = "생성된 라이선스 (license.dat 내용):",
                AutoSize = true,
                Location = new System.Drawing.Point(12, 184)
            };
            // Read-only, so its text changes only through Generate.
            txtResult = new TextBox
            {
                Location   = new System.Drawing.Point(12, 204),
                Size       = new System.Drawing.Size(472, 56),
                Multiline  = true,
                ReadOnly   = true,
                BackColor  = System.Drawing.Color.FromArgb(240, 240, 240),
                Font       = new System.Drawing.Font("Consolas", 8f)
            };

            btnCopy = new Button
            {
                Text     = "클립보드 복사",
                Location = new System.Drawing.Point(12, 270),
                Size     = new System.Drawing.Size(110, 28)
            };
            btnCopy.Click += (s, e) =>
            {
                // Copies only when a license has been generated, and gives no confirmation either
                // way.
                if (!string.IsNullOrEmpty(txtResult.Text))
                    Clipboard.SetText(txtResult.Text);
            };

            btnClose = new Button
            {
                Text     = "닫기",
                Location = new System.Drawing.Point(374, 270),
                Size     = new System.Drawing.Size(110, 28)
            };
            btnClose.Click += (s, e) => Close();

            // All controls are added in one batch; because positions are absolute, the order here
            // affects only tab order and overlap.
            Controls.AddRange(new Control[]
            {
                lblMyMac, lblMac, txtMac,
                lblCustomer, txtCustomer,
                lblExpiry, txtExpiry,
                btnGenerate, lblResult, txtResult,
                btnCopy, btnClose
            });
        }

        private void Generate()
        {
            // Trimming and upper-casing mean " aa-bb " and "AA-BB" give the same input to
            // GenerateLicense.
            string mac      = txtMac.Text.Trim().ToUpperInvariant();
            string customer = txtCustomer.Text.Trim();
            string expiry   = txtExpiry.Text.Trim();

            // Only MAC and name are required; the expiry field is not part of this check.
            if (string.IsNullOrEmpty(mac) || string.IsNullOrEmpty(customer))
            {
                System.Windows.Forms.MessageBox.Show(
                    "MAC 주소와 구매자 이름을 입력하세요.",
                    "입력 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Stays null when the field is blank or does not match exactly eight digits in
            // yyyyMMdd order, so a value with separators such as dashes is passed as null without
            // any warning.
            DateTime? expiryDate = null;
            if (System.DateTime.TryParseExact(expiry, "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out DateTime parsed))
                expiryDate = parsed;

            // Whatever GenerateLicense returns replaces the previous result, and that text is what
            // the copy button takes.
            txtResult.Text = LicenseManager.GenerateLicense(mac, customer, expiryDate);
        }
    }
}
