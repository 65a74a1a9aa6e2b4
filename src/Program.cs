using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NoctisXUninstaller
{
    /// <summary>
    /// Uninstaller app for NoctisX, removing files and registry entries.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Required for MessageBox and other COM-based Windows Forms calls.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Show a consent dialog unless running silently
            bool silent = false;
            foreach (string arg in args)
            {
                // Null arguments are treated as empty, and the match ignores case, so "--SILENT"
                // also suppresses both dialogs.
                if ((arg ?? "").Equals("--silent", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                    break;
                }
            }

            if (!silent)
            {
                DialogResult result = MessageBox.Show(
                    "Are you sure you want to uninstall NoctisX from your computer?",
                    "Uninstall NoctisX",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (result != DialogResult.Yes)
                {
                    return;
                }
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Terminate NoctisX processes if running.
            string[] procNames = new string[] { "NoctisX", "Update" };
            foreach (string pn in procNames)
            {
                foreach (Process p in Process.GetProcessesByName(pn))
                {
                    // WaitForExit gives each killed process up to 2.5 seconds to release its files
                    // before deletion starts; processes that already exited or are denied are
                    // ignored. "Update" is a common name, so such a process is stopped only when it
                    // runs from the installation folder; one whose file can't be read is left running.
                    try
                    {
                        if (pn == "Update" && !p.MainModule.FileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                        p.Kill();
                        p.WaitForExit(2500);
                    }
                    catch { }
                }
            }
            // Trailing separators are trimmed so the quoted path does not end in a backslash,
            // which would escape the closing quote in the cmd argument.
            string installDir = baseDir.TrimEnd('\\', '/');
            // Any failure here skips the remaining steps; a failure to schedule the deletion still
            // reports success to the user.
            try
            {
                // Remove shortcuts
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string[] shortcutPaths = new string[]
                {
                    Path.Combine(desktopDir, "NoctisX.lnk"),
                    Path.Combine(startMenuDir, "NoctisX.lnk"),
                    Path.Combine(startupDir, "NoctisX.lnk")
                };
                foreach (string s in shortcutPaths)
                {
                    if (File.Exists(s))
                    {
                        try { File.Delete(s); } catch { }
                    }
                }
                // Remove uninstall registry key
                try
                {
                    // Passing false means a missing key does not throw, so repeated uninstalls
                    // still succeed.
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NoctisX", false);
                }
                catch { }
                // Remove auto-run
                try
                {
                    using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        // Passing false ignores an absent value; runKey is null when the Run key
                        // does not exist.
                        if (runKey != null) runKey.DeleteValue("NoctisX", false);
                    }
                }
                catch { }
                // Inform user unless silent, before the deletion is scheduled: the folder can only
                // be removed once this uninstaller has exited.
                if (!silent)
                {
                    MessageBox.Show("NoctisX has been uninstalled.", "NoctisX Uninstaller",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // Schedule deletion of installation directory after slight delay using cmd
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + installDir + "\"");
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch { }
        }
    }
}
