/*
 * Calls CompareVersion with pairs of installed and to-be-installed versions and expects the
 * matching InstallationState, including a non-numeric installed version.
 */
using Xunit;
using State = NavigateProInstallerExe.MainWindow.InstallationState;

namespace NavigateProInstallerExe.Tests
{
    public class RegistryManagerTests
    {
        [Theory]
        [InlineData("2.2.0.21", "2.2.0.22", State.APPLICATION_INSTALLED_IS_OLD_VERSION)]
        [InlineData("2.2.0.9", "2.2.0.10", State.APPLICATION_INSTALLED_IS_OLD_VERSION)]
        [InlineData("3.0.0.3", "2.2.0.22", State.APPLICATION_INSTALLED_IS_NEWER_VERSION)]
        [InlineData("2.2.0.22", "2.2.0.22", State.APPLICATION_INSTALLED_IS_SAME_VERSION)]
        [InlineData("Unknown", "2.2.0.22", State.APPLICATION_UNKNOWN_STATE)]
        public void CompareVersionDecidesBetweenUpgradeKeepAndUnknown(string installed, string toBeInstalled, State expected)
        {
            RegistryManager registryManager = new RegistryManager(new MainWindow());

            Assert.Equal(expected, registryManager.CompareVersion(installed, toBeInstalled));
        }
    }
}
