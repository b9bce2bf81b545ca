/*
 * Holds the shared declarations of the installer's main window: its exit codes, the steps of its
 * install and uninstall state machine, the configured addresses and Uninstall-list names, and the
 * fields that the other parts of the class read and write. RecreateInstallerRegSetup rebuilds the
 * installer's registry values from those fields through the RegistryManager, and ValidateNP2System
 * records the platform. The Win32 imports let the window find, restore and message other
 * processes' windows, inject keystrokes, attach to a console and ask whether the system is a
 * server. Progress text reaches the view through ProgressString and its PropertyChanged event.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using DownloadExchange;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Exit codes of the installer, as the -errorCode option lists them.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Zero is the only success value; each failure has its own value from 1 to 5, so a caller
        /// can tell the failures apart by the exit code alone.
        /// </summary>
        SUCCESS_NO_ERR_CODE = 0,
        INSTALLATION_FAILED = 1,
        INSTALLATION_FILE_NOT_FOUND_ERR_CODE = 2,
        INSTALLATION_FILE_CORRUPTED_ERR_CODE = 3,
        NO_ADMIN_PRIVILEGE_TO_MAKE_CHANGE = 4,
        FAIL_IN_DOWNLOADING_INSTALLATION_FILE = 5
    }

    /// <summary>
    /// The steps of the installation and uninstallation state machines.
    /// </summary>
    public enum Enum_InstallationState
    {
        /// <summary>
        /// The members carry no explicit values, so they are numbered 0 to 24 in declaration order;
        /// IDLE is 0, which is also the value of an unset field, and inserting or reordering
        /// members changes every later number.
        /// </summary>
        IDLE,
        DOWNLOADING_INSTALLATION_FILE,
        DOWNLOADING_INSTALLATION_FILE_DONE,
        START_UNINSTALL_ALL_PLANTRONICS_SUPPORT,
        UNINSTALLING_PLANTRONICES_SpokesSDKStartup,
        UNINSTALLING_PLANTRONICES_SpokesSDKRuntime,
        UNINSTALLING_PLANTRONICES_SpokesSDKNativeRuntime,
        START_INSTALLATION,
        CHANGE_TO_INSTALLATION_DIRECTORY,
        SAVING_USER_PREFERENCE_NAVIGATE_1,
        SAVING_USER_PREFERENCE_NAVIGATE_PRO,
        UNINSTALL_NAVIGATE,
        UNINSTALL_SELECTVOICEDESKTOP,
        UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP,
        INSTALLING_PLANTRONICES_SpokesSDKStartup,
        INSTALLING_PLANTRONICES_SpokesSDKRuntime,
        INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime,
        INSTALLING_VS2015_PREREQUISITES,
        INSTALLING_NEW_SELECTVOICEDESKTOP,
        RESTORING_USER_PREFEFERNCES_NAVIGATE_1,
        RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO,
        CLEANING_UP,
        INSTALL_USER_LOGIN_INFORMATION,
        LAUNCH_NAVIGATE_PRO,
        FAIL_INSTALLATION
    }

    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Addresses and names

        /// <summary>
        /// The folder the installation zips are downloaded from and the forum page, both from
        /// App.config.
        /// </summary>
        static string m_webSiteAddress = ConfigurationManager.AppSettings["WebSiteAddress"];
        /// <summary>
        /// AppSettings returns null when a key is absent from App.config, so either address is then
        /// null rather than empty.
        /// </summary>
        private string m_forumUrl = ConfigurationManager.AppSettings["ForumUrl"];

        /// <summary>
        /// Static fields are initialised once and shared by every instance; BaseDirectory is the
        /// folder of the running exe and normally ends with a path separator.
        /// </summary>
        static string m_downloadFileName = "SelectVoiceDesktop-2.2.0.22.zip";
        static string m_downloadFolder = AppDomain.CurrentDomain.BaseDirectory;
        private string m_exePath = "";
        private string m_outputFileName = "NavigatePro.log";
        private string m_errorOutputFileName = "NavigatePro.err";

        // Display names in the Windows Uninstall list; the VS2015 ones are matched by substring.
        private string m_svd = "SelectVoice Desktop";
        private string m_plantronics_HUB_SDK_Startup = "Plantronics Hub SDK Startup";
        private string m_plantronics_HUB_SDK_RUNTIME = "Plantronics Hub SDK Runtime";
        private string m_plantronics_HUB_SDK_NATIVE_RUNTIME = "Plantronics Hub SDK Native Runtime";
        private string m_plantronics_HUB_SOFTWARE = "Plantronics Hub Software";
        private string m_vs2015Prerequisit_x86 = "Microsoft Visual C++ 2015 Redistributable (x86)";
        private string m_vs2015Prerequisit_x64 = "Microsoft Visual C++ 2015 Redistributable (x64)";
        // The version of the VC++ 2015 redistributable that the installation zip carries.
        private string m_vs2015PrerequisitVersion = "14.0.24215.1";

        // Title of the running client's main window.
        private string m_navigatePro = "SelectVoice Desktop";

        #endregion Addresses and names

        #region State

        private MainWindow m_mainWindow;
        private RegistryManager m_registryManager;
        private DownloadManager m_downloadManager;
        private ZipManager m_zipManager;
        private KeysMonitor m_keysMonitor;

        private Enum_InstallationState m_installationState = Enum_InstallationState.IDLE;
        private ErrorCode m_lastErrorCode = ErrorCode.SUCCESS_NO_ERR_CODE;
        private int m_debugExecSequenceNumber = 0;
        private int m_parentProcessHandle = 0;
        private double m_originalWindowHeight;
        private double m_originalWindowWidth;

        private InstallationState m_svd_InstallationStatus;
        private InstallationState m_plantronics_HUB_SDK_Startup_InstallationStatus;
        private InstallationState m_plantronics_HUB_SDK_RUNTIME_InstallationStatus;
        private InstallationState m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus;
        private InstallationState m_plantronics_HUB_SOFTWARE_InstallationStatus;
        /// <summary>
        /// These take the values that RegistryManager.CompareVersion returns: for example, an
        /// installed 14.0.23026.0 against 14.0.24215.1 compares lower in the third field and gives
        /// APPLICATION_INSTALLED_IS_OLD_VERSION, while an empty or unparsable version gives
        /// APPLICATION_UNKNOWN_STATE.
        /// </summary>
        private InstallationState m_vs2015Prerequisit_InstallationStatus;

        /// <summary>
        /// A ManualResetEvent releases every waiter once set and stays set until Reset, so a later
        /// wait on it returns at once unless it was reset first.
        /// </summary>
        private ManualResetEvent m_installationCompletedSignalEvent;
        // Set by the DownloadManager when a download ends.
        public ManualResetEvent m_downloadCompletedSignalEvent;
        private ManualResetEvent m_waitForValidateInstalledApplicationEvent;
        private ManualResetEvent m_waitForNavigateProToQuitEvent;

        /// <summary>
        /// StreamWriter buffers its text, so lines written here reach the file only after a flush
        /// or close.
        /// </summary>
        private StreamWriter m_outputFileStreamWriter;
        private StreamWriter m_errorFileStreamWriter;

        private Process m_navigateProcess;
        private Process m_navigateProProcessRunning;
        private Process m_plantronicsHubProcessRunning;
        private Process m_launchNavigateProProcess;
        private Process m_webBrowserProcess;
        private Process m_webBrowser;

        // Command line
        private bool m_isFirstInstance = true;
        private bool m_installFromCommandline = false;
        private bool m_isAutoInstall = false;
        private bool m_isHelpEnteredCommandLineArg = false;
        private bool m_isErrorHelpEnteredCommandLineArg = false;
        private bool m_isOutputToLogFile = false;
        private bool m_isOutputToConsole = false;

        // Platform and registry settings
        private bool m_isServerPlatform = false;
        private bool m_isWindows10_or_Server2016 = false;
        private bool m_isDebugEnable = false;
        private bool m_wasPrevInstalledCompleted = true;
        private bool m_isPlantronicesHeadSupport = false;
        private bool m_isPlantronicsInstalled = false;
        private bool m_isShowUninstalledComp = false;
        private bool m_isKeepNP1Installed = false;
        private bool m_isNavigateSfbAutoStartupWithSfbEnabled = false;
        private bool m_isNavigateSfbAutoStartupWithoutSfbEnabled = false;
        private bool m_isAutoCheckSoftwareUpdateEnabled = false;
        private bool m_isNavigateMigrated = false;

        // User choices
        private bool m_addPlantronicsSupport = false;
        private bool m_removePlantronicsSupport = false;
        private bool m_useLocalInstallationFile = false;
        private bool m_isDownloadInstallation = false;
        private bool m_useFileAlreadyExists = false;
        private bool m_isInstallUserInfo = false;
        private bool m_isUninstallSelected = false;
        private bool m_isVirginInstallSelected = false;
        private bool m_isBeenCleanup = false;
        private bool m_isChangesIgnored = false;
        private bool m_isCtrlUpdatesChkBx = false;
        private bool m_isAutoUpdatesChkBx = false;
        private bool m_prevStateCtrlUpdatesChkBx = false;
        private bool m_reqStateCtrlUpdatesChkBx = false;
        private bool m_prevStateUpdatesCheckbox = false;

        // Progress
        private bool m_isWindowLoaded = false;
        private bool m_isCancelInstallationRequested = false;
        private bool m_isInstallerToQuit = false;
        private bool m_isDownloadCompleted = false;
        private bool m_isInstallationFailed = false;
        private bool m_isValidatingInstallation = false;
        private bool m_isValidatedInstallation = false;
        private bool m_isInstalledApplicationValidatedStarted = false;
        private bool m_isInstalledApplicationValidatedCompleted = false;
        private bool m_isInstalledNavigatePro = false;
        private bool m_isInstalledPlantronics = false;
        private bool m_isUnstalledNavigatePRo = false;
        private bool m_isUninstallSelectVoiceDesktop = false;
        private bool m_isSelectVoiceDesktopUninstalled = false;
        private bool m_isUninstallSelectedToUninstallPlantronicsInProgress = false;
        private bool m_isNewInstallationLaterThanInstalled = false;
        private bool m_restoreNewLine = false;
        private bool m_prefIfMacValueHasNewLine = false;
        private bool m_isNavigateProProcessRunning = false;
        private bool m_isNavigateProRuning = false;
        private bool m_isForumAlreadyOpened = false;

        // Called by the password handlers once the password step is resolved.
        private Action pwdValidated;
        private Action pwdInvalidated;

        // Window height of the start screen.
        private const int NormalModeHt = 300;

        #endregion State

        #region Progress log

        public event PropertyChangedEventHandler PropertyChanged;

        private string m_progressString = "";

        /// <summary>
        /// The installation log, shown in the detailed installation view.
        /// </summary>
        public string ProgressString
        {
            get { return m_progressString; }
            set
            {
                m_progressString = value;
                // The ?. skips the call when nothing is subscribed; the name passed must match the
                // property exactly, or WPF bindings on ProgressString never refresh.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressString"));
            }
        }

        private void DebugShowWindowsMessagebox(string message)
        {
            // MessageBox.Show blocks the calling thread until OK is pressed; the title carries
            // m_debugExecSequenceNumber so successive boxes can be told apart.
            if (m_isDebugEnable)
            {
                MessageBox.Show(message, "Installer debug: " + m_debugExecSequenceNumber, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #endregion Progress log

        #region Setup

        /// <summary>
        /// Writes back the installer's own registry values from the current fields, after a
        /// cleanup or a virgin install deleted the registry roots.
        /// </summary>
        private void RecreateInstallerRegSetup()
        {
            // Each value goes to the user's UserPref key unless a trailing true sends it to the
            // machine key; RegistryManager swallows a refused write, so without rights a value is
            // simply left unwritten.
            m_registryManager.WriteRegistry("InstallerDebug", m_isDebugEnable ? 1 : 0);
            // Stored inverted: 1 means the last installation did not finish, since
            // m_wasPrevInstalledCompleted is true when it did.
            m_registryManager.WriteRegistry("NavigateProInstalling", m_wasPrevInstalledCompleted ? 0 : 1);
            m_registryManager.WriteRegistry("PlantronicsHeadsetSupportEnable", m_isPlantronicesHeadSupport ? 1 : 0);
            m_registryManager.WriteRegistry("NavigateProPreviousInstalledOfficialVersion", m_prevOffcialReleaseVersion);
            m_registryManager.WriteRegistry("NavigateProPreviousInstalledInternalVersion", m_prevInternalReleaseVersion);
            m_registryManager.WriteRegistry("UninstalledComponentShow", m_isShowUninstalledComp ? 1 : 0);
            m_registryManager.WriteRegistry("KeepNP1Installed", m_keepCurrentInstalled ? 1 : 0);
            m_registryManager.WriteRegistry("NavigateSfbAutoStartupWithoutSfb", m_isNavigateSfbAutoStartupWithoutSfbEnabled ? 1 : 0);
            m_registryManager.WriteRegistry("NavigateSfbAutoStartup", m_isNavigateSfbAutoStartupWithSfbEnabled ? 1 : 0);
            // On a server platform this value goes to the machine key, elsewhere to the user key.
            m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", m_prevStateUpdatesCheckbox ? 1 : 0, m_isServerPlatform);
            // The password is stored machine wide and encrypted only when it has characters; an
            // empty password is stored as an empty string.
            m_registryManager.WriteRegistry("UpdateAutoCheckPwd", (m_updatesAutoCheckPwd.Length > 0) ? EncryptString(m_updatesAutoCheckPwd) : "", true);

            // These go to the 32-bit HKLM view that RegistryManager uses, and none of them is
            // flushed at once.
            m_registryManager.WriteRegistryToLocalMachineSetting("Installer", "EXE");
            // MultipleInstances is 1 exactly when the platform is a server.
            m_registryManager.WriteRegistryToLocalMachineSetting("MultipleInstances", m_isServerPlatform ? 1 : 0);
            m_registryManager.WriteRegistryToLocalMachineSetting("ControlUpdates", m_prevStateCtrlUpdatesChkBx ? 1 : 0);
            m_registryManager.WriteRegistryToLocalMachineSetting("PlantronicsHeadsetSupportEnable", m_isPlantronicesHeadSupport ? 1 : 0);
            // This value is reset to 0 here, whatever it held before.
            m_registryManager.WriteRegistryToLocalMachineSetting("UpdatesAutoCheckNotAllow", 0);
            ValidateGuidSerial(ref m_guidSerial);
        }

        /// <summary>
        /// The client needs Windows 10 or Server 2016 and later.
        /// </summary>
        private bool ValidateNP2System()
        {
            // The flag is kept in the field as well as returned, so later steps can read it;
            // m_svVersion gets the dotted OS version, for example "10.0.19045.0".
            m_isWindows10_or_Server2016 = IsPlatformWindows10();
            m_svVersion = Environment.OSVersion.Version.ToString();
            return m_isWindows10_or_Server2016;
        }

        #endregion Setup

        #region Win32

        /// <summary>
        /// Restore is SW_RESTORE, which makes ShowWindow bring a minimized window back to its
        /// earlier size and position.
        /// </summary>
        public enum ShowWindowEnum
        {
            Restore = 9
        }

        /// <summary>
        /// Sequential layout keeps the field order of the Win32 COPYDATASTRUCT: dwData is a value
        /// chosen by the sender, and cbData is the byte count of the block at lpData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// EnumThreadWindows calls this once for each top-level window of the thread; returning
        /// false stops the enumeration.
        /// </summary>
        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Together these describe an Enter key press for keybd_event: VK_RETURN is its virtual-key
        /// code and 0x1C its keyboard scan code.
        /// </summary>
        private const byte VK_RETURN = 0x0D;
        private const byte KEYBOARD_HW_SCAN_CODE = 0x1C;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        // A COPYDATASTRUCT pointer only reaches another process with WM_COPYDATA.
        private const uint WM_UPGRADE_NAVIGATE_PRO = 0x004A;
        /// <summary>
        /// IsOS with this value returns true on any server edition of Windows.
        /// </summary>
        private const int OS_ANYSERVER = 29;

        /// <summary>
        /// keybd_event injects the key into the system input stream, so it reaches whichever window
        /// has focus rather than a chosen one.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

        /// <summary>
        /// Lets this windowed process write to the console of the given process; the call fails
        /// when this process already has a console.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// nMaxCount includes the terminating null, and CharSet.Auto selects the Unicode variant.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// IsIconic reports a minimized window, which ShowWindow with Restore can bring back before
        /// it is brought to the front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, ShowWindowEnum flags);

        /// <summary>
        /// Windows can decline this call when the calling process is not in the foreground, and it
        /// then returns false.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// SendMessage returns only after the target window has processed the message, so a block
        /// passed by pointer must stay valid until the call returns.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Posts to a thread's message queue without a target window and without waiting for the
        /// message to be handled.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        /// <summary>
        /// Tells the shell that something changed, such as installed programs or file associations,
        /// so that it refreshes its views.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// The function is imported by its ordinal because shlwapi exports IsOS that way.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        #endregion Win32
    }
}
