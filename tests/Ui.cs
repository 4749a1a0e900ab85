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
        // Lets continuations in the form's async handlers run on this thread, pumped by DoEvents
        // in Until.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var guard = new User(); // after a minute, closes a dialog that no step expects, so the test fails, not hangs
        form.Disposed += (s, e) => guard.Dispose();
        form.Show();
        return form;
    }

    /// <summary>
    /// Walks every control depth-first, nested ones included.
    /// </summary>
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
            // After the given seconds (60 by default) the test fails with a TimeoutException
            // instead of hanging.
            if (DateTime.Now > end) throw new TimeoutException();
            // Pumping messages is what lets User's timer and the forms' dialogs proceed on the
            // test thread.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Pumps events until one of the titles shows.
    public static void WaitFor(Form form, params string[] titles) => Until(() => titles.Any(t => Shows(form, t)));
}

// Answers the open windows as a user would: for each step, once a window shows the first text (as its title
// or in it), presses its button that reads the second. After a minute it closes what is still open.
public sealed class User : IDisposable
{
    readonly string[] steps;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 50 };
    readonly DateTime end = DateTime.Now.AddSeconds(60);
    int step;

    public User(params string[] steps)
    {
        this.steps = steps;
        timer.Tick += (s, e) =>
        {
            // A copy, since answering a window can close it and change OpenForms.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                if (DateTime.Now > end) form.Close();
                else if (!Done && (form.Text == steps[step] || Ui.Shows(form, steps[step])))
                {
                    // The step moves on before the click, because the click can run a modal loop
                    // in which the timer ticks again. Steps must come in pairs.
                    step += 2;
                    Ui.Click(form, steps[step - 1]);
                }
        };
        timer.Start();
    }

    /// <summary>
    /// With no steps this is true at once, so a guard User only closes windows after its minute.
    /// </summary>
    public bool Done => step == steps.Length;

    public void Dispose() => timer.Dispose();
}

// Runs the program's Main in an application domain based in the given folder, as `mono exe args` run from
// there would, with a user answering it; tells whether the user took all the steps.
public class ProgramRun : MarshalByRefObject
{
    public static bool Run(string folder, string[] args, params string[] steps)
    {
        // Bases the domain on the folder, so the program sees it as its own directory.
        var domain = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = folder });
        var run = (ProgramRun)domain.CreateInstanceFromAndUnwrap(typeof(ProgramRun).Assembly.Location, typeof(ProgramRun).FullName);
        // Answer runs inside the new domain, so its User sees that domain's open forms.
        return run.Answer(typeof(InstallerForm).Assembly.Location, args, steps);
    }

    public bool Answer(string exe, string[] args, string[] steps)
    {
        using var user = new User(steps);
        // Blocks until Main returns, after the user has closed the last window.
        AppDomain.CurrentDomain.ExecuteAssembly(exe, args);
        return user.Done;
    }
}
