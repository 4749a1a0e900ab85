/*
 * Dialog that removes the installed launcher. Clicking Uninstall disables both buttons and runs
 * DoUninstall on a thread-pool thread. DoUninstall deletes the shortcuts, uninstall registry keys,
 * files and subfolders, then starts a hidden batch script that removes the install folder once it
 * can. Status updates from that thread reach the labels through UpdateProgress, which marshals to
 * the UI thread. On success or failure, the Uninstall button is rewired to close the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TimeInstaller;

public class UninstallForm : Form
{
    // Brand colors matching the game
    private static readonly Color BRAND_BG = Color.FromArgb(26, 20, 8);
    private static readonly Color BRAND_TEXT = Color.FromArgb(217, 203, 176);
    private static readonly Color BRAND_ACCENT = Color.FromArgb(200, 148, 62);
    private static readonly Color BRAND_DARK = Color.FromArgb(12, 10, 7);

    private Label titleLabel;
    private Label statusLabel;
    private ProgressBar progressBar;
    private Button uninstallButton;
    private Button cancelButton;

    /// <summary>
    /// Builds the shortcut file names, so both resolve to "TIME Launcher.lnk".
    /// </summary>
    private const string APP_NAME = "TIME";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// All controls use absolute pixel positions inside a fixed-size dialog, so moving one control
    /// means adjusting its neighbours by hand.
    /// </summary>
    public UninstallForm()
    {
        Text = "Uninstall TIME";
        Size = new Size(450, 250);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = BRAND_BG;
        ForeColor = BRAND_TEXT;

        titleLabel = new Label
        {
            Text = "Uninstall TIME Launcher?",
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = BRAND_TEXT,
            Location = new Point(20, 20),
            Size = new Size(400, 30),
            BackColor = Color.Transparent
        };
        Controls.Add(titleLabel);

        statusLabel = new Label
        {
            Text = "This will remove TIME from your computer.",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(138, 117, 96),
            Location = new Point(20, 55),
            Size = new Size(400, 25),
            BackColor = Color.Transparent
        };
        Controls.Add(statusLabel);

        progressBar = new ProgressBar
        {
            Location = new Point(20, 100),
            Size = new Size(395, 20),
            Style = ProgressBarStyle.Continuous
        };
        Controls.Add(progressBar);

        uninstallButton = new Button
        {
            Text = "Uninstall",
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Size = new Size(110, 36),
            Location = new Point(190, 150),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(140, 40, 40),
            ForeColor = BRAND_TEXT
        };
        uninstallButton.FlatAppearance.BorderColor = Color.FromArgb(180, 60, 60);
        uninstallButton.Click += UninstallButton_Click;
        Controls.Add(uninstallButton);

        cancelButton = new Button
        {
            Text = "Cancel",
            Font = new Font("Segoe UI", 9.5f),
            Size = new Size(90, 36),
            Location = new Point(315, 150),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(50, 40, 20),
            ForeColor = BRAND_TEXT
        };
        // Alpha 80 gives a translucent border in the accent colour.
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(80, BRAND_ACCENT);
        cancelButton.Click += (s, e) => Close();
        Controls.Add(cancelButton);
    }

    /// <summary>
    /// The await resumes on the UI thread, so the label updates after it are made directly, and any
    /// exception thrown in DoUninstall comes back through the await into the catch.
    /// </summary>
    private async void UninstallButton_Click(object? sender, EventArgs e)
    {
        uninstallButton.Enabled = false;
        uninstallButton.Text = "Removing...";
        cancelButton.Enabled = false;

        try
        {
            await Task.Run(() => DoUninstall());

            titleLabel.Text = "Uninstall Complete";
            statusLabel.Text = "TIME has been removed.";
            progressBar.Value = 100;
            uninstallButton.Text = "Close";
            uninstallButton.Enabled = true;
            // The original handler is removed first; otherwise a second click would start the
            // uninstall again instead of just closing.
            uninstallButton.Click -= UninstallButton_Click;
            uninstallButton.Click += (s2, e2) => Close();
            cancelButton.Visible = false;
        }
        catch (Exception ex)
        {
            // Cancel stays visible but disabled here, so Close is the only way out.
            titleLabel.Text = "Uninstall Failed";
            statusLabel.Text = ex.Message;
            uninstallButton.Text = "Close";
            uninstallButton.Enabled = true;
            uninstallButton.Click -= UninstallButton_Click;
            uninstallButton.Click += (s2, e2) => Close();
        }
    }

    private void DoUninstall()
    {
        // The install folder is the directory the running uninstaller was loaded from, without its
        // trailing separator.
        string installPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

        // Remove shortcuts
        string desktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            APP_NAME + " Launcher.lnk");
        // Missing shortcuts are skipped, so a partial install can still be removed.
        if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);

        string startShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            APP_NAME + " Launcher.lnk");
        if (File.Exists(startShortcut)) File.Delete(startShortcut);

        UpdateProgress("Removing registry entries...", 40);

        // Remove uninstall registry
        try
        {
            // Passing false means an absent key is not an error; any other failure, such as
            // lacking rights to LocalMachine, is swallowed so the remaining steps still run.
            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TIME", false);
        }
        catch { }
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TIME", false);
        }
        catch { }

        UpdateProgress("Removing files...", 60);

        // Remove files (but not the currently running exe)
        string currentExe = Process.GetCurrentProcess().MainModule!.FileName;
        foreach (string f in Directory.GetFiles(installPath, "*", SearchOption.AllDirectories))
        {
            if (f.Equals(currentExe, StringComparison.OrdinalIgnoreCase))
                continue;
            // Files that cannot be deleted are left for the batch's folder removal.
            try { File.Delete(f); } catch { }
        }

        // Parents are listed before their children, so after a parent is deleted recursively, the
        // later entries for its children no longer exist; that Delete throws and the empty catch
        // absorbs it.
        foreach (string dir in Directory.GetDirectories(installPath, "*", SearchOption.AllDirectories))
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        // Create a cleanup batch that deletes the install folder after this process exits
        string cleanupPath = Path.Combine(Path.GetTempPath(), "time_game_cleanup.bat");
        File.WriteAllText(cleanupPath,
            "@echo off\r\n" +
            ":wait\r\n" +
            "timeout /t 2 /nobreak >nul\r\n" +
            "rd /s /q \"" + EscapeBatch(installPath) + "\"\r\n" +
            "if exist \"" + EscapeBatch(installPath) + "\" goto wait\r\n" +
            "del /f /q \"" + EscapeBatch(cleanupPath) + "\"\r\n");

        // The process is not waited on, so it outlives the uninstaller and runs without a console
        // window.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cleanupPath + "\"")
        {
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            UseShellExecute = false
        });

        // Sends a shell change notification after the removals, with both item pointers null.
        SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        UpdateProgress("Done.", 100);
    }

    /// <summary>
    /// Doubles % so cmd does not treat a folder name as a variable reference. For example,
    /// C:\Games\50%off\TIME becomes C:\Games\50%%off\TIME, which the batch reads back as a single
    /// literal %.
    /// </summary>
    private static string EscapeBatch(string value)
    {
        return value.Replace("%", "%%");
    }

    /// <summary>
    /// Runs from the worker thread. Invoke re-enters this method synchronously on the UI thread,
    /// which then sets the controls.
    /// </summary>
    private void UpdateProgress(string text, int value)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => UpdateProgress(text, value)));
            return;
        }
        statusLabel.Text = text;
        // Only the upper bound is clamped, to the bar's default maximum of 100.
        progressBar.Value = Math.Min(value, 100);
    }
}
