using System;
using System.Threading;
using System.Windows.Forms;

namespace FTPClientSetup
{
    /// <summary>
    /// window of the ui mode: runs the setup off the window's thread and shows its step and log
    /// </summary>
    public class SetupForm : Form
    {
        Label StepLabel = new Label();
        TextBox LogBox = new TextBox();

        public SetupForm(string[] _args)
        {
            Text = "FTPClientSetup";
            Width = 700;
            Height = 450;

            StepLabel.Dock = DockStyle.Top;
            LogBox.Dock = DockStyle.Fill;
            LogBox.Multiline = true;
            LogBox.ReadOnly = true;
            LogBox.ScrollBars = ScrollBars.Vertical;
            Controls.Add(LogBox);
            Controls.Add(StepLabel);

            // Setup starts only once the window is shown, so the Invoke calls of its log delegates
            // find a handle. The thread keeps the message loop free.
            Shown += delegate
            {
                Thread setup = new Thread(delegate () { new SetupClass().Run(_args); });
                // A background thread, so closing the window ends the process without waiting for
                // the setup.
                setup.IsBackground = true;
                setup.Start();
            };
        }


        public void AppendLine(string _line)
        {
            // Invoke blocks the setup thread until the line is appended, so lines keep their
            // order.
            Invoke((MethodInvoker)delegate { LogBox.AppendText(_line + Environment.NewLine); });
        }


        public void ShowStep(string _message)
        {
            Invoke((MethodInvoker)delegate { StepLabel.Text = _message; });
        }


        public void ShowFinish(bool _success)
        {
            Invoke((MethodInvoker)delegate { StepLabel.Text = _success ? "setup finished successfully" : "setup failed"; });
        }
    }
}
