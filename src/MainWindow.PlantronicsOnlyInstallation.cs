/*
 * Drives the install or removal of headset support as a resumable state machine held in
 * m_installationState, then finishes the run. Each call to InstallOnlyPlantronicsSuport moves
 * through states in one loop until a case sets bInstallCompleted, which cases do after starting an
 * uninstall, install, save, restore or cleanup call, and it stores the state to resume from for
 * the next call. When the CLEANING_UP or INSTALL_USER_LOGIN_INFORMATION state sets
 * m_installationCompletedSignalEvent, DoWork_WaitForInstallationComplete stops blocking, and
 * DoWork_CompletedInstallation records the result in the registry and then exits the process or
 * leaves the window open. InstallWindowErrorReport and InstallUserInfoCsvFile are steps called
 * from those two final states.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Path = System.IO.Path;
using System.Security;
using System.Management;
using System.Threading.Tasks;
using System.ComponentModel;
using Timer = System.Windows.Threading.DispatcherTimer;
using System.Threading;
using System.Runtime.Remoting.Contexts;
using System.Runtime.CompilerServices;
using System.IO.Compression;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs one case per state in a loop until a case sets bInstallCompleted; a case that
        /// leaves it false falls through to the stored next state in the same call. Each case
        /// writes the state to resume from into m_installationState, so the next call picks up
        /// there. Progress values set along the way are 10, 15, 20, 30, 40, 50, 70, 90 and 100.
        /// Exceptions from the called steps are not caught here, except in
        /// INSTALL_USER_LOGIN_INFORMATION.
        /// </summary>
        public void InstallOnlyPlantronicsSuport()
        {
            // Holds the label of the state handled in this pass for the log line at the end of the
            // loop; cases that don't set it log the previous label again.
            string debug = "";
            bool bInstallCompleted = false;

            // bInstallCompleted is false every time a case starts, because the loop only repeats
            // while it is false, so a branch that never assigns it lets the loop go straight on
            // with whatever state was stored.
            while (!bInstallCompleted)
            {
                switch (m_installationState)
                {
                    // Entry state for removing headset support. The next state is set first. When
                    // support is being added and the startup SDK is missing or old, the state is
                    // put back to this entry state, the uninstall is started and the call ends.
                    // Otherwise the loop goes on in the same call into the
                    // UNINSTALLING_PLANTRONICES_SpokesSDKStartup case, which starts the same
                    // uninstall.
                    case Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT:
                        debug = m_installationState.ToString();
                        m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup;
                        bInstallCompleted = false;

                        if (m_addPlantronicsSupport == true)
                        {
                            if (m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION ||
                                m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED)
                            {
                                m_installationState = Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT;
                                UninstallAllPlantronicsSupport();
                                // The status text is built after the reset, so it names
                                // START_UNINSTALL_ALL_PLANTRONICS_SUPPORT.
                                m_installingstatus = "Uninstalling Plantronics SDK phase: " + m_installationState.ToString();

                                bInstallCompleted = true;
                            }
                        }
                        break;

                    // Both uninstall phases start the same uninstall and leave m_installationState
                    // unchanged, so moving on to another phase depends on the state being changed
                    // outside this method before the next call; otherwise this case runs again.
                    case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup:
                    case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKRuntime:
                        debug = "Uninstalling Plantronics SDK phase: " + m_installationState.ToString();
                        UninstallAllPlantronicsSupport();
                        bInstallCompleted = true;
                        break;

                    // The last uninstall phase does no work of its own: it moves to
                    // START_INSTALLATION and keeps looping, so the installation starts in the same
                    // call.
                    case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKNativeRuntime:
                        debug = "Uninstalling Plantronics SDK phase: " + m_installationState.ToString();
                        m_installationState = Enum_InstallationState.START_INSTALLATION;
                        bInstallCompleted = false;
                        break;

                    case Enum_InstallationState.START_INSTALLATION:
                        {
                            debug = "START_INSTALLATION";
                            // Directory.SetCurrentDirectory throws if
                            // m_installationFullPathSubDirectory does not exist, and nothing here
                            // catches it, so the call stops with the state still at
                            // START_INSTALLATION.
                            Directory.SetCurrentDirectory(m_installationFullPathSubDirectory);
                            //Setting up local & shared resources
                            ProgressString += GetCurrentWorkingDirectory() + "\n";

                            SetupReferencesToIntallationDirectory();

                            // The next state is stored before ChangeWorkingDirectoryToInstallation
                            // is called, so the following call resumes at
                            // CHANGE_TO_INSTALLATION_DIRECTORY and logs the resulting paths.
                            m_installationState = Enum_InstallationState.CHANGE_TO_INSTALLATION_DIRECTORY;
                            ChangeWorkingDirectoryToInstallation();

                            bInstallCompleted = true;
                        }
                        break;

                    case Enum_InstallationState.CHANGE_TO_INSTALLATION_DIRECTORY:
                        ProgressString += "CHANGE_TO_INSTALLATION_DIRECTORY - completed\n";
                        ProgressString += GetCurrentWorkingDirectory() + "\n";
                        ProgressString += m_workingdirectory + "\n";
                        ProgressString += m_plantronicsDirectory + "\n";
                        ProgressString += m_userPreferenceFile + "\n";

                        debug = "CHANGE_TO_INSTALLATION_DIRECTORY";
                        SavingUserPreferences.Visibility = Visibility.Visible;

                        //Migrate User Preference
                        m_installationState = Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_1;
                        m_installingstatus = "Saving User Preferences in Navigate 1...";

                        // Preferences are migrated only after an earlier completed install. When
                        // m_wasPrevInstalledCompleted is false, the loop runs on through
                        // SAVING_USER_PREFERENCE_NAVIGATE_1, which also skips its save, and into
                        // SAVING_USER_PREFERENCE_NAVIGATE_PRO in the same call.
                        if (m_wasPrevInstalledCompleted == true)
                        {
                            // m_debugExecSequenceNumber is set to 20, 21, 22, 23 or 24 before each
                            // DebugShowWindowsMessagebox call, marking how far this case got.
                            m_debugExecSequenceNumber = 20;
                            DebugShowWindowsMessagebox("m_wasPrevInstalledCompleted == true \n");

                            m_debugExecSequenceNumber = 21;
                            DebugShowWindowsMessagebox("Start MigrateUserPrefToSelectVoiceDesktop() == true \n");
                            MigrateUserPrefToSelectVoiceDesktop();

                            m_debugExecSequenceNumber = 22;
                            DebugShowWindowsMessagebox("Start SaveUsersProfileInNavigate_1() == true \n");
                            SaveUsersProfileInNavigate_1();

                            m_debugExecSequenceNumber = 23;
                            DebugShowWindowsMessagebox("Done SaveUsersProfileInNavigate_1() == true \n");
                            bInstallCompleted = true;
                        }
                        else
                        {
                            m_debugExecSequenceNumber = 24;
                            DebugShowWindowsMessagebox("m_wasPrevInstalledCompleted == false \n");
                            bInstallCompleted = false;
                        }

                        break;


                    case Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_1:

                        {
                            debug = "SAVING_USER_PREFERENCE_NAVIGATE_1";
                            //Migrate User Preference
                            m_installationState = Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_PRO;
                            m_installingstatus = "Saving User Preferences in Navigate Pro ...";

                            // Same flag as the previous case: with a completed earlier install the
                            // second profile is saved at progress 10 and the call ends; otherwise
                            // the loop continues.
                            if (m_wasPrevInstalledCompleted == true)
                            {
                                SavingUserPreferencesTick.Visibility = Visibility.Visible;
                                ProgressStatus.Value = 10;
                                SaveUsersProfileInNavigatePro();
                                bInstallCompleted = true;
                            }
                            else
                            {
                                bInstallCompleted = false;
                            }
                            break;
                        }

                    case Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_PRO:
                        {
                            debug = "SAVING_USER_PREFERENCE_NAVIGATE_PRO";
                            SavingUserPreferencesTick.Visibility = Visibility.Visible;
                            ProgressStatus.Value = 15;

                            // Three paths: adding support starts the startup SDK install, removing
                            // support starts its uninstall, and neither jumps straight to the
                            // native runtime stage at progress 40.
                            if (m_addPlantronicsSupport == true)
                            {
                                UninstallCurrentNavigatePro.Visibility = Visibility.Visible;
                                if (m_isUnstalledNavigatePRo == true)
                                {
                                    UninstallCurrentavigateProTick.Visibility = Visibility.Visible;
                                }
                                UninstallCurrentNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;

                                // The state is set before the version check, so both the install
                                // path and the up-to-date path continue from
                                // INSTALLING_PLANTRONICES_SpokesSDKStartup.
                                m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup;
                                InstallingPlantronicsSupports.Visibility = Visibility.Visible;

                                //install spokes sdk
                                if (m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION ||
                                    m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED)
                                {
                                    // The SDK is installed only when it is missing or older;
                                    // m_isInstalledPlantronics records that an install was started
                                    // so the native runtime stage can show the tick.
                                    m_installingstatus = "Installing Plantronics headsets support ...";
                                    StatusTextBox.Content = m_installingstatus;
                                    InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                    InstallPlantroniceSupportSpokesSDKStartup();
                                    m_isInstalledPlantronics = true;
                                    bInstallCompleted = true;
                                }
                                else
                                {
                                    // Already up to date: nothing is started,
                                    // m_isInstalledPlantronics is cleared so the later label says
                                    // up to date, and the loop moves on to the runtime stage at
                                    // once.
                                    InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;
                                    //Version bundled  is current then already upto date

                                    m_isInstalledPlantronics = false;
                                    bInstallCompleted = false;
                                }
                            }
                            else if (m_removePlantronicsSupport == true)
                            {
                                // The uninstall is started unless the recorded status equals
                                // APPLICATION_NOT_INSTALLED and also equals 0; every other status
                                // starts it. This branch does not change m_installationState.
                                if (!(m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED &&
                                    m_plantronics_HUB_SDK_Startup_InstallationStatus == 0))
                                {
                                    m_installingstatus = "Uninstalling Plantronics Hub headsets support ...";
                                    StatusTextBox.Content = m_installingstatus;
                                    InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                    UnInstallPlantroniceSupportSpokesSDKStartup();
                                    m_isInstalledPlantronics = true;
                                    bInstallCompleted = true;
                                }
                                else
                                {
                                    InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;

                                    m_isInstalledPlantronics = false;
                                    bInstallCompleted = false;
                                }
                            }
                            else
                            {
                                // With neither add nor remove requested, the SDK stages are
                                // skipped: the state jumps to
                                // INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime and that case
                                // runs in the same call.
                                ProgressStatus.Value = 40;
                                debug = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesRuntime";
                                m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime;
                                bInstallCompleted = false;
                            }
                            break;
                        }
                    // Shows the uninstall tick when m_isUnstalledNavigatePRo is set and hides its
                    // spinner, then follows the same add and remove rules as
                    // SAVING_USER_PREFERENCE_NAVIGATE_PRO, with the state always set to
                    // INSTALLING_PLANTRONICES_SpokesSDKStartup first.
                    case Enum_InstallationState.UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP:
                        ProgressStatus.Value = 20;
                        debug = "UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP";

                        if (m_isUnstalledNavigatePRo == true)
                        {
                            UninstallCurrentavigateProTick.Visibility = Visibility.Visible;
                        }
                        UninstallCurrentNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;

                        InstallingPlantronicsSupports.Visibility = Visibility.Visible;

                        m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup;

                        // When adding and the startup SDK is current, no branch sets
                        // bInstallCompleted, so it stays false and the loop goes on to the runtime
                        // stage; the spinner is not hidden on that path.
                        if (m_addPlantronicsSupport == true)
                        {
                            if (m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION ||
                                m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED)
                            {
                                m_installingstatus = "Installing HUB_SDK_Startup Plantronics Hub headsets support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                InstallPlantroniceSupportSpokesSDKStartup();
                                m_isInstalledPlantronics = true;
                                bInstallCompleted = true;
                            }
                        }
                        else if (m_removePlantronicsSupport == true)
                        {
                            if (!(m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED &&
                                m_plantronics_HUB_SDK_Startup_InstallationStatus == 0))
                            {
                                m_installingstatus = "Uninstalling HUB_SDK_Startup Plantronics Hub headsets support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                UnInstallPlantroniceSupportSpokesSDKStartup();
                                m_isInstalledPlantronics = true;
                                bInstallCompleted = true;
                            }
                        }
                        else
                        {
                            // Neither adding nor removing: the spinner is hidden and the loop
                            // continues into the SDK stages, which then start nothing either.
                            InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;

                            m_isInstalledPlantronics = false;
                            bInstallCompleted = false;
                        }

                        break;

                    // Each INSTALLING_ state names the component started last, so this case starts
                    // the next one, the SDK runtime. Example: after the startup SDK install was
                    // started, the next call lands here, sets progress 30, stores
                    // INSTALLING_PLANTRONICES_SpokesSDKRuntime and starts the runtime install.
                    case Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup:
                        ProgressStatus.Value = 30;
                        debug = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesStartup";
                        m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKRuntime;

                        if (m_addPlantronicsSupport == true)
                        {
                            // Skipped when the runtime is already current, in which case the loop
                            // goes straight on to the native runtime stage.
                            if (m_plantronics_HUB_SDK_RUNTIME_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION ||
                                m_plantronics_HUB_SDK_RUNTIME_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED)
                            {
                                m_installingstatus = "Installing HUB_SDK_RUNTIME Plantronics headsets Hub SDK Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallPlantroniceSupportSpokesSDKRuntime();
                                bInstallCompleted = true;
                            }
                        }
                        else if (m_removePlantronicsSupport == true)
                        {
                            // Same removal test as for the startup SDK, applied to the runtime
                            // status.
                            if (!(m_plantronics_HUB_SDK_RUNTIME_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED &&
                                m_plantronics_HUB_SDK_RUNTIME_InstallationStatus == 0))
                            {
                                m_installingstatus = "Uninstalling HUB_SDK_RUNTIME Plantronics headsets Hub SDK Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                UnInstallPlantroniceSupportSpokesSDKRuntime();
                                bInstallCompleted = true;
                            }
                        }

                        break;
                    // Starts the native runtime install or uninstall by the same rules, then
                    // stores the native runtime state so the next pass reports the result.
                    case Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKRuntime:
                        ProgressStatus.Value = 40;
                        debug = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesRuntime";
                        m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime;

                        if (m_addPlantronicsSupport == true)
                        {
                            if (m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION ||
                                m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED)
                            {
                                m_installingstatus = "Installing HUB_SDK_NATIVE_RUNTIME Plantronics headsets Spokes SDK Native Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallPlantroniceSupportSpokesSDKNativeRuntime();
                                bInstallCompleted = true;
                            }
                        }
                        else if (m_removePlantronicsSupport == true)
                        {
                            if (!(m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED &&
                                m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus == 0))
                            {
                                m_installingstatus = "Uninstalling HUB_SDK_NATIVE_RUNTIME Plantronics headsets Spokes SDK Native Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                UnInstallPlantroniceSupportSpokesSDKNativeRuntime();
                                bInstallCompleted = true;
                            }
                        }

                        break;

                    // Reports the headset support result and shows the next product row with its
                    // spinner, then keeps looping into RESTORING_USER_PREFEFERNCES_NAVIGATE_1 in
                    // the same call, which hides that spinner again.
                    case Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime:
                        ProgressStatus.Value = 50;
                        m_installationState = Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_1;
                        debug = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesNativeRuntime";

                        InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;
                        if (m_isInstalledPlantronics == true)
                        {
                            InstallingPlantronicsSupportsTick.Visibility = Visibility.Visible;
                            // The version in both labels is fixed text and is not read from the
                            // installed component.
                            InstallingPlantronicsSupports.Content = "Plantronics HUB_SDK_NATIVE_RUNTIME Support is installed, version: 3.24.53524.36336";
                        }
                        else
                        {
                            InstallingPlantronicsSupports.Content = "Plantronics HUB_SDK_NATIVE_RUNTIME Support is already upto date version: 3.24.53524.36336";
                        }
                        InstallingNavigatePro.Visibility = Visibility.Visible;

                        //Installing NavigatePro ...
                        InstallingNavigateProCircularProgressBar.Visibility = Visibility.Visible;
                        bInstallCompleted = false;
                        break;

                    // Shows the product install result from m_isInstalledNavigatePro and
                    // m_svdVersion, then starts restoring the first profile; the call ends once
                    // RestoreUsersProfileNavigate1 returns.
                    case Enum_InstallationState.INSTALLING_NEW_SELECTVOICEDESKTOP:
                        ProgressStatus.Value = 70;
                        debug = "INSTALLING_NEW_SELECTVOICEDESKTOP";

                        InstallingNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;
                        if (m_isInstalledNavigatePro == true)
                        {
                            InstallingNavigateProTick.Visibility = Visibility.Visible;
                            InstallingNavigatePro.Content = "Installing NavigatePro v" + m_svdVersion;
                        }
                        else
                        {
                            InstallingNavigatePro.Content = "Already installed NavigatePro v" + m_svdVersion;
                        }

                        RestoringUserPreferences.Visibility = Visibility.Visible;
                        m_installingstatus = "Restoring Navigate 1 User Preferences ...";
                        StatusTextBox.Content = m_installingstatus;
                        // The state is stored as RESTORING_USER_PREFEFERNCES_NAVIGATE_1, so the
                        // next call goes on to the second profile restore.
                        m_installationState = Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_1;
                        if (RestoreUsersProfileNavigate1() == true)
                        {
                            bInstallCompleted = true;
                        }
                        else
                        {
                            bInstallCompleted = false;
                        }
                        bInstallCompleted = true;
                        break;

                    // Restores the second profile and ends the call; the next call marks the
                    // restore step done at progress 90.
                    case Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_1:
                        ProgressStatus.Value = 70;
                        m_installingstatus = "Restoring Navigate Pro User Preferences ...";
                        StatusTextBox.Content = m_installingstatus;

                        debug = "RESTORING_USER_PREFEFERNCES_NAVIGATE_1";

                        InstallingNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;
                        m_installationState = Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO;

                        RestoreUsersProfileNavigatePro();

                        bInstallCompleted = true;
                        break;

                    case Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO:
                        ProgressStatus.Value = 90;
                        debug = "RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO";

                        RestoringUserPreferencesTick.Visibility = Visibility.Visible;
                        Cleaningup.Visibility = Visibility.Visible;

                        m_installationState = Enum_InstallationState.CLEANING_UP;

                        m_installingstatus = "Cleaning up ...";
                        StatusTextBox.Content = m_installingstatus;

                        // Cleanup runs here, but the registry and error report settings are
                        // written by the CLEANING_UP case on the next call.
                        Cleanup();
                        bInstallCompleted = true;

                        break;
                    case Enum_InstallationState.CLEANING_UP:
                        ProgressString += "Setting up MultiInstances in Registry Local Machine \n\n";
                        // Any stored value other than the string "0" counts as enabled. Example: a
                        // stored 1 is left alone on a server platform, while on any other platform
                        // it is rewritten to 0.
                        bool isMultiInstances = m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("MultipleInstances", 0, false) == "0" ? false : true;
                        // Server platforms need MultipleInstances set to 1, other platforms need
                        // 0; the value is written only when it differs.
                        if (m_isServerPlatform == true)
                        {
                            if (!isMultiInstances)
                            {
                                m_registryManager.WriteRegistryToLocalMachineSetting("MultipleInstances", 1, false);
                            }
                        }
                        else
                        {
                            if (isMultiInstances)
                            {
                                m_registryManager.WriteRegistryToLocalMachineSetting("MultipleInstances", 0, false);
                            }
                        }

                        // Progress reaches 100 only after InstallWindowErrorReport returns; if it
                        // throws, the completion event is not set.
                        InstallWindowErrorReport();
                        
                        ProgressStatus.Value = 100;
                        debug = "CLEANING_UP";
                        CleaningupTick.Visibility = Visibility.Visible;

                        // With user login information requested, the event is left unset and the
                        // loop continues into INSTALL_USER_LOGIN_INFORMATION, which sets it;
                        // otherwise the event is set here and the waiting worker is released.
                        if (m_isInstallUserInfo == true)
                        {
                            m_installationState = Enum_InstallationState.INSTALL_USER_LOGIN_INFORMATION;
                            bInstallCompleted = false;
                        }
                        else
                        {   
                            m_installationCompletedSignalEvent.Set();
                            bInstallCompleted = true;
                        }

                        break;
                    case Enum_InstallationState.INSTALL_USER_LOGIN_INFORMATION:
                        // The state goes back to CLEANING_UP before the work, so a later call
                        // would rerun the registry and error report settings rather than this
                        // case.
                        m_installationState = Enum_InstallationState.CLEANING_UP;
                        m_installingstatus = "Installing User Login information to Windows Users profile ...";
                        StatusTextBox.Content = m_installingstatus;
                        // A failure in InstallUserInfoCsvFile only shows the cross and adds the
                        // message to ProgressString; m_isInstallationFailed is not touched and the
                        // completion event is still set below.
                        try
                        {
                            InstallUserInfoCsvFile();
                            InstallUserLoginInfoTick.Visibility = Visibility.Visible;
                        }
                        catch (Exception e)
                        {
                            ProgressString += e.Message + "\n\n";
                            InstallUserLoginInfoCross.Visibility = Visibility.Visible;
                        }
                        m_installationCompletedSignalEvent.Set();

                        m_installingstatus = "Installation Complete ...";
                        StatusTextBox.Content = m_installingstatus;

                        bInstallCompleted = true;
                        break;
                    // Stored after the product has been launched; a call that lands here only
                    // shows the completion text and ends.
                    case Enum_InstallationState.LAUNCH_NAVIGATE_PRO:
                        m_installingstatus = "Installation Complete ...";
                        StatusTextBox.Content = m_installingstatus;
                        bInstallCompleted = true;
                        break;
                    case Enum_InstallationState.IDLE:
                    case Enum_InstallationState.DOWNLOADING_INSTALLATION_FILE:
                    case Enum_InstallationState.DOWNLOADING_INSTALLATION_FILE_DONE:
                        break;
                }
                // Written once per loop pass, so a call that runs through several states logs one
                // line for each.
                ProgressString += debug + " complete\n";
            }
        }

        /// <summary>
        /// BackgroundWorker DoWork handler: blocks its worker thread until
        /// m_installationCompletedSignalEvent is set, as the CLEANING_UP and
        /// INSTALL_USER_LOGIN_INFORMATION states do, so RunWorkerCompleted, and with it
        /// DoWork_CompletedInstallation, fires only after that point.
        /// </summary>
        public void DoWork_WaitForInstallationComplete(object sender, DoWorkEventArgs e)
        {
            m_installationCompletedSignalEvent.WaitOne();
        }

        /// <summary>
        /// RunWorkerCompleted handler for that wait. It sets control properties directly, which
        /// needs the window's thread; BackgroundWorker raises this event on the thread that called
        /// RunWorkerAsync when that thread has a synchronization context. A quit request exits with
        /// code 5, a command-line run exits with 0 or INSTALLATION_FAILED, a successful interactive
        /// run with launch requested exits with 0, and any other interactive run returns with the
        /// window showing Close.
        /// </summary>
        public void DoWork_CompletedInstallation(object sender, RunWorkerCompletedEventArgs e)
        {
            m_isInstallationCompleted = true;
            AllowWindowsRestart();

            // m_isQuitRequested on the download manager is reported as a failed download of the
            // installation file; otherwise the run is recorded as finished in the registry.
            if (!m_downloadManager.m_isQuitRequested)
            {
                CancelInstallButton.Content = "Close";
                StatusTextBox.Content = "Installation Complete";
                StatusTextBox.Width = 380;
                ShortDetailInstallCircularProgressBar.Visibility = Visibility.Collapsed;

                // The previous release versions are written only when m_isInstalledNavigatePro
                // shows the product itself was installed in this run.
                if (m_isInstalledNavigatePro == true)
                {
                    m_registryManager.WriteRegistry("NavigateProPreviousInstalledOfficialVersion", m_prevOffcialReleaseVersion);
                    m_registryManager.WriteRegistry("NavigateProPreviousInstalledInternalVersion", m_prevInternalReleaseVersion);
                }
                // NavigateProInstalling is cleared and NavigateProNewInstallation set to 1, and
                // UpdatesAutoCheckNotAllow is set to 0 so update checks are allowed again.
                m_registryManager.WriteRegistry("NavigateProInstalling", 0);
                m_registryManager.WriteRegistry("NavigateProNewInstallation", 1);

                m_registryManager.WriteRegistry("UpdatesAutoCheckNotAllow", 0);   //allow updates a check 
            }
            else
            {
                ConsoleWriteError(ErrorCode.FAIL_IN_DOWNLOADING_INSTALLATION_FILE.ToString() + " - Fail to download Installation file");
                if (m_installFromCommandline)
                {
                    // A command-line run gets a synthesized Enter key press through keybd_event
                    // before the exit, as on the success path below.
                    keybd_event(VK_RETURN, 0, KEYEVENTF_EXTENDEDKEY, 0);
                }
                // Exit code 5 marks the download failure; the code after this branch is never
                // reached in that case.
                Environment.Exit(5);
            }

            // A command-line install always exits here after the Enter key press, with code 0 on
            // success and INSTALLATION_FAILED otherwise. The interactive code below only runs for
            // installs not started from the command line.
            if (m_installFromCommandline)
            {
                if (m_isInstallationFailed)
                    ConsoleWriteError(ErrorCode.INSTALLATION_FAILED.ToString());
                else
                    ConsoleWriteOutput("Installation success");
                // The icon cache refresh and optional launch happen only for a successful install
                // in the first instance.
                if (!m_isInstallationFailed && m_isFirstInstance)
                {
                    RefreshIconCache();

                    if (m_isLaunchNavigateProOnCompleteInstallation)
                    {
                        LaunchSelectVoiceDesktop();
                        m_installationState = Enum_InstallationState.LAUNCH_NAVIGATE_PRO;
                    }
                }
                keybd_event(VK_RETURN, 0, KEYEVENTF_EXTENDEDKEY, 0);
                Environment.Exit(m_isInstallationFailed ? (int)ErrorCode.INSTALLATION_FAILED : 0);
            }

            // Interactive runs only. On failure the error is written and the window stays open. On
            // success without m_isLaunchNavigateProOnCompleteInstallation the method just returns,
            // leaving the Close button to end the run.
            if (!m_isInstallationFailed)
            {
                ConsoleWriteOutput("Installation completed Successfully");
                if (m_isLaunchNavigateProOnCompleteInstallation)
                {
                    m_registryManager.WriteRegistry("NavigateProNewInstallation", 1);
                    // When both flags are set, one trailing CRLF is put back onto UserPrefIfMac
                    // and m_restoreNewLine is cleared so it is added only once. Example: a stored
                    // "abc" is written back as "abc\r\n"; with "0" passed as the default, a
                    // missing value becomes "0\r\n".
                    if (m_restoreNewLine == true && m_prefIfMacValueHasNewLine == true)
                    {
                        m_restoreNewLine = false;
                        string userPrefIfMac = m_registryManager.ReadAndCreateRegistryMemberStrType("UserPrefIfMac", "0");
                        userPrefIfMac = userPrefIfMac + "\r\n";
                        m_registryManager.WriteRegistry("UserPrefIfMac", userPrefIfMac);
                    }
                    RefreshIconCache();
                    // With m_isAutoInstall the product is launched without asking; otherwise the
                    // user chooses in a message box, and either answer ends with the process exit
                    // below.
                    if (m_isAutoInstall == false)
                    {
                        if (MessageBox.Show(this, "Installer will quit.\n\nLaunch SelectVoice Desktop?",
                            "Installation complete", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            // The launch is started here, and the process exits just after.
                            LaunchSelectVoiceDesktop();
                            m_installationState = Enum_InstallationState.LAUNCH_NAVIGATE_PRO;
                        }
                        else
                        {
                            m_isLaunchNavigateProOnCompleteInstallation = false;
                        }
                    }
                    else
                    {
                        LaunchSelectVoiceDesktop();
                        m_installationState = Enum_InstallationState.LAUNCH_NAVIGATE_PRO;
                    }
                    // Exit code 0 ends the process whether or not the product was launched.
                    Environment.Exit(0);
                }
            }
            else
            {
                ConsoleWriteError(ErrorCode.INSTALLATION_FAILED.ToString());
            }
        }

        /// <summary>
        /// Writes three dump settings through m_registryManager, but only when reading DumpCount
        /// throws; if the read succeeds, the existing settings are kept whatever their values. The
        /// folder string is passed with the %LOCALAPPDATA% token as it is.
        /// </summary>
        public void InstallWindowErrorReport()
        {
            bool IsReadRegistrFromWindowErrorReportSetting = false;
            try
            {
                // The read result is discarded; only whether the read throws decides if the
                // settings are written.
                m_registryManager.ReadRegistrFromWindowErrorReportSetting("DumpCount", false);
                IsReadRegistrFromWindowErrorReportSetting = true;
            }
            catch (Exception)
            {
                IsReadRegistrFromWindowErrorReportSetting = false;
            }

            if (IsReadRegistrFromWindowErrorReportSetting == false)
            {
                m_registryManager.WriteRegistryToWIndowErrorReportDumpSetting("DumpCount", 3, false);
                m_registryManager.WriteRegistryToWIndowErrorReportDumpSetting("DumpType", 2, false);
                m_registryManager.WriteRegistryToWIndowErrorReportDumpSetting("DumpFolder", @"%LOCALAPPDATA%\NavigateSfb\CrashDumps", false);
            }
        }
        /// <summary>
        /// Reads the CSV file named by m_userInfoFilename and writes a UserInfo.txt for each listed
        /// Windows user under that user's profile folder. The first line is the header that picks
        /// the columns; each later non-empty line is one user. A user whose profile folder is
        /// missing is skipped silently, while a denied Roaming folder or a missing import file asks
        /// whether to continue, and No aborts the whole run by throwing. Nothing happens if the CSV
        /// file does not exist.
        /// </summary>
        public void InstallUserInfoCsvFile()
        {
            string strTemp = "";
            string strOutputFileRoaming = "";
            try
            {
                bool IsSavedUserProfile = false;
                // The parent of Roaming AppData is the profile's AppData folder, and the text up
                // to and including the last "Users" is kept as the root of all profiles. Example:
                // "C:\Users\someone\AppData" gives iPos 8 and staticPath "C:\Users". Without
                // "Users" in the path, LastIndexOf gives -1 and only the first four characters are
                // kept.
                string sCurrentUser = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
                int iPos = sCurrentUser.LastIndexOf("Users") + 5;
                string staticPath = sCurrentUser.Substring(0, iPos);

                string sFilePath = m_userInfoFilename;
                if (File.Exists(sFilePath))
                {
                    bool bIsSet = false;
                    string strUserProfilesRoamingPath = "";

                    // The 1000-slot array is only used by the fallback reader below; slots it
                    // doesn't fill stay null, which is why the row loop stops at the first null.
                    string[] text = new string[1000];
                    try
                    {
                        // If ReadAllLines fails, for example because another process holds the
                        // file open for writing, the file is read again with FileShare.ReadWrite.
                        text = File.ReadAllLines(sFilePath);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            FileStream fs = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            using (StreamReader reader = new StreamReader(fs))
                            {
                                int temp = 0;
                                string temptext;
                                while ((temptext = reader.ReadLine()) != null)
                                {
                                    text[temp] = temptext;
                                    temp++;
                                }
                                reader.Close();
                            }
                            fs.Close();
                        }
                        catch (Exception e)
                        {
                            // If the fallback also fails, the error is shown and processing goes
                            // on with the unfilled array, so text[0] is null and the header split
                            // throws, which the outer catch turns into the thrown message.
                            System.Windows.MessageBox.Show(e.Message + "\n" + e.StackTrace + "\n" + strTemp + "\n" + strOutputFileRoaming + "n", "Fails to open file: " + sFilePath, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                    }
                    // Column positions default to 0 to 5 in this order and are replaced by the
                    // position of an exact, case-sensitive header match; a header that is not
                    // found keeps its default.
                    int iWindowsUsername = 0;
                    int iImportFile = 1;
                    int iPartnerPhomeNumber = 2;
                    int iPartnerPhomeCode = 3;
                    int iSoftwarePhomeNumber = 4;
                    int iSoftwarePhomeCode = 5;

                    int i = 0;
                    // Example: the header "Import file,Windows User,Partner Hot Desk Number" sets
                    // iImportFile to 0, iWindowsUsername to 1 and iPartnerPhomeNumber to 2, while
                    // the other three keep their defaults 3, 4 and 5.
                    foreach (string line in text[0].Split(','))
                    {
                        if (line == "Windows User")
                            iWindowsUsername = i;
                        else if (line == "Import file")
                            iImportFile = i;
                        else if (line == "Partner Hot Desk Number")
                            iPartnerPhomeNumber = i;
                        else if (line == "Partner Hot Desk Code")
                            iPartnerPhomeCode = i;
                        else if (line == "Softphone Hot Desk Number")
                            iSoftwarePhomeNumber = i;
                        else if (line == "Softphone Hot Desk Code")
                            iSoftwarePhomeCode = i;
                        i++;
                    }

                    string strLine = "";
                    // Row 0 is the header, so data starts at 1; empty lines are skipped.
                    for (int j = 1; j < text.Length; j++)
                    {
                        if (text[j] == null)
                            break;
                        strLine = text[j];
                        if (strLine.Length > 0)
                        {
                            string strUserInfoFileText = "";
                            string strOutputFile = "";
                            string strUserInfo = "";
                            string strUserInfoRoaming = "";

                            // Fields are split on every comma with no quote handling, so a value
                            // containing a comma shifts the later columns; a row with fewer fields
                            // than a chosen column throws IndexOutOfRangeException, which ends the
                            // run through the outer catch.
                            string[] split = strLine.Split(',');
                            string strFileName = split[iWindowsUsername];
                            // Only users with an existing profile folder under the root get a
                            // file; other rows are skipped without a message.
                            strTemp = staticPath + "\\" + strFileName;
                            if (Directory.Exists(strTemp))
                            {
                                // Each user's Roaming copy starts off, so it is never written to
                                // the file of a user before.
                                bIsSet = false;
                                strUserInfoRoaming = strTemp + @"\AppData\Roaming";
                                if (Directory.Exists(strUserInfoRoaming))
                                {
                                    try
                                    {
                                        // GetAccessControl serves as an access probe on the
                                        // Roaming folder; only when it succeeds is the Roaming
                                        // UserInfo.txt also written.
                                        Directory.GetAccessControl(strUserInfoRoaming);
                                        bIsSet = true;
                                        strUserProfilesRoamingPath = strUserInfoRoaming + @"\NavigateSfb\UserInfo" + @"\";
                                        strOutputFileRoaming = strUserProfilesRoamingPath + "UserInfo.txt";
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        bIsSet = false;
                                        // No aborts the whole run; Yes skips this user entirely,
                                        // including the Local copy.
                                        if (System.Windows.MessageBox.Show(this, "Unauthorised Access " + strUserInfoRoaming + "\n\n Continue?", "Denied Access", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
                                        {
                                            throw new Exception("Unauthorised Access " + strUserInfoRoaming);
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                }
                                // The Local folder path is built without checking that it exists;
                                // AppendToFile receives the profile folder, the target folder and
                                // the file path.
                                strUserInfo = strTemp + @"\AppData\Local\NavigateSfb\UserInfo" + @"\";
                                strOutputFile = strUserInfo + "UserInfo.txt";

                                // Example for a row with import file C:\imports\a.csv and values
                                // 100, 1234, 200, 5678: NewUpdate,1 then
                                // Importfile,C:\imports\a.csv, PartnerPhoneHotDeskNumber,100,
                                // PartnerPhoneHotDeskCode,1234, SoftPhoneHotDeskNumber,200 and
                                // SoftPhoneHotDeskCode,5678, each line ending in CRLF.
                                strUserInfoFileText += "NewUpdate,1\r\n";


                                string strImportFile = split[iImportFile];
                                strUserInfoFileText += "Importfile" + "," + strImportFile + "\r\n";

                                // The import file must exist as given; a relative path is resolved
                                // against the current directory, which the installation states
                                // change. No aborts the run, Yes skips this user.
                                if (!File.Exists(strImportFile))
                                {
                                    if (System.Windows.MessageBox.Show(this, "File not exists: \n" + strImportFile + "\n\n Continue?", "Invalid File Path", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
                                    {
                                        throw new Exception("File not exists: \n" + strImportFile);
                                    }
                                    continue;
                                }
                                string strValue = split[iPartnerPhomeNumber];
                                strUserInfoFileText += "PartnerPhoneHotDeskNumber" + "," + strValue + "\r\n";

                                strValue = split[iPartnerPhomeCode];
                                strUserInfoFileText += "PartnerPhoneHotDeskCode" + "," + strValue + "\r\n";

                                strValue = split[iSoftwarePhomeNumber];
                                strUserInfoFileText += "SoftPhoneHotDeskNumber" + "," + strValue + "\r\n";

                                strValue = split[iSoftwarePhomeCode];
                                strUserInfoFileText += "SoftPhoneHotDeskCode" + "," + strValue + "\r\n";

                                if (strOutputFile.Length > 0)
                                {
                                    // The same text goes to the Local file and, when the Roaming
                                    // probe succeeded, to the Roaming file.
                                    AppendToFile(strTemp, strUserInfo, ref strOutputFile, ref strUserInfoFileText);
                                    if (bIsSet == true)
                                    {
                                        AppendToFile(strTemp, strUserProfilesRoamingPath, ref strOutputFileRoaming, ref strUserInfoFileText);
                                    }
                                    IsSavedUserProfile = true;
                                }
                            }
                        }
                    }

                    // CountToUseDefaultPreference goes up by one for each run that wrote at least
                    // one user, not once per user; a stored value that is not an integer makes
                    // int.Parse throw.
                    if (IsSavedUserProfile == true)
                    {
                        int count = int.Parse(m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("CountToUseDefaultPreference", 0, false));
                        count++;
                        m_registryManager.WriteRegistryToLocalMachineSetting("CountToUseDefaultPreference", count, false);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is carried over; the original exception type and stack trace
                // are not kept in the new exception.
                throw new Exception(e.Message);
            }
        }
    }
}
