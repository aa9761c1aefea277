/*
 * Walks an account through its life against the database: a Clerk role with ViewLogs, a user in
 * it, password checks and changes, role and permission lookups, and an API key stored, used and
 * revoked. The user and role tables are read back after writes so the checks see stored values.
 * The finally deletes the user and the role even when an assertion fails, and the last lines
 * confirm that neither is left.
 */
using System.Data;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    [Collection("Engine")]
    public class UserAccountTests
    {
        public UserAccountTests(EngineFixture engine)
        {
        }

        [Fact]
        public void Users_log_in_with_their_password_and_api_key_and_get_their_role()
        {
            // An empty install lets "admin" in with the Admin role (PermissionHelper.GetUserRole).
            if (TableHelper.Users.Rows.Count == 0)
                Assert.Equal("Admin", PermissionHelper.GetUserRole("admin")["ROLE"]);

            // UpdateRole with a permission map creates or sets the role; called with the name
            // alone at the end, it removes it.
            AccountTableHelper.UpdateRole("Clerk", new Dictionary<Permission, bool> { { Permission.ViewLogs, true } });
            // The 2 is the permission value VerifyUser later returns.
            AccountTableHelper.CreateUser("Anna", "secret 1", 2, "Clerk");
            try
            {
                // Read back from the database as after a restart.
                AccountTableHelper.ReadUserTable();
                AccountTableHelper.ReadRoleTable();
                // The name matches in any case ("ANNA"), and the result is the value given at
                // creation.
                Assert.Equal((PermissionFlags)2, AccountTableHelper.VerifyUser("ANNA", "secret 1"));
                // A wrong password throws rather than returning empty flags.
                Assert.Throws<Exception>(() => AccountTableHelper.VerifyUser("Anna", "secret 2"));
                AccountTableHelper.ChangeUser("Anna", "secret 2");
                // After a change only the new password is accepted.
                Assert.Throws<Exception>(() => AccountTableHelper.VerifyUser("Anna", "secret 1"));
                Assert.Equal((PermissionFlags)2, AccountTableHelper.VerifyUser("Anna", "secret 2"));
                // The name in other capitals, as the login takes it, changes the same user.
                AccountTableHelper.ChangeUser("anna", "secret 3");
                Assert.Equal((PermissionFlags)2, AccountTableHelper.VerifyUser("Anna", "secret 3"));

                DataRow role = PermissionHelper.GetUserRole("Anna");
                Assert.Equal("Clerk", role["ROLE"]);
                Assert.True(PermissionHelper.HasPermissions(role, Permission.ViewLogs));
                // Every listed permission must be held, and Clerk lacks ManageRoles.
                Assert.False(PermissionHelper.HasPermissions(role, Permission.ViewLogs, Permission.ManageRoles));
                // An unknown user has no role row.
                Assert.Null(PermissionHelper.GetUserRole("nobody"));
                Assert.True(PermissionHelper.RoleIsAdmin("Admin"));
                Assert.False(PermissionHelper.RoleIsAdmin("Clerk"));
                // GetRoles lists each role holding the permission, so Admin appears for ViewLogs
                // alongside Clerk.
                Assert.Contains("Clerk", Authorization.GetRoles(Permission.ViewLogs));
                Assert.Contains("Admin", Authorization.GetRoles(Permission.ViewLogs));
                Assert.DoesNotContain("Clerk", Authorization.GetRoles(Permission.ManageRoles));

                // API key: only its hash is stored; storing a key twice revokes it.
                Guid key = AccountTableHelper.GenerateRandomUniqueApiKey(out string error);
                // The error text becomes the assertion message if storing fails.
                Assert.True(AccountTableHelper.StoreApiKeyForUser("Anna", key, out error), error);
                AccountTableHelper.ReadUserTable();
                // No column of the stored user row holds the key as text, in any case.
                Assert.DoesNotContain(key.ToString(), TableHelper.Users.Rows.Find("Anna").ItemArray.Select(v => v.ToString()), StringComparer.OrdinalIgnoreCase);
                Assert.Equal("Anna", AccountTableHelper.RetrieveApiUserName(key.ToString(), out _));
                // Storing the same key again returns false and revokes it, so the lookup below
                // finds no user.
                Assert.False(AccountTableHelper.StoreApiKeyForUser("Anna", key, out error));
                Assert.Equal("", AccountTableHelper.RetrieveApiUserName(key.ToString(), out _));
                // An unknown key also answers with an empty name.
                Assert.Equal("", AccountTableHelper.RetrieveApiUserName(Guid.NewGuid().ToString(), out _));
            }
            finally
            {
                AccountTableHelper.DeleteUser("Anna");
                AccountTableHelper.UpdateRole("Clerk");
            }
            // Read back after the cleanup so the checks below see the database.
            AccountTableHelper.ReadUserTable();
            Assert.Null(TableHelper.Users.Rows.Find("Anna"));
            Assert.Null(AccountTableHelper.ReadRoleTable().Rows.Find("Clerk"));
        }
    }
}
