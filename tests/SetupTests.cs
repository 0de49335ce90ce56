/*
 * Each test runs the built setup and its uninstaller under mono in a new Sandbox, either silently
 * or by clicking their dialogs through xdotool. It then checks the installed files, the shortcuts
 * and the Mono registry entry. xUnit builds the SetupBuilds fixture once for the class and hands
 * the same instance to every test, and Dispose runs after each test to kill whatever it left
 * running.
 */
using System;
using System.IO;
using Xunit;

namespace DrCoder.Installer.Tests
{
    public sealed class SetupTests : IClassFixture<SetupBuilds>, IDisposable
    {
        /// <summary>
        /// Click matches these titles whole as regular expressions, and the .+ spans the middle of
        /// the title so the pattern stays ASCII as Click requires.
        /// </summary>
        private const string Welcome = "DrCoder Setup .+ Zennovo";
        private const string Finished = "DrCoder Installation Complete";
        private const string Confirm = "Uninstall DrCoder .+ Zennovo";
        private readonly SetupBuilds builds;

        public SetupTests(SetupBuilds builds)
        {
            this.builds = builds;
        }

        /// <summary>
        /// This runs after every test, passed or failed, so a hung setup or an open dialog cannot
        /// outlive its test.
        /// </summary>
        public void Dispose()
        {
            Sandbox.EndAll();
        }

        /// <summary>
        /// A plain setup beside an application folder: DrCoder.exe, which notes where it was
        /// started, a sub-folder, and what the copy skips.
        /// </summary>
        private Sandbox FolderSetup()
        {
            // The plain build has no payload, so this setup copies the folder it sits in rather
            // than extracting anything.
            var box = new Sandbox(builds, builds.Plain);
            string exe = Path.Combine(box.App, "DrCoder.exe");
            // The script writes its working directory to $HOME/launched, which lets a test see
            // both that DrCoder was started and where; the executable bit lets the setup start it.
            File.WriteAllText(exe, "#!/bin/sh\npwd > \"$HOME/launched\"\n");
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
            // Each file.txt holds its own folder's name, so a copied file shows which folder it
            // came from; of these, only "sub" is expected to be installed.
            foreach (string dir in new[] { "sub", "release", ".git", Path.Combine("sub", "release") })
            {
                Directory.CreateDirectory(Path.Combine(box.App, dir));
                File.WriteAllText(Path.Combine(box.App, dir, "file.txt"), dir);
            }
            File.WriteAllText(Path.Combine(box.App, "DrCoder-0.9.exe"), "");
            return box;
        }

        [Fact]
        public void SilentInstallCopiesItsFolderMakesShortcutsAndRegisters()
        {
            Sandbox box = FolderSetup();
            // The unknown argument and the lower-case /s show that stray arguments are ignored and
            // the switch is matched without case; an empty string means nothing was printed to
            // stdout or stderr.
            Assert.Equal("", box.Run(box.Setup, "unknown", "/s"));

            Assert.Equal("sub", File.ReadAllText(Path.Combine(box.InstallDir, "sub", "file.txt")));
            Assert.True(File.Exists(box.Uninstaller));
            // The setup itself is also absent, so it does not copy itself along with its folder.
            foreach (string skipped in new[] { "release", ".git", Path.Combine("sub", "release"), "DrCoder-0.9.exe", "DrCoder-Setup.exe" })
            {
                Assert.False(Path.Exists(Path.Combine(box.InstallDir, skipped)), skipped);
            }
            var entry = box.Entry();
            Assert.Equal("DrCoder", entry["DisplayName"]);
            Assert.Equal("1.0.0", entry["DisplayVersion"]);
            Assert.Equal("Zennovo", entry["Publisher"]);
            Assert.Equal(box.InstallDir, entry["InstallLocation"]);
            Assert.Equal("\"" + box.Uninstaller + "\" /UNINSTALL", entry["UninstallString"]);
            Assert.Equal("\"" + box.Uninstaller + "\" /UNINSTALL /S", entry["QuietUninstallString"]);
            foreach (string lnk in new[] { box.StartMenuLnk, box.DesktopLnk })
            {
                string[] lines = File.ReadAllLines(lnk);
                // Each shortcut file is read as text lines, one of which must name the target and
                // one the icon at index 0.
                Assert.Contains("TargetPath=" + Path.Combine(box.InstallDir, "DrCoder.exe"), lines);
                Assert.Contains("IconLocation=" + Path.Combine(box.InstallDir, "DrCoder.ico") + ",0", lines);
            }
        }

