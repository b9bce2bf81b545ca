/*
 * Code-behind for the installer window. The constructor reads the command-line switches, picks
 * file or console output, and exits early when help is requested. A process without administrative
 * rights relaunches itself elevated and then ends. Otherwise it migrates and loads stored settings
 * from the registry before building the window. Window_loaded then shrinks the window, narrows
 * Windows Update active hours around the current hour and starts the validation thread. When
 * switches were given, it begins an automatic or console-driven install. Four parallel lists
 * describe the offered packages by index, with index 0 as a placeholder. Stored text is protected
 * with AES under a key derived through PBKDF2.
 */
using System;
using System.IO;
using System.IO.Compression;

using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;

using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32;
using System.Threading;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Collections.Generic;

using System.Runtime.CompilerServices;
using System.Text;
using System.Linq;
using System.ComponentModel.Design;
using DownloadExchange;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private bool m_isLaunchNavigateProOnCompleteInstallation = true;
        /// <summary>
        /// Filled by GetCommandLineArguments with switch names as keys, such as "-auto", "-output",
        /// "-SecondInstance" and "-parentProcessId". Its Count is compared with the number of
        /// switches the elevated relaunch adds, to tell whether the user supplied switches of their
        /// own.
        /// </summary>
        private Dictionary<string, string> m_dictionaryCommandLineArgument = new Dictionary<string, string>();
        private bool m_isInstallationCompleted = true;
        private string m_cmdProcessString = "";

        /// <summary>
        /// This list and the three after it are parallel: one index selects the archive name,
        /// extracted folder, version label and internal detail of one release. Index 0 holds
        /// "Invalid", so the newest release sits at index 1. This list is also the combo box's item
        /// source, so the placeholder is its first entry.
        /// </summary>
        readonly List<string> m_listDownloadFileName = new List<string>() {
            "Invalid",
            "SelectVoiceDesktop-2.2.0.22.zip",
            "SelectVoiceDesktop-2.2.0.21.zip",
            "SelectVoiceDesktop-2.2.0.20.zip",
            "SelectVoiceDesktop-2.2.0.19.zip",
            "SelectVoiceDesktop-2.2.0.18.zip",
            "SelectVoiceDesktop-2.2.0.17.zip",
            "SelectVoiceDesktop-2.2.0.16.zip",
            "SelectVoiceDesktop-2.2.0.15.zip",
            "SelectVoiceDesktop-2.2.0.14.zip",
            "SelectVoiceDesktop-2.2.0.13.zip",
            "SelectVoiceDesktop-2.2.0.12.zip",
            "SelectVoiceDesktop-2.2.0.11.zip",
            "SelectVoiceDesktop-2.2.0.10.zip",
            "SelectVoiceDesktop-2.2.0.9.zip",
            "SelectVoiceDesktop-2.2.0.8.zip",
            "SelectVoiceDesktop-2.2.0.7.zip",
        };

        /// <summary>
        /// Each entry is the archive name at the same index without ".zip". A new release must be
        /// inserted at the same position in all four lists so the indices stay aligned; each list
        /// has 17 entries.
        /// </summary>
        readonly List<string> m_listDownloadedInstallationSubDirectory = new List<string>() {
            "Invalid",
            "SelectVoiceDesktop-2.2.0.22",
            "SelectVoiceDesktop-2.2.0.21",
            "SelectVoiceDesktop-2.2.0.20",
            "SelectVoiceDesktop-2.2.0.19",
            "SelectVoiceDesktop-2.2.0.18",
            "SelectVoiceDesktop-2.2.0.17",
            "SelectVoiceDesktop-2.2.0.16",
            "SelectVoiceDesktop-2.2.0.15",
            "SelectVoiceDesktop-2.2.0.14",
            "SelectVoiceDesktop-2.2.0.13",
            "SelectVoiceDesktop-2.2.0.12",
            "SelectVoiceDesktop-2.2.0.11",
            "SelectVoiceDesktop-2.2.0.10",
            "SelectVoiceDesktop-2.2.0.9",
            "SelectVoiceDesktop-2.2.0.8",
            "SelectVoiceDesktop-2.2.0.7",
        };

        /// <summary>
        /// Version labels by the same index; entry 1 supplies the text of the install-latest label
        /// and both of its tooltips in Window_loaded.
        /// </summary>
        readonly List<string> m_versionToBeInstalled = new List<string>() {
            "Invalid",
            "2.2.0.22",
            "2.2.0.21",
            "2.2.0.20",
            "2.2.0.19",
            "2.2.0.18",
            "2.2.0.17",
            "2.2.0.16",
            "2.2.0.15",
            "2.2.0.14",
            "2.2.0.13",
            "2.2.0.12",
            "2.2.0.11",
            "2.2.0.10",
            "2.2.0.9",
            "2.2.0.8",
            "2.2.0.7",
        };

        readonly List<string> m_versionInternalVersionDetail = new List<string>() {
            "Invalid",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",
            "Internal v47",

        };

        /// <summary>
        /// After construction this holds the decrypted registry value UpdateAutoCheckPwd. It is
        /// empty when the value is empty, cannot be read or fails to decrypt.
        /// </summary>
        public string m_updatesAutoCheckPwd = "";

        /// <summary>
        /// An instance field initializer can only refer to static or constant members, so these
        /// three are built from m_webSiteAddress, m_downloadFolder and m_downloadFileName as they
        /// stand before the constructor body runs. The constructor later reassigns m_extractWhereTo
        /// from BaseDirectory but leaves m_downloadAddress and m_downloadedLocation as built here.
        /// </summary>
        string m_downloadAddress = m_webSiteAddress + m_downloadFileName;
        string m_downloadedLocation = (m_downloadFolder + m_downloadFileName);
        string m_extractWhereTo = m_downloadFolder;

        /// <summary>
        /// The constructor appends this folder name to the extract location to derive the
        /// installation, working, prerequisite, headset and registry-backup paths. SetupFilePath
        /// rebuilds the full path from a different folder name.
        /// </summary>
        string m_installationSubDirectory = "SelectVoiceDesktop-3.0.0.3";

        /// <summary>
        /// Overwritten in the constructor with m_extractWhereTo + m_installationSubDirectory, and
        /// again by SetupFilePath.
        /// </summary>
        public string m_installationFullPathSubDirectory = "D:\\download_test\\SelectVoiceDesktop-3.0.0.3";
        /// <summary>
        /// Fixed install locations under Program Files (x86). The install path is also where
        /// ValidateGuidSerialXml saves the serial file.
        /// </summary>
        public string m_navigateProInstallPath = @"C:\Program Files (x86)\SpliceCom\Navigate Pro";
        string m_navigateProExe = @"C:\Program Files (x86)\SpliceCom\Navigate Pro\NavigatePro.exe";
        string m_navigatePro2Exe = @"C:\Program Files (x86)\SpliceCom\Navigate Pro II\NavigatePro.exe";
        string m_navigateProSfb_GuiExe = @"C:\Program Files (x86)\SpliceCom\Navigate Pro\NavigateSFB_GUI.exe";
        string m_selectVoiceDesktopExe = @"C:\Program Files (x86)\Telappliant\SelectVoice Desktop\SelectVoiceDesktop.exe";
        /// <summary>
        /// Empty until the constructor derives them from m_installationFullPathSubDirectory.
        /// SetupFilePath refreshes only m_workingdirectory, so the prerequisite, headset and backup
        /// paths keep pointing into the folder chosen at construction.
        /// </summary>
        string m_workingdirectory = "";
        string m_vs2015SupportDirectory = "";
        string m_plantronicsDirectory = "";
        string m_userPreferenceFile = "";

        private bool m_keepCurrentInstalled = true;
        /// <summary>
        /// Windows Update active hours saved by DisallowWindowsRestart before it overwrites them,
        /// and written back by AllowWindowsRestart. They stay -1 if the registry read throws first.
        /// A value that fails to parse leaves 0, because int.TryParse always assigns its out
        /// argument.
        /// </summary>
        private int m_activeHoursStart = -1;
        private int m_activeHoursEnd = -1;
        private string m_filenameOpen = "";
        private string m_userInfoFilename = "";
        public string m_guidSerial = "";
        private bool m_isKeepDownloadedInstallationFile = true;
        private string m_prevOffcialReleaseVersion = "Unknown";
        private string m_prevInternalReleaseVersion = "Unknown";
        private string m_newInstallationVersion = "Unknowm";
        private string m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledVersion = "";
        private string m_plantronics_HUB_SDK_Startup_CurrentInstalledVersion = "";
        private string m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledVersion = "";
        private string m_plantronics_HUB_SOFTWARE_CurrentInstalledVersion = "";
        private string m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCode = "";
        private string m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCode = "";
        private string m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCode = "";
        private string m_plantronics_HUB_SOFTWARE_CurrentInstalledProductCode = "";

        private string m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCodeSearchStr = "/X";
        private string m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCodeSearchStr = "/X";
        private string m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCodeSearchStr = "/X";
        private string m_plantronics_HUB_SOFTWARE_CurrentInstalledProductCodeSearchStr = "\\Package Cache\\";
        private string m_vs2015PrerequisitCurrentInstalledVersion = "";
        private string m_vs2015PrerequisitCurrentInstalledProductCode = "";
        private string m_vs2015PrerequisitCurrentInstalledProductCodeSearchStr = "\\Package Cache\\";
        private string m_svdVersion = "2.2.0.22";
        private string m_svdCurrentInstalledVersion = "";
        private string m_svdCurrentInstalledProductCode = "";
        private string m_svdCurrentInstalledProductCodeSearchStr = "/I";
        private string m_installingstatus = "";
        private string m_errMessageInstallation = "";
        /// <summary>
        /// Starts true and is set by HasUxSettingsDeferRestartRegisteryAttributes in the
        /// constructor. Once it is false, both DisallowWindowsRestart and AllowWindowsRestart
        /// return without touching active hours.
        /// </summary>
        private bool m_hasUxSettingForDeferRestart = true;
        /// <summary>
        /// The per-user local application data folder, resolved once when the window object is
        /// created.
        /// </summary>
        private string m_userLocalDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private string m_svVersion = "";
        private string m_visionVersion = "";

        /// <summary>
        /// The order of steps matters. Server detection and running-application handling come
        /// first, then switch parsing, output choice and early exits for help. The registry manager
        /// and events are created next, and elevation happens before the per-user registry reads. A
        /// first instance without admin rights never reaches InitializeComponent, because it exits
        /// after starting the elevated copy.
        /// </summary>
        public MainWindow()
        {
            // The server check decides later whether the machine-wide MultipleInstances value is
            // forced to 1 or to 0.
            m_isServerPlatform = IsOS(OS_ANYSERVER);
            HandleNavigateProRunning();

            bool bHasCommandLine = GetCommandLineArguments(ref m_dictionaryCommandLineArgument);

            m_isAutoInstall = false;
            string strAuto = "";
            // Only the presence of "-auto" matters; its value is ignored.
            if (m_dictionaryCommandLineArgument.TryGetValue("-auto", out strAuto))
            {
                m_isAutoInstall = true;
            }

            m_isOutputToLogFile = false;
            m_isOutputToConsole = false;
            string strOutput = "";
            // "-output file" deletes the old logs and then redirects Console output and errors
            // into the two log files. "-output console" attaches to the parent console. Any other
            // value leaves both flags false, so output goes nowhere visible.
            if (m_dictionaryCommandLineArgument.TryGetValue("-output", out strOutput))
            {
                if (strOutput == "file")
                {
                    m_isOutputToLogFile = true;
                    CleanupLogAndErrorFiles();

                    SetupConsoleOutputAndErrorFileLog();
                }
                else if (strOutput == "console")
                {
                    m_isOutputToConsole = true;
                    AttachToParentConsole(m_parentProcessHandle);
                }
            }

            // Help and error-code requests print their text and end the process with exit code 0.
            // This happens before any registry or window work. A simulated Enter key press is sent
            // through keybd_event just before exiting.
            if (m_isHelpEnteredCommandLineArg)
            {
                ShowHelpInConsole(false);
                ConsoleWriteOutput("Help shown success");
                keybd_event(VK_RETURN, KEYBOARD_HW_SCAN_CODE, KEYEVENTF_EXTENDEDKEY, 0);
                Environment.Exit(0);
                return;
            }
            if (m_isErrorHelpEnteredCommandLineArg)
            {
                ShowErrorCodesToConsole(false);
                ConsoleWriteOutput("Error Codes shown success");
                keybd_event(VK_RETURN, KEYBOARD_HW_SCAN_CODE, KEYEVENTF_EXTENDEDKEY, 0);
                Environment.Exit(0);
                return;
            }

            // Created early because the UX-settings probe and the elevation branch need registry
            // access. It is created again further down.
            m_registryManager = new RegistryManager(this);
            m_hasUxSettingForDeferRestart = HasUxSettingsDeferRestartRegisteryAttributes();

            // Manual-reset events start unsignalled and stay signalled after Set until they are
            // Reset.
            m_installationCompletedSignalEvent = new ManualResetEvent(false);
            m_downloadCompletedSignalEvent = new ManualResetEvent(false);
            m_waitForValidateInstalledApplicationEvent = new ManualResetEvent(false);

            string strFirstInstance = "";
            // A missing "-SecondInstance" marks the copy the user started. The elevated relaunch
            // passes "-SecondInstance 1" and, when switches were given, "-parentProcessId <pid>"
            // so the elevated copy can attach to the caller's console. A non-numeric pid makes
            // int.Parse throw.
            if (!m_dictionaryCommandLineArgument.TryGetValue("-SecondInstance", out strFirstInstance))
            {
                m_isFirstInstance = true;
            }
            else
            {
                m_isFirstInstance = false;
                string strParentProcessId = "";
                if (m_dictionaryCommandLineArgument.TryGetValue("-parentProcessId", out strParentProcessId))
                {
                    m_parentProcessHandle = int.Parse(strParentProcessId);
                }
            }

            // In the elevated copy one entry is always "-SecondInstance", so Count must exceed 1.
            // For example, a copy started with "-SecondInstance 1 -parentProcessId 4200" has Count
            // 2 and counts as having switches, while one started with "-SecondInstance 1" alone
            // has Count 1.
            int nParameterInScript = m_isFirstInstance ? 0 : 1;
            if (m_dictionaryCommandLineArgument.Count > nParameterInScript)
            {
                // Switches without "-auto" mean a console-driven install. This flag also hides the
                // Cancel/Next panel and skips creating the keys monitor.
                if (!m_isAutoInstall)
                {
                    m_installFromCommandline = true;
                }

                AttachToParentConsole(m_parentProcessHandle);
            }

            if (m_isFirstInstance)
            {
                bool bRunAsAdminSucceeded = false;
                // Without administrative rights, this process hands off to an elevated copy and
                // then ends. It exits with the no-privilege error code if the relaunch fails.
                if (!HasAdministrativeRight())
                {
                    string strOption = "-SecondInstance 1 ";
                    if (bHasCommandLine)
                    {
                        string strProcessPidToBePassed = "";
                        Process parentProcess = GetParentProcess();
                        if (parentProcess != null)
                        {
                            strProcessPidToBePassed = "-parentProcessId " + parentProcess.Id.ToString();
                        }

                        strOption += strProcessPidToBePassed;
                        bRunAsAdminSucceeded = ForceRunAsAdministrator(strOption);
                    }
                    else
                    {
                        bRunAsAdminSucceeded = ForceRunAsAdministrator(strOption);
                    }

                    if (!bRunAsAdminSucceeded)
                    {
                        ConsoleWriteError(ErrorCode.NO_ADMIN_PRIVILEGE_TO_MAKE_CHANGE + " - Not allowed to make changes");
                        Environment.Exit((int)ErrorCode.NO_ADMIN_PRIVILEGE_TO_MAKE_CHANGE);
                        return;
                    }
                    else
                    {
                        if (m_isFirstInstance)
                        {
                            // Any stored value other than "0" counts as enabled. Servers get the
                            // value forced to 1 and other systems to 0, and the write happens only
                            // when the stored state differs.
                            string strMultipleInstance = m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("MultipleInstances", 0, false);
                            bool bIsMultipleInstanceEnable = (strMultipleInstance == "0") ? false : true;

                            if (m_isServerPlatform)
                            {
                                if (!bIsMultipleInstanceEnable)
                                {
                                    m_registryManager.WriteRegistryToLocalMachineSetting("MultipleInstances", 1);
                                }
                            }
                            else
                            {
                                if (bIsMultipleInstanceEnable)
                                {
                                    m_registryManager.WriteRegistryToLocalMachineSetting("MultipleInstances", 0);
                                }
                            }
                        }

                        // The non-elevated process shuts down here with code 0; the elevated copy
                        // carries on.
                        Application.Current.Shutdown();
                        this.Close();
                        Environment.Exit(0);
                        return;
                    }
                }
            }


            // Only a process that already has administrative rights, or the relaunched copy, gets
            // here. Preferences are migrated before the settings below are read, so those reads
            // see the migrated values.
            MigrateUserPrefToSelectVoiceDesktop();
            string strDebugEnable = m_registryManager.ReadAndCreateRegistryMemberIntType("InstallerDebug", 0);
            m_isDebugEnable = (strDebugEnable == "1") ? true : false;

            string strPrevNPInstalling = m_registryManager.ReadAndCreateRegistryMemberIntType("NavigateProInstalling", 0);
            // A stored "1" means an earlier installation was started and not finished, so
            // m_wasPrevInstalledCompleted becomes false. Any other value counts as completed.
            m_wasPrevInstalledCompleted = (strPrevNPInstalling == "1") ? false : true;

            string strHeadsetEnabled = m_registryManager.ReadAndCreateRegistryMemberIntType("PlantronicsHeadsetSupportEnable", 0);
            // Headset support counts as enabled for any value other than "0", and the installed
            // flag starts from the same value.
            m_isPlantronicesHeadSupport = (strHeadsetEnabled == "0") ? false : true;
            m_isPlantronicsInstalled = m_isPlantronicesHeadSupport;

            string strPrevOfficialRelease = m_registryManager.ReadAndCreateRegistryMemberStrType("NavigateProPreviousInstalledOfficialVersion", "Unknown");
            string strPrevInternalRelease = m_registryManager.ReadAndCreateRegistryMemberStrType("NavigateProPreviousInstalledInternalVersion", "Unknown");

            string strShowUninstalled = m_registryManager.ReadAndCreateRegistryMemberIntType("UninstalledComponentShow", 0);
            m_isShowUninstalledComp = (strShowUninstalled == "0") ? false : true;

            string strKeepNP1Installed = m_registryManager.ReadAndCreateRegistryMemberIntType("KeepNP1Installed", 0);
            // Any value other than "0" asks to keep the current installation;
            // m_keepCurrentInstalled copies that choice.
            m_isKeepNP1Installed = (strKeepNP1Installed == "0") ? false : true;
            m_keepCurrentInstalled = m_isKeepNP1Installed;

            try
            {
                // An empty stored value is left empty. A read or decryption exception also gives
                // an empty password.
                m_updatesAutoCheckPwd = m_registryManager.ReadRegistry("UpdateAutoCheckPwd", true);
                if (m_updatesAutoCheckPwd.Length > 0)
                {
                    m_updatesAutoCheckPwd = DecryptString(m_updatesAutoCheckPwd);
                }
            }
            catch (Exception)
            {
                m_updatesAutoCheckPwd = "";
            }

            try
            {
                // An empty or unreadable serial is replaced by a new GUID in local-machine
                // settings. The new value is not copied into m_guidSerial here.
                string strGuidSerial = m_registryManager.ReadRegistry("GuidSerialNumber", true);
                if (strGuidSerial.Length == 0)
                {
                    string strGuid = Guid.NewGuid().ToString();
                    m_registryManager.WriteRegistryToLocalMachineSetting("GuidSerialNumber", strGuid);
                }
            }
            catch (Exception)
            {
                string strGuid = Guid.NewGuid().ToString();
                m_registryManager.WriteRegistryToLocalMachineSetting("GuidSerialNumber", strGuid);
            }

            m_registryManager.WriteRegistryToLocalMachineSetting("Installer", "EXE");

            m_mainWindow = this;
            m_waitForNavigateProToQuitEvent = new ManualResetEvent(false);

            // BaseDirectory normally ends with a path separator, which is why the folder name is
            // appended without one. For example, a base of "C:\Setup\" gives a working directory
            // of "C:\Setup\<folder>\Installation".
            m_exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            m_downloadFolder = AppDomain.CurrentDomain.BaseDirectory;
            m_extractWhereTo = m_downloadFolder;

            m_installationFullPathSubDirectory = m_extractWhereTo + m_installationSubDirectory;
            m_workingdirectory = m_installationFullPathSubDirectory + "\\Installation";
            m_vs2015SupportDirectory = m_workingdirectory + "\\VS2015Prerequesites";
            m_plantronicsDirectory = m_workingdirectory + "\\Plantronics";
            m_userPreferenceFile = m_workingdirectory + "\\Registry_Backup.reg";

            // The managers receive this window so they can call back into it.
            m_registryManager = new RegistryManager(this);
            m_downloadManager = new DownloadManager(this);
            m_zipManager = new ZipManager(this);

            // The keyboard monitor is created only for interactive runs, not for command-line
            // installs.
            if (!m_installFromCommandline)
            {
                m_keysMonitor = new KeysMonitor(this);
            }

            InitializeComponent();
            // Binding happens after InitializeComponent, which creates the combo box.
            DownloadListInstallationFileCombobox.ItemsSource = m_listDownloadFileName;
        }

        /// <summary>
        /// Reverses EncryptString. Spaces are turned back into '+' so Base64 text whose plus signs
        /// became spaces still decodes. Any exception, including bad Base64, returns an empty
        /// string.
        /// </summary>
        public string DecryptString(string encriptedStr)
        {
            string strOut = "";
            try
            {
                encriptedStr = encriptedStr.Replace(" ", "+");
                byte[] done = Convert.FromBase64String(encriptedStr);
                using (var aes = Aes.Create())
                {
                    // Key and IV come from one PBKDF2 byte stream in order. The default AES key is
                    // 256 bits, giving 32 key bytes, and the next 16 bytes form the IV. Because
                    // EncryptString derives them identically, the two methods round-trip.
                    var key = new Rfc2898DeriveBytes(password: "<encryption-password-placeholder>",
                        salt: new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
                        iterations: 1000);

                    aes.Key = key.GetBytes(aes.KeySize / 8);
                    aes.IV = key.GetBytes(aes.BlockSize / 8);
                    using (var memory = new MemoryStream())
                    {
                        using (var cc = new CryptoStream(memory, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cc.Write(done, 0, done.Length);
                            try
                            {
                                // Errors from finishing the final block are swallowed here.
                                // Whatever the outer handler catches still turns into an empty
                                // result.
                                cc.FlushFinalBlock();
                                cc.Close();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // The plaintext is decoded as UTF-16, matching the encoding used by
                        // EncryptString.
                        strOut = Encoding.Unicode.GetString(memory.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                strOut = "";
            }
            return strOut;
        }

        /// <summary>
        /// Encodes the text as UTF-16, encrypts it with AES and returns Base64. Exceptions are not
        /// caught here.
        /// </summary>
        public string EncryptString(string strEncript)
        {
            string strOut = "";
            using (var aes = Aes.Create())
            {
                var key = new Rfc2898DeriveBytes(password: "<encryption-password-placeholder>",
                    salt: new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
                    iterations: 1000);

                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = key.GetBytes(aes.BlockSize / 8);
                using (var memory = new MemoryStream())
                {
                    using (var cc = new CryptoStream(memory, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var val = Encoding.Unicode.GetBytes(strEncript);
                        cc.Write(val, 0, val.Length);
                        // Closing the stream writes the final padded block before the buffer is
                        // read. For example, "abc" is 6 bytes, pads to one 16-byte block and
                        // yields 24 Base64 characters.
                        cc.Close();
                    }
                    strOut = Convert.ToBase64String(memory.ToArray());
                }
            }
            return strOut;
        }

        /// <summary>
        /// Reads the serial into guid. Only when the read throws does it generate the hyphenated
        /// byte form and store it. An empty value that reads without error is returned as it is.
        /// Returns true on both paths.
        /// </summary>
        private bool ValidateGuidSerial(ref string guid)
        {
            try
            {
                guid = m_registryManager.ReadRegistry("GuidSerialNumber", true);
            }
            catch (Exception)
            {
                GenerateGuidStr(ref guid, true);
                m_registryManager.WriteRegistryToLocalMachineSetting("GuidSerialNumber", guid);
            }
            return true;
        }

        /// <summary>
        /// Fetches the serial from the XML store. If that throws, it creates a standard GUID string
        /// when guid is still empty and saves it to the XML file under the install path. Returns
        /// true on both paths.
        /// </summary>
        private bool ValidateGuidSerialXml(ref string guid)
        {
            try
            {
                m_registryManager.FetchGuidSerialFromXmlFile("GuidSerialNumber", ref guid);
            }
            catch (Exception)
            {
                if (guid.Length == 0)
                {
                    GenerateGuidStr(ref guid, false);
                }
                m_registryManager.SaveGuidSerialToXmlFile(guid, m_navigateProInstallPath);
            }

            return true;
        }

        /// <summary>
        /// The byte form prints each of the 16 bytes as two upper-case hex digits. The loop writes
        /// bytes 0 to 14, each followed by a hyphen, and byte 15 is appended without one, giving 47
        /// characters. ToByteArray stores the first three GUID groups little-endian, so this
        /// differs from the ToString order.
        /// </summary>
        private void GenerateGuidStr(ref string strGuid, bool inByteStr)
        {
            Guid guid = System.Guid.NewGuid();
            if (inByteStr)
            {
                byte[] tempBytes = guid.ToByteArray();
                int size = tempBytes.Length;
                StringBuilder st = new StringBuilder(100);
                for (int i = 0; i < size - 1; i++)
                {
                    byte oneByte = tempBytes[i];
                    st.Append(String.Format("{0:X2}-", oneByte));
                }
                st.Append(String.Format("{0:X2}", tempBytes[15]));
                strGuid = st.ToString();
            }
            else
            {
                // The standard 36-character hyphenated form.
                strGuid = guid.ToString();
            }
        }

        /// <summary>
        /// "/StartMinimized" anywhere in the arguments starts the new window minimized.
        /// </summary>
        void App_Startup(object sender, StartupEventArgs e)
        {
            bool startMinimized = false;
            for (int i = 0; i != e.Args.Length; ++i)
            {
                if (e.Args[i] == "/StartMinimized")
                {
                    startMinimized = true;
                }
            }
            MainWindow wnd = new MainWindow();
            if (startMinimized)
            {
                wnd.WindowState = WindowState.Minimized;
            }
            wnd.Show();
        }

        /// <summary>
        /// Clears any earlier extraction, hides navigation for command-line installs and records
        /// the full size before shrinking the window. It then defers restarts and starts
        /// validation. If WaitForUserToCloseNavigatePro returns false and switches were given, it
        /// starts the automatic or console install. Last, it loads the checkbox states and checks
        /// system requirements.
        /// </summary>
        private void Window_loaded(object sender, EventArgs e)
        {
            DeletePrevExtractInstallFolder();

            if (m_installFromCommandline)
            {
                CancelNextStkPanel.Visibility = Visibility.Hidden;
            }

            m_originalWindowHeight = this.ActualHeight;
            m_originalWindowWidth = this.ActualWidth;

            // The full window size is recorded first so it can be restored after the window is
            // shrunk to the start screen's height.
            this.Height = NormalModeHt;

            // Must run before validation and installation start, so that restarts are held off
            // while changes are made.
            DisallowWindowsRestart();

            m_isWindowLoaded = true;
            StartValidatingInstalledApplicationThread();
            this.Activate();

            NormalDownloadInstallationFileLabel.Content = string.Format("Install latest ({0})", m_versionToBeInstalled[1]);
            NormalDownloadInstallationFileLabel.ToolTip = string.Format("Download and install version {0}", m_versionToBeInstalled[1]);
            NormalDownloadInstallationCheckbox.ToolTip = string.Format("Download and install version {0}", m_versionToBeInstalled[1]);

            if (!WaitForUserToCloseNavigatePro())
            {
                int nParameterInScript = m_isFirstInstance ? 0 : 1;
                // The same switch count rule as in the constructor, where the elevated copy must
                // have more than one entry.
                if ((m_dictionaryCommandLineArgument.Count > nParameterInScript) || m_isHelpEnteredCommandLineArg || m_installFromCommandline)
                {
                    if (m_isAutoInstall)
                    {
                        AutoStartInstallation();
                    }
                    else
                    {
                        Console_StartlocalInstallation();
                    }
                }
            }

            string strNavigateSfbAutoStartupWithoutSfbEnabled = m_registryManager.ReadAndCreateRegistryMemberIntType("NavigateSfbAutoStartupWithoutSfb", 0);
            // Any value other than "0" enables it. The "without" value drives both auto-startup
            // checkboxes.
            m_isNavigateSfbAutoStartupWithoutSfbEnabled = (strNavigateSfbAutoStartupWithoutSfbEnabled == "0" ? false : true);

            string strNavigateSfbAutoStartupWithSfbEnabled = m_registryManager.ReadAndCreateRegistryMemberIntType("NavigateSfbAutoStartup", 0);
            m_isNavigateSfbAutoStartupWithSfbEnabled = (strNavigateSfbAutoStartupWithSfbEnabled == "0" ? false : true);

            AutoStartupNavigateProCheckbox.IsChecked = m_isNavigateSfbAutoStartupWithoutSfbEnabled;
            AutoStartupNavigatePro2Checkbox.IsChecked = m_isNavigateSfbAutoStartupWithoutSfbEnabled;

            string strCtrlUpdatesEnabled = m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("ControlUpdates", 0, false);
            m_prevStateCtrlUpdatesChkBx = (strCtrlUpdatesEnabled == "0") ? false : true;

            string strUpdateAutoCheckEnabled = m_registryManager.ReadAndCreateRegistryMemberIntType("UpdatesAutoCheckEnable", 0);
            m_prevStateUpdatesCheckbox = (strUpdateAutoCheckEnabled == "0") ? false : true;

            // The flag is true only while the two update checkboxes are set from stored values.
            // This lets code that reads it tell these assignments apart from user clicks.
            m_isChangesIgnored = true;
            ControlUpdatesChkbx.IsChecked = m_prevStateCtrlUpdatesChkBx;
            AutoUpdatesChkBx.IsChecked = m_prevStateUpdatesCheckbox;
            m_isChangesIgnored = false;

            string strIsPlantronicsHeadsetEnabled = m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("PlantronicsHeadsetSupportEnable", 0, false);
            bool bIsPlantronicesHeadSupport = (strIsPlantronicsHeadsetEnabled == "0") ? false : true;
            NormalPlantronicsSupportCheckbox.IsChecked = bIsPlantronicesHeadSupport;
            PlantronicsSupportCheckbox.IsChecked = bIsPlantronicesHeadSupport;

            string strCountToUseDefaultPreference = m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("CountToUseDefaultPreference", 0, false);
            // UpdatesAutoCheckNotAllow is read and then forced to 0. Auto-check is read with
            // default 0 from machine settings on servers, and with default 1 from user settings
            // elsewhere.
            string strUpdatesAutoCheckNotAllow = m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("UpdatesAutoCheckNotAllow", 0, true);
            m_registryManager.WriteRegistryToLocalMachineSetting("UpdatesAutoCheckNotAllow", 0);
            if (m_isServerPlatform)
            {
                string strUpdatesAutoCheckEnable = m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("UpdatesAutoCheckEnable", 0, true);
            }
            else
            {
                string strUpdatesAutoCheckEnable = m_registryManager.ReadAndCreateRegistryMemberIntType("UpdatesAutoCheckEnable", 1);
            }

            string strUpdateAutoCheckPwd = m_registryManager.ReadAndCreateRegistryMemberStrType("UpdateAutoCheckPwd", "", true);
            // If the system fails the requirement check, a message shows the current version text
            // and the installer quits with the success code.
            if (!ValidateNP2System())
            {
                System.Windows.MessageBox.Show(this, "System does not currently meet SelectVoice Desktop requirements.\r\nCurrent SV Version: " +
                    m_svVersion + "\r\n\r\n" + "Please contact your Admin.\r\n\r\nInstaller will quit.", "System Not Meet SelectVoice Desktop Requirements", MessageBoxButton.OK, MessageBoxImage.Error);
                QuitApplication(ErrorCode.SUCCESS_NO_ERR_CODE);
                return;
            }
        }

        private void Window_Deactive(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// While a download is running, closing only requests cancellation and returns.
        /// QuitApplication is called only when no download is in progress.
        /// </summary>
        private void Window_Closing(object sender, EventArgs e)
        {
            if (m_downloadManager.IsDownLoading)
            {
                m_isCancelInstallationRequested = true;
                m_downloadManager.CancelDownload(true);
                return;
            }

            QuitApplication(ErrorCode.SUCCESS_NO_ERR_CODE);
        }

        public Process GetParentProcess()
        {
            var parent = GetParent(Process.GetCurrentProcess());
            return parent;
        }

        /// <summary>
        /// Looks up ParentProcessId through WMI for the given process. The value arrives as uint
        /// and is cast to int. GetProcessById throws if the parent has exited, and that exception,
        /// like any WMI error, returns null. No matching row also returns null.
        /// </summary>
        public static Process GetParent(Process process)
        {
            try
            {
                using (var query = new ManagementObjectSearcher(
                        "SELECT * " +
                          "FROM Win32_Process " +
                          "WHERE ProcessId = " + process.Id))
                {
                    return query
                      .Get()
                      .OfType<ManagementObject>()
                      .Select(p => Process.GetProcessById((int)(uint)p["ParentProcessId"]))
                      .FirstOrDefault();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Passing -1 to AttachConsole attaches to the parent process's console; any other value
        /// attaches to that process id.
        /// </summary>
        void AttachToParentConsole(int processId = 0)
        {
            if (processId == 0)
                AttachConsole(-1);
            else
                AttachConsole(processId);
        }

        void CleanupLogAndErrorFiles()
        {
            DeleteFile(m_outputFileName);
            DeleteFile(m_errorOutputFileName);
        }

        /// <summary>
        /// Runs only once, when no writer exists yet. After it, Console.Out and Console.Error write
        /// to the two log files.
        /// </summary>
        void SetupConsoleOutputAndErrorFileLog()
        {
            if (m_outputFileStreamWriter == null)
            {
                m_outputFileStreamWriter = new StreamWriter(m_outputFileName);
                m_errorFileStreamWriter = new StreamWriter(m_errorOutputFileName);
                Console.SetOut(m_outputFileStreamWriter);
                Console.SetError(m_errorFileStreamWriter);
            }
        }

        void DisableAutoHeadsetSelectSettingInRegistry()
        {
            m_registryManager.WriteRegistry("AutoSelectHeadsetEnable", 0);
        }

        void DisableMuteBackgroundSettingInRegistry()
        {
            m_registryManager.WriteRegistry("MuteAllSounds", 0);
            m_registryManager.WriteRegistry("MuteAllSoundsOnAudioDeviceSelectedOnNP", 0);
        }

        public void ConsoleWriteOutput(string str)
        {
            System.Console.WriteLine(str);
            // The flush after each line keeps the log complete even when the process ends through
            // Environment.Exit.
            if (m_isOutputToLogFile && (m_outputFileStreamWriter != null))
            {
                m_outputFileStreamWriter.Flush();
            }
        }

        public void ConsoleWriteError(string str)
        {
            System.Console.Error.WriteLine(str);
            if (m_isOutputToLogFile && (m_errorFileStreamWriter != null))
            {
                m_errorFileStreamWriter.Flush();
            }
        }

        /// <summary>
        /// Rebinds Console output and errors to the real standard streams with AutoFlush on,
        /// replacing the log-file writers. It then reattaches to the parent console.
        /// </summary>
        private void RestoreConsoleStandardOutputAndErrorStreamWriter()
        {
            System.IO.StreamWriter standardOutput = new System.IO.StreamWriter(Console.OpenStandardOutput());
            System.IO.StreamWriter standardError = new System.IO.StreamWriter(Console.OpenStandardError());
            standardOutput.AutoFlush = true;
            standardError.AutoFlush = true;
            Console.SetOut(standardOutput);
            Console.SetError(standardError);

            AttachToParentConsole(m_parentProcessHandle);
        }

        /// <summary>
        /// Migrates only when the destination registry path does not exist yet. The two copy
        /// routines are tried in order, and the first that returns true sets the migrated flag. The
        /// shared bSuccess3 result is not used.
        /// </summary>
        private void MigrateUserPrefToSelectVoiceDesktop()
        {
            m_isNavigateMigrated = false;
            if (!m_registryManager.IsSelectVoiceDesktopRegistryPathExist())
            {
                bool bSuccess3 = false;
                if (m_registryManager.CopyUserPrefFromNavigateProToSelectVoiceDesktop(ref bSuccess3))
                {
                    m_isNavigateMigrated = true;
                }
                else
                {
                    if (m_registryManager.CopyUserPrefFromNavigate1ToSelectVoiceDesktop(ref bSuccess3))
                    {
                        m_isNavigateMigrated = true;
                    }
                }
            }
        }

        private bool IsPlatformWindows10()
        {
            bool bIsWindows10Platform = false;
            String productName = "";

            OperatingSystem osInfo = System.Environment.OSVersion;

            // The key is "major.minor"; for example, version 6.1 gives "6.1" and the Windows 7 /
            // Server 2008 R2 name. Without a compatibility manifest, Environment.OSVersion reports
            // 6.2 on Windows 8.1 and later, so only the "10.0" case returns true.
            switch (osInfo.Version.Major.ToString() + "." + osInfo.Version.Minor.ToString())
            {
                case "10.0":
                    bIsWindows10Platform = true;
                    productName = "Windows 10 / Server 2016";
                    break;
                case "6.3":
                    productName = "Windows 8.1 / Server 2012 R2";
                    break;
                case "6.2":
                    productName = "Windows 8 / Server 2012";
                    break;
                case "6.1":
                    productName = "Windows 7 / Server 2008 R2";
                    break;
                case "6.0":
                    productName = "Windows Vista / Server 2008";
                    break;
                case "5.2":
                    productName = "XP 64-Bit Edition / Server 2003 R2/Server 2003";
                    break;
                case "5.1":
                    productName = "XP";
                    break;
                case "5.0":
                    productName = "Windows 2000";
                    break;
                default:
                    productName = "Windows Version Unknow";
                    break;
            }

            ProgressString += "Found OS version: " + productName + "\n\n";
            return bIsWindows10Platform;
        }

        /// <summary>
        /// A read of ActiveHoursStart that does not throw marks the setting usable. Any exception
        /// clears the flag and appends the message to ProgressString. The method sets the field and
        /// also returns the same value.
        /// </summary>
        private bool HasUxSettingsDeferRestartRegisteryAttributes()
        {
            bool bTryAccessUxSettingsRegistry = false;
            try
            {
                string activeHourStart = m_registryManager.ReadRegistrFromUxSetting("ActiveHoursStart", false);
                bTryAccessUxSettingsRegistry = true;
                m_hasUxSettingForDeferRestart = true;
            }
            catch (Exception ex)
            {
                m_hasUxSettingForDeferRestart = false;
                string strMsg = ex.Message;
                ProgressString += strMsg + "\n\n";
            }

            return bTryAccessUxSettingsRegistry;
        }

        /// <summary>
        /// Sets active hours to the current hour through the next hour, wrapping past midnight; for
        /// example, at 23:40 the start becomes 23 and the end 0. Each value is written only when
        /// the existing one parses as an integer, and that value is saved for AllowWindowsRestart.
        /// Any exception disables later changes.
        /// </summary>
        private void DisallowWindowsRestart()
        {
            if (!m_hasUxSettingForDeferRestart)
            {
                return;
            }

            TimeSpan tsClock = DateTime.Now.TimeOfDay;
            int currentHour = tsClock.Hours;
            int nowPlusOneHour = currentHour + 1;
            if (nowPlusOneHour >= 24)
            {
                nowPlusOneHour = 0;
            }

            try
            {
                string strActiveHourStart = m_registryManager.ReadRegistrFromUxSetting("ActiveHoursStart");
                if (int.TryParse(strActiveHourStart, out m_activeHoursStart))
                {
                    bool isSuccess = m_registryManager.WriteRegistryToUxSetting("ActiveHoursStart", currentHour);
                }

                string strActiveHourEnd = m_registryManager.ReadRegistrFromUxSetting("ActiveHoursEnd");
                if (int.TryParse(strActiveHourEnd, out m_activeHoursEnd))
                {
                    bool isSuccess2 = m_registryManager.WriteRegistryToUxSetting("ActiveHoursEnd", nowPlusOneHour);
                }

                m_hasUxSettingForDeferRestart = true;
            }
            catch (Exception ex)
            {
                m_hasUxSettingForDeferRestart = false;
                string strMsg = ex.Message;
                ProgressString += strMsg + "\n\n";
            }
        }

        /// <summary>
        /// Writes the saved active hours back. It needs both the UX-settings flag and
        /// m_isWindows10_or_Server2016 to be true, and any registry error is appended to
        /// ProgressString.
        /// </summary>
        private void AllowWindowsRestart()
        {
            if (!m_hasUxSettingForDeferRestart)
            {
                return;
            }

            if (!m_isWindows10_or_Server2016)
            {
                return;
            }

            try
            {
                string currentActiveStart = m_registryManager.ReadRegistrFromUxSetting("ActiveHoursStart");
                string currentActiveEnd = m_registryManager.ReadRegistrFromUxSetting("ActiveHoursEnd");

                bool bSucc = m_registryManager.WriteRegistryToUxSetting("ActiveHoursStart", m_activeHoursStart);
                bool bSucc2 = m_registryManager.WriteRegistryToUxSetting("ActiveHoursEnd", m_activeHoursEnd);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                ProgressString += strMsg + "\n\n";
            }
        }

        /// <summary>
        /// Rebuilds the extract location, the full installation path and the working directory for
        /// the given folder name. File.Exists is false for a directory, so CreateDirectory runs on
        /// every call. CreateDirectory returns the existing folder when it is already there.
        /// </summary>
        private void SetupFilePath(string installationSubDirectory)
        {
            m_extractWhereTo = m_downloadFolder;

            m_installationFullPathSubDirectory = m_extractWhereTo + installationSubDirectory;
            m_workingdirectory = m_installationFullPathSubDirectory + "\\Installation";

            if (!File.Exists(m_installationFullPathSubDirectory))
            {
                DirectoryInfo dirInfo = Directory.CreateDirectory(m_installationFullPathSubDirectory);
                if (!dirInfo.Exists)
                {
                    System.Windows.MessageBox.Show(this, "Failed creating folder: " + m_installationFullPathSubDirectory, "Error: folder not found", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }
    }
}
