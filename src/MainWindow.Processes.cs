/*
 * Runs the installer's external steps: restoring registry backups with reg.exe, deleting backups
 * and install folders, launching the installed apps, and running command lines. Most command lines
 * go through ExecuteCommandlineObject, which appends the child's output and error lines to
 * ProgressString and, when the child exits, invokes proceedNextInstallationStep on the window's
 * dispatcher, so each finished command moves the installer one state forward. When a step fails to
 * start, it marks the installation completed and failed and sets
 * m_installationCompletedSignalEvent. The uninstall path chains CleanupExited, CleanupAndQuit and
 * UninstallPlantronicsExited, and every branch that finishes the uninstall ends the process with
 * exit code 0.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Windows.Threading;
using NavigateProInstallerExe.Utils;

namespace NavigateProInstallerExe
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // Restores the user profile for Navigate Pro from backup
        private bool RestoreUsersProfileNavigatePro()
        {
            // Stays false when the working directory or the backup file is missing, or when the
            // import cannot be started.
            bool isRestored = false;
            if (Directory.Exists(m_workingdirectory))
            {
                try
                {
                    // A string join rather than Path.Combine, so m_workingdirectory must not end
                    // with a backslash or the path gets a doubled separator.
                    string filePath = m_workingdirectory + "\\NavigateProRegistry_Backup.reg";
                    if (File.Exists(filePath))
                    {
                        string applicationName = "reg.exe";
                        // The relative ".\" path resolves against m_workingdirectory, which is
                        // passed as the child's working directory below; the process's own current
                        // directory plays no part.
                        string arguments = "import .\\NavigateProRegistry_Backup.reg";
                        try
                        {
                            ExecuteCommandlineObject(applicationName, arguments, m_workingdirectory, false);
                            // True means the import command was handed to ExecuteCommandlineObject
                            // without throwing; the child's exit is reported later through
                            // commandPrompt_Exited.
                            isRestored = true;
                        }
                        catch (Exception)
                        {
                            // A rethrown start failure ends the whole installation: the completed
                            // and failed flags are set and the waiting signal event is released.
                            isRestored = false;
                            m_isInstallationCompleted = true;
                            m_isInstallationFailed = true;
                            m_installationCompletedSignalEvent.Set();
                        }
                    }
                    else
                        isRestored = false;
                }
                catch (Exception)
                {
                    // Any other error, such as from File.Exists or the path join, only yields
                    // false and does not mark the installation failed.
                    isRestored = false;
                }
            }
            return isRestored;
        }

        // Restores the user profile for Navigate 1 from backup
        private bool RestoreUsersProfileNavigate1()
        {
            // Same flow as RestoreUsersProfileNavigatePro, for the Navigate 1 backup file.
            bool isRestored = false;
            if (Directory.Exists(m_workingdirectory))
            {
                try
                {
                    string filePath = m_workingdirectory + "\\Navigate1Registry_Backup.reg";
                    if (File.Exists(filePath))
                    {
                        string applicationName = "reg.exe";
                        string arguments = "import .\\Navigate1Registry_Backup.reg";
                        // Keeps the full-path form of the command in m_cmdProcessString, while the
                        // child itself runs with the relative argument.
                        m_cmdProcessString = String.Format("reg.exe import {0}", filePath);
                        try
                        {
                            ExecuteCommandlineObject(applicationName, arguments, m_workingdirectory, false);
                            isRestored = true;
                        }
                        catch (Exception)
                        {
                            isRestored = false;
                            m_isInstallationCompleted = true;
                            m_isInstallationFailed = true;
                            m_installationCompletedSignalEvent.Set();
                        }
                    }
                    else
                        isRestored = false;
                }
                catch (Exception)
                {
                    isRestored = false;
                }
            }
            return isRestored;
        }

        // Refreshes the icon cache by triggering a system-level notification
        public void RefreshIconCache()
        {
            // Sends a shell change notification with both item pointers set to zero, so no
            // particular item is named.
            SHChangeNotify(0x8000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        }

        // Cleans up registry backup files after operations
        private bool Cleanup()
        {
            // True only when the Navigate Pro backup existed and its delete command was started.
            bool isCleanupDone = false;

            // A relative name, so this checks and deletes in the process's current directory,
            // which need not be m_workingdirectory.
            if (File.Exists("NavigateRegistry_Backup.reg"))
                File.Delete("NavigateRegistry_Backup.reg");

            if (File.Exists("NavigateProRegistry_Backup.reg"))
            {
                string applicationName = "cmd.exe";
                // "/C" makes cmd.exe run the del and then exit, and "/f" also removes a read-only
                // file; the file is found in m_workingdirectory, passed as the working directory.
                string arguments = "/C del /f NavigateProRegistry_Backup.reg";
                try
                {
                    ExecuteCommandlineObject(applicationName, arguments, m_workingdirectory, false);
                    isCleanupDone = true;
                }
                catch (Exception)
                {
                    isCleanupDone = false;
                    m_isInstallationCompleted = true;
                    m_isInstallationFailed = true;
                    m_installationCompletedSignalEvent.Set();
                }
            }
            else
                isCleanupDone = false;
            return isCleanupDone;
        }

        // Deletes all installation directories and related files
        private void DeleteAllInstallationDirectory()
        {
            // The installation subfolder is removed recursively, with all its contents.
            if (Directory.Exists(m_installationFullPathSubDirectory))
            {
                try
                {
                    // The current directory moves to the download folder first, because Windows
                    // will not remove a folder that a process is still using as its current
                    // directory.
                    Directory.SetCurrentDirectory(m_downloadFolder);
                    Directory.Delete(m_installationFullPathSubDirectory, true);
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    MessageBox.Show(this, "Deleting folder error: \n\n" + message, "Error: remove folder" + m_installationFullPathSubDirectory, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // The downloaded file is kept when m_isKeepDownloadedInstallationFile is set; a failed
            // folder delete does not stop this step.
            if (!m_isKeepDownloadedInstallationFile && File.Exists(m_downloadFileName))
            {
                try
                {
                    File.Delete(m_downloadFileName);
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    MessageBox.Show(this, "Deleting file error: \n\n" + message, "Error: remove file" + m_downloadFileName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // Launches the SelectVoiceDesktop application
        private void LaunchSelectVoiceDesktop()
        {
            // Nothing happens unless the executable exists, no launch has already been flagged,
            // and the user holds the Administrator role.
            if (!IsFileExist(m_selectVoiceDesktopExe))
            {
                return;
            }
            if (m_isNavigateProRuning)
                return;
            if(IsUserAdministrator())
                LaunchSelectVoiceDesktopDeelevated();
        }

        // Launches the NavigateProII application with elevated privileges
        private void LaunchNavigateProElevated()
        {
            // Shares m_isNavigateProRuning and m_launchNavigateProProcess with the
            // SelectVoiceDesktop launcher, so once either has launched, both return early.
            if (!IsFileExist(m_navigatePro2Exe))
            {
                return;
            }
            if (m_isNavigateProRuning)
                return;
            try
            {
                // The Process object is reused across calls and only rebuilt after a failed start
                // cleared it.
                if (m_launchNavigateProProcess == null)
                    m_launchNavigateProProcess = new Process();
                m_launchNavigateProProcess.StartInfo.FileName = m_navigatePro2Exe;
                m_launchNavigateProProcess.StartInfo.Arguments = "";
                m_launchNavigateProProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(m_navigatePro2Exe);
                // Writes 0 to NavigateSfbOutlookEnable through the registry manager before
                // starting, but only when the user holds the Administrator role.
                if (IsUserAdministrator())
                    m_registryManager.WriteRegistry("NavigateSfbOutlookEnable", 0);
                // Set before Start so a second call returns early; if Start throws the flag is
                // cleared again, so a later launch can try once more.
                m_isNavigateProRuning = true;
                m_launchNavigateProProcess.Start();
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Fail in starting Navigate Pro II", "Warning: failed to forum", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Clearing both the object and the flag lets a later call build a fresh Process
                // and try again.
                m_launchNavigateProProcess = null;
                m_isNavigateProRuning = false;
            }
        }

        // Launches SelectVoiceDesktop in a deelevated state (without elevated privileges)
        public void LaunchSelectVoiceDesktopDeelevated()
        {
            if (!IsFileExist(m_selectVoiceDesktopExe))
            {
                return;
            }
            if (m_isNavigateProRuning)
                return;
            try
            {
                if (m_launchNavigateProProcess == null)
                    m_launchNavigateProProcess = new Process();
                // The batch file is passed to explorer.exe as its argument, with a fixed install
                // folder as the working directory, instead of starting it directly.
                m_launchNavigateProProcess.StartInfo.FileName = "explorer.exe";
                m_launchNavigateProProcess.StartInfo.Arguments = @"C:\Program Files (x86)\Telappliant\SelectVoice Desktop\RunAfterInstallation.bat";
                m_launchNavigateProProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                m_launchNavigateProProcess.StartInfo.WorkingDirectory = @"C:\Program Files (x86)\Telappliant\SelectVoice Desktop\";
                if (IsUserAdministrator())
                    m_registryManager.WriteRegistry("NavigateSfbOutlookEnable", 0);
                m_isNavigateProRuning = true;
                m_launchNavigateProProcess.Start();
            }
            catch (Exception)
            {
                // Unlike the launcher above, the message box has no owner window.
                MessageBox.Show("Fail in starting SelectVoiceDesktop", "Warning: failed to forum", MessageBoxButton.OK, MessageBoxImage.Warning);
                m_launchNavigateProProcess = null;
                m_isNavigateProRuning = false;
            }
        }

        // Change the current working directory to the specified path
        private bool ChangeDirectory(string path)
        {
            // Errors such as a missing folder or denied access are swallowed; the caller only sees
            // false.
            bool isChanged = false;
            try
            {
                Directory.SetCurrentDirectory(path);
                isChanged = true;
            }
            catch (Exception)
            {
            }
            return isChanged;
        }

        // Wait for NavigateProII process to start
        private void WaitNavigateProProcessStarted()
        {
            // The polling runs on a thread-pool task that nobody awaits, so this method returns at
            // once and the loop checks once a second until a NavigateSFB_GUI process appears.
            Task waitTask = Task.Run(() =>
            {
                bool isReady = false;
                while (!isReady)
                {
                    if(Process.GetProcessesByName("NavigateSFB_GUI").Count() > 0)
                    {
                        isReady = true;
                        return;
                    }
                    Thread.Sleep(1000);
                }
            });
        }

        // Check if the current user has administrator privileges
        public bool IsUserAdministrator()
        {
            // Checks the Administrator role in the current process token; under UAC a token that
            // is not elevated reports false even for an administrator account.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);

        }

        // Execute a batch file with the specified arguments
        private void ExecuteBatFile(string batfilePath, string applicationName, string arguments)
        {
            try
            {
                Process process = new Process();
                // Despite its name, batfilePath is used only as the working directory;
                // applicationName is what actually runs.
                process.StartInfo.WorkingDirectory = batfilePath;
                process.StartInfo.FileName = applicationName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = false;   // This is false by default, but just for info sake
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // Output is read to the end before WaitForExit; waiting first could hang once the
                // child fills the redirected output pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
                // A confirmation box is shown after every run that reaches this point, whatever
                // the child's exit code.
                MessageBox.Show(this, applicationName + " has file executed...");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format("Exception Occurred :{0},{1}", ex.Message, ex.StackTrace.ToString()), applicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Execute a command-line program with given arguments in a specific working directory
        private void ExecuteCommandline(string applicationName, string arguments, string workingDirectory)
        {
            // Runs synchronously: the caller blocks until the child exits, and the output that is
            // read is thrown away.
            ProcessStartInfo processInfo = new ProcessStartInfo()
            {
                FileName = applicationName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            // EnableRaisingEvents lets the Process raise Exited, though no handler is attached
            // here.
            Process process = new Process() { StartInfo = processInfo, EnableRaisingEvents = true };

            process.Start();
            // Standard error is drained in the background while standard output is read, so a
            // child writing a lot to stderr cannot block.
            process.BeginErrorReadLine();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Close();
        }

        // Handle the button click event to close the application
        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        // Execute a command-line process using a custom CommandLine object
        private void ExecuteCommandlineObject(string applicationName, string arguments, string workingDirectory, bool requireAdminMode = true)
        {
            try
            {
                // requireAdminMode is passed straight to CommandLine; the callers in this file
                // pass false.
                CommandLine commandPrompt = new CommandLine(applicationName, arguments, workingDirectory, requireAdminMode);
                commandPrompt.Exited += new EventHandler(commandPrompt_Exited);
                commandPrompt.OutputDataReceived += new EventHandler<DataEventArgs>(commandPrompt_OutputDataReceived);
                commandPrompt.ErrorDataReceived += new EventHandler<DataEventArgs>(commandPrompt_ErrorDataReceived);
                // Success or failure of the child is not checked here; completion arrives through
                // commandPrompt_Exited, which moves to the next installation step.
                commandPrompt.BeginRun();
            }
            catch (Exception ex)
            {
                // The message names the command, its arguments and the folder, is appended to
                // ProgressString, and is rethrown as a plain Exception that the restore and
                // cleanup methods catch.
                string errMsg = "Failed in " + applicationName + " " + arguments + " in " + workingDirectory + "\r\n";
                errMsg += ex.ToString();
                ProgressString = ProgressString + errMsg + "\n";
                throw new Exception(errMsg);
            }
        }

        // Handle the output data received event from the command-line process
        private void commandPrompt_OutputDataReceived(object sender, DataEventArgs e)
        {
            // Each line is added to the shared ProgressString with an "Output: " prefix, for
            // example "Output: done" and a newline.
            string progressString = "Output: " + e.Data + System.Environment.NewLine;
            ProgressString = ProgressString + progressString;
        }

        // Handle the error data received event from the command-line process
        private void commandPrompt_ErrorDataReceived(object sender, DataEventArgs e)
        {
            string progressString = "Error: " + e.Data + System.Environment.NewLine;
            ProgressString = ProgressString + progressString;
        }

        // Handle the exit event of the command-line process
        private void commandPrompt_Exited(object sender, EventArgs e)
        {
            // Each command started through ExecuteCommandlineObject advances the installer one
            // state when it exits, whatever its result.
            ProgressNextInstallationState();
        }

        // Proceed to the next installation state in the main window's dispatcher
        private void ProgressNextInstallationState()
        {
            // Invoke queues the step on the window's dispatcher at Input priority and blocks the
            // calling thread until proceedNextInstallationStep has run.
            m_mainWindow.Dispatcher.Invoke(DispatcherPriority.Input, new System.Action(() =>
            {
                proceedNextInstallationStep();
                return;
            }));
        }

        // Handle the exit event of the cleanup command-line process
        private void commandPrompt_CleanupExited(object sender, EventArgs e)
        {
            m_mainWindow.Dispatcher.Invoke(DispatcherPriority.Input, new System.Action(() =>
            {

                UninstallNpCircularProgressBar.Visibility = Visibility.Hidden;
                UninstallNpTickLb.Visibility = Visibility.Visible;
                // The name stays empty unless SelectVoiceDesktop was uninstalled; in that case the
                // label reads "Uninstalling  ..." with no app name.
                string app = "";
                if (m_isSelectVoiceDesktopUninstalled)
                    app = m_svd;
                UninstallNpLb.Content = String.Format("Uninstalling {0} ...", app);
                DeleteNpFiles.Content = String.Format("Remove all files associated with {0} ...", app);
                CleanupAndQuit();
                return;
            }));
        }

        // Perform cleanup operations and finalize uninstall process
        private void CleanupAndQuit()
        {
            // Registry root folders are removed for both false and true settings of
            // DeleteRootFolder, then the leftover files and the desktop shortcut.
            m_mainWindow.Dispatcher.Invoke(DispatcherPriority.Input, new System.Action(() =>
            {
                m_registryManager.DeleteRootFolder(false);
                m_registryManager.DeleteRootFolder(true);
                CleanupFolderFilesAssociated();
                RemoveDesktopShortcut();
                DeleteNpFilesTickLb.Visibility = Visibility.Visible;
                // When Plantronics support is installed, the state is set and the chained
                // Plantronics uninstall takes over; finishing and quitting then happen in
                // commandPrompt_UninstallPlantronicsExited.
                if (IsPlantronicsSupportInstall())
                {
                    UninstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Visible;
                    m_installationState = Enum_InstallationState.START_UNINSTALL_ALL_PLANTRONICS_SUPPORT;
                    UninstalledSelectedToUninstallAllPlantronicsSupport();
                    return;
                }
                UninstallingPlantronicsSupportsCross.Visibility = Visibility.Visible;
                CircularInProgressBarGrid.Visibility = Visibility.Hidden;
                CompletedLb.Visibility = Visibility.Visible;
                UninstalledCompInd.Visibility = Visibility.Visible;
                CloseBtn.IsEnabled = true;
                // After validation and the message box, Environment.Exit ends the process, so the
                // return below is never reached.
                ValidateAfterUninstalled();
                MessageBox.Show(this, "Uninstall Navigate Pro completed\r\nInstaller will quit.", "Uninstall Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                System.Environment.Exit(0);
                return;
            }));
        }

        // Handle the exit event of the uninstall process
        private void commandPrompt_UninstallPlantronicsExited(object sender, EventArgs e)
        {
            m_mainWindow.Dispatcher.Invoke(DispatcherPriority.Input, new System.Action(() =>
            {
                // While the Plantronics chain is running, each child exit starts the next
                // uninstall step until the state is
                // UNINSTALLING_PLANTRONICES_SpokesSDKNativeRuntime, which is treated as the last
                // one.
                if (m_isUninstallSelectedToUninstallPlantronicsInProgress)
                {
                    if (m_installationState == Enum_InstallationState.UNINSTALLING_PLANTRONICES_SpokesSDKNativeRuntime)
                    {
                        m_isUninstallSelectedToUninstallPlantronicsInProgress = false;
                        UninstallingPlantronicsSupportsCircularProgressBar.Visibility = Visibility.Hidden;
                        UninstallingPlantronicsSupportsTickLb.Visibility = Visibility.Visible;
                        CircularInProgressBarGrid.Visibility = Visibility.Hidden;
                        CompletedLb.Visibility = Visibility.Visible;
                        UninstalledCompInd.Visibility = Visibility.Visible;
                        CloseBtn.IsEnabled = true;
                        ValidateAfterUninstalled();
                        MessageBox.Show(this, "Uninstall Navigate Pro completed\r\nInstaller will quit.", "Uninstall Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                        System.Environment.Exit(0);
                        return;
                    }
                    UninstalledSelectedToUninstallAllPlantronicsSupport();
                    return;
                }

                // Reached when no Plantronics chain is in progress; it shows the same completion
                // screen and exits the process.
                CircularInProgressBarGrid.Visibility = Visibility.Hidden;
                CompletedLb.Visibility = Visibility.Visible;
                UninstalledCompInd.Visibility = Visibility.Visible;
                CloseBtn.IsEnabled = true;
                ValidateAfterUninstalled();
                MessageBox.Show(this, "Uninstall Navigate Pro completed\r\nInstaller will quit.", "Uninstall Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                System.Environment.Exit(0);
                return;
            }));
        }
    }
}
