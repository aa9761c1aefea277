/*
 * Manages shared database connections: each instance takes a process-wide lock in its constructor
 * and holds it until Dispose, so one thread at a time works with the connections. Construction
 * drops SSH tunnels not belonging to the default or test settings, opens or reuses a tunnel for
 * SSH connections, then reuses a cached open DbConnection for its Connection or opens a new one,
 * normally caching it. Static dictionaries share connections, idle timers and SSH clients across
 * instances. Dispose arms a one-shot timer that closes the cached connection after a minute
 * unused. Query helpers convert SQL to the target dialect and run it in the instance's
 * transaction.
 */
using Microsoft.Data.Sqlite;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;


namespace Mivanix.EslControl
{
	public class DbConn : IDisposable
	{
		/// <summary>
		/// Guards all four static dictionaries and is held by each DbConn from construction to
		/// Dispose; because Monitor is re-entrant, the lock statements inside instance methods
		/// succeed on the owning thread while other threads, including idle-timer callbacks, wait.
		/// </summary>
		private static readonly object ConnectionLock = new object();
		/// <summary>
		/// SSH clients keyed by settings connection; the port a client forwards locally is written
		/// back into that connection's Sql.Port.
		/// </summary>
		private static Dictionary<Connection, Renci.SshNet.SshClient> clients = new Dictionary<Connection, Renci.SshNet.SshClient>();
		/// <summary>
		/// Connections shared by all instances for the same Connection, open or closed by their
		/// idle timer; an entry is replaced when ConnectSql finds it not open.
		/// </summary>
		private static Dictionary<Connection, DbConnection> sqlConnections = new Dictionary<Connection, DbConnection>();
		/// <summary>
		/// One one-shot idle timer per cached connection, created together with the cache entry in
		/// ConnectSql.
		/// </summary>
		private static Dictionary<Connection, System.Timers.Timer> sqlConnectionTimers = new Dictionary<Connection, System.Timers.Timer>();
		/// <summary>
		/// Stopwatch timestamp of the last release of a cached connection; its absence tells the
		/// timer callback the connection is in use and must stay open.
		/// </summary>
		private static Dictionary<Connection, long> sqlConnectionIdleSince = new Dictionary<Connection, long>();

		private readonly Connection _connection;
		private DbConnection SqlConn { get; set; }
		/// <summary>
		/// True when SqlConn is held in the static cache, so releasing it arms the idle timer
		/// instead of disposing it.
		/// </summary>
		private bool SqlConnectionIsCached { get; set; }

		/// <summary>
		/// Message of the last exception caught while connecting, kept even though the exception is
		/// rethrown wrapped.
		/// </summary>
		public string SqlConnectionMessage;


		/// <summary>
		/// Current explicit transaction, passed to every command this instance creates; null
		/// outside BeginTransaction and Commit or Rollback.
		/// </summary>
		internal DbTransaction Transaction;

		public DBaseType DbaseType { get; set; }

		public DbConn() : this(DatabaseSettings.Default.DataConnection) { }

		public DbConn(Connection Connection)
		{
			_connection = Connection;
			// The lock is released only in Dispose on success, so each constructed instance needs
			// exactly one Dispose on the same thread, since Monitor.Exit fails on a thread that
			// does not own the lock.
			Monitor.Enter(ConnectionLock);
			try
			{
				this.DbaseType = Connection.Sql.SqlFormat;

				this.RemoveOldSSHConnections();

				this.StartSshIfNecessary(Connection);

				this.ConnectSql(Connection);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				try
				{
					// The caller gets no instance to dispose when construction fails, so the
					// partly opened connection is released and the lock exited here before the
					// original exception is rethrown.
					ReleaseSqlConnection(SqlConn, SqlConnectionIsCached, () => StartSqlConnectionTimer(_connection, SqlConn));
				}
				finally
				{
					Monitor.Exit(ConnectionLock);
				}

				throw;
			}
		}

