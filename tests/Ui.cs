using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TimeInstaller.Tests;

// Drives the real forms as a user would: type into a box, press buttons, read what the window shows.
static class Ui
{
    public static T Show<T>(T form) where T : Form
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        return form;
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static bool Shows(Control root, string text) => All(root).Any(c => c.Text == text);

    public static Control Find(Control root, string text) =>
        All(root).FirstOrDefault(c => c.Text == text)
        ?? throw new Exception($"'{text}' is not shown; the window shows: " + string.Join(" | ", All(root).Select(c => c.Text)));

    public static void Click(Control root, string text) => ((Button)Find(root, text)).PerformClick();

    public static void Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Pumps events until one of the titles shows, and returns it.
    public static string WaitFor(Form form, params string[] titles)
    {
        Until(() => titles.Any(t => Shows(form, t)));
        return titles.First(t => Shows(form, t));
    }
}

// Runs the program's Main in an application domain based in the given folder, as `mono exe args` run from
// there would, and answers the form it opens: for each step, once the first text shows, clicks the second.
public class ProgramRun : MarshalByRefObject
{
    public static string Run(string folder, string[] args, params string[] steps)
    {
        var domain = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = folder });
        var run = (ProgramRun)domain.CreateInstanceFromAndUnwrap(typeof(ProgramRun).Assembly.Location, typeof(ProgramRun).FullName);
        return run.Answer(typeof(InstallerForm).Assembly.Location, args, steps);
    }

    public string Answer(string exe, string[] args, string[] steps)
    {
        int step = 0;
        var shown = "";
        var end = DateTime.Now.AddSeconds(60);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
            if (form == null) return;
            shown = string.Join(" | ", Ui.All(form).Select(c => c.Text));
            if (DateTime.Now > end) form.Close();
            else if (step < steps.Length && Ui.Shows(form, steps[step]))
            {
                Ui.Click(form, steps[step + 1]);
                step += 2;
            }
        };
        timer.Start();
        AppDomain.CurrentDomain.ExecuteAssembly(exe, args);
        timer.Dispose();
        return shown;
    }
}
