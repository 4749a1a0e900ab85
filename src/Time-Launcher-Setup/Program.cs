/*
 * Opens the uninstall window when any argument equals --uninstall, and the installer window
 * otherwise.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace TimeInstaller;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        if (args.Contains("--uninstall"))
            Application.Run(new UninstallForm());
        else
            Application.Run(new InstallerForm());
    }
}