		/// <summary>
		/// Disconnects and disposes every cached SSH client except those of the default and test
		/// settings' data and logging connections; errors are only traced.
		/// </summary>
		private void RemoveOldSSHConnections()
		{
			try
			{
				List<Connection> TBR = new List<Connection>();
				foreach (KeyValuePair<Connection, Renci.SshNet.SshClient> client in clients)
				{
					if (DatabaseSettings.Default != null && (client.Key == DatabaseSettings.Default.DataConnection || client.Key == DatabaseSettings.Default.LoggingConnection)
						|| DatabaseSettings.Test != null && (client.Key == DatabaseSettings.Test.DataConnection || client.Key == DatabaseSettings.Test.LoggingConnection))
						continue;

					client.Value.Disconnect();
					client.Value.Dispose();

					TBR.Add(client.Key);
				}

				foreach (Connection model in TBR)
					clients.Remove(model);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}

		private void StartSshIfNecessary(Connection Connection)
		{
			if (Connection.Sql.ConnectionMethod == ConnectionMethod.TCP_IP_over_SSH)
			{
				Renci.SshNet.SshClient client = null;

				if (clients.ContainsKey(Connection))
					client = clients[Connection];

				try
				{
					// The cached tunnel is rebuilt when it is missing, disconnected, points at
					// another host or user, its first forwarded port no longer matches Sql.Port,
					// or that port has stopped.
					if (client == null || !client.IsConnected ||
						Connection.Ssh.HostName != client.ConnectionInfo.Host ||
						Connection.Ssh.UserName != client.ConnectionInfo.Username ||
						Connection.Sql.Port != client.ForwardedPorts.Cast<Renci.SshNet.ForwardedPortLocal>().First().BoundPort ||
						!client.ForwardedPorts.First().IsStarted)
					{
						client?.Disconnect();
						client?.Dispose();

						// Password authentication decrypts the stored password; key-file
						// authentication requires a loaded KeyFile.
						if (!Connection.Ssh.UseKeyFile)
							client = new Renci.SshNet.SshClient(Connection.Ssh.HostName, Connection.Ssh.UserName, Connection.Ssh.Password.DecryptString().ToInsecureString());
						else
						{
							if (Connection.Ssh.KeyFile == null)
								throw new Exception("SSH private key file error: make sure the key file is a valid OpenSSH key file and the password is correct.");
							client = new Renci.SshNet.SshClient(Connection.Ssh.HostName, Connection.Ssh.UserName, Connection.Ssh.KeyFile);
						}

						try
						{
							StartSSHClient(client, Connection);
						}
						catch(Exception ex)
						{
							throw new Exception($"Connection to SSH server failed: {ex.Message}");
						}
					}
				}
				catch (ObjectDisposedException)
				{
					// A client disposed elsewhere surfaces as ObjectDisposedException; it is
					// replaced by a password-authenticated client with a fresh tunnel.
					client = new Renci.SshNet.SshClient(Connection.Ssh.HostName, Connection.Ssh.UserName, Connection.Ssh.Password.DecryptString().ToInsecureString());
					try
					{
						StartSSHClient(client, Connection);
					}
					catch (Exception ex)
					{
						throw new Exception($"Connection to SSH server failed: {ex.Message}");
					}
				}

				// Written in every branch, so later instances with the same Connection reuse this
				// tunnel.
				clients[Connection] = client;
			}
		}

		/// <summary>
		/// Stops and disposes all idle timers and closes and disposes all cached connections; each
		/// step swallows its own errors so one bad entry cannot stop the rest. SSH clients are left
		/// untouched.
		/// </summary>
		public static void DisposeSqlConnections()
		{
			lock (ConnectionLock)
			{
				foreach (var timer in sqlConnectionTimers.Values)
				{
					try { timer.Stop(); } catch { }
					try { timer.Dispose(); } catch { }
				}
				sqlConnectionTimers.Clear();
				sqlConnectionIdleSince.Clear();
				foreach (var connection in sqlConnections.Values)
				{
					try { connection.Close(); } catch { }
					try { connection.Dispose(); } catch { }
				}
				sqlConnections.Clear();
			}
		}

		/// <summary>
		/// Same teardown as DisposeSqlConnections for one Connection, also clearing the provider
		/// pool: for Npgsql before closing, for SQLite after closing.
		/// </summary>
		public static void DisposeSqlConnection(Connection connection)
		{
			lock (ConnectionLock)
			{
				if (sqlConnectionTimers.TryGetValue(connection, out System.Timers.Timer timer))
				{
					try { timer.Stop(); } catch { }
					try { timer.Dispose(); } catch { }
					sqlConnectionTimers.Remove(connection);
				}
				sqlConnectionIdleSince.Remove(connection);
				if (sqlConnections.TryGetValue(connection, out DbConnection conn))
				{
					sqlConnections.Remove(connection);

					// clears idle connections
					if (conn is NpgsqlConnection npgConnection)
					{
						try { NpgsqlConnection.ClearPool(npgConnection); } catch { }
					}

					try { conn.Close(); } catch { }

					if (conn is SqliteConnection sqliteConnection)
					{
						try { SqliteConnection.ClearPool(sqliteConnection); } catch { }
					}

					try { conn.Dispose(); } catch { }
				}
			}
		}

		/// <summary>
		/// Copies a SQLite file with SQLite's online backup while holding the shared lock, so no
		/// other thread's DbConn runs during the copy; pooling is off so both file handles are
		/// released when the connections are disposed.
		/// </summary>
		internal static void BackupSqliteDatabase(string sourceFile, string destinationFile)
		{
			lock (ConnectionLock)
			{
				string sourceConnectionString = new SqliteConnectionStringBuilder
				{
					DataSource = Path.GetFullPath(sourceFile),
					Mode = SqliteOpenMode.ReadOnly,
					Pooling = false
				}.ToString();

				string destinationConnectionString = new SqliteConnectionStringBuilder
				{
					DataSource = Path.GetFullPath(destinationFile),
					Mode = SqliteOpenMode.ReadWriteCreate,
					Pooling = false
				}.ToString();

				using (var sourceConnection = new SqliteConnection(sourceConnectionString))
				using (var destinationConnection = new SqliteConnection(destinationConnectionString))
				{
					sourceConnection.Open();
					destinationConnection.Open();
					sourceConnection.BackupDatabase(destinationConnection);
				}
			}
		}

		/// <summary>
		/// Attempts a caller should make for a transaction: 2 for PostgreSQL and 1 otherwise, so
		/// only PostgreSQL gets one retry.
		/// </summary>
		public static int GetRetryableTransactionAttempts(Connection connection)
		{
			return GetRetryableTransactionAttempts(connection.Sql.SqlFormat);
		}

		public static int GetRetryableTransactionAttempts(DBaseType dbaseType)
		{
			// PostgreSQL may be briefly unavailable after a server restart.
			// A short in-place retry lets that transient window recover without dropping data.
			if (dbaseType == DBaseType.PgSQL)
				return 2;

			return 1;
		}

		public static bool IsRetryableTransactionException(Connection connection, Exception exception)
		{
			return IsRetryableTransactionException(connection.Sql.SqlFormat, exception);
		}

		public static bool IsRetryableTransactionException(DBaseType dbaseType, Exception exception)
		{
			return dbaseType == DBaseType.PgSQL
				&& IsRetryablePostgresConnectionException(exception);
		}

		/// <summary>
		/// Walks the exception and all its inner exceptions; SQLSTATE class 08 covers connection
		/// exceptions, so 08006 matches by prefix while 23505 does not.
		/// </summary>
		private static bool IsRetryablePostgresConnectionException(Exception exception)
		{
			for (var innerException = exception; innerException != null; innerException = innerException.InnerException)
			{
				// 57P01/57P02/57P03 mean the backend is shutting down or unavailable, which is exactly the
				// transient startup/restart condition we want to wait out instead of immediately failing the run.
				if (innerException is PostgresException postgresException
					&& (postgresException.SqlState == "57P01"
						|| postgresException.SqlState == "57P02"
						|| postgresException.SqlState == "57P03"
						|| postgresException.SqlState?.StartsWith("08") == true))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Purges Oracle statement and connection caches and clears SQLite pools, then the finally
		/// block disposes everything through DisposeSqlConnections. Each Oracle connection is
		/// disposed before its caches are flushed, and errors there are only traced; ClearAllPools
		/// runs once per cached SQLite connection.
		/// </summary>
		public static void ClearCacheAndDisposeSqlConnections()
		{
			lock (ConnectionLock)
			{
				try
				{
					// Clear provider-specific caches and pools before disposing.
					foreach (var connection in sqlConnections.Values)
					{
						if (connection is Oracle.ManagedDataAccess.Client.OracleConnection)
						{
							try
							{
								connection.Dispose();
								var oracleConn = connection as Oracle.ManagedDataAccess.Client.OracleConnection;
								oracleConn.PurgeStatementCache();
								oracleConn.FlushCache();
							}
							catch (Exception ex)
							{
								Trace.WriteLine("Error clearing Oracle cache: " + ex.Message);
							}
						}
						else if (connection is SqliteConnection)
						{
							SqliteConnection.ClearAllPools();
						}
					}
				}
				finally
				{
					// Always close and dispose all connections to prevent connection pool exhaustion.
					DisposeSqlConnections();
				}
			}
		}

		private static void StartSSHClient(Renci.SshNet.SshClient client, Connection model)
		{
			if (model.Ssh.Port == 0)
				model.Ssh.Port = model.Sql.Port;

			client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
			client.Connect();

			if (!client.IsConnected)
				throw new Exception("Could not connect SSH client");

			//Create port forwarding between the local computer and the SQL Server over SSH
			//InitPort is the port of the database server
			//ServerName is the name of the database server as seen from the SSH server

			Renci.SshNet.ForwardedPortLocal port = new Renci.SshNet.ForwardedPortLocal("127.0.0.1", model.Sql.ServerName, (uint)model.Sql.InitPort);
			client.AddForwardedPort(port);
			port.Start();

			model.Sql.Port = Convert.ToInt32(port.BoundPort);
		}

		/// <summary>
		/// Marks a cached connection as in use: the timer is stopped but kept, and removing the
		/// idle timestamp makes any callback already waiting on the lock leave the connection open.
		/// </summary>
		private static void StopSqlConnectionTimer(Connection connection)
		{
			if (sqlConnectionTimers.TryGetValue(connection, out System.Timers.Timer timer))
			{
				try
				{
					timer.Stop();
				}
				catch
				{
				}
			}

			sqlConnectionIdleSince.Remove(connection);
		}

		/// <summary>
		/// Marks a cached connection idle and restarts its one-shot timer, but only if the
		/// Connection still maps to a cached connection, that connection is expectedConnection when
		/// one is given, and a timer exists; releasing a connection that has since been replaced
		/// therefore cannot rearm the newer one's timer.
		/// </summary>
		private static void StartSqlConnectionTimer(Connection connection, DbConnection expectedConnection = null)
		{
			if (connection == null || !sqlConnections.TryGetValue(connection, out DbConnection conn)
				|| (expectedConnection != null && conn != expectedConnection)
				|| !sqlConnectionTimers.TryGetValue(connection, out System.Timers.Timer timer))
			{
				return;
			}

			// A timer alone cannot tell us how long the pooled connection was idle.
			// Track the release timestamp separately so the timer callback can refresh itself when Stop()/Start() races.
			sqlConnectionIdleSince[connection] = Stopwatch.GetTimestamp();

			try
			{
				timer.Stop();
				timer.Start();
			}
			catch (ObjectDisposedException)
			{
				sqlConnectionIdleSince.Remove(connection);
			}
		}

		/// <summary>
		/// Builds a one-shot timer (AutoReset false) for one cached connection; it is armed only by
		/// StartSqlConnectionTimer.
		/// </summary>
		private System.Timers.Timer GetSqlConnectionTimer(Connection connection, DbConnection conn, double interval = 60000) // 60000 milliseconds = 1 minute
		{
			System.Timers.Timer timer = null;

			timer = new System.Timers.Timer
			{
				Interval = interval,
				AutoReset = false
			};

			timer.Elapsed += (sender, args) =>
			{
				try
				{
					// Callbacks run on a pool thread and wait here while any DbConn instance holds
					// the lock.
					lock (ConnectionLock)
					{
						// Acts only if this timer and this connection are still the registered
						// ones and the connection is marked idle.
						if (!sqlConnectionTimers.TryGetValue(connection, out System.Timers.Timer registeredTimer)
							|| registeredTimer != timer
							|| !sqlConnections.TryGetValue(connection, out DbConnection registeredConnection)
							|| registeredConnection != conn
							|| !sqlConnectionIdleSince.TryGetValue(connection, out long idleSince))
						{
							return;
						}

						// With Frequency 10,000,000 and a tick difference of 600,000,000 the idle
						// time is 60,000 ms, not below a 60,000 ms interval, so the connection is
						// closed; at 599,000,000 ticks it is 59,900 ms and the callback returns
						// without closing.
						if ((Stopwatch.GetTimestamp() - idleSince) * 1000d / Stopwatch.Frequency < interval)
							return;

						// The connection is closed but kept in the cache; ConnectSql sees it is
						// not open and replaces it.
						conn?.Close();
						sqlConnectionIdleSince.Remove(connection);
					}
				}
				catch (ObjectDisposedException) { }
				catch (Exception ex)
				{
					EslController.LogException($"GetSqlConnectionTimer timer elapsed threw an error: {ex.InnerException}; {ex.Message}");
				}
			};

			return timer;
		}

		/// <summary>
		/// Returns the text after the first '=' of the first segment starting with Data Source, so
		/// "Data Source=/db/log.sqlite3;Mode=ReadWrite" yields "/db/log.sqlite3"; throws when no
		/// such segment exists.
		/// </summary>
		private string GetFileFromConnectionString(string connStr)
		{
			foreach (var part in connStr.Split(';'))
			{
				if (part.TrimStart().StartsWith("Data Source", StringComparison.OrdinalIgnoreCase))
				{
					return part.Split('=')[1].Trim();
				}
			}

			throw new InvalidOperationException("No Data Source found in connection string");
		}

		/// <summary>
		/// Checks the exception and each inner exception for SQLite error codes 11 and 26.
		/// </summary>
		private static bool IsSqliteCorruption(Exception exception)
		{
			for (var ex = exception; ex != null; ex = ex.InnerException)
			{
				if (ex is SqliteException sqliteEx)
				{
					// Corrupt DB or disk I/O error
					if (sqliteEx.SqliteErrorCode == 11 || sqliteEx.SqliteErrorCode == 26)
						return true;
				}
			}
			return false;
		}

		private void ConnectSql(Connection Connection)
		{
			try
			{
				// When true the static cache is bypassed for lookup and storing, and
				// SqlConnectionIsCached stays false so release disposes the connection.
				var pgBlockingMethod = SystemHelper.DatabaseHostedOnEbs50(Connection) && DbaseType == DBaseType.MySQL;
				// MySQL/MariaDB databases hosted on the Ebs50 are not cached;
				// a fresh connection is opened for each use.

				if (!pgBlockingMethod)
				{
					//check if connection is cached
					lock (ConnectionLock)
					{
						if (sqlConnections.ContainsKey(Connection))
						{
							// A cached connection is taken and its timer stopped before its state
							// is checked, so the idle callback cannot close it while in use.
							SqlConn = sqlConnections[Connection];
							SqlConnectionIsCached = true;
							StopSqlConnectionTimer(Connection);
						}
					}
				}

				// A cached connection closed by its timer, or in any non-open state, leads to a
				// fresh connection that replaces the cache entry; the old timer is disposed and a
				// new one made for the new connection.
				if (SqlConn == null || SqlConn.State != ConnectionState.Open)
				{
					SqlConn = SqlHelper.MakeConnection(Connection.Sql);
					SqlConnectionIsCached = false;
					SqlConn.Open();

					if (!pgBlockingMethod)
					{
						lock (ConnectionLock)
						{
							sqlConnections[Connection] = SqlConn;
							if (sqlConnectionTimers.ContainsKey(Connection))
								sqlConnectionTimers[Connection].Dispose();
							sqlConnectionIdleSince.Remove(Connection);
							sqlConnectionTimers[Connection] = GetSqlConnectionTimer(Connection, SqlConn, 60000);
							SqlConnectionIsCached = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				SqlConnectionMessage = ex.Message;
				Trace.WriteLine(ex.ToString());

				// Only the default logging connection on SQLite gets the corruption fallback; any
				// failure inside it falls through to the checks below and finally to the wrapped
				// exception.
				if (DbaseType == DBaseType.SQLite && Connection == DatabaseSettings.Default.LoggingConnection && IsSqliteCorruption(ex))
				{
					try
					{
						Trace.WriteLine("SQLite reported a corrupt or invalid database. Trying the fallback database.");

						// ---- Corrupt DB handling ----
						string connStr = SqlConn.ConnectionString;
						string dbName = Connection.Sql.Database;
						string dbPath = GetFileFromConnectionString(connStr); // original file
						string folder = Path.GetDirectoryName(dbPath);
						string fileName = Path.GetFileName(dbPath);

						// Changes the shared settings, so later connections with them open the
						// fallback: Database "log" in folder /db gives /db/log_fallback.sqlite3.
						Connection.Sql.Database += "_fallback";

						// New fallback path
						string fallbackPath = Path.Combine(folder, Connection.Sql.Database + ".sqlite3");

						// Close current connection before copying
						if (State == System.Data.ConnectionState.Open)
						{
							SqlConn.Close();

							// Copy the DB only if fallback doesn't already exist
							if (File.Exists(dbPath) && !File.Exists(fallbackPath))
								File.Copy(dbPath, fallbackPath, true);
						}

						// ---- Reconnect to fallback DB ----
						SqlConn = SqlHelper.MakeConnection(Connection.Sql);
						SqlConn.Open();

						// Set pragmas
						ExecuteNonQuery("PRAGMA journal_mode = DELETE;", null, true);
						ExecuteNonQuery("PRAGMA synchronous = FULL;", null, true);
						return; // success
					}
					catch (Exception fallbackEx)
					{
						Trace.WriteLine("Opening the SQLite fallback database failed: " + fallbackEx);
					}
				}

				// For the default logging connection only, a missing database is recovered by
				// connecting without a database name, creating it, then reconnecting to it.
				if (ex.Message.Contains("Unknown database") || ex.Message.Contains("Cannot open database"))
				{
					// We have to check to see if the logging database exists
					// In case it doesn't we need to create it
					if (Connection == DatabaseSettings.Default.LoggingConnection)
					{
						try
						{
							var db = Connection.Sql.Database;
							Connection.Sql.Database = null;
							SqlConn = SqlHelper.MakeConnection(Connection.Sql);
							SqlConn.Open();

							string cmd = null;
							// Identifiers are quoted by doubling the closing quote character, so
							// a]b becomes [a]]b]; other database types get no command.
							if (DbaseType == DBaseType.MySQL)
								cmd = "CREATE DATABASE IF NOT EXISTS `" + db?.Replace("`", "``") + "`";
							else if (DbaseType == DBaseType.MsSql)
								cmd = "IF DB_ID('" + db?.Replace("'", "''") + "') IS NULL CREATE DATABASE [" + db?.Replace("]", "]]") + "]";

							ExecuteNonQuery(cmd);
							SqlConn.Close();
							Connection.Sql.Database = db;

							// now connect to created database
							SqlConn = SqlHelper.MakeConnection(Connection.Sql);
							SqlConn.Open();

							// On SQL Server a schema named Schema, or the database name when
							// Schema is empty, is created in the new database.
							if (DbaseType == DBaseType.MsSql)
							{
								cmd = "CREATE SCHEMA [" + (string.IsNullOrEmpty(Connection.Sql.Schema) ? db : Connection.Sql.Schema)?.Replace("]", "]]") + "]";
								ExecuteNonQuery(cmd);
							}

							return; // success
						}
						catch (Exception innerEx)
						{
							Trace.WriteLine("Creating or opening the logging database failed: " + innerEx);
						}
					}
				}

				// The original exception is kept as InnerException.
				throw new Exception("Connecting to the database has failed. Please check the settings. Error: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Rolls back a transaction left open, then releases the connection and exits the
		/// constructor's lock; the nested finally blocks exit the lock even if release throws.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (Transaction != null)
				{
					try
					{
						this.Rollback();
					}
					catch
					{
					}
				}
			}
			finally
			{
				try
				{
					ReleaseSqlConnection(SqlConn, SqlConnectionIsCached, () => StartSqlConnectionTimer(_connection, SqlConn));
				}
				finally
				{
					Monitor.Exit(ConnectionLock);
				}
			}
		}

		internal static void ReleaseSqlConnection(DbConnection sqlConnection, bool sqlConnectionIsCached, Action startCachedConnectionTimer)
		{
			// Cached connections stay open and reusable; their idle timer closes them after a quiet interval.
			if (sqlConnectionIsCached)
			{
				startCachedConnectionTimer?.Invoke();
				return;
			}

			// Only ad hoc uncached connections get disposed immediately.
			sqlConnection?.Dispose();
		}

		public System.Data.ConnectionState State
		{
			get { return SqlConn.State; }
		}

		/// <summary>
		/// SQLite returns the metadata collections list whatever collectionName asks. Other types
		/// restrict by the upper-cased user name, as second restriction for DB2 and first
		/// otherwise, except MySQL Views, fetched unrestricted; an empty restricted result or any
		/// exception falls back to the unrestricted collection.
		/// </summary>
		public DataTable GetSchema(String collectionName, string username)
		{
			try
			{
				if (this.DbaseType == DBaseType.SQLite)
					return SqlConn.GetSchema();

				DataTable tbl;
				if (collectionName == "Views" && this.DbaseType == DBaseType.MySQL)
					tbl = SqlConn.GetSchema(collectionName);
				else
					tbl = SqlConn.GetSchema(collectionName, this.DbaseType == DBaseType.DB2 ? new[] { null, username?.ToUpperInvariant() } : new[] { username?.ToUpperInvariant() });
				return tbl.Rows.Count > 0 ? tbl : SqlConn.GetSchema(collectionName);
			}
			catch
			{
				// In case absolutely nothing is available, rely on default schema
				return SqlConn.GetSchema(collectionName);
			}
		}

		public void BeginTransaction()
		{
			// Transaction stays null when there is no connection, and commands then run without
			// one.
			Transaction = SqlConn?.BeginTransaction();
			Trace.WriteLineIf(Properties.Settings.Default.LogQueries && Transaction != null, "BEGIN");
		}
		public void Commit()
		{
			Trace.WriteLineIf(Properties.Settings.Default.LogQueries && Transaction != null, "COMMIT");

			// Transaction is cleared only after Commit succeeds, so after a failed commit Dispose
			// still tries a rollback.
			var tranCopy = Transaction;
			if (tranCopy == null)
				return;

			tranCopy.Commit();
			Transaction = null;
			tranCopy.Dispose();
		}
		public void Rollback()
		{
			Trace.WriteLineIf(Properties.Settings.Default.LogQueries && Transaction != null, "ROLLBACK");
			var tranCopy = Transaction;
			if (tranCopy == null)
				return;

			// Transaction is cleared and disposed even when Rollback throws.
			try
			{
				tranCopy.Rollback();
			}
			finally
			{
				Transaction = null;
				tranCopy.Dispose();
			}
		}

		/// <summary>
		/// Reopens a closed connection, then delegates to LogMessageSchemaMigration with the fully
		/// qualified, dialect-converted table name and the current transaction.
		/// </summary>
		internal bool EnsureLogMessageLength(string table, int length)
		{
			if (SqlConn.State == ConnectionState.Closed)
				SqlConn.Open();

			var fullyQualifiedTableName = DatabaseHelper.GetFullyQualifiedTableName(table, _connection);
			var convertedTableName = SqlHelper.ConvertQueryToType(fullyQualifiedTableName, DbaseType);

			return LogMessageSchemaMigration.EnsureLength(SqlConn, Transaction, DbaseType, convertedTableName, length);
		}

		/// <summary>
		/// Returns the affected-row count. With ignoreExceptions true, the default, a failure
		/// outside a transaction is traced and returns -1, so an insert hitting a constraint gives
		/// -1 instead of an exception; inside a transaction it is rethrown.
		/// </summary>
		public int ExecuteNonQuery(string Command, Dictionary<string, string> Parameters = null, bool ignoreExceptions = true)
		{
			if (SqlConn.State == ConnectionState.Closed)
				SqlConn.Open();

			Command = SqlHelper.ConvertQueryToType(Command, DbaseType);

			using (DbCommand command = SqlHelper.CreateCommand(SqlConn, Command, Parameters, Transaction))
			{
				if (!ignoreExceptions)
					return command.ExecuteNonQuery();

				try
				{
					return command.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					Trace.WriteLine($"Failed Query ({DbaseType}, state={SqlConn?.State}): {ex.Message}");
					Trace.WriteLineIf(Properties.Settings.Default.LogQueries, command.CommandText);
					// If this is part of an explicit transaction, don't swallow the error here,
					// otherwise the caller assumes the write succeeded inside a transaction that is already aborted.
					if (Transaction != null)
						throw;
					return -1;
				}
			}
		}

		/// <summary>
		/// Reads the first row only and copies column ordinal (zero-based, so the default 1 is the
		/// second column) into a StringReader that stays usable after the command and reader are
		/// disposed.
		/// </summary>
		public TextReader ExecuteReader(string Command, int ordinal = 1, Dictionary<string, string> Parameters = null)
		{
			Command = SqlHelper.ConvertQueryToType(Command, DbaseType);

			using (DbCommand command = SqlHelper.CreateCommand(SqlConn, Command, Parameters, Transaction))
			using (DbDataReader dbReader = command.ExecuteReader())
			{
				dbReader.Read();
				using (var reader = dbReader.GetTextReader(ordinal))
				{
					var copy = new StringReader(reader.ReadToEnd());
					return copy;
				}
			}
		}

		/// <summary>
		/// A null scalar converts to 0; other values go through Convert.ToInt32, so a long count of
		/// 42 becomes 42.
		/// </summary>
		public int ExecuteScalar(string Command, Dictionary<string, string> Parameters = null)
		{
			Command = SqlHelper.ConvertQueryToType(Command, DbaseType);

			using (DbCommand command = SqlHelper.CreateCommand(SqlConn, Command, Parameters, Transaction))
			{
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		/// <summary>
		/// Returns null when the query yields no value; a database NULL becomes an empty string
		/// through DBNull.ToString.
		/// </summary>
		public string ExecuteScalarString(string Command, Dictionary<string, string> Parameters = null)
		{
			Command = SqlHelper.ConvertQueryToType(Command, DbaseType);

			using (DbCommand command = SqlHelper.CreateCommand(SqlConn, Command, Parameters, Transaction))
			{
				return command.ExecuteScalar()?.ToString();
			}
		}

		/// <summary>
		/// Table is created when null, which is why it is passed by ref; the result is the table's
		/// row count after filling.
		/// </summary>
		public int Fill(ref DataTable Table, string Command, Dictionary<string, string> Parameters = null)
		{
			if (Table == null)
				Table = new DataTable();

			Command = SqlHelper.ConvertQueryToType(Command, DbaseType);

			using (DbCommand command = SqlHelper.CreateCommand(SqlConn, Command, Parameters, Transaction))
			{
				return Fill(Table, command);
			}
		}

		public int Fill(ref DataTable Table, string Command, SqlQueryParameters Parameters)
		{
			if (Table == null)
				Table = new DataTable();

			Command = SqlHelper.ConvertQueryToType(Command, DbaseType);

			using (DbCommand command = SqlHelper.CreateCommand(SqlConn, Command, Parameters, Transaction))
			{
				return Fill(Table, command);
			}
		}

		/// <summary>
		/// SQLite loads through a data reader, reopening the connection if needed. Other providers
		/// get their DataAdapter by replacing Connection with DataAdapter in the connection's type
		/// name, so Npgsql.NpgsqlConnection becomes Npgsql.NpgsqlDataAdapter, built with the
		/// command and adding key information. The result counts all rows in Table, including any
		/// held before.
		/// </summary>
		private int Fill(DataTable Table, DbCommand command)
		{
			if (DbaseType == DBaseType.SQLite)
			{
				if (SqlConn.State != ConnectionState.Open)
					SqlConn.Open();

				using (var reader = command.ExecuteReader())
					Table.Load(reader);
			}
			else
			{
				string dataAdapterName = SqlConn.GetType().FullName.Replace("Connection", "DataAdapter");
				using (DbDataAdapter adapter = (DbDataAdapter)Activator.CreateInstance(SqlConn.GetType().Assembly.GetType(dataAdapterName), command))
				{
					adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
					adapter.Fill(Table);
				}
			}

			return Table.Rows.Count;
		}
	}
}
