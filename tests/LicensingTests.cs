using System.Reflection;
using Toolpaths.Licensing;
using Xunit;

namespace Toolpaths.Tests;

public class LicensingTests
{
    [Fact]
    public void VerifyFromFileAndSet_refuses_a_missing_file()
    {
        string path = Path.Combine(TestEnvironment.TempDir(), "none.lic");
        Assert.False(LicenseService.Instance.VerifyFromFileAndSet(path, 0, out _));
        Assert.False(LicenseService.Instance.IsLicensed(Edition.Cnc));
    }
}
