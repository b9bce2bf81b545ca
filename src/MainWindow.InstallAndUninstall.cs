/*
 * Drives the external steps of installing and removing the main application and its support
 * packages. It builds msiexec, reg.exe, cmd.exe and PowerShell command lines and hands them to
 * process runners. Installer paths come from fields that SetupReferencesToIntallationDirectory
 * fills from the current directory. Removal of the three SDK packages is sequenced through
 * m_installationState, one state and one msiexec run per call. Most launch failures are reported
 * the same way: m_isInstallationCompleted and m_isInstallationFailed are set and
 * m_installationCompletedSignalEvent is signalled. Before removal, user preferences are exported
 * from the registry to a .reg backup, after a version check decides whether a stored value loses
 * its line breaks.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Management.Automation;
using System.Management;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using System.ServiceProcess;
using System.Windows.Threading;
using NavigateProInstallerExe.Utils;
namespace NavigateProInstallerExe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaces fileName with a file holding exactly str. Any existing file is deleted, an
        /// empty one is created, then str is written in append mode to that empty file. directory
        /// is created if missing, but fileName is used as given and is not combined with directory,
        /// so it must already be a full path or be relative to the current directory. Both ref
        /// parameters are only read. Exceptions are shown in a message box rather than thrown.
        /// </summary>
        public void AppendToFile(string windowsUserHomeDirectory, string directory, ref string fileName, ref string str)
        {
            // errorStatus records the last step reached so the message box title names where it
            // stopped; for example, an existing file that File.Delete cannot remove gives the
            // title "Exception in AppendToFile: 5".
            int errorStatus = 0;
            try
            {
                // A missing home directory ends the call silently, with no file written and no
                // message.
                if (!Directory.Exists(windowsUserHomeDirectory))
                {
                    errorStatus = 1;
                    return;
                }
                errorStatus = 2;
                if (!Directory.Exists(directory))
                {
                    errorStatus = 3;
                    // CreateDirectory also creates any missing parent folders of directory.
                    Directory.CreateDirectory(directory);
                }
                errorStatus = 4;
                if (File.Exists(fileName))
                {
                    errorStatus = 5;
                    File.Delete(fileName);
                }
                errorStatus = 6;
                // Opening with OpenOrCreate and closing straight away leaves an empty file, so the
                // append below starts writing at offset zero.
                FileStream fs1 = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                errorStatus = 7;
                StreamWriter writer = new StreamWriter(fs1);
                errorStatus = 8;
                writer.Close();
                errorStatus = 9;
                fs1.Close();
                errorStatus = 10;

                FileStream fs2 = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                errorStatus = 11;
                // StreamWriter built on a stream without an encoding writes UTF-8 without a byte
                // order mark.
                StreamWriter writer2 = new StreamWriter(fs2);
                errorStatus = 12;
                writer2.Write(str);
                errorStatus = 13;
                writer2.Close();
                errorStatus = 14;
                fs2.Close();
                errorStatus = 15;
            }
            catch (Exception e)
            {
                // The catch swallows the exception after showing it, so callers get no signal of
                // success or failure.
                MessageBox.Show(e.Message + "\n" + e.StackTrace + "\n" + windowsUserHomeDirectory + "\n" + directory + "n", "Exception in AppendToFile: " + errorStatus, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return;
        }
        /// <summary>
        /// Runs a cmd.exe cd command through ExecuteCommandlineObject, with m_exePath as the
        /// child's working directory.
        /// </summary>
        public void ChangeWorkingDirectoryToInstallation()
        {
            string processToRun = "cmd.exe";
            string arguments = "/C cd /d \"%~dp0\" ";
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, m_exePath);
            }
            catch (Exception)
            {
                // A launch failure counts as a failed installation; both flags are set before the
                // event is signalled, so a waiter woken by Set already sees the final state.
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }
        /// <summary>
        /// Returns the folder that holds the entry executable. This can differ from
        /// Environment.CurrentDirectory, which SetupReferencesToIntallationDirectory builds on.
        /// </summary>
        public string GetCurrentWorkingDirectory()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }
        /// <summary>
        /// Paths are built from Environment.CurrentDirectory, not from the executable location.
        /// Both callers (START_INSTALLATION) first set it to the extracted package folder, so the
        /// paths hold wherever the installer was launched from.
        /// </summary>
        private void SetupReferencesToIntallationDirectory()
        {
            // Plain concatenation: with a current directory of D:\Extract, m_workingdirectory
            // becomes D:\Extract\Installation and m_userPreferenceFile becomes
            // D:\Extract\Installation\Registry_Backup.reg.
            string currentDirectory = Environment.CurrentDirectory;
            m_workingdirectory = currentDirectory + @"\Installation";
            m_vs2015SupportDirectory = currentDirectory + @"\Installation\VS2015Prerequesites";
            m_plantronicsDirectory = currentDirectory + @"\Installation\Plantronics";
            m_userPreferenceFile = currentDirectory + @"\Installation\Registry_Backup.reg";
            return;
        }
        #region Header and Buttons
        private void HideButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowInTaskbar is set before minimizing so the minimized window still has a taskbar
            // button to restore from.
            ShowInTaskbar = true;
            WindowState = WindowState.Minimized;
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // While a download runs, closing only requests cancellation; the window stays open and
            // QuitApplication is not called from here.
            if (m_downloadManager.IsDownLoading)
            {
                m_isCancelInstallationRequested = true;
                m_downloadManager.CancelDownload(true);
            }
            else
            {
                QuitApplication();
            }
        }
        /// <summary>
        /// Exits the process with error cast to int as its exit code, unless an install, uninstall
        /// or restore step is running, in which case it only warns. Environment.Exit does not
        /// return, so nothing after a successful quit runs.
        /// </summary>
        private void QuitApplication(ErrorCode error = ErrorCode.SUCCESS_NO_ERR_CODE)
        {
            // The seven listed states are the ones during which quitting is refused; every other
            // state can quit, including DOWNLOADING_INSTALLATION_FILE, which first asks for
            // confirmation.
            if ((m_installationState != Enum_InstallationState.UNINSTALLING_CURRENT_SELECTVOICE_DESKTOP) &&
                (m_installationState != Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKStartup) &&
                (m_installationState != Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKRuntime) &&
                (m_installationState != Enum_InstallationState.INSTALLING_PLANTRONICES_SpokesSDKNativeRuntime) &&
                (m_installationState != Enum_InstallationState.INSTALLING_VS2015_PREREQUISITES) &&
                (m_installationState != Enum_InstallationState.INSTALLING_NEW_SELECTVOICEDESKTOP) &&
                (m_installationState != Enum_InstallationState.RESTORING_USER_PREFEFERNCES_NAVIGATE_PRO))
            {
                // Only during a download is the user asked to confirm; answering No returns with
                // m_isInstallerToQuit unchanged and the installer still running.
                if ((m_installationState == Enum_InstallationState.DOWNLOADING_INSTALLATION_FILE))
                {
                    if (MessageBoxResult.Yes != MessageBox.Show(this, "Are you sure to quit?", "Exit.",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    {
                        return;
                    }
                }
                m_isInstallerToQuit = true;
                // When m_activeHoursStart is zero or more, AllowWindowsRestart and
                // RestoreUsersProfileNavigatePro run before exit; a negative value skips both.
                if (m_activeHoursStart >= 0)
                {
                    AllowWindowsRestart();
                    RestoreUsersProfileNavigatePro();
                }
                if (m_installFromCommandline == true)
                {
                    // For a command-line run, a synthetic Enter key event is sent through
                    // keybd_event before the process exits.
                    keybd_event(VK_RETURN, KEYBOARD_HW_SCAN_CODE, KEYEVENTF_EXTENDEDKEY, 0);
                }
                Environment.Exit((int)error);
            }
            else
            {
                if (m_installFromCommandline == false)
                {
                    // This is queued on the UI thread, which owns the window, so the click handler
                    // returns at once.
                    Dispatcher.BeginInvoke(new Action(() =>
                 {
                     System.Media.SystemSounds.Exclamation.Play();
                     MessageBox.Show(this, "Please allow the installation to complete", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                 }));
                }

            } //end of if()
        }
        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a maximized window is restored; in any other state the click does nothing.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }
        private bool ISelectVoiceDesktopExist()
        {
            // The result depends on m_selectVoiceDesktopExe already holding the executable's full
            // path.
            string fullPathFileName = m_selectVoiceDesktopExe;
            return File.Exists(fullPathFileName);
        }
        private bool IsFileExist(string fullPathFileName)
        {
            return File.Exists(fullPathFileName);
        }
        private void DeleteFile(string fullPathFileName)
        {
            // A missing file is ignored, but a file that exists and cannot be deleted still
            // throws, and the callers in this class do not catch that.
            if (File.Exists(fullPathFileName))
            {
                File.Delete(fullPathFileName);
            }
        }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left mouse button to be held down, which holds here because the
            // handler runs on MouseLeftButtonDown.
            this.DragMove();
        }
        #endregion Header and Buttons
        #region (Outdated) Save and Restore Preferenes in Navigate 1
        /// <summary>
        /// Sets the restore flags from m_svdVersion, strips CRLF from UserPrefIfMac, then exports
        /// the UserPref registry key to a backup file in m_workingdirectory.
        /// </summary>
        private void SaveUsersProfileInNavigate_1()
        {
            // The saving indicator is made visible before any work starts and is not hidden again
            // within this method.
            SavingUserPreferences.Visibility = Visibility.Visible;

            bool isInstalledVersionScanable = false;
            try
            {
                Version versionBaseline = new Version("1.1.1.86");
                // A null or malformed m_svdVersion makes the Version constructor throw, which
                // lands in the catch with the older-version flag values.
                Version instalationdVersion = new Version(m_svdVersion);
                if (instalationdVersion.CompareTo(versionBaseline) > 0)
                {
                    m_isNewInstallationLaterThanInstalled = true;
                    m_restoreNewLine = false;
                    m_prefIfMacValueHasNewLine = false;
                }
                else
                {
                    m_isNewInstallationLaterThanInstalled = false;
                    m_restoreNewLine = true;
                    m_prefIfMacValueHasNewLine = true;
                }
                // This is set only after the comparison succeeds, and it gates the registry
                // rewrite below whichever branch was taken.
                isInstalledVersionScanable = true;
            }
            catch (Exception e)
            {
                isInstalledVersionScanable = false;
                m_isNewInstallationLaterThanInstalled = false;
                m_restoreNewLine = true;
                m_prefIfMacValueHasNewLine = true;
                string msg1 = e.Message;
                string msg2 = "\n m_newInstallationVersion:" + m_newInstallationVersion + "\n m_navigateProVersion: " + m_svdVersion;
                MessageBox.Show(this, "Exception in Comparing Versions in Saving Preferences Navigate 1: \n\n" + msg1 + msg2, "Error in Saving Preferences", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (true == isInstalledVersionScanable)
            {
                try
                {
                    string prefIfMacValue = m_registryManager.ReadAndCreateRegistryMemberStrType("UserPrefIfMac", "0");
                    // Every CRLF pair is removed, not only a trailing one; for example, a value of
                    // ab followed by CRLF, then cd followed by CRLF, is written back as abcd.
                    prefIfMacValue = prefIfMacValue.Replace("\r\n", string.Empty);
                    // now write without NewLine
                    m_registryManager.WriteRegistry("UserPrefIfMac", prefIfMacValue);
                }
                catch (Exception e)
                {
                    // A registry failure resets the flags to the older-version values, as an
                    // unparsable version does, but the export below still runs.
                    m_isNewInstallationLaterThanInstalled = false;
                    m_restoreNewLine = true;
                    m_prefIfMacValueHasNewLine = true;
                    string msg = e.Message;
                    MessageBox.Show(this, "Error in Accesing Registry in Saving Preferences Navigate 1: \n\n" + msg, "Error in Saving Preferences", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // The earlier Navigate1 backup, the export target in m_workingdirectory, is removed
            // first.
            DeleteFile(m_workingdirectory + "\\Navigate1Registry_Backup.reg");
            string processToRun = "reg.exe";
            // The .\ target is relative to the working directory passed to
            // ExecuteCommandlineObject, which is the same m_workingdirectory the delete above
            // cleared. No /y is passed, so reg export would otherwise ask before overwriting an
            // existing file.
            string arguments = "export HKEY_CURRENT_USER\\Software\\ValvaRen\\Navigate\\UserPref .\\Navigate1Registry_Backup.reg";
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, m_workingdirectory);
            }
            catch (Exception e)
            {
                string msg = e.Message;
                MessageBox.Show(this, "Exception in Saving Preferences Navigate 1 preferences: \n\n" + msg, "Error in Saving Preferences", MessageBoxButton.OK, MessageBoxImage.Error);

                // Uses the same failure signal as the other launch failures, so the waiting
                // installer ends as failed.
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }
        #endregion Save and Restore Preferenes in Navigate 1
        #region Save and Restore Preferences
        private void SaveUsersProfileInNavigatePro()
        {
            SavingUserPreferences.Visibility = Visibility.Visible;
            m_debugExecSequenceNumber = 300;
            DebugShowWindowsMessagebox("SaveUsersProfileInNavigatePro()\n");
            int compareResult = 0;
            try
            {
                Version versionBaseline = new Version("1.1.1.87");   // baseline version where package.json didn't have trailing new line, in v1.1.1.86 and prior versions.
                m_debugExecSequenceNumber = 301;
                DebugShowWindowsMessagebox("basedlineVersion: " + versionBaseline.ToString() + "\nm_newInstallationVersion: " + m_newInstallationVersion + "\n\n");
                Version newInstallationVersion = null;
                // The value parsed is m_svdVersion. TryParse returns false rather than throwing on
                // a null or malformed string, and that case is scored 0, the same as an equal
                // version.
                if (!Version.TryParse(m_svdVersion, out newInstallationVersion))
                {
                    compareResult = 0;
                    m_debugExecSequenceNumber = 302;
                    DebugShowWindowsMessagebox("Invalid format m_newInstallationVersion: \n\n" + m_newInstallationVersion + "\n\nAnd assume same version\n");
                }
                else
                {
                    m_debugExecSequenceNumber = 303;
                    DebugShowWindowsMessagebox("basedlineVersion: " + versionBaseline.ToString() + "\nnewInstallationVersion: " + newInstallationVersion.ToString() + "\n\n");
                    compareResult = newInstallationVersion.CompareTo(versionBaseline);
                    m_debugExecSequenceNumber = 304;
                    DebugShowWindowsMessagebox("Done CompareTo() result: " + compareResult.ToString() + "\n");
                }
            }
            catch (Exception e)
            {
                compareResult = 0;
                string msg = e.Message;
                m_debugExecSequenceNumber = 305;
                DebugShowWindowsMessagebox("Exception in CompareTo Error:\n\n" + msg);
            }


            if (compareResult >= 0)
            {
                m_debugExecSequenceNumber = 306;
                DebugShowWindowsMessagebox("Done CompareTo() result: " + "\n\nSame or Later (newer) than based line version (1.1.1.87)");
                m_isNewInstallationLaterThanInstalled = true;
                m_restoreNewLine = false;
                m_prefIfMacValueHasNewLine = false;
            }
            else // compareResult = -1
            {
                m_isNewInstallationLaterThanInstalled = false;
                m_restoreNewLine = true;
                m_prefIfMacValueHasNewLine = true;
            }
            m_debugExecSequenceNumber = 307;
            DebugShowWindowsMessagebox("Start Remove carriage UserPrefIfMac\n");
            // Unlike SaveUsersProfileInNavigate_1, this read and write sit outside any try, so a
            // registry exception leaves the method before the old backup is deleted or the export
            // runs.
            if (compareResult > 0)
            {
                // this is a required workaround when new installed version of SND is 1.1.1.87 and SND that currently installed is 1.1.1.86 and below
                string prefIfMacValue = m_registryManager.ReadAndCreateRegistryMemberStrType("UserPrefIfMac", "0");
                m_debugExecSequenceNumber = 308;
                DebugShowWindowsMessagebox("Registry UserPrefIfMac:\n\n" + prefIfMacValue);
                prefIfMacValue = prefIfMacValue.Replace("\r\n", string.Empty);
                m_debugExecSequenceNumber = 309;
                DebugShowWindowsMessagebox("Str.Replace UserPrefIfMac:\n\n" + prefIfMacValue);
                // now write without NewLine
                m_registryManager.WriteRegistry("UserPrefIfMac", prefIfMacValue);
                m_debugExecSequenceNumber = 310;
                DebugShowWindowsMessagebox("Written Reistry UserPrefIfMac:\n\n" + prefIfMacValue);
            }

            // The old backup, the export target in m_workingdirectory, is removed before reg.exe
            // runs so that a failed export leaves no stale file to restore from.
            DeleteFile(m_workingdirectory + "\\NavigateProRegistry_Backup.reg");
            m_debugExecSequenceNumber = 311;
            DebugShowWindowsMessagebox("Start Exporting\n\nHKEY_CURRENT_USER\\Software\\Meldanor\\SelectVoiceDesktop\\UserPref");
            string processToRun = "reg.exe";
            // The backup file name differs from the one used by SaveUsersProfileInNavigate_1, so
            // both backups can exist side by side in m_workingdirectory.
            string arguments = "export HKEY_CURRENT_USER\\Software\\Meldanor\\SelectVoiceDesktop\\UserPref .\\NavigateProRegistry_Backup.reg";
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, m_workingdirectory);
            }
            catch (Exception e)
            {
                string msg = e.Message;
                MessageBox.Show(this, "Exception in Saving Preferences Navigate Pro: \n\n" + msg, "Error in Saving Preferences", MessageBoxButton.OK, MessageBoxImage.Error);
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }
        #endregion Save and Restore Preferences
        /// <summary>
        /// Removes the currently installed product by its product code. When m_keepCurrentInstalled
        /// is true, it skips the removal and hands straight over to the next installation step.
        /// </summary>
        private void UninstallNavigatePro()
        {
            if (m_keepCurrentInstalled == false)
            {
                UninstallCurrentNavigatePro.Visibility = Visibility.Visible;
                UninstallCurrentNavigateProCircularProgressBar.Visibility = Visibility.Visible;
                string productCode = "";
                // A non-empty m_svdCurrentInstalledProductCode is used; otherwise productCode
                // stays empty and the else branch below marks the installation failed.
                if (m_svdCurrentInstalledProductCode.Length > 0)
                {
                    productCode = m_svdCurrentInstalledProductCode;
                }
                if (productCode.Length > 0)
                {
                    // msiexec /x removes the product named by the quoted code; /norestart
                    // suppresses any reboot, and /passive with /quiet keeps the run unattended.
                    string arguments = "/x " + "\"" + productCode + "\" /norestart /passive /quiet";
                    string processToRun = "msiexec";
                    try
                    {
                        ExecuteCommandlineObject(processToRun, arguments, m_workingdirectory);
                    }
                    catch (Exception)
                    {
                        m_isInstallationCompleted = true;
                        m_isInstallationFailed = true;
                        m_installationCompletedSignalEvent.Set();
                    }
                }
                else
                {
                    // With no product code to remove, this overload treats the run as failed,
                    // unlike the overload taking prodCode, which moves on instead.
                    m_isInstallationCompleted = true;
                    m_isInstallationFailed = true;
                    m_installationCompletedSignalEvent.Set();
                    return;
                }
            }
            else
            {
                // Dispatcher.Invoke runs proceedNextInstallationStep synchronously on the window's
                // thread at Input priority, so this method returns only after that call returns.
                m_mainWindow.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    proceedNextInstallationStep();
                }));
            }
        }
        /// <summary>
        /// Uninstalls the given product code. An empty code is not an error here; it simply
        /// advances to the next installation state through ProgressNextInstallationState.
        /// </summary>
        private void UninstallNavigatePro(string prodCode)
        {
            UninstallCurrentNavigatePro.Visibility = Visibility.Visible;
            UninstallCurrentNavigateProCircularProgressBar.Visibility = Visibility.Visible;
            if (prodCode.Length > 0)
            {
                string arguments = "/x " + "\"" + prodCode + "\" /norestart /passive /quiet";
                string processToRun = "msiexec";
                try
                {
                    ExecuteCommandlineObject(processToRun, arguments, m_workingdirectory);
                }
                catch (Exception)
                {
                    m_isInstallationCompleted = true;
                    m_isInstallationFailed = true;
                    m_installationCompletedSignalEvent.Set();
                }
            }
            else
            {
                ProgressNextInstallationState();
            }
        }
        private bool UninstallAllSelectVoiceDesktop()
        {
            bool status = false;

            // When m_isUninstallSelectVoiceDesktop is clear, this does nothing and returns false;
            // otherwise it returns whether UninstallSelectVoiceDesktop launched msiexec without
            // throwing.
            if (m_isUninstallSelectVoiceDesktop == true)
            {
                StatusProgress.Content = string.Format("Uninstalling SelectVoice Desktop {0}, please wait.", m_svdCurrentInstalledVersion);
                status = UninstallSelectVoiceDesktop();
            }
            return status;
        }
        /// <summary>
        /// Handles a finished uninstall process. The body is marshalled onto m_mainWindow's thread
        /// because WPF controls may be changed only from the thread that owns them, and an exit
        /// notification can arrive on another thread.
        /// </summary>
        private void CmdProcUninstallExit(object sender, EventArgs e)
        {
            m_mainWindow.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
            {
                string str = "";

                // While a removal is still pending, this starts it; only when none is pending does
                // it update the labels and call CleanupAndQuit.
                if (m_isUninstallSelectVoiceDesktop == true)
                {
                    StatusProgress.Content = string.Format("Uninstalling SelectVoice Desktop {0}, please wait.", m_svdCurrentInstalledVersion);
                    UninstallSelectVoiceDesktop();
                }
                else
                {
                    UninstallNpCircularProgressBar.Visibility = Visibility.Hidden;
                    UninstallNpTickLb.Visibility = Visibility.Visible;

                    // str stays empty unless the main product was removed, and in that case the
                    // labels read with no product name.
                    if (m_isSelectVoiceDesktopUninstalled == true)
                    {
                        str += m_svd;
                    }
                    UninstallNpLb.Content = string.Format("Uninstalling {0} ...", str);
                    DeleteNpFiles.Content = string.Format("Remove all files associated with {0} ...", str);

                    CleanupAndQuit();
                }
                return;

            }));

        }
        #region SelectVoice v3.x Uninstall
        private bool UninstallSelectVoiceDesktop()
        {
            bool status = false;
            if (m_isUninstallSelectVoiceDesktop == true)
            {
                // The pending flag is cleared before launch so that a repeat call does not start
                // msiexec again. m_isSelectVoiceDesktopUninstalled is set before the process runs,
                // so it records that removal was attempted, not that it succeeded.
                m_isUninstallSelectVoiceDesktop = false;

                m_isSelectVoiceDesktopUninstalled = true;

                string arguments = "/x " + "\"" + m_svdCurrentInstalledProductCode + "\" /norestart /passive /quiet";
                string processToRun = "msiexec";
                // These msiexec runs use m_extractWhereTo as their working directory, whereas the
                // ExecuteCommandlineObject-based removals use m_workingdirectory.
                string workingDirectory = m_extractWhereTo;
                try
                {
                    CommandLine commandPrompt = new CommandLine(processToRun, arguments, workingDirectory);
                    // Exited is subscribed before BeginRun, so the handler is attached before the
                    // process can finish.
                    commandPrompt.Exited += commandPrompt_CleanupExited;
                    commandPrompt.BeginRun();
                    status = true;
                }
                catch (Exception e)
                {
                    // A launch failure is only appended to ProgressString; it does not set the
                    // installation-failed flags or signal m_installationCompletedSignalEvent.
                    status = false;
                    string err = string.Format("Failed in cleanup uninstall {0} arguments in  + workingDirectory + \r\n", processToRun);
                    err += e.Message;
                    ProgressString += err + "\n";
                }
            }
            return status;
        }

        /// <summary>
        /// Runs the same msiexec removal without the pending-flag guard. It runs whenever a product
        /// code is known, returns false when the code is empty, and can be called any number of
        /// times.
        /// </summary>
        private bool UninstallSelectVoiceDesktopCleanup()
        {
            bool status = false;
            if (m_svdCurrentInstalledProductCode.Length > 0)
            {
                string arguments = "/x " + "\"" + m_svdCurrentInstalledProductCode + "\" /norestart /passive /quiet";
                string processToRun = "msiexec";
                string workingDirectory = m_extractWhereTo;
                try
                {
                    CommandLine commandPrompt = new CommandLine(processToRun, arguments, workingDirectory);
                    commandPrompt.Exited += commandPrompt_CleanupExited;
                    commandPrompt.BeginRun();
                    status = true;
                }
                catch (Exception e)
                {
                    status = false;
                    string err = string.Format("Failed in cleanup uninstall {0} arguments in  + workingDirectory + \r\n", processToRun);
                    err += e.Message;
                    ProgressString += err + "\n";
                }
            }
            return status;
        }
        #endregion SelectVoice v3.x Uninstall
        #region Scripts to Unpin SVD from the Taskbar
        /// <summary>
        /// Unpins by running a script file from a fixed install folder in a separate powershell.exe
        /// and blocking the calling thread until it exits. It returns true only for exit code 0,
        /// and false when no product code is known.
        /// </summary>
        private bool UnpinNpTaskbarScript()
        {
            bool status = false;
            if (m_svdCurrentInstalledProductCode.Length > 0)
            {
                string uninstall_script_path = @"C:\Program Files (x86)\Telappliant\SelectVoiceDesktop\res\Scripts";
                // The script is dot-sourced so that the Unpin-App function it defines can be used
                // by the command after the semicolon in the same session.
                string parameters = string.Format(". '{0}\\UnpinApp.ps1'; Unpin-App -appname 'SelectVoice Desktop'", uninstall_script_path);
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = string.Format("{0}", parameters),
                    WorkingDirectory = uninstall_script_path,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                // The process must have exited before ExitCode can be read; reading it from a
                // running process throws.
                process.WaitForExit();
                int exitCode = process.ExitCode;
                process.Close();

                status = (exitCode == 0) ? true : false;
            }
            return status;
        }

        /// <summary>
        /// Does the same unpin inside this process through a PowerShell runspace: it defines the
        /// function first, then invokes it with m_svd as the application name.
        /// </summary>
        private bool UnpinNpTaskbar()
        {
            bool status = false;
            if (m_svdCurrentInstalledProductCode.Length > 0)
            {
                // The function lists the items of a shell namespace folder, keeps those whose Name
                // equals $appname, and invokes each verb whose text, with accelerator ampersands
                // removed, matches Unpin from taskbar.
                string code = @"function Unpin-App([string]$appname){((New-Object -Com Shell.Application).NameSpace('shell:::{4234d49b-0245-4df3-b780-3893943456e1}').Items() |?{$_.Name -eq $appname}).Verbs() | ?{$_.Name.replace('&','') -match 'Unpin from taskbar'} | %{$_.DoIt()}}";

                using (PowerShell ps = PowerShell.Create())
                {
                    try
                    {
                        // useLocalScope false defines the function in the runspace's global scope,
                        // so the separate command added below can find it; this first Invoke runs
                        // only the definition.
                        ps.AddScript(code, false);
                        ps.Invoke();
                        // Clearing the commands stops the definition script from running again
                        // with the next Invoke.
                        ps.Commands.Clear();
                        // Execute function
                        ps.AddCommand("Unpin-App").AddParameter("-appname", m_svd);
                        // true means the pipeline returned no objects. DoIt produces no output,
                        // and a name with no pinned match also returns nothing, so both cases give
                        // true.
                        status = (ps.Invoke().Count == 0) ? true : false;
                    }
                    catch (Exception)
                    {
                        status = false;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Writes the file name of each entry in the current user's taskbar pinned-shortcut folder
        /// to the console; Directory.GetFiles throws if that folder does not exist.
        /// </summary>
        private void DispPinAppTskBar()
        {
            var files = Directory.GetFiles(Environment.ExpandEnvironmentVariables(@"%AppData%\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"), "*", SearchOption.TopDirectoryOnly);
            foreach (var f in files)
            {
                Console.WriteLine(new FileInfo(f).Name);
            }
        }
        #endregion Script to Unpin SVD from the Taskbar
        #region Plantroinces Support
        /// <summary>
        /// Advances a three-package removal by one step per call: START moves to the startup
        /// package, startup to runtime, and runtime to native runtime, and each step starts one
        /// msiexec run watched by commandPrompt_UninstallPlantronicsExited. From START it takes
        /// three calls to launch all three. A fourth call, or any other state, hits default and
        /// clears the in-progress flag while leaving the state unchanged.
        /// </summary>
        private void UninstalledSelectedToUninstallAllPlantronicsSupport()
        {
            // Set on every call and cleared only in the default branch, so it stays true from the
            // first step until a call finds no further step.
            m_isUninstallSelectedToUninstallPlantronicsInProgress = true;
            switch (m_installationState)
            {
                case Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT:
                    // The state is advanced before the uninstall is launched, so the next call
                    // moves past this step even if the launch below throws.
                    m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup;
                    UninstalledSelectedToUnInstallPlantroniceSupportSpokesSDKStartup();
                    break;
                case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup:
                    m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKRuntime;
                    UninstalledSelectedToUnInstallPlantroniceSupportSpokesSDKRuntime();
                    break;
                case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKRuntime:
                    m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKNativeRuntime;
                    UninstalledSelectedToUnInstallPlantroniceSupportSpokesSDKNativeRuntime();
                    break;
                default:
                    m_isUninstallSelectedToUninstallPlantronicsInProgress = false;
                    break;
            }
        }
        /// <summary>
        /// True when any one of the three product codes is non-empty or m_isPlantronicsInstalled is
        /// already set, so a single remaining package is enough.
        /// </summary>
        private bool IsPlantronicsSupportInstall()
        {
            bool status = false;
            if ((m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCode.Length > 0) ||
                (m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCode.Length > 0) ||
                (m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCode.Length > 0) ||
                m_isPlantronicsInstalled == true)
            {
                status = true;
            }
            return status;
        }

        private void UninstalledSelectedToUnInstallPlantroniceSupportSpokesSDKStartup()
        {
            // Unlike the main product removal, these SDK package removals pass no /norestart.
            string arguments = "/x " + "\"" + m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCode + "\" /passive /quiet";
            string processToRun = "msiexec";
            string workingDirectory = m_extractWhereTo;
            try
            {
                // Each step overwrites m_isPlantronicsInstalled with whether that step's code is
                // non-empty, so after all three steps it reflects only the native runtime code.
                m_isPlantronicsInstalled = (m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCode.Length > 0) ? true : false;

                CommandLine commandPrompt = new CommandLine(processToRun, arguments, workingDirectory);
                commandPrompt.Exited += commandPrompt_UninstallPlantronicsExited;
                commandPrompt.BeginRun();
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        private void UninstalledSelectedToUnInstallPlantroniceSupportSpokesSDKRuntime()
        {
            string arguments = "/x " + "\"" + m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCode + "\" /passive /quiet";
            string processToRun = "msiexec";
            string workingDirectory = m_extractWhereTo;
            try
            {
                m_isPlantronicsInstalled = (m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCode.Length > 0) ? true : false;

                CommandLine commandPrompt = new CommandLine(processToRun, arguments, workingDirectory);
                commandPrompt.Exited += commandPrompt_UninstallPlantronicsExited;
                commandPrompt.BeginRun();
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        private void UninstalledSelectedToUnInstallPlantroniceSupportSpokesSDKNativeRuntime()
        {
            string arguments = "/x " + "\"" + m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCode + "\" /passive /quiet";
            string processToRun = "msiexec";
            string workingDirectory = m_extractWhereTo;
            try
            {
                m_isPlantronicsInstalled = (m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCode.Length > 0) ? true : false;

                CommandLine commandPrompt = new CommandLine(processToRun, arguments, workingDirectory);
                commandPrompt.Exited += commandPrompt_UninstallPlantronicsExited;
                commandPrompt.BeginRun();
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        /// <summary>
        /// Follows the same state sequence as UninstalledSelectedToUninstallAllPlantronicsSupport,
        /// but runs through ExecuteCommandlineObject in m_workingdirectory and keeps no in-progress
        /// flag; the default branch changes nothing.
        /// </summary>
        private void UninstallAllPlantronicsSupport()
        {
            switch (m_installationState)
            {
                case Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT:
                    m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup;
                    UnInstallPlantroniceSupportSpokesSDKStartup();
                    break;
                case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKStartup:
                    m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKRuntime;
                    UnInstallPlantroniceSupportSpokesSDKRuntime();
                    break;
                case Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKRuntime:
                    m_installationState = Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKNativeRuntime;
                    UnInstallPlantroniceSupportSpokesSDKNativeRuntime();
                    break;
                default:
                    break;

            }
        }


        private void UnInstallPlantroniceSupportSpokesSDKStartup()
        {
            string arguments = "/x " + "\"" + m_plantronics_HUB_SDK_Startup_CurrentInstalledProductCode + "\" /passive /quiet";
            string processToRun = "msiexec";
            string workingDirectory = m_workingdirectory;
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, workingDirectory);
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        private void UnInstallPlantroniceSupportSpokesSDKRuntime()
        {
            string arguments = "/x " + "\"" + m_plantronics_HUB_SDK_RUNTIME_CurrentInstalledProductCode + "\" /passive /quiet";
            string processToRun = "msiexec";
            string workingDirectory = m_workingdirectory;
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, workingDirectory);
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        private void UnInstallPlantroniceSupportSpokesSDKNativeRuntime()
        {
            string arguments = "/x " + "\"" + m_plantronics_HUB_SDK_NATIVE_RUNTIME_CurrentInstalledProductCode + "\" /passive /quiet";
            string processToRun = "msiexec";
            string workingDirectory = m_workingdirectory;
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, workingDirectory);
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        #endregion Plantroinces Support
        #region Plantronics Support
        /// <summary>
        /// Installs the startup package MSI from m_plantronicsDirectory. /i is given without
        /// /passive or /quiet, so msiexec shows its normal interactive UI.
        /// </summary>
        private void InstallPlantroniceSupportSpokesSDKStartup()
        {
            InstallingPlantronicsSupports.Visibility = Visibility.Visible;
            InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
            string filename = m_plantronicsDirectory + @"\HubSDKStartup.msi";

            string arguments = "/i " + "\"" + filename + "\"";
            string processToRun = "msiexec";
            string workingDirectory = m_plantronicsDirectory;
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, workingDirectory);
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        private void InstallPlantroniceSupportSpokesSDKRuntime()
        {
            InstallingPlantronicsSupports.Visibility = Visibility.Visible;
            InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
            // Follows the same interactive msiexec /i pattern for the runtime package MSI.
            string filename = m_plantronicsDirectory + @"\HubSDKRuntime.msi";

            string arguments = "/i " + "\"" + filename + "\"";
            string processToRun = "msiexec";
            string workingDirectory = m_plantronicsDirectory;
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, workingDirectory);
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }

        private void InstallPlantroniceSupportSpokesSDKNativeRuntime()
        {
            InstallingPlantronicsSupports.Visibility = Visibility.Visible;
            InstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
            // Follows the same interactive msiexec /i pattern for the native runtime package MSI.
            string filename = m_plantronicsDirectory + @"\HubSDKNativeRuntime.msi";

            string arguments = "/i " + "\"" + filename + "\"";
            string processToRun = "msiexec";
            string workingDirectory = m_plantronicsDirectory;
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, workingDirectory);
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }
        #endregion Plantronics Support
        private void InstallVS2015Support()
        {
            // Runs the redistributable executable directly rather than through msiexec, with
            // m_vs2015SupportDirectory as both its location and its working directory.
            string processToRun = Path.Combine(m_vs2015SupportDirectory, "vc_redist.x86.exe");  // vc_redist.x86.exe for 32bit .vc_redist.x64.exe for 64bit
            string arguments = @" /passive /quiet";
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, m_vs2015SupportDirectory);
            }
            catch (Exception)
            {
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
        }
        /// <summary>
        /// Starts the main MSI install. It returns false only when the MSI is missing or the launch
        /// throws; true means the launch did not throw, not that msiexec succeeded.
        /// </summary>
        private bool InstallNavigatePro()
        {
            bool status = true;
            string filename = m_workingdirectory + "\\SelectVoiceDesktop.msi";
            // A missing MSI sets the completed and failed flags, records m_errMessageInstallation
            // and returns false; the catch below also signals m_installationCompletedSignalEvent.
            if (IsFileExist(filename) == false)
            {
                status = false;
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                string msg = "Missing installation file: SelectVoiceDesktop.msi";
                m_errMessageInstallation = msg;
                ProgressString += "\n\nError: " + msg + "\n\n";
                msg += "\n\n None SelectVoice Desktop";
                MessageBox.Show(this, msg, "Missing MSI file", MessageBoxButton.OK, MessageBoxImage.Error);
                return status;
            }
            // Unlike the interactive support-package installs, this main install runs passive and
            // quiet.
            string arguments = "/i " + "\"" + filename + "\" /passive /quiet";
            string processToRun = "msiexec";
            string workingDirectory = m_plantronicsDirectory;   // to resolve Spoke.dll access when Plantroics SDK Hub is not installed
            try
            {
                ExecuteCommandlineObject(processToRun, arguments, workingDirectory);
            }
            catch (Exception)
            {
                status = false;
                m_isInstallationCompleted = true;
                m_isInstallationFailed = true;
                m_installationCompletedSignalEvent.Set();
            }
            return status;
        }
    }
}
