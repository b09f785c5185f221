/*
 * Applies a patch through msiexec. It reads command-line switches through patchInstallerHelper and
 * asks for confirmation unless quiet=1. It then optionally runs a pre-patch package and afterwards
 * the main package, starting msiexec for each and waiting for it to finish. The helper turns each
 * exit code into reboot, error and cancel flags plus message text, and those flags decide whether
 * a reboot notice is added to the closing message. Any configuration merge conflicts the helper
 * reports are listed in a message box, and progress goes to the optional log file named by the log
 * switch.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;


namespace PatchInstaller
{
    class PatchInstallerApp
    {
        /// <summary>
        /// Main returns void, so the outcome is reported only through message boxes and the log.
        /// Any exception escaping the inner steps lands in the outer catch at the end.
        /// </summary>
        private static void Main (String[] args)
        {
            try
            {
                // The patch files are resolved against the folder holding this assembly, not the
                // working directory, so the installer can be started from anywhere.
                string currentDir = Path.GetDirectoryName(Assembly.GetAssembly(typeof(PatchInstallerApp)).Location);


                patchInstallerHelper patchInstallerHelper = new patchInstallerHelper(args);

                // If the log switch is missing or empty, PatchLogger.message returns without
                // writing, so every log call below becomes a no-op.
                PatchLogger log = new PatchLogger(patchInstallerHelper.getCmdLineArgs("log"));

                bool showDialogs = true;
                // Only quiet=1 suppresses the dialogs, including the confirmation prompt.
                if (patchInstallerHelper.getCmdLineArgs("quiet") == "1")
                    showDialogs = false;

                // initPatchInstaller fills these slots. On success, slot 0 is the main patch file
                // name and slot 2 the pre-patch file name. On failure, slot 0 holds the error text
                // and slot 1 the caption shown in the failure branch.
                string[] initResult = new string[3];
                //Init and make teh user agree 
                if (patchInstallerHelper.initPatchInstaller(ref initResult))
                {
                    if (showDialogs)
                    {
                        if (MessageBox.Show(null, patchInstallerHelper.getTextVariable("ReallyInstall"), patchInstallerHelper.getTextVariable("MessageBoxCaption"), MessageBoxButtons.YesNo, MessageBoxIcon.None) == DialogResult.Yes)
                            log.message(patchInstallerHelper.getTextVariable("SetupStarted"));
                        else
                        {
                            log.message(patchInstallerHelper.getTextVariable("SetupCanceled"));
                            return;
                        }

                    }
                    string rm = patchInstallerHelper.getCmdLineArgs("reinstallmode");
                    if (rm == null)
                        rm = "";
                    // Only msiexec reinstall-mode letters are accepted. For example, "vomus" is
                    // kept, while "omus;x" contains ';' and is cleared, so the default below
                    // applies. An empty string passes All trivially and stays empty.
                    if (!rm.All(ch => "acdemopsuvACDEMOPSUV".IndexOf(ch) >= 0))
                        rm = "";

                    // A null pre-patch name becomes empty. Path.Combine then yields currentDir
                    // itself, but that command is only started when InstallprePatch is set.
                    string filePrePatch = initResult[2] ?? string.Empty;
                    //addd path returned from hhelper initpatch 
                    string file = initResult[0];
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
                    
                    
                    // For example, with no reinstallmode switch and a file named p.msp,
                    // argumentsProd becomes: /norestart /passive REINSTALL=ALL REINSTALLMODE=omus
                    // PATCHINSTALL=1 /P "<currentDir>\p.msp". The quotes keep paths with spaces
                    // intact.
                    string arguments = String.Empty;
                    string argumentsProd = String.Empty;
                    // install first patch MSI if needed
                    if (patchInstallerHelper.IsQUANODOR)
                    {
                        // The IsQUANODOR branch differs only in the UI switch, /qb instead of
                        // /passive. Both command lines share the same reinstall settings.
                        arguments += "/norestart /qb REINSTALL=ALL REINSTALLMODE=" + (rm.Equals(string.Empty) ? "omus" : rm);
                        arguments += " PATCHINSTALL=1 /P ";
                        arguments += "\"" + Path.Combine(currentDir, filePrePatch) + "\"";

                        argumentsProd += "/norestart /qb REINSTALL=ALL REINSTALLMODE=" + (rm.Equals(string.Empty) ? "omus" : rm);
                        argumentsProd += " PATCHINSTALL=1 /P ";
                        argumentsProd += "\"" + Path.Combine(currentDir, file) + "\"";
                    }
                    else
                    {
                        arguments += "/norestart /passive REINSTALL=ALL REINSTALLMODE=" + (rm.Equals(string.Empty) ? "omus" : rm);
                        arguments += " PATCHINSTALL=1 /P ";
                        arguments += "\"" + Path.Combine(currentDir, filePrePatch) + "\"";

                        argumentsProd += "/norestart /passive REINSTALL=ALL REINSTALLMODE=" + (rm.Equals(string.Empty) ? "omus" : rm);
                        argumentsProd += " PATCHINSTALL=1 /P ";
                        argumentsProd += "\"" + Path.Combine(currentDir, file) + "\"";
                    }

                    // Only the main command line is logged; the pre-patch arguments are not
                    // written.
                    log.message(path);
                    log.message(argumentsProd);

                    ProcessStartInfo processStartInfo = new ProcessStartInfo();
                    ProcessStartInfo processStartInfoProd = new ProcessStartInfo();
                    processStartInfo.Arguments = arguments;
                    processStartInfo.FileName = path;
                    processStartInfoProd.Arguments = argumentsProd;
                    processStartInfoProd.FileName = path;

                    bool rebootRequired = false;
                    bool errorOccurred = false;
                    bool userCanceled = false;

                    String msg = string.Empty;

                    try
                    {
                        // The pre-patch runs first so the main package is applied on top of it.
                        // Its message text starts msg, and the main run appends to it.
                        if (patchInstallerHelper.InstallprePatch)
                        {
                            Process process1 = Process.Start(processStartInfo);
                            // WaitForInputIdle throws once the process has exited, which can
                            // happen between the check and the call; that case is ignored.
                            if (!process1.HasExited)
                            {
                                try { process1.WaitForInputIdle(); } catch (InvalidOperationException) { }
                                process1.WaitForExit();
                            }
                            int exitCode = process1.ExitCode;

                            patchInstallerHelper.GetTerminationInfo(exitCode, ref rebootRequired, ref errorOccurred, ref userCanceled);

                            log.message(string.Format("Called pre patch MSI (RebootRequired={0})", rebootRequired));
                            log.message(string.Format("Called pre patch MSI (ErrorOccurred={0})", errorOccurred));
                            log.message(string.Format("Called pre patch MSI (UserCanceled={0})", userCanceled));
                            msg = patchInstallerHelper.GetErrorMessage(exitCode);

                        }

                        {
                            // The main package runs whatever the pre-patch result was. If starting
                            // or waiting on the pre-patch throws, control jumps to the catch and
                            // this block is skipped.
                            Process process = Process.Start(processStartInfoProd);
                            if (!process.HasExited)
                            {
                                try { process.WaitForInputIdle(); } catch (InvalidOperationException) { }
                                process.WaitForExit();
                            }
                            int exitCode = process.ExitCode;

                            // The same three flags are passed again, so the values logged below
                            // are whatever the helper leaves after the main exit code.
                            patchInstallerHelper.GetTerminationInfo(exitCode, ref rebootRequired, ref errorOccurred, ref userCanceled);

                            log.message(string.Format("Called main MSI (RebootRequired={0})", rebootRequired));
                            log.message(string.Format("Called main MSI (ErrorOccurred={0})", errorOccurred));
                            log.message(string.Format("Called main MSI (UserCanceled={0})", userCanceled));
                            msg += patchInstallerHelper.GetErrorMessage(exitCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.message("The msiexec command throw an unexpected exception");
                        // Appending the exception text to msg makes it appear in the final
                        // message, even in quiet mode where only the log sees it.
                        msg += ex.Message;
                        if (showDialogs)
                        {
                            // The stack trace is logged only when dialogs are enabled.
                            log.message(ex.Message + "\n" + ex.StackTrace);
                            MessageBox.Show(null, ex.Message + "\n\n" + ex.StackTrace, patchInstallerHelper.getTextVariable("MessageBoxCaption"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }                        
                    }

                    //  Check whethere there were any conflicts when merging confguration settings

                    IEnumerable<string> sourceFilesWithConflicts =  patchInstallerHelper.CheckMergeConflicts();
                    // Count() enumerates the sequence once, and the foreach below enumerates it
                    // again.
                    if (sourceFilesWithConflicts.Count() > 0)
                    {
                        StringBuilder sb = new StringBuilder("Conflicts were found when merging the current configuration settings with those in the installer.")
                            .Append(Environment.NewLine)
                            .Append("Please see the following log files for more information.");
                        foreach (string conflictFile in sourceFilesWithConflicts)
                        {
                            sb.Append(Environment.NewLine)
                                .Append("    ")
                                .Append(conflictFile);
                        }
                        MessageBox.Show(null, sb.ToString(), patchInstallerHelper.getTextVariable("MessageBoxCaption"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    {
                        bool needReboot = false;
                        // Taken together, these branches set needReboot whenever rebootRequired is
                        // true, unless errorOccurred and userCanceled are both true. For example,
                        // reboot plus error without cancel reboots, while reboot plus error plus
                        // cancel does not.
                        if (rebootRequired && !errorOccurred && !userCanceled)
                        {
                            log.message("Rebooting");
                            needReboot = true;
                        }
                        else if (rebootRequired && !errorOccurred && userCanceled)
                        {
                            log.message("Rebooting");
                            needReboot = true;
                        }
                        else if (rebootRequired)// ofcourse an error occured
                        {
                            if (errorOccurred && !userCanceled)
                            {
                                log.message("Rebooting");
                                needReboot = true;
                            }
                        }

                        // An empty msg means neither run produced message text and nothing threw,
                        // so the generic finished text is used.
                        if (msg.Length == 0)
                            msg = patchInstallerHelper.getTextVariable("SetupFinished");

                        if (needReboot)
                        {
                            // needReboot only adds this notice. The code never restarts the
                            // machine itself.
                            msg += "\nYour workstation must be rebooted for the changes to take effect.";
                        }

                        if (showDialogs)
                            MessageBox.Show(null, msg, patchInstallerHelper.getTextVariable("MessageBoxCaption"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        log.message(msg);
                    }
                }
                else
                {
                    // The init failure is shown with its own text and caption from initResult and
                    // logged, and no msiexec process is started.
                    if (showDialogs)
                        MessageBox.Show(null, initResult[0], initResult[1], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    log.message(initResult[0]);
                }
            }
            catch (Exception ex)
            {
                // This catches anything thrown outside the msiexec block, including failures in
                // the helper, the logger or the confirmation dialog.
                MessageBox.Show(null, ex.Message + "\n\n" + ex.StackTrace, "Galtarix Transformation Modules", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
