/*
 * Runs a single-window Windows Forms installer that either refreshes an existing launcher's app
 * files or does a full install from a local or downloaded zip payload. The Install button drives
 * everything. InstallButton_Click reads the form on the UI thread, then hands work to
 * ApplyLauncherUpdate, DownloadPayloadFromR2Sync or DoInstall on pool threads, which report back
 * through UpdateStatus or BeginInvoke. The field currentStep records the stage and decides whether
 * the next click installs or launches and closes. A fresh install backs up save folders, wipes and
 * re-extracts the target folder, and restores the saves. It then adds a copy of the installer as
 * uninstaller, shortcuts, an uninstall registry entry and an optional tray program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TimeInstaller;

/// <summary>
/// Holds all wizard state in fields. Fields marked null! are assigned in InitUI, which the
/// constructor calls, so they are set once construction ends.
/// </summary>
public class InstallerForm : Form
{
    // ── Branding ──────────────────────────────────────────────
    private const string APP_NAME = "TIME Launcher";
    private const string APP_EXE = "TIME Launcher.exe";
    private const string APP_ID = "com.alsato.timelauncher";
    private const string PUBLISHER = "MELTALIO Realms LLC";
    /// <summary>
    /// Falls back to the current local time, formatted as year-month-day hours:minutes, when the
    /// executable carries no product version. Because the field is static readonly, the value is
    /// fixed once per process.
    /// </summary>
    private static readonly string BUILD_DATE =
        FileVersionInfo.GetVersionInfo(Application.ExecutablePath).ProductVersion
        ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// FileVersion of the installer executable. It is shown in the side panel and written as
    /// DisplayVersion in the uninstall registry entry.
    /// </summary>
    private static readonly string VERSION =
        FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion ?? "1.0.0";
    /// <summary>
    /// Name of the single-file payload. Chunked payloads use the same name with a three-digit
    /// suffix such as .001.
    /// </summary>
    private const string PAYLOAD_PREFIX = "payload.zip";

    // Dark theme colors matching the launcher
    private static readonly Color BRAND_DARK = Color.FromArgb(12, 10, 7);
    private static readonly Color BRAND_ACCENT = Color.FromArgb(200, 148, 62);
    private static readonly Color BRAND_BG = Color.FromArgb(26, 20, 8);
    private static readonly Color BRAND_TEXT = Color.FromArgb(217, 203, 176);
    private static readonly Color BRAND_MUTED = Color.FromArgb(138, 117, 96);

    private Panel sidePanel = null!;
    private Label titleLabel = null!;
    private Label subtitleLabel = null!;
    private Label statusLabel = null!;
    private ProgressBar progressBar = null!;
    private Button installButton = null!;
    private Button cancelButton = null!;
    private Button browseButton = null!;
    private TextBox pathBox = null!;
    private Label pathLabel = null!;
    private CheckBox desktopShortcut = null!;
    private CheckBox startMenuShortcut = null!;
    private CheckBox launchOnFinish = null!;
    private PictureBox logoPicture = null!;
    /// <summary>
    /// Wizard stage: 0 before any install, 1 while DoInstall runs, 2 after a finished install,
    /// update or failure.
    /// </summary>
    private int currentStep;
    /// <summary>
    /// Set by DoInstall on a worker thread. They hold the temp folder with save backups and the
    /// pairs of original folder and backup copy to restore; both are null when the target folder
    /// did not exist.
    /// </summary>
    private string? backupDir;
    private List<(string, string)>? backedUpFolders;

    private readonly string defaultPath;
    /// <summary>
    /// Not readonly because a successful download replaces it with the path of the first downloaded
    /// chunk.
    /// </summary>
    private string payloadZip;
    /// <summary>
    /// Base address for every download. The TIME_DOWNLOADS_URL environment variable overrides the
    /// built-in default.
    /// </summary>
    private readonly string downloadsUrl = Environment.GetEnvironmentVariable("TIME_DOWNLOADS_URL") ?? "https://downloads.example/time";

    public InstallerForm()
    {
        // Default to LocalAppData\<publisher>\<app name> (no admin needed)
        defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PUBLISHER,
            APP_NAME
        );

        // Resolved before the UI is built. The click handler checks whether this path exists to
        // decide between using local files and downloading.
        payloadZip = FindPayload();

        InitUI();
    }

    /// <summary>
    /// Prefers payload.zip next to the installer, then payload.zip.001. When neither exists it
    /// still returns the payload.zip path, so callers can test File.Exists on it.
    /// </summary>
    private string FindPayload()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var single = Path.Combine(root, PAYLOAD_PREFIX);
        if (File.Exists(single)) return single;

        var multi = Path.Combine(root, "payload.zip.001");
        if (File.Exists(multi)) return multi;

        return single; // may not exist
    }

    private void InitUI()
    {
        this.Text = "TIME Launcher Setup";
        this.Size = new Size(650, 450);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.BackColor = BRAND_BG;
        this.ForeColor = BRAND_TEXT;

        // The icon and the logo are both optional; each is loaded only if its file sits beside the
        // installer.
        var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
        if (File.Exists(iconPath)) this.Icon = new Icon(iconPath);

        // ── Left branded panel ────────────────────────────────
        sidePanel = new Panel
        {
            Dock = DockStyle.Left,
            Width = 180,
            BackColor = BRAND_DARK
        };
        // Runs on every paint, so the border and rivets follow the panel's current size.
        sidePanel.Paint += (s, e) =>
        {
            // Draw right border
            using var pen = new Pen(Color.FromArgb(60, BRAND_ACCENT), 2);
            e.Graphics.DrawLine(pen, sidePanel.Width - 1, 0, sidePanel.Width - 1, sidePanel.Height);

            // Draw rivets matching launcher style
            DrawRivet(e.Graphics, 10, 10);
            // 18 is the 10-pixel margin plus the 8-pixel rivet diameter. That places the right and
            // bottom rivets 10 pixels from those edges, matching the left and top ones.
            DrawRivet(e.Graphics, sidePanel.Width - 18, 10);
            DrawRivet(e.Graphics, 10, sidePanel.Height - 18);
            DrawRivet(e.Graphics, sidePanel.Width - 18, sidePanel.Height - 18);
        };
        this.Controls.Add(sidePanel);

        logoPicture = new PictureBox
        {
            Size = new Size(100, 100),
            Location = new Point(40, 40),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        var logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png");
        if (File.Exists(logoPath))
        {
            logoPicture.Image = Image.FromFile(logoPath);
        }
        sidePanel.Controls.Add(logoPicture);

        var appNameLabel = new Label
        {
            Text = APP_NAME,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            ForeColor = BRAND_ACCENT,
            Location = new Point(20, 150),
            Size = new Size(140, 35),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        sidePanel.Controls.Add(appNameLabel);

        var versionLabel = new Label
        {
            Text = $"v{VERSION} | {BUILD_DATE}",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = BRAND_MUTED,
            Location = new Point(20, 185),
            Size = new Size(140, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        sidePanel.Controls.Add(versionLabel);

        var pubLabel = new Label
        {
            Text = PUBLISHER,
            Font = new Font("Segoe UI", 7.5f),
            ForeColor = Color.FromArgb(100, 85, 60),
            Location = new Point(20, 370),
            Size = new Size(140, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        sidePanel.Controls.Add(pubLabel);

        // ── Content area ──────────────────────────────────────
        int cx = 200; // content x

        titleLabel = new Label
        {
            Text = "Welcome to TIME Launcher Setup",
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = BRAND_TEXT,
            Location = new Point(cx, 20),
            Size = new Size(420, 35),
            BackColor = Color.Transparent
        };
        this.Controls.Add(titleLabel);

        subtitleLabel = new Label
        {
            Text = "This will install the TIME Launcher on your computer.\nClick Install to get started.\nSize: ~104 MB",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = BRAND_MUTED,
            Location = new Point(cx, 60),
            Size = new Size(420, 50),
            BackColor = Color.Transparent
        };
        this.Controls.Add(subtitleLabel);

        // Path
        pathLabel = new Label
        {
            Text = "Install Location:",
            Font = new Font("Segoe UI", 9),
            ForeColor = BRAND_TEXT,
            Location = new Point(cx, 115),
            Size = new Size(120, 20),
            BackColor = Color.Transparent
        };
        this.Controls.Add(pathLabel);

        pathBox = new TextBox
        {
            Text = defaultPath,
            Font = new Font("Segoe UI", 9),
            Location = new Point(cx, 137),
            Size = new Size(310, 24),
            BackColor = Color.FromArgb(40, 32, 18),
            ForeColor = BRAND_TEXT,
            BorderStyle = BorderStyle.FixedSingle
        };
        this.Controls.Add(pathBox);

        browseButton = new Button
        {
            Text = "Browse...",
            Font = new Font("Segoe UI", 8.5f),
            Location = new Point(cx + 320, 136),
            Size = new Size(75, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(50, 40, 20),
            ForeColor = BRAND_ACCENT
        };
        browseButton.FlatAppearance.BorderColor = Color.FromArgb(100, BRAND_ACCENT);
        // Seeds the dialog with the current text so it opens at the chosen folder. Cancelling the
        // dialog leaves the text unchanged.
        browseButton.Click += (s, e) =>
        {
            using var fd = new FolderBrowserDialog();
            fd.SelectedPath = pathBox.Text;
            if (fd.ShowDialog() == DialogResult.OK)
                pathBox.Text = fd.SelectedPath;
        };
        this.Controls.Add(browseButton);

        // Shortcuts — desktop shortcut is REQUIRED (forced on)
        desktopShortcut = new CheckBox
        {
            Text = "Create Desktop Shortcut",
            Font = new Font("Segoe UI", 9),
            Checked = true,
            Enabled = false,
            ForeColor = BRAND_TEXT,
            Location = new Point(cx, 175),
            Size = new Size(250, 22),
            BackColor = Color.Transparent
        };
        // Added disabled and checked, so the user cannot clear it. DoInstall creates the desktop
        // shortcut whatever this box holds.
        this.Controls.Add(desktopShortcut);

        startMenuShortcut = new CheckBox
        {
            Text = "Create Start Menu Shortcut",
            Font = new Font("Segoe UI", 9),
            Checked = true,
            ForeColor = BRAND_TEXT,
            Location = new Point(cx, 200),
            Size = new Size(250, 22),
            BackColor = Color.Transparent
        };
        this.Controls.Add(startMenuShortcut);

        launchOnFinish = new CheckBox
        {
            Text = "Launch TIME Launcher after install",
            Font = new Font("Segoe UI", 9),
            Checked = true,
            ForeColor = BRAND_TEXT,
            Location = new Point(cx, 225),
            Size = new Size(250, 22),
            BackColor = Color.Transparent
        };
        this.Controls.Add(launchOnFinish);

        // Status
        statusLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = BRAND_MUTED,
            Location = new Point(cx, 270),
            Size = new Size(400, 20),
            BackColor = Color.Transparent
        };
        this.Controls.Add(statusLabel);

        progressBar = new ProgressBar
        {
            Location = new Point(cx, 295),
            Size = new Size(395, 22),
            Style = ProgressBarStyle.Continuous
        };
        this.Controls.Add(progressBar);

        // Buttons
        installButton = new Button
        {
            Text = "Install",
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Size = new Size(120, 38),
            Location = new Point(cx + 160, 340),
            FlatStyle = FlatStyle.Flat,
            BackColor = BRAND_ACCENT,
            ForeColor = BRAND_DARK
        };
        installButton.FlatAppearance.BorderColor = BRAND_ACCENT;
        installButton.Click += InstallButton_Click;
        this.Controls.Add(installButton);

        cancelButton = new Button
        {
            Text = "Cancel",
            Font = new Font("Segoe UI", 9.5f),
            Size = new Size(90, 38),
            Location = new Point(cx + 295, 340),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(50, 40, 20),
            ForeColor = BRAND_TEXT
        };
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(80, BRAND_ACCENT);
        // Closes the form directly; nothing installed so far is undone by this handler.
        cancelButton.Click += (s, e) => this.Close();
        this.Controls.Add(cancelButton);
    }

    /// <summary>
    /// async void because it is an event handler. Each branch reads controls before awaiting and
    /// updates them afterwards, which works because the continuation after await runs back on the
    /// UI thread.
    /// </summary>
    private async void InstallButton_Click(object? sender, EventArgs e)
    {
        // Stage 2 means the previous click ended an install, update or failure. This click
        // therefore only starts programs and closes the form.
        if (currentStep == 2)
        {
            // Launch TIME Tray on finish (hidden)
            try
            {
                // The tray program is started whenever its file is present, independent of the
                // launch checkbox. Any start error is swallowed so the form still closes.
                var trayExe = Path.Combine(pathBox.Text, "TIME Tray.exe");
                if (File.Exists(trayExe))
                    Process.Start(new ProcessStartInfo(trayExe) { UseShellExecute = true });
            }
            catch { }

            // Launch on finish
            if (launchOnFinish.Checked)
            {
                // After a failed install launchOnFinish has been cleared, so in that case only the
                // tray start is attempted.
                var exePath = Path.Combine(pathBox.Text, APP_EXE);
                if (File.Exists(exePath))
                    Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) });
            }
            this.Close();
            return;
        }

        // Check if existing installation → update-only mode
        var installPath = pathBox.Text;
        var existingExe = Path.Combine(installPath, APP_EXE);
        var existingResources = Path.Combine(installPath, "resources", "app");

        // Both the executable and resources\app must exist to count as an installation. Otherwise
        // the full install below runs, even over a partly populated folder.
        if (File.Exists(existingExe) && Directory.Exists(existingResources))
        {
            // Lock inputs
            installButton.Enabled = false;
            installButton.Text = "Updating...";
            pathBox.ReadOnly = true;
            browseButton.Enabled = true;

            UpdateStatus("Detected existing installation — downloading update...", 5);

            // Runs on a pool thread so the UI stays responsive; ApplyLauncherUpdate reports
            // progress through BeginInvoke.
            var ok = await Task.Run(() => ApplyLauncherUpdate(existingResources));

            if (ok)
            {
                UpdateStatus("Launcher updated to v1.0.315!", 100);
                titleLabel.Text = "Update Complete!";
                subtitleLabel.Text = "TIME Launcher has been updated.";
                installButton.Text = "Launch";
                installButton.Enabled = true;
                // Moving to stage 2 makes the next click launch the programs instead of installing
                // again.
                currentStep = 2;
            }
            else
            {
                // On failure the form returns to its initial state. currentStep keeps its value,
                // so the next click retries.
                installButton.Enabled = true;
                installButton.Text = "Install";
                pathBox.ReadOnly = false;
            }
            return;
        }

        // Fresh install — needs payload
        if (!File.Exists(payloadZip))
        {
            var dlResult = MessageBox.Show(
                "Launcher files not found locally.\n\n" +
                "Click OK to download automatically (~2.8 GB).\n" +
                "This may take several minutes depending on your connection.",
                "Download Required",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);

            // Cancelling leaves the form unchanged and nothing is downloaded.
            if (dlResult != DialogResult.OK) return;

            installButton.Enabled = false;
            installButton.Text = "Downloading...";
            pathBox.ReadOnly = true;
            browseButton.Enabled = false;

            // On failure DownloadPayloadFromR2Sync shows the error and re-enables the controls
            // itself, so returning here is enough.
            var downloadedPath = await Task.Run(() => DownloadPayloadFromR2Sync());
            if (downloadedPath == null) return;
            // Points at payload.zip.001 in the download temp folder, and DoInstall then reads all
            // chunks from that folder.
            payloadZip = downloadedPath;
        }

        currentStep = 1;
        installButton.Enabled = false;
        installButton.Text = "Installing...";
        pathBox.ReadOnly = true;
        browseButton.Enabled = false;

        // Capture form values on UI thread before Task.Run
        var installPathFinal = pathBox.Text;
        var wantDesktop = desktopShortcut.Checked;
        var wantStartMenu = startMenuShortcut.Checked;

        try
        {
            // Any exception thrown inside DoInstall surfaces here through the awaited task.
            await Task.Run(() => DoInstall(installPathFinal, wantDesktop, wantStartMenu));

            currentStep = 2;
            titleLabel.Text = "Installation Complete!";
            subtitleLabel.Text = "TIME Launcher has been installed successfully.";
            statusLabel.Text = $"Installed to: {installPathFinal}";
            progressBar.Value = 100;
            installButton.Text = "Finish";
            installButton.Enabled = true;
            cancelButton.Visible = false;
        }
        catch (Exception ex)
        {
            titleLabel.Text = "Installation Failed";
            subtitleLabel.Text = ex.Message;
            statusLabel.Text = "";
            installButton.Text = "Close";
            installButton.Enabled = true;
            // Failure also moves to stage 2, so the relabelled Close button ends the wizard
            // through the stage-2 branch. Clearing launchOnFinish keeps that branch from starting
            // the launcher.
            currentStep = 2;
            launchOnFinish.Checked = false;
        }
    }

    /// <summary>
    /// Returns true once download, tar extraction and copying all succeed. On any exception it
    /// shows the message on the UI thread and returns false; the temp folder is removed in both
    /// cases. Only build/ and four named files are replaced, so anything else under resources\app
    /// is kept.
    /// </summary>
    private bool ApplyLauncherUpdate(string appResourcesDir)
    {
        var UPDATE_URL = $"{downloadsUrl}/dist-1.0.345.tar.gz";

        // A GUID in N format (32 hex digits, no dashes) gives each run its own temp folder.
        var tempDir = Path.Combine(Path.GetTempPath(), "time_launcher_update_" + Guid.NewGuid().ToString("N"));
        var downloadPath = Path.Combine(tempDir, "update.tar.gz");
        var extractDir = Path.Combine(tempDir, "extracted");

        try
        {
            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(extractDir);

            // Step 1: Download
            BeginInvoke(new Action(() => UpdateStatus("Downloading launcher update (3 MB)...", 10)));

            using (var http = new HttpClient())
            {
                // Blocks this pool thread until the whole archive is in memory, then writes it in
                // one call.
                var data = http.GetByteArrayAsync(UPDATE_URL).GetAwaiter().GetResult();
                File.WriteAllBytes(downloadPath, data);
            }

            BeginInvoke(new Action(() => UpdateStatus("Extracting update...", 50)));

            // Step 2: Extract with tar
            var extractProc = Process.Start(new ProcessStartInfo("tar")
            {
                Arguments = $"-xzf \"{downloadPath}\" -C \"{extractDir}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Waits up to 60 seconds for tar. Success is judged by the resources\app search below
            // rather than by tar's exit code.
            extractProc?.WaitForExit(60000);

            // Step 3: Find the extracted app
            string? updatedApp = null;
            // Searches every depth so resources\app is found under any number of leading folders.
            // The first directory whose path ends that way, compared case-insensitively, wins.
            foreach (var d in Directory.GetDirectories(extractDir, "*", SearchOption.AllDirectories))
            {
                // Path.Combine inserts the platform separator, so on Windows this matches paths
                // ending in resources\app.
                if (d.EndsWith(Path.Combine("resources", "app"), StringComparison.OrdinalIgnoreCase))
                {
                    updatedApp = d;
                    break;
                }
            }

            if (updatedApp == null)
                throw new Exception("Could not find resources/app in update archive");

            BeginInvoke(new Action(() => UpdateStatus("Applying update...", 75)));

            // Step 4: Copy build/ overwriting
            var newBuild = Path.Combine(updatedApp, "build");
            // A missing build folder is not an error. Only files present in the archive overwrite
            // their counterparts.
            if (Directory.Exists(newBuild))
            {
                CopyDirForUpdate(newBuild, Path.Combine(appResourcesDir, "build"));
            }

            // Step 5: Copy key files
            foreach (var f in new[] { "main.js", "preload.js", "package.json", "rescue.js" })
            {
                var src = Path.Combine(updatedApp, f);
                var dst = Path.Combine(appResourcesDir, f);
                if (File.Exists(src))
                    File.Copy(src, dst, overwrite: true);
            }

            // Step 6: Cleanup
            BeginInvoke(new Action(() => UpdateStatus("Update applied.", 100)));

            try { Directory.Delete(tempDir, true); } catch { }

            return true;
        }
        catch (Exception ex)
        {
            BeginInvoke(new Action(() => MessageBox.Show($"Update failed: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error)));
            try { Directory.Delete(tempDir, true); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Recursively copies src into dst, creating folders as needed and overwriting same-named
    /// files, while files only in dst stay in place. Unlike CopyDirectory, a failed copy throws
    /// here, which makes ApplyLauncherUpdate report the update as failed.
    /// </summary>
    private static void CopyDirForUpdate(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDirForUpdate(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    // ── R2 downloader (download first, then install) ──────────

    private string? DownloadPayloadFromR2Sync()
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "time_launcher_download_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        try
        {
            var BASE = $"{downloadsUrl}/launcher-setup";
            // Exactly six chunks are fetched, named payload.zip.001 to .006 by the D3 format.
            // DoInstall later reassembles whatever consecutive chunks it finds in this folder.
            const int NUM_PARTS = 6;

            using var http = new HttpClient();

            long totalDownloaded = 0;
            for (int i = 1; i <= NUM_PARTS; i++)
            {
                var partUrl = $"{BASE}/payload.zip.{i:D3}";
                var partPath = Path.Combine(tempDir, $"payload.zip.{i:D3}");

                // BeginInvoke runs the lambda later, and a for loop variable is shared across
                // iterations. Copying i into idx freezes this iteration's value for the status
                // text.
                var idx = i; // capture for lambda
                // Downloading fills the first 40 percent of the bar. For part 3 of 6, the bar
                // shows (3-1)/6*40 = 13 before the part and 3/6*40 = 20 after it.
                BeginInvoke(new Action(() => UpdateStatus($"Downloading part {idx} of {NUM_PARTS}...", (int)((idx - 1) / (float)NUM_PARTS * 40))));

                // Streams each part straight to disk instead of buffering it in memory, since the
                // whole payload is several gigabytes.
                using (var part = http.GetStreamAsync(partUrl).GetAwaiter().GetResult())
                using (var file = File.Create(partPath))
                    part.CopyTo(file);
                totalDownloaded += new FileInfo(partPath).Length;
                // Integer division truncates to whole mebibytes; for example, 1,600,000,000 bytes
                // gives 1525.
                var totalMb = totalDownloaded / (1024 * 1024);

                BeginInvoke(new Action(() => UpdateStatus($"Downloaded part {idx} of {NUM_PARTS} ({totalMb} MB)", (int)(idx / (float)NUM_PARTS * 40))));
            }

            // Returns the first chunk's path. DoInstall derives the folder from it and finds the
            // other chunks beside it.
            return Path.Combine(tempDir, "payload.zip.001");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Download failed: {ex.Message}\n\nPlease check your internet connection and try again.", "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            try { Directory.Delete(tempDir, true); } catch { }
            // This method runs on a pool thread, so resetting the controls is posted to the UI
            // thread.
            BeginInvoke(new Action(() =>
            {
                installButton.Enabled = true;
                installButton.Text = "Install";
                pathBox.ReadOnly = false;
                browseButton.Enabled = true;
            }));
            return null;
        }
    }

    /// <summary>
    /// Runs on a pool thread and throws on fatal problems; UpdateStatus uses Invoke, so each status
    /// call waits for the UI thread. Order matters: processes stop before files are touched, saves
    /// are backed up before the folder is deleted, and they are restored only after extraction so
    /// extracted files cannot overwrite them.
    /// </summary>
    private void DoInstall(string installPath, bool wantDesktop, bool wantStartMenu)
    {
        UpdateStatus("Preparing installation...", 2);

        // Kill running launcher process before touching files
        try
        {
            // Stops every process named Time, waiting up to 5 seconds for each, then pauses half a
            // second. All errors in this block are ignored.
            foreach (var p in Process.GetProcessesByName("Time"))
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
            Thread.Sleep(500);
        }
        catch { }

        // Backup user data before wiping
        if (Directory.Exists(installPath))
        {
            UpdateStatus("Cleaning previous installation (preserving saves)...", 3);

            var backupRoot = Path.Combine(Path.GetTempPath(), "time_install_backup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backupRoot);
            var savedFolders = new List<(string src, string backup)>();

            var userDataFolders = new[] {
                Path.Combine(installPath, "Time", "Saved"),
                Path.Combine(installPath, APP_NAME, "resources", "app", "localStorage")
            };

            foreach (var src in userDataFolders)
            {
                if (Directory.Exists(src))
                {
                    // Turns the absolute folder into a path under the install folder. For example,
                    // installPath C:\T and src C:\T\Time\Saved give Time\Saved, stored as
                    // backupRoot\Time\Saved.
                    var relative = src.Substring(installPath.Length).TrimStart('\\', '/');
                    var backupDst = Path.Combine(backupRoot, relative);
                    CopyDirectory(src, backupDst);
                    savedFolders.Add((src, backupDst));
                }
            }

            // Try to delete, but tolerate locked files
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Makes up to three attempts with a 2-second pause after each failure. If all
                // fail, leftover files are overwritten by the extraction instead of removed.
                try { Directory.Delete(installPath, true); break; }
                catch
                {
                    // Files locked — just overwrite what we can later
                    Thread.Sleep(2000);
                }
            }
            // Works whether or not the delete succeeded, because CreateDirectory does nothing for
            // an existing folder.
            Directory.CreateDirectory(installPath);

            backupDir = backupRoot; backedUpFolders = savedFolders;
        }
        else
        {
            Directory.CreateDirectory(installPath);
            backupDir = null;
            backedUpFolders = null;
        }

        // Determine which payload to extract
        var dir = Path.GetDirectoryName(payloadZip) ?? AppDomain.CurrentDomain.BaseDirectory;

        // Chunks take priority: if payload.zip.001 exists in the payload's folder, it is used even
        // when payload.zip is there too.
        var multi001 = Path.Combine(dir, "payload.zip.001");
        var single = Path.Combine(dir, PAYLOAD_PREFIX);

        if (File.Exists(multi001))
        {
            UpdateStatus("Reassembling game data chunks...", 5);
            // Combine chunks into a temporary zip file
            var combined = Path.Combine(Path.GetTempPath(), "time_payload_combined.zip");
            // The combined file has a fixed temp name, so any leftover from an earlier run is
            // removed first.
            if (File.Exists(combined)) File.Delete(combined);

            // Read all chunks
            var numParts = 0;
            var chunks = new List<string>();
            // Counts consecutive chunks from 001 and stops at the first gap. For example, 001,
            // 002, 003 and 005 give three chunks, and 005 is ignored.
            while (File.Exists(Path.Combine(dir, $"payload.zip.{numParts + 1:D3}")))
            {
                chunks.Add(Path.Combine(dir, $"payload.zip.{numParts + 1:D3}"));
                numParts++;
            }
            long totalBytes = 0;
            foreach (var c in chunks) totalBytes += new FileInfo(c).Length;
            long readBytes = 0;

            using (var outFs = new FileStream(combined, FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[1024 * 1024 * 4]; // 4MB buffer
                for (int i = 0; i < chunks.Count; i++)
                {
                    UpdateStatus($"Reading chunk {i + 1} of {chunks.Count}...", 5 + (int)((i / (float)chunks.Count) * 40));
                    using var inFs = new FileStream(chunks[i], FileMode.Open, FileAccess.Read);
                    int n;
                    while ((n = inFs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outFs.Write(buffer, 0, n);
                        readBytes += n;
                        // Reassembly covers 5 to 45 percent of the bar; after 1 GiB of a 4 GiB
                        // total it shows 5 + 0.25*40 = 15. UpdateStatus is called for every 4 MiB
                        // block, each call waiting on the UI thread.
                        var progress = 5 + (int)((readBytes / (float)totalBytes) * 40);
                        UpdateStatus($"Reassembling... ({readBytes / 1048576} MB / {totalBytes / 1048576} MB)", progress);
                    }
                }
            }

            UpdateStatus("Extracting game files...", 50);
            // Extracts into the freshly cleared folder, then deletes the temp combined zip,
            // ignoring any error from the delete.
            ExtractOverwriting(combined, installPath);
            try { File.Delete(combined); } catch { }
        }
        else if (File.Exists(single))
        {
            UpdateStatus("Extracting game files...", 5);
            ExtractOverwriting(single, installPath);
        }
        else
        {
            // Throwing ends DoInstall, and the click handler shows this message as the failure
            // subtitle.
            throw new FileNotFoundException("Game data not found! Please ensure payload files are next to the installer.");
        }

        UpdateStatus("Game files extracted.", 60);

        // Restore user data (launcher expects saves at Time/Saved/)
        if (backupDir != null && backedUpFolders != null)
        {
            UpdateStatus("Restoring user data...", 62);
            // Copies each backup back to its original absolute path, over whatever the payload put
            // there. Files that fail to copy are skipped.
            foreach (var (src, backupDst) in backedUpFolders)
            {
                if (Directory.Exists(backupDst))
                    CopyDirectory(backupDst, src); // same relative path
            }
            try { Directory.Delete(backupDir, true); } catch { }
        }

        // Create additional shortcuts and assets
        var exePath = Path.Combine(installPath, APP_EXE);
        var selfPath = Application.ExecutablePath;
        var uninstallerDest = Path.Combine(installPath, "Uninstall TIME Launcher.exe");
        // The running installer copies itself into the install folder as the uninstaller,
        // replacing any earlier copy. The registry entry points at this copy.
        File.Copy(selfPath, uninstallerDest, true);

        // Always copy icon.ico to install root (needed for uninstaller shortcuts & registry)
        var sourceIcon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
        var iconDest = Path.Combine(installPath, "icon.ico");
        if (File.Exists(sourceIcon)) File.Copy(sourceIcon, iconDest, true);

        // Copy logo.png to install root so the launcher widget can find it
        var sourceLogo = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? AppDomain.CurrentDomain.BaseDirectory, "logo.png");
        // The logo is looked up in the installer executable's folder and copied only if it exists
        // there.
        var logoDest = Path.Combine(installPath, "logo.png");
        if (File.Exists(sourceLogo)) File.Copy(sourceLogo, logoDest, true);

        UpdateStatus("Creating shortcuts...", 70);

        // Desktop shortcut is ALWAYS created, pointing to TIME Launcher.exe
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Created regardless of the wantDesktop parameter, using the launcher executable itself as
        // the icon source.
        CreateShortcut(Path.Combine(desktop, "TIME Launcher.lnk"), exePath, "", exePath);

        if (wantStartMenu)
        {
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TIME Launcher.lnk");
            CreateShortcut(startMenu, exePath, "", exePath);
        }

        // Registry
        UpdateStatus("Registering application...", 80);
        WriteUninstallRegistry(installPath, uninstallerDest);

        // Download and install TIME Tray background service
        UpdateStatus("Downloading tray application...", 85);
        try
        {
            var trayUrl = $"{downloadsUrl}/TIME-Tray.exe";
            var trayPath = Path.Combine(installPath, "TIME Tray.exe");
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(5);
                // Uses a five-minute timeout. A failure anywhere in this block, including the
                // timeout, is reported in the status and installation continues.
                var data = http.GetByteArrayAsync(trayUrl).GetAwaiter().GetResult();
                File.WriteAllBytes(trayPath, data);
            }
            // Set tray to start on boot
            try
            {
                // This Run value under HKEY_CURRENT_USER starts the tray each time this user signs
                // in. The quotes keep a path containing spaces as one command.
                using var runKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                runKey?.SetValue("TIME Tray", $"\"{trayPath}\"");
            }
            catch { }
            UpdateStatus("Tray application installed.", 90);
        }
        catch (Exception ex)
        {
            // Non-fatal — tray is optional
            UpdateStatus($"Tray download skipped: {ex.Message}", 90);
        }

        UpdateStatus("Installation complete!", 100);
    }

    /// <summary>
    /// Writes under the key name TIME in the Uninstall key, trying HKEY_LOCAL_MACHINE first and
    /// falling back to HKEY_CURRENT_USER if that throws, as it does without write access. A null
    /// key skips all writes. NoModify and NoRepair set to 1 leave only the uninstall action in the
    /// Windows programs list.
    /// </summary>
    private void WriteUninstallRegistry(string installPath, string uninstallerPath)
    {
        var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TIME";

        RegistryKey? key;
        try
        {
            key = Registry.LocalMachine.CreateSubKey(keyPath);
        }
        catch
        {
            key = Registry.CurrentUser.CreateSubKey(keyPath);
        }

        if (key != null)
        {
            key.SetValue("DisplayName", APP_NAME);
            key.SetValue("DisplayVersion", VERSION);
            key.SetValue("Publisher", PUBLISHER);
            key.SetValue("InstallLocation", installPath);
            // Quoting the path keeps install folders with spaces intact; the copied installer
            // receives --uninstall as its argument.
            key.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
            key.SetValue("DisplayIcon", Path.Combine(installPath, "icon.ico"));
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
            key.Close();
        }
    }

    /// <summary>
    /// Creates the COM object for the class ID shown, casts it to IWshShell3 and saves a .lnk at
    /// lnkPath, with the target's folder as working directory. Any COM failure throws and ends
    /// DoInstall.
    /// </summary>
    private void CreateShortcut(string lnkPath, string targetPath, string arguments, string iconPath)
    {
        // Create Windows .lnk using IWshRuntimeLibrary via COM
        var shell = (IWshRuntimeLibrary.IWshShell3)Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"))!)!;

        var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(lnkPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
        // The suffix ,0 selects the first icon resource in the file.
        shortcut.IconLocation = iconPath + ",0";
        shortcut.Save();
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it re-enters itself through Invoke, which blocks
    /// until the UI thread has applied the text and value. Values above 100 are clamped to 100,
    /// since a ProgressBar throws for a value beyond its default maximum of 100.
    /// </summary>
    private void UpdateStatus(string text, int value)
    {
        if (InvokeRequired) { Invoke(() => UpdateStatus(text, value)); return; }
        statusLabel.Text = text;
        progressBar.Value = Math.Min(value, 100);
    }

    // Like ZipFile.ExtractToDirectory, but overwrites the files that the old install left behind
    private static void ExtractOverwriting(string zipPath, string destDir)
    {
        // Appending the separator makes the prefix test exact. With root C:\App\, an entry
        // resolving to C:\AppOld\x does not match. An entry written ../x.txt resolves to C:\x.txt
        // and throws.
        var root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            var dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Extracting {entry.FullName} would leave the install folder.");
            // Parent folders are created for every entry. Entries with an empty Name are directory
            // entries, so only their folders are made.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (entry.Name != "") entry.ExtractToFile(dest, overwrite: true);
        }
    }

    /// <summary>
    /// Unlike CopyDirForUpdate, files that fail to copy are skipped silently. A backup or restore
    /// can therefore end up partial, but a file copy error does not stop the install.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var f in Directory.GetFiles(sourceDir))
        {
            var dest = Path.Combine(destDir, Path.GetFileName(f));
            try { File.Copy(f, dest, true); } catch { /* skip locked files */ }
        }
        foreach (var d in Directory.GetDirectories(sourceDir))
        {
            var dest = Path.Combine(destDir, Path.GetFileName(d));
            CopyDirectory(d, dest);
        }
    }

    /// <summary>
    /// Draws an 8-pixel circle whose 45-degree gradient runs from light to dark bronze, outlined by
    /// a faint translucent black pen.
    /// </summary>
    private void DrawRivet(Graphics g, int x, int y)
    {
        using var bg = new LinearGradientBrush(
            new Rectangle(x, y, 8, 8),
            Color.FromArgb(160, 128, 64),
            Color.FromArgb(80, 60, 30),
            45f);
        g.FillEllipse(bg, x, y, 8, 8);
        using var pen = new Pen(Color.FromArgb(40, 0, 0, 0));
        g.DrawEllipse(pen, x, y, 8, 8);
    }
}
