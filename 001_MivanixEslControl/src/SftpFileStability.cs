/*
 * Decides whether a CSV on an SFTP server must be fetched again and whether an already imported
 * DataTable can be returned as is. SftpFileVersion pairs size with UTC write time.
 * SftpCsvSyncState remembers the last source identity, content hash, remote and archive versions,
 * and a weak reference to the imported table; that table's row, clear, schema and dispose events
 * mark it as changed. SftpFileStability compares versions around a download and throws
 * SftpFileUnstableException when the file moves.
 */
namespace Mivanix.EslControl
{
    /// <summary>
    /// Being an IOException, it is also caught by handlers written for IOException.
    /// </summary>
    internal sealed class SftpFileUnstableException : System.IO.IOException
    {
        internal SftpFileUnstableException(string message) : base(message) { }
    }

    internal sealed class SftpCsvSyncState
    {
        private string _source;
        private string _fingerprint;
        private SftpFileVersion _version;
        private SftpFileVersion _archiveVersion;
        /// <summary>
        /// Weak, so remembering a table does not keep it alive; a collected table fails
        /// TryGetTarget and is never reused.
        /// </summary>
        private System.WeakReference<System.Data.DataTable> _table;
        private volatile bool _tableChanged;

        /// <summary>
        /// Any difference forces a download: another source identity, no hash yet, a changed remote
        /// version, or a local archive that is missing or has another size or write time.
        /// </summary>
        internal bool NeedsDownload(string source, SftpFileVersion version, SftpFileVersion? archive)
            => _source != source || _fingerprint == null || !_version.Matches(version) || !archive.HasValue || !_archiveVersion.Matches(archive.Value);

        /// <summary>
        /// Returns current only when reuse is allowed and the source and archive version match. No
        /// table event may have fired, and the downloaded hash must be absent or equal to the
        /// remembered one. Current must be the very instance held weakly and must have columns. The
        /// remote version is checked by NeedsDownload, not here.
        /// </summary>
        internal bool TryReuse(string source, SftpFileVersion? archive, System.Data.DataTable current, bool safeToReuse, string downloadedFingerprint, out System.Data.DataTable table)
        {
            table = null;
            if (safeToReuse && _source == source && _fingerprint != null && !_tableChanged && archive.HasValue && _archiveVersion.Matches(archive.Value) && (downloadedFingerprint == null || downloadedFingerprint == _fingerprint) && _table != null && _table.TryGetTarget(out var remembered) && ReferenceEquals(remembered, current) && current != null && current.Columns.Count > 0)
            {
                table = current;
                return true;
            }
            return false;
        }

        internal void Remember(string source, SftpFileVersion version, SftpFileVersion archiveVersion, string fingerprint, System.Data.DataTable current, bool safeToReuse)
        {
            _source = source; _version = version; _archiveVersion = archiveVersion; _fingerprint = fingerprint;
            // The same instance is already tracked, so its subscriptions stay and an earlier
            // change flag is not cleared; an edited table stays unusable until another instance is
            // remembered.
            if (_table != null && _table.TryGetTarget(out var remembered) && ReferenceEquals(remembered, current))
            {
                if (!safeToReuse) _tableChanged = true;
                return;
            }
            DetachTable();
            // Nothing is tracked when reuse is not allowed, and the flag left true by DetachTable
            // keeps TryReuse false.
            if (!safeToReuse) return;
            _table = new System.WeakReference<System.Data.DataTable>(current);
            _tableChanged = false;
            current.RowChanged += TableChanged;
            current.RowDeleted += TableChanged;
            current.TableCleared += TableCleared;
            current.Columns.CollectionChanged += SchemaChanged;
            current.Constraints.CollectionChanged += SchemaChanged;
            current.Disposed += TableDisposed;
        }

        internal SftpFileVersion SuccessfulVersion => _version;
        internal string Fingerprint => _fingerprint;

        /// <summary>
        /// Clearing source and hash makes the next NeedsDownload true.
        /// </summary>
        internal void Reset()
        {
            _source = null; _fingerprint = null; DetachTable();
        }

