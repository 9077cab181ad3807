// Stand-in for the ZipStorer library (not served by any registry here): the members StatisticsQueue calls, handing on to the framework's ZipArchive.
using System.IO;

namespace System.IO.Compression
{
    /// <summary>
    /// Writes a zip file; entries are added from files on disk.
    /// </summary>
    public class ZipStorer : IDisposable
    {
        public enum Compression : ushort
        {
            Store = 0,
            Deflate = 8
        }

        private readonly ZipArchive archive;

        private ZipStorer(Stream stream, string comment)
        {
            archive = new ZipArchive(stream, ZipArchiveMode.Create);
        }

        /// <summary>
        /// Creates (or overwrites) the zip file at path. The comment is not written.
        /// </summary>
        public static ZipStorer Create(string path, string comment)
        {
            return new ZipStorer(new FileStream(path, FileMode.Create, FileAccess.ReadWrite), comment);
        }

        /// <summary>
        /// Adds the file at path under nameInZip. The entry comment is not written.
        /// </summary>
        public void AddFile(Compression method, string path, string nameInZip, string comment)
        {
            var entry = archive.CreateEntry(nameInZip, method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        /// <summary>
        /// Writes the central directory and closes the file.
        /// </summary>
        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
