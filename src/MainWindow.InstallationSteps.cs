/*
 * Runs the installer as a state machine kept in m_installationState and lets the user pick a local
 * installation zip. proceedNextInstallationStep goes through the Plantronics uninstall phase,
 * saving user preferences, removing or replacing SelectVoice Desktop, Plantronics and VS2015
 * prerequisites, restoring preferences, cleanup and optional user login information. A case that
 * starts a long step stores the following state and ends the call, so the next call resumes from
 * that stored state. Progress is reported through ProgressStatus, StatusTextBox, the tick and
 * spinner controls and the ProgressString log, and m_installationCompletedSignalEvent is set when
 * a run finishes or fails. The file dialog helpers check the chosen zip's CRC and name, then point
 * the download lists and file paths at the matching entry before enabling the Next buttons.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.ComponentModel;
using System.Management.Automation;
using System.Security.Principal;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows.Shell;
using Microsoft.Win32.SafeHandles;
using System.Management;

namespace NavigateProInstallerExe{
    public partial class MainWindow : Window, INotifyPropertyChanged{
        /// <summary>
        /// Loops over m_installationState until a case sets runNextStateNow to true. Despite its
        /// name, true ends this call and false means go round the loop again at once. The loop only
        /// repeats while the flag is false, so every case starts with it false, and a case that
        /// never assigns it runs straight on into the state it stored. For example, with no earlier
        /// installation, CHANGE_TO_INSTALLATION_DIRECTORY, SAVING_USER_PREFERENCE_NAVIGATE_1 and
        /// SAVING_USER_PREFERENCE_NAVIGATE_PRO all run within one call.
        /// </summary>
        private void proceedNextInstallationStep(){
            // Declared outside the loop, so a case that doesn't assign it reuses the previous
            // pass's text in the " complete" log line. UNINSTALL_NAVIGATE, for example, logs the
            // text that SAVING_USER_PREFERENCE_NAVIGATE_PRO set.
            string descString = "";
            bool runNextStateNow = false;
            while (runNextStateNow == false)
            {
                switch (m_installationState)
                {
                    // The next state is stored first, so when no Plantronics uninstall is needed
                    // the loop goes straight on to UNINSTALLING_PLANTRONICES_SpokesSDKStartup in
                    // this same call. That case also calls UninstallAllPlantronicsSupport.
                    case Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT:
                        m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup;
                        runNextStateNow = false;
                        if (m_addPlantronicsSupport)
                        {
                            // Uninstalling first is chosen only when support is being added and
                            // the Hub SDK startup component is absent or older than the bundled
                            // one.
                            if ((m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION) ||
                                (m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED))
                            {
                                // The state is put back to START_UNINSTALL_ALL_PLANTRONICS_SUPPORT
                                // before the call, so both UninstallAllPlantronicsSupport and the
                                // phase text see this state rather than the one stored above.
                                m_installationState = Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT;
                                UninstallAllPlantronicsSupport();
                                descString = "Uninstall Plantronics SDK phase: " + m_installationState.ToString();
                                runNextStateNow = true;
                            }
                        }
                        break;
                    // Both sub-phases call the same uninstall routine and end the call, and
                    // neither advances m_installationState here.
                    case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup:
                    case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKRuntime:
                        {
                            UninstallAllPlantronicsSupport();
                            descString = "Uninstall Plantronics SDK phase: " + m_installationState.ToString();
                            runNextStateNow = true;
                        }
                        break;

                    // The last uninstall sub-phase does no work of its own. It moves to
                    // START_INSTALLATION and keeps the loop going, so installation begins in the
                    // same call.
                    case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKNativeRuntime:
                        {
                            m_installationState = Enum_InstallationState.START_INSTALLATION;
                            descString = m_installationState.ToString();
                            runNextStateNow = false;
                        }
                        break;

                    // Sets the process working directory before
                    // SetupReferencesToIntallationDirectory runs, so the log line and the
                    // references are based on the installation subdirectory. The state is stored
                    // before ChangeWorkingDirectoryToInstallation is called, and the call then
                    // ends, so the next call starts in CHANGE_TO_INSTALLATION_DIRECTORY.
                    case Enum_InstallationState.START_INSTALLATION:
                        descString = "START_INSTALLATION";
                        Directory.SetCurrentDirectory(m_installationFullPathSubDirectory);
                        ProgressString += GetCurrentWorkingDirectory() + "\n";
                        SetupReferencesToIntallationDirectory();
                        m_installationState = Enum_InstallationState.CHANGE_TO_INSTALLATION_DIRECTORY;
                        ChangeWorkingDirectoryToInstallation();
                        runNextStateNow = true;
                        break;
                    // Logs the resolved directories and preference file, then saves user
                    // preferences only when m_wasPrevInstalledCompleted is set.
                    // m_debugExecSequenceNumber tags each debug message box with its position in
                    // the sequence.
                    case Enum_InstallationState.CHANGE_TO_INSTALLATION_DIRECTORY:
                        ProgressString += "CHANGE_TO_INSTALLATION_DIRECTORY - completed\n";
                        ProgressString += GetCurrentWorkingDirectory() + "\n";
                        ProgressString += m_workingdirectory + "\n";
                        ProgressString += m_plantronicsDirectory + "\n";
                        ProgressString += m_userPreferenceFile + "\n";
                        descString = "CHANGE_TO_INSTALLATION_DIRECTORY";
                        m_debugExecSequenceNumber = 100;
                        DebugShowWindowsMessagebox("Enum_InstallationState.CHANGE_TO_INSTALLATION_DIRECTORY \n");
                        runNextStateNow = false;
                        SavingUserPreferences.Visibility = Visibility.Visible; ;
                        m_installationState = Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_1;
                        m_installingstatus = "Saving User Preferences ...";
                        // With an earlier installation, both the migration and the Navigate 1
                        // profile save run before the call ends. Otherwise nothing is saved, and
                        // the loop moves on to the Navigate 1 state at once.
                        if (m_wasPrevInstalledCompleted)
                        {
                            m_debugExecSequenceNumber = 101;
                            DebugShowWindowsMessagebox("Start MigrateUserPrefToSelectVoiceDesktop() \n");
                            MigrateUserPrefToSelectVoiceDesktop();
                            m_debugExecSequenceNumber = 102;
                            DebugShowWindowsMessagebox("Start SaveUsersProfileInNavigate_1() \n");
                            SaveUsersProfileInNavigate_1();
                            m_debugExecSequenceNumber = 103;
                            DebugShowWindowsMessagebox("Done Start SaveUsersProfileInNavigate_1() \n");
                            runNextStateNow = true;
                        }
                        else
                        {
                            m_debugExecSequenceNumber = 104;
                           DebugShowWindowsMessagebox("m_wasPrevInstalledCompleted == true \n");
                            runNextStateNow = false;
                        }
                        break;
                    // Applies the same m_wasPrevInstalledCompleted test to the Navigate Pro
                    // profile. When it is false, the progress stays where it was and the loop runs
                    // on into SAVING_USER_PREFERENCE_NAVIGATE_PRO.
                    case Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_1:
                        descString = "SAVING_USER_PREFERENCE_NAVIGATE_1";
                        m_debugExecSequenceNumber = 105;
                        DebugShowWindowsMessagebox("StateProcessedStr: SAVING_USER_PREFERENCE_NAVIGATE_1\n");
                        m_installationState = Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_PRO;
                        m_installingstatus = "Saving User Preferences in Navigate Pro ...";
                        if (m_wasPrevInstalledCompleted)
                        {
                            m_debugExecSequenceNumber = 106;
                            DebugShowWindowsMessagebox("m_wasPrevInstalledCompleted == true\n");
                            SavingUserPreferencesTick.Visibility = Visibility.Visible;
                            ProgressStatus.Value = 10;
                            m_debugExecSequenceNumber = 107;
                            DebugShowWindowsMessagebox("Start SaveUsersProfileInNavigatePro()\n");
                            SaveUsersProfileInNavigatePro();
                            m_debugExecSequenceNumber = 108;
                            DebugShowWindowsMessagebox("Done SaveUsersProfileInNavigatePro()\n");
                            runNextStateNow = true;
                        }
                        else
                        {
                            m_debugExecSequenceNumber = 109;
                            DebugShowWindowsMessagebox("m_wasPrevInstalledCompleted == false\n");
                            runNextStateNow = false;
                        }
                        break;
                    // Chooses one of three routes. A migrated Navigate goes to UNINSTALL_NAVIGATE.
                    // An existing SelectVoice Desktop goes to
                    // UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP. Otherwise the Plantronics
                    // components are handled here directly. The tick and the progress value of 10
                    // are set again because the Navigate 1 state may have been skipped.
                    case Enum_InstallationState.SAVING_USER_PREFERENCE_NAVIGATE_PRO:
                        descString = "SAVING_USER_PREFERENCE_NAVIGATE_PRO";
                        m_debugExecSequenceNumber = 110;
                        DebugShowWindowsMessagebox("StateProcessedStr: SAVING_USER_PREFERENCE_NAVIGATE_PRO\n");
                        SavingUserPreferencesTick.Visibility = Visibility.Visible;
                        ProgressStatus.Value = 10;
                        // The UNINSTALL_NAVIGATE case is what calls UninstallNavigatePro, so this
                        // is the route that actually runs an uninstall of the current product.
                        if (m_isNavigateMigrated)
                        { 
                            m_installationState = Enum_InstallationState.UNINSTALL_NAVIGATE;
                            runNextStateNow = false;
                        }
                        else
                        {
                            // All of the status cases below leave runNextStateNow false, so
                            // UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP runs in the same call
                            // without any uninstall being started here.
                            if(true == ISelectVoiceDesktopExist())
                            {
                                m_debugExecSequenceNumber = 111;
                                DebugShowWindowsMessagebox("Navigate Pro is already installed == true\n");
                                runNextStateNow = false;
                                m_installationState = Enum_InstallationState.UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP;
                                // This switch only changes the label for the unknown and
                                // same-version statuses. The state and flag set above hold for
                                // every status.
                                switch (m_svd_InstallationStatus)
                                {
                                    case (InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION):
                                    case (InstallationState.APPLICATION_INSTALLED_IS_NEWER_VERSION):
                                        runNextStateNow = false;
                                        break;
                                    case (InstallationState.APPLICATION_NOT_INSTALLED):
                                        runNextStateNow = false;
                                        break;
                                    // For the UNKNOWN and SAME cases, runNextStateNow keeps
                                    // its value of false from above, so the loop goes on to the
                                    // next state immediately.
                                    case (InstallationState.APPLICATION_UNKNOWN_STATE):
                                        UninstallCurrentNavigatePro.Content = "Unable to find the installed version number of Navigate Pro";
                                        break;
                                    case (InstallationState.APPLICATION_INSTALLED_IS_SAME_VERSION):
                                        UninstallCurrentNavigatePro.Content = "Navigate Pro installed is current version: " + m_svdCurrentInstalledVersion;
                                        break;
                                }
                            }
                            else
                            {
                                m_debugExecSequenceNumber = 113;
                                DebugShowWindowsMessagebox("Start Navigate Pro is not installed\n");
                                //installing Plantronics support
                                if ( m_addPlantronicsSupport )
                                {

                                    // Adding support: the uninstall row is shown as done, and its
                                    // tick appears only if an uninstall was recorded in
                                    // m_isUnstalledNavigatePRo.
                                    UninstallCurrentNavigatePro.Visibility = Visibility.Visible;
                                    if(m_isUnstalledNavigatePRo)
                                         UninstallCurrentavigateProTick.Visibility = Visibility.Visible;
                                    UninstallCurrentNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;
                                    m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup;
                                    InstallingPlantronicsSupports.Visibility= Visibility.Visible;
                                    // An absent or older Hub SDK startup component is first
                                    // removed with UninstallAllPlantronicsSupport and then
                                    // installed. m_isInstalledPlantronics later decides between
                                    // the "installed" and "already up to date" labels.
                                    if ( (m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION) ||
                                         (m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED) )
                                    {
                                        UninstallAllPlantronicsSupport();
                                        m_installingstatus = "Installing Plantronics headsets support ...";
                                        StatusTextBox.Content = m_installingstatus;
                                        InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                        InstallPlantroniceSupportSpokesSDKStartup();
                                        m_isInstalledPlantronics = true;
                                        runNextStateNow = true;
                                    }
                                    else
                                    {
                                        // When the startup component is current or its status is
                                        // unknown, the loop goes on to the
                                        // INSTALLING_PLANTRONICES_SpokesSDKStartup case, which
                                        // checks the runtime component next.
                                        InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;
                                        m_isInstalledPlantronics = false;
                                        runNextStateNow = false;
                                    }
                                }
                                else if (m_removePlantronicsSupport)
                                {
                                    // Removal uses the same state sequence as installation, and
                                    // each later case also checks m_removePlantronicsSupport.
                                    m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup;
                                    // Removal runs only for a status known to be installed: old,
                                    // same or newer. NOT_INSTALLED and UNKNOWN are skipped.
                                    if ((m_plantronics_HUB_SDK_Startup_InstallationStatus != InstallationState.APPLICATION_NOT_INSTALLED) && (m_plantronics_HUB_SDK_Startup_InstallationStatus != InstallationState.APPLICATION_UNKNOWN_STATE))
                                    {
                                        m_installingstatus = "Uninstalling Plantronics Hub headsets support ...";
                                        StatusTextBox.Content = m_installingstatus;
                                        InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                        UnInstallPlantroniceSupportSpokesSDKStartup();
                                        m_isInstalledPlantronics = true;
                                        runNextStateNow = true;
                                    }
                                    else
                                    {
                                        InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;
                                        m_isInstalledPlantronics = false;
                                        runNextStateNow = false;
                                    }
                                }
                                else
                                {
                                    // Neither adding nor removing support skips the startup and
                                    // runtime states. The loop jumps to the native runtime state
                                    // with the progress set to 40, which that state raises to 50.
                                    ProgressStatus.Value = 40;
                                    descString = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesRuntime";
                                    m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime;
                                    runNextStateNow = false;
                                }
                            }
                        }
                        break;
                    // m_isUninstallSelectVoiceDesktop is cleared before UninstallNavigatePro
                    // starts, so running this case again skips the uninstall and only moves on.
                    // Both branches set m_isUnstalledNavigatePRo, which later shows the uninstall
                    // tick.
                    case Enum_InstallationState.UNINSTALL_NAVIGATE:
                    case Enum_InstallationState.UNINSTALL_SELECTVOICEDESKTOP:
                        {
                            if (m_isUninstallSelectVoiceDesktop)
                            {
                                m_isUninstallSelectVoiceDesktop = false;
                                m_installingstatus = "Uninstalling SelectVoice Desktop " + m_svdCurrentInstalledVersion + " ...";
                                StatusTextBox.Content = m_installingstatus;
                                UninstallCurrentNavigatePro.Content = m_installingstatus;
                                m_debugExecSequenceNumber = 320;
                                DebugShowWindowsMessagebox("Start UninstallNavigatePro(SelectVoice Desktop)\n");
                                // The uninstall targets the product code of the installed copy,
                                // and the call ends afterwards. The next call resumes in
                                // UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP.
                                UninstallNavigatePro(m_svdCurrentInstalledProductCode);
                                runNextStateNow = true;
                                m_installationState = Enum_InstallationState.UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP;
                                m_isUnstalledNavigatePRo = true;
                            }
                            else
                            {
                                // With no uninstall requested, the loop goes to
                                // UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP in this same call.
                                runNextStateNow = false;
                                m_isUnstalledNavigatePRo = true;
                                m_installationState = Enum_InstallationState.UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP;
                            }
                        }
                        break;
                    // Finishes the uninstall row, then starts the Plantronics startup component
                    // with the same add or remove tests used for a fresh machine.
                    case Enum_InstallationState.UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP:
                        ProgressStatus.Value = 20;
                        descString = "UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP";
                        m_debugExecSequenceNumber = 114;
                        DebugShowWindowsMessagebox("UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP\n");
                        if (m_isUnstalledNavigatePRo)
                             UninstallCurrentavigateProTick.Visibility = Visibility.Visible;
                        UninstallCurrentNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;

                        // The SelectVoice Desktop registry folder is deleted on every path through
                        // this state, whether or not an uninstall ran.
                        m_registryManager.DeleteSelectVoiceDesktopRegistryFolder();

                        InstallingPlantronicsSupports.Visibility = Visibility.Visible;
                        m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup;
                        // When support is added but the startup component is already current, the
                        // flag stays false and the loop goes on. m_isInstalledPlantronics keeps
                        // whatever value it had before.
                        if (m_addPlantronicsSupport)
                        {
                            if ((m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION) ||
                                (m_plantronics_HUB_SDK_Startup_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED))
                            {
                                m_installingstatus = "Installing HUB_SDK_Startup Plantronics Hub headsets support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                InstallPlantroniceSupportSpokesSDKStartup();
                                m_isInstalledPlantronics = true;
                                runNextStateNow = true;
                            }
                        }
                        else if (m_removePlantronicsSupport)
                        {
                            if ((m_plantronics_HUB_SDK_Startup_InstallationStatus != InstallationState.APPLICATION_NOT_INSTALLED) && (m_plantronics_HUB_SDK_Startup_InstallationStatus != InstallationState.APPLICATION_UNKNOWN_STATE))
                            {
                                m_installingstatus = "Uninstalling HUB_SDK_Startup Plantronics Hub headsets support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                                UnInstallPlantroniceSupportSpokesSDKStartup();
                                m_isInstalledPlantronics = true;
                                runNextStateNow = true;
                            }
                        }
                        else
                        {
                            // With neither add nor remove chosen, the loop goes straight on to the
                            // startup state, which for this choice only stores the next state.
                            InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;
                            m_isInstalledPlantronics = false;
                            runNextStateNow = false;
                        }
                        break;
                    // Named after the component started in the previous state, this case checks
                    // and handles the Hub SDK runtime. It moves on at once when no action applies.
                    case Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup:
                        ProgressStatus.Value = 30;
                        descString = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesStartup";
                        m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKRuntime;
                        if (m_addPlantronicsSupport)
                        {
                            // Installs the runtime only when it is absent or older, with the same
                            // rule as the startup component.
                            if ((m_plantronics_HUB_SDK_RUNTIME_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION) ||
                                (m_plantronics_HUB_SDK_RUNTIME_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED))
                            {
                                m_installingstatus = "Installing HUB_SDK_RUNTIME Plantronics headsets Hub SDK Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallPlantroniceSupportSpokesSDKRuntime();
                                runNextStateNow = true;
                            }
                        }
                        else if (m_removePlantronicsSupport)
                        {
                            // Uninstalls the runtime only for a known installed status.
                            // NOT_INSTALLED and UNKNOWN let the loop continue.
                            if ((m_plantronics_HUB_SDK_RUNTIME_InstallationStatus != InstallationState.APPLICATION_NOT_INSTALLED) && (m_plantronics_HUB_SDK_RUNTIME_InstallationStatus != InstallationState.APPLICATION_UNKNOWN_STATE))
                            {
                                m_installingstatus = "Uninstalling HUB_SDK_RUNTIME Plantronics headsets Hub SDK Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                UnInstallPlantroniceSupportSpokesSDKRuntime();
                                runNextStateNow = true;
                            }
                        }
                        break;
                    // Handles the native runtime component with the same install and remove rules,
                    // raising the progress to 40.
                    case Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKRuntime:
                        ProgressStatus.Value = 40;
                        descString = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesRuntime";
                        m_installationState = Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime;
                        if (m_addPlantronicsSupport)
                        {
                            if ((m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION) || 
                                (m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED))
                            {
                                m_installingstatus = "Installing HUB_SDK_NATIVE_RUNTIME Plantronics headsets Spokes SDK Native Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallPlantroniceSupportSpokesSDKNativeRuntime();
                                runNextStateNow = true;
                            }
                        }
                        else if (m_removePlantronicsSupport)
                        {
                            if ((m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus != InstallationState.APPLICATION_NOT_INSTALLED) && 
                                (m_plantronics_HUB_SDK_NATIVE_RUNTIME_InstallationStatus != InstallationState.APPLICATION_UNKNOWN_STATE))
                            {
                                m_installingstatus = "Uninstalling HUB_SDK_NATIVE_RUNTIME Plantronics headsets Spokes SDK Native Runtime support ...";
                                StatusTextBox.Content = m_installingstatus;
                                UnInstallPlantroniceSupportSpokesSDKNativeRuntime();
                                runNextStateNow = true;
                            }
                        }
                        break;
                    // Ends the Plantronics phase by setting its row label, shows the SelectVoice
                    // Desktop row, and starts the VS2015 redistributables when they are needed.
                    case Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime:
                        ProgressStatus.Value = 50;
                        m_installationState = Enum_InstallationState.INSTALLING_VS2015_PREREQUISITES;
                        
                            descString = "INSTALLING_PLANTRONICES_SUPPORTS: SpokesNativeRuntime";
                            InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;
                            // Only m_isInstalledPlantronics chooses the label. It is set to true
                            // on both the install path and the remove path for the startup
                            // component.
                            if (m_isInstalledPlantronics)
                            {
                                InstallingPlantronicsSupportsTick.Visibility = Visibility.Visible;
                                InstallingPlantronicsSupports.Content = "Plantronics Support is installed, version: 3.24.53524.36336";
                            }
                            else
                            {
                                InstallingPlantronicsSupports.Content = "Plantronics Support is already upto date version: 3.24.53524.36336";
                            }
                            InstallingNavigatePro.Visibility = Visibility.Visible;
                            InstallingNavigateProCircularProgressBar.Visibility = Visibility.Visible;

                            // When the VS2015 redistributables are already current, the flag stays
                            // false and the SelectVoice Desktop check runs in the same call.
                            if((m_vs2015Prerequisit_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION) ||
                                    (m_vs2015Prerequisit_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED) )
                            {
                                m_installingstatus = "Installing VS2015 Distributables ...";
                                StatusTextBox.Content = m_installingstatus;
                                InstallVS2015Support();
                                runNextStateNow = true;
                            }

                        break;
                    // Installs SelectVoice Desktop unless the installed copy has the same version.
                    case Enum_InstallationState.INSTALLING_VS2015_PREREQUISITES:
                        ProgressStatus.Value = 60;
                        descString = "INSTALLING_VS2015_PREREQUISITES";
                        InstallingNavigatePro.Visibility = Visibility.Visible;
                        m_installationState = Enum_InstallationState.INSTALLING_NEW_SELECTVOICEDESKTOP;
                        // Every status except APPLICATION_INSTALLED_IS_SAME_VERSION leads to
                        // an install. That includes unknown and newer versions, so a newer
                        // installed copy is replaced.
                        if ((m_svd_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION)  ||
                                    (m_svd_InstallationStatus == InstallationState.APPLICATION_NOT_INSTALLED)     ||
                                    (m_svd_InstallationStatus == InstallationState.APPLICATION_UNKNOWN_STATE)     ||
                                    (m_svd_InstallationStatus == InstallationState.APPLICATION_INSTALLED_IS_NEWER_VERSION))
                        {
                            m_installingstatus = "Installing SelectVoice Desktop ...";
                            StatusTextBox.Content = m_installingstatus;
                            InstallingNavigateProCircularProgressBar.Visibility = Visibility.Visible;
                            // A false return keeps the loop going with m_isInstalledNavigatePro
                            // false and shows the installed version label. Whether it then reads
                            // as "already installed" or as an error depends on
                            // m_isInstallationFailed in the next state.
                            if (InstallNavigatePro())
                            {
                                m_isInstalledNavigatePro = true;
                                runNextStateNow = true;
                            }
                            else
                            {
                                m_isInstalledNavigatePro = false;
                                runNextStateNow = false;
                                InstallingNavigatePro.Content = "SelectVoice Desktop installed is the current version: " + m_svdCurrentInstalledVersion;
                            }
                        }
                        else
                        {
                            m_isInstalledNavigatePro = false;
                            runNextStateNow = false;
                            InstallingNavigatePro.Content = "SelectVoice Desktop installed is the current version: " + m_svdCurrentInstalledVersion;
                        }
                        break;
                    // Chooses the row label in a fixed order: a successful install first, then
                    // m_errMessageInstallation when the install failed, then "already installed".
                    // After that, restoring the Navigate 1 preferences starts.
                    case Enum_InstallationState.INSTALLING_NEW_SELECTVOICEDESKTOP:
                        ProgressStatus.Value = 70;
                        descString = "INSTALLING_NEW_SELECTVOICEDESKTOP";
                        InstallingNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;
                        if (m_isInstalledNavigatePro)
                        {
                            InstallingNavigateProTick.Visibility = Visibility.Visible;
                            InstallingNavigatePro.Content = "Installing SelectVoice Desktop " + m_svdVersion;
                        }
                        else if (m_isInstallationFailed)
                        {
                            InstallingNavigatePro.Content = m_errMessageInstallation;
                        }
                        else
                        {
                            InstallingNavigatePro.Content = "Already installed SelectVoice Desktop " + m_svdVersion;
                        }
                        RestoringUserPreferences.Visibility = Visibility.Visible;
                        m_installingstatus = "Restoring Navigate 1 User Preferences ...";
                        StatusTextBox.Content = m_installingstatus;
                        m_installationState = Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_1;
                        // A true return from RestoreUsersProfileNavigate1 ends the call so the
                        // next call resumes in the Navigate Pro restore state. A false return
                        // keeps the loop going.
                        if (RestoreUsersProfileNavigate1())
                        {
                            runNextStateNow = true;
                        }
                        else
                        {
                            runNextStateNow = false;
                        }
                        break;
                    // Keeps the progress at 70, the value the previous state already set, while
                    // restoring the Navigate Pro preferences.
                    case Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_1:
                        ProgressStatus.Value = 70;
                        descString = "RESTORING_USER_PREFEFERNCES_NAVIGATE_1";
                        InstallingNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;
                        m_installationState = Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO;
                        m_installingstatus = "Restoring Navigate Pro User Preferences ...";
                        StatusTextBox.Content = m_installingstatus;
                        if (RestoreUsersProfileNavigatePro())
                        {
                            runNextStateNow = true;
                        }
                        else
                        {
                            runNextStateNow = false;
                        }
                        break;
                    // Stores CLEANING_UP before and after deleting the Navigate 1 registry root,
                    // so that state holds whatever happens in between.
                    case Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO:
                        ProgressStatus.Value = 90;
                        descString = "RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO";
                        m_installationState = Enum_InstallationState.CLEANING_UP;
                        // The Navigate 1 registry root is deleted unless the user chose to keep
                        // the current installation. A migrated Navigate always has it deleted.
                        if (m_keepCurrentInstalled == false || m_isNavigateMigrated)
                        {
                            m_registryManager.DeleteNavigate1RootFolder();
                        }
                        RestoringUserPreferencesTick.Visibility = Visibility.Visible;
                        Cleaningup.Visibility = Visibility.Visible;
                        m_installationState = Enum_InstallationState.CLEANING_UP;
                        m_installingstatus = "Cleaning up ...";
                        StatusTextBox.Content = m_installingstatus;

                        // A true return from Cleanup ends the call so CLEANING_UP runs on the next
                        // call. A false return runs it in this same call.
                        if (Cleanup())
                        {
                            runNextStateNow = true;
                        }
                        else
                        {
                            runNextStateNow = false;
                        }
                        break;
                    // Makes the MultipleInstances machine setting match the platform. A server
                    // platform gets 1 and any other platform gets 0, and the value is written only
                    // when it differs. For example, reading "1" on a desktop writes 0.
                    case Enum_InstallationState.CLEANING_UP:
                        // The call returns the value as a string, so only the exact text "1"
                        // counts as enabled. Its 0 argument is presumably the value to create when
                        // the setting is missing.
                        bool isMultipleInstance = (m_registryManager.ReadAndCreateRegistryLocalMachineMemberIntType("MultipleInstances", 0, false) == "1") ? true : false;
                        if (m_isServerPlatform == false)
                        {
                            if (isMultipleInstance == true)
                            {
                                m_registryManager.WriteRegistryToLocalMachineSetting("MultipleInstances", 0, false);
                            }
                        }
                        else
                        {
                            if (isMultipleInstance == false)
                            {
                                m_registryManager.WriteRegistryToLocalMachineSetting("MultipleInstances", 1, false);
                            }
                        }

                        // clean up after installation
                        DeleteAllInstallationDirectory();
                        InstallWindowErrorReport();

                        ProgressStatus.Value = 100;
                        descString = "CLEANING_UP";
                        CleaningupTick.Visibility = Visibility.Visible;
                        // When user login information is requested, the loop goes on to
                        // INSTALL_USER_LOGIN_INFORMATION in this call, and that case signals
                        // completion. Otherwise completion is signalled here.
                        if (m_isInstallUserInfo)
                        {
                            m_installationState = Enum_InstallationState.INSTALL_USER_LOGIN_INFORMATION;
                            runNextStateNow = false;
                        }
                        else
                        {
                            m_installationCompletedSignalEvent.Set();
                            runNextStateNow = true;
                        }
                        break;
                    // The state is set back to CLEANING_UP before the work starts. Any failure
                    // from InstallUserInfoCsvFile is logged and shown with the cross, and it
                    // doesn't stop the completion signal that follows.
                    case Enum_InstallationState.INSTALL_USER_LOGIN_INFORMATION:
                        m_installationState = Enum_InstallationState.CLEANING_UP;
                        m_installingstatus = "Installing User Login information to Windows Users profile ...";
                        StatusTextBox.Content = m_installingstatus;
                        try
                        {
                            InstallUserInfoCsvFile();
                            InstallUserLoginInfoTick.Visibility = Visibility.Visible;
                        }
                        catch (Exception exceptionError)
                        {
                            ProgressString += exceptionError.Message + "\n\n";
                            InstallUserLoginInfoCross.Visibility = Visibility.Visible;
                        }
                        m_installationCompletedSignalEvent.Set();
                        runNextStateNow = true;
                        break;

                    // Ends the call without changing the state.
                    case Enum_InstallationState.LAUNCH_NAVIGATE_PRO:
                        runNextStateNow = true;
                        break;
                    // Runs Cleanup and then CleanupFailedInstallation, which deletes the
                    // installation directories and sets the completion event. It then calls
                    // AllowWindowsRestart, and the state stays FAIL_INSTALLATION.
                    case Enum_InstallationState.FAIL_INSTALLATION:
                        Cleaningup.Visibility = Visibility.Visible;
                        m_installingstatus = "Cleaning up ...";
                        StatusTextBox.Content = m_installingstatus;
                        Cleanup();
                        CleanupFailedInstallation(m_lastErrorCode);
                        AllowWindowsRestart();
                        runNextStateNow = true;
                        break;
                    case Enum_InstallationState.IDLE:
                        break;
                    case Enum_InstallationState.DOWNLOADING_INSTALLATION_FILE:
                        break;
                    case Enum_InstallationState.DOWNLOADING_INSTALLATION_FILE_DONE:
                        break;
                }
                // Runs after every case, so each pass of the loop adds one " complete" line to the
                // log.
                ProgressString += descString + " complete\n";
            }
        }
        /// <summary>
        /// Finishes a failed run the same way a normal run ends. The installation directories are
        /// removed, the progress is set to full with the cleanup tick shown, and
        /// m_installationCompletedSignalEvent is signalled.
        /// </summary>
        private void CleanupFailedInstallation(ErrorCode errorCode)
        {
            DeleteAllInstallationDirectory();
            ProgressStatus.Value = 100;
            CleaningupTick.Visibility = Visibility.Visible;
            m_installationCompletedSignalEvent.Set();
        }
        /// <summary>
        /// Shows the uninstall and Plantronics rows as finished, with ticks shown and spinners
        /// hidden. No installation state is checked or changed.
        /// </summary>
        public void RefreshPlantronicsWithInstalledStatus()
        {
            UninstallCurrentNavigatePro.Visibility = Visibility.Visible;
            UninstallCurrentavigateProTick.Visibility = Visibility.Visible;
            UninstallCurrentNavigateProCircularProgressBar.Visibility = Visibility.Collapsed;
            InstallingPlantronicsSupports.Visibility = Visibility.Visible;
            InstallingPlantronicsSupportsTick.Visibility = Visibility.Visible;
            InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Collapsed;

        }
        /// <summary>
        /// Opens the local zip selection flow from the installation file folder button.
        /// </summary>
        private void InstallationFileFolder_Click(object sender, RoutedEventArgs e)
        {
            ChooseLocalFileInstallation();
        }
        /// <summary>
        /// Asks for a zip until the user cancels, picks a file whose CRC is valid, or declines to
        /// choose again after a CRC error. Only a valid zip reaches ProcessLocalInstallationFile.
        /// </summary>
        private void ChooseLocalFileInstallation()
        {
            bool isContinue = false;
            while (isContinue == false)
            {
                m_filenameOpen = ChooseLocalInstallationFile();
                // ChooseLocalInstallationFile returns an empty string when the dialog is
                // cancelled, and that ends the loop.
                if( 0 < (m_filenameOpen.Length))
                {
                    if( !m_zipManager.IsZipFileValid(m_filenameOpen) )
                    {
                        // Answering Yes leaves isContinue false, so the file dialog opens again.
                        if ( MessageBoxResult.No == MessageBox.Show(this, "There is CRC error on this file: " + m_filenameOpen + "\n\n Choose another installation file?", "CRC Error", MessageBoxButton.YesNo, MessageBoxImage.Error))
                        {
                            isContinue = true;
                        }
                    }
                    else
                    {
                        isContinue = true;
                        // The label and checkbox of the normal user view change only while that
                        // view is visible.
                        if (StartupNormalUserBorder.Visibility == System.Windows.Visibility.Visible)
                        {
                            NormalDownloadInstallationFileLabel.Content = "Install from " + m_filenameOpen;
                            NormalDownloadInstallationCheckbox.Visibility = Visibility.Collapsed;
                        }
                        ProcessLocalInstallationFile(m_filenameOpen);
                    }
                }
                else
                {
                    isContinue = true;
                }
            }
        }
        /// <summary>
        /// Shows a Windows Forms open dialog filtered to .zip files. It returns the chosen full
        /// path, or an empty string if the dialog isn't confirmed with OK.
        /// </summary>
        private string ChooseLocalInstallationFile()
        {
            string fileToOpen = "";
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.DefaultExt = ".zip"; // Required file extension 
            openFileDialog.Filter = "ZIP Folder (.zip) | *.zip"; // Optional file extensions
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                fileToOpen = openFileDialog.FileName;
           
            }
            return fileToOpen;
        }
        /// <summary>
        /// Accepts only a path that ends in ".zip" and contains "SelectVoiceDesktop-". The matching
        /// entry of the download lists then supplies the version and subdirectory, and the run
        /// switches to local installation mode.
        /// </summary>
        private void ProcessLocalInstallationFile(string localInstallationFileNamePath)
        {
            // String.EndsWith with no options is case-sensitive, so a path ending in ".ZIP" is
            // rejected here.
            if (localInstallationFileNamePath.EndsWith(".zip"))
            {
                // Contains is an ordinal, case-sensitive match, so the name must keep this exact
                // capitalization.
                if (true == localInstallationFileNamePath.Contains("SelectVoiceDesktop-"))
                {
                    LocalInstallationFileLabel.Content = localInstallationFileNamePath;
                    NormalLocalInstallationFileLabel.Content = localInstallationFileNamePath;
                    
                    // The index comes from m_filenameOpen rather than the parameter. When called
                    // from ChooseLocalFileInstallation the two hold the same path.
                    int installationIndex = GetIndexOfMatchString(m_filenameOpen);
                    // m_versionToBeInstalled and m_listDownloadedInstallationSubDirectory are read
                    // at the same index as m_listDownloadFileName, so the three lists have to stay
                    // in the same order.
                    m_svdVersion = m_versionToBeInstalled[installationIndex];
                    m_installationSubDirectory = m_listDownloadedInstallationSubDirectory[installationIndex];
                    SetupFilePath(m_installationSubDirectory);
                    // Resets the download combobox to its first entry and refreshes it, so the
                    // list doesn't show a download choice that no longer applies.
                    DownloadListInstallationFileCombobox.SelectedIndex = 0;
                  
                    DownloadListInstallationFileCombobox.Items.Refresh();
                    // These flags route the run to the chosen local file instead of a download,
                    // and both Next buttons are enabled once a file is chosen.
                    m_useLocalInstallationFile = true;
                    m_isDownloadInstallation = false;
                    NextButton.IsEnabled = true;
                    NormalNextButton.IsEnabled = true;
                    NormalDownloadInstallationCheckbox.IsChecked  = false;
                }
                else
                {
                    MessageBox.Show(this, "Selected zip file is not a SelectVoice Desktop installation file", "Error: Invalid zip file selected", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show(this, "SelectVoice Desktop installation file must be a zip file", "Error: Not a zip file selected", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Returns the index of the first entry in m_listDownloadFileName that occurs within the
        /// given path. It returns 0 when nothing matches or the list is empty, so a failed match
        /// picks the first entry.
        /// </summary>
        private int GetIndexOfMatchString(string nameInstallationZipFile)
        {
            int installFileIndex = 0;
            int fileNameListLength = m_listDownloadFileName.Count;
            string fileName = "";
            for (int index = 0; index < fileNameListLength; index++)
            {
                fileName = m_listDownloadFileName[index];
                // This is a substring test, so the first contained name wins. For example, with
                // the list ["a.zip", "ba.zip"] and the path "C:\x\ba.zip", the result is 0,
                // because "ba.zip" contains "a.zip".
                if (true == nameInstallationZipFile.Contains(fileName))
                {
                    installFileIndex = index;
                    break;
                }
            }
            return installFileIndex;
        }

        //*************************************************************************************************

        private void LessInstallDetailsCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            // Hides the short details panel and shows the in-progress panel instead.
            this.InstallingShortDetailsBorder.Visibility = Visibility.Collapsed;
            this.InstallionInProgressBorder.Visibility = Visibility.Visible;
            this.LessInstallDetailsCheckbox.ToolTip = "Shows less installation details";
            // Sets the window height to 470 to fit the panel now shown.
            this.Height = 470;
        }
    }
}
