// Stand-in for Plugin.Permissions (the 3.x API), written from the app's caller
// (ClassSharedCode.ValidatePermissionsAsync). The user's answer comes from the setting below.
// Setting: GEOX_PERMISSIONS "granted" (default) or "denied"; it answers every check and request.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new PermissionsImplementation();
    }

    internal class PermissionsImplementation : IPermissions
    {
        private static PermissionStatus Answer =>
            string.Equals(Environment.GetEnvironmentVariable("GEOX_PERMISSIONS")?.Trim(), "denied", StringComparison.OrdinalIgnoreCase)
                ? PermissionStatus.Denied
                : PermissionStatus.Granted;

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(Answer);

        /// <summary>
        /// The stub shows no prompt and keeps nothing between calls. The plugin asks the user
        /// through the platform, and the system remembers the answer.
        /// </summary>
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
                results[permission] = Answer;

            return Task.FromResult(results);
        }
    }
}

namespace Plugin.Permissions.Abstractions
{
    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);

        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
    }

    public enum Permission
    {
        Camera,
        Location,
        Photos,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Granted
    }
}
