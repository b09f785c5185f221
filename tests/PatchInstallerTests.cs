using System.IO;
using PatchInstaller;
using Xunit;

namespace Tests
{
    public class PatchInstallerTests
    {
        const string Server = @"SOFTWARE\Galtarix\SearchMatchingServer";
        const string Main = @"SOFTWARE\Galtarix\Transformation";

        /// <summary>
        /// Field initializers run before the constructor, so m_Folder exists when the constructor
        /// fills it.
        /// </summary>
        readonly string m_Folder = Mono.TempFolder();
        readonly string m_Registry;

        public PatchInstallerTests()
        {
            m_Registry = Path.Combine(m_Folder, "registry");
            // Makes the folder of the default log path logs\patch.log.
            Directory.CreateDirectory(Path.Combine(m_Folder, "logs"));
            foreach (string exe in new[] { "PatchInstaller.exe", "msiexec.exe" })
                File.Copy(Path.Combine(Mono.Bin, exe), Path.Combine(m_Folder, exe));
            File.WriteAllText(Path.Combine(m_Folder, "fix.msp"), "patch");
            File.WriteAllText(Path.Combine(m_Folder, "pre.msp"), "pre-patch");
        }

        /// <summary>
        /// Deletes the previous log first, so a second call in the same test never reads the output
        /// of the first.
        /// </summary>
        string Install(string arguments, string log = @"logs\patch.log")
        {
            string path = Path.Combine(m_Folder, log.Replace('\\', Path.DirectorySeparatorChar));
            File.Delete(path);
            Mono.Run(Path.Combine(m_Folder, "PatchInstaller.exe"), arguments + " /log " + log + " /quiet", m_Folder, m_Registry);
            return File.ReadAllText(path);
        }

        string Msiexec()
        {
            string log = Path.Combine(m_Folder, "msiexec.log");
            // Null means msiexec was never started in this folder.
            return File.Exists(log) ? File.ReadAllText(log) : null;
        }

        void InstalledServer(string patch)
        {
            // CurrentVersion points to the 5.5 subkey, which holds the installed fix pack and
            // service pack.
            Mono.SetValues(m_Registry, Server, "CurrentVersion", "5.5");
            Mono.SetValues(m_Registry, Server + @"\5.5", "Patch", patch, "ServicePack", "0");
        }

        [Fact]
        public void InstallsTheNextFixPack()
        {
            InstalledServer("1");
            string log = Install("/mspfile fix.msp /productname QUANODOR /ktversion 5.5 /OEM \"QUANODOR 5.5\" /upgradetype P /patch 2 /servicepack 0");
            Assert.Contains("REINSTALL=ALL REINSTALLMODE=omus PATCHINSTALL=1 /P " + Path.Combine(m_Folder, "fix.msp"), Msiexec());
            Assert.EndsWith("The Galtarix Search and Matching Server 5.5.0.2 has been successfully installed..", log.Trim());
        }

        [Fact]
        public void ReportsAnInstallerThatCannotStart()
        {
            InstalledServer("1");
            // Without msiexec.exe, starting the installer fails. The log also goes to the folder
            // root, to check a /log path without a subfolder.
            File.Delete(Path.Combine(m_Folder, "msiexec.exe"));
            string log = Install("/mspfile fix.msp /productname QUANODOR /ktversion 5.5 /OEM \"QUANODOR 5.5\" /upgradetype P /patch 2 /servicepack 0", "patch.log");
            Assert.Contains("The msiexec command throw an unexpected exception", log);
            Assert.DoesNotContain("successfully installed", log);
        }

        [Fact]
        public void RefusesTheInstalledFixPack()
        {
            InstalledServer("2");
            // Fix pack 2 is already installed, so the same fix pack is refused.
            string log = Install("/mspfile fix.msp /productname QUANODOR /ktversion 5.5 /OEM \"QUANODOR 5.5\" /upgradetype P /patch 2 /servicepack 0");
            Assert.Contains("This fix pack is already installed.", log);
            // Fix pack 3 requires service pack 1, but service pack 0 is installed. In neither case
            // is msiexec started.
            log = Install("/mspfile fix.msp /productname QUANODOR /ktversion 5.5 /OEM \"QUANODOR 5.5\" /upgradetype P /patch 3 /servicepack 1");
            Assert.Contains("The fix pack can only be installed on top of Service Pack 1.", log);
            Assert.Null(Msiexec());
        }

