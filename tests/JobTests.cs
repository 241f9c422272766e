/*
 * End-to-end xUnit tests for the EditPilot installer. They drive the Setup and Uninstall windows
 * by clicking the primary button and pumping WinForms events until Busy clears. They then check
 * the files under Root, the marker, the current-user registry entry, the `codex` CLI's JSON plugin
 * lists and the newest log. The tests share Root, the registry and process-wide state (PATH,
 * Environment.ExitCode), so parallel runs are turned off for the whole assembly. The extract and
 * removal-guard tests instead run the Setup assembly under mono, or call WindowsInstall directly
 * with temporary folders.
 */
extern alias uninstall;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// test.sh runs these with HOME, XDG_DATA_HOME and CODEX_HOME in a new folder, and stubs/ and the tools on PATH.
public class JobTests
{
    static readonly string Root = WindowsInstall.DefaultRoot;
    /// <summary>
    /// Logs is a `logs` folder beside Root, in Root's parent directory.
    /// </summary>
    static readonly string Logs = Path.Combine(Path.GetDirectoryName(Root), "logs");

    static void Press(Form window, Button primary, Func<bool> busy)
    {
        // With this context installed, work that the form posts through SynchronizationContext
        // goes to this thread's message queue and runs inside the DoEvents loop below.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        window.Show();
        primary.PerformClick();
        // Polls `busy` every 10 ms for up to three minutes. If the time runs out it returns
        // without failing, so the caller's assertions are what catch an unfinished run.
        for (Stopwatch watch = Stopwatch.StartNew(); busy() && watch.Elapsed < TimeSpan.FromMinutes(3); Thread.Sleep(10))
            Application.DoEvents();
    }

    /// <summary>
    /// Runs a fresh Setup against the shared Root. The caller owns the returned form and must
    /// dispose it.
    /// </summary>
    static Setup Install()
    {
        var setup = new Setup(Root);
        Press(setup, setup.Primary, () => setup.Busy);
        return setup;
    }

    /// <summary>
    /// Appends `--json`, runs codex in the temp folder, and returns the objects in the array under
    /// the top-level key `list`. For example, ("plugin list", "installed") yields one dictionary
    /// per installed plugin.
    /// </summary>
    static IEnumerable<Dictionary<string, object>> Codex(string arguments, string list)
    {
        string json = WindowsInstall.RunHidden("codex", arguments + " --json", Path.GetTempPath());
        return ((ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)[list]).Cast<Dictionary<string, object>>();
    }

    static string NewestLog(string operation)
    {
        // Picks the last file when sorted by name, which assumes the suffix after the dash sorts
        // in time order. Last throws if there is no log for that operation.
        return File.ReadAllText(Directory.GetFiles(Logs, operation + "-*.log").OrderBy(f => f).Last());
    }

