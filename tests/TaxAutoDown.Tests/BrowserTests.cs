using System.Management;
using System.Reflection;
using OpenQA.Selenium;

namespace TaxAutoDown.Tests;

public class BrowserTests
{
    private const string PdfPrinter = "Microsoft Print to PDF";

    private static string? DefaultPrinter()
    {
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer WHERE Default = TRUE");
        using var printers = searcher.Get();
        foreach (ManagementObject p in printers) using (p) return p["Name"]?.ToString();
        return null;
    }

    [Fact]
    public void StartBrowser_opens_hometax_with_the_pdf_printer_default_until_dispose()
    {
        using var site = new StandIn("hometax/server.py");
        Environment.SetEnvironmentVariable("HOMETAX_STANDIN_PORT", site.Port.ToString());
        var firstDefault = DefaultPrinter();
        Assert.NotNull(firstDefault);
        Assert.NotEqual(PdfPrinter, firstDefault);

        var settings = new AppSettings { DownloadFolder = Path.Combine(Path.GetTempPath(), "taxautodown-browser-test") };
        using (var bot = new HometaxBot(settings))
        {
            bot.StartBrowser();
            var driver = (IWebDriver)typeof(HometaxBot).GetField("_driver", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(bot)!;
            Assert.StartsWith("https://www.hometax.go.kr/", driver.Url);
            Assert.Empty(driver.FindElements(By.Id("main-frame-error")));   // Chromium's own error page
            Assert.Equal(PdfPrinter, DefaultPrinter());
        }
        Assert.Equal(firstDefault, DefaultPrinter());
    }
}