        /// <summary>
        /// Unsubscribes only from a table that is still alive, and sets the changed flag in every
        /// case.
        /// </summary>
        private void DetachTable()
        {
            if (_table != null && _table.TryGetTarget(out var table))
            {
                table.RowChanged -= TableChanged;
                table.RowDeleted -= TableChanged;
                table.TableCleared -= TableCleared;
                table.Columns.CollectionChanged -= SchemaChanged;
                table.Constraints.CollectionChanged -= SchemaChanged;
                table.Disposed -= TableDisposed;
            }
            _table = null;
            _tableChanged = true;
        }

        private void TableChanged(object sender, System.Data.DataRowChangeEventArgs args) => _tableChanged = true;
        private void TableCleared(object sender, System.Data.DataTableClearEventArgs args) => _tableChanged = true;
        private void SchemaChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args) => _tableChanged = true;
        private void TableDisposed(object sender, System.EventArgs args) => _tableChanged = true;
    }

    internal readonly struct SftpCsvSyncMarker
    {
        internal readonly string Source;
        internal readonly string Fingerprint;
        internal readonly SftpFileVersion RemoteVersion;
        internal readonly SftpFileVersion ArchiveVersion;

        internal SftpCsvSyncMarker(string source, SftpFileVersion remoteVersion, SftpFileVersion archiveVersion, string fingerprint)
        {
            Source = source;
            RemoteVersion = remoteVersion;
            ArchiveVersion = archiveVersion;
            Fingerprint = fingerprint;
        }
    }

    internal readonly struct SftpFileVersion
    {
        internal long Size { get; }
        internal System.DateTime ModifiedUtc { get; }

        internal SftpFileVersion(long size, System.DateTime modifiedUtc)
        {
            Size = size;
            ModifiedUtc = modifiedUtc;
        }

        internal bool Matches(SftpFileVersion other) => Size == other.Size && ModifiedUtc == other.ModifiedUtc;
    }

    internal static class SftpFileStability
    {
        /// <summary>
        /// Reads the remote version without letting a metadata-only SFTP failure prevent the
        /// normal download/import fallback. A missing file or transfer failure remains fatal.
        /// </summary>
        internal static SftpFileVersion? TryReadVersion(System.Func<SftpFileVersion> readVersion, System.Action<string> log)
        {
            try { return readVersion(); }
            catch (System.Exception ex)
            {
                log("SFTP CSV metadata check failed; continuing with CSV download and validation without full metadata-based stability verification. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null at once when the initial read failed, and null whenever a later read fails.
        /// Example: the initial read is 100 bytes; after 1 s a 120-byte read differs, so it logs,
        /// waits 3 s and takes a fresh read, say 150 bytes, as the new baseline. After another 1 s
        /// an equal read is returned; anything else ends the loop and throws. At most 5 s of
        /// waiting and three reads.
        /// </summary>
        internal static SftpFileVersion? WaitForStableVersion(SftpFileVersion? initial, System.Func<SftpFileVersion?> readVersion, System.Action<System.TimeSpan> wait, System.Action<string> log)
        {
            if (!initial.HasValue) return null;
            var baseline = initial.Value;
            for (var attempt = 0; attempt < 2; attempt++)
            {
                wait(System.TimeSpan.FromSeconds(1));
                var current = readVersion();
                if (!current.HasValue) return null;
                if (baseline.Matches(current.Value))
                {
                    if (attempt > 0) log("SFTP CSV passed the repeated stability check; continuing sync.");
                    return current;
                }
                if (attempt == 0)
                {
                    log("SFTP CSV is changing. Waiting 3 seconds before one more stability check.");
                    wait(System.TimeSpan.FromSeconds(3));
                    var retry = readVersion();
                    if (!retry.HasValue) return null;
                    baseline = retry.Value;
                }
            }
            throw new SftpFileUnstableException("SFTP CSV sync skipped: the file changed during both stability checks. The next scheduled sync will try again.");
        }

        /// <summary>
        /// Fails when the byte count differs from the size seen before, or when a post-download
        /// version was read and differs; without one, only the byte count is checked.
        /// </summary>
        internal static void EnsureUnchanged(SftpFileVersion before, SftpFileVersion? after, long downloadedBytes)
        {
            if (downloadedBytes != before.Size || (after.HasValue && !before.Matches(after.Value)))
                throw new SftpFileUnstableException("SFTP CSV sync skipped: the file changed or was incomplete during download. The next scheduled sync will try again.");
        }
    }
}
