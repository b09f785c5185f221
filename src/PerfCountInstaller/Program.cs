/*
 * Command-line tool that registers or removes the server's performance counter category through
 * QUANODORPerformanceCounter, chosen by a single /install or /uninstall argument. Any other input
 * shows a usage message box.
 */
using System;
using System.Windows.Forms;

using Galtarix.QUANODOR.Global;

namespace PerfCountInstaller
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Exactly one argument is accepted; none or several show the usage text and exit.
            if (args.Length == 0 || args.Length > 1)
            {
                PrintHelp();
                return;
            }

            // Lower-casing lets the switch match in any case, e.g. /INSTALL.
            if (args[0].ToLower() == "/install")
            {
                try
                {
                    QUANODORPerformanceCounter.InstallPerformanceCounter();
                }
                catch (Exception ex)
                {
                    // Install errors are shown and then rethrown, like uninstall errors, so the
                    // process does not end with a success code.
                    MessageBox.Show("Unexpected error during performance counter installation. " + ex.Message);
                    throw;
                }
            }
            else if (args[0].ToLower() == "/uninstall")
            {
                try
                {
                    QUANODORPerformanceCounter.UninstallPerformanceCounter();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unexpected error during performance counter uninstallation. " + ex.Message);
                    throw;
                }
            }
            else 
            {
                PrintHelp();
            }
        }

        static void PrintHelp()
        {
            MessageBox.Show("Usage of PerfCountInstaller.exe\n"
                + "PerfCountInstaller.exe [/install] [/uninstall]");
        }
    }
}
