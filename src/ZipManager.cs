using System;
using System.IO;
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
        /// The CRC check: every entry is read through to its end, so a damaged or truncated
        /// archive, or an entry whose data does not read back in full, makes the file invalid.
        /// </summary>
        public bool IsZipFileValid(string zipFile)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                {
                    byte[] buffer = new byte[81920];
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        long length = 0;
                        using (Stream stream = entry.Open())
                        {
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                length += read;
                            }
                        }
                        if (length != entry.Length)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
