using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TimeInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeInstaller.Tests;

// Drives the real forms as a user would: type the path, press buttons, read what the window shows.
public class FormTests : IDisposable
{
    static readonly string Beside = AppDomain.CurrentDomain.BaseDirectory;
    readonly string temp = Path.Combine(Path.GetTempPath(), "time_test_" + Guid.NewGuid().ToString("N"));

    public FormTests() => Directory.CreateDirectory(temp);

    public void Dispose()
    {
        foreach (var f in Directory.GetFiles(Beside, "payload.zip*")) File.Delete(f);
        Directory.Delete(temp, true);
    }

    static T Show<T>(T form) where T : Form
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        return form;
    }

    static Control Find(Control root, string text) =>
        All(root).FirstOrDefault(c => c.Text == text) ?? throw new Exception($"'{text}' is not shown");

    static System.Collections.Generic.IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    static void Click(Control root, string text) => ((Button)Find(root, text)).PerformClick();

    static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(60);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    static void WaitForTitle(Form form, string title) => Until(() => All(form).Any(c => c.Text == title));

    InstallerForm Installer(string path)
    {
        var form = Show(new InstallerForm());
        All(form).OfType<TextBox>().Single().Text = path;
        return form;
    }

    [Fact]
    public void PayloadThatIsNotAZipFailsWithTheError()
    {
        var payload = Path.Combine(Beside, "payload.zip");
        File.WriteAllText(payload, "not a zip");
        var error = Assert.ThrowsAny<Exception>(() => ZipFile.ExtractToDirectory(payload, temp)).Message;

        var form = Installer(Path.Combine(temp, "Install"));
        Click(form, "Install");
        WaitForTitle(form, "Installation Failed");

        Find(form, error);
        Click(form, "Close");
        Until(() => form.IsDisposed);
    }

    [Fact]
    public void CancelClosesTheInstaller()
    {
        var form = Installer(Path.Combine(temp, "Install"));
        Click(form, "Cancel");
        Until(() => form.IsDisposed);
        Assert.False(Directory.Exists(Path.Combine(temp, "Install")));
    }

    [Fact]
    public void CancelClosesTheUninstaller()
    {
        var form = Show(new UninstallForm());
        Click(form, "Cancel");
        Until(() => form.IsDisposed);
    }
}
