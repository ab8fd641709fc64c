using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Security
{
    /// <summary>
    /// A role a user can have, by name, with the permissions granted to it; permission checks use
    /// the current user's role. The five roles below hold no permissions of their own: a provider
    /// grants them with AddPermission, which leaves the role it starts from unchanged.
    /// </summary>
    public class Role
    {
        private readonly HashSet<Permission> _permissions;

        private Role(string name, IEnumerable<Permission> permissions)
        {
            Name = name;
            _permissions = new HashSet<Permission>(permissions);
        }

        public string Name { get; }

        public static Role Technician { get; } = new Role(nameof(Technician), Enumerable.Empty<Permission>());
        public static Role Scientist { get; } = new Role(nameof(Scientist), Enumerable.Empty<Permission>());
        public static Role Administrator { get; } = new Role(nameof(Administrator), Enumerable.Empty<Permission>());
        public static Role SuperUser { get; } = new Role(nameof(SuperUser), Enumerable.Empty<Permission>());
        public static Role Servicer { get; } = new Role(nameof(Servicer), Enumerable.Empty<Permission>());

        /// <summary>A role of the same name holding this role's permissions and the given ones.</summary>
        public Role AddPermission(IEnumerable<Permission> permissions)
        {
            return new Role(Name, _permissions.Concat(permissions));
        }
    }
}
