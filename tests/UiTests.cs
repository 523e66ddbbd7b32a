using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FTPClientSetup.Tests
{
    public class UiTests
    {
        [Fact]
        public void UiModeShowsLogAndFailure()
        {
            using (ShopHost host = new ShopHost())
            {
                // Main runs in this process, so host.Env is not used and the process variable is
                // set instead.
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", host.ProgramFiles);
                int exitCode = -1;
                // WinForms needs an STA thread, and Application.Run blocks until the window
                // closes.
                Thread main = new Thread(delegate () { exitCode = Program.Main(new string[] { "ui", "lic=1234" }); });
                main.SetApartmentState(ApartmentState.STA);
                main.Start();

                string shown = "";
                Stopwatch clock = Stopwatch.StartNew();
                // Polls every 200 ms, for up to 60 s, until the label reports the failure.
                while (!shown.Contains("setup failed") && clock.Elapsed.TotalSeconds < 60)
                {
                    Thread.Sleep(200);
                    // Control texts are read on the window's own thread.
                    if (Application.OpenForms.Count > 0) shown = (string)Application.OpenForms[0].Invoke(new Func<string>(delegate { return Texts(Application.OpenForms[0]); }));
                }
                // Closing the window ends Application.Run, so Main can return its exit code.
                if (Application.OpenForms.Count > 0) Application.OpenForms[0].Invoke(new MethodInvoker(Application.OpenForms[0].Close));
                Assert.True(main.Join(10000));

                Assert.Contains("setup failed", shown);
                Assert.Contains("ERROR: license is empty or incorrect", shown);
                Assert.Equal(1, exitCode);
            }
        }

        /// <summary>
        /// Joins the text of a control and all its children, one per line.
        /// </summary>
        static string Texts(Control _control)
        {
            StringBuilder texts = new StringBuilder(_control.Text + Environment.NewLine);
            foreach (Control child in _control.Controls) texts.Append(Texts(child));
            return texts.ToString();
        }
    }
}
