namespace NavigateProInstallerExe
{
    /// <summary>
    /// Test stand-in for the WPF main window, which cannot load here: only what the linked
    /// ZipManager and RegistryManager name, with the enum as MainWindow declares it.
    /// </summary>
    public class MainWindow
    {
        public enum InstallationState
        {
            APPLICATION_NOT_INSTALLED,
            APPLICATION_INSTALLED_IS_OLD_VERSION,
            APPLICATION_INSTALLED_IS_NEWER_VERSION,
            APPLICATION_INSTALLED_IS_SAME_VERSION,
            APPLICATION_UNKNOWN_STATE
        }

        public string m_navigateProInstallPath = "";
    }
}
