/*
 * Builds a zip archive in three steps: Create opens a new file in create mode, each AddFile call
 * writes one entry from a file on disk, and Close disposes the archive, which completes the file.
 * No entry can be added after Close.
 */
using System.IO;
using System.IO.Compression;

namespace Torritix.Services.PHome.Common
{
    /// <summary>
    /// Writes a zip archive file by file.
    /// </summary>
    public class ZipFileOperator
    {
        public enum Compression
        {
            Default,
            None
        }

        private readonly ZipArchive myArchive;

        private ZipFileOperator(ZipArchive archive)
        {
            myArchive = archive;
        }

        /// <summary>Creates the archive; the password argument is not supported and must be empty.</summary>
        public static ZipFileOperator Create(string zipPath, string password)
        {
            // Creates the archive's folder and any missing parents first, so a path under a new
            // folder works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath)));
            return new ZipFileOperator(ZipFile.Open(zipPath, ZipArchiveMode.Create));
        }

        public void AddFile(Compression compression, string sourcePath, string entryName, string comment)
        {
            // Compression.None stores the file as is; Default uses Optimal.
            ZipArchiveEntry entry = myArchive.CreateEntryFromFile(sourcePath, entryName, compression == Compression.None ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            if (!string.IsNullOrEmpty(comment))
            {
                entry.Comment = comment;
            }
        }

        public void Close()
        {
            myArchive.Dispose();
        }
    }
}
