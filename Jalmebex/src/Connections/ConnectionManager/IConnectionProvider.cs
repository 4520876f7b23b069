/*
 * Declares the ConnectionStatusChanged event that IConnectionManager inherits.
 */
using System;
using Jalmebex.Connections.Connection;

namespace Jalmebex.Connections.ConnectionManager
{
	public interface IConnectionProvider
	{
		event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;
	}
}
