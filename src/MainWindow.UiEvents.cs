/*
 * Handles the installer window's UI events. The checkbox, button and combobox handlers set shared
 * fields, such as the download and local-file flags, the uninstall and clean-install choices and
 * the headset-support options, and they show, hide, enable or disable panels and buttons. Many
 * handlers return at once while m_isChangesIgnored is set, and several set it themselves while
 * changing other controls, so the events those changes raise do nothing. NextButton_Click and
 * AutoStartInstallation read the flags and take one path: uninstall, install from a local file,
 * download from the web site, or only add or remove headset support. The uninstall paths remove
 * registry roots, the per-user data folder and desktop shortcuts, and can end the process with an
 * error code.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using DownloadExchange;
using System.Reflection.Emit;
using System.Windows.Threading;
using System.Runtime;


using System.Xml.Serialization;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Runtime.InteropServices.ComTypes;

using System.Management.Automation;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
       
        #region UI events

        /// <summary>
        /// Unchecking swaps the full progress view for the short details border and shrinks the
        /// window to 120 so only the brief view fits.
        /// </summary>
        void LessInstallDetailsCheckboxUnchecked_Handler(object sender, RoutedEventArgs e)
        {
            InstallingShortDetailsBorder.Visibility = Visibility.Visible;
            InstallionInProgressBorder.Visibility = Visibility.Collapsed;
            LessInstallDetailsCheckbox.ToolTip = "Shows more installation details";
            Height = 120;
        }

        /// <summary>
        /// Checking shows the support settings panel in place of the normal-user panel and grows
        /// the window to 340 to fit it. The unchecked handler below reverses this and restores
        /// NormalModeHt.
        /// </summary>
        void NormalInstallDetailsCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            StartupNormalUserBorder.Visibility = Visibility.Collapsed;
            StartupEngineeringSupportBorder.Visibility = Visibility.Visible;
            Height = 340;
        }

        void NormalInstallDetailsCheckboxUnchecked_Handler(object sender, RoutedEventArgs e)
        {
            StartupNormalUserBorder.Visibility = Visibility.Visible;
            StartupEngineeringSupportBorder.Visibility = Visibility.Collapsed;
            Height = NormalModeHt;
        }

        /// <summary>
        /// Choosing download clears any chosen local file, so after this runs only the download
        /// flag of the two sources is set. The folder and clear buttons are disabled in both panels
        /// and Next is enabled. The guard skips all of this when another handler is changing the
        /// checkbox in code.
        /// </summary>
        void DownloadInstallationCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_useLocalInstallationFile = false;
                m_isDownloadInstallation = true;
                m_filenameOpen = "";
                LocalInstallationFileLabel.Content = "Local Installation File";

                OpenFolderButton.IsEnabled = false;
                ClearLocalInstallationFileLabelButton.IsEnabled = false;

                OpenFolderButton.IsEnabled = false;
                ClearLocalInstallationFileLabelButton.IsEnabled = false;
                NextButton.IsEnabled = true;

                NormalLocalInstallationFileLabel.Content = "Local Installation File";

                NormalOpenFolderButton.IsEnabled = false;
                NormalClearLocalInstallationFileLabelButton.IsEnabled = false;
                NormalNextButton.IsEnabled = true;

                // DownloadListSelectionChange_Handler treats index 0 as the local-file choice, so
                // index 1 is the first real download entry.
                DownloadListInstallationFileCombobox.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Unchecking download leaves neither source chosen. Next stays disabled and the folder and
        /// clear buttons are enabled so that a local file can be picked.
        /// </summary>
        void DownloadInstallationUncheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_isDownloadInstallation = false;
                m_useLocalInstallationFile = false;
                OpenFolderButton.IsEnabled = true;
                ClearLocalInstallationFileLabelButton.IsEnabled = true;
                NextButton.IsEnabled = false;

                NormalOpenFolderButton.IsEnabled = true;
                NormalClearLocalInstallationFileLabelButton.IsEnabled = true;
                NormalNextButton.IsEnabled = false;

                // Index 0 stands for the local-file choice and matches the unchecked state.
                DownloadListInstallationFileCombobox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Reads again what is installed and shows a cross on an indicator when something is still
        /// present; nothing here sets a tick. If headset support is not installed, both of its
        /// indicators are hidden. Otherwise a cross shows when any of its four product codes is
        /// still non-empty.
        /// </summary>
        void ValidateAfterUninstalled()
        {
            ValidateInstalledApplications();

            // A non-empty product code after ValidateInstalledApplications means the product
            // uninstall did not take. The code fields are read through Length, so they must be
            // non-null strings that are empty when nothing is installed.
            if (m_svdCurrentInstalledProductCode.Length != 0)

            {
                UninstallNpTickLb.Visibility = Visibility.Collapsed;
                UninstallNpCrossLb.Visibility = Visibility.Visible;
            }

            if (!m_isPlantronicsInstalled)
            {
                UninstallingPlantronicsSupportsTickLb.Visibility = Visibility.Collapsed;
                UninstallingPlantronicsSupportsCross.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCode.Length > 0 ||
                    m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCode.Length > 0 ||
                    m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCode.Length > 0 ||
                    m_plantronics_HUB_SOFTWARE_CurrentInstalledProductCode.Length > 0
                    )
                {
                    UninstallingPlantronicsSupportsTickLb.Visibility = Visibility.Collapsed;
                    UninstallingPlantronicsSupportsCross.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// After confirmation, runs the cleanup uninstall with Close disabled so the window can't
        /// be closed part way through. m_isBeenCleanup records the choice, and NextButton_Click
        /// later uses it to recreate the installer registry setup. Cancelling clears the flag.
        /// </summary>
        void UninstallCleanupClk(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                if (MessageBox.Show(this, "This will uninstall and delete all files associated with SelectVoice Desktop installed previously.\n\n Click OK to confirm.", 
                    "Remove NP2",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    m_isBeenCleanup = true;
                    CloseBtn.IsEnabled = false;

                    StartupNormalUserBorder.Visibility = Visibility.Collapsed;
                    UninstallCleanupInProgressBorder.Visibility = Visibility.Visible;
                    CircularInProgressBarGrid.Visibility = Visibility.Visible;
                    CompletedLb.Visibility = Visibility.Collapsed;

                    if (!UninstallSelectVoiceDesktopCleanup())
                    {
                        UninstallCleanupInProgressBorder.Visibility = Visibility.Collapsed;
                        StartupNormalUserBorder.Visibility = Visibility.Visible;

                        // An empty product code means nothing was found to uninstall, and that
                        // case gets its own message, apart from a failed uninstall.
                        if (m_svdCurrentInstalledProductCode.Length == 0)
                        {
                            MessageBox.Show(this, "Oops! Navigate Pro seem not installed.", "Uninstall Failed",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            MessageBox.Show(this, "Oops! Failed to uninstall Navigate Pro", "Uninstall Failed",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        // On failure the cleanup still runs. Both variants of the root registry
                        // folder, false and true, are deleted, then the data folder and the
                        // desktop shortcuts.
                        m_registryManager.DeleteRootFolder(false);
                        m_registryManager.DeleteRootFolder(true);

                        CleanupFolderFilesAssociated();
                        RemoveDesktopShortcut();

                        // Close is enabled again only on this failure path. After a successful
                        // cleanup the in-progress border stays up and Close stays disabled.
                        CloseBtn.IsEnabled = true;
                        return;
                    }
                }
                else
                {
                    m_isBeenCleanup = false;
                }
            }
        }

        /// <summary>
        /// Event-handler wrapper so the same uninstall can be attached to an event or called
        /// directly, as NextButton_Click does.
        /// </summary>
        void UninstallAndQuit(object sender, EventArgs e)
        {
            UninstallAndQuit();
        }

        /// <summary>
        /// The vendor-support registry flag is cleared before uninstalling. On failure, both the
        /// registry roots and the files are removed anyway. The installer then either moves on to
        /// removing vendor support, or reports the failure and exits with INSTALLATION_FAILED.
        /// </summary>
        void UninstallAndQuit()
        {
            // Switches to the cleanup progress view. The uninstalled-components indicator shows
            // only when m_isShowUninstalledComp is set.
            StartupNormalUserBorder.Visibility = Visibility.Collapsed;
            UninstallCleanupInProgressBorder.Visibility = Visibility.Visible;
            CircularInProgress.Visibility = Visibility.Visible;

            CircularInProgressBarGrid.Visibility = Visibility.Visible;
            CompletedLb.Visibility = Visibility.Collapsed;
            UninstallNpCircularProgressBar.Visibility = Visibility.Visible;
            UninstalledCompInd.Visibility = m_isShowUninstalledComp ? Visibility.Visible : Visibility.Collapsed;

            m_registryManager.WriteRegistryToLocalMachineSetting("PlantronicsHeadsetSupportEnable", 0);


            // On success nothing more happens here. On failure the normal panel comes back, a
            // cross is shown, and the root removed by DeleteNavigate1RootFolder is deleted along
            // with both root variants, the data folder and the shortcuts.
            if (!UninstallAllSelectVoiceDesktop())
            {
                UninstallNpCircularProgressBar.Visibility = Visibility.Collapsed;
                UninstallNpCrossLb.Visibility = Visibility.Visible;
                UninstallCleanupInProgressBorder.Visibility = Visibility.Collapsed;
                StartupNormalUserBorder.Visibility = Visibility.Visible;

                m_registryManager.DeleteNavigate1RootFolder();
                m_registryManager.DeleteRootFolder(false);
                m_registryManager.DeleteRootFolder(true);
                CleanupFolderFilesAssociated();
                RemoveDesktopShortcut();

                // If headset support is installed, the state moves on to removing it and the
                // installer keeps running. The process exits only when it is not installed.
                if (IsPlantronicsSupportInstall())
                {
                    m_installationState = Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT;
                    UninstalledSelectedToUninstallAllPlantronicsSupport();

                }
                else
                {
                    MessageBox.Show(this, "Uninstall Navigate Pro failed\r\nInstaller will quit.",
                    "Uninstall Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The product uninstall reported failure, so the exit code says so.
                    Environment.Exit((int)ErrorCode.INSTALLATION_FAILED);
                }
            }

        }

        /// <summary>
        /// The confirmation text names the product only when m_isUninstallSelectVoiceDesktop is
        /// set; otherwise the placeholder gets an empty string. On OK, the update, download and
        /// auto-start options are locked and unticked, headset removal is pre-ticked if support is
        /// present, and Next is enabled, so clicking it takes the uninstall path. The guard is
        /// raised while these controls change, so their own handlers do nothing.
        /// </summary>
        void UninstallChecked(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                string cleanupWhat = "";
                if (m_isUninstallSelectVoiceDesktop)
                {
                    // cleanupWhat is still empty at this point, so " and " is not added.
                    if (cleanupWhat.Length > 0)
                    {
                        cleanupWhat += " and ";
                    }
                    cleanupWhat += m_svd;
                }
                if (MessageBox.Show(this, string.Format("Uninstall and this will delete all files associated with {0} installed previously.\n\n Click OK to confirm.",
                    cleanupWhat
                    ),
                    "Remove NP2",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    m_isChangesIgnored = true;
                    m_isUninstallSelected = true;

                    AutoUpdatesLabel.IsEnabled = false;
                    AutoUpdatesChkBx.IsEnabled = false;
                    ControlUpdatesLabel.IsEnabled = false;
                    ControlUpdatesChkbx.IsEnabled = false;

                    NormalDownloadInstallationCheckbox.IsEnabled = false;
                    NormalDownloadInstallationCheckbox.IsChecked = false;
                    AutoStartupNavigateProCheckbox.IsEnabled = false;
                    AutoStartupNavigateProCheckbox.IsChecked = false;

                    // Headset removal is pre-ticked only when support is present. Both headset
                    // boxes are then disabled so the user can't change them.
                    if (IsPlantronicsSupportInstall())
                    {
                        NormalRemovePlantronicsSupportCheckbox.IsChecked = true;
                    }
                    else
                    {
                        NormalRemovePlantronicsSupportCheckbox.IsChecked = false;
                    }


                    NormalPlantronicsSupportCheckbox.IsChecked = false;
                    NormalRemovePlantronicsSupportCheckbox.IsEnabled = false;
                    NormalPlantronicsSupportCheckbox.IsEnabled = false;

                    NormalNextButton.IsEnabled = true;
                }
                else
                {
                    // Cancelling unticks the box while the guard is still clear.
                    UninstallChk.IsChecked = false;
                }

                // The guard is cleared on both branches, so later user changes are handled again.
                m_isChangesIgnored = false;
            }
        }

        /// <summary>
        /// Undoes UninstallChecked. It re-enables the update, download, auto-start and headset
        /// options, leaves the check boxes unticked, and disables Next until a source is chosen
        /// again.
        /// </summary>
        void UninstallUnchecked(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_isChangesIgnored = true;
                m_isUninstallSelected = false;

                AutoUpdatesLabel.IsEnabled = true;
                AutoUpdatesChkBx.IsEnabled = true;
                ControlUpdatesLabel.IsEnabled = true;
                ControlUpdatesChkbx.IsEnabled = true;

                NormalDownloadInstallationCheckbox.IsEnabled = true;
                NormalDownloadInstallationCheckbox.IsChecked = false;
                AutoStartupNavigateProCheckbox.IsEnabled = true;
                AutoStartupNavigateProCheckbox.IsChecked = false;

                NormalRemovePlantronicsSupportCheckbox.IsChecked = false;
                NormalPlantronicsSupportCheckbox.IsChecked = false;
                NormalRemovePlantronicsSupportCheckbox.IsEnabled = true;
                NormalPlantronicsSupportCheckbox.IsEnabled = true;

                NormalNextButton.IsEnabled = false;

                m_isChangesIgnored = false;
            }
        }

        /// <summary>
        /// The flag is set only after confirmation; cancelling leaves the flag unchanged.
        /// NextButton_Click uses it to wipe the registry roots, the data folder and the shortcuts
        /// before installing.
        /// </summary>
        void VirginInstallChecked(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                if (MessageBox.Show(this, "New installation and this will delete all files associated with NP2 installed previously.\n\n Click OK to confirm.",
                    "Remove NP2",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    m_isVirginInstallSelected = true;
                }
            }
        }

        /// <summary>
        /// Clears the clean-install choice without asking, because nothing is deleted until Next is
        /// clicked.
        /// </summary>
        void VirginInstallUnchecked(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                {
                    m_isVirginInstallSelected = false;
                }
            }
        }

        /// <summary>
        /// Deletes the per-user data folder under m_userLocalDirectory and everything in it; a
        /// missing folder is skipped. Exceptions from Directory.Delete, such as a file in use, are
        /// not caught here and reach the caller.
        /// </summary>
        void CleanupFolderFilesAssociated()
        {
            // SelectVoice Desktop
            string folderPath = m_userLocalDirectory + "\\NavigateSfb";
            if (Directory.Exists(folderPath))
            {
                Directory.Delete(folderPath, true);
            }
        }

        /// <summary>
        /// Deletes the product shortcut from the current user's desktop and from the all-users
        /// desktop. Each is checked first, so a missing shortcut is not an error, but a failed
        /// delete throws to the caller.
        /// </summary>
        void RemoveDesktopShortcut()
        {
            string userDesktopfolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            String allusersDesktopFoldpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);

            if (File.Exists(System.IO.Path.Combine(userDesktopfolder, "Navigate Pro.lnk")))
            {
                File.Delete(System.IO.Path.Combine(userDesktopfolder, "Navigate Pro.lnk"));
            }

            if (File.Exists(System.IO.Path.Combine(allusersDesktopFoldpath, "Navigate Pro.lnk")))
            {
                File.Delete(System.IO.Path.Combine(allusersDesktopFoldpath, "Navigate Pro.lnk"));
            }
        }

        /// <summary>
        /// Ticking means the user info file is to be imported, so the separate import button is
        /// disabled. The unchecked handler enables it again.
        /// </summary>
        void InstallUserInfoCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_isChangesIgnored = true;
                m_isInstallUserInfo = true;

                InstallUserInfoFileLabelButton.IsEnabled = false;

                m_isChangesIgnored = false;
            }
        }

        void InstallUserInfoCheckboxUnchecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_isChangesIgnored = true;
                m_isInstallUserInfo = false;

                InstallUserInfoFileLabelButton.IsEnabled = true;

                m_isChangesIgnored = false;
            }
        }

        /// <summary>
        /// Runs the import at once and disables both the button and the checkbox so it can't be
        /// started twice. Success shows a tick and a message, and the guard is cleared whether the
        /// import succeeds or fails.
        /// </summary>
        void InstallUserInfoFileLabelButtonClick_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_isChangesIgnored = true;
                InstallUserInfoFileLabelButton.IsEnabled = false;
                InstallUserInfoCheckbox.IsEnabled = false;
                // With the guard set above, the unchecked handler returns at once instead of
                // enabling the button that was just disabled.
                InstallUserInfoCheckbox.IsChecked = false;

                try
                {
                    InstallUserInfoCsvFile();
                    InstallUserLoginInfoTick.Visibility = Visibility.Visible;
                    MessageBox.Show(this, "Done", "Configure Windows Users Profiles",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                }
                catch (Exception ex)
                {
                    // The error goes only into the progress text, not into a dialog. On screen,
                    // the cross is the only sign of failure.
                    ProgressString += ex.Message + "\n\n";
                    InstallUserLoginInfoCross.Visibility = Visibility.Visible;
                }
                m_isChangesIgnored = false;
            }
        }

        void UserInfoFolder_Click(object sender, RoutedEventArgs e)
        {
            ChooseUseInfoFile();
        }

        /// <summary>
        /// An empty name means the dialog was cancelled, so the label is reset and both import
        /// controls are disabled. If the name equals the current label, nothing changes and the
        /// controls stay as they were.
        /// </summary>
        void ChooseUseInfoFile()
        {
            m_userInfoFilename = ChooseUserInfoFile();
            if (m_userInfoFilename.Length > 0)
            {
                if (m_userInfoFilename != UserInfoFileLabel.Content.ToString())
                {
                    InstallUserInfoFileLabelButton.IsEnabled = true;
                    InstallUserInfoCheckbox.IsEnabled = true;
                    UserInfoFileLabel.Content = m_userInfoFilename;
                }
            }
            else
            {
                UserInfoFileLabel.Content = "User Login Info File";
                // With no file there is nothing to import.
                InstallUserInfoCheckbox.IsChecked = false;
                InstallUserInfoFileLabelButton.IsEnabled = false;
                InstallUserInfoCheckbox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns the chosen CSV path, or an empty string when the dialog doesn't end with OK.
        /// Callers test Length to tell the two apart.
        /// </summary>
        string ChooseUserInfoFile()
        {
            string openFileName = "";
            System.Windows.Forms.OpenFileDialog folderBrowserDialog = new System.Windows.Forms.OpenFileDialog();
            folderBrowserDialog.DefaultExt = ".csv";
            folderBrowserDialog.Filter = "CSV | *.csv";
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                openFileName = folderBrowserDialog.FileName;
            }

            return openFileName;
        }

        /// <summary>
        /// This handler and the next only record the choice, and they are not guarded by
        /// m_isChangesIgnored.
        /// </summary>
        void KeepDownloadedInstationFileCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            m_isKeepDownloadedInstallationFile = true;
        }

        void KeepDownloadedInstationFileUncheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            m_isKeepDownloadedInstallationFile = false;
        }

        /// <summary>
        /// Opens the forum URL through the shell, so the system's default handler for it runs.
        /// m_isForumAlreadyOpened is set before the start and blocks a second open; in this method
        /// only the failure path clears it. The same Process object is reused across calls, and
        /// WebBrowserEventExit is attached to its exit event.
        /// </summary>
        void OpenForunButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_isForumAlreadyOpened)
            {
                MessageBox.Show(this, "An instance of Navigate Pro forum is already opened", "Info: Forum is already opened",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            m_isForumAlreadyOpened = true;
            if (m_webBrowserProcess == null)
            {
                m_webBrowserProcess = new Process();
            }

            try
            {
                // UseShellExecute lets FileName be a URL rather than an executable path.
                m_webBrowserProcess.StartInfo.UseShellExecute = true;
                m_webBrowserProcess.StartInfo.FileName = m_forumUrl;

                m_webBrowserProcess.Exited += new EventHandler(WebBrowserEventExit);
                // Process.Exited is raised only when EnableRaisingEvents is true.
                m_webBrowserProcess.EnableRaisingEvents = true;

                m_webBrowserProcess.Start();
            }
            catch (Exception winError)
            {
                string error = winError.Message;
                MessageBox.Show(this, "Fail in opening a Navigate forum", "Warning: failed to forum",
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                // Dropping the Process and clearing the flag lets the next click start again from
                // scratch.
                m_webBrowserProcess = null;
                m_isForumAlreadyOpened = false;
            }
        }

        /// <summary>
        /// Adding and removing headset support can't both be chosen. Checking add unticks remove in
        /// both panels, clears its flag, and writes 1 to the support value in both the user and the
        /// machine-wide settings.
        /// </summary>
        void AddPlantronicsSupportCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_addPlantronicsSupport = true;
                RemovePlantronicsSupportCheckbox.IsChecked = false;
                NormalRemovePlantronicsSupportCheckbox.IsChecked = false;

                m_removePlantronicsSupport = false;
                m_registryManager.WriteRegistry("PlantronicsHeadsetSupportEnable", 1);
                m_registryManager.WriteRegistryToLocalMachineSetting("PlantronicsHeadsetSupportEnable", 1);
            }
        }

        /// <summary>
        /// Unchecking only clears the flag; the registry value stays as last written.
        /// </summary>
        void AddPlantronicsSupportUncheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_addPlantronicsSupport = false;
            }
        }

        /// <summary>
        /// Mirror of the add handler. It unticks add in both panels and writes 0 to both registry
        /// locations.
        /// </summary>
        void RemovePlantronicsSupportCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_removePlantronicsSupport = true;
                PlantronicsSupportCheckbox.IsChecked = false;
                NormalPlantronicsSupportCheckbox.IsChecked = false;

                m_addPlantronicsSupport = false;
                m_registryManager.WriteRegistry("PlantronicsHeadsetSupportEnable", 0);
                m_registryManager.WriteRegistryToLocalMachineSetting("PlantronicsHeadsetSupportEnable", 0);
            }
        }

        void RemovePlantronicsSupportCheckboxUnchecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_removePlantronicsSupport = false;
            }
        }

        /// <summary>
        /// The keep choice is written to the registry at once, as 1 or 0, not when Next is clicked.
        /// </summary>
        void KeepCurrInstalledCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_keepCurrentInstalled = true;
                m_registryManager.WriteRegistry("KeepNP1Installed", 1);
            }
        }

        void KeepCurrInstalledUnchecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_keepCurrentInstalled = false;
                m_registryManager.WriteRegistry("KeepNP1Installed", 0);
            }
        }

        /// <summary>
        /// Returns to having no source. It clears the local file in both panels, enables picking a
        /// file or downloading again, and disables Next. Unlike most handlers here, it runs
        /// whatever the state of m_isChangesIgnored.
        /// </summary>
        void ClearLocalInstallationFileLabelButtonClick_Handler(object sender, RoutedEventArgs e)
        {
            LocalInstallationFileLabel.Content = "Local Installation File";
            NormalLocalInstallationFileLabel.Content = "Local Installation File";
            m_filenameOpen = "";
            m_useLocalInstallationFile = false;
            OpenFolderButton.IsEnabled = true;
            DownloadInstallationCheckbox.IsEnabled = true;

            m_isDownloadInstallation = false;
            NextButton.IsEnabled = false;

            NormalOpenFolderButton.IsEnabled = true;
            NormalDownloadInstallationCheckbox.IsEnabled = true;

            NormalNextButton.IsEnabled = false;
        }

        /// <summary>
        /// Index 0 is the local-file choice and changes buttons only once the window has loaded. An
        /// index from 1 to Count-1 picks an entry from the parallel lists m_listDownloadFileName,
        /// m_versionToBeInstalled and m_listDownloadedInstallationSubDirectory, and checks with a
        /// HEAD request that the file exists. Other indexes, including -1 for no selection, do
        /// nothing. For example, index 2 with file name F gives m_downloadAddress =
        /// m_webSiteAddress + F and m_downloadedLocation = m_downloadFolder + F.
        /// </summary>
        void DownloadListSelectionChange_Handler(object sender, SelectionChangedEventArgs e)
        {
            int index = DownloadListInstallationFileCombobox.SelectedIndex;

            if (index == 0)
            {
                if (m_isWindowLoaded)
                {
                    OpenFolderButton.IsEnabled = true;
                    ClearLocalInstallationFileLabelButton.IsEnabled = true;
                    NextButton.IsEnabled = false;
                }
            }
            else if (index > 0 && index < m_listDownloadFileName.Count)
            {
                m_downloadFileName = m_listDownloadFileName[index];
                m_downloadAddress = m_webSiteAddress + m_downloadFileName;
                m_svdVersion = m_versionToBeInstalled[index];

                // new Uri throws UriFormatException if the combined address is not a valid
                // absolute URI, and it does so before any request is made.
                Uri in_Uri = new Uri(m_downloadAddress);
                if (IsRemoteFileExist(m_downloadAddress, m_downloadFileName) == false)
                {
                    NextButton.IsEnabled = false;
                    NormalDownloadInstallationCheckbox.IsChecked = false;


                    // The question is asked only in the normal-user view. In the support view,
                    // IsRemoteFileExist shows its own error box when the request fails.
                    if (StartupNormalUserBorder.Visibility == Visibility.Visible)
                    {

                        string displayMsg = m_downloadFileName + " installation file is not available for download. \n\nChoose a different installation file now?";
                        if (MessageBox.Show(this, displayMsg, "Error: " + m_downloadFileName + " is not available.",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            // The file chooser goes through a background task back onto the UI
                            // dispatcher. The UI thread is busy until this handler returns, so the
                            // chooser opens only after that.
                            Task.Run(() =>
                            {
                                m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                                {
                                    ChooseLocalFileInstallation();
                                }));
                            });
                        }
                    }
                }
                else
                {
                    // The path is joined by plain concatenation, so m_downloadFolder must end with
                    // a path separator.
                    m_downloadedLocation = m_downloadFolder + m_downloadFileName;
                    if (index > 0)
                    {
                        // Switches to download mode for this entry, points setup at the entry's
                        // subdirectory, and clears any local file so only one source is set.
                        m_isDownloadInstallation = true;
                        m_installationSubDirectory = m_listDownloadedInstallationSubDirectory[index];
                        SetupFilePath(m_installationSubDirectory);

                        m_useLocalInstallationFile = false;
                        LocalInstallationFileLabel.Content = "Local Installation File";
                        m_filenameOpen = "";

                        OpenFolderButton.IsEnabled = false;
                        ClearLocalInstallationFileLabelButton.IsEnabled = false;
                    }
                    else
                    {
                        m_isDownloadInstallation = false;
                        m_useLocalInstallationFile = false;
                        OpenFolderButton.IsEnabled = true;
                        ClearLocalInstallationFileLabelButton.IsEnabled = true;
                    }
                    NextButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Sends a HEAD request so only the headers are fetched, and returns true only for status
        /// 200. Any exception returns false, including the WebException that WebRequest raises for
        /// error statuses and for name or connection failures. The error box appears only when the
        /// normal-user panel is collapsed.
        /// </summary>
        bool IsRemoteFileExist(string url, string downloadFileName)
        {
            try
            {
                //Creating the HttpWebRequest
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                //Setting the Request method HEAD, you can also use GET
                request.Method = "HEAD";
                //Getting the Web Response.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                //Returns TURE if the Status code == OK
                response.Close();
                return (response.StatusCode == HttpStatusCode.OK);
            }
            catch (Exception)
            {
                // No response!
                if (StartupNormalUserBorder.Visibility == Visibility.Collapsed)
                {
                    MessageBox.Show(this, downloadFileName + " installation file is not available for download. \n\nPlease choose another file in the Support settings",
                        "Error: " + downloadFileName + " is not available.",
                        MessageBoxButton.OK, MessageBoxImage.Error);

                }
                return false;
            }
        }


        /// <summary>
        /// The cancel flag is set first so that install steps which check it can stop. During a
        /// download, the download is cancelled. Otherwise the app quits with the success code only
        /// if installation has finished; before that, a click only sets the flag.
        /// </summary>
        public void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            m_isCancelInstallationRequested = true;
            if (m_downloadManager.IsDownLoading)
            {
                m_downloadManager.CancelDownload(true);
            }
            else
            {
                if (m_isInstallationCompleted)
                {
                    QuitApplication(ErrorCode.SUCCESS_NO_ERR_CODE);
                }
            }
        }

        /// <summary>
        /// Deletes every folder next to the installer whose name contains the earlier package
        /// prefix. The match is a substring test on the folder name, not on the whole path.
        /// </summary>
        void DeletePrevExtractInstallFolder()
        {
            // BaseDirectory is the folder the installer runs from. Each matching subfolder is
            // deleted with its contents, and delete errors are not caught here.
            string appFolder = AppDomain.CurrentDomain.BaseDirectory;
            if (appFolder.Length > 0)
            {
                var allDir = Directory.GetDirectories(appFolder);

                if (allDir.Count() > 0)
                {
                    foreach (string fullPath in (allDir))
                    {
                        if (Path.GetFileName(fullPath).Contains("Navigate Pro v1-1-"))
                        {
                            Directory.Delete(fullPath, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The order of steps matters. Uninstall returns before anything else. A prior cleanup, or
        /// a clean install after wiping the registry roots, recreates the installer registry setup.
        /// The source flags then pick a single path: local file first, then download, then
        /// headset-only changes. If none is set, only the panels are hidden and Cancel is enabled.
        /// </summary>
        public void NextButton_Click(object sender, RoutedEventArgs e)
        {
            m_isInstallationCompleted = false;

            if (m_isUninstallSelected)
            {
                // The taskbar pin is removed before the uninstall starts.
                UnpinNpTaskbar();
                UninstallAndQuit();
                return;
            }

            if (m_isBeenCleanup)
            {
                RecreateInstallerRegSetup();
            }

            if (m_isVirginInstallSelected)
            {
                m_registryManager.DeleteNavigate1RootFolder();
                m_registryManager.DeleteRootFolder(false);
                m_registryManager.DeleteRootFolder(true);

                // The setup is recreated right after the roots are deleted, so the installer's own
                // registry setup exists again for the install that follows.
                RecreateInstallerRegSetup();

                CleanupFolderFilesAssociated();
                RemoveDesktopShortcut();
            }

            // From here on the support controls are hidden, so settings can't change while the
            // chosen path runs.
            NormalInstallDetailsCheckbox.IsEnabled = false;
            NormalInstallDetailsCheckbox.Visibility = Visibility.Collapsed;
            SupportSettingStackPanel.Visibility = Visibility.Collapsed;

            if (m_useLocalInstallationFile)
            {
                StartInstallFromLocalInstallationFileThread();
            }
            else if (m_isDownloadInstallation)
            {
                // ask whether to reuse
                if (File.Exists(m_downloadedLocation))
                {
                    // An existing file at m_downloadedLocation is offered for reuse. A Yes sets
                    // m_useFileAlreadyExists before GetInstallationFromInternet is called; a No
                    // leaves the flag as it was.
                    if (MessageBox.Show(this, m_downloadFileName + " is already exists\n\r\n\r Use this file?", m_downloadFileName + " Existed",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        m_useFileAlreadyExists = true;
                    }
                }

                GetInstallationFromInternet();
            }
            else if (m_addPlantronicsSupport || m_removePlantronicsSupport)
            {
                StartInstallWithoutInstallationFileThread();
            }

            CancelButton.Content = "CancelButton";
            CancelButton.IsEnabled = true;
        }

        /// <summary>
        /// Unattended counterpart of NextButton_Click. It skips the uninstall and clean-install
        /// checks, selects download entry 1 straight from the parallel lists, and reuses an
        /// existing downloaded file without asking. Each list needs at least two entries, or the
        /// indexing throws. In the support view, a failed HEAD check still shows its error box.
        /// </summary>
        void AutoStartInstallation()
        {
            m_isInstallationCompleted = false;

            NormalInstallDetailsCheckbox.IsEnabled = false;
            NormalInstallDetailsCheckbox.Visibility = Visibility.Collapsed;
            SupportSettingStackPanel.Visibility = Visibility.Collapsed;

            m_useLocalInstallationFile = false;
            m_isDownloadInstallation = true;

            int index = 1;
            m_downloadFileName = m_listDownloadFileName[index];
            m_downloadAddress = m_webSiteAddress + m_downloadFileName;
            m_svdVersion = m_versionToBeInstalled[index];

            Uri in_Uri = new Uri(m_downloadAddress);
            IsRemoteFileExist(m_downloadAddress, m_downloadFileName);
            m_downloadedLocation = m_downloadFolder + m_downloadFileName;
            if (index > 0)
            {
                m_isDownloadInstallation = true;
                m_installationSubDirectory = m_listDownloadedInstallationSubDirectory[index];
                SetupFilePath(m_installationSubDirectory);

                m_useLocalInstallationFile = false;
                LocalInstallationFileLabel.Content = "Local Installation File";
                m_filenameOpen = "";

                OpenFolderButton.IsEnabled = false;
                ClearLocalInstallationFileLabelButton.IsEnabled = false;
            }
            else
            {
                m_isDownloadInstallation = false;
                m_useLocalInstallationFile = false;
                OpenFolderButton.IsEnabled = true;
                ClearLocalInstallationFileLabelButton.IsEnabled = true;
            }

            if (m_useLocalInstallationFile)
            {
                StartInstallFromLocalInstallationFileThread();
            }
            else if (m_isDownloadInstallation)
            {
                if (File.Exists(m_downloadedLocation))
                {
                    m_useFileAlreadyExists = true;
                }

                GetInstallationFromInternet();
            }
            else if (m_addPlantronicsSupport || m_removePlantronicsSupport)
            {
                StartInstallWithoutInstallationFileThread();
            }

            CancelButton.Content = "CancelButton";
            CancelButton.IsEnabled = true;
        }

        /// <summary>
        /// Returns true when the GUI process is found, after starting the thread that waits for it
        /// to quit. Otherwise it restores the normal panel, hides the waiting panel and calls the
        /// hub quit method. isSuccess tells whether the quit message was sent, but only the found
        /// result is returned.
        /// </summary>
        bool WaitForUserToCloseNavigatePro()
        {
            bool isYes = false;
            bool isSuccess = false;
            if (IsNavigateAlreadyRunning(ref isSuccess))
            {
                isYes = true;
                StartWaitForNavigateProQuitThread();
            }
            else
            {
                isYes = false;
                StartupNormalUserBorder.Visibility = Visibility.Visible;
                StartupEngineeringSupportBorder.Visibility = Visibility.Collapsed;
                WaitForNavigateProToClose.Visibility = Visibility.Collapsed;

                QuitPlantroniceSupportPltHub();
            }
            return isYes;
        }

        /// <summary>
        /// Asks a running GUI instance to quit. If the first send fails, it looks the process up
        /// again and sends once more. This uses the IsNavigateAlreadyRunning overload that returns
        /// the Process itself.
        /// </summary>
        void HandleNavigateProRunning()
        {
            bool isSentCommandSuccess = false;
            Process naviagteProRunning = null;
            if (IsNavigateAlreadyRunning(ref naviagteProRunning))
            {
                if (naviagteProRunning != null)
                {
                    // Refresh discards cached process information, so the send works with current
                    // data.
                    naviagteProRunning.Refresh();
                    isSentCommandSuccess = SendMessageToNavigateProProcess("Software Update", "Quit Now", naviagteProRunning);
                    if (isSentCommandSuccess == false)
                    {
                        if (IsNavigateAlreadyRunning(ref naviagteProRunning))
                        {
                            isSentCommandSuccess = SendMessageToNavigateProProcess("Software Update", "Quit Now", naviagteProRunning);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Scans all processes for the GUI executable name, then checks the window handles that
        /// EnumerateProcessWindowHandles yields for one of three expected titles. A match restores
        /// the window if it is minimised, brings it to the front, marks it running, sends the quit
        /// message and stops the scan. A process of that name with no matching window still gets
        /// the message but is not counted as running. The result is also kept in
        /// m_isNavigateProProcessRunning, while m_navigateProProcessRunning is set to null.
        /// </summary>
        public bool IsNavigateAlreadyRunning(ref bool isSuccess)
        {
            isSuccess = false;
            m_navigateProProcessRunning = null;
            m_isNavigateProProcessRunning = false;

            bool isFound = false;
            // to find navigate is running
            foreach (Process theprocess in System.Diagnostics.Process.GetProcesses())
            {

                if (theprocess != null)
                {
                    if (theprocess.ProcessName == "NavigateSFB_GUI")
                    {
                        // One builder with capacity 256 is reused for every handle. GetWindowText
                        // overwrites it, and a return of 0 means no text, so that handle is
                        // skipped.
                        StringBuilder builder = new StringBuilder(256);
                        foreach (IntPtr pointer in EnumerateProcessWindowHandles(theprocess.Id))
                        {
                            if (GetWindowText(pointer, builder, 256) > 0)
                            {
                                String strFromWindowHandle = builder.ToString();
                                if (strFromWindowHandle == "NavigateSFB" ||
                                    strFromWindowHandle == "NavigateSFB_GUI" ||
                                    strFromWindowHandle == m_navigatePro
                                    )
                                {
                                    // IsIconic is true for a minimised window, which is restored
                                    // before SetForegroundWindow so it actually appears.
                                    if (IsIconic(pointer))
                                    {
                                        ShowWindow(pointer, MainWindow.ShowWindowEnum.Restore);
                                    }

                                    SetForegroundWindow(pointer);
                                    // Bring to front  

                                    m_isNavigateProProcessRunning = true;
                                    isFound = true;

                                    // Cached process data is dropped before the quit message is
                                    // sent.
                                    theprocess.Refresh();
                                    isSuccess = SendMessageToNavigateProProcess("Software Update", "Quit Now", theprocess);
                                    break;
                                }
                            }
                        }

                        if (isFound)
                        {
                            break;
                        }
                        // Reached only when no window of this process matched. The message is
                        // still sent, its result is ignored, and the scan goes on to later
                        // processes.
                        SendMessageToNavigateProProcess("Software Update", "Quit Now", theprocess);
                    }
                }
            }

            return m_isNavigateProProcessRunning;
        }

        #endregion
    }
}
