using System;
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// The installer's registry access: its own and the client's settings, the settings of the
    /// older clients, the Windows Uninstall list, the Windows Update active hours and the Windows
    /// Error Reporting crash-dump settings of the client.
    /// </summary>
    public class RegistryManager
    {
        #region Keys

        // Per user (HKCU). The client's settings key is the one SaveUsersProfileInNavigatePro exports.
        private const string m_rootKey = @"Software\Meldanor\SelectVoiceDesktop";
        private const string m_userPrefKey = m_rootKey + @"\UserPref";
        // The oldest client; its UserPref key is the one SaveUsersProfileInNavigate_1 exports.
        private const string m_navigate1RootKey = @"Software\ValvaRen\Navigate";
        private const string m_navigate1UserPrefKey = m_navigate1RootKey + @"\UserPref";
        // The code names no key for Navigate Pro; this one follows the same vendor\product\UserPref
        // pattern, with the vendor of its install folder.
        private const string m_navigateProUserPrefKey = @"Software\SpliceCom\NavigatePro\UserPref";

        // Machine wide (HKLM, in the 32-bit view that the client reads).
        private const string m_localMachineKey = @"SOFTWARE\Meldanor\SelectVoiceDesktop";

        private const string m_uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string m_uxSettingsKey = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
        private const string m_localDumpsKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\NavigateSFB_GUI.exe";
        private const string m_guidSerialXmlFile = "GuidSerial.xml";

        private MainWindow m_mainWindow;

        #endregion Keys

        public RegistryManager(MainWindow mainWindow)
        {
            m_mainWindow = mainWindow;
        }

        #region Installer and client settings

        public string ReadAndCreateRegistryMemberIntType(string name, int defaultValue)
        {
            return ReadAndCreate(Registry.CurrentUser, m_userPrefKey, name, defaultValue, RegistryValueKind.DWord);
        }

        public string ReadAndCreateRegistryMemberStrType(string name, string defaultValue, bool isLocalMachine = false)
        {
            if (isLocalMachine)
            {
                return ReadAndCreate(LocalMachine32(), m_localMachineKey, name, defaultValue, RegistryValueKind.String);
            }
            return ReadAndCreate(Registry.CurrentUser, m_userPrefKey, name, defaultValue, RegistryValueKind.String);
        }

        /// <summary>
        /// The trailing flag of these machine-wide members only says whether the key is flushed to
        /// disk at once; the value is the same one either way.
        /// </summary>
        public string ReadAndCreateRegistryLocalMachineMemberIntType(string name, int defaultValue, bool isFlushed)
        {
            string value = ReadAndCreate(LocalMachine32(), m_localMachineKey, name, defaultValue, RegistryValueKind.DWord);
            if (isFlushed)
            {
                Flush(LocalMachine32(), m_localMachineKey);
            }
            return value;
        }

        public void WriteRegistry(string name, int value, bool isLocalMachine = false)
        {
            Write(isLocalMachine ? LocalMachine32() : Registry.CurrentUser, isLocalMachine ? m_localMachineKey : m_userPrefKey, name, value, RegistryValueKind.DWord);
        }

        public void WriteRegistry(string name, string value, bool isLocalMachine = false)
        {
            Write(isLocalMachine ? LocalMachine32() : Registry.CurrentUser, isLocalMachine ? m_localMachineKey : m_userPrefKey, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Throws when the key or the value is missing.
        /// </summary>
        public string ReadRegistry(string name, bool isLocalMachine)
        {
            return ReadExisting(isLocalMachine ? LocalMachine32() : Registry.CurrentUser, isLocalMachine ? m_localMachineKey : m_userPrefKey, name);
        }

        public void WriteRegistryToLocalMachineSetting(string name, int value, bool isFlushed = false)
        {
            WriteLocalMachine(name, value, RegistryValueKind.DWord, isFlushed);
        }

        public void WriteRegistryToLocalMachineSetting(string name, string value, bool isFlushed = false)
        {
            WriteLocalMachine(name, value, RegistryValueKind.String, isFlushed);
        }

        private static void WriteLocalMachine(string name, object value, RegistryValueKind kind, bool isFlushed)
        {
            Write(LocalMachine32(), m_localMachineKey, name, value, kind);
            if (isFlushed)
            {
                Flush(LocalMachine32(), m_localMachineKey);
            }
        }

        public void DeleteRootFolder(bool isLocalMachine)
        {
            Delete(isLocalMachine ? LocalMachine32() : Registry.CurrentUser, isLocalMachine ? m_localMachineKey : m_rootKey);
        }

        public void DeleteSelectVoiceDesktopRegistryFolder()
        {
            Delete(Registry.CurrentUser, m_userPrefKey);
        }

        public void DeleteNavigate1RootFolder()
        {
            Delete(Registry.CurrentUser, m_navigate1RootKey);
        }

        #endregion Installer and client settings

        #region Settings migration

        public bool IsSelectVoiceDesktopRegistryPathExist()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_userPrefKey))
            {
                return key != null;
            }
        }

        public bool CopyUserPrefFromNavigateProToSelectVoiceDesktop(ref bool isSuccess)
        {
            isSuccess = CopyUserPref(m_navigateProUserPrefKey);
            return isSuccess;
        }

        public bool CopyUserPrefFromNavigate1ToSelectVoiceDesktop(ref bool isSuccess)
        {
            isSuccess = CopyUserPref(m_navigate1UserPrefKey);
            return isSuccess;
        }

        /// <summary>
        /// Copies an older client's UserPref values and subkeys into the current client's key.
        /// True when the older key existed and was copied.
        /// </summary>
        private bool CopyUserPref(string sourceKeyPath)
        {
            try
            {
                using (RegistryKey source = Registry.CurrentUser.OpenSubKey(sourceKeyPath))
                {
                    if (source == null)
                    {
                        return false;
                    }
                    using (RegistryKey destination = Registry.CurrentUser.CreateSubKey(m_userPrefKey))
                    {
                        CopyKey(source, destination);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void CopyKey(RegistryKey source, RegistryKey destination)
        {
            foreach (string valueName in source.GetValueNames())
            {
                destination.SetValue(valueName, source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames), source.GetValueKind(valueName));
            }
            foreach (string subKeyName in source.GetSubKeyNames())
            {
                using (RegistryKey sourceSubKey = source.OpenSubKey(subKeyName))
                using (RegistryKey destinationSubKey = destination.CreateSubKey(subKeyName))
                {
                    CopyKey(sourceSubKey, destinationSubKey);
                }
            }
        }

        #endregion Settings migration

        #region Windows Update active hours

        /// <summary>
        /// Throws when the settings key cannot be read; a missing value reads as "". With
        /// is32BitSubkey the WOW6432Node view is read.
        /// </summary>
        public string ReadRegistrFromUxSetting(string name, bool is32BitSubkey = false)
        {
            using (RegistryKey key = OpenLocalMachine(is32BitSubkey).OpenSubKey(m_uxSettingsKey))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Windows Update settings not found: " + m_uxSettingsKey);
                }
                object value = key.GetValue(name);
                return (value == null) ? "" : value.ToString();
            }
        }

        public bool WriteRegistryToUxSetting(string name, int value)
        {
            try
            {
                using (RegistryKey key = OpenLocalMachine(false).OpenSubKey(m_uxSettingsKey, true))
                {
                    key.SetValue(name, value, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion Windows Update active hours

        #region Windows Error Reporting

        /// <summary>
        /// Throws when the client's LocalDumps key or the value is missing.
        /// </summary>
        public string ReadRegistrFromWindowErrorReportSetting(string name, bool is32BitSubkey)
        {
            return ReadExisting(OpenLocalMachine(is32BitSubkey), m_localDumpsKey, name);
        }

        public void WriteRegistryToWIndowErrorReportDumpSetting(string name, int value, bool is32BitSubkey)
        {
            Write(OpenLocalMachine(is32BitSubkey), m_localDumpsKey, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Strings are written unexpanded, so a folder such as %LOCALAPPDATA% resolves for the
        /// user whose process crashes.
        /// </summary>
        public void WriteRegistryToWIndowErrorReportDumpSetting(string name, string value, bool is32BitSubkey)
        {
            Write(OpenLocalMachine(is32BitSubkey), m_localDumpsKey, name, value, RegistryValueKind.ExpandString);
        }

        #endregion Windows Error Reporting

        #region Installed applications

        /// <summary>
        /// Looks through the Windows Uninstall list (the WOW6432Node view when is32BitSubkey) for
        /// the entry whose DisplayName equals displayName (contains it, when searchSubString).
        /// Returns its DisplayVersion, or "" when there is none, and sets productCode to the code
        /// that follows productCodeSearchStr in its UninstallString, for example "{...}" out of
        /// "MsiExec.exe /X{...}" or out of "...\Package Cache\{...}\setup.exe".
        /// </summary>
        public string GetVersion(string displayName, bool is32BitSubkey, string productCodeSearchStr, bool searchSubString, ref string productCode)
        {
            productCode = "";
            using (RegistryKey uninstall = OpenLocalMachine(is32BitSubkey).OpenSubKey(m_uninstallKey))
            {
                if (uninstall == null)
                {
                    return "";
                }
                foreach (string subKeyName in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey entry = uninstall.OpenSubKey(subKeyName))
                    {
                        string name = entry?.GetValue("DisplayName") as string;
                        if (name == null || !(searchSubString ? name.Contains(displayName) : name == displayName))
                        {
                            continue;
                        }
                        productCode = CutProductCode(entry.GetValue("UninstallString") as string, productCodeSearchStr);
                        return (entry.GetValue("DisplayVersion") as string) ?? "";
                    }
                }
            }
            return "";
        }

        private static string CutProductCode(string uninstallString, string productCodeSearchStr)
        {
            if (uninstallString == null)
            {
                return "";
            }
            int start = uninstallString.IndexOf(productCodeSearchStr, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return "";
            }
            string code = uninstallString.Substring(start + productCodeSearchStr.Length);
            int end = code.IndexOfAny(new char[] { '\\', ' ', '"' });
            return (end < 0) ? code : code.Substring(0, end);
        }

        public MainWindow.InstallationState CompareVersion(string installedVersion, string versionToBeInstalled)
        {
            Version installed;
            Version toBeInstalled;
            if (!Version.TryParse(installedVersion, out installed) || !Version.TryParse(versionToBeInstalled, out toBeInstalled))
            {
                return MainWindow.InstallationState.APPLICATION_UNKNOWN_STATE;
            }
            int result = installed.CompareTo(toBeInstalled);
            if (result < 0)
            {
                return MainWindow.InstallationState.APPLICATION_INSTALLED_IS_OLD_VERSION;
            }
            if (result > 0)
            {
                return MainWindow.InstallationState.APPLICATION_INSTALLED_IS_NEWER_VERSION;
            }
            return MainWindow.InstallationState.APPLICATION_INSTALLED_IS_SAME_VERSION;
        }

        #endregion Installed applications

        #region Guid serial file

        /// <summary>
        /// Reads the serial from the file in the client's install folder; throws when there is none.
        /// </summary>
        public void FetchGuidSerialFromXmlFile(string name, ref string guid)
        {
            XElement serial = XDocument.Load(Path.Combine(m_mainWindow.m_navigateProInstallPath, m_guidSerialXmlFile)).Root.Element(name);
            if (serial == null)
            {
                throw new InvalidDataException(name + " not found in " + m_guidSerialXmlFile);
            }
            guid = serial.Value;
        }

        public void SaveGuidSerialToXmlFile(string guid, string folder)
        {
            Directory.CreateDirectory(folder);
            new XDocument(new XElement("Installer", new XElement("GuidSerialNumber", guid))).Save(Path.Combine(folder, m_guidSerialXmlFile));
        }

        #endregion Guid serial file

        #region Registry helpers

        private static RegistryKey LocalMachine32()
        {
            return OpenLocalMachine(true);
        }

        private static RegistryKey OpenLocalMachine(bool is32BitSubkey)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, is32BitSubkey ? RegistryView.Registry32 : RegistryView.Registry64);
        }

        /// <summary>
        /// Returns the stored value as text, creating it with the default when it is missing. Where
        /// the value cannot be created (no rights), the default is returned.
        /// </summary>
        private static string ReadAndCreate(RegistryKey hive, string keyPath, string name, object defaultValue, RegistryValueKind kind)
        {
            using (RegistryKey key = hive.OpenSubKey(keyPath))
            {
                object value = key?.GetValue(name);
                if (value != null)
                {
                    return value.ToString();
                }
            }
            Write(hive, keyPath, name, defaultValue, kind);
            return defaultValue.ToString();
        }

        private static string ReadExisting(RegistryKey hive, string keyPath, string name)
        {
            using (RegistryKey key = hive.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Registry key not found: " + keyPath);
                }
                object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (value == null)
                {
                    throw new InvalidOperationException("Registry value not found: " + keyPath + "\\" + name);
                }
                return value.ToString();
            }
        }

        /// <summary>
        /// A write that is refused (no rights) leaves the registry as it was.
        /// </summary>
        private static void Write(RegistryKey hive, string keyPath, string name, object value, RegistryValueKind kind)
        {
            try
            {
                using (RegistryKey key = hive.CreateSubKey(keyPath))
                {
                    key.SetValue(name, value, kind);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Flush(RegistryKey hive, string keyPath)
        {
            using (RegistryKey key = hive.OpenSubKey(keyPath))
            {
                key?.Flush();
            }
        }

        private static void Delete(RegistryKey hive, string keyPath)
        {
            try
            {
                hive.DeleteSubKeyTree(keyPath, false);
            }
            catch (Exception)
            {
            }
        }

        #endregion Registry helpers
    }
}
