using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace DrCoder.Installer.Tests
{
    /// <summary>
    /// The setup built as a user builds it, and once more from a copy of src/ with a payload zip,
    /// so that the plain build's obj and bin stay without a payload.
    /// </summary>
    public sealed class SetupBuilds
    {
        public readonly string Repo = AppContext.BaseDirectory;
        public readonly string Plain;
        public readonly string WithPayload;

        public SetupBuilds()
        {
            while (!Directory.Exists(Path.Combine(Repo, "stubs")))
            {
                Repo = Path.GetDirectoryName(Repo.TrimEnd('/'));
            }
            Plain = Build(Path.Combine(Repo, "src"));

            string copy = Directory.CreateTempSubdirectory("drcoder-payload-").FullName;
            File.Copy(Path.Combine(Repo, "src", "Program.cs"), Path.Combine(copy, "Program.cs"));
            File.Copy(Path.Combine(Repo, "src", "DrCoder.Installer.csproj"), Path.Combine(copy, "DrCoder.Installer.csproj"));
            // The payload holds a directory entry, a file in folders that it does not list, and a
            // file that the test leaves from an earlier install.
            using (var archive = ZipFile.Open(Path.Combine(copy, "app.zip"), ZipArchiveMode.Create))
            {
                archive.CreateEntry("docs/");
                foreach (string name in new[] { "bin/tools/run.txt", "readme.txt" })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write("new");
                    }
                }
            }
            WithPayload = Build(copy, "-p:Payload=" + Path.Combine(copy, "app.zip"));
        }

        private static string Build(string project, params string[] properties)
        {
            var info = new ProcessStartInfo("dotnet", new[] { "build", project, "-c", "Release" }.Concat(properties));
            info.RedirectStandardOutput = true;
            using (Process build = Process.Start(info))
            {
                string log = build.StandardOutput.ReadToEnd();
                build.WaitForExit();
                Assert.True(build.ExitCode == 0, "Build failed:\n" + log);
            }
            return Path.Combine(project, "bin", "Release", "net48", "DrCoder-Setup.exe");
        }
    }

    /// <summary>
    /// A home, temp, working and application folder of one test's own. The setup runs there under
    /// mono with stubs/ first on PATH, as a user runs it. Under Mono the install folder lies in
    /// the XDG data folder, and the Start Menu folder is empty, so its Programs folder lands in
    /// the working folder.
    /// </summary>
    public sealed class Sandbox
    {
        private static readonly List<Process> started = new List<Process>();
        private readonly string root = Directory.CreateTempSubdirectory("drcoder-test-").FullName;
        private readonly string stubs;

        public string Home => Path.Combine(root, "home");
        public string Temp => Path.Combine(root, "tmp");
        public string Work => Path.Combine(root, "work");
        public string App => Path.Combine(root, "app");
        public string Setup => Path.Combine(App, "DrCoder-Setup.exe");
        public string InstallDir => Path.Combine(Home, ".local", "share", "Programs", "DrCoder");
        public string Uninstaller => Path.Combine(InstallDir, "Uninstall.exe");
        public string StartMenuLnk => Path.Combine(Work, "Programs", "DrCoder", "DrCoder.lnk");
        public string DesktopLnk => Path.Combine(Home, "Desktop", "DrCoder.lnk");

        public Sandbox(SetupBuilds builds, string setup)
        {
            foreach (string dir in new[] { Path.Combine(Home, "Desktop"), Temp, Work, App })
            {
                Directory.CreateDirectory(dir);
            }
            File.Copy(setup, Setup);
            stubs = Path.Combine(builds.Repo, "stubs");
        }

        public Process Start(string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono", new[] { exe }.Concat(args));
            info.WorkingDirectory = Work;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.Environment["HOME"] = Home;
            info.Environment["TMPDIR"] = Temp;
            info.Environment["PATH"] = stubs + ":" + info.Environment["PATH"];
            info.Environment.Remove("XDG_DATA_HOME");
            info.Environment.Remove("XDG_CONFIG_HOME");
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        /// <summary>
        /// Waits for the setup to end and returns all that it printed.
        /// </summary>
        public static string Finish(Process process)
        {
            Assert.True(process.WaitForExit(60000), "The setup did not end.");
            return process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        }

        public string Run(string exe, params string[] args)
        {
            return Finish(Start(exe, args));
        }

        /// <summary>
        /// Ends whatever a failed test left running, so that no dialog or click of it stays behind.
        /// </summary>
        public static void EndAll()
        {
            foreach (Process process in started.Where(p => !p.HasExited))
            {
                process.Kill(true);
            }
            started.Clear();
        }

        /// <summary>
        /// The uninstall entry's values, read from Mono's registry files, or null without one.
        /// </summary>
        public Dictionary<string, string> Entry()
        {
            string file = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "drcoder", "values.xml");
            if (!File.Exists(file))
            {
                return null;
            }
            return XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        /// <summary>
        /// Waits for the dialog whose whole title the pattern matches, then clicks its button. Mono
        /// gives WM_NAME, which xdotool reads, the UTF-8 bytes of the title as Latin-1, so a
        /// pattern holds no character beyond ASCII.
        /// </summary>
        public static void Click(string title, string button)
        {
            foreach (string[] args in new[]
            {
                new[] { "search", "--sync", "--onlyvisible", "--name", "^" + title + "$" },
                new[] { "search", "--sync", "--onlyvisible", "--name", "^" + button + "$", "mousemove", "--window", "%1", "10", "10", "click", "1" },
            })
            {
                var info = new ProcessStartInfo("xdotool", args);
                info.RedirectStandardOutput = true;
                Process xdotool = Process.Start(info);
                started.Add(xdotool);
                Assert.True(xdotool.WaitForExit(30000), "No window: " + title + " " + button);
            }
        }

        /// <summary>
        /// Polls for a few seconds, for what the uninstall's scheduled script does after it ends.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
