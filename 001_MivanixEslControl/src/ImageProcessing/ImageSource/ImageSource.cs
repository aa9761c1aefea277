using System.IO;
using System.IO.Compression;
using System;
using System.Linq;

namespace Mivanix.EslControl.ImageProcessing.ImageSource
{
    /// <summary>Uniform read-access to image data, regardless of where it lives.</summary>
    public interface IImageSource {
        /// <summary>
        /// Opens the image identified by <paramref name="fileName"/>.
        /// Returns false and sets <paramref name="error"/> if the file is missing.
        /// The caller must dispose the returned <paramref name="stream"/>.
        /// </summary>
        bool TryOpenImage(string fileName, out Stream stream, out string error);

        /// <summary>
        /// Short label used in error messages: "Folder" or "ZIP".
        /// </summary>
        string SourceDescription { get; }
    }

    /// <summary>Images are plain files inside a folder on disk.</summary>
    public class FolderImageSource : IImageSource
    {
        private readonly string _folder;
        public FolderImageSource(string folder) => _folder = folder;

        public bool TryOpenImage(string fileName, out Stream stream, out string error) {
            // An empty folder path resolves to the current directory.
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_folder) ? "." : _folder);
            var path = Path.GetFullPath(Path.Combine(baseDir, fileName));
            var rel = Path.GetRelativePath(baseDir, path);
            // Refuses names that resolve outside the folder, through ".." segments or an absolute
            // path. This runs before the existence check, so such names are reported as invalid
            // rather than missing.
            if (rel == ".." ||
                rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) ||
                Path.IsPathRooted(rel)) {
                error  = "Invalid image path in folder: " + fileName;
                stream = null;
                return false;
            }
            if (!File.Exists(path)) {
                // ProcessFolder's retry looks for this "Missing image" wording.
                error  = "Missing image in folder: " + fileName;
                stream = null;
                return false;
            }
            error  = "";
            stream = File.OpenRead(path);          // <-- no byte[] copy at all
            return true;
        }

        public string SourceDescription => "Folder";
    }

    /// <summary>Images are entries inside an opened ZipArchive.</summary>
    public class ZipImageSource : IImageSource
    {
        private readonly ZipArchive _zip;
        public ZipImageSource(ZipArchive zip) => _zip = zip;

        public bool TryOpenImage(string fileName, out Stream stream, out string error) {
            // Compares only the entry name, ignoring its folder in the archive and letter case.
            // With duplicate names, the first entry wins.
            var entry = _zip.Entries.FirstOrDefault(e =>
                            e.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            if (entry is null) {
                error  = "Missing image in ZIP: " + fileName;
                stream = null;
                return false;
            }
            error  = "";
            // The stream reads from the archive and is only usable while the archive is open.
            stream = entry.Open();                 // <-- lazy stream; no copy
            return true;
        }

        public string SourceDescription => "ZIP";
    }
}
