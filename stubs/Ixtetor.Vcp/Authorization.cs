// Stands in for the Ixtetor.Vcp framework, which can't be had here: permissions granted to the
// current user and to resources, held in memory, written from the module's calls.
namespace Ixtetor.Vcp.Authorization
{
    /// <summary>The permissions that the host grants the current user; null grants all.</summary>
    public class CurrentUserPermissions
    {
        public ISet<string>? Granted { get; set; }

        public bool IsGranted(string name) => Granted == null || Granted.Contains(name);
    }

    public interface IVcpAuthorizationService
    {
        Task<bool> IsGrantedAsync(string policyName);

        Task<bool> IsGrantedAnyAsync(params string[] policyNames);
    }

    public class VcpAuthorizationService(CurrentUserPermissions permissions) : IVcpAuthorizationService
    {
        public Task<bool> IsGrantedAsync(string policyName) => Task.FromResult(permissions.IsGranted(policyName));

        public Task<bool> IsGrantedAnyAsync(params string[] policyNames) => Task.FromResult(policyNames.Any(permissions.IsGranted));
    }

    public class VcpAuthorizationException(string? message, string? code, Exception? innerException)
        : Exception(message ?? "The current user may not use this resource.", innerException)
    {
        public string? Code { get; } = code;

        public VcpAuthorizationException WithData(string name, object? value)
        {
            Data[name] = value;
            return this;
        }
    }
}

namespace Ixtetor.Vcp.Authorization.Permissions.Resources
{
    public interface IResourcePermissionChecker
    {
        Task<bool> IsGrantedAsync(string permissionName, string resourceName, string resourceKey);
    }

    public class InMemoryResourcePermissionChecker : IResourcePermissionChecker
    {
        private readonly HashSet<(string Permission, string Resource, string Key)> _grants = new();

        public void Grant(string permissionName, string resourceName, string resourceKey)
        {
            lock (_grants)
            {
                _grants.Add((permissionName, resourceName, resourceKey));
            }
        }

        public Task<bool> IsGrantedAsync(string permissionName, string resourceName, string resourceKey)
        {
            lock (_grants)
            {
                return Task.FromResult(_grants.Contains((permissionName, resourceName, resourceKey)));
            }
        }
    }
}
