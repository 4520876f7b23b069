/*
 * Declares a startable, stoppable watcher of one interface type, exposing whether it exists and is
 * enabled, and raising InterfaceStatusChanged.
 */
using System;

namespace Jalmebex.Connections.InterfaceListener
{
	public interface IInterfaceListener
	{
		bool InterfaceExists { get; }
		string InterfaceMac { get; }
		bool InterfaceEnabled { get; }

		void Stop();
		void Start();

		event EventHandler<InterfaceStatusChangedEventArgs> InterfaceStatusChanged;

		ConnectionType InterfaceType { get; }
	}
}
