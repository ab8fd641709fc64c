// Stand-in for the shared services projects: the server holds no project groups, projects or role assignments.
using System.Collections.Generic;
using System.Linq;
using Agilent.OpenLab.Storage;

namespace Agilent.OpenLab.SharedServices
{
    public class ProjectCollection
    {
        public ProjectGroup Root { get; } = new ProjectGroup();
    }

    public class ProjectGroup
    {
        public string Name { get; set; }

        public IEnumerable<ProjectGroup> GetProjectGroups()
        {
            return Enumerable.Empty<ProjectGroup>();
        }

        public IEnumerable<Project> GetProjects()
        {
            return Enumerable.Empty<Project>();
        }
    }

    public class Project
    {
        public string Name { get; set; }
        public UnifiedPath RootPath { get; set; }
        public IEnumerable<RoleAssignment> RoleAssignments { get; } = Enumerable.Empty<RoleAssignment>();

        public void Create(Connection connection, ProjectGroup group)
        {
            throw Server.Unavailable();
        }
    }

    public class RoleAssignment
    {
        public Member Member { get; set; }
        public IEnumerable<Role> Roles { get; set; }
    }

    public class Member
    {
        public string Name { get; set; }
    }

    public class Role
    {
        public string Name { get; set; }
    }
}
