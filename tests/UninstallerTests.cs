/*
 * Runs the uninstaller under mono against a throwaway install and checks what it removes and what
 * it leaves. The constructor builds a temporary install folder, a desktop shortcut, uninstall and
 * Run registry entries, and three sleeping processes; Dispose tears all of it down. Each test
 * starts the uninstaller through Start, answers its dialogs with Press (xdotool), waits in Exited,
 * then checks results with AssertUninstalled, where true means the product is gone and false means
 * nothing changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class UninstallerTests : IDisposable
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NoctisX";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// A fresh GUID gives each test its own folder, and the spaces in these paths exercise the
    /// quoting in Sleep and Start.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "uninstaller " + Guid.NewGuid());
    readonly string installDir, shortcut;
    readonly Process noctisX, ownUpdate, otherUpdate;

    public UninstallerTests()
    {
        installDir = Path.Combine(temp, "install dir");
        Directory.CreateDirectory(installDir);
        Directory.CreateDirectory(Path.Combine(temp, "Desktop"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstaller.exe"), Path.Combine(installDir, "Uninstaller.exe"));
        shortcut = Path.Combine(temp, "Desktop", "NoctisX.lnk");
        File.WriteAllText(shortcut, "");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("DisplayName", "NoctisX");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            key.SetValue("NoctisX", "NoctisX.exe");
            key.SetValue("Other", "Other.exe");
        }
        noctisX = Sleep(Path.Combine(temp, "NoctisX"));
        ownUpdate = Sleep(Path.Combine(installDir, "Update"));
        otherUpdate = Sleep(Path.Combine(temp, "Update"));
    }

    /// <summary>
    /// Copies /bin/sleep under the given name, so each process runs from its own path for 60
    /// seconds.
    /// </summary>
    static Process Sleep(string path)
    {
        Process.Start("cp", "/bin/sleep \"" + path + "\"").WaitForExit();
        return Process.Start(path, "60");
    }

    public void Dispose()
    {
        // The uninstaller may already have killed some of these, so only live ones are killed;
        // WaitForExit then waits for each to end.
        foreach (Process p in new[] { noctisX, ownUpdate, otherUpdate })
        {
            if (!p.HasExited) p.Kill();
            p.WaitForExit();
        }
        // Passing false keeps cleanup from throwing when the uninstaller already removed the key
        // or values.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
        {
            key.DeleteValue("NoctisX", false);
            key.DeleteValue("Other", false);
        }
        Directory.Delete(temp, true);
    }

    Process Start(string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(installDir, "Uninstaller.exe") + "\" " + args);
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["XDG_DESKTOP_DIR"] = Path.Combine(temp, "Desktop");
        // Putting the stubs folder first on PATH makes its programs shadow same-named system
        // commands for the uninstaller.
        psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + psi.EnvironmentVariables["PATH"];
        return Process.Start(psi);
    }

    static void Press(string title, string keys)
    {
        Process xdotool = Process.Start("xdotool", "search --sync --name \"" + title + "\" key --window %1 " + keys);
        bool answered = xdotool.WaitForExit(30000);
        if (!answered) xdotool.Kill();
        Assert.True(answered);
    }

    static void Exited(Process uninstaller)
    {
        bool exited = uninstaller.WaitForExit(30000);
        if (!exited) uninstaller.Kill();
        Assert.True(exited);
        Assert.Equal(0, uninstaller.ExitCode);
    }

    void AssertUninstalled(bool removed)
    {
        Assert.Equal(removed, !File.Exists(shortcut));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Equal(removed, key == null);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
        {
            Assert.Equal(removed, key.GetValue("NoctisX") == null);
            // The unrelated Run value must survive in either case.
            Assert.Equal("Other.exe", key.GetValue("Other"));
        }
        Assert.Equal(removed, noctisX.HasExited);
        Assert.Equal(removed, ownUpdate.HasExited);
        // This Update shares its name with the installed one but lives outside the install folder,
        // so it must never be killed.
        Assert.False(otherUpdate.HasExited);
        // Removal can finish after the uninstaller exits, so when removal is expected this polls
        // up to 50 times 200 ms, about 10 seconds.
        for (int i = 0; i < 50 && removed && Directory.Exists(installDir); i++) System.Threading.Thread.Sleep(200);
        Assert.Equal(removed, !Directory.Exists(installDir));
    }

    [Fact]
    public void SilentUninstallRemovesEverythingWithoutDialogs()
    {
        Exited(Start("--SILENT"));
        AssertUninstalled(true);
    }

    [Fact]
    public void ConfirmedUninstallRemovesEverything()
    {
        Process uninstaller = Start("");
        Press("Uninstall NoctisX", "Return");
        // The user is slow to close the last message: the folder must outlast the uninstaller.
        Press("NoctisX Uninstaller", "sleep 3");
        Assert.True(Directory.Exists(installDir));
        Press("NoctisX Uninstaller", "Return");
        Exited(uninstaller);
        AssertUninstalled(true);
    }

    [Fact]
    public void DeclinedUninstallChangesNothing()
    {
        Process uninstaller = Start("");
        // Tab moves focus off the default button, so Return answers the question with the other
        // choice, declining.
        Press("Uninstall NoctisX", "Tab Return");
        Exited(uninstaller);
        AssertUninstalled(false);
    }
}
