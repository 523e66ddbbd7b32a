using Xunit;

namespace FTPClientSetup.Tests
{
    public class StartTests
    {
        [Fact]
        public void HelpListsParametersAndShortLicenseFails()
        {
            using (ShopHost host = new ShopHost())
            {
                // Help exits with 0.
                RunResult help = host.Run("?");
                Assert.Equal(0, help.ExitCode);
                Assert.Contains("lic=LICENSEGUID\t- use this license key", help.Log);
                Assert.Contains("dir=path\t- use this path for setup", help.Log);

                // A four-character license is rejected with exit code 1.
                RunResult shortLicense = host.Run("lic=1234");
                Assert.Equal(1, shortLicense.ExitCode);
                Assert.Contains("ERROR: license is empty or incorrect", shortLicense.Log);
            }
        }
    }
}
