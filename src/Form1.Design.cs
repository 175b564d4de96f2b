/*
 * Holds a shared palette of colors and fonts, plus builders for the dark status list and two
 * read-only text viewer dialogs. Each dialog shows its content in an unwrapped text box that fills
 * the form, with a button below that copies the text to the clipboard. The builders only construct
 * the forms; showing and disposing them is up to the caller.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaxAutoDown;

/// <summary>
/// Form1 의 UI 색상/폰트 팔레트 + ListBox/Dialog 스타일 헬퍼.
/// </summary>
// 적용 대상: 좌측 "처리 상태" ListBox 와 모달 Dialog(오류 로그/이력 상세).
internal static class Form1Design
{
    /// <summary>
    /// Brand colors as ARGB values, shared by any form that reads them.
    /// </summary>
    internal static readonly Color PrimaryBlue   = Color.FromArgb(25, 118, 210);
    internal static readonly Color DarkBlue      = Color.FromArgb(13, 71, 161);
    internal static readonly Color AccentOrange  = Color.FromArgb(230, 81, 0);
    internal static readonly Color NeutralGray   = Color.FromArgb(120, 144, 156);
    internal static readonly Color SuccessGreen  = Color.FromArgb(27, 128, 62);
    internal static readonly Color ErrorRed      = Color.FromArgb(198, 40, 40);
    internal static readonly Color SurfaceWhite  = Color.White;
    /// <summary>
    /// Each font is a single static instance shared by every control that uses it, so a control
    /// must not dispose it.
    /// </summary>
    internal static readonly Font ConsoleFont    = new("Consolas", 9f);
    internal static readonly Font KoreanFont     = new("맑은 고딕", 9.5f);
    
    internal static void ApplyStatusListStyle(ListBox lst)
    {
        lst.Font = KoreanFont;
        // The near-black background with light green text matches the error log dialog's text box,
        // so both read as the same console style.
        lst.BackColor = Color.FromArgb(30, 30, 30);
        lst.ForeColor = Color.LightGreen;
        lst.BorderStyle = BorderStyle.None;
    }
    internal static Form CreateErrorLogDialog(string content)
    {
        // CenterParent only takes effect when the form is shown as a dialog with an owner.
        var frm = new Form { Text = "오류 로그 (최근 100줄)", Size = new Size(700, 500), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var txt = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = ConsoleFont, Text = content, BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.LightGreen, WordWrap = false };
        var btn = new Button { Text = "클립보드 복사", Dock = DockStyle.Bottom, Height = 32 };
        btn.Click += (_, _) => Clipboard.SetText(txt.Text);
        // The text box is added before the button, so docking gives the bottom strip to the button
        // first and the Fill text box takes the rest; reversing the order would let the text box
        // cover the button.
        frm.Controls.AddRange(new Control[] { txt, btn });
        return frm;
    }
    internal static Form CreateHistoryDialog(string content)
    {
        var frm = new Form { Text = "다운로드 이력 상세", Size = new Size(720, 520), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        // Unlike the error log, this uses the Korean font and default colors, so Korean history
        // text renders in a proportional face.
        var txt = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = KoreanFont, Text = content, WordWrap = false };
        var btn = new Button { Text = "클립보드 복사", Dock = DockStyle.Bottom, Height = 32 };
        btn.Click += (_, _) => Clipboard.SetText(txt.Text);
        frm.Controls.AddRange(new Control[] { txt, btn });
        return frm;
    }
}
