namespace TaxAutoDown.Tests;

public class SmokeTests
{
    [Fact]
    public void Mac() => Assert.NotNull(LicenseManager.GetMacAddress());
}
