using System;
using System.Windows.Forms;

namespace FTPClientSetup
{
    public static class Program
    {
        static bool Failed = false;

        [STAThread]
        public static int Main(string[] args)
        {
            // Assigned with "=" before any "+=", so the exit code handler always runs first.
            // Failed then follows the last finish reported.
            SetupClass.FinishEvent = delegate (bool _success) { Failed = !_success; };

            if (Array.IndexOf(args, "ui") >= 0)
            {
                SetupForm form = new SetupForm(args);
                // SetLogs assigns LogStep with "=", so it must come before the "+=" below or the
                // label handler would be dropped.
                SetLogs(form.AppendLine);
                SetupClass.LogStep += form.ShowStep;
                SetupClass.FinishEvent += form.ShowFinish;
                Application.Run(form);
            }
            else
            {
                SetLogs(Console.WriteLine);
                new SetupClass().Run(args);
            }

            // No finish reported leaves Failed false, so the exit code is 0.
            return Failed ? 1 : 0;
        }


        /// <summary>
        /// points the setup's log delegates at one writer, marking warnings, errors and steps
        /// </summary>
        static void SetLogs(Action<string> _write)
        {
            SetupClass.LogMessage = delegate (string _message) { _write(_message); };
            SetupClass.LogWarning = delegate (string _message) { _write("WARNING: " + _message); };
            SetupClass.LogError = delegate (string _message) { _write("ERROR: " + _message); };
            SetupClass.LogErrorEx = delegate (Exception _ex) { _write("ERROR: " + _ex.Message + Environment.NewLine + _ex.StackTrace); };
            SetupClass.LogStep = delegate (string _message) { _write("STEP: " + _message); };
        }
    }
}
