/*
 * Holds what a health probe depends on as a comparable value and runs the probe for it.
 * ConnectionHealthConfiguration stores the connection as compact JSON without the sql initPort
 * entry, plus the path and, for SQLite only, two directories, so SameAs compares plain fields. The
 * helper builds such values from the current database settings. CheckAsync rebuilds a connection
 * object from the JSON before calling ConnectionHealthProbe.
 */
namespace Mivanix.EslControl;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class ConnectionHealthConfiguration
{
    private readonly ConnectionSourceType _sourceType;
    private readonly string _connection, _path, _sqlDirectory, _outputDirectory;
    public ConnectionSourceType SourceType => _sourceType;

    public ConnectionHealthConfiguration(
        ConnectionSourceType sourceType,
        Connection connection = null,
        string path = null,
        string sqlDirectory = null,
        string outputDirectory = null)
    {
        _sourceType = sourceType;
        // With initPort removed, a change to it alone does not make two configurations differ.
        var tokenConnection = connection is null ? null : JObject.FromObject(connection);
        (tokenConnection?["sql"] as JObject)?.Remove("initPort");
        // Directories are kept only for SQLite, so folder settings do not affect equality for
        // other databases.
        if (tokenConnection?["sql"] is JObject sqlToken &&
            (int?)sqlToken["sqlConnectionFormat"] == (int)DBaseType.SQLite)
        {
            _sqlDirectory = sqlDirectory;
            _outputDirectory = outputDirectory;
        }
        _connection = tokenConnection?.ToString(Formatting.None);
        _path = path;
    }

    internal bool SameAs(ConnectionHealthConfiguration other) => other is not null &&
        _sourceType == other._sourceType && _connection == other._connection &&
        _path == other._path && _sqlDirectory == other._sqlDirectory &&
        _outputDirectory == other._outputDirectory;

    internal Task<ConnectionHealthSnapshot> CheckAsync()
    {
        var connection = _connection is null ?
            null : JsonConvert.DeserializeObject<Connection>(_connection);
        // A bare SQLite file name is resolved against the output directory or, failing that, the
        // current one. For example, "shop.db" with output "C:\out" becomes "C:\out\shop.db", while
        // ":memory:" and names with a directory stay as they are.
        if (connection?.Sql?.SqlConnectionFormat == DBaseType.SQLite)
        {
            var database = connection.Sql.Database;
            if (!string.IsNullOrEmpty(database) && database != ":memory:" &&
                string.IsNullOrEmpty(Path.GetDirectoryName(database)))
            {
                var outputDirectory = _outputDirectory ?? Environment.CurrentDirectory;
                connection.Sql.Database = Path.GetFullPath(Path.Combine(outputDirectory, database));
            }
        }
        return ConnectionHealthProbe.CheckAsync(_sourceType, connection, _path, CancellationToken.None);
    }

    /// <summary>
    /// Returns a fixed text, so formatting the object never shows the stored connection JSON.
    /// </summary>
    public override string ToString() => "Connection configuration (redacted)";
}

internal static class ConnectionHealthConfigurationHelper
{
    internal static ConnectionHealthConfiguration CaptureProductConfiguration()
    {
        var settings = DatabaseSettings.Default;
        // Missing settings count as ManualCMS, which maps to no source.
        var sourceType = (settings?.Settings?.Data?.RefreshMethod ?? DataRefreshMethod.ManualCMS) switch
        {
            DataRefreshMethod.ManualCMS => ConnectionSourceType.None,
            DataRefreshMethod.SQL => ConnectionSourceType.Database,
            DataRefreshMethod.ManualCSV => ConnectionSourceType.File,
            DataRefreshMethod.SFTP => ConnectionSourceType.Sftp,
            DataRefreshMethod.ApiCsv => ConnectionSourceType.Http,
            _ => ConnectionSourceType.Unsupported
        };
        string path = sourceType switch
        {
            ConnectionSourceType.File => Path.Combine(Properties.Settings.Default.NormalizedOutputFolder, "dbase.csv"),
            ConnectionSourceType.Sftp => settings?.Settings?.Tables?.Data,
            _ => null
        };
        return Create(sourceType, settings?.DataConnection, path);
    }

    internal static ConnectionHealthConfiguration CaptureLoggingConfiguration() => Create(
        ConnectionSourceType.Database, DatabaseSettings.Default?.LoggingConnection);

    internal static ConnectionHealthConfiguration Create(ConnectionSourceType sourceType,
        Connection connection = null, string path = null)
    {
        var sqlite = sourceType == ConnectionSourceType.Database &&
            connection?.Sql?.SqlConnectionFormat == DBaseType.SQLite;
        // None and File sources drop the connection, so connection edits do not change their
        // configuration, and SQLite directories are passed only for Database sources.
        return new(sourceType,
            sourceType is ConnectionSourceType.None or ConnectionSourceType.File ?
            null : connection, path, sqlite ? Properties.Settings.Default.WebAppFolderSql : null,
            sqlite ? Properties.Settings.Default.NormalizedOutputFolder : null);
    }
}

public sealed record ConnectionHealthSnapshot(
    ConnectionHealthStatus Status,
    DateTimeOffset? CheckedAtUtc,
    string Detail = null,
    ConnectionSourceType SourceType = ConnectionSourceType.None);