        [Fact]
        public void RunsThePrePatchBeforeALanguagePack()
        {
            InstalledServer("0");
            // A language pack with /prepatch makes two msiexec calls, the prepatch first. Trim
            // removes the final newline before the log is split into lines.
            Install("/mspfile fix.msp /prepatch pre.msp /productname QUANODOR /ktversion 5.5 /OEM \"QUANODOR 5.5\" /upgradetype LP /language fr");
            string[] calls = Msiexec().Trim().Split('\n');
            Assert.Equal(2, calls.Length);
            Assert.EndsWith("pre.msp", calls[0]);
            Assert.EndsWith("fix.msp", calls[1]);
        }

        [Fact]
        public void ThinClientNeedsTheRequiredMainProductFixPack()
        {
            // With no Transformation keys yet, the target product counts as not installed.
            string absent = Install("/mspfile fix.msp /productname TC /ktversion 4.0 /OEM \"KTM Thin Client Server\" /upgradetype P /patch 1 /servicepack 1");
            Assert.Contains("The target product Galtarix Transformation Modules - Thin Client Server 4.0 is not installed.", absent);
            Mono.SetValues(m_Registry, Main, "ProductName", patchInstallerHelper.DefaultTitle, "CurrentVersion", "4.0", "WebServerVersion", "4.0");
            Mono.SetValues(m_Registry, Main + @"\4.0", "Patch", "1", "ServicePack", "1", "WebServerPatch", "0", "WebServerServicePack", "1");
            // Fix pack 1 of service pack 1 is installed, but fix pack 2 is required, so the
            // install is refused.
            string log = Install("/mspfile fix.msp /productname TC /ktversion 4.0 /OEM \"KTM Thin Client Server\" /upgradetype P /patch 1 /servicepack 1 /requiredktmpatch 2");
            Assert.Contains("The required product Galtarix Transformation Modules Service Pack 1 Fix Pack 2 is not installed.", log);
            Assert.Null(Msiexec());

            // SetValues replaces the whole key. Service pack 2, fix pack 0 is accepted where
            // service pack 1 fix pack 2 is required.
            Mono.SetValues(m_Registry, Main + @"\4.0", "Patch", "0", "ServicePack", "2", "WebServerPatch", "0", "WebServerServicePack", "1");
            Install("/mspfile fix.msp /productname TC /ktversion 4.0 /OEM \"KTM Thin Client Server\" /upgradetype P /patch 1 /servicepack 1 /requiredktmpatch 2");
            Assert.EndsWith("fix.msp", Msiexec().Trim());
            // Clearing the log leaves only the calls of the next run.
            File.Delete(Path.Combine(m_Folder, "msiexec.log"));
            // Only the last msiexec call of this language pack install is checked.
            Install("/mspfile fix.msp /prepatch pre.msp /productname TC /ktversion 4.0 /OEM \"KTM Thin Client Server\" /upgradetype LP /language fr");
            Assert.EndsWith("fix.msp", Msiexec().Trim());
        }

        [Fact]
        public void MissingArgumentsShowTheSyntax()
        {
            // A missing /mspfile, or only /mspfile alone, prints the syntax and never starts
            // msiexec.
            string log = Install("/OEM QUANODOR /upgradetype P");
            Assert.Contains("Syntax:", log);
            Assert.Contains("Syntax:", Install("/mspfile fix.msp"));
            Assert.Null(Msiexec());
        }

        /// <summary>
        /// 3010 asks for a reboot without an error. Its expected text is empty, and Contains always
        /// passes for an empty string. 1602 counts as canceled by the user and 1603 as an error.
        /// </summary>
        [Theory]
        [InlineData(3010, "", true, false, false)]
        [InlineData(1602, "(1602): User cancelled installation", false, false, true)]
        [InlineData(1603, "(1603): Fatal error during installation", false, true, false)]
        public void MapsInstallerExitCodes(int code, string message, bool reboot, bool error, bool canceled)
        {
            // Builds the helper directly from arguments, without starting a process.
            patchInstallerHelper helper = new patchInstallerHelper(new[] { "/OEM", "QUANODOR" });
            bool rebootRequired = false, errorOccurred = false, userCanceled = false;
            helper.GetTerminationInfo(code, ref rebootRequired, ref errorOccurred, ref userCanceled);
            Assert.Equal(new[] { reboot, error, canceled }, new[] { rebootRequired, errorOccurred, userCanceled });
            Assert.Contains(message, helper.GetErrorMessage(code));
        }
    }
}
