/*
 * Turns permission settings into displayable entries and finds the roles that grant a given set of
 * permissions. The constructor flattens a permission-to-flag dictionary into VerbosePermission
 * objects with names read through EnumHelper, and GetRoles scans the shared TableHelper.Roles
 * table, whose columns are named after Permission values.
 */
using System.Collections.Generic;
using System.Data;
using static Mivanix.EslControl.DatabaseSettings;

namespace Mivanix.EslControl
{

    public class Authorization
    {
        public List<VerbosePermission> verbosePermissions;

        public Authorization(Dictionary<Permission, bool> Permissions)
        {
            verbosePermissions = new List<VerbosePermission>();
            foreach (KeyValuePair<Permission, bool> perm in Permissions)
            {
                verbosePermissions.Add(new VerbosePermission()
                {
                    Name = perm.Key.ToString(),
                    DisplayName = EnumHelper<Permission>.GetDisplayValue(perm.Key, "Name"),
                    On = perm.Value,
                    Group = EnumHelper<Permission>.GetDisplayValue(perm.Key, "GroupName", false),
                    SubGroup = EnumHelper<Permission>.GetDisplayValue(perm.Key, "ShortName"),
                    Description = EnumHelper<Permission>.GetDisplayValue(perm.Key, "Description"),
                });
            }
        }

        /// <summary>
        /// A role is listed only if every requested permission has a column and a true value; a
        /// missing column excludes it, a DBNull cell keeps it only when the row grants ManageRoles,
        /// and with no permissions passed every role is returned.
        /// </summary>
        public static List<string> GetRoles(params Permission[] permissions)
        {
            var retval = new List<string>();

            // A missing roles table yields an empty list rather than null.
            if (TableHelper.Roles is null)
                return retval;

            foreach (DataRow dataRow in TableHelper.Roles.Rows)
            {
                var Include = true;
                foreach (var permission in permissions)
                    if (TableHelper.Roles.Columns.Contains(permission.ToString()))
                    {
                        object value = dataRow[permission.ToString()];
                        if (value is DBNull)
                            Include = Include && PermissionHelper.HasPermissions(dataRow, Permission.ManageRoles);
                        else if (!DatabaseHelper.ReadDatabaseBool(value))
                            Include = false;
                    }
                    else
                        Include = false;
                if (Include)
                    retval.Add(dataRow["ROLE"].ToString());
            }
            return retval;
        }

    }

}
