/// <summary>
/// Helpers for installing and removing a per-user Windows application folder: path checks, finding
/// a command-line tool, running hidden child processes, an ownership marker file, an uninstall
/// registry entry under HKCU, folder deletion and logging. The marker gates the riskier steps.
/// WriteMarker must run on a folder before RegisterWindows or DeleteInstallation, because both call
/// VerifyMarker first, and VerifyMarker runs ValidateRoot and then compares the marker's contents
/// with the folder. Deletion goes through RemoveChildren, which does not descend into linked
/// folders. NewLog creates a timestamped file, and Log appends to the path it returns.
/// </summary>
internal static class WindowsInstall
{
    internal const string Version = "0.1.0-preview.4";
    internal const string RegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\EditPilot";
    internal const string Marker = ".editpilot-install.json";
    internal static readonly string DefaultRoot = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "EditPilot", "app");
    /// <summary>
    /// Trimming the trailing separator makes "C:\A\app\" and "C:\A\app" compare equal, but it also
    /// turns a drive root "C:\" into "C:".
    /// </summary>
    internal static string Canonical(string value) { return System.IO.Path.GetFullPath(value).TrimEnd(System.IO.Path.DirectorySeparatorChar); }
    internal static void ValidateRoot(string target, string expected)
    {
        string c = Canonical(target);
        // This rejects a path that differs from the expected one, ignoring case, and also a drive
        // root. For "C:\", the canonical form is "C:", and GetPathRoot("C:") trimmed is also "C:",
        // so the method throws.
        if (!string.Equals(c, Canonical(expected), System.StringComparison.OrdinalIgnoreCase) || c == System.IO.Path.GetPathRoot(c).TrimEnd('\\'))
            throw new System.Exception("Unexpected EditPilot installation path.");
        // The target is checked only if it already exists, so a folder that is about to be created
        // passes.
        if (System.IO.Directory.Exists(c) && (System.IO.File.GetAttributes(c) & System.IO.FileAttributes.ReparsePoint) != 0)
            throw new System.Exception("The installation folder must not be a link.");
        // The loop walks each ancestor up to the root, where GetDirectoryName returns null and
        // ends it, so a junction or symlink anywhere above the target is rejected.
        for (string d = System.IO.Path.GetDirectoryName(c); !string.IsNullOrEmpty(d); d = System.IO.Path.GetDirectoryName(d))
            if (System.IO.Directory.Exists(d) && (System.IO.File.GetAttributes(d) & System.IO.FileAttributes.ReparsePoint) != 0)
                throw new System.Exception("The installation path must not pass through a link.");
    }
    internal static string FindCli()
    {
        // Because names form the outer loop, codex.cmd anywhere on PATH is chosen over a codex.exe
        // that appears in an earlier PATH entry.
        foreach (string name in new[] { "codex.cmd", "codex.exe" })
            foreach (string raw in (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Quotes are stripped from quoted PATH entries. An entry with invalid characters
                // makes Combine throw, and the empty catch just skips that entry.
                try { string full = System.IO.Path.Combine(raw.Trim('"'), name); if (System.IO.File.Exists(full)) return full; }
                catch (System.Exception) { }
            }
        // The last place tried is the npm folder under roaming AppData; if nothing is found there
        // either, the method throws.
        string npm = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "npm", "codex.cmd");
        if (System.IO.File.Exists(npm)) return npm;
        throw new System.Exception("Không tìm thấy công cụ kết nối ChatGPT (Codex CLI). Cần cài công cụ này trước khi chạy lại bộ cài.");
    }

    /// <summary>
    /// The path is built from the System folder, so a different powershell.exe earlier on PATH is
    /// never used.
    /// </summary>
    internal static string PowerShell
    {
        get
        {
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.System),
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe");
        }
    }

    internal static string RunHidden(string exe, string arguments, string workingDir)
    {
        System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(exe, arguments);
        info.WorkingDirectory = workingDir; info.UseShellExecute = false; info.CreateNoWindow = true;
        info.RedirectStandardOutput = true; info.RedirectStandardError = true;
        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
        {
            // Both streams are read asynchronously before waiting for exit, so a child that fills
            // one pipe cannot stall while the other goes unread.
            System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            System.Threading.Tasks.Task.WaitAll(output, error);
            // A non-zero exit code throws with stderr followed by stdout. On success, only stdout
            // is returned.
            if (process.ExitCode != 0) throw new System.Exception(error.Result + "\r\n" + output.Result);
            return output.Result;
        }
    }

    internal static void Register(string target)
    {
        // The execution-policy bypass applies only to this child process. A failing script
        // surfaces as the exception from RunHidden.
        RunHidden(PowerShell,
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + System.IO.Path.Combine(target, "Register-Plugin.ps1") + "\"",
            target);
    }

    internal static void CheckRuntime(string target)
    {
        string runtime = System.IO.Path.Combine(target, "plugins", "edit-pilot", "runtime");
        // The bundled node.exe runs the script with "status", and stdout is expected to be a
        // single JSON object.
        string output = RunHidden(System.IO.Path.Combine(runtime, "node.exe"),
            "\"" + System.IO.Path.Combine(runtime, "companion", "src", "desktop.mjs") + "\" status", runtime);
        // MaxJsonLength is raised so a long status reply does not exceed the serializer's default
        // limit.
        System.Collections.Generic.Dictionary<string, object> status = new System.Web.Script.Serialization.JavaScriptSerializer
            { MaxJsonLength = int.MaxValue }.Deserialize<System.Collections.Generic.Dictionary<string, object>>(output);
        // A missing key or a false value throws. A non-boolean value would fail the cast with
        // InvalidCastException.
        if (!status.ContainsKey("pythonReady") || !(bool)status["pythonReady"])
            throw new System.Exception("Python/ASR chưa sẵn sàng. Cần Python 3.10, av, faster-whisper và model small đã có trên máy. Không có model nào được tự tải.");
    }

    internal static void WriteMarker(string target)
    {
        // The marker stores the canonical root so VerifyMarker can detect a folder that was moved
        // or copied.
        System.IO.File.WriteAllText(System.IO.Path.Combine(target, Marker),
            new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { product="EditPilot", installRoot=Canonical(target), version=Version }));
    }
    internal static void VerifyMarker(string target, string expected)
    {
        ValidateRoot(target, expected);
        var marker = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(
            System.IO.File.ReadAllText(System.IO.Path.Combine(target, Marker)));
        // A marker without the product or installRoot key throws KeyNotFoundException rather than
        // this message.
        if ((string)marker["product"] != "EditPilot" || !string.Equals((string)marker["installRoot"], Canonical(target), System.StringComparison.OrdinalIgnoreCase))
            throw new System.Exception("EditPilot ownership marker does not match this folder.");
    }
    internal static void RegisterWindows(string target, string registryPath)
    {
        // Passing the target as its own expected path means only the root check, the link checks
        // and the marker decide the outcome.
        VerifyMarker(target, target);
        // CreateSubKey opens an existing key, so running registration again overwrites the values
        // in place.
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryPath))
        {
            key.SetValue("DisplayName", "EditPilot — plugin cho ChatGPT"); key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "EditPilot"); key.SetValue("InstallLocation", Canonical(target));
            key.SetValue("UninstallString", "\"" + System.IO.Path.Combine(target, "EditPilot-Uninstall.exe") + "\"");
            key.SetValue("DisplayIcon", System.IO.Path.Combine(target, "EditPilot-Uninstall.exe") + ",0");
            key.SetValue("InstallDate", System.DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord); key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }
    internal static void UnregisterWindows(string target, string registryPath)
    {
        // If the key is absent, there is nothing to compare. If it names another location, the
        // method throws before deleting, leaving that installation's entry intact.
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath))
            if (key != null && !string.Equals((string)key.GetValue("InstallLocation"), Canonical(target), System.StringComparison.OrdinalIgnoreCase))
                throw new System.Exception("Windows registration points to a different installation.");
        // Passing false means a key that is already missing is not treated as an error.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(registryPath, false);
    }
    internal static void CloseLegacy(string target)
    {
        string app = System.IO.Path.Combine(target, "EditPilot.exe");
        // Only processes whose image path equals target\EditPilot.exe are handled. A process whose
        // MainModule cannot be read is skipped.
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("EditPilot"))
            using (p)
            {
                string image; try { image = p.MainModule.FileName; } catch (System.Exception) { continue; }
                if (!string.Equals(Canonical(image), Canonical(app), System.StringComparison.OrdinalIgnoreCase)) continue;
                // The process is asked to close its window and given 5000 ms. It is never killed;
                // if it is still running, the method throws.
                p.CloseMainWindow(); if (!p.WaitForExit(5000)) throw new System.Exception("Hãy đóng cửa sổ EditPilot cũ rồi thử lại.");
            }
    }
    internal static void RemoveLegacy(string target) { string f=System.IO.Path.Combine(target,"EditPilot.exe"); if (System.IO.File.Exists(f)) System.IO.File.Delete(f); }
    static void RemoveChildren(string dir, bool preserveUninstaller)
    {
        foreach (string child in System.IO.Directory.GetFileSystemEntries(dir))
        {
            string name = System.IO.Path.GetFileName(child);
            // The marker and uninstaller are kept only at the top level, because recursive calls
            // pass false.
            if (preserveUninstaller && (name == Marker || name == "EditPilot-Uninstall.exe")) continue;
            System.IO.FileAttributes a = System.IO.File.GetAttributes(child);
            if ((a & System.IO.FileAttributes.Directory) != 0)
            {
                // A linked directory is removed as a link without descending into it, so the
                // folder it points to is not emptied. The non-recursive Directory.Delete requires
                // the children to be removed first.
                if ((a & System.IO.FileAttributes.ReparsePoint) == 0) RemoveChildren(child, false);
                System.IO.Directory.Delete(child, false);
            }
            else System.IO.File.Delete(child);
        }
    }
    internal static void DeleteInstallation(string target, string expected)
    {
        // Ownership is verified before anything is deleted. The marker is removed last, so if a
        // deletion fails partway, the folder still passes VerifyMarker on a retry.
        VerifyMarker(target, expected); RemoveChildren(target, true);
        string uninstaller = System.IO.Path.Combine(target, "EditPilot-Uninstall.exe");
        if (System.IO.File.Exists(uninstaller)) System.IO.File.Delete(uninstaller);
        // The non-recursive delete fails if anything unexpected is left in the folder.
        System.IO.File.Delete(System.IO.Path.Combine(target, Marker)); System.IO.Directory.Delete(target, false);
    }
    internal static void ClearPluginCache()
    {
        string home = System.Environment.GetEnvironmentVariable("CODEX_HOME");
        // When CODEX_HOME is unset or blank, the cache is looked for under .codex in the user
        // profile.
        if (string.IsNullOrWhiteSpace(home)) home = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".codex");
        string cache = System.IO.Path.Combine(System.IO.Path.GetFullPath(home), "plugins", "cache", "editpilot-preview");
        if (!System.IO.Directory.Exists(cache)) return;
        // Passing the cache path as both arguments means only the root check and the link checks
        // apply.
        ValidateRoot(cache, cache); RemoveChildren(cache, false); System.IO.Directory.Delete(cache, false);
    }
    internal static string NewLog(string operation)
    {
        string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "EditPilot", "logs");
        System.IO.Directory.CreateDirectory(dir);
        // The millisecond timestamp keeps the logs of repeated runs of the same operation in
        // separate files.
        string path = System.IO.Path.Combine(dir, operation + "-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
        System.IO.File.WriteAllText(path, "EditPilot " + Version + " / " + operation + "\r\n"); return path;
    }
    /// <summary>
    /// Each line gets a time-only stamp. The file is expected to be a path returned by NewLog.
    /// </summary>
    internal static void Log(string file, string message) { System.IO.File.AppendAllText(file, System.DateTime.Now.ToString("HH:mm:ss") + " " + message + "\r\n"); }
}
