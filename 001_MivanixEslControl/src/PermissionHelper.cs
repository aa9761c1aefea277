/*
 * Resolves a user's role row and checks permissions against the role table, where each permission
 * is a boolean column named after the Permission member. A role with ManageRoles passes every
 * check. GodMode is a map with every permission set to true, built on first read.
 */
using System.Collections.Generic;
using System.Data;
using System;
using Mivanix.EslSecurity;

namespace Mivanix.EslControl
{
    public static class PermissionHelper
    {
        private static Dictionary<Permission, bool>? _godMode;

        /// <summary>
        /// Built on first access with every Permission value set to true; the setter replaces it,
        /// and after setting null the next read builds it again.
        /// </summary>
        public static Dictionary<Permission, bool> GodMode
        {
            get
            {
                if (_godMode == null)
                {
                    var godMode = new Dictionary<Permission, bool>();
                    foreach (var p in EnumHelper<Permission>.GetValues())
                    {
                        godMode.Add(p, true);
                    }

                    _godMode = godMode;
                }

                return _godMode;
            }
            set
            {
                _godMode = value;
            }
        }

        public static DataRow? GetUserRole(string username)
        {
            DataTable? users = TableHelper.Users;
            DataTable? roles = TableHelper.Roles;

            // Outside cloud deployments, "admin" in any letter case maps to the "Admin" role row
            // while the user table is still empty.
            if (!DeploymentProfile.IsCloud && username.ToLower() == "admin" && users!.Rows.Count == 0)
            {
                return roles?.Rows.Find("Admin");
            }
            else
            {
                DataRow? row = users!.Rows.Find(username);
                if (row == null)
                {
                    return null;
                }

                DataColumnCollection dc = users!.Columns;

                // A null ROLE becomes an empty string, which is then looked up like any other role
                // name.
                object role = row[dc.IndexOf("ROLE")];
                string roleStr = role is DBNull ? "" : (string)role;

                return roles!.Rows.Find(roleStr);
            }
        }

        /// <summary>
        /// A null role denies everything. ManageRoles grants every permission; otherwise each
        /// requested column must be non-null and true, so an empty permission list passes.
        /// </summary>
        public static bool HasPermissions(DataRow? role, params Permission[] permissions)
        {
            if (role == null)
            {
                return false;
            }

            object val = role[Permission.ManageRoles.ToString()];
            if (!(val is DBNull) && Convert.ToBoolean(val))
            {
                return true;
            }

            foreach (Permission p in permissions)
            {
                val = role[p.ToString()];
                if (val is DBNull || !Convert.ToBoolean(val))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool RoleIsAdmin(string role)
        {
            return PermissionHelper.HasPermissions(TableHelper.Roles.Rows.Find(role), Permission.ManageRoles);
        }
    }
}
