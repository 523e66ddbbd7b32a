using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

// every run kills the sync processes of the whole machine and shares the registry: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPClientSetup.Tests
{
    /// <summary>
    /// a shop PC for one test: a temporary folder with its Program Files and output folder, the services and
    /// registry keys the test installs, and runs of the built program through stubs/start
    /// </summary>
    public class ShopHost : IDisposable
    {
        public static readonly string Root = FindRoot();
        // no "86" in the name: the program takes any Program Files path holding it for a 64-bit host
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ftpclientsetup-" + Guid.NewGuid().ToString("N").Replace('8', 'x'));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        readonly List<RegistryKey> createdIn = new List<RegistryKey>();
        readonly List<string> created = new List<string>();

        public ShopHost()
        {
            Directory.CreateDirectory(Folder);
            Env["ProgramFiles(x86)"] = ProgramFiles;
            Env["STUB_COMMAND_LOG"] = Path.Combine(Folder, "commands.log");
        }

        public string ProgramFiles { get { return Path.Combine(Folder, "Program Files (x86)"); } }

        /// <summary>the dir= argument, Windows style, so that token.txt lands beside the output folder</summary>
        public string Dir { get { return "dir=" + Folder + "\\WindowsTask"; } }

        public string Output(string _name)
        {
            return File.ReadAllText(Path.Combine(Folder, "WindowsTask", _name));
        }

        public string Commands()
        {
            return File.ReadAllText(Env["STUB_COMMAND_LOG"]);
        }

        public RunResult Run(params string[] _args)
        {
            ProcessStartInfo start = new ProcessStartInfo("bash");
            StringBuilder line = new StringBuilder("\"" + Path.Combine(Root, "stubs", "start") + "\"");
            foreach (string arg in _args) line.Append(" \"" + arg + "\"");
            start.Arguments = line.ToString();
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = Folder;
            foreach (KeyValuePair<string, string> pair in Env)
            {
                if (pair.Value == null) start.EnvironmentVariables.Remove(pair.Key);
                else start.EnvironmentVariables[pair.Key] = pair.Value;
            }

            string port;
            string serverLog = Path.Combine(Root, "stubs", ".run", "server-" + (Env.TryGetValue("STUB_PORT", out port) ? port : "8780") + ".log");
            long seen = File.Exists(serverLog) ? new FileInfo(serverLog).Length : 0;
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return new RunResult { ExitCode = p.ExitCode, Log = output, Requests = File.ReadAllText(serverLog).Substring((int)seen) };
            }
        }

        /// <summary>installs a Windows service where the stand-in service list reads it</summary>
        public void AddService(string _displayName)
        {
            SetRegistry(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\" + _displayName, "DisplayName", _displayName);
        }

        public void SetRegistry(RegistryKey _root, string _path, string _name, string _value)
        {
            using (RegistryKey key = _root.CreateSubKey(_path))
            {
                key.SetValue(_name, _value);
                key.Flush();
            }
            createdIn.Add(_root);
            created.Add(_root == Registry.Users ? _path.Split('\\')[0] : _path);
        }

        public void Dispose()
        {
            for (int i = 0; i < created.Count; i++) createdIn[i].DeleteSubKeyTree(created[i], false);
            Directory.Delete(Folder, true);
        }

        static string FindRoot()
        {
            string dir = Path.GetDirectoryName(typeof(ShopHost).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "stubs", "start"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }


    public class RunResult
    {
        public int ExitCode;
        public string Log;
        /// <summary>the stand-in server's request log lines written during the run</summary>
        public string Requests;
    }
}
