using System;
using System.IO;
using Xunit;

namespace FTPClientSetup.Tests
{
    /// <summary>
    /// the setup of a SQL Server shop end to end, signing in at the gateway and what earlier installs hand on
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// The test server hands out this token for this license. The token is 32 hex digits, so
        /// new Guid parses it.
        /// </summary>
        const string MKeyLicense = "B3438C9B-7F85-4984-A339-AC7DEE4C1481";
        const string MKeyToken = "A090066237E444F7B55ABF0D80FB0427";

        /// <summary>
        /// The setup turns this service name into the instance localhost\MPACTSQL.
        /// </summary>
        static ShopHost MKeyHost()
        {
            ShopHost host = new ShopHost();
            host.AddService("SQL Server (MPACTSQL)");
            return host;
        }

        /// <summary>
        /// Writes the config where a previous gateway install is looked for, replacing any earlier
        /// one, and returns its folder.
        /// </summary>
        static string GatewayConfig(ShopHost _host, string _body)
        {
            string dir = Path.Combine(_host.ProgramFiles, "ElreVik Software", "ElreVik Software");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.config"), "<Config>" + _body + "</Config>");
            return dir;
        }

        [Fact]
        public void SqlServerShopByWelcomeCode()
        {
            using (ShopHost host = MKeyHost())
            {
                RunResult run = host.Run("cn", "lic=MKEY2024", host.Dir);
                string output = host.Folder + "\\WindowsTask\\";

                Assert.Contains("BACKUP DATABASE [mkey] TO DISK = '" + output + "MKey_full.bak'", host.Output("full.txt"));
                Assert.Contains("TO DISK = '" + output + "MKey_diff.bak' WITH DIFFERENTIAL", host.Output("diff.txt"));
                string bat = host.Output("BackupTask.bat");
                Assert.Contains("SET TaskName=ElrevikDataSync1001", bat);
                Assert.Contains("SET AuthToken=" + MKeyToken, bat);
                Assert.Contains("SET FTPPath=FTP01.EXAMPLE.NET", bat);
                Assert.Contains("SET Instance=localhost\\MPACTSQL", bat);
                Assert.Contains("SET SQLBackup=true", bat);
                Assert.Contains("SET ClientVersion=", bat);
                string task = host.Output("task.xml");
                Assert.Contains("<Command>" + output + "BackupTask.bat</Command>", task);
                Assert.Contains("<WorkingDirectory>" + output + "</WorkingDirectory>", task);
                // token.txt holds the dashed Guid form, while the bat file keeps the 32-digit
                // form.
                Assert.Equal(new Guid(MKeyToken).ToString(), File.ReadAllText(Path.Combine(host.Folder, "token.txt")));
                string commands = host.Commands();
                Assert.Contains("netsh advfirewall firewall add rule", commands);
                Assert.Contains("sqlcmd -S localhost\\MPACTSQL -Q alter database [mkey] set recovery simple;", commands);
                // The task user's password is the first 12 characters of the token.
                Assert.Contains("net user /add ElrevikTsk " + MKeyToken.Substring(0, 12), host.Output("admin.bat"));
                // Task creation fails on the test host, yet the outputs checked above are still
                // written.
                Assert.Contains("ERROR: Task can not be created", run.Log);
                // Downloads go through port 443, never plain http.
                Assert.Contains("CONNECT download.example:443", run.Requests);
                Assert.DoesNotContain("GET http://", run.Requests);
            }
        }

        [Fact]
        public void DatacenterFallbackWhenGatewayUnreachable()
        {
            using (ShopHost host = MKeyHost())
            {
                // A refused connection on the stub port sends the setup to the datacenter, which
                // gives FTPPath FTP1.
                host.Env["STUB_PORT"] = "8781";
                host.Env["STUB_REFUSE_CONNECT"] = "1";
                RunResult run = host.Run("cn", "lic=MKEY2024", host.Dir);

                Assert.Contains("DATACENTER location detected", run.Log);
                // The newline pins the whole value, so FTP01 would not match.
                Assert.Contains("SET FTPPath=FTP1" + Environment.NewLine, host.Output("BackupTask.bat"));
                Assert.Contains("CONNECT datacenter.example:443", run.Requests);
                Assert.Contains("GET /de/gateway.aspx?", run.Requests);
                Assert.Contains("GET /dw/SMSScripts/MKey_full.sql.txt", run.Requests);
                Assert.Contains("GET /dw/ClientSetup/data.zip", run.Requests);
                Assert.DoesNotContain("download.example", run.Requests);
                Assert.DoesNotContain("GET http://", run.Requests);
            }
        }

        [Fact]
        public void UnknownAndLogBackupShopsAreRefused()
        {
            using (ShopHost host = MKeyHost())
            {
                // A random GUID is unknown to the server, so no token comes back.
                RunResult unknown = host.Run("cn", "lic=" + Guid.NewGuid(), host.Dir);
                Assert.Equal(1, unknown.ExitCode);
                Assert.Contains("ERROR: no token back, or wrong token: empty", unknown.Log);
                Assert.Contains("ERROR: authentication to the server failed", unknown.Log);

                RunResult logBackup = host.Run("cn", "lic=VAST2024", host.Dir);
                Assert.Equal(1, logBackup.ExitCode);
                Assert.Contains("ERROR: shop is set to be log backup shop", logBackup.Log);
                // A refused log backup shop gets no bat file.
                Assert.False(File.Exists(Path.Combine(host.Folder, "WindowsTask", "BackupTask.bat")));
            }
        }

