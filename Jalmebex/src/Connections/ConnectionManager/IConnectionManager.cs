/*
 * Declares a connection manager that is started and stopped, reports Status and its changes, and
 * acts on requests by connection id, returning a ConnectionError.
 */
using System;
using Jalmebex.Connections.Connection;

namespace Jalmebex.Connections.ConnectionManager
{
	public interface IConnectionManager : IConnectionProvider, IDisposable
	{
		void Start();
		void Stop();

		event EventHandler<ManagerStatusChangedEventArgs> ManagerStatusChanged;

		bool HasConnection(string id);
		ConnectionError Request(ConnectionRequestCode request, string id, object data);

		ManagerStatus Status { get; }
		ConnectionType InterfaceType { get; }
		void Dispose();
	}
}