    [Fact]
    public void InstallRegistersThePluginInCodexAndWindows()
    {
        using (Setup setup = Install())
        {
            Assert.Equal("EditPilot đã sẵn sàng", setup.Heading.Text);
            // Environment.ExitCode is process-wide, so a test that leaves it nonzero breaks this
            // assertion in any later test.
            Assert.Equal(0, Environment.ExitCode);
        }
        foreach (string file in new[] { "Register-Plugin.ps1", "EditPilot-Uninstall.exe", "plugins/edit-pilot/runtime/node.exe" })
            Assert.True(File.Exists(Path.Combine(Root, file)), file);
        Assert.Contains("\"installRoot\":\"" + Root + "\"", File.ReadAllText(Path.Combine(Root, WindowsInstall.Marker)));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(WindowsInstall.RegistryPath))
            Assert.Equal(Root, key.GetValue("InstallLocation"));
        // The plugin must be listed as both installed and enabled, not just present.
        Assert.Contains(Codex("plugin list", "installed"),
            p => (string)p["pluginId"] == "edit-pilot@editpilot-preview" && (bool)p["installed"] && (bool)p["enabled"]);
    }

    [Fact]
    public void ExtractToWritesThePayloadAndRefusesALinkedPath()
    {
        // Each run uses a unique folder so leftovers from earlier runs cannot satisfy the
        // assertions.
        string dir = Path.Combine(Path.GetTempPath(), "editpilot-extract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "real"));
        // The link's target is relative, so `link` resolves to `dir/real`.
        Process.Start("ln", "-s real \"" + Path.Combine(dir, "link") + "\"").WaitForExit();
        Func<string, Process> extract = to =>
        {
            // Standard error is redirected so the refusal message can be read after exit.
            var info = new ProcessStartInfo("mono", "\"" + typeof(Setup).Assembly.Location + "\" --extract-to \"" + to + "\"")
                { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = dir };
            Process process = Process.Start(info); process.WaitForExit(); return process;
        };
        using (Process process = extract(Path.Combine(dir, "app")))
            Assert.Equal(0, process.ExitCode);
        Assert.Contains("editpilot-preview", File.ReadAllText(Path.Combine(dir, "app", ".agents", "plugins", "marketplace.json")));
        Assert.True(File.Exists(Path.Combine(dir, "app", "plugins", "edit-pilot", "runtime", "companion", "src", "desktop.mjs")));
        // The same extraction, routed through the symlink, must fail with exit code 1.
        using (Process process = extract(Path.Combine(dir, "link", "app")))
        {
            Assert.Equal(1, process.ExitCode);
            Assert.Contains("must not pass through a link", process.StandardError.ReadToEnd());
        }
    }

    [Fact]
    public void InstallWithoutCodexCliEndsOnTheErrorScreen()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        // Removes every PATH entry that contains codex.cmd, so the installer cannot find the CLI.
        // The finally block restores both PATH and ExitCode.
        Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(d => !File.Exists(Path.Combine(d, "codex.cmd")))));
        try
        {
            using (Setup setup = Install())
            {
                Assert.Equal("Chưa thể hoàn tất", setup.Heading.Text);
                Assert.StartsWith("Thiếu công cụ kết nối ChatGPT", setup.Subtitle.Text);
                Assert.Equal("Thử lại", setup.Primary.Text);
                Assert.Equal(1, Environment.ExitCode);
            }
            Assert.Contains("Codex CLI", NewestLog("setup"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Environment.ExitCode = 0; }
    }

    [Fact]
    public void UninstallRemovesThePluginTheFilesAndTheWindowsEntry()
    {
        // Uninstall needs a completed installation, and the setup window is disposed before the
        // uninstall window opens.
        Install().Dispose();
        using (var window = new uninstall::Uninstall(Root))
        {
            Press(window, window.Primary, () => window.Busy);
            Assert.Equal("Đã gỡ EditPilot", window.Heading.Text);
        }
        Assert.False(Directory.Exists(Root));
        Assert.Null(Registry.CurrentUser.OpenSubKey(WindowsInstall.RegistryPath));
        Assert.DoesNotContain(Codex("plugin list", "installed"), p => (string)p["pluginId"] == "edit-pilot@editpilot-preview");
        Assert.DoesNotContain(Codex("plugin marketplace list", "marketplaces"), m => (string)m["name"] == "editpilot-preview");
        string codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
        Assert.False(Directory.Exists(Path.Combine(codexHome, "plugins", "cache", "editpilot-preview")));
        Assert.Contains("Plugin and marketplace removal verified.", NewestLog("uninstall"));
    }

    [Fact]
    public void RemovalRefusesAnotherInstallationsMarkerAndWindowsEntry()
    {
        string mine = Path.Combine(Path.GetTempPath(), "editpilot-mine-" + Guid.NewGuid().ToString("N"));
        string other = mine + "-other";
        // A separate key keeps this test away from the real uninstall entry.
        const string registryPath = "Software\\EditPilot.Tests";
        Directory.CreateDirectory(mine); Directory.CreateDirectory(other);
        WindowsInstall.WriteMarker(mine);
        // The copied marker records `mine` as its installRoot, so it does not match `other`.
        // Deletion must throw and leave the marker in place.
        File.Copy(Path.Combine(mine, WindowsInstall.Marker), Path.Combine(other, WindowsInstall.Marker));
        Assert.Contains("marker does not match", Assert.Throws<Exception>(() => WindowsInstall.DeleteInstallation(other, other)).Message);
        Assert.True(File.Exists(Path.Combine(other, WindowsInstall.Marker)));

        WindowsInstall.RegisterWindows(mine, registryPath);
        // The key's InstallLocation points at `mine`, so unregistering from `other` is refused.
        // The next call removes the key and leaves nothing behind.
        Assert.Contains("different installation", Assert.Throws<Exception>(() => WindowsInstall.UnregisterWindows(other, registryPath)).Message);
        WindowsInstall.UnregisterWindows(mine, registryPath);
        Assert.Null(Registry.CurrentUser.OpenSubKey(registryPath));
    }
}
