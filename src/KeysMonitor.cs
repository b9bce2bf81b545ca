/*
 * Hooks the main window's PreviewKeyDown when constructed, so this handler sees key presses before
 * the focused child controls do, and a matching press is marked handled so it goes no further.
 */
using System.Windows.Input;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Watches the main window's key presses: Ctrl+Shift+E reveals the support settings.
    /// </summary>
    public class KeysMonitor
    {
        private MainWindow m_mainWindow;

        public KeysMonitor(MainWindow mainWindow)
        {
            m_mainWindow = mainWindow;
            m_mainWindow.PreviewKeyDown += MainWindow_PreviewKeyDown;
        }

        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Ctrl+Shift exactly, so holding Alt as well fails the test.
            if (e.Key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                m_mainWindow.EnableEngineringSupportSetting();
                e.Handled = true;
            }
        }
    }
}
