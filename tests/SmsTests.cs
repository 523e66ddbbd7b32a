using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace FTPClientSetup.Tests
{
    /// <summary>
    /// detecting each kind of shop management system, and what the setup deploys for it
    /// </summary>
    public class SmsTests
    {
        [Fact]
        public void SqlServerInstanceFallbacks()
        {
            using (ShopHost host = new ShopHost())
            {
                // The instance comes from the service name. MaxxTraxx uses its own database name.
                host.AddService("SQL Server (SS1)");
                host.Run("cn", "lic=MAXX2024", host.Dir);
                Assert.Contains("SET Instance=localhost\\SS1", host.Output("BackupTask.bat"));
                Assert.Contains("sqlcmd -S localhost\\SS1 -Q alter database [MaxxTraxx_Shop] set recovery simple;", host.Commands());
            }
            using (ShopHost host = new ShopHost())
            {
                host.AddService("SQL Server (tracsstd)");
                host.Run("cn", "lic=NAPA2024", host.Dir);
                // The newline pins the whole instance value.
                Assert.Contains("SET Instance=localhost\\tracsstd" + Environment.NewLine, host.Output("BackupTask.bat"));
            }
        }

        [Fact]
        public void MitchelTeamMaintenanceTask()
        {
            using (ShopHost host = new ShopHost())
            {
                host.AddService("SQL Server (SHOPSTREAM)");
                host.Run("cn", "lic=MITC2024", host.Dir);
                string task = host.Output("ElreVikMaintenance.xml");
                // The task file must start with the XML declaration.
                Assert.StartsWith("<?xml", task);
                Assert.Contains("<Command>" + host.Folder + "\\WindowsTask\\DBMaintenance.bat</Command>", task);
                Assert.Contains("<UserId>SYSTEM</UserId>", task);
                Assert.Contains("> result_mnt.txt", host.Output("DBMaintenance.bat"));
            }
        }

        [Fact]
        public void ThirtyTwoBitHostGets7zFrom7z32()
        {
            using (ShopHost host = new ShopHost())
            {
                host.AddService("SQL Server (MPACTSQL)");
                // Without ProgramFiles(x86) the setup treats the host as 32-bit and unpacks
                // 7z32.zip.
                host.Env["ProgramFiles(x86)"] = null;
                host.Env["ProgramFiles"] = Path.Combine(host.Folder, "Program Files");
                RunResult run = host.Run("cn", "lic=MKEY2024", host.Dir);
                Assert.Contains("System 32bit: True", run.Log);
                Assert.Contains("7z32.zip processed successfully", run.Log);
                Assert.True(File.Exists(Path.Combine(host.Folder, "WindowsTask", "7z.exe")));
            }
        }

        [Fact]
        public void RoWriterLargestRegisteredFile()
        {
            using (ShopHost host = new ShopHost())
            {
                string writer = "\\Software\\Progressive Automotive Systems\\R.O. Writer";
                // Two users register R.O. Writer, with files of 100 and 200 bytes. The setup takes
                // the larger one, in data2.
                for (int i = 1; i <= 2; i++)
                {
                    string user = "S-1-5-21-" + Guid.NewGuid().ToString("N");
                    string data = Path.Combine(host.Folder, "data" + i);
                    Directory.CreateDirectory(data);
                    File.WriteAllBytes(Path.Combine(data, "shop" + i + ".mdb"), new byte[i * 100]);
                    host.SetRegistry(Registry.Users, user + writer, "DataPath", data);
                    host.SetRegistry(Registry.Users, user + writer, "DataFile", "shop" + i + ".mdb");
                }

                RunResult run = host.Run("cn", "lic=ROWR2024", host.Dir);
                string bat = host.Output("BackupTask.bat");
                Assert.Contains("SET MonitorFilePath=\"" + Path.Combine(host.Folder, "data2"), bat);
                Assert.Contains("shop2.mdb\"", bat);
                Assert.Contains("SET DatabaseFile=ROWriter.mdb", bat);
                Assert.Contains("SET SQLBackup=false", bat);
                // FixROWriter fails on the test host, yet the bat file is written.
                Assert.Contains("ERROR: FixROWriter", run.Log);
            }
        }

        [Fact]
        public void NapaTracsThroughFirebirdService()
        {
            using (ShopHost host = new ShopHost())
            {
                // Only a Firebird service is present, so the fixed TRACS path is used and no
                // sqlcmd runs.
                host.AddService("Firebird Guardian - DefaultInstance");
                host.Run("cn", "lic=TRAC2024", host.Dir);
                string bat = host.Output("BackupTask.bat");
                Assert.Contains("SET MonitorFilePath=\"C:\\NAPA\\tracs\\db\\TRACS.FDB\"", bat);
                Assert.Contains("SET DatabaseFile=tracs.mdb", bat);
                Assert.DoesNotContain("sqlcmd", host.Commands());
            }
        }

        [Fact]
        public void WinworksFourFiles()
        {
            using (ShopHost host = new ShopHost())
            {
                // No service is registered, yet the four fixed Winworks files are used.
                host.Run("cn", "lic=WINW2024", host.Dir);
                string bat = host.Output("BackupTask.bat");
                Assert.Contains("SET MultiFiles=C:\\AutoShop\\AutoShop.MDB,C:\\AutoShop\\MgmtData.MDB,C:\\AutoShop\\W_Orders.MDB,C:\\AutoShop\\shopdata.mdb", bat);
                Assert.Contains("SET MultiNames=AutoShop.MDB,MgmtData.MDB,W_Orders.MDB,shopdata.mdb", bat);
                Assert.Contains("SET MonitorFilePath=\"C:\\AutoShop\\AutoShop.MDB\"", bat);
                Assert.Contains("%MultiFiles%", bat);
            }
        }

        [Fact]
        public void StopsRunningSyncProcesses()
        {
            using (ShopHost host = new ShopHost())
            {
                Process sync = Sleeper(host, "WinSCP");
                // A second process whose name only starts with WinSCP must survive, so names are
                // matched whole.
                Process other = Sleeper(host, "WinSCPx");
                try
                {
                    // Sync processes are stopped even on a run whose license is rejected.
                    RunResult run = host.Run("cn", "lic=1234");
                    Assert.Contains("WinSCP closed", run.Log);
                    Assert.True(sync.WaitForExit(5000));
                    Assert.False(other.HasExited);
                }
                finally
                {
                    // Kill survivors so the 60 s sleeps never outlive the test.
                    if (!sync.HasExited) sync.Kill();
                    other.Kill();
                }
            }
        }

        static Process Sleeper(ShopHost _host, string _name)
        {
            string path = Path.Combine(_host.Folder, _name);
            // Copies sleep under the wanted name so the process name matches. This needs
            // /bin/sleep.
            File.Copy("/bin/sleep", path);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return Process.Start(path, "60");
        }
    }
}
