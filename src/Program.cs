namespace TaxAutoDown;

internal static class Program
{
    // 라이선스가 없을 때 체험판으로 처리할 수 있는 최대 건수
    private const int TrialLimit = 5;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var form = CreateMainForm((msg, icon) =>
            MessageBox.Show(msg, "TaxAutoDown", MessageBoxButtons.OK, icon));
        if (form != null)
            Application.Run(form);
    }

    /// <summary>
    /// 버전 확인 → 라이선스 확인 → 메인 폼 생성. 실행 불가이면 null.
    /// </summary>
    internal static Form1? CreateMainForm(Action<string, MessageBoxIcon> notify)
    {
        // 1) 버전 확인 — 허가되지 않은 버전/차단된 PC/필수 업데이트/네트워크 불가는 실행 중단
        var version = Task.Run(VersionChecker.CheckAsync).GetAwaiter().GetResult();
        if (version.Status != VersionStatus.Ok)
        {
            notify(version.Message ?? "인터넷 연결을 확인해주세요.\n버전 정보를 확인할 수 없어 실행할 수 없습니다.",
                MessageBoxIcon.Stop);
            return null;
        }
        if (version.Message != null)
            notify(version.Message, MessageBoxIcon.Information);

        // 2) 라이선스 확인 — 없거나 유효하지 않으면 체험판
        var license = LicenseManager.Verify();
        if (license.Valid)
            return new Form1(license.UserName, 0);

        string? reason =
            !license.MacMatch && license.UserName != "" ? $"이 PC(MAC: {license.CurrentMac})에 발급된 라이선스가 아닙니다." :
            license.ExpiryDate != DateTime.MinValue       ? $"라이선스가 만료되었습니다. (만료일: {license.ExpiryDate:yyyy-MM-dd})" :
            license.MacMatch                              ? "license.dat 파일을 읽을 수 없습니다." :
            null; // license.dat 없음
        if (reason != null)
            notify(reason + $"\n\n체험판(최대 {TrialLimit}건)으로 실행합니다.", MessageBoxIcon.Warning);

        return new Form1("", TrialLimit);
    }
}
