/*
 * Declares a plugin permission for managing tracking codes and registers it with the platform's
 * permission system. GetPermissions lists it, and GetDefaultPermissions grants it to the
 * administrators role.
 */
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Security;

/// <summary>
/// Represents a permission provider.
/// </summary>
public class TrackingCodeManagerPermissionProvider : IPermissionProvider
{
    /// <summary>
    /// A single static instance, so both methods return the same record; SystemName identifies the
    /// permission and Name is its display text.
    /// </summary>
    public static readonly PermissionRecord AccessManageTrackingCodes = new()
    {
        Name = "Plugin. Admin area. TrackingCodeManager. Manage tracking codes.",
        SystemName = "MelveVo.TrackingCodeManager",
        Category = "Plugin"
    };

    /// <summary>
    /// Gets permissions.
    /// </summary>
    /// <returns>Permissions.</returns>
    public virtual IEnumerable<PermissionRecord> GetPermissions()
    {
        return new[]
        {
            AccessManageTrackingCodes
        };
    }

    /// <summary>
    /// Gets default permissions
    /// </summary>
    /// <returns>Default permissions.</returns>
    public virtual HashSet<(string, PermissionRecord[])> GetDefaultPermissions()
    {
        // Each tuple pairs a role system name with the permissions it gets by default; only
        // administrators are listed here.
        return new HashSet<(string, PermissionRecord[])>
        {
            (NopCustomerDefaults.AdministratorsRoleName, new[] { AccessManageTrackingCodes }),
        };
    }
}
