/*
 * Drives the installer's command-line entry and the background workers that take an installation
 * package from a local or downloaded zip file to StartInstallation. Arguments are parsed into
 * m_dictionaryCommandLineArgument and turned into flags and a file name.
 * Console_StartlocalInstallation then starts a BackgroundWorker whose DoWork only switches the
 * window to its progress view through the dispatcher. The worker's completed handler extracts the
 * zip, reads the version from the file name, and either starts installation or waits for
 * installed-application validation. The download path and the no-file path follow the same
 * pattern, and all of them share m_lastErrorCode, the validation flags and
 * m_waitForValidateInstalledApplicationEvent, which the validation worker's completed handler
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading;
using System.Security.Permissions;
using System.ComponentModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management;
using System.Security.Cryptography;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Runs on the worker's pool thread, so every control change is marshalled to the UI thread
        /// through Dispatcher.Invoke. Invoke blocks until that UI work ends, so the worker
        /// finishes, and its completed handler runs, only after the view has switched. The
        /// extraction itself is left to the completed handler.
        /// </summary>
        public void DoWork_InstallFromLocalInstallationFile(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                 new System.Action(() =>
                 {
                     // The height is first restored to m_originalWindowHeight and then set to 120
                     // for the compact progress view.
                     this.Height = m_originalWindowHeight;
                     StartupEngineeringSupportBorder.Visibility = Visibility.Hidden;
                     StartupNormalUserBorder.Visibility = Visibility.Hidden;
                     InstallingShortDetailsBorder.Visibility = Visibility.Visible;
                     this.Height = 120;
                     LessInstallDetailsCheckbox.Visibility = Visibility.Visible;
                     ValidateInstalledApplicationCircularProgressBar.Visibility = Visibility.Visible;
                     m_installingstatus = "Checking for installed relevent applications ... ";
                     StatusTextBox.Content = m_installingstatus;
                     // In a command-line install the cancel button is hidden, leaving no way to
                     // cancel from the window.
                     if (m_installFromCommandline == true)
                     {
                         CancelInstallButton.Visibility = Visibility.Hidden;
                     }
                 }));
        }

        //=================================================
        public void DoWork_CompletedInstallFromLocalInstallationFile(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Runs after the local-install worker finishes, on the thread that started the worker,
            // which is why it can show message boxes and call StartInstallation directly. It
            // clears any earlier extraction, unzips m_filenameOpen into m_extractWhereTo and
            // confirms that m_installationFullPathSubDirectory now exists. It then either ends the
            // run on failure or starts installation, possibly after installed-application
            // validation finishes. m_debugExecSequenceNumber marks each step with a number from
            // 200 up and then from 500 up.
            m_debugExecSequenceNumber = 200;
            DebugShowWindowsMessagebox("Check Directory: \n\n" + m_installationFullPathSubDirectory);
            bool isSucess;

            // Removing the previous extraction first keeps files from an older package from mixing
            // with the new one. A failed delete is only reported through
            // DebugShowWindowsMessagebox, and extraction goes ahead anyway.
            if (Directory.Exists(m_installationFullPathSubDirectory))
            {
                try
                {
                    m_debugExecSequenceNumber = 201;
                    DebugShowWindowsMessagebox("Start Delete Directory: \n\n" + m_installationFullPathSubDirectory);
                    Directory.Delete(m_installationFullPathSubDirectory, true);
                }
                catch (Exception ex)
                {
                    m_debugExecSequenceNumber = 202;
                    DebugShowWindowsMessagebox("Exception in Delete Directory: \n\n" + m_installationFullPathSubDirectory + "\n\nError: " + ex.Message);
                }
            }

            isSucess = false;

            try
            {
                m_debugExecSequenceNumber = 203;
                DebugShowWindowsMessagebox("Start to unzip file: \n\n" + m_filenameOpen);
                // ExtractAllToDirectory reports success as a bool; an exception from it, or from
                // any step below, lands in the catch block at the end of this try.
                isSucess = m_zipManager.ExtractAllToDirectory(m_filenameOpen, m_extractWhereTo);
                m_debugExecSequenceNumber = 204;
                DebugShowWindowsMessagebox(string.Format("Done unzip file(Sucess: {0}): \n\n", isSucess.ToString()) + m_filenameOpen);
                // A true result alone is not enough: the zip must also produce the expected
                // subdirectory. Otherwise the package is treated as failed, and the user is told
                // which directory is missing.
                if (!Directory.Exists(m_installationFullPathSubDirectory))
                {
                    isSucess = false;
                    MessageBox.Show(this, "Missing directory: \n" + m_installationFullPathSubDirectory + "\n\n Failed to unzip: \n" + m_filenameOpen,
                        "Failed to create directory: " + m_installationSubDirectory, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                if (isSucess == true)
                {
                    string[] verStringArr = Path.GetFileName(m_filenameOpen).Split('.');
                    m_newInstallationVersion = verStringArr[1] + "." +
                        verStringArr[2] + "." +
                        verStringArr[3] + "." +
                        verStringArr[4];
                }
                if (isSucess == false)
                {
                    // Setting m_lastErrorCode here is what keeps the final check below from
                    // starting installation, because Shutdown does not stop this method from
                    // running on to that check.
                    m_lastErrorCode = ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE;
                    // With the window in use, the failure is shown to the user. The installing
                    // flag is then cleared and the new-installation flag is set in the registry,
                    // restart is allowed again, the registry backup file is removed and the
                    // application shuts down.
                    if (m_installFromCommandline == false)
                    {
                        MessageBox.Show(this, "There is CRC error on this file: " + m_filenameOpen + "\n\n Installer will quit.",
                            "CRC Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        m_registryManager.WriteRegistry("NavigateProInstalling", 0);
                        m_registryManager.WriteRegistry("NavigateProNewInstallation", 1);
                        m_isInstallationCompleted = true;
                        AllowWindowsRestart();
                        // The backup file name is relative, so it is looked up in the current
                        // working directory.
                        if (File.Exists("NavigateRegistry_Backup.reg"))
                        {
                            File.Delete("NavigateRegistry_Backup.reg");
                        }
                        System.Windows.Application.Current.Shutdown();
                    }
                    else
                    {
                        // From the command line, the failure goes to the error stream with the
                        // error code name, and QuitApplication receives the same code.
                        ConsoleWriteError(ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE.ToString() +
                            " - CRC error on Installation file " + m_filenameOpen);
                        QuitApplication(ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE);
                    }
                }
            }
            catch (Exception err1)
            {
                // An exception, including a bad version split, sets the corrupted-file code and
                // shows the exception text. No registry change or shutdown follows, and the error
                // code alone stops the installation below.
                isSucess = false;
                m_lastErrorCode = ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE;
                string msg = "Zip file extract failed, reason:\n\n" + err1;
                MessageBox.Show(this, msg, "Failed to extract file: " + m_downloadFileName, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // <<<<<<< Be VERY careful when changing the condition and logic in this 

            m_debugExecSequenceNumber = 500;
            DebugShowWindowsMessagebox(string.Format("if(m_lastErrorCode == ErrorCode.SUCCESS_NO_ERR_CODE  \n\n   isSuccess: {0}", isSucess));
            // Installation starts only when no step has recorded an error. A code left by an
            // earlier step blocks it as well, since the field is not cleared in this method.
            if (m_lastErrorCode == ErrorCode.SUCCESS_NO_ERR_CODE)
            {
                m_debugExecSequenceNumber = 501;
                DebugShowWindowsMessagebox(string.Format("m_lastErrorCode != ErrorCode.SUCCESS_NO_ERR_CODE  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                // If validation of installed applications has already finished, installation
                // begins at once on this UI thread.
                if (m_isInstalledApplicationValidatedCompleted == true)
                {
                    m_debugExecSequenceNumber = 502;
                    DebugShowWindowsMessagebox(string.Format("StartInstallation()  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                    StartInstallation();
                    return;
                }
                else
                {
                    // The event is reset before validation may be started, so only a Set made by
                    // DoWork_CompletedValidateInstalledApplication after this point wakes the
                    // waiter. That handler runs on the UI thread like this one, so it cannot run
                    // between the flag check above and this reset.
                    m_waitForValidateInstalledApplicationEvent.Reset();
                    m_debugExecSequenceNumber = 503;
                    DebugShowWindowsMessagebox(string.Format("StartInstallation()  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                    // Validation is started only if nothing started it before; otherwise the
                    // validation already running sets the event when it completes.
                    if (m_isInstalledApplicationValidatedStarted == false)
                    {
                        m_debugExecSequenceNumber = 504;
                        DebugShowWindowsMessagebox(string.Format("StartValidatingInstalledApplicationThread()  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                        StartValidatingInstalledApplicationThread();
                    }
                    // The wait runs on a separate thread because calling WaitOne on the UI thread
                    // would also block DoWork_CompletedValidateInstalledApplication, the handler
                    // that sets the event, so the wait would never end. Once woken, the thread
                    // hands StartInstallation back to the UI thread through the dispatcher.
                    System.Threading.Thread thread = new System.Threading.Thread(delegate ()
                    {
                        m_debugExecSequenceNumber = 505;
                        DebugShowWindowsMessagebox(string.Format("m_waitForValidateInstalledApplicationEvent.WaitOne()  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                        m_waitForValidateInstalledApplicationEvent.WaitOne();
                        m_debugExecSequenceNumber = 506;
                        DebugShowWindowsMessagebox(string.Format("Wake up from m_waitForValidateInstalledApplicationEvent.WaitOne()  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                        m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                             new System.Action(() =>
                             {
                                 m_debugExecSequenceNumber = 507;
                                 DebugShowWindowsMessagebox(string.Format("StartInstallation()  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                                 StartInstallation();
                             }));
                    });

                    m_debugExecSequenceNumber = 508;
                    DebugShowWindowsMessagebox(string.Format("thread.Start()  \n\n   m_lastErrorCode: {0}", m_lastErrorCode.ToString()));
                    // A new Thread is a foreground thread by default, so this waiter keeps the
                    // process alive until the event is set.
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Walks the raw arguments from index 1, skipping the executable path, and treats each
        /// token as a key. When the next token is empty or does not start with '-', it is consumed
        /// as that key's value and the pair is added. A key with no value is never added, which is
        /// why -help and -errorCode set their fields directly here. For "-file a.zip -auto -output
        /// file", the dictionary gets -file=a.zip and -output=file, and the result is true. The
        /// return value is true only if one of the five listed switches appears.
        /// </summary>
        public bool GetCommandLineArguments(ref Dictionary<string, string> dictionary)
        {
            bool isValidArgument = false;
            string[] args = System.Environment.GetCommandLineArgs();
            int lenOfArgs = args.Length;
            string currArgument = "";
            string currValue = "";
            int i = 1;
            while (i < lenOfArgs)
            {
                currArgument = args[i];
                switch (currArgument)
                {
                    case "-auto":
                        isValidArgument = true;
                        break;
                    case "-help":
                        isValidArgument = true;
                        m_isHelpEnteredCommandLineArg = true;
                        break;
                    case "-errorCode":
                        isValidArgument = true;
                        m_isErrorHelpEnteredCommandLineArg = true;
                        break;
                    case "-output":
                        isValidArgument = true;
                        break;
                    case "-plantronics":
                        isValidArgument = true;
                        break;
                }
                // The index always moves past the key, and a value is consumed only if one
                // follows, so a key that is the last token ends the loop with nothing added.
                if (currArgument != null)
                {
                    i++;
                    if (i < lenOfArgs)
                    {
                        currValue = args[i];
                        if (currValue != null)
                        {
                            if (currValue.Length == 0 || currValue[0] != '-')
                            {
                                i++;
                                // Add throws ArgumentException if the same key arrives twice with
                                // a value. A non-dash token in key position, such as a stray word
                                // followed by another word, is stored as a key as well.
                                dictionary.Add(currArgument, currValue);
                            }
                        }
                    }
                }
            }

            return isValidArgument;
        }

        /// <summary>
        /// Puts the given argument in front of the current arguments, leaving out the executable
        /// path. An argument that holds a space is quoted, so it reaches the new process whole. The
        /// result ends with a trailing space, for example "-x -file a.zip ".
        /// </summary>
        public string CreateNewCommandLineArg(string newComandlineArg)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int lenOfArgs = args.Length;

            StringBuilder builder = new StringBuilder();
            builder.Append(newComandlineArg);
            builder.Append(' ');
            for (int i = 1; i < lenOfArgs; i++)
            {
                builder.Append(args[i].Contains(" ") ? "\"" + args[i] + "\"" : args[i]);
                builder.Append(' ');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Shows the arguments after the executable path in a message box, joined with single
        /// spaces and without the quoting that CreateNewCommandLineArg adds.
        /// </summary>
        private void DisplayCommandlineArg()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int lenOfArgs = args.Length;

            StringBuilder builder = new StringBuilder();
            for (int i = 1; i < lenOfArgs; i++)
            {
                builder.Append(args[i]);
                builder.Append(' ');
            }
            MessageBox.Show(this, builder.ToString(), "CommandLine Arguments", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Attaches to the parent console first, identified by m_parentProcessHandle from
        /// -parentProcessId, before the help lines are written through ConsoleWriteOutput.
        /// </summary>
        private void ShowHelpInConsole(bool isSecondInstance = false)
        {
            AttachToParentConsole(m_parentProcessHandle);

            ConsoleWriteOutput(" ");
            ConsoleWriteOutput("Help options....");
            ConsoleWriteOutput(" ");
            ConsoleWriteOutput("-file               : name-path of the installation .zip file. For example: c:\\download\\NavigatePro.1.0.0.102.zip");
            ConsoleWriteOutput("-userInfo           : name-path of the Navigate Pro user information .csv file.");
            ConsoleWriteOutput("-plantronics add    : add the plantronics support.");
            ConsoleWriteOutput("-plantronics remove : remove the plantronics support.");
            ConsoleWriteOutput("-output file        : log outputs and error to NavigatePro.log and NavigatePro.err files.");
            ConsoleWriteOutput("-output console     : output to console (command line window).");
            ConsoleWriteOutput("-errorCode          : list of error codes.");
            ConsoleWriteOutput("-help               : list of help arguments");
            ConsoleWriteOutput(" ");
            ConsoleWriteOutput("Example: NavigatePro.exe -file NavigatePro.1.0.0.102.zip -plantronics add -userInfo SomeUserInfo.csv");
        }

        /// <summary>
        /// Lists each ErrorCode name with a number typed into its text. The numbers are not read
        /// from the enum, so they must be kept in step with ErrorCode by hand.
        /// </summary>
        private void ShowErrorCodesToConsole(bool isSecondInstance = false)
        {
            AttachToParentConsole(m_parentProcessHandle);

            ConsoleWriteOutput(" ");
            ConsoleWriteOutput("List of error codes ....");
            ConsoleWriteOutput(" ");
            ConsoleWriteOutput("SUCCESS_NO_ERR_CODE(0)                   : Success with no error");
            ConsoleWriteOutput("INSTALLATION_FAILED(1)                   : Installation failed and terminated.");
            ConsoleWriteOutput("INSTALLATION_FILE_NOT_FOUND_ERR_CODE (2) : The specified installation file is not found.");
            ConsoleWriteOutput("INSTALLATION_FILE_CORRUPTED_ERR_CODE (3) : The installation file is corrupted.");
            ConsoleWriteOutput("NO_ADMIN_PRIVILEGE_TO_MAKE_CHANGE(4)     : Installer has not been given the Adminstrator privilege that is required to make changes.");
            ConsoleWriteOutput("FAIL_IN_DOWNLOADING_INSTALLATION_FILE(5) : Failed to download the specified installation file");
            ConsoleWriteOutput("The textual format of errors and messages will appear in the console error/output streams");
            ConsoleWriteOutput(" ");
        }

        /// <summary>
        /// Turns the parsed dictionary into fields and returns true only when -file has a value;
        /// the caller stores this as m_installFromCommandline. The output and headset flags are
        /// reset before being read, so an absent argument leaves them false. The help, error-code,
        /// launch and user-info fields change only when their argument is present.
        /// </summary>
        private bool ProcessCommandlineLineArgument()
        {
            string valueString = "";
            string inputString = "";

            if (m_dictionaryCommandLineArgument.TryGetValue("-parentProcessId", out valueString) == true)
            {
                // Int32.Parse throws FormatException for a non-numeric value and OverflowException
                // for one outside the int range. The value is read first because the console
                // attach calls below use it.
                m_parentProcessHandle = Int32.Parse(valueString);
            }

            bool isSuccess = false;

            // -help
            if (m_dictionaryCommandLineArgument.TryGetValue("-help", out inputString) == true)
            {
                // Reached only if -help was followed by a value, since GetCommandLineArguments
                // adds keys only when a value follows; without a value, parsing has already set
                // this flag.
                m_isHelpEnteredCommandLineArg = true;
            }

            // -errorCode
            if (m_dictionaryCommandLineArgument.TryGetValue("-errorCode", out inputString) == true)
            {
                m_isErrorHelpEnteredCommandLineArg = true;
            }

            // -output
            m_isOutputToLogFile = false;
            // Both output flags are cleared first, so -output with any value other than file or
            // console leaves neither set.
            m_isOutputToConsole = false;
            string valString = "";
            if (m_dictionaryCommandLineArgument.TryGetValue("-output", out valString) == true)
            {
                if (valString == "file")
                {
                    m_isOutputToLogFile = true;
                    // Old log files are cleaned up before logging is set up, so each run starts
                    // with fresh files; the files the constructor already opened are kept.
                    if (m_outputFileStreamWriter == null)
                        CleanupLogAndErrorFiles();
                    SetupConsoleOutputAndErrorFileLog();
                }
                else if (valString == "console")
                {
                    m_isOutputToConsole = true;
                    AttachToParentConsole(m_parentProcessHandle);
                }
            }

            // -file
            m_filenameOpen = "";
            // On a miss, TryGetValue writes null into its out argument. Without -file,
            // m_filenameOpen therefore ends up null rather than the empty string assigned above,
            // and File.Exists later returns false for it.
            if (m_dictionaryCommandLineArgument.TryGetValue("-file", out m_filenameOpen) == true)
            {
                isSuccess = true;
            }

            // -plantronics
            m_addPlantronicsSupport = false;
            // Both headset flags start false; a value other than add or remove leaves both false
            // and writes nothing to the registry.
            m_removePlantronicsSupport = false;
            string val = "";
            if (m_dictionaryCommandLineArgument.TryGetValue("-plantronics", out val) == true)
            {
                if (val == "add")
                {
                    m_addPlantronicsSupport = true;
                }
                else if (val == "remove")
                {
                    m_removePlantronicsSupport = true;
                    // Recorded as the window's remove handler does, so loading the saved setting
                    // later does not turn the removal back into an add.
                    m_registryManager.WriteRegistry("PlantronicsHeadsetSupportEnable", 0);
                    m_registryManager.WriteRegistryToLocalMachineSetting("PlantronicsHeadsetSupportEnable", 0);
                }
            }

            // Only "y" enables launch after installation, and any other value disables it. With no
            // such argument, the field keeps its earlier value.
            if (m_dictionaryCommandLineArgument.TryGetValue("-launchNavigatePro", out val) == true)
            {
                if (val == "y")
                {
                    m_isLaunchNavigateProOnCompleteInstallation = true;
                }
                else
                {
                    m_isLaunchNavigateProOnCompleteInstallation = false;
                }
            }

            // -userInfo
            if (m_dictionaryCommandLineArgument.TryGetValue("-userInfo", out m_userInfoFilename) == true)
            {
                // As with -file, a missing -userInfo leaves m_userInfoFilename null, and
                // m_isInstallUserInfo is only ever set to true here.
                m_isInstallUserInfo = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// Command-line path for a local package. It parses the arguments, handles the help and
        /// error-code requests, and then either starts the local-install worker or exits with the
        /// file-not-found code. It changes window controls, so it must run on the UI thread, as it
        /// does when called from DoWork_CompletedWaitForNavigateProQuit.
        /// </summary>
        private void Console_StartlocalInstallation()
        {
            m_isInstallationCompleted = false;

            // m_installFromCommandline is true only when -file had a value.
            m_installFromCommandline = ProcessCommandlineLineArgument();
            // Both help requests end with QuitApplication and the success code, before the
            // installation file is checked.
            if (m_isHelpEnteredCommandLineArg)
            {
                // Show help in Console and immediately quit
                ShowHelpInConsole();
                QuitApplication(ErrorCode.SUCCESS_NO_ERR_CODE);
            }
            if (m_isErrorHelpEnteredCommandLineArg)
            {
                // Show error codes as directed
                ShowErrorCodesToConsole();
                QuitApplication(ErrorCode.SUCCESS_NO_ERR_CODE);
            }

            m_useFileAlreadyExists = false;
            // File.Exists returns false for a null, empty or missing path, so each case without a
            // usable -file falls into the else branch and reaches the exit below.
            if (File.Exists(m_filenameOpen) == true)
            {
                m_useFileAlreadyExists = true;
            }
            else
            {
                const string errMsg = "Fail in finding file: ";
                string errCodeString = ErrorCode.INSTALLATION_FILE_NOT_FOUND_ERR_CODE.ToString() + " - " + m_filenameOpen;
                // The not-found case writes the error code name and path to the error stream, and
                // a plain message to the output stream.
                ConsoleWriteError(errCodeString);
                string errMsg2 = errMsg + m_filenameOpen;
                ConsoleWriteOutput(errMsg2);
            }

            if (m_useFileAlreadyExists == true)
            {
                // Local install option of m_installFromCommandline
                if (m_installFromCommandline == true)
                {
                    // Disables and hides the detail checkbox and hides the settings panel before
                    // the file is processed and the worker starts.
                    this.NormalInstallDetailsCheckbox.IsEnabled = false;
                    this.NormalInstallDetailsCheckbox.Visibility = Visibility.Hidden;
                    this.SupportSettingStackPanel.Visibility = Visibility.Hidden;
                    m_useLocalInstallationFile = true;
                    // This call comes before the worker starts, and the completed handler relies
                    // on m_extractWhereTo and m_installationFullPathSubDirectory by the time it
                    // runs.
                    ProcessLocalInstallationFile(m_filenameOpen);
                    StartInstallFromLocalInstallationFileThread();
                }
            }
            else
            {
                //Send VK_RETURN key as current default UI button so automation test can quit
                keybd_event(VK_RETURN, KEYBOARD_HW_SCAN_CODE, KEYEVENTF_EXTENDEDKEY, 0);
                keybd_event(VK_RETURN, KEYBOARD_HW_SCAN_CODE, 3, 0);
                // Environment.Exit ends the process with the integer value of the not-found code,
                // after both key events; nothing after this line runs.
                Environment.Exit((int)ErrorCode.INSTALLATION_FILE_NOT_FOUND_ERR_CODE);
            }
        }

        /// <summary>
        /// Start the Thread that perform an install from already downloaded installation file
        ///  // Install from local installation file
        /// </summary>

        //========================================================
        // Install from local installation file

        //install thread for local download option
        private void StartInstallFromLocalInstallationFileThread()
        {
            // When the worker is started from the UI thread, as in Console_StartlocalInstallation,
            // RunWorkerCompleted is raised back on that thread through the captured
            // synchronization context, while DoWork runs on a pool thread.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += DoWork_InstallFromLocalInstallationFile;
            worker.RunWorkerCompleted += DoWork_CompletedInstallFromLocalInstallationFile;
            worker.RunWorkerAsync();
        }


        /// <summary>
        /// Worker body for the download path. A file flagged by m_useFileAlreadyExists skips
        /// downloading: the flag is cleared and the download manager's success flag is forced to
        /// true. Otherwise the download is started on the UI thread, and this worker blocks on
        /// m_downloadCompletedSignalEvent until it is set. It then handles cancellation, a bad zip,
        /// success or failure, and finally switches the window to the validation view if the
        /// download manager reports success.
        /// </summary>
        public void DoWork_downloadInstallationFile(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            if (m_useFileAlreadyExists == true)
            {
                // Clearing the flag means only this run reuses the existing file; a later run of
                // this method goes down the download branch.
                m_useFileAlreadyExists = false;
                m_downloadManager.m_isDownloadFileSuccess = true;
            }
            else
            {
                {
                    m_isDownloadCompleted = false;
                    // The signal event is reset before the download starts, so a Set left over
                    // from an earlier download cannot release the wait below early.
                    m_downloadCompletedSignalEvent.Reset();

                    m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                         new System.Action(() =>
                         {
                             StartupEngineeringSupportBorder.Visibility = Visibility.Hidden;
                             StartupNormalUserBorder.Visibility = Visibility.Hidden;
                             InstallingShortDetailsBorder.Visibility = Visibility.Visible;
                             this.Height = 120;
                             StatusTextBox.Content = "Downloading Installation file: " + m_downloadFileName;
                             m_installationState = Enum_InstallationState.DOWNLOADING_INSTALLATION_FILE;
                             // DownloadFile is called inside the dispatcher action, on the UI
                             // thread, after the status text and state have been set.
                             m_downloadManager.DownloadFile(m_downloadAddress, m_downloadedLocation, false);
                         }));
                    // Blocking happens on the worker thread, not the UI thread, so the UI thread
                    // stays free while the download is in progress.
                    m_downloadCompletedSignalEvent.WaitOne(); // wait for the thread to signal

                    // A cancel request marks the download as failed, which also keeps the final
                    // block from switching to the validation view. The application is then shut
                    // down on the UI thread.
                    if (m_isCancelInstallationRequested == true)
                    {
                        m_downloadManager.m_isDownloadFileSuccess = false;
                        m_isInstallationCompleted = true;
                        if (File.Exists("NavigateRegistry_Backup.reg"))
                        {
                            File.Delete("NavigateRegistry_Backup.reg");
                        }
                        // Shutdown belongs to the UI thread, not to this worker.
                        m_mainWindow.Dispatcher.Invoke(new System.Action(() => System.Windows.Application.Current.Shutdown()));
                    }
                    else
                    {
                        // A downloaded file that exists but fails IsZipFileValid ends the run the
                        // same way as a corrupted local file in window mode. A missing file skips
                        // this check.
                        if (File.Exists(m_downloadedLocation) && !m_zipManager.IsZipFileValid(m_downloadedLocation))
                        {
                            // The message box and Shutdown belong to the UI thread, not to this
                            // worker.
                            m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                 new System.Action(() =>
                                 {
                                     MessageBox.Show(this, "There is CRC error on this file: " + m_downloadedLocation + "\n\n Installer will quit.",
                                         "CRC Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                     m_registryManager.WriteRegistry("NavigateProInstalling", 0);
                                     m_registryManager.WriteRegistry("NavigateProNewInstallation", 1);
                                     m_isInstallationCompleted = true;
                                     AllowWindowsRestart();
                                     if (File.Exists("NavigateRegistry_Backup.reg"))
                                     {
                                         File.Delete("NavigateRegistry_Backup.reg");
                                     }
                                     System.Windows.Application.Current.Shutdown();
                                 }));
                        }
                    }

                    // Success hides the download manager window on the UI thread and records
                    // m_isDownloadCompleted. Failure only marks the installation as completed.
                    if (m_downloadManager.m_isDownloadFileSuccess == true)
                    {
                        m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                             new System.Action(() =>
                             {
                                 m_downloadManager.Hide();
                             }));
                        m_isDownloadCompleted = true;
                    }
                    else // download fail
                    {
                        m_isInstallationCompleted = true;
                    }
                }
            }
            // Both the reused file and a finished download reach this block with the success flag
            // true, and both get the same validation view as the local-install worker.
            if (m_downloadManager.m_isDownloadFileSuccess == true)
            {
                m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                     new System.Action(() =>
                     {
                         this.Height = m_originalWindowHeight;
                         StartupEngineeringSupportBorder.Visibility = Visibility.Hidden;
                         StartupNormalUserBorder.Visibility = Visibility.Hidden;
                         InstallingShortDetailsBorder.Visibility = Visibility.Visible;
                         this.Height = 120;
                         LessInstallDetailsCheckbox.Visibility = Visibility.Visible;
                         ValidateInstalledApplicationCircularProgressBar.Visibility = Visibility.Visible;
                         m_installingstatus = "Checking for installed relevent applications ... ";
                         StatusTextBox.Content = m_installingstatus;
                     }));
            }
        }

        /// <summary>
        /// Completed handler for the download worker. It mirrors
        /// DoWork_CompletedInstallFromLocalInstallationFile but extracts m_downloadedLocation, and
        /// it acts only if the download manager reports success. Otherwise it may exit the process
        /// with the download failure code. Step markers use 600 and 6001 to 6009.
        /// </summary>
        public void DoWork_CompletedDownloadInstallation(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (m_downloadManager.m_isDownloadFileSuccess == true)
            {
                if (Directory.Exists(m_installationFullPathSubDirectory))
                {
                    try
                    {
                        Directory.Delete(m_installationFullPathSubDirectory, true);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete goes only to standard output here, and extraction still
                        // goes ahead.
                        System.Console.WriteLine("The process failed: {0}", ex.Message);
                    }
                }

                bool isSucess = false;

                try
                {
                    m_debugExecSequenceNumber = 600;
                    DebugShowWindowsMessagebox(string.Format("Start to unzip downloaded file locaton : \n\n {0}", m_extractWhereTo));
                    isSucess = m_zipManager.ExtractAllToDirectory(m_downloadedLocation, m_extractWhereTo);
                    m_debugExecSequenceNumber = 6001;
                    DebugShowWindowsMessagebox(string.Format("Unzipped complete downloaded file \n\n success: {0}", isSucess));
                    // As in the local path, a missing subdirectory counts as failure even when
                    // extraction reported success.
                    if (!Directory.Exists(m_installationFullPathSubDirectory))
                    {
                        isSucess = false;
                        m_debugExecSequenceNumber = 6003;
                        DebugShowWindowsMessagebox(string.Format("Installation directory not found: \n\n {0}", m_installationFullPathSubDirectory));
                        MessageBox.Show(this, "Missing directory: \n" + m_installationFullPathSubDirectory + "\n\n Failed to unzip: \n" + m_downloadedLocation,
                            "Failed to create directory: " + m_installationSubDirectory, MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    if (isSucess == true)
                    {
                        // The version comes from the dot-separated parts of the downloaded
                        // file's name, the same way as for the local file.
                        string[] verStringArr = Path.GetFileName(m_downloadedLocation).Split('.');
                        m_newInstallationVersion = verStringArr[1] + "." +
                            verStringArr[2] + "." +
                            verStringArr[3] + "." +
                            verStringArr[4];
                    }

                    m_debugExecSequenceNumber = 6002;
                    DebugShowWindowsMessagebox(string.Format("Unzipped complete, file: \n\n Sucsess: {0}", isSucess));
                    if (isSucess == false)
                    {
                        m_debugExecSequenceNumber = 6003;
                        DebugShowWindowsMessagebox(string.Format("Unzipped failed, file: \n\n Sucsess: {0}", isSucess));
                        m_lastErrorCode = ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE;
                        if (m_installFromCommandline == false)
                        {
                            MessageBox.Show(this, "There is CRC error on this file: " + m_downloadedLocation + "\n\n Installer will quit.",
                                "CRC Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            m_registryManager.WriteRegistry("NavigateProInstalling", 0);
                            m_registryManager.WriteRegistry("NavigateProNewInstallation", 1);
                            m_isInstallationCompleted = true;
                            AllowWindowsRestart();
                            if (File.Exists("NavigateRegistry_Backup.reg"))
                            {
                                File.Delete("NavigateRegistry_Backup.reg");
                            }
                            // After Shutdown the method returns at once, so the error-code check
                            // below is never reached on this path.
                            System.Windows.Application.Current.Shutdown();
                            return;
                        }
                        else
                        {
                            ConsoleWriteError(ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE.ToString() +
                                " - CRC error on Installation file " + m_downloadedLocation);
                            QuitApplication(ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE);
                        }
                    }
                }
                catch (Exception err1)
                {
                    // An exception, including too few dot-separated parts in the file name, sets
                    // the corrupted-file code and shows the exception text. The check below then
                    // skips installation.
                    isSucess = false;
                    m_lastErrorCode = ErrorCode.INSTALLATION_FILE_CORRUPTED_ERR_CODE;
                    string msg = " Zip file extract dailed, reason:\n\n" + err1;
                    MessageBox.Show(this, msg, "Failed to extract File: " + m_downloadFileName, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // <<<<<<< Be VERY careful when changing the condition and logic in this if expression
                if (m_lastErrorCode == ErrorCode.SUCCESS_NO_ERR_CODE)
                {
                    m_debugExecSequenceNumber = 6004;
                    DebugShowWindowsMessagebox("Unzipped is successful. \n\n");
                    // Same wait pattern as the local path: start now if validation is done;
                    // otherwise reset the event, start validation if needed, and wait on a
                    // separate thread so the UI thread stays free to run the handler that sets the
                    // event.
                    if (m_isInstalledApplicationValidatedCompleted == true)
                    {
                        m_debugExecSequenceNumber = 6005;
                        DebugShowWindowsMessagebox("calls StartInstallation(). \n\n");
                        StartInstallation();
                        return;
                    }
                    else
                    {
                        m_debugExecSequenceNumber = 6006;
                        DebugShowWindowsMessagebox("Checking installs not yet complete \n\n");
                        m_waitForValidateInstalledApplicationEvent.Reset();
                        if (m_isInstalledApplicationValidatedStarted == false)
                        {
                            StartValidatingInstalledApplicationThread();
                        }
                        System.Threading.Thread thread = new System.Threading.Thread(delegate ()
                        {
                            m_debugExecSequenceNumber = 6007;
                            DebugShowWindowsMessagebox("m_waitForValidateInstalledApplicationEvent.WaitOne \n\n");
                            m_waitForValidateInstalledApplicationEvent.WaitOne();
                            m_debugExecSequenceNumber = 6008;
                            DebugShowWindowsMessagebox("Wait is over from m_waitForValidateInstalledApplicationEvent.WaitOne \n\n");
                            m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                 new System.Action(() =>
                                 {
                                     m_debugExecSequenceNumber = 6009;
                                     DebugShowWindowsMessagebox("Call StartInstallation() in a new thread \n\n");
                                     StartInstallation();
                                 }));
                        });
                        thread.Start();
                    }
                }
            }
            else
            {
                // Download failure: installation is marked completed, and the process exits only
                // when the download manager reports a quit request. Otherwise the window stays
                // open with nothing started.
                m_isInstallationCompleted = true;

                if (m_downloadManager.m_isQuitRequested)
                {
                    ConsoleWriteError(ErrorCode.FAIL_IN_DOWNLOADING_INSTALLATION_FILE.ToString() + " - Failed to download installation file");
                    if (m_installFromCommandline)
                    {
                        //Send VK_RETURN key as current default UI button so automation test can quit
                        keybd_event(VK_RETURN, 0, KEYEVENTF_EXTENDEDKEY, 0);
                    }
                    // Environment.Exit ends the process with the integer value of
                    // FAIL_IN_DOWNLOADING_INSTALLATION_FILE, whether or not the key event was
                    // sent.
                    Environment.Exit((int)ErrorCode.FAIL_IN_DOWNLOADING_INSTALLATION_FILE);
                }
            }
        }

        //========================================================

        // A null installation file (someone needs to perform install workout a file!!!)
        private void StartInstallWithoutInstallationFileThread()
        {
            // Starts the no-file path. The worker only switches the window to the validation view,
            // and the completed handler starts installation once validation is done, with no zip
            // extraction or version parsing.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += DoWork_ProceedWithoutInstallationFile;
            worker.RunWorkerCompleted += DoWork_CompletedProceedWithoutInstallationFile;
            worker.RunWorkerAsync();
        }

        public void DoWork_ProceedWithoutInstallationFile(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                 new System.Action(() =>
                 {
                     this.Height = m_originalWindowHeight;
                     StartupEngineeringSupportBorder.Visibility = Visibility.Hidden;
                     StartupNormalUserBorder.Visibility = Visibility.Hidden;
                     InstallingShortDetailsBorder.Visibility = Visibility.Visible;
                     // This path uses a height of 208 instead of the 120 used by the file-based
                     // paths.
                     this.Height = 208;
                     LessInstallDetailsCheckbox.Visibility = Visibility.Visible;
                     ValidateInstalledApplicationCircularProgressBar.Visibility = Visibility.Visible;
                     m_installingstatus = "Checking for installed relevent applications ... ";
                     StatusTextBox.Content = m_installingstatus;
                 }));
        }

        /// <summary>
        /// Unlike the file-based handlers, this one does not check m_lastErrorCode, so installation
        /// starts as soon as validation is done. The separate waiting thread keeps the UI thread
        /// free to run DoWork_CompletedValidateInstalledApplication, which sets the event.
        /// </summary>
        public void DoWork_CompletedProceedWithoutInstallationFile(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (m_isInstalledApplicationValidatedCompleted == true)
            {
                StartInstallation();
            }
            else
            {
                m_waitForValidateInstalledApplicationEvent.Reset();
                if (m_isInstalledApplicationValidatedStarted == false)
                {
                    StartValidatingInstalledApplicationThread();
                }
                System.Threading.Thread thread = new System.Threading.Thread(delegate ()
                {
                    m_waitForValidateInstalledApplicationEvent.WaitOne();
                    m_mainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                         new System.Action(() =>
                         {
                             StartInstallation();
                         }));
                });
                thread.Start();
            }
        }

        //========================================================

        // Start the Thread that waits for Navigate Pro to quit
        private void StartWaitForNavigateProQuitThread()
        {
            // Swaps the startup panel for the waiting panel, starts the worker that blocks until
            // the watched process ends, and shows and activates the window while it waits.
            StartupNormalUserBorder.Visibility = Visibility.Hidden;
            WaitForNavigateProToClose.Visibility = Visibility.Visible;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += DoWork_WaitForNavigateProQuit;
            worker.RunWorkerCompleted += DoWork_CompletedWaitForNavigateProQuit;
            worker.RunWorkerAsync();
            m_mainWindow.Show();
            m_mainWindow.Activate();
        }

        //=======================
        // wait for Navigate Pro to quit
        public void DoWork_WaitForNavigateProQuit(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // The event is reset before setup, so a signal sent during setup is not lost.
            m_waitForNavigateProToQuitEvent.Reset();
            // The worker thread, not the UI thread, does the blocking wait, so the window stays
            // responsive until the event is set.
            SetupWaitForNavigateProToTerminate();
            m_waitForNavigateProToQuitEvent.WaitOne(); // wait for the thread to signal you are done!
        }

        /// <summary>
        /// Runs on the UI thread when the wait ends. It restores the startup panel, detaches from
        /// the exited process and then resumes any command-line work that was held back until that
        /// process quit.
        /// </summary>
        public void DoWork_CompletedWaitForNavigateProQuit(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            StartupNormalUserBorder.Visibility = Visibility.Visible;
            WaitForNavigateProToClose.Visibility = Visibility.Hidden;
            m_mainWindow.Show();
            m_mainWindow.Activate();

            if (m_navigateProProcessRunning != null)
            {
                // ProcessEventExit is detached before the reference is dropped, so the handler is
                // not left attached to a process object that is no longer tracked.
                m_navigateProProcessRunning.Exited -= new EventHandler(ProcessEventExit);
                m_navigateProProcessRunning = null;
                m_isNavigateProProcessRunning = false;
            }

            // need to close any opening plt_hub
            QuitPlantroniceSupportPltHub();

            // if any commandline argument
            int argStartCount = 0;
            if (m_isFirstInstance == false)
            {
                argStartCount = 1; // only for cmdline -output file, since this will create the console window!
            }

            // Command-line work resumes if the dictionary holds more entries than allowed, if help
            // was asked for, or if a -file install is pending. For a first instance with only
            // -output file, Count is 1 and exceeds 0, so this path runs. For a later instance,
            // that single entry is allowed and nothing runs.
            if (m_dictionaryCommandLineArgument.Count > argStartCount ||
                m_isHelpEnteredCommandLineArg == true ||
                m_installFromCommandline == true)
            {
                // m_isAutoInstall selects AutoStartInstallation; otherwise
                // Console_StartlocalInstallation parses the arguments and handles a local file.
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

        //=======================
        // wait for Installed Applications Verification in a thread
        public void DoWork_ValidateInstalledApplication(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs ValidateInstalledApplications on the worker thread; its results are acted on
            // only in DoWork_CompletedValidateInstalledApplication.
            ValidateInstalledApplications();
        }

        public void DoWork_CompletedValidateInstalledApplication(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The completion flag is set before the event, so any completed handler that checks it
            // later starts installation directly instead of waiting.
            m_isInstalledApplicationValidatedCompleted = true;
            ValidateInstalledApplicationCircularProgressBar.Visibility = Visibility.Hidden;
            ValidateInstalledApplicationTick.Visibility = Visibility.Visible;
            // The waiting threads started by the completed handlers are released by this Set;
            // without it, they never hand StartInstallation to the UI thread.
            m_waitForValidateInstalledApplicationEvent.Set(); // signal you are done

            // if this is a SelectVoiceDesktop, enable the UninstallChk after uninstalling
            // SelectVoiceDesktop Version x.x.x
            string currentInstalledVersion = "";
            // The label gets a version only when a product code was found: version "2.1.0" gives
            // "Uninstall v2.1.0". With an empty code, the label reads "Uninstall " with nothing
            // after it.
            if (m_svdCurrentInstalledProductCode.Length > 0)
            {
                currentInstalledVersion += string.Format("v{0}", m_svdCurrentInstalledVersion);
            }

            if (m_isUninstallSelectVoiceDesktop == true)
            {
                // The uninstall checkbox is enabled only here, after validation, when
                // m_isUninstallSelectVoiceDesktop is true; otherwise it is left as it was.
                this.UninstallChk.IsEnabled = true;
                this.UninstallLb.Content = string.Format("Uninstall {0}", currentInstalledVersion);
                this.UninstallLb.ToolTip = string.Format("Uninstall and remove any files associated with {0}", currentInstalledVersion);
            }
        }
    }
}
