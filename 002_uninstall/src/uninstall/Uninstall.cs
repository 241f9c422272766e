/*
 * Windows Forms uninstaller for a ChatGPT plugin. Run with no arguments, Main checks the marker at
 * the default root, copies its own executable into a new temp folder and starts that copy with
 * --remove-root, then exits. The copy checks the marker again and opens the Uninstall window on
 * the default root. Clicking the primary button runs Remove: a background task runs an extracted
 * PowerShell script, clears the plugin cache, deletes the install and unregisters it, then the
 * window moves to its final step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Uninstall : InstallerWindow
{
    /// <summary>
    /// Install root that every removal step in Remove acts on.
    /// </summary>
    private readonly string target;
    private string logPath;
    /// <summary>
    /// Set only after every removal step succeeds; from then on the primary button closes the
    /// window instead of running Remove again.
    /// </summary>
    private bool complete;
    internal Uninstall(string installTarget) : base("Gỡ cài đặt EditPilot", new[] { "Chuẩn bị", "Gỡ plugin", "Hoàn tất" })
    {
        target = installTarget;
        Heading.Text = "Gỡ EditPilot khỏi\nChatGPT"; Subtitle.Text = "Plugin và các thành phần chạy nền sẽ được gỡ\nkhỏi tài khoản Windows này.";
        AddDetail("Giữ video và bộ nhớ góp ý", "Project, bản render và những điều đã học vẫn được giữ.", 0);
        AddDetail("Đóng ChatGPT Desktop trước khi gỡ", "Bạn có thể cài lại EditPilot bất cứ lúc nào.", 85);
        Footer.Text = "Dữ liệu của bạn được giữ lại."; Primary.Text = "Gỡ cài đặt";
        Primary.Click += async delegate
        {
            if (PreviewOnly) return;
            if (complete) { Close(); return; }
            await Remove();
        };
    }
    private async Task Remove()
    {
        // Disabling both buttons while Busy keeps a second Remove from starting during the await;
        // the finally block turns them back on on success or failure.
        Busy = true; Primary.Enabled = false; Secondary.Enabled = false;
        SetStep(1); ClearBody();
        Heading.Text = "Đang gỡ EditPilot"; Subtitle.Text = "Vui lòng đợi trong khi plugin được ngắt kết nối\nvà các thành phần được dọn dẹp.";
        AddText("Đang gỡ plugin và nguồn cài đặt…", 10, 60, true);
        var progress = new ProgressBar { Bounds = Box(0, 80, 506, 12), Style = ProgressBarStyle.Marquee };
        Body.Controls.Add(progress);
        try
        {
            // Created before the task starts so the catch block can write to it; if NewLog throws,
            // logPath stays null and the catch falls back to a temp file.
            logPath = WindowsInstall.NewLog("uninstall");
            // Running the work off the UI thread keeps the marquee animating; the code after the
            // await updates controls back on the UI thread.
            await Task.Run(() =>
            {
                WindowsInstall.VerifyMarker(target, WindowsInstall.DefaultRoot);
                WindowsInstall.CloseLegacy(target);
                string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "remove-plugin.ps1");
                // In the relaunched copy, BaseDirectory is the temp folder, so the embedded script
                // is written there and runs with that folder as its working directory.
                using (Stream resource = typeof(Uninstall).Assembly.GetManifestResourceStream("remove-plugin.ps1"))
                using (FileStream destination = File.Create(script)) resource.CopyTo(destination);
                WindowsInstall.RunHidden(WindowsInstall.PowerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -InstallRoot \"" + target + "\"", AppDomain.CurrentDomain.BaseDirectory);
                WindowsInstall.Log(logPath, "Plugin and marketplace removal verified.");
                WindowsInstall.ClearPluginCache();
                WindowsInstall.DeleteInstallation(target, WindowsInstall.DefaultRoot);
                WindowsInstall.UnregisterWindows(target, WindowsInstall.RegistryPath);
                WindowsInstall.Log(logPath, "Installation files and Windows entry removed. Projects/memory retained.");
            });
            complete = true; SetStep(2); ClearBody();
            Heading.Text = "Đã gỡ EditPilot"; Subtitle.Text = "Plugin đã được gỡ khỏi ChatGPT.\nMở lại ChatGPT Desktop để cập nhật danh sách plugin.";
            AddDetail("Video và bộ nhớ vẫn còn", "Dữ liệu được giữ trong thư mục EditPilot\\projects.", 12);
            AddText("Cài lại EditPilot khi bạn muốn tiếp tục dựng video.", 105, 66, false); Footer.Text = "Gỡ cài đặt hoàn tất."; Primary.Text = "Hoàn tất"; Secondary.Visible = false;
            // Exit code 0 or 1 reports the result to whatever launched this process.
            Environment.ExitCode = 0;
        }
        catch (Exception ex)
        {
            Environment.ExitCode = 1;
            // A failure while logging is swallowed so the error screen is still shown.
            if (logPath == null) logPath = Path.GetTempFileName(); try { WindowsInstall.Log(logPath, ex.ToString()); } catch {}
            // complete stays false, so the next click runs the whole Remove again.
            ShowError("Chưa gỡ hoàn tất", "Hãy đóng ChatGPT Desktop rồi thử lại.\nXem nhật ký nếu vấn đề vẫn tiếp diễn.", logPath); Primary.Text = "Thử lại";
        }
        finally { Busy = false; Primary.Enabled = true; Secondary.Enabled = true; }
    }
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            string defaultRoot = WindowsInstall.DefaultRoot;
            // Only the relaunched copy passes this check; its window then uses the default root as
            // the target.
            if (args.Length == 2 && args[0] == "--remove-root")
            {
                WindowsInstall.VerifyMarker(args[1], defaultRoot);
                Application.Run(new Uninstall(defaultRoot));
            }
            else
            {
                WindowsInstall.VerifyMarker(defaultRoot, defaultRoot);
                // A new GUID folder per run keeps copies from separate runs from colliding.
                string temp = Path.Combine(Path.GetTempPath(), "EditPilot-Uninstall-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp); string copy = Path.Combine(temp, "EditPilot-Uninstall.exe"); File.Copy(Application.ExecutablePath, copy);
                // The original process does not wait for the copy and ends when Main returns.
                Process.Start(new ProcessStartInfo(copy, "--remove-root \"" + defaultRoot + "\"") { WorkingDirectory = temp, UseShellExecute = false, CreateNoWindow = true });
            }
        }
        catch (Exception ex) { Environment.ExitCode = 1; MessageBox.Show(ex.Message, "Không thể gỡ EditPilot", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
