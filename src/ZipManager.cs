using System;
using System.IO.Compression;

namespace NavigateProInstallerExe
{
    /// <summary>
    /// Checks and extracts the installation zip.
    /// </summary>
    public class ZipManager
    {
        private MainWindow m_mainWindow;

        public ZipManager(MainWindow mainWindow)
        {
            m_mainWindow = mainWindow;
        }

        /// <summary>
        /// Extracts the whole zip into the directory. False when the archive cannot be extracted.
        /// </summary>
        public bool ExtractAllToDirectory(string zipFile, string directory)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFile, directory);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The CRC check: every entry's data is read and compared with its stored CRC-32, so a
        /// damaged or truncated archive, or an entry whose bytes changed, makes the file invalid.
        /// </summary>
        public bool IsZipFileValid(string zipFile)
        {
            try
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipFile archive = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipFile))
                {
                    return archive.TestArchive(true);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
