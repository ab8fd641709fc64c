/*
 * Compliance feature that initializes, lists project ids as strings and selects one by id.
 */
using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IProvideInitialization : IProvideComplianceFeatures
    {
        void Initialize();
        IEnumerable<String> GetProjects();
        void SetProject(String id);

    }
}
