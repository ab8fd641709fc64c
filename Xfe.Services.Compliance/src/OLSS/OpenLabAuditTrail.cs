/*
 * Writes audit trail messages to the OpenLAB application log, holding them back until a connection
 * is ready. An entry made before login is kept in an in-memory buffer. On the login event, the
 * buffered entries are replayed in the order they arrived, provided the shared connection is open,
 * and the buffer is then emptied.
 */
namespace Xfe.Services.Compliance.OLSS
{
    #region Using Directives

using System.Collections.Generic;
using System.ComponentModel.Composition;
using Agilent.OpenLab.SharedServices;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

#endregion

#pragma warning disable 1591

    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.OLSS)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class OpenLabAuditTrail : IProvideAuditTrail, IPartImportsSatisfiedNotification
    {
        [Import(typeof(IEventAggregator))]
        private IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// The first IsReady test lets a ready connection log without taking the lock. The second
        /// test, made under the lock, ensures that an entry is buffered only if the connection is
        /// still not ready once the lock is held.
        /// </summary>
        public void AddAuditTrailEntry(string message, string details = "")
        {
            var manager = OpenLabConnectionManager.Instance;

            if (!manager.IsReady)
                lock (bufflock)
                {
                    if (!manager.IsReady)
                    {
    #pragma warning disable 162
                        _buffer.Add(new System.Tuple<string, string>(message, details));
    #pragma warning restore 162
                        return;
                    }
                }

            manager.GetApplication().LogMessage(EventLevel.Information, message, details);
        }

        /// <summary>
        /// Pairs of message and details in arrival order. They are only read or changed while
        /// bufflock is held.
        /// </summary>
        IList<System.Tuple<string,string>> _buffer = new List<System.Tuple<string,string>>();
        object bufflock = new object();

        public void OnImportsSatisfied()
        {
            // The subscription depends on the event aggregator import, so it is made here, after
            // all imports are set.
            EventAggregator.GetEvent<ComplianceServiceConnectionEvent>()
                .Subscribe(HandleLogin);
        }

        private void HandleLogin(ComplianceConnectionEventData d)
        {
            // Logout and any other event types leave the buffer untouched.
            if (d.EventType != ComplianceConnectionEventType.LogIn) return;

            var manager = OpenLabConnectionManager.Instance;

            var connection = manager.GetConnection();

            // A connection that is missing or not open returns early, so the buffer keeps its
            // entries for a later login.
            if (connection == null || connection.State != ConnectionState.Open) return;

            Connection.Hello(manager.GetApplication());

            // The connection was just checked to be open, so each replayed entry passes IsReady
            // and goes straight to LogMessage rather than back into the buffer.
            FlushBuffer();
        }

        private void FlushBuffer()
        {
            // Locks in C# are re-entrant, so the calls to AddAuditTrailEntry made while this lock
            // is held can take bufflock again.
            lock (bufflock)
            {
                foreach (var x in _buffer) AddAuditTrailEntry(x.Item1, x.Item2);
                _buffer.Clear();
            }
        }
    }
}
