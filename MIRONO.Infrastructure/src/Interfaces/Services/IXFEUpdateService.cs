/*
 * Update service that is started and stopped. It reports whether it is busy, whether an update is
 * pending or running, the request data and the candidate version. RunUpdate starts an update, and
 * the service exposes its event aggregator and configuration service.
 */
using Microsoft.Practices.Prism.Events;
using System;
using Xfe.Infrastructure.Update;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface	IXfeUpdateService
	{
		bool Busy{get;}
		bool UpdatePending{get;}
        bool UpdateRunning { get; }
        UpdateRequestData RequestData { get; }
        Version UpdateCandidateVersion { get; }
        void RunUpdate();
		void Start();
		void Stop();
		IEventAggregator EventAggregator{get;}
        IConfigurationService ConfigurationService { get; }
	}
}
