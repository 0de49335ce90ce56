/*
 * Installs or uninstalls a desktop application for the current user, and Main chooses the mode
 * from command-line switches. Install unpacks an embedded zip resource into a folder under local
 * application data, or copies the folder the executable runs from when that resource is absent. It
 * then copies itself in as Uninstall.exe, saves an icon, creates shortcuts and writes an uninstall
 * entry under the current user's registry hive. Uninstall removes the shortcuts and registry
 * entry, then hands removal of the install folder to a short cmd script. Both modes show message
 * boxes unless silent is set, and they report failures only through those boxes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DrCoder.Installer
{
    static class Program
    {
        /// <summary>
        /// This name also builds the install folder, the Start Menu folder and the registry key
        /// name, and uninstall rebuilds the same three paths from it, so both sides change
        /// together.
        /// </summary>
        private const string APP_NAME = "DrCoder";
        private const string APP_VERSION = "1.0.0";
        private const string PUBLISHER = "Zennovo";
        private const string URL_WEBSITE = "https://drcoder.example";

        /// <summary>
        /// Marks the process as DPI aware so the message boxes are drawn at the display's real
        /// scale.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [STAThread]
        static void Main(string[] args)
        {
            // Any failure here is ignored, because it only affects how the dialogs are scaled.
            try { SetProcessDPIAware(); } catch { }

            bool isSilent = false;
            bool isUninstall = false;

            // Switches are matched case-insensitively and in any order, and unknown arguments are
            // ignored. An uninstall switch anywhere wins, so "/s --UNINSTALL" runs a silent
            // uninstall.
            foreach (string arg in args)
            {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) || arg.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                    isSilent = true;
                if (arg.Equals("/UNINSTALL", StringComparison.OrdinalIgnoreCase) || arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                    isUninstall = true;
            }

            if (isUninstall)
            {
                PerformUninstall(isSilent);
            }
            else
            {
                PerformInstall(isSilent);
            }
        }

        /// <summary>
        /// The target folder is fixed per user and the caller cannot choose it. All steps share one
        /// try, so the first exception that escapes skips every later step.
        /// </summary>
        private static void PerformInstall(bool silent)
        {
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", APP_NAME);

            if (!silent)
            {
                var res = MessageBox.Show(
                    "Welcome to the DrCoder " + APP_VERSION + " Setup Wizard.\n\nDrCoder is an open-source, local-first Android Device Management & Diagnostics Platform.\n\nInstallation Target:\n" + installDir + "\n\nDo you wish to continue?",
                    "DrCoder Setup — " + PUBLISHER,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                // Any answer but Yes returns before anything touches disk.
                if (res != DialogResult.Yes) return;
            }

            try
            {
                Directory.CreateDirectory(installDir);

                // This is only used by the copy fallback below.
                string sourceDir = AppDomain.CurrentDomain.BaseDirectory;
                bool extracted = false;
                string tempZip = null;

                // 1. Extract ZIP Payload if present
                try
                {
                    // The resource name must match exactly. When the assembly has no such resource
                    // the stream is null, extracted stays false and the folder copy runs instead.
                    using (var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DrCoderPayload"))
                    {
                        if (payloadStream != null)
                        {
                            // The resource is copied to a temp file with a GUID name, so parallel
                            // runs never share a path. The file is deleted afterwards, whether or
                            // not extraction succeeds, and a failed delete is ignored.
                            tempZip = Path.Combine(Path.GetTempPath(), "drcoder_setup_" + Guid.NewGuid().ToString("N") + ".zip");
                            using (var fileStream = new FileStream(tempZip, FileMode.Create, FileAccess.Write))
                            {
                                payloadStream.CopyTo(fileStream);
                            }

                            // The resource is staged in a file because ZipFile.OpenRead takes a
                            // path rather than a stream.
                            using (var archive = ZipFile.OpenRead(tempZip))
                            {
                                foreach (var entry in archive.Entries)
                                {
                                    // An entry with an empty Name is a directory entry; for
                                    // example, "lib/" has Name "" and FullName "lib/".
                                    string destPath = Path.Combine(installDir, entry.FullName);
                                    if (string.IsNullOrEmpty(entry.Name))
                                    {
                                        Directory.CreateDirectory(destPath);
                                    }
                                    else
                                    {
                                        // Parent folders are created for every file because an
                                        // archive need not contain directory entries. Existing
                                        // files are overwritten, so a reinstall replaces them in
                                        // place.
                                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                                        entry.ExtractToFile(destPath, true);
                                    }
                                }
                            }
                            // This is set only after every entry is extracted. An exception midway
                            // fails the install, so the folder copy below never runs over it.
                            extracted = true;
                        }
                    }
                }
                finally
                {
                    if (tempZip != null)
                    {
                        try { File.Delete(tempZip); } catch { }
                    }
                }

                // 2. Fallback: Direct file copy
                if (!extracted)
                {
                    // isRoot is true so that CopyDirectory skips setup binaries at the top level
                    // only.
                    CopyDirectory(sourceDir, installDir, true);
                }

                // 3. Copy Uninstall.exe to install dir
                string uninstallerPath = Path.Combine(installDir, "Uninstall.exe");
                // When this already runs as the installed Uninstall.exe, copying is skipped
                // because File.Copy onto its own source throws.
                string currentExe = Assembly.GetExecutingAssembly().Location;
                if (!string.Equals(currentExe, uninstallerPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(currentExe, uninstallerPath, true);
                }

                // 4. Extract Program Icon
                string exePath = Path.Combine(installDir, "DrCoder.exe");
                string icoPath = Path.Combine(installDir, "DrCoder.ico");
                // An icon already present, such as one shipped in the payload, is kept. Otherwise
                // one is taken from the main executable, and any failure just leaves no .ico file.
                if (!File.Exists(icoPath) && File.Exists(exePath))
                {
                    try
                    {
                        using (Icon icon = Icon.ExtractAssociatedIcon(exePath))
                        {
                            if (icon != null)
                            {
                                using (var icoFs = new FileStream(icoPath, FileMode.Create))
                                {
                                    icon.Save(icoFs);
                                }
                            }
                        }
                    }
                    catch { }
                }

                // The ",0" suffix picks the first icon in the file. The .ico file is preferred, so
                // "…\DrCoder.ico,0" is used when that file exists and "…\DrCoder.exe,0" otherwise.
                string autoIcoPath = File.Exists(icoPath) ? icoPath + ",0" : exePath + ",0";

                // 5. Create Start Menu Shortcut
                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", APP_NAME);
                Directory.CreateDirectory(startMenuDir);
                string startLnk = Path.Combine(startMenuDir, "DrCoder.lnk");
                // CreateShortcut swallows its own errors, so a missing shortcut does not stop the
                // install.
                CreateShortcut(startLnk, exePath, autoIcoPath, "DrCoder — Android Device Management Platform");

                // 6. Create Desktop Shortcut
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The desktop folder can be absent, and then no desktop shortcut is made.
                if (Directory.Exists(desktopDir))
                {
                    string desktopLnk = Path.Combine(desktopDir, "DrCoder.lnk");
                    CreateShortcut(desktopLnk, exePath, autoIcoPath, "DrCoder — Android Device Management Platform");
                }

                // 7. Register in Windows Control Panel Uninstall database
                RegisterUninstall(installDir, uninstallerPath, exePath, icoPath);

                // 8. Force refresh shell icons/associations
                try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }

                if (!silent)
                {
                    var finishRes = MessageBox.Show(
                        "DrCoder v" + APP_VERSION + " has been successfully installed!\n\nPublisher: " + PUBLISHER + "\nStart Menu and Desktop shortcuts created.\n\nWould you like to launch DrCoder now?",
                        "DrCoder Installation Complete",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    // The executable is checked again because neither the payload nor the copied
                    // folder has to contain it. The working directory is the install folder, so
                    // relative paths resolve there.
                    if (finishRes == DialogResult.Yes && File.Exists(exePath))
                    {
                        var pInfo = new ProcessStartInfo(exePath);
                        pInfo.WorkingDirectory = installDir;
                        Process.Start(pInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // In silent mode whatever was written so far stays, nothing is reported, and Main
                // still ends normally because it returns void.
                if (!silent)
                {
                    MessageBox.Show("Installation failed:\n" + ex.Message, "DrCoder Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Nothing here reads InstallLocation from the registry. Shortcut, registry and folder
        /// paths are rebuilt from the same expressions install uses, so both methods must stay in
        /// step.
        /// </summary>
        private static void PerformUninstall(bool silent)
        {
            if (!silent)
            {
                var res = MessageBox.Show(
                    "Are you sure you want to uninstall DrCoder v" + APP_VERSION + "?\n\nNOTE: Your device backups, logs, and settings in %APPDATA%\\DrCoder will be safely preserved.",
                    "Uninstall DrCoder — " + PUBLISHER,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (res != DialogResult.Yes) return;
            }

            try
            {
                // Uninstall removes the per-user install folder, the same one that install writes
                // to, wherever this executable runs from.
                string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", APP_NAME);

                // 1. Remove Start Menu
                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", APP_NAME);
                if (Directory.Exists(startMenuDir))
                {
                    // The whole Start Menu subfolder is deleted recursively, including anything
                    // else placed in it.
                    Directory.Delete(startMenuDir, true);
                }

                // 2. Remove Desktop
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string desktopLnk = Path.Combine(desktopDir, "DrCoder.lnk");
                if (File.Exists(desktopLnk))
                {
                    File.Delete(desktopLnk);
                }

                // 3. Unregister from Control Panel
                UnregisterUninstall();

                // 4. Force refresh shell icons/associations
                try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }

                // 5. Schedule deletion of install dir via hidden CMD script
                string tempCmd = Path.Combine(Path.GetTempPath(), "drcoder_uninstall.cmd");
                // Two pings to localhost wait about one second before rd runs, giving this process
                // time to end and release Uninstall.exe inside the folder. Doubling % keeps cmd
                // from expanding percent signs in the path, and del "%~f0" deletes the script by
                // its own full path as the last step.
                string cmdContent =
                    "@echo off\r\n" +
                    "ping 127.0.0.1 -n 2 > nul\r\n" +
                    "rd /s /q \"" + installDir.Replace("%", "%%") + "\"\r\n" +
                    "del \"%~f0\"\r\n";

                // The script name is fixed, so a second uninstall overwrites any script still
                // waiting to run.
                File.WriteAllText(tempCmd, cmdContent);

                // cmd starts without a window and without a wait, and this method goes on to its
                // final message while the script sleeps.
                var psInfo = new ProcessStartInfo("cmd.exe", "/c \"" + tempCmd + "\"");
                psInfo.CreateNoWindow = true;
                psInfo.UseShellExecute = false;
                Process.Start(psInfo);

                if (!silent)
                {
                    MessageBox.Show("DrCoder has been uninstalled successfully.\n\nUser backups and settings in %APPDATA%\\DrCoder have been preserved.",
                        "Uninstall Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    MessageBox.Show("Uninstall warning: " + ex.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Writes the per-user Add/Remove Programs entry, and any registry error is swallowed so
        /// the install carries on without one. Both uninstall strings quote the path so spaces
        /// survive, and they pass the switches Main parses, e.g. "…\Uninstall.exe" /UNINSTALL /S
        /// for a quiet removal.
        /// </summary>
        private static void RegisterUninstall(string installDir, string uninstallerPath, string exePath, string icoPath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + APP_NAME))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", APP_NAME);
                        key.SetValue("DisplayVersion", APP_VERSION);
                        key.SetValue("Publisher", PUBLISHER);
                        key.SetValue("InstallLocation", installDir);
                        // The existence check is repeated here, so this value matches the shortcut
                        // icon choice made in install.
                        key.SetValue("DisplayIcon", File.Exists(icoPath) ? icoPath + ",0" : exePath + ",0");
                        key.SetValue("UninstallString", "\"" + uninstallerPath + "\" /UNINSTALL");
                        key.SetValue("QuietUninstallString", "\"" + uninstallerPath + "\" /UNINSTALL /S");
                        key.SetValue("URLInfoAbout", URL_WEBSITE);
                        // Storing both flags as DWORD 1 tells the uninstall list to offer no
                        // change or repair action.
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// throwOnMissingSubKey is false, so a second uninstall, or one after a failed
        /// registration, passes quietly. Any other error is swallowed too.
        /// </summary>
        private static void UnregisterUninstall()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + APP_NAME, false);
            }
            catch { }
        }

        /// <summary>
        /// First tries the WScript.Shell COM object through late binding and returns on success. A
        /// missing ProgID or any exception falls through to the same calls made from a PowerShell
        /// process.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string iconPath, string description)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t != null)
                {
                    dynamic shell = Activator.CreateInstance(t);
                    var shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = targetPath;
                    shortcut.IconLocation = iconPath;
                    shortcut.Description = description;
                    // The working directory is the target's folder, matching how install launches
                    // the program.
                    shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                    shortcut.Save();
                    return;
                }
            }
            catch { }

            // Fallback PowerShell script
            try
            {
                // Each value sits in a single-quoted PowerShell literal, where a quote is written
                // twice, so it's becomes 'it''s'.
                string psCmd = string.Format(
                    "$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('{0}'); $s.TargetPath = '{1}'; $s.IconLocation = '{2}'; $s.Description = '{3}'; $s.WorkingDirectory = '{4}'; $s.Save()",
                    shortcutPath.Replace("'", "''"),
                    targetPath.Replace("'", "''"),
                    iconPath.Replace("'", "''"),
                    description.Replace("'", "''"),
                    Path.GetDirectoryName(targetPath).Replace("'", "''")
                );

                // The whole script is one double-quoted -Command argument, run without the user's
                // profile and with execution policy bypassed.
                var psInfo = new ProcessStartInfo("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + psCmd + "\"");
                psInfo.CreateNoWindow = true;
                psInfo.UseShellExecute = false;

                using (Process p = Process.Start(psInfo))
                {
                    // The wait is capped at three seconds and its result is not examined, so a
                    // slow or failing run returns here without any error.
                    p.WaitForExit(3000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies files first, then recurses into subfolders, overwriting existing files. isRoot is
        /// true only on the first call, so the setup-binary filter applies at the top level alone,
        /// while the release and .git skip applies at every depth.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir, bool isRoot)
        {
            // Copy files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                // Skip outer setup binary if in root
                if (isRoot && fileName.StartsWith("DrCoder-") && fileName.EndsWith(".exe"))
                    continue;

                string destFile = Path.Combine(targetDir, fileName);
                File.Copy(file, destFile, true);
            }

            // Copy subdirectories
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(dir);
                // Skip release folder & Git history in recursive copies
                if (dirName.Equals("release", StringComparison.OrdinalIgnoreCase) ||
                    dirName.Equals(".git", StringComparison.OrdinalIgnoreCase))
                    continue;

                string destDir = Path.Combine(targetDir, dirName);
                Directory.CreateDirectory(destDir);
                CopyDirectory(dir, destDir, false);
            }
        }
    }
}