        [Fact]
        public void SilentInstallExtractsThePayloadInsteadOfCopying()
        {
            // The payload build must install the zip's contents, so beside.txt must stay out, and
            // readme.txt from the earlier install must be overwritten with "new".
            var box = new Sandbox(builds, builds.WithPayload);
            File.WriteAllText(Path.Combine(box.App, "beside.txt"), "");
            Directory.CreateDirectory(box.InstallDir);
            File.WriteAllText(Path.Combine(box.InstallDir, "readme.txt"), "old");
            Assert.Equal("", box.Run(box.Setup, "--SILENT"));

            // The "docs/" entry yields an empty folder, and bin/tools is created even though the
            // zip has no entries for those folders.
            Assert.True(Directory.Exists(Path.Combine(box.InstallDir, "docs")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(box.InstallDir, "bin", "tools", "run.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(box.InstallDir, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(box.InstallDir, "beside.txt")));
            Assert.True(File.Exists(box.Uninstaller));
        }

        [Fact]
        public void InstallWithDialogsStopsOnNoAndRunsThroughOnYes()
        {
            Sandbox box = FolderSetup();
            var setup = box.Start(box.Setup);
            // Answering No on the welcome dialog ends the setup before any install folder is made.
            Sandbox.Click(Welcome, "No");
            Sandbox.Finish(setup);
            Assert.False(Directory.Exists(box.InstallDir));

            setup = box.Start(box.Setup);
            Sandbox.Click(Welcome, "Yes");
            // Answering No on the finish dialog must not start DrCoder, which the last assertion
            // checks through the absent launched file.
            Sandbox.Click(Finished, "No");
            Sandbox.Finish(setup);
            foreach (string file in new[] { Path.Combine("sub", "file.txt"), "Uninstall.exe", "DrCoder.ico" })
            {
                Assert.True(File.Exists(Path.Combine(box.InstallDir, file)), file);
            }
            Assert.True(File.Exists(box.StartMenuLnk));
            Assert.True(File.Exists(box.DesktopLnk));
            Assert.Equal(box.InstallDir, box.Entry()["InstallLocation"]);
            Assert.False(File.Exists(Path.Combine(box.Home, "launched")));
        }

        [Fact]
        public void YesOnTheFinishDialogLaunchesDrCoderInTheInstallFolder()
        {
            Sandbox box = FolderSetup();
            var setup = box.Start(box.Setup);
            Sandbox.Click(Welcome, "Yes");
            Sandbox.Click(Finished, "Yes");
            Sandbox.Finish(setup);
            string launched = Path.Combine(box.Home, "launched");
            // DrCoder may start after the setup has exited, and the file can exist before pwd has
            // written to it, so the test waits for non-empty content; Trim drops pwd's newline.
            Assert.True(Sandbox.Eventually(() => File.Exists(launched) && File.ReadAllText(launched) != ""));
            Assert.Equal(box.InstallDir, File.ReadAllText(launched).Trim());
        }

        [Fact]
        public void SilentUninstallRemovesShortcutsEntryAndFolder()
        {
            Sandbox box = FolderSetup();
            box.Run(box.Setup, "/S");
            // Another spelling of the switches, long and lower-case, must be accepted too.
            Assert.Equal("", box.Run(box.Uninstaller, "--uninstall", "--silent"));

            Assert.False(File.Exists(box.StartMenuLnk));
            Assert.False(File.Exists(box.DesktopLnk));
            Assert.Null(box.Entry());
            // The folder and the script in Temp are removed after the uninstaller exits, so both
            // are polled instead of checked once.
            Assert.True(Sandbox.Eventually(() => !Directory.Exists(box.InstallDir)));
            Assert.True(Sandbox.Eventually(() => !File.Exists(Path.Combine(box.Temp, "drcoder_uninstall.cmd"))));

            // Run from the folder that it was downloaded to, the setup removes the install folder
            // and leaves its own.
            box.Run(box.Setup, "/S");
            // Here the setup in App runs the uninstall, and the assertions show that only the
            // install folder is removed.
            box.Run(box.Setup, "/UNINSTALL", "/S");
            Assert.True(Sandbox.Eventually(() => !Directory.Exists(box.InstallDir)));
            Assert.True(File.Exists(box.Setup));
        }

        [Fact]
        public void UninstallWithDialogsStopsOnNoAndRunsThroughOnYes()
        {
            Sandbox box = FolderSetup();
            box.Run(box.Setup, "/S");
            var uninstall = box.Start(box.Uninstaller, "/UNINSTALL");
            Sandbox.Click(Confirm, "No");
            Sandbox.Finish(uninstall);
            Assert.NotNull(box.Entry());

            // A lower-case /uninstall must work as well as the upper-case form.
            uninstall = box.Start(box.Uninstaller, "/uninstall");
            Sandbox.Click(Confirm, "Yes");
            Sandbox.Click("Uninstall Complete", "OK");
            Sandbox.Finish(uninstall);
            Assert.False(File.Exists(box.StartMenuLnk));
            Assert.Null(box.Entry());
            Assert.True(Sandbox.Eventually(() => !Directory.Exists(box.InstallDir)));
        }

        [Fact]
        public void FailuresAreQuietWhenSilentAndShowDialogsOtherwise()
        {
            // The install folder's place is taken by a file.
            Sandbox box = FolderSetup();
            Directory.CreateDirectory(Path.GetDirectoryName(box.InstallDir));
            // A plain file at the install path makes creating the install folder fail.
            File.WriteAllText(box.InstallDir, "");
            // A silent failure prints nothing and leaves no registry entry.
            Assert.Equal("", box.Run(box.Setup, "/S"));
            Assert.Null(box.Entry());
            var setup = box.Start(box.Setup);
            Sandbox.Click(Welcome, "Yes");
            Sandbox.Click("DrCoder Setup Error", "OK");
            Sandbox.Finish(setup);
            Assert.Null(box.Entry());

            // The uninstall cannot write its removal script, whose place is taken by a folder.
            box = FolderSetup();
            box.Run(box.Setup, "/S");
            // A folder at the script's path makes writing the removal script fail, which brings up
            // the error dialog titled "DrCoder", and afterwards the uninstaller is still in place.
            Directory.CreateDirectory(Path.Combine(box.Temp, "drcoder_uninstall.cmd"));
            var uninstall = box.Start(box.Uninstaller, "/UNINSTALL");
            Sandbox.Click(Confirm, "Yes");
            Sandbox.Click("DrCoder", "OK");
            Sandbox.Finish(uninstall);
            Assert.True(File.Exists(box.Uninstaller));
        }
    }
}
