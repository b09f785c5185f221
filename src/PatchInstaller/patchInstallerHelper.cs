/*
 * Decides whether an update package passed on the command line (fix pack, service pack or language
 * pack) fits the product installed on the machine, and builds the messages shown to the user. The
 * constructor splits the raw arguments into CmdLnArgs and derives the flavour flags IsThinClient,
 * IsQUANODOR and IsQUANODORAdmin from /OEM. initPatchInstaller then checks the required options,
 * builds TextVariables, reads the installed numbers into RegArgs, compares the two sides and, for
 * a thin client, checks the main product it depends on. GetErrorMessage and GetTerminationInfo
 * turn an msiexec exit code into text and flags, and CheckMergeConflicts scans merge logs. Callers
 * must create the object and call initPatchInstaller before getTextVariable, because TextVariables
 * is only built there.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PatchInstaller
{
    /// <summary>
    /// Holds the parsed command line, the installed versions and the message texts for one run. Its
    /// public members are the constructor, initPatchInstaller, the exit-code helpers,
    /// CheckMergeConflicts and the two lookup getters.
    /// </summary>
    class patchInstallerHelper
    {
        # region setup codes

        /// <summary>
        /// Named Windows Installer and Win32 return codes. GetErrorMessage maps most of them to
        /// text and GetTerminationInfo sorts a few into flags. ERROR_INVALID_DATATYPE has no case
        /// of its own, so it gets the generic default message.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_INVALID_DATATYPE = 1804;
        private const int ERROR_INVALID_DATA = 13;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_INSTALL_SERVICE_FAILURE = 1601;
        private const int ERROR_INSTALL_SUSPEND = 1604;
        private const int ERROR_UNKNOWN_PRODUCT = 1605;
        private const int ERROR_UNKNOWN_FEATURE = 1606;
        private const int ERROR_UNKNOWN_COMPONENT = 1607;
        private const int ERROR_INSTALL_PACKAGE_VERSION = 1613;
        private const int ERROR_INSTALL_ALREADY_RUNNING = 1618;
        private const int ERROR_INSTALL_LOG_FAILURE = 1622;
        private const int ERROR_INSTALL_LANGUAGE_UNSUPPORTED = 1623;
        private const int ERROR_INSTALL_PACKAGE_REJECTED = 1625;
        private const int ERROR_FUNCTION_NOT_CALLED = 1626;
        private const int ERROR_FUNCTION_FAILED = 1627;
        private const int ERROR_PRODUCT_VERSION = 1638;
        private const int ERROR_INVALID_COMMAND_LINE = 1639;
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        private const int ERROR_PATCH_TARGET_NOT_FOUND = 1642;
        private const int ERROR_PATCH_PACKAGE_REJECTED = 1643;
        private const int ERROR_INSTALL_TRANSFORM_REJECTED = 1644;
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        /// <summary>
        /// A second set of exit codes. Each has its own message in GetErrorMessage, and only
        /// COR_USER_CANCELLED changes a flag of its own in GetTerminationInfo.
        /// </summary>
        private const int COR_USER_CANCELLED = 1602;
        private const int COR_UNKNOWN_ERROR_DURING_INSTALLATION = 1603;
        private const int COR_REBOOT_REQUIRED = 8192;
        private const int COR_USAGE_ERROR = 4096;
        private const int COR_INSUFFICIENT_PRIVILEGES = 4097;
        private const int COR_DARWIN_INSTALL_FAILURE = 4098;
        private const int COR_DARWIN_NOT_INSTALLED = 4099;
        private const int COR_SINGLE_INSTANCE_FAIL = 4100;
        private const int COR_NOT_SINGLE_INSTANCE = 4101;
        private const int COR_CARRIER_NOT_EXIST = 4102;
        private const int COR_CARRIER_EXIST = 4103;
        private const int COR_FRAMEWORK_EXIST = 4104;
        private const int COR_FRAMEWORK_NOT_EXIST = 4105;
        private const int COR_CANNOT_GET_WINDOWS_DIR = 4106;
        private const int COR_MSI_OPEN_ERROR = 4107;
        private const int COR_MSI_READ_ERROR = 4108;
        private const int COR_REGISTRY_ERROR = 4109;
        private const int COR_CANNOT_LOAD_OLEACC = 4110;
        private const int COR_CANNOT_GET_TEMP_DIR = 4111;
        private const int COR_CARRIERNAME_TOOLONG = 4112;
        private const int COR_OLD_FRAMEWORK_EXIST = 4113;
        private const int COR_CANNOT_GET_SYSTEM_DIR = 4114;
        private const int COR_EXIT_FAILURE = 8191;
        # endregion

        /// <summary>
        /// The constructor tests these markers against /OEM: the thin client one as a suffix, the
        /// other two as prefixes. setTextVariables also uses them as the ProductNameAbbr text.
        /// </summary>
        private const string KTM_THIN_CLIENT_OEM = "Thin Client Server";
        private const string QUANODOR_OEM = "QUANODOR";
        private const string QUANODORAdmin_OEM = "QUANODORAdmin";

        private const string QUANODORRegistryVersion = "5.5";

        /// <summary>
        /// Used as the caption of the help message, as the ProductName of the main product, and as
        /// the exact registry ProductName that marks the main product in returnRegistryArgs.
        /// </summary>
        public const string DefaultTitle = "Galtarix Transformation Modules";
        public Boolean IsThinClient { get; protected internal set; }
        public Boolean IsLanguagePack { get; protected internal set; }
        /// <summary>
        /// Stays false after construction. For a language pack, checkPatchValidity sets it to true,
        /// and only the IsQUANODOR branch can set it back to false.
        /// </summary>
        public Boolean InstallprePatch { get; protected internal set; }
        /// <summary>
        /// A public field, unlike the flags above it. The constructor makes it and IsQUANODORAdmin
        /// mutually exclusive.
        /// </summary>
        public Boolean IsQUANODOR;
        Boolean IsQUANODORAdmin;
        private String[] RawArgs;
        /// <summary>
        /// Option name mapped to value, built once in the constructor. Keys are compared
        /// case-sensitively, so /oem does not satisfy the OEM checks.
        /// </summary>
        private Dictionary<string, string> CmdLnArgs;
        /// <summary>
        /// Installed ktversion, patch, servicepack and OEM, filled by returnRegistryArgs during
        /// initPatchInstaller and compared in checkPatchValidity.
        /// </summary>
        private Dictionary<string, string> RegArgs;
        /// <summary>
        /// Null until initPatchInstaller gets past checkCommandLineArgs. checkPatchValidity reads
        /// its error texts from here.
        /// </summary>
        private Dictionary<string, string> TextVariables;
        /// <summary>
        /// Maps each allowed /language code to the name used in the language pack
        /// VersionAndComplement text. Codes are matched exactly, so "pt-br" is not "pt-BR".
        /// </summary>
        Dictionary<string, string> dictLanguages;

        /// <summary>
        /// Does no validation. It only stores the arguments, fills the language table, parses the
        /// options and sets the flavour flags that returnRegistryArgs and setTextVariables later
        /// branch on.
        /// </summary>
        public patchInstallerHelper(string[] args)
        {
            RawArgs = args;

            #region languages dictionary
            dictLanguages = new Dictionary<string, string>();
            dictLanguages.Add("cs", "Czech");
            dictLanguages.Add("es", "Spanish");
            dictLanguages.Add("fr", "French");
            dictLanguages.Add("it", "Italian");
            dictLanguages.Add("ja", "Japanese");
            dictLanguages.Add("pl", "Polish");
            dictLanguages.Add("pt-BR", "Brazilian");
            dictLanguages.Add("ru", "Russian");
            dictLanguages.Add("sv-SE", "Swedish");
            dictLanguages.Add("zh-CN", "Simplified Chinese");
            #endregion

            // Parsing must come first, because getCmdLineArgs below reads CmdLnArgs.
            CmdLnArgs = returnCommandLineArgs(RawArgs);
            // OEM is read before checkCommandLineArgs runs; a missing /OEM counts as empty, so
            // checkCommandLineArgs reports it with the syntax help.
            string oem = getCmdLineArgs("OEM") ?? string.Empty;
            // A suffix test, so any OEM ending in the thin client marker counts. An OEM that also
            // starts with a QUANODOR prefix sets two flags, and returnRegistryArgs and
            // setTextVariables then take the thin client branch because they test IsThinClient
            // first.
            IsThinClient = oem.EndsWith(KTM_THIN_CLIENT_OEM);
            // "QUANODORAdmin" also starts with "QUANODOR", so the admin prefix has to be excluded here.
            // That keeps IsQUANODOR and IsQUANODORAdmin from both being true.
            IsQUANODOR = oem.StartsWith(QUANODOR_OEM) && ! oem.StartsWith(QUANODORAdmin_OEM);
            // Any OEM starting with the admin marker, including the bare marker with no version.
            IsQUANODORAdmin = oem.StartsWith(QUANODORAdmin_OEM);
            InstallprePatch = false;
        }

        /// <summary>
        /// Returns true when the package may be installed. result is filled in place and must have
        /// at least three slots. On success slot 0 holds the .msp path and slot 2 the /prepatch
        /// value when given. On failure slot 0 holds the message and slot 1 the caption. If the
        /// required options are missing, the message is the syntax help and the caption is
        /// DefaultTitle.
        /// </summary>
        public Boolean initPatchInstaller(ref string[] result)
        {
            if (checkCommandLineArgs(CmdLnArgs))
            {
                TextVariables = setTextVariables(CmdLnArgs);
                // The registry values read depend on IsThinClient, IsQUANODOR and IsQUANODORAdmin, so
                // these flags must already be set by the constructor.
                RegArgs = returnRegistryArgs();

                String errorString = String.Empty;
                // The && short-circuits, so the thin client dependency check runs only after the
                // package itself has been accepted. Whichever check fails last writes errorString.
                if (checkPatchValidity(CmdLnArgs, RegArgs, ref errorString) && checkTCDependencies(CmdLnArgs, ref errorString))
                {
                    // Slot 1 is not written on success, so it keeps whatever the caller put there.
                    result[0] = CmdLnArgs["mspfile"];
                    if (CmdLnArgs.ContainsKey("prepatch"))
                    {
                        // A bare /prepatch with no value arrives here as "1", because
                        // returnCommandLineArgs stores flags that way.
                        result[2] = CmdLnArgs["prepatch"];
                    }
                    return true;
                }
                else
                {
                    result[0] = errorString;
                    result[1] = TextVariables["MessageBoxCaption"];
                    return false;
                }
            }
            else
            {
                // No text variables exist on this path, which is why the fixed DefaultTitle is
                // used as the caption.
                result[0] = returnHelpMessage();
                result[1] = DefaultTitle;
                return false;
            }
        }

        /// <summary>
        /// Turns an exit code into a user message. It returns an empty string for the codes treated
        /// as success, a fixed text naming the code for each known failure, and a generic text with
        /// the number for anything else.
        /// </summary>
        public string GetErrorMessage(int retCode)
        {
            string strResult;
            switch( retCode )
            {
                // Plain success and both reboot codes yield no message, so an empty result means
                // there is nothing to report.
                case ERROR_SUCCESS:
                case ERROR_SUCCESS_REBOOT_INITIATED:
                case ERROR_SUCCESS_REBOOT_REQUIRED:
                        strResult = String.Empty;
                    break;
                case ERROR_INVALID_DATA:
                    strResult = "The msiexec command failed with the error (13): The data is invalid";
                    break;
                case ERROR_INVALID_PARAMETER:
                    strResult = "The msiexec command failed with the error (87): One of the parameters is invalid";
                    break;
                case ERROR_INSTALL_SERVICE_FAILURE:
                    strResult = "The msiexec command failed with the error (1601): The Windows Installer service could not be accessed";
                    break;
                case COR_USER_CANCELLED:
                    strResult = "The msiexec command failed with the error (1602): User cancelled installation";
                    break;
                case COR_UNKNOWN_ERROR_DURING_INSTALLATION:
                    strResult = "The msiexec command failed with the error (1603): Fatal error during installation";
                    break;
                case ERROR_INSTALL_SUSPEND:
                    strResult = "The msiexec command failed with the error (1604): Installation suspended, incomplete";
                    break;
                case ERROR_UNKNOWN_PRODUCT:
                    strResult = "The msiexec command failed with the error (1605): This action is only valid for products that are currently installed";
                    break;
                case ERROR_UNKNOWN_FEATURE:
                    strResult = "The msiexec command failed with the error (1606): The feature identifier is not registered";
                    break;
                case ERROR_UNKNOWN_COMPONENT:
                    strResult = "The msiexec command failed with the error (1607): The component identifier is not registered";
                    break;
                case ERROR_INSTALL_PACKAGE_VERSION:
                    strResult = "The msiexec command failed with the error (1613): This installation package cannot be installed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service";
                    break;
                case ERROR_INSTALL_ALREADY_RUNNING:
                    strResult = "The msiexec command failed with the error (1618): Another installation is already in progress. Complete that installation before proceeding with this install";
                    break;
                case ERROR_INSTALL_LOG_FAILURE:
                    strResult = "The msiexec command failed with the error (1622): There was an error opening installation log file. Verify that the specified log file location exists and is writable.";
                    break;
                case ERROR_INSTALL_LANGUAGE_UNSUPPORTED:
                    strResult = "The msiexec command failed with the error (1623): This language of this installation package is not supported by your system";
                    break;
                case ERROR_INSTALL_PACKAGE_REJECTED:
                    strResult = "The msiexec command failed with the error (1625): This installation is forbidden by system policy. Contact your system administrator";
                    break;
                case ERROR_FUNCTION_NOT_CALLED:
                    strResult = "The msiexec command failed with the error (1626): The function could not be executed";
                    break;
                case ERROR_FUNCTION_FAILED:
                    strResult = "The msiexec command failed with the error (1627): The function failed during execution";
                    break;
                case ERROR_PRODUCT_VERSION:
                    strResult = "The msiexec command failed with the error (1638): Another version of this product is already installed. Installation of this version cannot continue. To configure or remove the existing version of this product, use Add/Remove Programs in Control Panel.";
                    break;
                case ERROR_INVALID_COMMAND_LINE:
                    strResult = "The msiexec command failed with the error (1639): Invalid command line argument. Consult the Windows Installer SDK for detailed command-line help";
                    break;
                case ERROR_PATCH_TARGET_NOT_FOUND:
                    strResult = "The msiexec command failed with the error (1642): The installer cannot install the upgrade patch because the program being upgraded may be missing or the upgrade patch updates a different version of the program. Verify that the program to be upgraded exists on your computer and that you have the correct upgrade patch.";
                    break;
                case ERROR_PATCH_PACKAGE_REJECTED:
                    strResult = "The msiexec command failed with the error (1643): The patch package is not permitted by system policy.";
                    break;
                case ERROR_INSTALL_TRANSFORM_REJECTED:
                    strResult = "The msiexec command failed with the error (1644): One or more customizations are not permitted by system policy.";
                    break;

                // Also treated as success and returns no text.
                case COR_REBOOT_REQUIRED:
                    strResult = String.Empty;
                    break;
                case COR_USAGE_ERROR:
                    strResult = "The msiexec command failed with the error (4096): Improper usage/invalid parameters";
                    break;
                case COR_INSUFFICIENT_PRIVILEGES:
                    strResult = "The msiexec command failed with the error (4097): Need Administrator rights to (un)install";
                    break;
                case COR_DARWIN_INSTALL_FAILURE:
                    strResult = "The msiexec command failed with the error (4098): Installation of Darwin components failed";
                    break;
                case COR_DARWIN_NOT_INSTALLED:
                    strResult = "The msiexec command failed with the error (4099): Windows Installer is not installed properly on machine";
                    break;
                case COR_SINGLE_INSTANCE_FAIL:
                    strResult = "The msiexec command failed with the error (4100): Another instance is already running";
                    break;
                case COR_NOT_SINGLE_INSTANCE:
                    strResult = "The msiexec command failed with the error (4101): Another instance of setup is already running";
                    break;
                case COR_CARRIER_NOT_EXIST:
                    strResult = "The msiexec command failed with the error (4102): Carrier product did not install Framework on the system";
                    break;
                case COR_CARRIER_EXIST:
                    strResult = "The msiexec command failed with the error (4103): Carrier product already installed Framework on the system";
                    break;
                case COR_FRAMEWORK_EXIST:
                    strResult = "The msiexec command failed with the error (4104): Framework (PackageType, Version) pair is already installed";
                    break;
                case COR_FRAMEWORK_NOT_EXIST:
                    strResult = "The msiexec command failed with the error (4105): Framework (PackageType, Version) pair does not exist";
                    break;
                case COR_CANNOT_GET_WINDOWS_DIR:
                    strResult = "The msiexec command failed with the error (4106): Cannot get Windows directory";
                    break;
                case COR_MSI_OPEN_ERROR:
                    strResult = "The msiexec command failed with the error (4107): Cannot open MSI Database";
                    break;
                case COR_MSI_READ_ERROR:
                    strResult = "The msiexec command failed with the error (4108): Cannot read from MSI Database";
                    break;
                case COR_REGISTRY_ERROR:
                    strResult = "The msiexec command failed with the error (4109): Cannot read/write to registry";
                    break;
                case COR_CANNOT_LOAD_OLEACC:
                    strResult = "The msiexec command failed with the error (4110): Cannot load oleacc.dll";
                    break;
                case COR_CANNOT_GET_TEMP_DIR:
                    strResult = "The msiexec command failed with the error (4111): Cannot get Temp directory";
                    break;
                case COR_CARRIERNAME_TOOLONG:
                    strResult = "The msiexec command failed with the error (4112): In /p <Product>, more than 128 chars for <Product>";
                    break;
                case COR_OLD_FRAMEWORK_EXIST:
                    strResult = "The msiexec command failed with the error (4113): beta NDP components detected";
                    break;

                case COR_CANNOT_GET_SYSTEM_DIR:
                    strResult = "The msiexec command failed with the error (4114): Cannot get System directory";
                    break;                    
                case COR_EXIT_FAILURE:
                    strResult = "The msiexec command failed with the error (8191): Setup Failure - unknown reason";
                    break;

                // Codes without a case, such as 1804 or any negative value, end here. For example,
                // 1234 gives "...failed with the error (1234): Error message can be found...".
                default:
                    strResult = "The msiexec command failed with the error (" + retCode + "): Error message can be found under the Microsoft msdn website";
                    break;
            }

            return strResult;
        }

        /// <summary>
        /// Only ever sets flags to true and never clears them, so the caller must pass them in as
        /// false. 0 sets nothing, 3010 sets bRebootRequired, and 1602 sets bUserCanceled. Every
        /// other code, 1641 and 8192 included, sets bErrorOcurred.
        /// </summary>
        public void GetTerminationInfo(int exitCode, ref bool bRebootRequired, ref bool bErrorOcurred, ref bool bUserCanceled)
        {
            switch(exitCode)
            {
                case ERROR_SUCCESS:
                    break;
                
                case ERROR_SUCCESS_REBOOT_REQUIRED:
                    bRebootRequired = true;
                    break;


                case COR_USER_CANCELLED:
                    bUserCanceled = true;
                    break;
                
                // These two cases have no statements of their own and fall through to default, so
                // they are handled exactly like any unlisted code.
                case COR_INSUFFICIENT_PRIVILEGES:

                case COR_UNKNOWN_ERROR_DURING_INSTALLATION:

                default:
                    bErrorOcurred = true;
                    break;
            }            
        }
        
        /// <summary>
        /// Returns an empty list unless IsThinClient is set. For a thin client it checks the two
        /// install directories read from the registry and gathers the log files from both.
        /// </summary>
        public IEnumerable<string> CheckMergeConflicts()
        {
            List<string> conflictFollowUps = new List<string>();
            if (IsThinClient)
            {
                // A null default means a missing registry value produces null, and the private
                // overload then skips that directory.
                string tcDirPath = readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation\4.0" , "WebServerInstallPath", null);

                conflictFollowUps.AddRange( CheckMergeConflicts(tcDirPath) );

                string acDirPath = readRegistryKey("HKLM", @"SOFTWARE\Galtarix Image Products\Ascent Capture\3.0", "ExePath", null);
                conflictFollowUps.AddRange( CheckMergeConflicts(acDirPath) );
            }
            return conflictFollowUps;
        }

        /// <summary>
        /// Searches only the top level of dirPath for files ending in .merge.log and returns those
        /// whose text contains the conflict marker. A null path gives an empty list, but a path
        /// that does not exist makes Directory.GetFiles throw.
        /// </summary>
        private IEnumerable<string> CheckMergeConflicts( string dirPath )
        {
            List<string> conflictFollowUps = new List<string>();
            if( dirPath != null )
            {
                // The names GetFiles returns already begin with dirPath. For an absolute dirPath,
                // Path.Combine then gives the same path back, because its second argument is
                // rooted.
                string[] wmLogpaths = Directory.GetFiles(dirPath, "*.merge.log");
                foreach (string logPath in wmLogpaths)
                {
                    string fullPath = Path.Combine(dirPath, logPath);
                    string contents = System.IO.File.ReadAllText(fullPath);
                    // An ordinal, case-sensitive substring test on the whole file, so "conflict
                    // found" in lower case is not reported.
                    if( contents.Contains( "CONFLICT FOUND" ) )
                        conflictFollowUps.Add(fullPath);
                }
            }
            return conflictFollowUps;
        }

        /// <summary>
        /// Compares the requested package with what is installed and returns true only when it may
        /// go on. Checks run in order OEM, then ktversion, then the type-specific rule, and the
        /// first mismatch decides errorMessage. Int32.Parse throws on a non-numeric /patch or
        /// /servicepack, or on a non-numeric registry value.
        /// </summary>
        private Boolean checkPatchValidity(Dictionary<string, string> cmdlineArgs, Dictionary<string, string> registryArgs, ref String errorMessage)
        {
            Boolean isPatchValid = false;

            //compare the OEM 
            if (cmdlineArgs["OEM"] == registryArgs["OEM"])
            {
                //compare version of kt expected and installed
                String expectedVersion = cmdlineArgs["ktversion"];

                // An exact string comparison, so "5.0" and "5" differ. A missing registry value
                // reads as "0.0" and never matches a real version.
                if (expectedVersion == registryArgs["ktversion"])
                {
                    //compare SP and P
                    if (cmdlineArgs["upgradetype"] == "P") //we have a patch
                    {
                        // compare patch version
                        int diffPatch = Int32.Parse(cmdlineArgs["patch"]) - Int32.Parse(registryArgs["patch"]);
                        int diffSP = Int32.Parse(cmdlineArgs["servicepack"]) - Int32.Parse(registryArgs["servicepack"]);

                        // A fix pack must raise the patch number within the same service pack. For
                        // example, requested SP1 P3 against installed SP1 P2 gives diffPatch 1 and
                        // diffSP 0, which is accepted. Requested SP1 P3 against installed SP2 P0
                        // gives diffSP -1 and the PUpgradeNewerSp text.
                        if (diffPatch > 0 && diffSP == 0)
                        { 
                            errorMessage = String.Empty;
                            isPatchValid = true;
                        }
                        else
                        {
                            // The service pack difference is tested before the patch difference,
                            // so a service pack mismatch always wins the message. PUpgradeOlderSp
                            // only exists when /servicepack is not "0", and a positive diffSP
                            // needs a requested service pack above the installed one.
                            if (diffSP > 0)
                            {
                                errorMessage = TextVariables["PUpgradeOlderSp"];
                            }
                            else if (diffSP < 0)
                            {
                                errorMessage = TextVariables["PUpgradeNewerSp"];
                            }
                            else if (diffPatch == 0 && diffSP == 0)
                            {
                                errorMessage = TextVariables["PUpgradeSameP"];
                            }
                            else if (diffPatch < 0 && diffSP == 0)
                            {
                                errorMessage = TextVariables["PUpgradeOlderP"];
                            }
                        }
                            
                    }
                    else if (cmdlineArgs["upgradetype"] == "SP")
                    {
                        
                        // A service pack only needs a higher service pack number than the
                        // installed one. Both patch values are still parsed here, so a non-numeric
                        // one throws even though the result does not depend on it.
                        int patch = Int32.Parse(cmdlineArgs["patch"]);
                        int installedPatch = Int32.Parse(registryArgs["patch"]);
                        int diffSP = Int32.Parse(cmdlineArgs["servicepack"]) - Int32.Parse(registryArgs["servicepack"]);

                        // For example, requested SP2 over installed SP1 passes, and the installed
                        // fix pack makes no difference.
                        if (diffSP > 0)
                        {
                            errorMessage = String.Empty;
                            isPatchValid = true;
                        }
                        else if (diffSP == 0)
                        {
                            errorMessage = TextVariables["SpUpgradeSameSp"];
                        }
                        else if (diffSP < 0)
                        {
                            errorMessage = TextVariables["SpUpgradeOlderSp"];
                        }

                    }
                    else if (cmdlineArgs["upgradetype"] == "LP")
                    {
                        // A language pack is accepted only when its language is not yet recorded
                        // under the flavour's Languages key. The fix pack and service pack numbers
                        // on the command line are not looked at.
                        Boolean isCorrectLPinstalled = false;
                        // A language pack asks for the pre-patch by default. Only a QUANODOR install
                        // that already has a service pack or fix pack above 0 turns this off.
                        InstallprePatch = true;
                        if (IsQUANODOR)
                        {
                            // A language counts as installed when its value under Languages exists
                            // and is not "0". QUANODOR reads the 64-bit registry view and QUANODORAdmin
                            // reads the 32-bit view.
                            if (readRegistryKey("HKLM", @"SOFTWARE\\Galtarix\\SearchMatchingServer\\5.5\Languages\", cmdlineArgs["language"], "0", true) != "0")
                            {
                                isCorrectLPinstalled = true;
                            }

                            // A missing value reads as "0". A stored value that is not a number
                            // makes Int32.Parse throw.
                            int servicePackNr = Int32.Parse(readRegistryKey("HKLM", @"SOFTWARE\\Galtarix\\SearchMatchingServer\\5.5", "ServicePack", "0", true));
                            if (servicePackNr > 0)
                            {
                                InstallprePatch = false;
                            }
                            else
                            {
                                int patchNr = Int32.Parse(readRegistryKey("HKLM", @"SOFTWARE\\Galtarix\\SearchMatchingServer\\5.5", "Patch", "0", true));

                                if (patchNr > 0)
                                {
                                    InstallprePatch = false;
                                }
                            }
                        }
                        else if (IsQUANODORAdmin)
                        {
                            if (readRegistryKey("HKLM", @"SOFTWARE\\Galtarix\\SearchMatchingServer\\5.5\Languages\", cmdlineArgs["language"], "0", false) != "0")
                            {
                                isCorrectLPinstalled = true;
                            }
                        }
                        else
                        {
                            // The three-argument overload reads the 32-bit view, the same as the
                            // IsQUANODORAdmin branch.
                            if (readRegistryKey("HKLM", @"SOFTWARE\\Galtarix\\Transformation\\4.0\\Languages\\", cmdlineArgs["language"], "0") != "0")
                            {
                                isCorrectLPinstalled = true;
                            }
                        }

                        // An installed language rejects the pack with LPAlreadyInstalled. That
                        // text is only added to TextVariables for upgradetype LP, which is the
                        // only way to reach this point.
                        if (isCorrectLPinstalled)
                        {
                            errorMessage = TextVariables["LPAlreadyInstalled"];
                        }
                        else
                        {
                            errorMessage = String.Empty;
                            isPatchValid = true;
                        }
                    }

                    else
                    {
                        // Reached for any upgradetype other than P, SP or LP.
                        errorMessage = TextVariables["WrongUpgradeType"];
                    }
                                            
                }
                else
                {
                    // The OEM matched but the installed ktversion differs from /ktversion.
                    errorMessage = TextVariables["ProductVersionNotInstalled"];
                }
            }
            else
            {
                // The OEM built from the registry differs from /OEM. This includes the "None"
                // value returned when no known product name is found.
                errorMessage = TextVariables["ProductNotInstalled"];
            }
            return isPatchValid;
        }

        /// <summary>
        /// Always passes for a non-thin-client install. For a thin client it checks that the main
        /// product's installed service pack and fix pack reach /servicepack and /requiredktmpatch.
        /// On failure it writes a message naming the required product and returns false.
        /// </summary>
        private Boolean checkTCDependencies(Dictionary<string, string> cmdlineArgs, ref String errorMessage)
        {
            errorMessage = String.Empty;
            Boolean dependenciesOk = true;

            if (!IsThinClient)
            {
                return dependenciesOk;
            }

            IsThinClient = false;
            var installedKtmArgs = returnRegistryArgs();
            // A missing /servicepack (language packs) or /requiredktmpatch requires nothing.
            int requiredSP = Int32.Parse(getCmdLineArgs("servicepack") ?? "0");
            int requiredPatch = Int32.Parse(getCmdLineArgs("requiredktmpatch") ?? "0");
            // The installed number may be higher than the required one, and a higher installed
            // service pack passes whatever its fix pack. For example, required SP1 FP3 with
            // installed SP2 FP0 passes.
            int installedSP = Int32.Parse(installedKtmArgs["servicepack"]);
            Boolean dependenciesSPOk = requiredSP <= installedSP;
            Boolean dependenciesPatchOk = requiredSP < installedSP || requiredPatch <= Int32.Parse(installedKtmArgs["patch"]);

            if (!dependenciesSPOk || !dependenciesPatchOk )
            {
                // get variables for a compatible main product
                installedKtmArgs.Add("upgradetype", cmdlineArgs["upgradetype"]);
                // Null for any non-LP package. Dictionary accepts a null value, and
                // setTextVariables only reads language in the LP branch.
                installedKtmArgs.Add("language", getCmdLineArgs("language"));
                // With IsThinClient cleared this runs setTextVariables' final branch. There the
                // registry OEM must contain one of the two markers tested in that branch, or the
                // later ProductNameAbbr lookup throws. Only ProductName is used from the result.
                Dictionary<string, string> spArgs = setTextVariables( installedKtmArgs );

                StringBuilder sb = new StringBuilder( spArgs["ProductName"] );
                // A zero requirement is left out of the text. For example, required SP0 FP4 reads
                // "<name> Fix Pack 4".
                if (requiredSP != 0)
                    sb.AppendFormat( " Service Pack {0}", requiredSP );
                if (requiredPatch != 0)
                    sb.AppendFormat( " Fix Pack {0}", requiredPatch );

                // For example, required SP1 and fix pack 3 gives "The required product <name>
                // Service Pack 1 Fix Pack 3 is not installed."
                errorMessage = "The required product " + sb.ToString() + " is not installed.";
                dependenciesOk = false;
            }


            // Restores the flavour flag for later calls such as CheckMergeConflicts and
            // setTextVariables.
            IsThinClient = true;
            return dependenciesOk;
        }

        /// <summary>
        /// Joins all arguments with spaces, splits the result at each '/', and splits each piece at
        /// its first space into a name and a trimmed value. For example,
        /// ["/log","a.txt","/upgradetype","SP"] becomes "/log a.txt /upgradetype SP ", giving
        /// log=a.txt and upgradetype=SP. No arguments give an empty dictionary.
        /// </summary>
        private Dictionary<string, string> returnCommandLineArgs(string[] args)
        {
            Dictionary<string, string> commandLineArguments = new Dictionary<string, string>();

            char[] inputSplitter = new char[] { '/' };
            char[] argumentSplitter = new char[] { ' ' };
            string line = string.Empty;

            foreach ( String s in args )
            {
                line += s + " ";
            }

            // RemoveEmptyEntries drops the empty piece before the leading '/'. Any text before the
            // first '/' becomes an option name of its own.
            string[] argList = line.Split(inputSplitter, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in argList)
            {
                string[] elements = s.Split(argumentSplitter, 2);                
                // An option followed by nothing, such as "/prepatch /mspfile x", gets the value
                // "1", so it can act as a flag.
                if (elements[1].Trim() == string.Empty)
                {
                    // Dictionary.Add throws ArgumentException when the same option name appears
                    // twice, for example two /log options.
                    commandLineArguments.Add(elements[0].Trim(), "1");
                }
                else
                {
                    commandLineArguments.Add(elements[0].Trim(), elements[1].Trim());
                }
            }

            return commandLineArguments;
        }

        /// <summary>
        /// True when every option the later steps index into is present. LP needs language but not
        /// patch or servicepack, and every other type needs both numbers. An upgradetype outside P,
        /// SP and LP still passes here when patch and servicepack are given.
        /// </summary>
        private Boolean checkCommandLineArgs(Dictionary<string, string> cmdlineArgs)
        {
            Boolean everythingInitialized = false;

            if (cmdlineArgs.Keys.Contains("mspfile") && cmdlineArgs.Keys.Contains("productname") && cmdlineArgs.Keys.Contains("ktversion") && cmdlineArgs.Keys.Contains("OEM") && cmdlineArgs.Keys.Contains("upgradetype"))
            {
                if (cmdlineArgs["upgradetype"] == "LP")
                {
                    if (cmdlineArgs.Keys.Contains("language"))
                    {
                        everythingInitialized = true;
                    }
                }
                else
                {
                    if (cmdlineArgs.Keys.Contains("patch") && cmdlineArgs.Keys.Contains("servicepack"))
                    {
                        everythingInitialized = true;
                    }
                }
            }

            return everythingInitialized;
        }
        
        /// <summary>
        /// Reads the installed ktversion, patch and servicepack for the active flavour and derives
        /// an OEM string to compare with /OEM. The branch order is thin client, IsQUANODOR,
        /// IsQUANODORAdmin, then the main product. Missing values default to "0.0" or "0", so a
        /// product that is not installed yields numbers that parse and a version that does not
        /// match.
        /// </summary>
        private Dictionary<string, string> returnRegistryArgs()
        {
            Dictionary<string, string> registryArgs = new Dictionary<string, string>();
            
            if (IsThinClient)
            {
                // The thin client keeps its own version, patch and service pack values beside the
                // main product's values.
                registryArgs.Add("ktversion", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation", "WebServerVersion", "0.0"));
                registryArgs.Add("patch", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation\4.0", "WebServerPatch", "0"));
                registryArgs.Add("servicepack", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation\4.0", "WebServerServicePack", "0"));
            }
            else if (IsQUANODOR)
            {
                // QUANODOR values come from the 64-bit registry view, and QUANODORAdmin values from the
                // 32-bit view.
                registryArgs.Add("ktversion", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\SearchMatchingServer", "CurrentVersion", "0.0", true));
                registryArgs.Add("patch", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\SearchMatchingServer\5.5", "Patch", "0", true));
                registryArgs.Add("servicepack", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\SearchMatchingServer\5.5", "ServicePack", "0", true));
            }
            else if (IsQUANODORAdmin)
            {
                registryArgs.Add("ktversion", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\SearchMatchingServer", "CurrentVersion", "0.0", false));
                registryArgs.Add("patch", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\SearchMatchingServer\5.5", "Patch", "0", false));
                registryArgs.Add("servicepack", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\SearchMatchingServer\5.5", "ServicePack", "0", false));
            }
            else
            {
                registryArgs.Add("ktversion", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation", "CurrentVersion", "0.0"));
                registryArgs.Add("patch", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation\4.0", "Patch", "0"));
                registryArgs.Add("servicepack", readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation\4.0", "ServicePack", "0"));
            }

            // Read the same way for every flavour. "None" when missing, so none of the tests below
            // match.
            string tmpProductName = readRegistryKey("HKLM", @"SOFTWARE\Galtarix\Transformation", "ProductName", "None");
            // ProductName is read from the main product key even for QUANODOR, but only the thin
            // client and main product branches use it.
            if (IsThinClient)
            {
                // For a thin client the OEM is a fixed string with no version. /OEM must then
                // equal that whole string, not just end with the thin client marker.
                if (tmpProductName.Equals(DefaultTitle))
                {
                    registryArgs.Add("OEM", "KTM Thin Client Server");
                }
                else if (tmpProductName.Contains("BririRia"))
                {
                    registryArgs.Add("OEM", "BririRia4 Inbound Center Thin Client Server");
                }
                else
                {
                    registryArgs.Add("OEM", "None");
                }
            }
            else if (IsQUANODOR)
            {
                // For example, a CurrentVersion of 5.5 gives "QUANODOR 5.5", which must match /OEM
                // exactly.
                registryArgs.Add("OEM", "QUANODOR " + registryArgs["ktversion"]);
            }
            else if (IsQUANODORAdmin)
            {
                registryArgs.Add("OEM", "QUANODORAdmin " + registryArgs["ktversion"]);
            }
            else if (tmpProductName == DefaultTitle)
            {
                // For the main product the OEM is a prefix plus the installed version. For
                // example, ktversion "5.0" gives the prefix followed by " 5.0".
                registryArgs.Add("OEM", "KTM " + registryArgs["ktversion"]);
            }
            else if (tmpProductName.Contains("BririRia"))
            {
                registryArgs.Add("OEM", "SER BririRia4 Inbound Center SLX " + registryArgs["ktversion"]);
            }
            else
            {
                // "None" can only match an /OEM of exactly "None".
                registryArgs.Add("OEM", "None");
            }

            return registryArgs;
        }
    
        /// <summary>
        /// Reads through the 32-bit view by passing false, so every call without the flag behaves
        /// like the IsQUANODORAdmin reads.
        /// </summary>
        private string readRegistryKey(string hk_key, string hk_path, string hk_keyname, string hk_default)
        {
            return readRegistryKey(hk_key, hk_path, hk_keyname, hk_default, false);
        }
        /// <summary>
        /// Opens hk_path read-only under HKLM or HKCU in the chosen registry view and returns the
        /// value as a string. It returns hk_default when the key cannot be opened, when the value
        /// is missing, or when hk_key is neither "HKLM" nor "HKCU".
        /// </summary>
        private string readRegistryKey(string hk_key, string hk_path, string hk_keyname, string hk_default, Boolean sixtyFourBit)
        {
            string hk_value = string.Empty;

            RegistryKey rk = null;

            if (sixtyFourBit)
            {
                switch (hk_key)
                {
                    case "HKLM":
                        rk = registry._openSubKey(Registry.LocalMachine, hk_path, false, registry.RegWow64Options.KEY_WOW64_64KEY);
                        break;
                    case "HKCU":
                        rk = registry._openSubKey(Registry.CurrentUser, hk_path, false, registry.RegWow64Options.KEY_WOW64_64KEY);
                        break;
                }
            }
            else
            {
                switch (hk_key)
                {
                    case "HKLM":
                        rk = registry._openSubKey(Registry.LocalMachine, hk_path, false, registry.RegWow64Options.KEY_WOW64_32KEY);
                        break;
                    case "HKCU":
                        rk = registry._openSubKey(Registry.CurrentUser, hk_path, false, registry.RegWow64Options.KEY_WOW64_32KEY);
                        break;
                }
            }
            // rk stays null for an unknown hive name as well as for a missing key, and both fall
            // back to hk_default.
            if (rk == null)
            {
                hk_value = hk_default;
            }
            else
            {
                // RegistryKey.GetValue returns the given default when the value name does not
                // exist. The key is closed before the value is converted, and a DWORD comes back
                // as its decimal text through ToString.
                object value = rk.GetValue(hk_keyname, hk_default);
                rk.Close();
                hk_value = value == null ? hk_default : value.ToString();
            }
            return hk_value;
        }
        
        /// <summary>
        /// Builds every user-facing text for the given arguments: product names, the version suffix
        /// and the error messages. It is called with the command line from initPatchInstaller and
        /// with installed registry values from checkTCDependencies. The derived keys at the end
        /// need ProductNameAbbr, ProductName, ProductTarget and VersionAndComplement to exist, so
        /// an unmatched OEM or upgradetype throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> setTextVariables( Dictionary<string, string> cmdlineArgs)
        {
            Dictionary<string, string> textVariables = new Dictionary<string, string>();
            
            if (IsThinClient)
            {
                textVariables.Add("ProductNameAbbr", KTM_THIN_CLIENT_OEM);

                // A Contains check, so any OEM string that mentions BririRia gets the BririRia
                // name.
                if (cmdlineArgs["OEM"].Contains("BririRia"))
                {
                    textVariables.Add("ProductName", "BririRia4 Inbound Center - Thin Client Server");
                }
                else
                {
                    textVariables.Add("ProductName", "Galtarix Transformation Modules - Thin Client Server");
                }
                textVariables.Add("ProductTarget", textVariables["ProductName"] + " " + cmdlineArgs["ktversion"]);
                
            }
            else if (IsQUANODOR)
            {
                textVariables.Add("ProductNameAbbr", QUANODOR_OEM); 
                textVariables.Add("ProductName", "Galtarix Search and Matching Server");
                textVariables.Add("ProductTarget", textVariables["ProductName"] + " " + cmdlineArgs["ktversion"]);
            }
            else if (IsQUANODORAdmin)
            {
                textVariables.Add("ProductNameAbbr", QUANODORAdmin_OEM); 
                textVariables.Add("ProductName", "Galtarix Search and Matching Server Administration");
                textVariables.Add("ProductTarget", textVariables["ProductName"] + " " + cmdlineArgs["ktversion"]);
            }
            else
            {
                // Outside the three special flavours, the OEM must contain "KTM" or "BririRia".
                // Otherwise ProductNameAbbr is never added and the lookup further down throws.
                if (cmdlineArgs["OEM"].Contains("KTM"))
                {
                    textVariables.Add("ProductNameAbbr", "KTM");
                    textVariables.Add("ProductName", DefaultTitle);
                    textVariables.Add("ProductTarget", textVariables["ProductName"] + " " + cmdlineArgs["ktversion"]);
                }
                else if (cmdlineArgs["OEM"].Contains("BririRia"))
                {
                    textVariables.Add("ProductNameAbbr", "BririRia");
                    textVariables.Add("ProductName", "BririRia");
                    textVariables.Add("ProductTarget", textVariables["ProductName"] + " " + cmdlineArgs["ktversion"]);
                }
            }

            // servicepack is compared as text, so "00" is not "0" and takes the next branch.
            if (cmdlineArgs["upgradetype"] == "P" && cmdlineArgs["servicepack"] == "0")
            {
                textVariables.Add("UpgradeTypeAbbr", "P" + cmdlineArgs["patch"]);
                textVariables.Add("VersionAndComplement", cmdlineArgs["ktversion"] + "." + cmdlineArgs["servicepack"] + "." + cmdlineArgs["patch"]);
            }
            else if (cmdlineArgs["upgradetype"] == "P" && cmdlineArgs["servicepack"] != "0")
            {
                textVariables.Add("UpgradeTypeAbbr", "SP" + cmdlineArgs["servicepack"] + " " + "P" + cmdlineArgs["patch"]);
                // Read by checkPatchValidity when the fix pack needs a higher service pack.
                textVariables.Add("PUpgradeOlderSp", "The fix pack can only be installed on top of Service Pack " + cmdlineArgs["servicepack"] + ".");
                textVariables.Add("VersionAndComplement", cmdlineArgs["ktversion"] + "." + cmdlineArgs["servicepack"] + "." + cmdlineArgs["patch"]);
            }
            else if (cmdlineArgs["upgradetype"] == "SP")
            {
                textVariables.Add("UpgradeTypeAbbr", "SP" + cmdlineArgs["servicepack"]);
                textVariables.Add("VersionAndComplement", cmdlineArgs["ktversion"] + "." + cmdlineArgs["servicepack"]);
            }
            
            else if (cmdlineArgs["upgradetype"] == "LP")
            {
                textVariables.Add("UpgradeTypeAbbr", "LP");
                textVariables.Add("LPAlreadyInstalled", "The language pack is already installed");
                // The language must be a key of dictLanguages, or this lookup throws. For example,
                // "fr" with ktversion "5.0" gives "5.0 French Language Pack".
                textVariables.Add("VersionAndComplement", cmdlineArgs["ktversion"] + " " + dictLanguages[cmdlineArgs["language"]] +" Language Pack");
            }
            textVariables.Add("ProductNameAbbrV", textVariables["ProductNameAbbr"] + " " + textVariables["VersionAndComplement"]);
            textVariables.Add("ProductNameV", textVariables["ProductName"] + " " + textVariables["VersionAndComplement"]);
            textVariables.Add("MessageBoxCaption", textVariables["ProductNameV"]);
            textVariables.Add("ProductNotInstalled", "The target product " + textVariables["ProductTarget"] + " is not installed.");
            textVariables.Add("ProductVersionNotInstalled", "The target product version " + textVariables["ProductTarget"] + " is not installed.");
            textVariables.Add("WrongUpgradeType", "Incorrect upgrade type.");
            textVariables.Add("SpUpgradeOlderSp", "A newer version of the service pack is already installed.");
            textVariables.Add("SpUpgradeSameSp", "This service pack is already installed.");
            textVariables.Add("PUpgradeOlderP", "A newer version of the fix pack is already installed.");
            textVariables.Add("PUpgradeSameP", "This fix pack is already installed.");
            textVariables.Add("PUpgradeNewerSp", "Fix pack cannot be installed on top of a newer Service Pack version.");
            // The four setup texts below are only stored here. Other classes read them through
            // getTextVariable.
            textVariables.Add("ReallyInstall", "Do you really want to install \n" + textVariables["ProductNameV"] + "?");
            textVariables.Add("SetupStarted", "The " + textVariables["ProductNameV"] + " has started.");
            textVariables.Add("SetupCanceled", "The " + textVariables["ProductNameV"] + " has been canceled.");
            textVariables.Add("SetupFinished", "The " + textVariables["ProductNameV"] + " has been successfully installed.");
            
            return textVariables;
        }
    
        /// <summary>
        /// Returned by initPatchInstaller as the failure message whenever checkCommandLineArgs
        /// rejects the options, whichever one was missing.
        /// </summary>
        private string returnHelpMessage()
        {
            string helpMessage;
            helpMessage = "The name of the Windows Patch file (.msp) is not initialized." + "\n" + "\n" + "Syntax:" + "\n" +
                          " PatchIntaller.exe [/log <filename>] /mspfile <filename> /productname <name-not used currently> /patch <version> /servicepack <version> /ktversion <version> /OEM <name> /upgradetype <type> /language <lang> " + "\n" +
                          "  - /log <filename>: log file. (optional)" +
                          "  - /mspfile <filename>: File name of the applied upgrade." + "\n" +
                          "  - /productname <name>: Name of the product as it will be used in the title of message boxes. (not used currently)" + "\n" +
                          "  - /patch <version>: Version number of the fix pack: (Ex: 5)" + "\n" +
                          "  - /servicepack <version>: Version number of the service pack: (Ex: 2)" + "\n" +
                          "  - /ktversion <version>: Required target version of the product. (Ex: 5.0)" + "\n" +
                          "  - /OEM <name>: Indicates for which OEM version the upgrade is configured. String must start with these possible values: \"Thin Client Server\", \"QUANODOR\", \"QUANODORAdmin\", \"SER BririRia\", \"KTM\", \"KTT\" (value must be the same as in .sed file) " + "\n" +
                          "  - /upgradetype <type>: Indicates the upgrade type. \"P\" is for a fix pack ,\"SP\" for a service pack and \"LP\" for a language pack." + "\n" +
                          "  - /language <lang>: Language required when installing a language pack. Possibilities: cs,es,fr,it,ja,pl,pt-BR,ru,sv-SE,zh-CN";
            return helpMessage;
        }
    
        /// <summary>
        /// Returns null for an unknown name, because TryGetValue sets the out value to default. It
        /// throws NullReferenceException if initPatchInstaller has not yet built TextVariables.
        /// </summary>
        public string getTextVariable(string variablename)
        {
            string returnString = string.Empty;
            TextVariables.TryGetValue(variablename, out returnString);
            return returnString;
        }
        
        /// <summary>
        /// Returns null when the option was not given, because TryGetValue resets the out value.
        /// The constructor and checkTCDependencies rely on that null with ?? to apply their
        /// defaults.
        /// </summary>
        public string getCmdLineArgs(string argsname)
        {
            string returnString = string.Empty;
            CmdLnArgs.TryGetValue(argsname, out returnString);
            return returnString;
        }
    }
}
