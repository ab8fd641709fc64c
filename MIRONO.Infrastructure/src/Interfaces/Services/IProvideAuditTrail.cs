/*
 * Compliance feature that records an audit trail message with optional details.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IProvideAuditTrail : IProvideComplianceFeatures
    {
        void AddAuditTrailEntry(String message, String details = "");
    }
}
