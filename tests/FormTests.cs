using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;
using static TimeInstaller.Tests.Ui;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeInstaller.Tests;

public class FormTests : IDisposable
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TIME";
    static readonly string Beside = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TIME Launcher.lnk");
    static readonly string StartMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TIME Launcher.lnk");
    readonly string temp = Path.Combine(Path.GetTempPath(), "time_test_" + Guid.NewGuid().ToString("N"));
    readonly string installPath;

    public FormTests()
    {
        installPath = Path.Combine(temp, "Install");
        Directory.CreateDirectory(temp);
    }

    public void Dispose()
    {
        foreach (var f in Directory.GetFiles(Beside, "payload.zip*").Append(Path.Combine(Beside, "icon.ico"))) File.Delete(f);
        File.Delete(DesktopShortcut);
        File.Delete(StartMenuShortcut);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Directory.Delete(temp, true);
    }

    // A launcher build: TIME Launcher.exe, a tiny program that leaves "launched" in its working folder.
    string Payload()
    {
        var dir = Path.Combine(temp, "payload");
        Directory.CreateDirectory(Path.Combine(dir, "resources", "app"));
        File.WriteAllText(Path.Combine(dir, "resources", "app", "main.js"), "// launcher");
        var result = new CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { OutputAssembly = Path.Combine(dir, "TIME Launcher.exe"), GenerateExecutable = true },
            "class Launcher { static void Main() { System.IO.File.WriteAllText(\"launched\", \"\"); } }");
        Assert.Empty(result.Errors);
        var zip = Path.Combine(temp, "payload.zip");
        ZipFile.CreateFromDirectory(dir, zip);
        return zip;
    }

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
        Click(form, "Install");
        WaitFor(form, "Installation Complete!", "Installation Failed");
        Find(form, "Installation Complete!");
        return form;
    }

    static string Shortcut(string lnk, string name) =>
        File.ReadAllLines(lnk).Single(l => l.StartsWith(name + "=")).Substring(name.Length + 1);

    static RegistryKey? UninstallEntry() =>
        Registry.LocalMachine.OpenSubKey(UninstallKey) ?? Registry.CurrentUser.OpenSubKey(UninstallKey);

    [Fact]
    public void InstallsFromPayloadZip()
    {
        File.Copy(Payload(), Path.Combine(Beside, "payload.zip"));
        using (var icon = Icon.FromHandle(new Bitmap(16, 16).GetHicon()))
        using (var file = File.Create(Path.Combine(Beside, "icon.ico"))) icon.Save(file);

        var form = Install();

        var exe = Path.Combine(installPath, "TIME Launcher.exe");
        Assert.True(File.Exists(Path.Combine(installPath, "resources", "app", "main.js")));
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
        Assert.Equal($"\"{installPath}/Uninstall TIME Launcher.exe\" --uninstall", key.GetValue("UninstallString"));
        Assert.Equal(Path.Combine(installPath, "icon.ico"), key.GetValue("DisplayIcon"));
        Assert.NotNull(key.GetValue("DisplayVersion"));
        Find(form, "Finish");
    }

    [Fact]
    public void InstallsFromSplitPayloadWithoutStartMenuShortcut()
    {
        var zip = File.ReadAllBytes(Payload());
        var size = zip.Length / 3 + 1;
        for (int i = 0; i < 3; i++)
            File.WriteAllBytes(Path.Combine(Beside, $"payload.zip.{i + 1:D3}"), zip.Skip(i * size).Take(size).ToArray());

        Install(startMenu: false);

        Assert.True(File.Exists(Path.Combine(installPath, "resources", "app", "main.js")));
        Assert.True(File.Exists(DesktopShortcut));
        Assert.False(File.Exists(StartMenuShortcut));
    }

    [Fact]
    public void InstallOverEarlierFolderKeepsSaves()
    {
        File.Copy(Payload(), Path.Combine(Beside, "payload.zip"));
        Directory.CreateDirectory(Path.Combine(installPath, "Time", "Saved"));
        File.WriteAllText(Path.Combine(installPath, "Time", "Saved", "slot1.sav"), "progress");
        File.WriteAllText(Path.Combine(installPath, "stale.txt"), "");

        Install();

        Assert.Equal("progress", File.ReadAllText(Path.Combine(installPath, "Time", "Saved", "slot1.sav")));
        Assert.False(File.Exists(Path.Combine(installPath, "stale.txt")));
        Assert.True(File.Exists(Path.Combine(installPath, "TIME Launcher.exe")));
    }

    [Fact]
    public void FinishStartsTheLauncher()
    {
        File.Copy(Payload(), Path.Combine(Beside, "payload.zip"));
        var form = Install();

        Assert.True(((CheckBox)Find(form, "Launch TIME Launcher after install")).Checked);
        Click(form, "Finish");

        Until(() => File.Exists(Path.Combine(installPath, "launched")));
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void UninstallRemovesShortcutsEntryAndFolder()
    {
        File.Copy(Payload(), Path.Combine(Beside, "payload.zip"));
        Install().Close();

        var shown = ProgramRun.Run(installPath, new[] { "--uninstall" },
            "Uninstall TIME Launcher?", "Uninstall", "Uninstall Complete", "Close");

        Assert.Contains("Uninstall Complete", shown);
        Assert.False(File.Exists(DesktopShortcut));
        Assert.False(File.Exists(StartMenuShortcut));
        Assert.Null(UninstallEntry());
        Until(() => !Directory.Exists(installPath), 10);
    }

    [Fact]
    public void PayloadThatIsNotAZipFailsWithTheError()
    {
        var payload = Path.Combine(Beside, "payload.zip");
        File.WriteAllText(payload, "not a zip");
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
