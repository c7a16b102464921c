/*
 * Extends the permission service with an uninstall step. It walks every permission the given
 * provider reports and removes that permission's stored record along with the record's localized
 * names.
 */
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Extensions
{
    /// <summary>
    /// Represents a services related to permission
    /// </summary>
    public static class PermissionServiceExtensions
    {
        /// <summary>
        /// Uninstall permissions
        /// </summary>
        /// <param name="permissionService">Permission service</param>
        /// <param name="permissionProvider">Permission provider</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public static async Task UninstallPermissionsAsync(this IPermissionService permissionService, IPermissionProvider permissionProvider)
        {
            foreach (var permission in permissionProvider.GetPermissions())
            {
                var permissionRepository = EngineContext.Current.Resolve<IRepository<PermissionRecord>>();

                // Only the matching record with the lowest Id is taken, so at most one record is
                // deleted per system name.
                var permissionRecord = permissionRepository.Table.Where(pr => pr.SystemName == permission.SystemName).OrderBy(pr => pr.Id).FirstOrDefault();

                // A permission with no stored record is skipped rather than failing.
                if (permissionRecord is not null)
                {
                    await permissionRepository.DeleteAsync(permissionRecord);
                    // Localized names are removed using the record already loaded above.
                    await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocalizedPermissionNameAsync(permissionRecord);
                }
            }
        }
    }
}
