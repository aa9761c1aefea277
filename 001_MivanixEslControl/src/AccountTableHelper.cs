/*
 * Keeps process-wide cached copies of the user table and the role table, loaded through
 * DatabaseHelper. On first read it creates the tables or any missing columns, and it falls back to
 * an empty in-memory user table when the database cannot be read. Passwords are checked by
 * recomputing a two-round MD5 hex hash from user, password, salt and rights and comparing it with
 * PASSWORD. API keys are kept only as a SHA-256 hex hash of the key's Guid text in APIKEYHASH.
 * Mutating methods edit the cached DataTable under a lock and then push the table, or one deleted
 * row, back with DatabaseHelper.UpdateData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using Renci.SshNet.Common;
using ZXing.SkiaSharp;
using System.Linq;

namespace Mivanix.EslControl
{
    /// <summary>
    /// All members are static, so every caller in the process shares the same two cached tables and
    /// the same process-local API key.
    /// </summary>
    public class AccountTableHelper
    {


        /// <summary>
        /// Guards _dtUsers. UserTable, ReadUserTable, HasUsersWithApiKey and the nested calls to
        /// ChangeUser and GetRowUserWithRights re-enter this lock on the same thread, which works
        /// because a C# lock is reentrant.
        /// </summary>
        private static readonly object UserTableLockObject = new object();
        /// <summary>
        /// Guards _dtRoles, but only UpdateRole takes it; RoleTable and ReadRoleTable read and
        /// replace _dtRoles without holding it.
        /// </summary>
        private static readonly object RoleTableLockObject = new object();

        /// <summary>
        /// Null until loaded. Most methods test this field directly instead of going through
        /// UserTable, so they do nothing or throw until UserTable or ReadUserTable has filled it.
        /// </summary>
        private static DataTable _dtUsers = null;
        private static DataTable _dtRoles = null;

        public static DataTable UserTable
        {
            get
            {
                lock (UserTableLockObject)
                {
                    // Loads only on first access. After that the cached table is returned as is,
                    // even when it is the disconnected fallback; ReadUserTable must be called to
                    // load it again.
                    _dtUsers = _dtUsers ?? ReadUserTable();
                    return _dtUsers;
                }
            }
        }

        /// <summary>
        /// Obtains the user table.
        /// </summary>
        public static DataTable ReadUserTable()
        {
            // Held for the whole reload so no write method can interleave with it; ChangeUser,
            // called below for rows without a role, takes the same lock again.
            lock (UserTableLockObject)
            {
                try
                {
                    // With logging disabled nothing is read: an earlier cached table is kept, and
                    // when there is none the finally block supplies the disconnected table.
                    if (LogTableHelper.LoggingEnabled)
                    {
                        // Cleared first, so that when GetSqlTable and the recovery in the catch
                        // block both fail, the finally block sees null and builds the fallback
                        // table.
                        _dtUsers = null;

                        _dtUsers = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.User);

                        if (_dtUsers != null)
                        {
                            // The columns the rest of this class reads besides USER, PASSWORD and
                            // RIGHTS, with the SQL types used if they must be added to an existing
                            // table.
                            Dictionary<string, string> userTableColumns = new Dictionary<string, string>
                                {
                                    { "SALT", "VARCHAR(40)" },
                                    { "ROLE", "VARCHAR(64)" },
                                    { "IMG", "BLOB" },
                                    { "LANGUAGE", "VARCHAR(64)" },
                                    { "AUTOUPDATE", "BOOLEAN" },
                                    { "COLORBLIND", "BOOLEAN" },
                                    { "APIKEYHASH", "VARCHAR(95)" }
                                };

                            // One missing column is enough to pass the whole dictionary to
                            // CreateMissingColumns. The table is then read again so the in-memory
                            // columns match the database.
                            if (userTableColumns.Any(p => _dtUsers.Columns[p.Key] == null))
                            {
                                DatabaseHelper.CreateMissingColumns(DatabaseSettings.Default.Settings.Tables.User, _dtUsers, userTableColumns);
                                _dtUsers = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.User);
                            }

                            // Each row with no ROLE gets one derived from RIGHTS: "1" becomes
                            // Admin and every other value becomes the empty role. ChangeUser is
                            // passed no password or rights here, so only ROLE changes, and each
                            // call writes the table back.
                            foreach (DataRow user in _dtUsers.Rows.Cast<DataRow>().Where(p => p["ROLE"] is System.DBNull))
                            {
                                if ((string)user["RIGHTS"] == "1")
                                {
                                    ChangeUser((string)user["USER"], null, null, "Admin");
                                }
                                else
                                {
                                    ChangeUser((string)user["USER"], null, null, "");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure above is handled by creating the table and reading it again. A
                    // failure of that recovery is only logged.
                    try
                    {
                        System.Diagnostics.Trace.WriteLine("Read User Table error: " + e.Message);
                        CreateUserTable();
                        _dtUsers = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.User);
                    }
                    catch (Exception exception)
                    {
                        EslController.LogException(exception.Message);
                    }
                }
                finally
                {
                    // The fallback has the same columns as the full schema, so code that indexes
                    // rows by column name keeps working. The " (disconnected)" suffix on its name
                    // marks it.
                    if (_dtUsers == null)
                    {

                        _dtUsers = new DataTable(DatabaseSettings.Default.Settings.Tables.User + " (disconnected)");
                        _dtUsers.Columns.Add("USER", typeof(string));
                        _dtUsers.Columns.Add("PASSWORD", typeof(string));
                        _dtUsers.Columns.Add("RIGHTS", typeof(string));
                        _dtUsers.Columns.Add("SALT", typeof(string));
                        _dtUsers.Columns.Add("ROLE", typeof(string));
                        _dtUsers.Columns.Add("IMG", typeof(byte[]));
                        _dtUsers.Columns.Add("LANGUAGE", typeof(string));
                        _dtUsers.Columns.Add("AUTOUPDATE", typeof(bool));
                        _dtUsers.Columns.Add("COLORBLIND", typeof(bool));
                        _dtUsers.Columns.Add("APIKEYHASH", typeof(string));
                    }

                    try
                    {
                        // Rows.Contains and Rows.Find in the methods below need USER as the
                        // primary key, so it is set when the loaded table has none. Setting it
                        // throws when USER values repeat, and that case is swallowed.
                        if ((_dtUsers.PrimaryKey?.Length ?? 0) == 0)
                        {
                            _dtUsers.PrimaryKey = [_dtUsers.Columns["USER"]];
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                if ((DatabaseSettings.Default.LoggingConnection.Sql?.SqlFormat ?? DBaseType.SQLite) == DBaseType.SQLite)
                {
                    var cnt = _dtUsers.Rows.Count;
                }


                return _dtUsers;
            }
        }

        /// <summary>
        /// Clamps the configured setting to the range 8 to 32; for example 5 gives 8, 12 stays 12
        /// and 40 gives 32.
        /// </summary>
        public static decimal MinimumPasswordLengthRequirement
        {
            get
            {
                return Math.Min(Math.Max(8M, Properties.Settings.Default.PasswordCharacterRequirement), 32);
            }
        }

        /// <summary>
        /// Creates the table with the full user schema, USER being the primary key in SQL as well.
        /// The format string has no placeholders, so String.Format returns the text unchanged.
        /// </summary>
        internal static void CreateUserTable()
        {

            string fieldString = String.Format(
                "[USER] VARCHAR(64) NOT NULL PRIMARY KEY,[PASSWORD] VARCHAR(64),[RIGHTS] VARCHAR(16),[SALT] VARCHAR(40),[ROLE] VARCHAR(64),"+
                "[IMG] BLOB,[LANGUAGE] VARCHAR(64),[AUTOUPDATE] BOOLEAN,[COLORBLIND] BOOLEAN,[APIKEYHASH] VARCHAR(95)");

            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.User, fieldString);
        }

        /// <summary>
        /// Returns the user's RIGHTS as PermissionFlags; every failure throws instead. An unknown
        /// user, a wrong password, unparsable rights and an unloaded table all give the same
        /// message, so the caller cannot tell which one occurred.
        /// </summary>
        public static PermissionFlags VerifyUser(string user, string password)
        {

            DataRow foundRow = null;

            if (_dtUsers != null)
            {
                lock (UserTableLockObject)
                {

                    if (string.IsNullOrEmpty(user))
                    {
                        throw new Exception("Username may not be empty");
                    }
                    else if (string.IsNullOrEmpty(password))
                    {
                        throw new Exception("Password may not be empty");
                    }

                    // The name match is case-insensitive under the invariant culture; typing
                    // "admin" finds the row "Admin". Convert.ToString turns a DBNull name into an
                    // empty string, so such a row never matches.
                    foundRow = _dtUsers.Rows.Cast<DataRow>().FirstOrDefault(p => Convert.ToString(p["USER"]).ToUpperInvariant().Equals(user.ToUpperInvariant()));

                    if (foundRow == null)
                    {
                        throw new Exception("Username / Password do not match");
                    }
                    else
                    {
                        string salt;

                        // A row's own salt is used whenever it holds a non-empty value.
                        if (foundRow["SALT"] != null && !string.IsNullOrEmpty(foundRow["SALT"].ToString()))
                        {
                            salt = foundRow["SALT"].ToString();
                        }
                        else
                        {
                            //Legacy strings for users created before salt was used
                            salt = "737BAF9C-BEFC-418c-BA25-056C4D995A51";
                        }

                        // The hash is built from the name as stored in the row, not as typed, so
                        // "admin" typed for "Admin" still reproduces the stored hash. RIGHTS is
                        // part of the hash too, which is why it may only change together with a
                        // new password hash.
                        password = CreateHash(foundRow["USER"].ToString(), password, foundRow["RIGHTS"].ToString(), salt);

                        // string.Equals(object) is false both for a different hash and for a
                        // DBNull PASSWORD.
                        if (!password.Equals(foundRow["PASSWORD"]))
                        {
                            throw new Exception("Username / Password do not match");
                        }

                        // RIGHTS must parse as a ushort from 0 to 65535; the text "1" gives the
                        // flags value 1.
                        if (!ushort.TryParse(foundRow["RIGHTS"].ToString(), out ushort res))
                        {
                            throw new Exception("Username / Password do not match");
                        }
                        else
                        {
                            return (PermissionFlags)res;
                        }
                    }
                }
            }
            else
            {
                throw new Exception("Username / Password do not match");
            }
        }

        /// <summary>
        /// First round: MD5 of the ASCII bytes of user+password, written as 32 lowercase hex
        /// characters. Second round: MD5 of that hex text followed by the salt and the rights. With
        /// rights "1" and salt S the result is MD5(hex(MD5(user+password)) + S + "1"). The output
        /// is always 32 lowercase hex characters. ASCII encoding turns any non-ASCII character into
        /// '?'.
        /// </summary>
        public static string CreateHash(string user, string password, string rights, string salt)
        {

            byte[] encodedPassword = System.Text.Encoding.ASCII.GetBytes(user + password);

            encodedPassword = System.Security.Cryptography.MD5.Create().ComputeHash(encodedPassword);

            password = BitConverter.ToString(encodedPassword).Replace("-", "").ToLower();

            password += salt;
            password += rights;

            encodedPassword = System.Text.Encoding.ASCII.GetBytes(password);
            encodedPassword = System.Security.Cryptography.MD5.Create().ComputeHash(encodedPassword);

            return BitConverter.ToString(encodedPassword).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Accepts any text Guid.TryParse accepts; braced, uppercase and plain forms of the same
        /// key all produce the same hash. Text that is not a Guid throws FormatException.
        /// </summary>
        public static string GetApiKeyHash(string providedApiKey)
        {
            if (!Guid.TryParse(providedApiKey, out Guid ApiKey))
            {
                throw new FormatException($"Key {providedApiKey} could not be parsed to a Guid");
            }
            return GetApiKeyHash(ApiKey);
        }

        public static string GetApiKeyHash(Guid providedApiKey)
        {
            // Hashes the lowercase 36-character "D" form that Guid.ToString() produces, so the
            // hash does not depend on how the key was written.
            var encodedPassword = System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.ASCII.GetBytes(providedApiKey.ToString()));

            // On little-endian machines the digest bytes are reversed before hex encoding. Storage
            // and lookup both go through this method, so they agree; a hash computed elsewhere has
            // to be reversed the same way to match.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(encodedPassword);

            // The result is 64 uppercase hex characters with no dashes, which fits the VARCHAR(95)
            // APIKEYHASH column.
            return BitConverter.ToString(encodedPassword).Replace("-", string.Empty);
        }

        /// <summary>
        /// Generates a Random API key and ensures it is unique on this system
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns>A Guid representing an ApiKey</returns>
        public static Guid GenerateRandomUniqueApiKey(out string errorMessage)
        {
            // Draws Guids until one matches neither a stored hash nor the process-local key; in
            // practice the loop runs once. When the user table is not loaded, TryParseApiKey
            // throws NullReferenceException and Guid.Empty is returned with a message.
            var key = Guid.Empty;
            errorMessage = string.Empty;
            bool tryParseApiKey = false;
            do
            {
                try
                {
                    tryParseApiKey = false;
                    key = Guid.NewGuid();

                    // The uppercase text form is passed here, but case has no effect because
                    // GetApiKeyHash parses the text back into a Guid.
                    tryParseApiKey = TryParseApiKey(key.ToString("D").ToUpperInvariant(), out var usedByUser);
                }
                catch (NullReferenceException)
                {
                    errorMessage = "ERROR: no user table available. Is your database online and connected?";
                    return Guid.Empty;
                }

            } while (tryParseApiKey);


            return key;
        }

        /// <summary>
        /// Returns false with a message in errorMessage instead of throwing for an unloaded table,
        /// a key already in use, or an unknown user. On success only the hash is written and the
        /// table is saved.
        /// </summary>
        public static bool StoreApiKeyForUser(string user, Guid apiKey, out string errorMessage)
        {
            lock (UserTableLockObject)
            {
                errorMessage = string.Empty;
                var strApiKey = apiKey.ToString("D").ToUpperInvariant();
                var tryParseApiKey = false;
                try
                {
                    tryParseApiKey = TryParseApiKey(strApiKey, out var usedByUser);
                }
                catch (NullReferenceException)
                {
                    errorMessage = "ERROR: no user table available. Is your database online and connected?";

                    return false;
                }

                // A key that is already in use, including the process-local key, is not stored,
                // and the existing holder's key is removed instead. The status string that
                // RemoveApiKey returns is not examined here.
                if (tryParseApiKey)
                {
                    RemoveApiKey(RetrieveApiUserName(strApiKey, out DataRow usedByUser));
                    errorMessage = "ERROR: This key is a duplicate of an existing one of another user. Your key has not been stored and the existing one is revoked.";

                    return false;
                }

                DataRow foundRow = null;
                try
                {
                    // Checks that the user exists and has parsable rights; any exception it throws
                    // becomes the text of errorMessage.
                    foundRow = GetRowUserWithRights(user);
                }
                catch (Exception e)
                {
                    errorMessage = $"ERROR: {e.Message}";
                    return false;
                }

                if (foundRow == null)
                {
                    errorMessage = "ERROR: Could not get the DB entry for this user. Is your DB still online?";
                    return false;
                }

                // Only the hash is kept, so the plain key cannot be read back from the table and
                // has to reach the user through the caller.
                foundRow["APIKEYHASH"] = GetApiKeyHash(apiKey);

                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, _dtUsers);

                return true;
            }
        }

        /// <summary>
        /// Gets the row representing the user. Includes permission checks.
        /// </summary>
        /// <param name="user">Name of the user for which to retrieve the row and check permissions.</param>
        /// <returns>The row part of the UserTable, only if its successful. Otherwise throws an exception.</returns>
        private static DataRow GetRowUserWithRights(string user)
        {
            // Never returns null: a missing table, an empty name, an unknown user or unparsable
            // RIGHTS each throw their own exception type. The callers in this class turn these
            // into error messages.
            DataRow foundRow;
            if (_dtUsers != null)
            {
                lock (UserTableLockObject)
                {

                    if (string.IsNullOrEmpty(user))
                    {
                        throw new ArgumentException("Username may not be empty");
                    }

                    foundRow = _dtUsers.Rows.Cast<DataRow>().FirstOrDefault(p => ((string)p["USER"]).ToUpperInvariant().Equals(user.ToUpperInvariant()));

                    if (foundRow == null)
                    {
                        throw new KeyNotFoundException("Username not found. If changed recently, try again later");
                    }

                    if (!ushort.TryParse(foundRow["RIGHTS"].ToString(), out ushort res))
                    {
                        throw new ArgumentNullException("No rights associated with user " + user);
                    }
                }
            }
            else
            {
                throw new NullReferenceException("Table with users empty");
            }

            return foundRow;
        }

        /// <summary>
        /// Removes the ApiKey stored for a user
        /// </summary>
        /// <param name="user">The user for which the stored key is to </param>
        /// <returns></returns>
        public static string RemoveApiKey(string user)
        {

            // Reports its result as a string, "OK" or "ERROR: ..." carrying the exception message,
            // rather than throwing.
            lock (UserTableLockObject)
            {
                DataRow foundRow = null;
                try
                {
                    foundRow = GetRowUserWithRights(user);
                }
                catch (Exception e)
                {
                    return $"ERROR: {e.Message}";
                }

                if (foundRow == null)
                {
                    return "ERROR: Could not get the DB entry for this user. Is your DB still online?";
                }

                // After clearing, Convert.ToString yields an empty string in TryParseApiKey, which
                // never equals a 64-character hash, so the old key stops matching.
                foundRow["APIKEYHASH"] = null;

                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, _dtUsers);


                return "OK";
            }
        }


        /// <summary>
        /// The row in the user table where to where the provide key is the same. Null if not (or not found).
        /// </summary>
        /// <param name="providedApiKey"></param>
        /// <param name="rowWithKey"></param>
        /// <returns></returns>
        private static bool TryParseApiKey(string providedApiKey, out DataRow rowWithKey)
        {
            // Hashing comes before the table check, so text that is not a Guid throws
            // FormatException even when no table is loaded. Returns true with rowWithKey set to
            // the matching row, or to a synthetic row for the process-local key.
            rowWithKey = null;
            var hashedApiKey = GetApiKeyHash(providedApiKey);

            if (_dtUsers != null)
            {
                lock (UserTableLockObject)
                {
                    if(LocalApiKeyHash.Equals(hashedApiKey) )
                    {
                        // NewRow creates a detached row that is never added to the table or saved;
                        // it only carries USER and ROLE set to "Internal-API" back to the caller.
                        rowWithKey = _dtUsers.NewRow();
                        rowWithKey["USER"] = "Internal-API";
                        rowWithKey["ROLE"] = "Internal-API";
                        return true;
                    }

                    // Both sides are uppercased, and an empty or DBNull APIKEYHASH becomes "",
                    // which never matches.
                    rowWithKey = _dtUsers.Rows.Cast<DataRow>().FirstOrDefault(p => Convert.ToString(p["APIKEYHASH"]).ToUpperInvariant().Equals(hashedApiKey.ToUpperInvariant())); ;
                }
            }
            else
            {
                throw new NullReferenceException("Table with users empty");
            }

            return rowWithKey != null;
        }

        /// <inheritdoc cref="GetPermissionsApiUser(string, string)"/>
        public static string RetrieveApiUserName(string providedApiKey, out DataRow row)
        {
            row = null;

            try
            {
                if (!TryParseApiKey(providedApiKey, out row))
                {
                    return string.Empty;
                }
            }
            catch (NullReferenceException)
            {
                return string.Empty;
            }

            return row["USER"].ToString();
        }
        /// <summary>
        /// Unlike TryParseApiKey, this compares hashedApiKey with the stored APIKEYHASH
        /// case-sensitively, so it must be passed exactly the text GetApiKeyHash produces.
        /// </summary>
        private static PermissionFlags GetPermissionsApiUser(string user, string hashedApiKey)
        {
            DataRow foundRow = null;
            ushort res;
            PermissionFlags flagsFromRow;
            if (_dtUsers != null)
            {
                lock (UserTableLockObject)
                {

                    if (string.IsNullOrEmpty(user))
                    {
                        throw new ArgumentException("Username may not be empty");
                    }

                    foundRow = _dtUsers.Rows.Cast<DataRow>().FirstOrDefault(p => ((string)p["USER"]).ToUpperInvariant().Equals(user.ToUpperInvariant()));

                    if (foundRow == null)
                    {
                        throw new KeyNotFoundException("Username not found. If changed recently, try again later");
                    }

                    if (!hashedApiKey.Equals(foundRow["APIKEYHASH"]))
                    {
                        throw new Exception("Username / ApiKey do not match");
                    }

                    if (!ushort.TryParse(foundRow["RIGHTS"].ToString(), out res))
                    {
                        throw new ArgumentNullException("No rights associated with user " + user);
                    }

                    flagsFromRow = (PermissionFlags)res;
                }
            }
            else
            {
                throw new NullReferenceException("Table with users empty");
            }

            return flagsFromRow;
        }

        /// <summary>
        /// Updates the profile picture of a user in the user table. Requires write access. Try using the extension methods for UserTables.
        /// </summary>
        /// <param name="user">The user whichs image to update.</param>
        /// <param name="image">The byte[] of the image. </param>
        /// <returns>The new user table</returns>
        public static DataTable UpdateUserImage(string user, byte[] image)
        {
            // Without a loaded table, or for a user who is not a primary-key match, nothing is
            // changed or saved and the current table is returned. An empty name throws only when
            // the table is loaded.
            if (_dtUsers != null)
            {
                lock (UserTableLockObject)
                {
                    if (string.IsNullOrEmpty(user))
                    {
                        throw new Exception("Username may not be empty");
                    }

                    if (_dtUsers.Rows.Contains(user))
                    {
                        _dtUsers.Rows.Find(user)["IMG"] = image;

                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, _dtUsers);
                    }
                }
            }

            return _dtUsers;
        }

        /// <summary>
        /// Works like UpdateUserImage but sets ROLE. Role names are not checked against the role
        /// table here.
        /// </summary>
        public static DataTable UpdateUserRole(string user, string role)
        {
            if (_dtUsers != null)
            {
                lock (UserTableLockObject)
                {
                    if (string.IsNullOrEmpty(user))
                    {
                        throw new Exception("Username may not be empty");
                    }

                    if (_dtUsers.Rows.Contains(user))
                    {
                        _dtUsers.Rows.Find(user)["ROLE"] = role;

                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, _dtUsers);
                    }
                }
            }

            return _dtUsers;
        }
        /// <summary>
        /// Does nothing and returns the table when the table is not loaded or the name is empty; an
        /// existing name throws. Each new user gets a fresh uppercase Guid as salt. For rights 3
        /// the hash includes "3", the same text VerifyUser reads back from RIGHTS.
        /// </summary>
        public static DataTable CreateUser(string user, string password, ushort accessRights, string role)
        {

            DataRow foundRow = null;

            if (_dtUsers != null && !string.IsNullOrEmpty(user))
            {
                lock (UserTableLockObject)
                {

                    if (_dtUsers.Rows.Contains(user))
                    {
                        throw new Exception("User already exists!");
                    }

                    string salt = Guid.NewGuid().ToString().ToUpper();
                    password = CreateHash(user, password, accessRights.ToString() ?? "", salt);

                    foundRow = _dtUsers.NewRow();
                    foundRow["USER"] = user;
                    foundRow["PASSWORD"] = password;
                    foundRow["RIGHTS"] = accessRights;
                    foundRow["SALT"] = salt;
                    foundRow["ROLE"] = role;
                    _dtUsers.Rows.Add(foundRow);

                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, _dtUsers);
                }
            }

            return _dtUsers;
        }

        /// <summary>
        /// The row is deleted in the database by its USER key first and removed from the cache
        /// afterwards, so if UpdateData throws the cached row stays. A name that is not found
        /// throws.
        /// </summary>
        public static DataTable DeleteUser(string user)
        {
            DataRow foundRow = null;

            if (_dtUsers != null && !string.IsNullOrEmpty(user))
            {
                lock (UserTableLockObject)
                {
                    if (_dtUsers.Rows.Contains(user))
                    {
                        foundRow = _dtUsers.Rows.Find(user);

                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, foundRow, DataRowState.Deleted, new DataColumn[] { _dtUsers.Columns["USER"] });
                        _dtUsers.Rows.Remove(foundRow);
                    }
                    else
                    {
                        throw new Exception("Username may not be empty");
                    }
                }
            }

            return _dtUsers;
        }

        /// <summary>
        /// A function to change existing users. Null values will result in the respective setting remaining untouched.
        /// </summary>
        public static DataTable ChangeUser(string user, string password = null, ushort? accessRights = null, string role = null, byte[] image = null, string language = null, bool? autoUpdate = null, bool? colorblind = null)
        {
            // A null argument leaves that field as it is. With an empty name or no loaded table
            // the method returns without changes. The table is saved once at the end, even when no
            // field changed.
            DataRow foundRow = null;

            if (_dtUsers != null && !string.IsNullOrEmpty(user))
            {
                lock (UserTableLockObject)
                {

                    if (_dtUsers.Rows.Contains(user))
                    {
                        foundRow = _dtUsers.Rows.Find(user);

                        // A new password always gets a new salt and hash. The rights come from the
                        // row when none are passed. Rights passed without a password are ignored,
                        // because RIGHTS is part of the hash and the stored hash would stop
                        // matching.
                        if (password != null)
                        {
                            if (accessRights == null)
                            {
                                accessRights = Convert.ToUInt16(foundRow["RIGHTS"]);
                            }
                            string salt = Guid.NewGuid().ToString().ToUpper();
                            password = CreateHash(foundRow["USER"].ToString(), password, accessRights.ToString() ?? "", salt);

                            foundRow["PASSWORD"] = password;
                            foundRow["SALT"] = salt;
                            foundRow["RIGHTS"] = accessRights.ToString() ?? "";
                        }

                        if(role != null && !role.Equals(foundRow["ROLE"]))
                        {
                            foundRow["ROLE"] = role;
                        }

                        // image.Equals compares array references, so any new array is written even
                        // when its bytes match the stored image.
                        if (image != null && !image.Equals(foundRow["IMG"]))
                        {
                            foundRow["IMG"] = image;
                        }

                        if (language != null && !language.Equals(foundRow["LANGUAGE"]))
                        {
                            foundRow["LANGUAGE"] = language;
                        }

                        // Nullable<bool>.Equals(object) compares by value, so the field is written
                        // only when the boolean actually differs from the stored one.
                        if (autoUpdate != null && !autoUpdate.Equals(foundRow["AUTOUPDATE"]))
                        {
                            foundRow["AUTOUPDATE"] = autoUpdate;
                        }

                        if (colorblind != null && !colorblind.Equals(foundRow["COLORBLIND"]))
                        {
                            foundRow["COLORBLIND"] = colorblind;
                        }

                        DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, _dtUsers);
                    }
                }
            }

            return _dtUsers;
        }




        /// <summary>
        /// With error set to true, any call to this method fails to compile. An empty password with
        /// rights 0 deletes the row in the database but leaves it in the cache; any other input
        /// creates the user or rehashes the password.
        /// </summary>
        [Obsolete("Use ChangeUser", true)]
        public static DataTable UpdateUser(string user, string password, ushort accessRights)
        {
            DataRow foundRow = null;

            if (_dtUsers != null)
            {
                lock (UserTableLockObject)
                {
                    if (string.IsNullOrEmpty(user))
                    {
                        throw new Exception("Username may not be empty");
                    }

                    int indexOfRow = -1;

                    if (_dtUsers.Rows.Contains(user))
                    {

                        foundRow = _dtUsers.Rows.Find(user);
                        indexOfRow = _dtUsers.Rows.IndexOf(foundRow);

                        if (string.IsNullOrEmpty(password) && accessRights == 0)
                        {
                            DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, foundRow, DataRowState.Deleted, new DataColumn[] { _dtUsers.Columns["USER"] });

                            return _dtUsers;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(password) && accessRights == 0)
                        {
                            throw new Exception("User could not be removed!");
                        }
                        foundRow = _dtUsers.NewRow();
                        foundRow["USER"] = user;
                    }

                    string salt = Guid.NewGuid().ToString().ToUpper();
                    password = CreateHash(user, password, accessRights.ToString() ?? "", salt);

                    foundRow["PASSWORD"] = password;
                    foundRow["RIGHTS"] = accessRights.ToString() ?? "";
                    foundRow["SALT"] = salt;

                    if (indexOfRow < 0)
                    {
                        _dtUsers.Rows.Add(foundRow);
                    }

                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.User, _dtUsers);
                }
            }

            return _dtUsers;
        }

        public static DataTable UpdateRole(string role, Dictionary<Permission, bool> permissions = null, int? hierarchy = null)
        {
            // An existing role with both permissions and hierarchy null is deleted in the database
            // and the role table is read again. Otherwise the role is created or updated and the
            // whole table is saved. A lower HIERARCHY means a higher rank.
            DataRow foundRow = null;
            if (_dtRoles != null)
            {
                lock (RoleTableLockObject)
                {
                    if (string.IsNullOrEmpty(role))
                    {
                        throw new Exception("Role may not be empty");
                    }

                    var isNewRole = false;

                    if (_dtRoles.Rows.Contains(role))
                    {

                        foundRow = _dtRoles.Rows.Find(role);

                        if (permissions == null && (hierarchy == null))
                        {
                            DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Role, foundRow, DataRowState.Deleted);

                            return _dtRoles = ReadRoleTable();
                        }
                    }
                    else
                    {
                        foundRow = _dtRoles.NewRow();

                        foreach (DataColumn column in _dtRoles.Columns)
                        {
                            foundRow[column] = false;
                        }

                        foundRow["ROLE"] = role;
                        // A new role is ranked below all others: the largest value in column 1
                        // (HIERARCHY, by CreateRoleTable's order) plus one. Existing ranks 0, 1
                        // and 4 give 5; an empty table gives 0 + 1 = 1.
                        foundRow["HIERARCHY"] = Convert.ToInt32( _dtRoles.Rows.Cast<DataRow>().Select(p => p.ItemArray[1]).OrderByDescending(p=>p).FirstOrDefault() ?? 0 ) + 1;


                        isNewRole = true;
                    }

                    if (hierarchy != null)
                    {
                        foundRow["HIERARCHY"] = hierarchy;
                    }

                    if (permissions != null)
                    {
                        foreach (var permission in permissions)
                        {
                            try
                            {
                                // Permission names that have no column in the table throw here and
                                // are skipped.
                                foundRow[permission.Key.ToString()] = permission.Value;
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }

                    if (isNewRole)
                    {
                        try
                        {
                            // Adding a role whose key already exists throws ArgumentException; the
                            // message is only traced, and the table is still saved below.
                            _dtRoles.Rows.Add(foundRow);
                        } catch (ArgumentException ae)
                        {
                            System.Diagnostics.Trace.WriteLine(ae.Message);
                        }
                    }

                    DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Role, _dtRoles);
                }
            }
            return _dtRoles;
        }

        /// <summary>
        /// Uses UserTable, so it loads the table if needed. It is true as soon as one row has a
        /// non-blank APIKEYHASH; a DBNull value becomes null through "as string".
        /// </summary>
        public static bool HasUsersWithApiKey
        {
            get
            {
                lock (UserTableLockObject)
                {
                    var dtUsers = UserTable;

                    if (dtUsers == null)
                        return false;

                    foreach (var user in dtUsers.Rows)
                    {
                        var apiKeyHash = ((DataRow)user)["APIKEYHASH"] as string;
                        if (!string.IsNullOrWhiteSpace(apiKeyHash))
                            return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Loads lazily like UserTable, but without taking RoleTableLockObject.
        /// </summary>
        public static DataTable RoleTable
        {
            get
            {

                _dtRoles = _dtRoles ?? ReadRoleTable();

                return _dtRoles;
            }
        }

        /// <summary>
        /// _dtRoles is assigned before UpdateRole is called, because UpdateRole does nothing while
        /// it is null. The seeded Admin role gets every Permission value set to true and rank 0,
        /// the highest.
        /// </summary>
        private static void SetupRoleTable()
        {
            CreateRoleTable();
            _dtRoles = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Role);
            var permissions = Enum.GetValues(typeof(Permission)).Cast<Permission>().ToDictionary(t => t, t => true);
            UpdateRole("Admin", permissions, 0);
        }

        /// <summary>
        /// Reads the role table, adds one BOOLEAN column for each Permission name that is missing,
        /// then fills in empty values through RepairEmptyRoles. Any exception leads to
        /// SetupRoleTable.
        /// </summary>
        public static DataTable ReadRoleTable()
        {
            try
            {
                if (LogTableHelper.LoggingEnabled)
                {
                    _dtRoles = null;

                    _dtRoles = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Role);

                    // Every Permission enum name is expected as a column; if any one is missing,
                    // all names are passed to CreateMissingColumns and the table is read again.
                    if (Enum.GetNames(typeof(Permission)).Any(p => _dtRoles.Columns[p] == null))
                    {
                        DatabaseHelper.CreateMissingColumns(DatabaseSettings.Default.Settings.Tables.Role, _dtRoles, Enum.GetNames(typeof(Permission)).ToDictionary(k => k, k => "BOOLEAN"));

                        _dtRoles = DatabaseHelper.GetSqlTable(DatabaseSettings.Default.Settings.Tables.Role);
                    }

                    RepairEmptyRoles(_dtRoles);
                }
            }
            catch (Exception)
            {
                try
                {
                    // This path is also taken for the ArgumentException RepairEmptyRoles rethrows
                    // when the top-ranked role lacks ManageRoles.
                    SetupRoleTable();
                }
                catch (Exception exception)
                {
                    EslController.LogException("Reloading roles failed: " + exception.Message);
                }
            }
            finally
            {
                try
                {
                    if (_dtRoles != null)
                    {
                        // ROLE becomes the primary key, which the Rows.Contains and Rows.Find
                        // calls in UpdateRole depend on.
                        if ((_dtRoles.PrimaryKey?.Length ?? 0) == 0)
                        {
                            _dtRoles.PrimaryKey = [_dtRoles.Columns["ROLE"]];
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }


            return _dtRoles;
        }

        /// <summary>
        /// Repairs the cached role table, loading it first through RoleTable if needed.
        /// </summary>
        public static void RepairEmptyRoles()
        {
            RepairEmptyRoles(RoleTable);
        }

        /// <summary>
        /// Works in three passes: make sure some role has ManageRoles, find the best (lowest)
        /// HIERARCHY, then fill DBNull permissions with true for top-ranked roles and false for all
        /// others. Only the missing-admin case in the first pass writes to _dtRoles instead of
        /// dtRoles.
        /// </summary>
        private static void RepairEmptyRoles(DataTable dtRoles)
        {
            var adminFound = false;

            try
            {
                foreach (DataRow row in dtRoles.Rows)
                {
                    // One role with ManageRoles set to true is enough. Otherwise an Admin role
                    // with every permission and rank 0 is created or overwritten.
                    if (row[Permission.ManageRoles.ToString()] is not DBNull && Convert.ToBoolean(row[Permission.ManageRoles.ToString()]))
                    {
                        adminFound = true;
                        break;
                    }
                }

                if (!adminFound)
                {
                    EslController.LogException($"No admin role found, creating default Admin role.");
                    var permissions = Enum.GetValues(typeof(Permission)).Cast<Permission>().ToDictionary(t => t, t => true);
                    UpdateRole("Admin", permissions, 0);
                }
            }
            catch (Exception e)
            {
                EslController.LogException($"Could not verify admin roles. Error: {e.Message}");
            }

            // The smallest HIERARCHY counts as the highest rank; ranks 0, 2 and 5 give 0.
            var highestImportance = int.MaxValue;

            try
            {
                foreach (var r in dtRoles.Rows)
                {
                    var row = (DataRow)r;

                    // Convert.ToInt32 throws for a DBNull HIERARCHY, which ends the repair after
                    // logging.
                    var importance = Convert.ToInt32(row["HIERARCHY"]);

                    if (importance < highestImportance)
                        highestImportance = importance;
                }
            }
            catch (Exception e)
            {
                EslController.LogException($"Could not assert the highest hierarchy member, fixing empty values in roles failed. Error: {e.Message}");
                return;
            }

            try
            {

                foreach (DataRow row in dtRoles.Rows)
                {
                    // Several roles may share the top rank, and each of them must hold
                    // ManageRoles.
                    if (Convert.ToInt32(row["HIERARCHY"]) == highestImportance)
                    {
                        if (row[Permission.ManageRoles.ToString()] is DBNull || !Convert.ToBoolean(row[Permission.ManageRoles.ToString()]))
                        {
                            EslController.LogException($"Highest ranked user is not an admin!");

                            // This ArgumentException is rethrown by the first catch below, past
                            // the generic handler, so nothing is saved in this call.
                            throw new ArgumentException();
                        }

                        // Index 2 is the first permission column, since ROLE and HIERARCHY come
                        // first in CreateRoleTable's order.
                        for (int i = 2; i < row.ItemArray!.Length; i++)
                        {
                            if (row[i] is DBNull)
                                row[i] = true;
                        }
                    }
                    else
                    {
                        for (int i = 2; i < row.ItemArray!.Length; i++)
                        {
                            if (row[i] is DBNull)
                                row[i] = false;
                        }
                    }
                }

                // The filled-in values are written back in one UpdateData call.
                DatabaseHelper.UpdateData(DatabaseSettings.Default.Settings.Tables.Role, dtRoles);
            }
            catch (ArgumentException) {
                throw;
            }
            catch (Exception e)
            {
                EslController.LogException($"Could not fix empty values. Error: {e.Message}");
            }
        }

        internal static void CreateRoleTable()
        {

            // For a Permission enum with names A and B, the definition becomes "[ROLE] VARCHAR(64)
            // NOT NULL PRIMARY KEY,[HIERARCHY] INT NOT NULL, [A] BOOLEAN, [B] BOOLEAN" once the
            // trailing comma is trimmed.
            var roleTableColumnNames = Enum.GetNames(typeof(Permission));

            var fieldColumnDefs = "[ROLE] VARCHAR(64) NOT NULL PRIMARY KEY,";

            fieldColumnDefs += "[HIERARCHY] INT NOT NULL,";

            foreach (var permission in roleTableColumnNames)
                fieldColumnDefs += $" [{permission}] BOOLEAN,";

            fieldColumnDefs = fieldColumnDefs.TrimEnd(',');

            DatabaseHelper.CreateSqlTable(DatabaseSettings.Default.Settings.Tables.Role, fieldColumnDefs);
        }


        /// <summary>
        /// A key local to this process, created on first use and not stored anywhere, so it changes
        /// on every restart.
        /// </summary>
        private static string _localApiKey = null;

        internal static string LocalApiKey
        {
            get
            {
                // It is created without a lock, so two threads reading it for the first time at
                // the same moment may each create a value.
                if(_localApiKey == null)
                {
                    _localApiKey = Guid.NewGuid().ToString("D");
                }
                return _localApiKey;
            }
        }

        /// <summary>
        /// Recomputed from LocalApiKey on every read; TryParseApiKey compares each offered key with
        /// it before searching the table.
        /// </summary>
        internal static string LocalApiKeyHash
        {
            get
            {
                return GetApiKeyHash(LocalApiKey);
            }
        }
    }
}
