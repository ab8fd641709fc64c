/*
 * Service contract with an Initialize step, released through IDisposable.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces.Services
{
	public interface IXfeService : IDisposable
	{
		void Initialize();
	}
}
