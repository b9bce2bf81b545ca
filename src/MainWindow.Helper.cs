/*
 * Detects a running client GUI process by window title, sends it text messages through
 * WM_COPYDATA-style buffers, and waits for it to exit. It also ends a hub process, rewrites the
 * current user's Run registry values for auto-start, and drives a password gate in front of the
 * update settings. IsNavigateAlreadyRunning and SetupWaitForNavigateProToTerminate share the same
 * scan and set the shared running flags and process field that the wait event and exit handlers
 * later clear. The password handlers share m_isChangesIgnored, which each raises while it sets
 * controls so that the resulting Checked, Unchecked and PasswordChanged events are skipped. They
 * also share the pwdValidated and pwdInvalidated delegates, which the ControlUpdates handlers
 * assign before any password step runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Management;
using System.Management.Automation;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using Microsoft.Win32;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// ------------------------------
    /// HELPER FUNCTIONS START HERE
    /// ------------------------------

    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region Helper Functions

        /// <summary>
        /// Scans every process named NavigateSFB_GUI and checks each window owned by its threads
        /// against three accepted titles. The first match is restored if minimized, brought to the
        /// front, stored in the ref argument and flagged as running, and the scan stops. A process
        /// with that name but no matching window is sent "Quit Now", and the scan moves on to the
        /// next process. The return value is the shared flag, so it is true exactly when a match
        /// was found. m_navigateProProcessRunning is cleared here and is not set again by this
        /// method.
        /// </summary>
        public bool IsNavigateAlreadyRunning(ref Process navProRunningProcess)
        {
            // The ref argument and both shared fields are reset first, so a caller sees null and
            // false when nothing matches.
            navProRunningProcess = null;
            m_navigateProProcessRunning = null;
            m_isNavigateProProcessRunning = false;

            Boolean isFound = false;
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process != null)
                {
                    if (process.ProcessName == @"NavigateSFB_GUI")
                    {
                        // One buffer is reused for every window. GetWindowText overwrites it on
                        // each call, and the 256 passed below matches its capacity.
                        StringBuilder windowTitle = new StringBuilder(256);

                        IEnumerable<System.IntPtr> WindowsHandlers = EnumerateProcessWindowHandles(process.Id);
                        foreach (System.IntPtr hWnd in WindowsHandlers)
                        {
                            // A return of zero means the window has no title, or the call failed,
                            // so untitled windows are never compared.
                            if (GetWindowText(hWnd, windowTitle, 256) > 0)
                            {
                                string title = windowTitle.ToString();
                                if (title == "NavigateSFB" || title == "NavigateSFB_GUI" || title == m_navigatePro)
                                {
                                    // The window is restored before SetForegroundWindow so that a
                                    // minimized window actually appears rather than only gaining
                                    // focus.
                                    if (IsIconic(hWnd))
                                    {
                                        ShowWindow(hWnd, ShowWindowEnum.Restore);
                                    }
                                    SetForegroundWindow(hWnd);

                                    m_isNavigateProProcessRunning = true;
                                    isFound = true;
                                    // Refresh drops the cached process details, so the caller
                                    // receives current values.
                                    process.Refresh();
                                    navProRunningProcess = process;
                                    // This break only leaves the window loop. The isFound check
                                    // below ends the process loop.
                                    break;
                                }
                            }
                        }

                        if (isFound) break;
                        // Reached only when this process owned no window with an accepted title.
                        SendMessageToNavigateProProcess("Software Update", "Quit Now", process);
                    }
                }
            }
            return m_isNavigateProProcessRunning;
        }

        /// <summary>
        /// Collects the windows of every thread of the process by calling EnumThreadWindows once
        /// per thread. The callback returns true so that enumeration continues through all windows.
        /// The list is filled before it is returned, so later changes to the windows do not affect
        /// it. GetProcessById throws ArgumentException if the process is no longer running, and
        /// callers get that exception.
        /// </summary>
        private IEnumerable<IntPtr> EnumerateProcessWindowHandles(int processId)
        {
            List<IntPtr> handles = new List<IntPtr>();

            foreach (ProcessThread thread in Process.GetProcessById(processId).Threads)
                EnumThreadWindows(thread.Id, (hWnd, lParam) => { handles.Add(hWnd); return true; }, IntPtr.Zero);

            return handles;
        }
        /// <summary>
        /// Exit handler that wakes whoever waits on m_waitForNavigateProToQuitEvent and clears the
        /// running flag. These are the same two steps the watcher thread in
        /// SetupWaitForNavigateProToTerminate performs.
        /// </summary>
        private void ProcessEventExit(object sender, EventArgs e)
        {
            m_waitForNavigateProToQuitEvent.Set();
            m_isNavigateProProcessRunning = false;
        }
        /// <summary>
        /// Packs the message into an ANSI buffer described by a COPYDATASTRUCT and sends it to the
        /// given window. A zero handle shows a notice instead of sending. SendMessage waits until
        /// the target window has handled the message, which is why both buffers can be released as
        /// soon as it returns. Any exception offers the user a choice to quit the application.
        /// </summary>
        public void SendMessageToNavigatePro(string MessageTitle, string message, IntPtr windowHandle)
        {
            IntPtr pCopyDataStruct = IntPtr.Zero;
            try
            {
                if (windowHandle != IntPtr.Zero)
                {
                    COPYDATASTRUCT cds = new COPYDATASTRUCT();
                    cds.dwData = (IntPtr)2;
                    // cbData counts the ANSI bytes plus the terminating zero. For example, "Quit
                    // Now" is 8 characters, so cbData is 9. Length counts UTF-16 characters, so
                    // this equals the byte count only when each character encodes to one ANSI
                    // byte.
                    cds.cbData = message.Length + 1;
                    cds.lpData = Marshal.StringToHGlobalAnsi(message);
                    // The structure itself is copied into unmanaged memory, because the message
                    // carries a pointer to it. The finally block frees that memory on every path.
                    pCopyDataStruct = Marshal.AllocCoTaskMem(Marshal.SizeOf(cds));
                    Marshal.StructureToPtr(cds, pCopyDataStruct, false);

                    SendMessage(windowHandle, WM_UPGRADE_NAVIGATE_PRO, IntPtr.Zero, pCopyDataStruct);
                    // The string buffer is freed here, after SendMessage has returned and the
                    // receiver has finished reading it.
                    Marshal.FreeHGlobal(cds.lpData);
                }
                else
                {
                    MessageBox.Show(this, "NavigatedSFB Centre is not running", @"Navigate SFB Call Panel", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                string msg = "An unexpected error has occurred in SendMessageToNavigatePro.  You should exit this program as soon as possible.\n\n";
                msg += "Exit the program now?\n\nError details:\n";
                msg += ex.Message;
                // Choosing Yes ends the program through QuitApplication. Choosing No returns to
                // the caller as if the send had finished.
                if (MessageBox.Show(this, msg, "Unexpected error", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                    QuitApplication();
            }
            finally
            {
                if (pCopyDataStruct != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pCopyDataStruct);
                }
            }
        }
        /// <summary>
        /// Sends the same packed message to a process rather than to a known window. It prefers the
        /// process's main window through SendMessage and falls back to posting to the first thread
        /// through PostThreadMessage. It returns true once either call has been made, and false if
        /// anything throws, for example when the process has exited or has no threads. The result
        /// does not show whether the receiver acted on the message.
        /// </summary>
        public bool SendMessageToNavigateProProcess(string MessageTitle, string message, Process process)
        {
            bool isSent = false;

            IntPtr pCopyDataStruct = IntPtr.Zero;
            string proIdname = process.ProcessName;
            try
            {
                // Threads[0] throws if the thread list is empty, and the catch below turns that
                // into false.
                uint processThreadID = (uint)process.Threads[0].Id;

                // Refresh is needed before reading MainWindowHandle, because Process caches that
                // value from its first read.
                process.Refresh();
                IntPtr hWnd = IntPtr.Zero;
                if (process.MainWindowHandle.ToInt32() != 0)
                {
                    hWnd = process.MainWindowHandle;
                }

                // Either a non-zero thread id or a main window handle is enough to attempt a send.
                if (processThreadID != 0 || hWnd != IntPtr.Zero)
                {
                    COPYDATASTRUCT cds = new COPYDATASTRUCT();
                    cds.dwData = (IntPtr)2;
                    cds.cbData = message.Length + 1;
                    cds.lpData = Marshal.StringToHGlobalAnsi(message);
                    pCopyDataStruct = Marshal.AllocCoTaskMem(Marshal.SizeOf(cds));
                    Marshal.StructureToPtr(cds, pCopyDataStruct, false);


                    // The window path is synchronous. The thread path below only queues the
                    // message and returns at once.
                    if (hWnd != IntPtr.Zero)
                    {
                        SendMessage(hWnd, WM_UPGRADE_NAVIGATE_PRO, IntPtr.Zero, pCopyDataStruct);
                    }
                    else
                    {
                        PostThreadMessage(processThreadID, WM_UPGRADE_NAVIGATE_PRO, IntPtr.Zero, pCopyDataStruct);
                    }
                    Marshal.FreeHGlobal(cds.lpData);
                    isSent = true;
                }
                else
                {
                    MessageBox.Show(this, "NavigatedSFB Centre is not running", @"Navigate SFB Call Panel", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                }
            }
            catch (Exception)
            {
                // Every failure is reported only through the false return value, with no message
                // to the user.
                isSent = false;
            }
            finally
            {
                if (pCopyDataStruct != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pCopyDataStruct);
                }
            }
            return isSent;
        }
        /// <summary>
        /// Exit handler for the browser process. It clears the browser references and the opened
        /// flag so that the forum can be opened again.
        /// </summary>
        private void WebBrowserEventExit(object sender, EventArgs e)
        {
            m_webBrowserProcess = null;
            m_webBrowser = null;
            m_isForumAlreadyOpened = false;
        }
        /// <summary>
        /// Finds a running client with a known window title and starts a background thread that
        /// signals m_waitForNavigateProToQuitEvent when it exits. If nothing matches, the client has
        /// already quit, and the event is set at once.
        /// </summary>
        private void SetupWaitForNavigateProToTerminate()
        {
            // Reset first so that a process found by an earlier call is not watched when no client
            // is running now.
            m_isNavigateProProcessRunning = false;
            m_navigateProProcessRunning = null;
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process process in processes)
            {
                if (process != null)
                {
                    if (process.ProcessName == @"NavigateSFB_GUI")
                    {
                        StringBuilder windowTitle = new StringBuilder(256);

                        IEnumerable<System.IntPtr> WindowsHandlers = EnumerateProcessWindowHandles(process.Id);
                        foreach (System.IntPtr hWnd in WindowsHandlers)
                        {
                            if (GetWindowText(hWnd, windowTitle, 256) > 0)
                            {
                                string title = windowTitle.ToString();
                                if (title == "NavigateSFB" || title == "NavigateSFB_GUI" || title == m_navigatePro)
                                {
                                    m_navigateProProcessRunning = process;
                                    m_isNavigateProProcessRunning = true;
                                    // Only the window loop ends here. The outer loop keeps
                                    // scanning, so if several processes match, the field ends up
                                    // holding the last one.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (m_isNavigateProProcessRunning)
            {
                try
                {
                    // The thread polls in 500 ms steps rather than waiting indefinitely, so that
                    // it can also stop when m_isInstallerToQuit is set. The event is set on either
                    // exit path, so a waiter wakes even if the installer quits before the client
                    // exits. A new Thread is a foreground thread by default, so it keeps the
                    // process alive until this loop ends.
                    Thread runThread = new Thread(() =>
                    {
                        while (!m_navigateProProcessRunning.HasExited && !m_isInstallerToQuit)
                        {
                            m_navigateProProcessRunning.WaitForExit(500);
                        }

                        m_waitForNavigateProToQuitEvent.Set();
                        m_isNavigateProProcessRunning = false;
                        return;
                    }
                    );
                    runThread.Start();
                }
                catch (Exception ex)
                {
                    // Only a failure to create or start the thread reaches this handler. Errors
                    // inside the thread are not caught here.
                    string s = ex.Message;
                    MessageBox.Show(this, @"Subscribling exit event error: " + "\n\n" + s, @"Error: subscribling Navigate Pro instance running", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else
            {
                // With no matching client, nothing is left to wait for, so the event is set at
                // once and any waiter continues immediately.
                m_waitForNavigateProToQuitEvent.Set();
            }
        }
        /// <summary>
        /// Ends every process named PLTHub. GetProcessesByName serves as a quick test that one
        /// exists, and then the full process list is scanned by name. A failed Kill is written to
        /// the console and appended to ProgressString, and the loop continues. The shared field is
        /// left holding the last match.
        /// </summary>
        private void QuitPlantroniceSupportPltHub()
        {
            Process[] Springs = Process.GetProcessesByName("PLTHub");
            if (Springs.Length > 0)
            {
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                foreach (System.Diagnostics.Process process in processes)
                {
                    if (process != null)
                    {
                        if (process.ProcessName == @"PLTHub")
                        {
                            m_plantronicsHubProcessRunning = process; ;

                            try
                            {
                                m_plantronicsHubProcessRunning.Kill();
                            }
                            catch (Exception ex)
                            {
                                string s = "Exception in killing Plantronics Process\n" + ex.Message;
                                ConsoleWriteOutput(@s + "\n");
                                ProgressString = ProgressString + s + "\n\n";
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Makes the two hidden support controls visible. Nothing here hides them again.
        /// </summary>
        public void EnableEngineringSupportSetting()
        {
            NormalInstallDetailsCheckbox.Visibility = Visibility.Visible;
            SupportSettingStackPanel.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Switches auto-start to the desktop entry. It deletes three older Run values, records
        /// NavigateSfbAutoStartup as 0, and kills a running NavigateSfbAutoStartup process if one
        /// exists. It then writes a Run value that starts the fixed install path with -AutoStart 1
        /// and records NavigateSfbAutoStartupWithoutSfb as 1. The guard stays raised throughout, so
        /// setting both checkboxes at the end does not re-enter this or other handlers. It is
        /// lowered after the try/catch, so it is lowered on failure too.
        /// </summary>
        private void AutoStartupNavigateProCheckboxChecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_isChangesIgnored = true;
                try
                {
                    // OpenSubKey returns null if the key is missing. The next call then throws,
                    // and the catch reports the error.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                    // With false as the second argument, DeleteValue does nothing when the value
                    // is absent, so running this again is harmless.
                    key.DeleteValue("NavigateSfbAutoStartupWithoutSfb", false);
                    key.DeleteValue("NavigateSfbAutoStartup", false);
                    key.DeleteValue("NavigatePro", false);
                    m_isNavigateSfbAutoStartupWithSfbEnabled = false;
                    m_registryManager.WriteRegistry("NavigateSfbAutoStartup", 0);

                    Process NavigatePro = Process.GetProcessesByName(@"NavigateSfbAutoStartup").FirstOrDefault();
                    if (NavigatePro != null)
                    {
                        NavigatePro.Kill();
                    }


                    string binPathName = @"C:\Program Files (x86)\Telappliant\SelectVoiceDesktop";
                    // The exe path is wrapped in quotes because the folder contains spaces. The
                    // result has the form "folder\exe" -AutoStart 1.
                    string selectVoiceDesktopExePath = @"""" + binPathName + @"\SelectVoiceDesktop.exe" + @"""" + @" -AutoStart 1";
                    key.SetValue("SelectVoiceDesktop", selectVoiceDesktopExePath);
                    key.Close();
                    m_isNavigateSfbAutoStartupWithoutSfbEnabled = true;
                    m_registryManager.WriteRegistry("NavigateSfbAutoStartupWithoutSfb", 1);
                    AutoStartupNavigateProCheckbox.IsChecked = true;
                    // these 2 states are connected
                    AutoStartupNavigatePro2Checkbox.IsChecked = true;
                }
                catch (Exception ex)
                {
                    string errorString;
                    errorString = @"Error: in NavigateSfnAutoStartupEnable Uncheck button: " + "\n\n";
                    errorString += ex.Message;
                    ProgressString = ProgressString + errorString + "\n\n";
                    MessageBox.Show(this, errorString, @"Error in NavigateSfnAutoStartupEnable Uncheck button", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                m_isChangesIgnored = false;
            }
        }
        /// <summary>
        /// Removes all four auto-start Run values, including the one the checked handler adds, and
        /// records NavigateSfbAutoStartupWithoutSfb as 0. Unlike the checked handler, it does not
        /// raise m_isChangesIgnored while it sets the checkboxes.
        /// </summary>
        private void AutoStartupNavigateProUnchecked_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                try
                {
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                    key.DeleteValue("NavigateSfbAutoStartupWithoutSfb", false);
                    key.DeleteValue("NavigateSfbAutoStartup", false);
                    key.DeleteValue("NavigatePro", false);
                    key.DeleteValue("SelectVoiceDesktop", false);
                    key.Close();
                    m_isNavigateSfbAutoStartupWithoutSfbEnabled = false;
                    m_registryManager.WriteRegistry("NavigateSfbAutoStartupWithoutSfb", 0);
                    AutoStartupNavigateProCheckbox.IsChecked = false;
                    // these 2 states are connected
                    AutoStartupNavigatePro2Checkbox.IsChecked = false;
                }
                catch (Exception ex)
                {
                    string errorString;
                    errorString = @"Error: in NavigateSfnAutoStartupEnable Uncheck button: " + "\n\n";
                    errorString += ex.Message;
                    ProgressString = ProgressString + errorString + "\n\n";
                    MessageBox.Show(this, errorString, @"Error in NavigateSfnAutoStartupEnable Uncheck button", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        /// <summary>
        /// Runs through pwdValidated once a password step succeeds. It applies the requested
        /// ControlUpdates state, makes that state the new previous state, and writes it as
        /// ControlUpdates 1 or 0. The guard keeps the checkbox's own Checked and Unchecked handlers
        /// from restarting the password flow.
        /// </summary>
        public void ControlUpdatesValidatedPwd()
        {
            m_isChangesIgnored = true;

            ControlUpdatesChkbx.IsEnabled = true;
            m_prevStateCtrlUpdatesChkBx = m_reqStateCtrlUpdatesChkBx;
            ControlUpdatesChkbx.IsChecked = m_reqStateCtrlUpdatesChkBx;

            int chkbx = 0;
            if (m_reqStateCtrlUpdatesChkBx) chkbx = 1;
            m_registryManager.WriteRegistry("ControlUpdates", chkbx, true);

            m_isChangesIgnored = false;
        }

        /// <summary>
        /// Runs through pwdInvalidated. It puts the checkbox back to its last committed state and
        /// re-enables it. No registry value is written.
        /// </summary>
        public void ControlUpdatesInvalidatedPwd()
        {
            m_isChangesIgnored = true;
            ControlUpdatesChkbx.IsEnabled = true;
            ControlUpdatesChkbx.IsChecked = m_prevStateCtrlUpdatesChkBx;
            m_isChangesIgnored = false;
        }
        /// <summary>
        /// A user tick only requests the change. The checkbox is disabled, true is stored as the
        /// requested state, and m_isCtrlUpdatesChkBx marks the change as pending so that the
        /// password handlers know to call the delegates wired here. With a stored password, the
        /// entry panel asks for it (height 300). Without one, the flow goes straight to setting a
        /// new password (height 370).
        /// </summary>
        private void ControlUpdatesChkd(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                ControlUpdatesChkbx.IsEnabled = false;
                m_reqStateCtrlUpdatesChkBx = true;
                m_isCtrlUpdatesChkBx = true;

                pwdValidated = ControlUpdatesValidatedPwd;
                pwdInvalidated = ControlUpdatesInvalidatedPwd;
                CancelNextStkPanel.Visibility = Visibility.Collapsed;
                // A non-zero length means a password has been set, so it must be entered before
                // the change is applied.
                if (m_mainWindow.m_updatesAutoCheckPwd.Length > 0)
                {
                    this.Height = 300;
                    UpdatesPasswordEntryStackPanel.Visibility = Visibility.Visible;
                    UpdatesPasswordEntryBox.Focus();
                }
                else
                {
                    this.Height = 370;
                    UpdatesPasswordEntryStackPanel.Visibility = Visibility.Collapsed;
                    SetupPwdAutoCheckUpdateButton_Click(sender, e);
                }
            }
        }
        /// <summary>
        /// Mirrors ControlUpdatesChkd with false as the requested state. The window heights differ
        /// (328 with a stored password, 380 without).
        /// </summary>
        private void ControlUpdatesUnchkd(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                ControlUpdatesChkbx.IsEnabled = false;
                m_reqStateCtrlUpdatesChkBx = false;
                m_isCtrlUpdatesChkBx = true;
                CancelNextStkPanel.Visibility = Visibility.Collapsed;

                pwdValidated = ControlUpdatesValidatedPwd;
                pwdInvalidated = ControlUpdatesInvalidatedPwd;
                if (m_mainWindow.m_updatesAutoCheckPwd.Length > 0)
                {
                    this.Height = 328;
                    UpdatesPasswordEntryStackPanel.Visibility = Visibility.Visible;
                    UpdatesPasswordEntryBox.Focus();
                }
                else
                {
                    this.Height = 380;
                    UpdatesPasswordEntryStackPanel.Visibility = Visibility.Collapsed;
                    SetupPwdAutoCheckUpdateButton_Click(sender, e);
                }
            }
        }
        /// <summary>
        /// Hides the entry panel and opens the set-password group. If a password exists, that group
        /// asks for the current one first.
        /// </summary>
        private void RstPwdBtn(object sender, RoutedEventArgs e)
        {
            this.Height = 380;
            UpdatesPasswordEntryStackPanel.Visibility = Visibility.Collapsed;
            SetupPwdAutoCheckUpdateButton_Click(sender, e);
        }
        /// <summary>
        /// Writes UpdatesAutoCheckEnable = 1 straight away, without any password step. On a server
        /// platform the extra true argument is passed. The new state is also stored as the previous
        /// state, so that a later failed password step rolls back to it.
        /// </summary>
        private void AutoUpdatesChkd(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_prevStateUpdatesCheckbox = true;
                if (!m_mainWindow.m_isServerPlatform)
                {
                    m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 1);
                }
                else { m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 1, true); }
            }
        }
        /// <summary>
        /// Same as AutoUpdatesChkd, writing 0 and storing false as the previous state.
        /// </summary>
        private void AutoUpdatesUnchkd(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                m_prevStateUpdatesCheckbox = false;
                if (!m_mainWindow.m_isServerPlatform)
                {
                    m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 0);
                }
                else { m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 0, true); }
            }
        }
        /// <summary>
        /// Opens the new-password group. If a password exists, the current-password row is shown
        /// and New, Confirm and OK stay disabled until that password is matched, either by
        /// CurrentPasswordEntryTextBoxChange_Handler or by Return in that box. Without a stored
        /// password, the new and confirm boxes are enabled and focused at once.
        /// </summary>
        private void SetupPwdAutoCheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                CancelNextStkPanel.Visibility = Visibility.Collapsed;
                {
                    NewPasswordEntryGroupbox.Visibility = Visibility.Visible;
                    CurPwdEntrySk.Visibility = Visibility.Collapsed;
                    if (m_mainWindow.m_updatesAutoCheckPwd.Length > 0)
                    {
                        CurPwdEntrySk.Visibility = Visibility.Visible;
                       CurrentPasswordEntry.Visibility = Visibility.Visible;
                       CurrentPasswordEntryBox.Visibility = Visibility.Visible;
                        CurrentPasswordEntryBox.Focus();
                        NewPasswordEntryBox.IsEnabled = false;
                        ConfirmPasswordEntryBox.IsEnabled = false;
                        OkNewPasswordButton.IsEnabled = false;
                    }
                    else
                    {
                        CurPwdEntrySk.Visibility = Visibility.Collapsed;
                        CurrentPasswordEntry.Visibility = Visibility.Collapsed;
                        CurrentPasswordEntryBox.Visibility = Visibility.Collapsed;
                        NewPasswordEntryStk.Visibility = Visibility.Visible;
                        ConfirmPasswordEntryStk.Visibility = Visibility.Visible;
                        NewPasswordEntryBox.IsEnabled = true;
                        NewPasswordEntryBox.Focus();
                        ConfirmPasswordEntryBox.IsEnabled = true;
                        OkNewPasswordButton.IsEnabled = true;
                    }
                }
            }
        }
        /// <summary>
        /// Re-checks the current password on every change, but only when the typed length equals
        /// the stored length. Any other length leaves the buttons as they are. For example, with a
        /// four-character password, typing three characters changes nothing, and the fourth
        /// character enables or disables the New, Confirm and OK controls depending on whether the
        /// text matches.
        /// </summary>
        private void CurrentPasswordEntryTextBoxChange_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                PasswordBox pb = sender as PasswordBox;
                if (pb.Password.Length == m_mainWindow.m_updatesAutoCheckPwd.Length)
                {
                    if (pb.Password == m_mainWindow.m_updatesAutoCheckPwd)
                    {
                        NewPasswordEntryBox.IsEnabled = true;
                        ConfirmPasswordEntryBox.IsEnabled = true;
                        OkNewPasswordButton.IsEnabled = true;
                    }
                    else
                    {
                        NewPasswordEntryBox.IsEnabled = false;
                        ConfirmPasswordEntryBox.IsEnabled = false;
                        OkNewPasswordButton.IsEnabled = false;
                    }
                }
            }
        }
        private void PasswordEntryTextBoxChange_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
            }
        }

        /// <summary>
        /// The null-conditional call means a sender that is not a TextBox is ignored.
        /// </summary>
        private void TxtBoxDoubleClickSelectAllText(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                TextBox textbox = sender as TextBox;
                textbox?.SelectAll();
            }
        }
        /// <summary>
        /// Escape clears all three password boxes and locks the new-password controls. Return
        /// repeats the comparison made in the change handler, except that here a length mismatch
        /// also locks the controls instead of leaving them as they are.
        /// </summary>
        private void OnKeyDownHandlerCurrentPasswordEntryTextbox(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    CurrentPasswordEntryBox.Clear();
                    NewPasswordEntryBox.Clear();
                    ConfirmPasswordEntryBox.Clear();
                    NewPasswordEntryBox.IsEnabled = false;
                    ConfirmPasswordEntryBox.IsEnabled = false;
                    OkNewPasswordButton.IsEnabled = false;
                }
                else if (e.Key == System.Windows.Input.Key.Return)
                {
                    PasswordBox textbox = CurrentPasswordEntryBox;
                    if (textbox.Password.Length == m_mainWindow.m_updatesAutoCheckPwd.Length)
                    {
                        if (m_mainWindow.m_updatesAutoCheckPwd == textbox.Password)
                        {
                            NewPasswordEntryBox.IsEnabled = true;
                            ConfirmPasswordEntryBox.IsEnabled = true;
                            OkNewPasswordButton.IsEnabled = true;
                        }
                        else
                        {
                            NewPasswordEntryBox.IsEnabled = false;
                            ConfirmPasswordEntryBox.IsEnabled = false;
                            OkNewPasswordButton.IsEnabled = false;
                        }
                    }
                    else
                    {
                        NewPasswordEntryBox.IsEnabled = false;
                        ConfirmPasswordEntryBox.IsEnabled = false;
                        OkNewPasswordButton.IsEnabled = false;
                    }
                }
            }
        }
        /// <summary>
        /// Closes the new-password group without saving and reverts through pwdInvalidated.
        /// pwdInvalidated must already have been assigned by ControlUpdatesChkd or
        /// ControlUpdatesUnchkd, because invoking a null delegate throws.
        /// </summary>
        private void CancelNewPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            m_isChangesIgnored = true;
            // since we are enabling these event to fire
            CurrentPasswordEntryBox.Clear();
            NewPasswordEntryBox.Clear();
            ConfirmPasswordEntryBox.Clear();
            NewPasswordEntryBox.IsEnabled = false;
            ConfirmPasswordEntryBox.IsEnabled = false;
            OkNewPasswordButton.IsEnabled = false;
            NewPasswordEntryGroupbox.Visibility = Visibility.Collapsed;
            CancelNextStkPanel.Visibility = Visibility.Visible;
            // Called while the guard is still raised, so the checkbox rollback it performs does
            // not start a new password flow.
            pwdInvalidated();

            this.Height = 300;
            m_isChangesIgnored = false;
        }
        private void NewConfirmPasswordTextBoxChange_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
            }
        }
        private void NewPasswordEntryTextBoxChange_Handler(object sender, RoutedEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
            }
        }
        /// <summary>
        /// On Return, a new password that matches its confirmation is encrypted, saved, and
        /// reported through pwdValidated. A blank password or a mismatch calls pwdInvalidated.
        /// Either way the panel is then reset.
        /// </summary>
        private void OnKeyDownHandlerConfirmNewPasswordEntryTextbox(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    CurrentPasswordEntryBox.Clear();
                    NewPasswordEntryBox.Clear();
                    ConfirmPasswordEntryBox.Clear();
                    NewPasswordEntryBox.IsEnabled = false;
                    ConfirmPasswordEntryBox.IsEnabled = false;
                    OkNewPasswordButton.IsEnabled = false;
                }
                else if (e.Key == System.Windows.Input.Key.Return)
                {
                    PasswordBox textbox = ConfirmPasswordEntryBox;
                    // A blank password is refused, as OK refuses it.
                    if (string.IsNullOrWhiteSpace(NewPasswordEntryBox.Password) == true)
                    {
                        MessageBox.Show(this, @"New passwords is empty", @"Invalid New Password", MessageBoxButton.OK, MessageBoxImage.Information);
                        pwdInvalidated();
                    }
                    else if (NewPasswordEntryBox.Password.Length == textbox.Password.Length)
                    {
                        if (NewPasswordEntryBox.Password == textbox.Password)
                        {
                            m_mainWindow.m_updatesAutoCheckPwd = NewPasswordEntryBox.Password;
                            // The plain text stays in m_updatesAutoCheckPwd for later comparisons,
                            // and only the EncryptString result is written to the registry.
                            string enOldPwd = m_mainWindow.EncryptString(NewPasswordEntryBox.Password);
                            m_mainWindow.m_registryManager.WriteRegistry("UpdateAutoCheckPwd", enOldPwd, true);
                            MessageBox.Show(this, @"New passwords saved", @"New Password Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                            // As with OK, only a ControlUpdates change waiting on this setup is
                            // committed.
                            if (m_isCtrlUpdatesChkBx)
                            {
                                m_isCtrlUpdatesChkBx = false;
                                pwdValidated();
                            }
                        }
                        else
                        {
                            MessageBox.Show(this, @"Passwords entered do not matched.", @"Password Entered Errors", MessageBoxButton.OK, MessageBoxImage.Error);
                            pwdInvalidated();
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, @"Passwords entered do not matched.", @"Password Entered Errors", MessageBoxButton.OK, MessageBoxImage.Error);
                        pwdInvalidated();
                    }
                    // This reset runs after both success and failure, so the group always closes
                    // on Return. OK, by contrast, keeps the group open on a mismatch.
                    CurrentPasswordEntryBox.Clear();
                    NewPasswordEntryBox.Clear();
                    ConfirmPasswordEntryBox.Clear();
                    NewPasswordEntryBox.IsEnabled = false;
                    ConfirmPasswordEntryBox.IsEnabled = false;
                    OkNewPasswordButton.IsEnabled = false;
                    NewPasswordEntryGroupbox.Visibility = Visibility.Collapsed;
                    CancelNextStkPanel.Visibility = Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Key handler for the panel that asks for the existing password before a settings change.
        /// Escape cancels any pending ControlUpdates change and restores the auto-updates checkbox.
        /// Return compares the entry with the stored password. A wrong entry rolls back both
        /// pending changes, and a correct one commits the pending ControlUpdates change through
        /// pwdValidated. After that, a pending auto-updates change is written only if the password
        /// was right and the checkbox differs from its previous state.
        /// </summary>
        private void OnKeyDownHandlerPasswordEntryTextbox(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!m_isChangesIgnored)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    if (m_isCtrlUpdatesChkBx)
                    {
                        m_isChangesIgnored = true;
                        m_isCtrlUpdatesChkBx = false;
                        ControlUpdatesChkbx.IsEnabled = true;
                        // ControlUpdatesInvalidatedPwd raises and lowers the guard itself, and the
                        // flag is cleared before the call so that this change is not handled
                        // twice.
                        pwdInvalidated();

                        m_isChangesIgnored = false;
                    }
                    //
                    // if m_isAutoUpdatesChkBx is true then the previous state is unchanged.
                    //
                    UpdatesPasswordEntryBox.Clear();
                    if (m_mainWindow.m_updatesAutoCheckPwd.Length > 0)
                    {
                        m_isChangesIgnored = true;
                        AutoUpdatesChkBx.IsChecked = m_prevStateUpdatesCheckbox;
                        m_isChangesIgnored = false;
                    }


                    UpdatesPasswordEntryBox.Clear();
                    UpdatesPasswordEntryStackPanel.Visibility = Visibility.Collapsed;
                    CancelNextStkPanel.Visibility = Visibility.Visible;
                }
                else if (e.Key == System.Windows.Input.Key.Return)
                {
                    Boolean authorized = true;
                    string enteredPassword = UpdatesPasswordEntryBox.Password;
                    // A plain equality test. Unlike the current-password box, this check is made
                    // only when Return is pressed.
                    if (m_mainWindow.m_updatesAutoCheckPwd != enteredPassword)
                    {
                        authorized = false;
                        m_isChangesIgnored = true;
                        AutoUpdatesChkBx.IsChecked = m_prevStateUpdatesCheckbox;
                        m_isChangesIgnored = false;
                        MessageBox.Show(this, @"Passwords entered incorrect.", @"Password Entered Errors", MessageBoxButton.OK, MessageBoxImage.Error);
                        if (m_isCtrlUpdatesChkBx)
                        {
                            m_isCtrlUpdatesChkBx = false;
                            // On a wrong entry, the ControlUpdates change is reverted only if one
                            // was pending, so a failed auto-updates change leaves ControlUpdates
                            // untouched.
                            pwdInvalidated();
                        }
                    }
                    else if (m_isCtrlUpdatesChkBx)
                    {
                        m_isCtrlUpdatesChkBx = false;
                        pwdValidated();
                    }
                    //
                    // if m_isAutoUpdatesChkBx is true then the previous state is unchanged.
                    //
                    UpdatesPasswordEntryBox.Clear();
                    UpdatesPasswordEntryStackPanel.Visibility = Visibility.Collapsed;
                    CancelNextStkPanel.Visibility = Visibility.Visible;
                    if (m_isAutoUpdatesChkBx)
                    {
                        m_isAutoUpdatesChkBx = false;
                        // if the password was not correct we have already put back the previous values.
                        // no action is needed.
                        if (authorized)
                        {
                            // IsChecked is a nullable bool. A null state counts as different from
                            // the previous state and falls into the else branch below, so 0 is
                            // written and automatic checking is turned off.
                            if (AutoUpdatesChkBx.IsChecked != m_prevStateUpdatesCheckbox)
                            {
                                if (AutoUpdatesChkBx.IsChecked == true)
                                {
                                    m_mainWindow.m_isAutoCheckSoftwareUpdateEnabled = true;
                                    if (!m_mainWindow.m_isServerPlatform)
                                    {
                                        m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 1);
                                    }
                                    else { m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 1, true); }
                                }
                                else
                                {
                                    m_mainWindow.m_isAutoCheckSoftwareUpdateEnabled = false;
                                    if (!m_mainWindow.m_isServerPlatform)
                                    {
                                        m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 0);
                                    }
                                    else { m_mainWindow.m_registryManager.WriteRegistry("UpdatesAutoCheckEnable", 0, true); }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves a new password when the current one matches and the two new entries agree. The
        /// guard is raised for the whole method, and each early return lowers it again. An empty or
        /// blank entry, a wrong current password, or a mismatch leaves the group open. The last two
        /// also clear the new and confirm boxes. A save also commits a pending ControlUpdates
        /// change through pwdValidated.
        /// </summary>
        private void OkNewPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            m_isChangesIgnored = true;

            if (string.IsNullOrWhiteSpace(NewPasswordEntryBox.Password) == true)
            {
                MessageBox.Show(this, @"New passwords is empty", @"Invalid New Password", MessageBoxButton.OK, MessageBoxImage.Information);
                m_isChangesIgnored = false;
                return;
            }
            else
            {
                // The current password is checked again here, because OK can be clicked without
                // the change handler having matched it on this pass.
                if (CurrentPasswordEntryBox.Password == m_mainWindow.m_updatesAutoCheckPwd)
                {
                    if (NewPasswordEntryBox.Password == ConfirmPasswordEntryBox.Password)
                    {
                        m_mainWindow.m_updatesAutoCheckPwd = NewPasswordEntryBox.Password;
                        string enOldPwd = m_mainWindow.EncryptString(NewPasswordEntryBox.Password);
                        m_mainWindow.m_registryManager.WriteRegistry("UpdateAutoCheckPwd", enOldPwd, true);
                        MessageBox.Show(this, @"New passwords saved", @"New Password Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                        if (m_isCtrlUpdatesChkBx)
                        {
                            m_isCtrlUpdatesChkBx = false;
                            pwdValidated();
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, "New passwords do not matched.\n Please try again.", @"New Password Errors", MessageBoxButton.OK, MessageBoxImage.Error);
                        NewPasswordEntryBox.Clear();
                        ConfirmPasswordEntryBox.Clear();
                        m_isChangesIgnored = false;
                        return;
                    }
                }
                else
                {
                    // A wrong current password shows the same message as a mismatch between the
                    // new entries.
                    MessageBox.Show(this, "New passwords do not matched.\n Please try again.", @"New Password Errors", MessageBoxButton.OK, MessageBoxImage.Error);
                    NewPasswordEntryBox.Clear();
                    ConfirmPasswordEntryBox.Clear();
                    m_isChangesIgnored = false;
                    return;
                }
            }
            CurrentPasswordEntryBox.Clear();
            NewPasswordEntryBox.Clear();
            ConfirmPasswordEntryBox.Clear();
            NewPasswordEntryBox.IsEnabled = false;
            ConfirmPasswordEntryBox.IsEnabled = false;
            OkNewPasswordButton.IsEnabled = false;
            NewPasswordEntryGroupbox.Visibility = Visibility.Collapsed;
            CancelNextStkPanel.Visibility = Visibility.Visible;

            // Restores the compact window height used while no password panel is open.
            this.Height = 300;
            m_isChangesIgnored = false;
        }
        #endregion Helper Functions
    }
}
