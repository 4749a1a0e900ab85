/*
 * Drives the installer and uninstaller forms end to end: each test puts a payload beside the test
 * binaries, as split parts there, or on the download host, opens a form with the install path
 * typed in, answers its dialogs through User, and checks the resulting files, shortcuts, registry
 * values and started programs. The constructor gives each test its own folder on the shared
 * DownloadHost, and Dispose undoes what a test can leave behind. Tests run one at a time because
 * they share the base directory, shortcut files, registry keys and environment variable.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;
using static TimeInstaller.Tests.Ui;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeInstaller.Tests;

public class FormTests : IDisposable, IClassFixture<DownloadHost>
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TIME";
    /// <summary>
    /// Tests put payload.zip, its numbered parts and icon.ico here, and Dispose removes them so the
    /// next test starts with no local payload.
    /// </summary>
    static readonly string Beside = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TIME Launcher.lnk");
    static readonly string StartMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TIME Launcher.lnk");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp folder and the
    /// install path beneath it.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "time_test_" + Guid.NewGuid().ToString("N"));
    readonly string installPath;
    readonly string served;

    // Each test has a folder of its own on the download host, empty until the test puts files there.
    public FormTests(DownloadHost host)
    {
        installPath = Path.Combine(temp, "Install");
        Directory.CreateDirectory(temp);
        var id = Guid.NewGuid().ToString("N");
        served = Path.Combine(host.Root, id);
        Directory.CreateDirectory(served);
        // Tests that serve launcher-setup parts, TIME-Tray.exe or a dist archive rely on this
        // variable to aim the forms' downloads at served.
        Environment.SetEnvironmentVariable("TIME_DOWNLOADS_URL", $"{host.Url}/{id}");
    }

    public void Dispose()
    {
        // Copied to a list because closing a form removes it from OpenForms while the loop runs.
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
        // The pattern also matches split parts such as payload.zip.001, and File.Delete ignores
        // files that are absent.
        foreach (var f in Directory.GetFiles(Beside, "payload.zip*").Append(Path.Combine(Beside, "icon.ico"))) File.Delete(f);
        File.Delete(DesktopShortcut);
        File.Delete(StartMenuShortcut);
        // Both hives are cleared because the entry may be in either, and false makes a missing key
        // no error.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Directory.Delete(temp, true);
        Environment.SetEnvironmentVariable("TIME_DOWNLOADS_URL", null);
    }

    // A tiny program that, when started, leaves "<its path>.started" beside itself.
    static string Program(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var result = new CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { OutputAssembly = path, GenerateExecutable = true },
            "class P { static void Main() { System.IO.File.WriteAllText(typeof(P).Assembly.Location + \".started\", \"\"); } }");
        Assert.Empty(result.Errors);
        return path;
    }

    static void Started(string program) => Until(() => File.Exists(program + ".started"));

    // A launcher build: TIME Launcher.exe and resources/app/main.js, zipped.
    string Payload()
    {
        var dir = Path.Combine(temp, "payload");
        Program(Path.Combine(dir, "TIME Launcher.exe"));
        Directory.CreateDirectory(Path.Combine(dir, "resources", "app"));
        File.WriteAllText(Path.Combine(dir, "resources", "app", "main.js"), "// launcher");
        // The zip is written outside dir so it is not archived into itself; CreateFromDirectory
        // puts dir's contents at the archive root.
        var zip = Path.Combine(temp, "payload.zip");
        ZipFile.CreateFromDirectory(dir, zip);
        return zip;
    }

    void PayloadBeside() => File.Copy(Payload(), Path.Combine(Beside, "payload.zip"));

    InstallerForm Installer()
    {
        var form = Show(new InstallerForm());
        All(form).OfType<TextBox>().Single().Text = installPath;
        return form;
    }

    InstallerForm Install(bool startMenu = true)
    {
        var form = Installer();
        ((CheckBox)Find(form, "Create Start Menu Shortcut")).Checked = startMenu;
        // With a payload beside, the Download Required dialog may never appear; this User then
        // just stops answering when disposed on return.
        using var user = new User("Download Required", "OK");
        Click(form, "Install");
        // Waiting for either title ends early on failure, and the Find below then throws, listing
        // what the window shows.
        WaitFor(form, "Installation Complete!", "Installation Failed");
        Find(form, "Installation Complete!");
        return form;
    }

    // Runs action while nothing in folder can be removed (chattr +a), as while Windows holds a file in it.
    static void Locked(string folder, Action action)
    {
        static void Chattr(string mode, string folder)
        {
            // On Linux, chattr +a makes the folder append-only: its files can still be written but
            // not deleted or renamed.
            using var chattr = Process.Start("chattr", $"{mode} \"{folder}\"");
            chattr.WaitForExit();
            Assert.Equal(0, chattr.ExitCode);
        }
        Chattr("+a", folder);
        // The finally always lifts the lock; otherwise Dispose could not delete temp.
        try { action(); }
        finally { Chattr("-a", folder); }
    }

    /// <summary>
    /// The .lnk is read as name=value lines: for TargetPath, Substring(11) skips the 10-letter name
    /// and the '='. Single fails if the name is missing or repeated.
    /// </summary>
    static string Shortcut(string lnk, string name) =>
        File.ReadAllLines(lnk).Single(l => l.StartsWith(name + "=")).Substring(name.Length + 1);

    /// <summary>
    /// The machine hive is tried first, then the current user's, giving null when neither has the
    /// key.
    /// </summary>
    static RegistryKey? UninstallEntry() =>
        Registry.LocalMachine.OpenSubKey(UninstallKey) ?? Registry.CurrentUser.OpenSubKey(UninstallKey);

    [Fact]
    public void InstallsFromPayloadZip()
    {
        PayloadBeside();
        // A blank 16×16 bitmap is saved as icon.ico beside, so the test can check that it is
        // copied and used as DisplayIcon.
        using (var icon = Icon.FromHandle(new Bitmap(16, 16).GetHicon()))
        using (var file = File.Create(Path.Combine(Beside, "icon.ico"))) icon.Save(file);

        var form = Install();

        var exe = Path.Combine(installPath, "TIME Launcher.exe");
        Assert.True(File.Exists(Path.Combine(installPath, "resources", "app", "main.js")));
        // The uninstaller in the install folder must be a byte-for-byte copy of the running
        // executable.
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Path.Combine(installPath, "Uninstall TIME Launcher.exe")));
        Assert.True(File.Exists(Path.Combine(installPath, "icon.ico")));
        foreach (var lnk in new[] { DesktopShortcut, StartMenuShortcut })
        {
            Assert.Equal(exe, Shortcut(lnk, "TargetPath"));
            Assert.Equal(installPath, Shortcut(lnk, "WorkingDirectory"));
            Assert.Equal(exe + ",0", Shortcut(lnk, "IconLocation"));
        }
        using var key = UninstallEntry()!;
        Assert.Equal("TIME Launcher", key.GetValue("DisplayName"));
        Assert.Equal("MELTALIO Realms LLC", key.GetValue("Publisher"));
        Assert.Equal(installPath, key.GetValue("InstallLocation"));
        // The path is quoted because it contains spaces, and --uninstall follows outside the
        // quotes, which is the argument Main checks for.
        Assert.Equal($"\"{installPath}/Uninstall TIME Launcher.exe\" --uninstall", key.GetValue("UninstallString"));
        Assert.Equal(Path.Combine(installPath, "icon.ico"), key.GetValue("DisplayIcon"));
        Assert.NotNull(key.GetValue("DisplayVersion"));
        Find(form, "Finish");
    }

    static void Split(string zip, string folder, int parts)
    {
        var bytes = File.ReadAllBytes(zip);
        // Adding 1 makes parts × size cover every byte: 1000 bytes in 3 parts gives size 334 and
        // parts of 334, 334 and 332. With very few bytes, the last parts can be empty.
        var size = bytes.Length / parts + 1;
        Directory.CreateDirectory(folder);
        for (int i = 0; i < parts; i++)
            File.WriteAllBytes(Path.Combine(folder, $"payload.zip.{i + 1:D3}"), bytes.Skip(i * size).Take(size).ToArray());
    }

    [Fact]
    public void InstallsFromSplitPayloadWithoutStartMenuShortcut()
    {
        Split(Payload(), Beside, 3);

        Install(startMenu: false);

        Assert.True(File.Exists(Path.Combine(installPath, "resources", "app", "main.js")));
        Assert.True(File.Exists(DesktopShortcut));
        Assert.False(File.Exists(StartMenuShortcut));
    }

    [Fact]
    public void InstallOverEarlierFolderKeepsSaves()
    {
        PayloadBeside();
        // A save under Time/Saved and a stray root file show which earlier content survives an
        // install and which is cleared.
        Directory.CreateDirectory(Path.Combine(installPath, "Time", "Saved"));
        File.WriteAllText(Path.Combine(installPath, "Time", "Saved", "slot1.sav"), "progress");
        File.WriteAllText(Path.Combine(installPath, "stale.txt"), "");
        // A folder whose files can't be deleted, as if locked, keeps an old main.js: it is overwritten.
        var app = Path.Combine(installPath, "resources", "app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "main.js"), "old");
        // Install must still succeed even though the files in app cannot be removed.
        Locked(app, () => Install());

        Assert.Equal("progress", File.ReadAllText(Path.Combine(installPath, "Time", "Saved", "slot1.sav")));
        Assert.False(File.Exists(Path.Combine(installPath, "stale.txt")));
        Assert.Equal("// launcher", File.ReadAllText(Path.Combine(app, "main.js")));
        Assert.True(File.Exists(Path.Combine(installPath, "TIME Launcher.exe")));
    }

    [Fact]
    public void FinishStartsTheLauncher()
    {
        PayloadBeside();
        var form = Install();

        Assert.True(((CheckBox)Find(form, "Launch TIME Launcher after install")).Checked);
        Click(form, "Finish");

        Started(Path.Combine(installPath, "TIME Launcher.exe"));
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void UninstallRemovesShortcutsEntryAndFolder()
    {
        PayloadBeside();
        Install().Close();

        // As on Windows, the uninstaller's folder can't be removed while it runs: here for 3 seconds after Close.
        Locked(installPath, () =>
        {
            // Runs the program assembly from installPath with --uninstall, pressing Uninstall on
            // the confirmation and Close on the completion window; true means both were pressed.
            Assert.True(ProgramRun.Run(installPath, new[] { "--uninstall" },
                "Uninstall TIME Launcher?", "Uninstall", "Uninstall Complete", "Close"));
            Thread.Sleep(3000);
        });

        Assert.False(File.Exists(DesktopShortcut));
        Assert.False(File.Exists(StartMenuShortcut));
        Assert.Null(UninstallEntry());
        // The folder must vanish within 10 seconds after the lock lifts, so its removal has to go
        // on after the uninstaller's window has closed.
        Until(() => !Directory.Exists(installPath), 10);
    }

    [Fact]
    public void DownloadsThePayloadWhenNoneIsBeside()
    {
        Split(Payload(), Path.Combine(served, "launcher-setup"), 6);

        Install();

        Assert.True(File.Exists(Path.Combine(installPath, "resources", "app", "main.js")));
    }

    [Fact]
    public void CancelOnDownloadRequiredLeavesTheFormAsItWas()
    {
        var form = Installer();
        using var user = new User("Download Required", "Cancel");
        Click(form, "Install");

        Assert.True(user.Done);
        Assert.True(Find(form, "Install").Enabled);
        Find(form, "Welcome to TIME Launcher Setup");
    }

    static void BackAtInstall(Form form, User user) =>
        Until(() => user.Done && All(form).OfType<Button>().Any(b => b.Text == "Install" && b.Enabled));

    [Fact]
    public void MissingPartFailsTheDownloadAndReturnsToInstall()
    {
        Split(Payload(), Path.Combine(served, "launcher-setup"), 6);
        File.Delete(Path.Combine(served, "launcher-setup", "payload.zip.004"));

        var form = Installer();
        using var user = new User("Download Required", "OK", "Download Error", "OK");
        Click(form, "Install");
        BackAtInstall(form, user);

        Assert.False(File.Exists(Path.Combine(installPath, "TIME Launcher.exe")));
    }

    [Fact]
    public void InstallFetchesTheTrayAppAndFinishStartsIt()
    {
        PayloadBeside();
        // The host serves the tray program as TIME-Tray.exe; it must be installed as TIME Tray.exe
        // and listed in the user's Run key with its path quoted.
        Program(Path.Combine(served, "TIME-Tray.exe"));

        var form = Install();

        var tray = Path.Combine(installPath, "TIME Tray.exe");
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Equal($"\"{tray}\"", run.GetValue("TIME Tray"));
        ((CheckBox)Find(form, "Launch TIME Launcher after install")).Checked = false;
        // The launcher box is cleared, so this checks that Finish starts the tray by itself.
        Click(form, "Finish");
        Started(tray);
    }

    static readonly string[] UpdatedFiles = { "main.js", "preload.js", "package.json", "rescue.js", "build/index.html" };

    // An installed launcher with its own data, and an update archive on the host that holds the files in folder.
    void Update(string folder, params string[] files)
    {
        // An exe already in installPath plus an archive on the host set up an update; the
        // localStorage data must survive and the old main.js must be replaced.
        Program(Path.Combine(installPath, "TIME Launcher.exe"));
        Directory.CreateDirectory(Path.Combine(installPath, "resources", "app", "localStorage"));
        File.WriteAllText(Path.Combine(installPath, "resources", "app", "localStorage", "data"), "kept");
        File.WriteAllText(Path.Combine(installPath, "resources", "app", "main.js"), "old");
        var dist = Path.Combine(temp, "dist");
        // Each file goes under dist/folder, so folder dist/resources/app yields
        // dist/dist/resources/app/main.js on disk.
        foreach (var f in files.Select(f => Path.Combine(dist, folder, f)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "new");
        }
        // -C with . archives dist's contents, so entry paths start with ./ followed by folder; the
        // archive is written straight into served.
        Process.Start("tar", $"-czf \"{served}/dist-1.0.345.tar.gz\" -C \"{dist}\" .").WaitForExit();
    }

    [Fact]
    public void UpdatesAnExistingInstallAndLaunchesIt()
    {
        Update("dist/resources/app", UpdatedFiles);

        var form = Installer();
        Click(form, "Install");
        // An update ends on Update Complete! instead of the installation titles.
        WaitFor(form, "Update Complete!");

        foreach (var f in UpdatedFiles)
            Assert.Equal("new", File.ReadAllText(Path.Combine(installPath, "resources", "app", f)));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(installPath, "resources", "app", "localStorage", "data")));
        Click(form, "Launch");
        Started(Path.Combine(installPath, "TIME Launcher.exe"));
    }

    [Fact]
    public void UpdateArchiveWithoutResourcesAppFailsAndReturnsToInstall()
    {
        // main.js sits in the archive's top dist folder with no resources/app beneath it, which
        // must raise an Error dialog.
        Update("dist", "main.js");

        var form = Installer();
        using var user = new User("Error", "OK");
        Click(form, "Install");
        BackAtInstall(form, user);

        Assert.Equal("old", File.ReadAllText(Path.Combine(installPath, "resources", "app", "main.js")));
    }

    [Fact]
    public void PayloadThatIsNotAZipFailsWithTheError()
    {
        var payload = Path.Combine(Beside, "payload.zip");
        File.WriteAllText(payload, "not a zip");
        // The message ZipFile itself gives for this content is captured, so the form can be
        // checked to show exactly that text.
        var error = Assert.ThrowsAny<Exception>(() => ZipFile.ExtractToDirectory(payload, temp)).Message;

        var form = Installer();
        Click(form, "Install");
        WaitFor(form, "Installation Failed");

        Find(form, error);
        Click(form, "Close");
        Until(() => form.IsDisposed);
    }

    [Fact]
    public void CancelClosesTheInstaller()
    {
        var form = Installer();
        Click(form, "Cancel");
        Until(() => form.IsDisposed);
        Assert.False(Directory.Exists(installPath));
    }

    [Fact]
    public void CancelClosesTheUninstaller()
    {
        var form = Show(new UninstallForm());
        Click(form, "Cancel");
        Until(() => form.IsDisposed);
    }
}
