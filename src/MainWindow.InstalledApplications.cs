/*
 * Finds out which versions of the main application and its prerequisites the registry records, and
 * starts the background work for validating, downloading and installing. Validation is meant to
 * run off the UI thread: ValidateInstalledApplications stores its results in member fields and
 * sends every control change through m_mainWindow.Dispatcher.Invoke. ForceRunAsAdministrator
 * relaunches this same executable with elevation and sets m_installationCompletedSignalEvent when
 * that copy exits. StartInstallation and StartOnlyPlantronicsSuportInstallation each first set
 * m_installationState, then trigger the first step, then queue a worker that waits for the whole
 * installation to finish.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Security.Principal;
using System.Reflection;
using System.Timers;
using System.ComponentModel;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using NavigateProInstallerExe.Utils;
using System.Windows.Forms;
using System.Management;
using System.Management.Automation;

namespace NavigateProInstallerExe
{
    // --------------------------------------------------------------------
    /// <summary> Installation main window. </summary>

    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        // ----------------------------------------------------------------
        // Application State

        public enum InstallationState
        {
            /// <summary>
            /// Result of comparing a version found in the registry with the version to be
            /// installed. APPLICATION_UNKNOWN_STATE is only the starting value in the helpers
            /// below. Both of their branches replace it, so it comes back only if CompareVersion
            /// itself returns it.
            /// </summary>
            APPLICATION_NOT_INSTALLED,
            APPLICATION_INSTALLED_IS_OLD_VERSION,
            APPLICATION_INSTALLED_IS_NEWER_VERSION,
            APPLICATION_INSTALLED_IS_SAME_VERSION,
            APPLICATION_UNKNOWN_STATE
        }

        // ----------------------------------------------------------------
        // Validate local installation 

        private void StartValidatingInstalledApplicationThread()
        {
            // These flags are set on the UI thread before the worker is queued. Any check made
            // while the worker runs therefore already sees validation as started and not yet
            // completed.
            m_isInstalledApplicationValidatedStarted = true;
            m_isInstalledApplicationValidatedCompleted = false;

            // This touches a control directly, so the method must be called on the UI thread.
            ValidateInstalledApplicationCircularProgressBar.Visibility = Visibility.Visible;

            // Each call creates a new worker. DoWork runs on a thread-pool thread.
            // RunWorkerCompleted is raised through the synchronization context that was current
            // when RunWorkerAsync was called, which is the UI thread when this is called from the
            // window.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(DoWork_ValidateInstalledApplication);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DoWork_CompletedValidateInstalledApplication);
            worker.RunWorkerAsync();
        }

        // ----------------------------------------------------------------
        // ----------------------------------------------------------------

        private void GetInstallationFromInternet()
        {

            // Same worker pattern as validation: the download runs in
            // DoWork_downloadInstallationFile and its result is handled in
            // DoWork_CompletedDownloadInstallation.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(DoWork_downloadInstallationFile);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DoWork_CompletedDownloadInstallation);
            worker.RunWorkerAsync();

        }

        // ----------------------------------------------------------------
        // ----------------------------------------------------------------

        private Boolean HasAdministrativeRight()
        {
            // Checks the current process token against the built-in Administrators role. Under
            // UAC, a non-elevated process run by an administrator reports false here.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        // ----------------------------------------------------------------
        // ----------------------------------------------------------------

        private void InstallationProcessExited(object sender, EventArgs e)
        {
            // Process raises Exited on a thread-pool thread once the elevated copy ends. Setting
            // the event releases any code that waits on m_installationCompletedSignalEvent.
            m_installationCompletedSignalEvent.Set();
        }

        // ----------------------------------------------------------------
        // ----------------------------------------------------------------
        private Boolean ForceRunAsAdministrator(string commandlineArgStr)
        {
            // Starts as true; only the Win32Exception path below changes it to false.
            Boolean installStarted = true;

            ProcessStartInfo procInfo = new ProcessStartInfo();
            // The "runas" verb asks Windows for an elevated launch, which shows the UAC prompt.
            procInfo.Verb = "runas";

            // The path of the running installer's own assembly, so the elevated process is this
            // same program.
            string location = Assembly.GetExecutingAssembly().Location;
            procInfo.FileName = location;
            try
            {
                m_navigateProcess = new Process();
                // The handler is attached and EnableRaisingEvents is set before Start, so an early
                // exit of the child still raises Exited.
                m_navigateProcess.Exited += InstallationProcessExited;
                m_navigateProcess.EnableRaisingEvents = true;

                // The same executable is relaunched with commandlineArgStr in front of the user's
                // own options, so the elevated copy does the work that was asked for.
                procInfo.Arguments = CreateNewCommandLineArg(commandlineArgStr);
                m_navigateProcess.StartInfo = procInfo;
                // Start returns once the process has been launched; it does not wait for the
                // process to finish.
                m_navigateProcess.Start();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // A Win32Exception is thrown when the launch fails, for example when the user
                // declines the UAC prompt. The user is told, and false is returned.
                installStarted = false;

                string msg = "This installation needs admin privileges. Please run it again and allow it to make changes to Windows";
                System.Windows.MessageBox.Show(this, msg, "No Administrative Privileges"
                                , System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // True means only that the elevated copy was launched, not that its work succeeded.
            return installStarted;
        }

        // ----------------------------------------------------------------
        // ------------------------------------------------

        /// <summary> Validate installed applications. </summary>

        private void ValidateInstalledApplications()
        {
            // The two flags bracket the whole method: "validating" stays true and "validated"
            // stays false until the last lines have stored every result.
            m_isValidatedInstallation = false;
            m_isValidatingInstallation = true;

            // On a 64-bit OS the first lookup passes is32BitSubkey = false; on a 32-bit OS it
            // passes true.
            int is64bit = Environment.Is64BitOperatingSystem ? 0 : 1;
            Boolean is32BitSubkey = is64bit == 1;

            // Detect current NavigatePro2 version.
            m_svd_InstallationStatus = GetApplicationInstalledState(m_svd, m_svdVersion, is32BitSubkey,
                                                                    m_svdCurrentInstalledProductCodeSearchStr, false,
                                                                    ref m_svdCurrentInstalledVersion, ref m_svdCurrentInstalledProductCode);
            // try again with 32 bit regKey (WOW6432Node)
            if (m_svd_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED)
            {
                // The second lookup runs only when the first found nothing. Its ref outputs
                // overwrite those of the first attempt.
                is32BitSubkey = true;
                m_svd_InstallationStatus = GetApplicationInstalledState(m_svd, m_svdVersion, is32BitSubkey,
                                                            m_svdCurrentInstalledProductCodeSearchStr, false,
                                                            ref m_svdCurrentInstalledVersion, ref m_svdCurrentInstalledProductCode);
            }
            // A non-empty product code means GetVersion matched an installed entry. This flag then
            // decides whether the installed version takes part in the list search below.
            m_isUninstallSelectVoiceDesktop = (m_svdCurrentInstalledProductCode.Length > 0);

            // Check if any internal versions was pre-installed.
            m_svd_InstallationStatus = InstallationState.APPLICATION_INSTALLED_IS_NEWER_VERSION; // install version because sv version not found.
            // Linear search for an exact string match of the installed version in
            // m_versionToBeInstalled. The same index i reads m_versionInternalVersionDetail, so
            // the two lists must be parallel and at least as long as count. Example: installed
            // "2.1" and list ["2.0","2.1"] give i = 1, and both previous-version fields take entry
            // 1. With nothing installed, currentInstalledVersion stays "".
            int count = m_versionToBeInstalled.Count;
            int i = 0;
            Boolean foundPrevInstallation = false;
            String currentInstalledVersion = "";
            if (m_isUninstallSelectVoiceDesktop)
            {
                currentInstalledVersion = m_svdCurrentInstalledVersion;
            }
            for (; i < count; i++)
            {
                if (currentInstalledVersion == m_versionToBeInstalled[i])
                {
                    m_prevOffcialReleaseVersion = m_versionToBeInstalled[i];
                    m_prevInternalReleaseVersion = m_versionInternalVersionDetail[i];

                    // Invoke is synchronous: the worker waits here until the UI thread has updated
                    // the label.
                    m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                    new Action(delegate ()
                    {
                        this.InstalledVersionLabel.Content = "Current Version: v" + m_prevOffcialReleaseVersion;
                        this.CurrentInstalledTextbox.Visibility = Visibility.Visible;

                    }));


                    foundPrevInstallation = true;
                    break;
                }
            }
            // update display
            m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                    new Action(delegate ()
                    {
                        // Reads m_svdCurrentInstalledVersion on the UI thread. The textbox is
                        // shown only when the registry returned a non-empty version.
                        if (m_svdCurrentInstalledVersion.Length > 0)
                        {
                            this.CurrentInstalledNP2Textbox.Text = m_svdCurrentInstalledVersion;
                            this.CurrentInstalledNP2Textbox.Visibility = Visibility.Visible;
                        }
                    }));


            // Update registry
            if ((foundPrevInstallation == false) && (m_isUninstallSelected == false))
            {
                // Check last save version
                if (m_isUninstallSelectVoiceDesktop)
                {
                    m_prevOffcialReleaseVersion = m_svdCurrentInstalledVersion;
                }
                m_prevInternalReleaseVersion = m_registryManager.ReadAndCreateRegistryMemberStrType("NavigateProPreviousInstalledInternalVersion", "Unknown");
            }

            // Plantronics
            m_plantronics_HUB_SDK_RUNTIME_InstallationStatus    = GetApplicationInstalledState(m_plantronics_HUB_SDK_RUNTIME, "3.24.53524.36336", false,
                                                                    m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCodeSearchStr, false,
                                                                   ref m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledVersion,
                                                                   ref m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCode);
            m_plantronics_HUB_SDK_Startup_InstallationStatus    = GetApplicationInstalledState(m_plantronics_HUB_SDK_Startup, "3.24.53524.36336", false,
                                                                    m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCodeSearchStr, false,
                                                                   ref m_plantronics_HUB_SDK_Startup_CurrentInstalledVersion,
                                                                   ref m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCode);
            m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus = GetApplicationInstalledState(m_plantronics_HUB_SDK_NATIVE_RUNTIME, "3.24.53524.36336", false,
                                                                    m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCodeSearchStr, false,
                                                                   ref m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledVersion,
                                                                   ref m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCode);
            m_plantronics_HUB_SOFTWARE_InstallationStatus       = GetApplicationInstalledState(m_plantronics_HUB_SOFTWARE, "3.24.53524.36336", false,
                                                                    m_plantronics_HUB_SOFTWARE_CurrentInstalledProductCodeSearchStr, false,
                                                                   ref m_plantronics_HUB_SOFTWARE_CurrentInstalledVersion,
                                                                   ref m_plantronics_HUB_SOFTWARE_CurrentInstalledProductCode);

            // vs2015
            if (Environment.Is64BitOperatingSystem)
            {
                // These lookups pass searchSubString = true, so the product-code search string is
                // matched as part of a registry entry rather than as a whole. On a 64-bit OS both
                // architecture variants are queried into the same fields, first x64 and then x86.
                m_vs2015Prerequisit_InstallationStatus = GetApplicationInstalledState(m_vs2015Prerequisit_x64, m_vs2015PrerequisitVersion, false,
                                                                    m_vs2015PrerequisitCurrentInstalledProductCodeSearchStr, true, 
                                                                   ref m_vs2015PrerequisitCurrentInstalledVersion,
                                                                   ref m_vs2015PrerequisitCurrentInstalledProductCode);
                m_vs2015Prerequisit_InstallationStatus = GetApplicationInstalledState(m_vs2015Prerequisit_x86, m_vs2015PrerequisitVersion, false,
                                                                    m_vs2015PrerequisitCurrentInstalledProductCodeSearchStr, true,
                                                                   ref m_vs2015PrerequisitCurrentInstalledVersion,
                                                                   ref m_vs2015PrerequisitCurrentInstalledProductCode);
            }
            else
            {
                m_vs2015Prerequisit_InstallationStatus = GetApplicationInstalledState(m_vs2015Prerequisit_x86, m_vs2015PrerequisitVersion, false,
                                                                    m_vs2015PrerequisitCurrentInstalledProductCodeSearchStr, true,
                                                                   ref m_vs2015PrerequisitCurrentInstalledVersion,
                                                                   ref m_vs2015PrerequisitCurrentInstalledProductCode);
            }


            // The "up to date" text is written unless the runtime compares as
            // APPLICATION_INSTALLED_IS_OLD_VERSION. The cleanup tick is shown in every case.
            m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                                 new Action(delegate ()
                                                 {
                                                     if (m_plantronics_HUB_SDK_RUNTIME_InstallationStatus != InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION)
                                                     {
                                                         this.InstallingPlantronicsSupports.Content = "Plantronics Support is up to date, version: " + "3.24.53524.36336";
                                                     }

                                                     this.CleaningupTick.Visibility = Visibility.Visible;
                                                 }));


            // These flags are flipped last, so any reader that sees "validated" also sees every
            // status field filled in above.
            m_isValidatingInstallation = false;
            m_isValidatedInstallation = true;
        }

        /// <summary>
        /// Asks m_registryManager.GetVersion for the version registered under nameInstalledAppl.
        /// GetVersion fills productCode through ref, and the version is copied out to
        /// currentVersionInstalled. An empty version gives APPLICATION_NOT_INSTALLED; otherwise
        /// CompareVersion decides the result. Example: "" returns NOT_INSTALLED without calling
        /// CompareVersion, while "1.0" against "2.0" returns whatever CompareVersion reports for
        /// that pair.
        /// </summary>
        public InstallationState GetApplicationInstalledState(string nameInstalledAppl, string versionToBeInstalled, Boolean is32BitSubkey,
                                                        string productcCodeSearchStr, Boolean searchSubString,
                                                        ref string currentVersionInstalled,
                                                        ref string productCode)
        {
            InstallationState state = InstallationState.APPLICATION_UNKNOWN_STATE;

            string currentInstalledVersion = m_registryManager.GetVersion(nameInstalledAppl, is32BitSubkey, 
                                                                        productcCodeSearchStr, searchSubString, 
                                                                        ref productCode);
            currentVersionInstalled = currentInstalledVersion;
            if (currentInstalledVersion.Length == 0)
            {
                state = InstallationState.APPLICATION_NOT_INSTALLED;
            }
            else
            {
                state = m_registryManager.CompareVersion(currentInstalledVersion, versionToBeInstalled);
            }

            return state;
        }

        /// <summary>
        /// Same decision as GetApplicationInstalledState, but for a version string the caller
        /// already has, so no registry lookup is made.
        /// </summary>
        private InstallationState ValidateVersionBetweenInstallAndNewInstall(string currentinstalledVersion,
                                                                             string newVersionToBeInstalled)
        {
            InstallationState state = InstallationState.APPLICATION_UNKNOWN_STATE;
             if (currentinstalledVersion.Length == 0)
            {
                state = InstallationState.APPLICATION_NOT_INSTALLED;
            }
            else
            {
                state = m_registryManager.CompareVersion(currentinstalledVersion, newVersionToBeInstalled);
            }

            return state;
        }

        // ---------------------------------------------------------------
        // ---------------------------------------------------------------

        public void StartInstallation()
        {
            // The main application's status is set to APPLICATION_INSTALLED_IS_NEWER_VERSION
            // before any step runs, whatever validation stored.
            m_svd_InstallationStatus = InstallationState.APPLICATION_INSTALLED_IS_NEWER_VERSION;

            // Swaps the validation spinner for its tick. Because this touches controls, the method
            // must be called on the UI thread.
            ValidateInstalledApplicationCircularProgressBar.Visibility = Visibility.Collapsed;
            ValidateInstalledApplicationTick.Visibility                = Visibility.Visible;

            // proceedNextInstallationStep acts on m_installationState, so the state must be set to
            // the Plantronics uninstall step before that call.
            m_installationState = Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT;
            // The "installing" registry flag is written before the first step starts.
            m_registryManager.WriteRegistry("NavigateProInstalling", 1);

            proceedNextInstallationStep();

            // waiting..
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(DoWork_WaitForInstallationComplete);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DoWork_CompletedInstallation);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Starts from the same first state as StartInstallation but calls
        /// InstallOnlyPlantronicsSuport instead. It writes no registry flag and changes no
        /// validation controls.
        /// </summary>
        public void StartOnlyPlantronicsSuportInstallation()
        {
           m_installationState = Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT;

            InstallOnlyPlantronicsSuport();

            // waiting..
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(DoWork_WaitForInstallationComplete);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DoWork_CompletedInstallation);
            worker.RunWorkerAsync();
        }
    }
}
