/*
 * Builds a one-entry installation zip in a fresh temp folder, then checks that ZipManager accepts
 * and extracts it, and rejects a truncated copy, a copy with damaged compressed bytes, a stored
 * entry with one flipped byte, and a missing file. xUnit creates a new class instance for each
 * test, so each test gets its own folder, which Dispose deletes with everything in it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace NavigateProInstallerExe.Tests
{
    public class ZipManagerTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "ZipManagerTests-" + Guid.NewGuid().ToString("N"));
        private readonly ZipManager m_zipManager = new ZipManager(new MainWindow());

        public ZipManagerTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// The 5000 repeated characters keep the entry long enough for later offsets, and the GUID
        /// makes each payload different.
        /// </summary>
        private string MakeInstallationZip(string zipName = "SelectVoiceDesktop-2.2.0.22.zip", CompressionLevel level = CompressionLevel.Optimal)
        {
            string zipFile = Path.Combine(m_folder, zipName);
            using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                ZipArchiveEntry entry = archive.CreateEntry("SelectVoiceDesktop-2.2.0.22/Installation/SelectVoiceDesktop.msi", level);
                using (Stream stream = entry.Open())
                {
                    byte[] data = Encoding.ASCII.GetBytes(new string('x', 5000) + "msi payload" + Guid.NewGuid());
                    stream.Write(data, 0, data.Length);
                }
            }
            return zipFile;
        }

        [Fact]
        public void AValidZipPassesTheCheckAndExtractsItsInstallationFolder()
        {
            string zipFile = MakeInstallationZip();
            string extractTo = Path.Combine(m_folder, "extract");

            Assert.True(m_zipManager.IsZipFileValid(zipFile));
            Assert.True(m_zipManager.ExtractAllToDirectory(zipFile, extractTo));
            Assert.True(File.Exists(Path.Combine(extractTo, "SelectVoiceDesktop-2.2.0.22", "Installation", "SelectVoiceDesktop.msi")));
        }

        [Fact]
        public void DamagedOrTruncatedZipsFailTheCheckAndTheExtraction()
        {
            string zipFile = MakeInstallationZip();
            byte[] bytes = File.ReadAllBytes(zipFile);

            string truncated = Path.Combine(m_folder, "truncated.zip");
            // Keeping the first half drops the central directory at the end of the archive, so it
            // cannot even be opened.
            File.WriteAllBytes(truncated, bytes[..(bytes.Length / 2)]);
            Assert.False(m_zipManager.IsZipFileValid(truncated));
            Assert.False(m_zipManager.ExtractAllToDirectory(truncated, Path.Combine(m_folder, "extract-truncated")));

            // Damage the compressed data of the entry (it starts after the 30-byte local header
            // and the entry name), so the archive still opens but the entry does not read back.
            string damaged = Path.Combine(m_folder, "damaged.zip");
            // The entry is first in the file, so its local header starts at offset 0, and the name
            // length is the little-endian UInt16 at offset 26.
            int nameLength = BitConverter.ToUInt16(bytes, 26);
            // Inverts the first 8 bytes that follow the name.
            for (int i = 30 + nameLength; i < 30 + nameLength + 8; i++)
            {
                bytes[i] ^= 0xFF;
            }
            File.WriteAllBytes(damaged, bytes);
            Assert.False(m_zipManager.IsZipFileValid(damaged));

            // Flip one byte of a stored entry's data: it keeps its length, and only its CRC-32 tells.
            string flipped = MakeInstallationZip("flipped.zip", CompressionLevel.NoCompression);
            byte[] flippedBytes = File.ReadAllBytes(flipped);
            // Offset 8 holds the compression method, and 0 means stored, so the data bytes are the
            // payload itself.
            Assert.Equal(0, BitConverter.ToUInt16(flippedBytes, 8));
            // Data starts after the 30-byte header, the name and the extra field (offset 28). With
            // the 63-character name and no extra field, this is byte 30 + 63 + 100 = 193, which
            // lies inside the repeated characters.
            flippedBytes[30 + BitConverter.ToUInt16(flippedBytes, 26) + BitConverter.ToUInt16(flippedBytes, 28) + 100] ^= 0x01;
            File.WriteAllBytes(flipped, flippedBytes);
            Assert.False(m_zipManager.IsZipFileValid(flipped));

            // A missing file makes the opening throw, and the exception is turned into false.
            Assert.False(m_zipManager.IsZipFileValid(Path.Combine(m_folder, "missing.zip")));
        }
    }
}