        [Fact]
        public void PreviousGatewayInstallGivesFolderAndLicense()
        {
            using (ShopHost host = MKeyHost())
            {
                Directory.CreateDirectory(Path.Combine(host.Folder, "cache"));
                // BasePath ends in \cache, and the output folder is taken from its parent.
                GatewayConfig(host, "<BasePath>" + host.Folder + "\\cache</BasePath><License>" + MKeyLicense + "</License>");

                // No license and no dir: both come from the gateway config.
                RunResult run = host.Run("cn");
                Assert.Contains("Output directory: " + host.Folder + "\\WindowsTask\\", run.Log);
                // The license is logged in lower case, as a Guid.
                Assert.Contains("using license from gateway setup " + MKeyLicense.ToLower(), run.Log);
                Assert.Contains("SET AuthToken=" + MKeyToken, host.Output("BackupTask.bat"));

                // With these switches neither previous-install lookup is logged.
                RunResult skipped = host.Run("cn", "!l", "!b", host.Dir);
                Assert.DoesNotContain("looking for previous service based setup", skipped.Log);
                Assert.DoesNotContain("using license from gateway setup", skipped.Log);

                GatewayConfig(host, "<License>not-a-guid</License>");
                // An unparsable license only warns, and the setup still asks for a token.
                RunResult badLicense = host.Run("cn", "!fs", host.Dir);
                Assert.Contains("WARNING: can not parse config license to GUID not-a-guid", badLicense.Log);
                Assert.Contains("STEP: getting authentication token", badLicense.Log);
            }
        }

        [Fact]
        public void PreviousFtpInstallGivesTokenAndValues()
        {
            using (ShopHost host = MKeyHost())
            {
                host.Run("cn", "lic=MKEY2024", host.Dir);
                string bat = Path.Combine(host.Folder, "WindowsTask", "BackupTask.bat");
                // Changing the written value forces the rerun to carry it over.
                File.WriteAllText(bat, File.ReadAllText(bat).Replace("SET MultiInstance=false", "SET MultiInstance=true"));

                // Without a license, the token is read back from the previous bat file.
                RunResult again = host.Run("cn", host.Dir);
                Assert.Contains("using token from previous ftp " + new Guid(MKeyToken), again.Log);
                Assert.Contains("restoring setting MultiInstance from false to true", again.Log);
                Assert.Contains("SET MultiInstance=true", host.Output("BackupTask.bat"));

                // This skips the ftp lookup; with no license left, authentication fails.
                RunResult skipped = host.Run("cn", "!fs", host.Dir);
                Assert.DoesNotContain("looking for previous ftp setup", skipped.Log);
                Assert.Contains("ERROR: authentication to the server failed", skipped.Log);

                // An unknown token is refused, and the setup retries with the license from the
                // gateway config.
                File.WriteAllText(bat, File.ReadAllText(bat).Replace(MKeyToken, Guid.NewGuid().ToString("N").ToUpper()));
                GatewayConfig(host, "<License>" + MKeyLicense + "</License>");
                RunResult refused = host.Run("cn", host.Dir);
                Assert.Contains("WARNING: trying again with shop license key " + MKeyLicense.ToLower(), refused.Log);
                Assert.Contains("SET AuthToken=" + MKeyToken, host.Output("BackupTask.bat"));
            }
        }

        [Fact]
        public void LicenseGuidAndMultiInstance()
        {
            using (ShopHost host = MKeyHost())
            {
                RunResult run = host.Run("cn", "lic=" + MKeyLicense, "m", host.Dir);
                // A license in GUID form is sent as is in the lic= query.
                Assert.Contains("&lic=" + MKeyLicense, run.Log);
                string bat = host.Output("BackupTask.bat");
                Assert.Contains("SET AuthToken=" + MKeyToken, bat);
                Assert.Contains("SET MultiInstance=true", bat);
            }
        }

        [Fact]
        public void HostNameFromParameterAndConfigFile()
        {
            using (ShopHost host = new ShopHost())
            {
                host.AddService("SQL Server (CUSTOM)");
                host.Run("cn", "lic=MKEY2024", "hn=localhost\\CUSTOM", host.Dir);
                Assert.Contains("SET Instance=localhost\\CUSTOM", host.Output("BackupTask.bat"));

                host.AddService("SQL Server (FROMFILE)");
                // A config.txt beside the built setup overrides hn=. It is deleted in finally so
                // other tests never see it.
                string config = Path.Combine(ShopHost.Root, "src", "bin", "Debug", "net48", "config.txt");
                File.WriteAllText(config, "HostName localhost\\FROMFILE\nDatabaseName filedb\n");
                try
                {
                    RunResult run = host.Run("cn", "lic=MKEY2024", "hn=localhost\\CUSTOM", host.Dir);
                    Assert.Contains("custom database name detected: filedb", run.Log);
                    Assert.Contains("SET Instance=localhost\\FROMFILE", host.Output("BackupTask.bat"));
                }
                finally { File.Delete(config); }
            }
        }
    }
}
